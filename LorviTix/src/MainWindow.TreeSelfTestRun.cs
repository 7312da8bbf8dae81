/*
 * Runs a self-test of the model tree, the storey menu, visibility toggles, selection and search
 * once models have loaded, and reports the outcome as a JSON file before shutting the application
 * down. Each timer tick checks the load state, and the run proceeds either once a model exists or
 * after 100 ticks. The test then drives the window's own handlers and menu items in a fixed order,
 * recording each check on a shared JsonObject. A model set with no semantic storeys takes a
 * shorter branch that writes its own result and exits early. Any exception turns into ok=false
 * with the error text, and the final write and shutdown run either way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LorviTix;

public partial class MainWindow : Window
{
    private sealed partial class TreeSelfTestState
    {
        internal async void OnTimerTick(object? sender, EventArgs e)
        {
            // Short-circuit evaluation means tries only counts ticks with no models loaded. On the
            // tick where ++tries reaches 100, the run goes ahead with zero models, fails to find a
            // model below, and reports the resulting exception.
            if (owner.native.ModelCount == 0 && ++tries < 100)
            {
                return;
            }
            // The timer stops before the first await because this async void handler returns to
            // the dispatcher there. A tick firing while the run is still awaiting would otherwise
            // start a second run.
            timer.Stop();
            JsonObject result = new JsonObject();
            result["src"] = src;
            try
            {
                // The scope carries the chosen model, storey, category and element into the
                // predicates (IsModelNode, IsStoreyNode and so on) that the lookups below rely on.
                TreeSelfTestScope test = new TreeSelfTestScope();
                test.parent = this;
                await owner.PopulateModelPanelAsync();
                var models = owner.native.GetSemanticModels();
                // Only a model with semantics and at least one storey is usable for the full test.
                // When none qualifies but models exist, the first model is checked on the
                // explanatory-message path instead.
                test.model = models.FirstOrDefault((SemanticModelSummary m) => m.HasSemantics && m.Storeys.Count > 0);
                if (test.model == null && models.Count > 0)
                {
                    V2ModelScope v2Scope = new V2ModelScope();
                    v2Scope.v2 = models[0];
                    // Clearing the menu first means the polling loop can only pick up a menu that
                    // this Tb_Storeys call built, recognised by its "storeys" tag.
                    owner.btnTbStoreys.ContextMenu = null;
                    owner.Tb_Storeys(owner.btnTbStoreys, new RoutedEventArgs());
                    ContextMenu? v2Menu = null;
                    // Polls for at most 40 × 50 ms, about two seconds. If no menu appears, v2Menu
                    // stays null and noStoreysExplicit comes out false.
                    for (int attempt = 0; attempt < 40 && v2Menu == null; attempt++)
                    {
                        await Task.Delay(50);
                        if (object.Equals(owner.btnTbStoreys.ContextMenu?.Tag, "storeys"))
                        {
                            v2Menu = owner.btnTbStoreys.ContextMenu;
                        }
                    }
                    // Passes only when the menu contains a disabled item whose header holds the
                    // fixed phrase. A null menu or a null header yields false.
                    bool noStoreysExplicit = v2Menu?.Items.OfType<MenuItem>().Any((MenuItem item) => !item.IsEnabled && (item.Header?.ToString() ?? "").Contains("Geen verdiepingen", StringComparison.OrdinalIgnoreCase)) ?? false;
                    // First throws if no tree node matches the model. The catch below then records
                    // that as the error.
                    bool v2ExplicitMessage = owner.modelTree.Items.OfType<TreeViewItem>().First(v2Scope.IsModelNode)
                        .Items.OfType<TreeViewItem>().Any((TreeViewItem item) => (item.Header?.ToString() ?? "").Contains("Semantiek ontbreekt", StringComparison.OrdinalIgnoreCase));
                    // Passing null checks the whole model. The expected sequence is true, then
                    // false after hiding, then true after showing again, which also leaves the
                    // model visible.
                    bool? v2VisibleBefore = owner.native.ElementsVisibleState(v2Scope.v2.ModelSlot, null);
                    owner.native.SetModelVisible(v2Scope.v2.ModelSlot, visible: false);
                    bool? v2HiddenAfterToggle = owner.native.ElementsVisibleState(v2Scope.v2.ModelSlot, null);
                    owner.native.SetModelVisible(v2Scope.v2.ModelSlot, visible: true);
                    bool? v2VisibleAfterRestore = owner.native.ElementsVisibleState(v2Scope.v2.ModelSlot, null);
                    result["ok"] = v2ExplicitMessage && noStoreysExplicit && v2VisibleBefore == true && v2HiddenAfterToggle == false && v2VisibleAfterRestore == true;
                    result["v2ExplicitMessage"] = v2ExplicitMessage;
                    result["noStoreysExplicit"] = noStoreysExplicit;
                    result["visibleBefore"] = v2VisibleBefore;
                    result["hiddenAfterToggle"] = v2HiddenAfterToggle;
                    result["visibleAfterRestore"] = v2VisibleAfterRestore;
                    // This branch writes and shuts down on its own and returns, so the shared
                    // write at the end is skipped. A failure here lands in the catch, which marks
                    // ok=false and lets the final write try again.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outJson)) ?? ".");
                    File.WriteAllText(outJson, result.ToJsonString(new JsonSerializerOptions
                    {
                        WriteIndented = true
                    }));
                    Application.Current.Shutdown();
                    return;
                }

                // Picks the first storey that has categories, then the first category in it with
                // element indices. Any missing link throws, so the steps below can assume a
                // non-empty category.
                test.storey = test.model?.Storeys.FirstOrDefault((SemanticStoreySummary s) => s.Categories.Count > 0);
                test.category = test.storey?.Categories.FirstOrDefault((SemanticCategorySummary c) => c.LocalIndices.Count > 0);
                if (test.model == null || test.storey == null || test.category == null)
                {
                    throw new InvalidDataException("Geen v3 model/verdieping/categorie met elementen gevonden.");
                }
                // Same menu rebuild-and-poll as the earlier branch. A menu that never appears
                // leaves every storey check below false.
                owner.btnTbStoreys.ContextMenu = null;
                owner.Tb_Storeys(owner.btnTbStoreys, new RoutedEventArgs());
                ContextMenu? storeyMenu = null;
                for (int attempt = 0; attempt < 40 && storeyMenu == null; attempt++)
                {
                    await Task.Delay(50);
                    if (object.Equals(owner.btnTbStoreys.ContextMenu?.Tag, "storeys"))
                    {
                        storeyMenu = owner.btnTbStoreys.ContextMenu;
                    }
                }
                // semanticTotal sums ElementCount over semantic models and is stored on the scope.
                // This method never reads it directly.
                test.semanticTotal = models.Where((SemanticModelSummary item) => item.HasSemantics).Sum((SemanticModelSummary item) => item.ElementCount);
                MenuItem? storeyItem = storeyMenu?.Items.OfType<MenuItem>().FirstOrDefault(test.IsStoreyMenuItem);
                MenuItem? allStoreysItem = storeyMenu?.Items.OfType<MenuItem>().FirstOrDefault((MenuItem item) => object.Equals(item.Tag, StoreyMenuAllTag));
                // Requires the menu to be open and to hold both a storey entry matching the
                // scope's predicate and the all-storeys entry tagged StoreyMenuAllTag.
                bool storeyMenuOpened = (storeyMenu?.IsOpen ?? false) && storeyItem != null && allStoreysItem != null;
                test.testedStorey = storeyItem?.Tag as StoreyFilterGroup;
                // Raising ClickEvent runs the item's handlers as a user click would. With no item,
                // no click happens and testedStorey stays null, so storeyFilterApplied is false.
                storeyItem?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Task.Delay(50);
                // Every semantic model must pass IsFilteredToStorey, and the toolbar button's Tag
                // must read "on".
                bool storeyFilterApplied = test.testedStorey != null
                    && models.Where((SemanticModelSummary item) => item.HasSemantics).All(test.IsFilteredToStorey)
                    && object.Equals(owner.btnTbStoreys.Tag, "on");
                NativeViewer.NavigationMapDiagnostics navigationAfterFilter = owner.native.GetNavigationMapDiagnostics();
                // With a storey filter active, the navigation map must be in manual mode and, when
                // it has storey levels, must not sit on "MODEL".
                bool storeyMapFollowsFilter = navigationAfterFilter.ManualStorey && (navigationAfterFilter.StoreyCount == 0 || !string.Equals(navigationAfterFilter.Storey, "MODEL", StringComparison.Ordinal));
                // A second click on the same storey is expected to toggle the filter off. Every
                // semantic model must then be fully visible, the button Tag null and manual storey
                // mode cleared.
                storeyItem?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Task.Delay(50);
                bool repeatedStoreyClickRestored = models.Where((SemanticModelSummary item) => item.HasSemantics).All((SemanticModelSummary item) => owner.native.ElementsVisibleState(item.ModelSlot, null) == true)
                    && owner.btnTbStoreys.Tag == null
                    && !owner.native.GetNavigationMapDiagnostics().ManualStorey;
                // A third click re-applies the filter so that the all-storeys entry can be shown
                // to clear it with the same three conditions.
                storeyItem?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Task.Delay(50);
                allStoreysItem?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Task.Delay(50);
                bool allStoreysRestored = models.Where((SemanticModelSummary item) => item.HasSemantics).All((SemanticModelSummary item) => owner.native.ElementsVisibleState(item.ModelSlot, null) == true)
                    && owner.btnTbStoreys.Tag == null
                    && !owner.native.GetNavigationMapDiagnostics().ManualStorey;

                // The expand handlers are called directly so each level's child nodes exist before
                // the next First lookup. First throws if a node is missing.
                TreeViewItem modelNode = owner.modelTree.Items.OfType<TreeViewItem>().First(test.IsModelNode);
                owner.ModelNode_Expanded(modelNode, new RoutedEventArgs());
                TreeViewItem storeyNode = modelNode.Items.OfType<TreeViewItem>().First(test.IsStoreyNode);
                owner.StoreyNode_Expanded(storeyNode, new RoutedEventArgs());
                TreeViewItem categoryNode = storeyNode.Items.OfType<TreeViewItem>().First(test.IsCategoryNode);
                owner.CategoryNode_Expanded(categoryNode, new RoutedEventArgs());
                // Visibility is tested at category level through the category's local indices.
                // RefreshModelTreeChecks runs after each change so the tree labels reflect the new
                // state.
                bool? visibleBefore = owner.native.ElementsVisibleState(test.model.ModelSlot, test.category.LocalIndices);
                owner.native.SetElementsVisible(test.model.ModelSlot, test.category.LocalIndices, visible: false);
                owner.RefreshModelTreeChecks();
                bool? hiddenAfterToggle = owner.native.ElementsVisibleState(test.model.ModelSlot, test.category.LocalIndices);
                TextBlock? hiddenLabel = TreeVisibilityStateLabel(categoryNode);
                // The pattern variables require all three headers to be StackPanels with no
                // CheckBox children.
                bool permanentTreeChecksRemoved = modelNode.Header is StackPanel modelPanel
                    && storeyNode.Header is StackPanel storeyPanel
                    && categoryNode.Header is StackPanel categoryPanel
                    && !modelPanel.Children.OfType<CheckBox>().Any()
                    && !storeyPanel.Children.OfType<CheckBox>().Any()
                    && !categoryPanel.Children.OfType<CheckBox>().Any();
                // The hidden marker must be visible and read exactly "verborgen" under ordinal
                // comparison.
                bool hiddenStateVisible = hiddenLabel != null && hiddenLabel.Visibility == Visibility.Visible && string.Equals(hiddenLabel.Text, "verborgen", StringComparison.Ordinal);
                owner.native.SetElementsVisible(test.model.ModelSlot, test.category.LocalIndices, visible: true);
                owner.RefreshModelTreeChecks();
                bool? visibleAfterRestore = owner.native.ElementsVisibleState(test.model.ModelSlot, test.category.LocalIndices);
                TextBlock? restoredLabel = TreeVisibilityStateLabel(categoryNode);
                // A missing label gives null here, and null never equals Collapsed, so
                // restoredStateClean is false.
                bool restoredStateClean = restoredLabel?.Visibility == Visibility.Collapsed;

                // Index 0 is safe because the category was chosen for having at least one local
                // index.
                int sampleElementIndex = test.category.LocalIndices[0];
                test.element = owner.native.GetElementSummary(test.model.ModelSlot, sampleElementIndex) ?? throw new InvalidDataException("Eerste categorie-element heeft geen semantiek.");
                // The key combines slot, local index and GUID. The GUID search must return this
                // element for checksPassed to hold.
                owner.native.SelectElement(new NativeViewer.ElementKey(test.model.ModelSlot, sampleElementIndex, test.element.Guid));
                IReadOnlyList<ElementSemanticSummary> byGuid = await owner.native.SearchElementsAsync(test.element.Guid, 10);
                string propertyQuery = "";
                // Walks every element of the model across all storeys and categories, skipping
                // those without a summary. It stops at the first one whose properties yield a
                // non-empty query; if none does, the query stays empty.
                foreach (int index in test.model.Storeys.SelectMany((SemanticStoreySummary s) => s.Categories).SelectMany((SemanticCategorySummary c) => c.LocalIndices))
                {
                    ElementSemanticSummary? summary = owner.native.GetElementSummary(test.model.ModelSlot, index);
                    if (summary == null)
                    {
                        continue;
                    }
                    var elementInfo = owner.native.GetElementInfo(new NativeViewer.ElementKey(test.model.ModelSlot, index, summary.Guid));
                    propertyQuery = FirstPropertyQuery(elementInfo?.PropsJson);
                    if (propertyQuery.Length > 0)
                    {
                        break;
                    }
                }
                // Only the property search is timed. An empty query skips the search and yields an
                // empty array, which fails checksPassed.
                Stopwatch stopwatch = Stopwatch.StartNew();
                IReadOnlyList<ElementSemanticSummary> propertyHits = propertyQuery.Length > 0
                    ? await owner.native.SearchElementsAsync(propertyQuery, 251)
                    : Array.Empty<ElementSemanticSummary>();
                stopwatch.Stop();

                // Polls for up to about two seconds for the tree selection to follow the earlier
                // SelectElement. The selected node's element must match both the slot and the
                // sample index.
                bool selectionFocusedTree = false;
                for (int attempt = 0; attempt < 40 && !selectionFocusedTree; attempt++)
                {
                    await Task.Delay(50);
                    selectionFocusedTree = owner.modelTree.SelectedItem is TreeViewItem selected
                        && selected.Tag is ModelTreeNode node
                        && node.Element?.ModelSlot == test.model.ModelSlot
                        && node.Element?.LocalIndex == sampleElementIndex;
                }

                // The category node may hold at most 501 rows, however many elements the category
                // has.
                bool materializationBounded = categoryNode.Items.Count <= 501;
                bool checksPassed = visibleBefore == true
                    && hiddenAfterToggle == false
                    && visibleAfterRestore == true
                    && byGuid.Any(test.IsSelectedElement)
                    && propertyQuery.Length > 0
                    && propertyHits.Count > 0
                    && owner.propPanel.Visibility == Visibility.Visible;
                // ok is the conjunction of every individual check. The fields written below record
                // each one so a failure can be traced to its cause.
                bool ok = checksPassed && materializationBounded && selectionFocusedTree && permanentTreeChecksRemoved && hiddenStateVisible && restoredStateClean
                    && storeyMenuOpened && storeyFilterApplied && storeyMapFollowsFilter && repeatedStoreyClickRestored && allStoreysRestored;
                result["ok"] = ok;
                result["models"] = models.Count;
                result["storeys"] = test.model.Storeys.Count;
                result["category"] = test.category.Name;
                result["categoryElements"] = test.category.LocalIndices.Count;
                result["materializedRows"] = categoryNode.Items.Count;
                result["materializationBounded"] = materializationBounded;
                result["visibleBefore"] = visibleBefore;
                result["hiddenAfterToggle"] = hiddenAfterToggle;
                result["visibleAfterRestore"] = visibleAfterRestore;
                result["permanentTreeChecksRemoved"] = permanentTreeChecksRemoved;
                result["hiddenStateVisible"] = hiddenStateVisible;
                result["restoredStateClean"] = restoredStateClean;
                result["storeyMenuOpened"] = storeyMenuOpened;
                result["storeyFilter"] = test.testedStorey?.Name;
                result["storeyFilterApplied"] = storeyFilterApplied;
                result["storeyMapFollowsFilter"] = storeyMapFollowsFilter;
                result["storeyMapLevel"] = navigationAfterFilter.Storey;
                result["storeyMapLevels"] = navigationAfterFilter.StoreyCount;
                result["repeatedStoreyClickRestored"] = repeatedStoreyClickRestored;
                result["allStoreysRestored"] = allStoreysRestored;
                result["searchByGuidHits"] = byGuid.Count;
                result["propertyQuery"] = propertyQuery;
                result["propertySearchHits"] = propertyHits.Count;
                result["propertySearchMs"] = stopwatch.ElapsedMilliseconds;
                result["canvasSelectionFocusedTree"] = selectionFocusedTree;
                result["selectionPanelVisible"] = owner.propPanel.Visibility == Visibility.Visible;
            }
            catch (Exception ex)
            {
                // ex.ToString() keeps the exception type and stack trace in the report.
                result["ok"] = false;
                result["error"] = ex.ToString();
            }
            try
            {
                // GetDirectoryName returns null for a root path, in which case "." is created
                // instead.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outJson)) ?? ".");
                File.WriteAllText(outJson, result.ToJsonString(new JsonSerializerOptions
                {
                    WriteIndented = true
                }));
            }
            catch
            {
            }
            Application.Current.Shutdown();
        }
    }
}
