/*
 * Builds and keeps in sync the model panel: a flat list of loaded models with three-state
 * visibility checkboxes, and a tree of model, storey, category and element nodes whose children
 * are created only when a node is first expanded. Every tree item carries its ModelTreeNode in
 * Tag; show/hide actions go to the native viewer, after which RefreshModelTreeChecks re-reads
 * visibility for every created item and rebuilds the model list. The flags _refreshingModelTree,
 * _syncingTreeSelection and _selectionFromTree mark programmatic updates so that event handlers
 * don't feed changes back into the viewer. Search restarts a debounce timer on typing and cancels
 * any earlier search through a CancellationTokenSource.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using IOPath = System.IO.Path;
using Microsoft.Web.WebView2.Wpf;

namespace LorviTix;

public partial class MainWindow : System.Windows.Window
{
    private void RenderLoadedModels()
    {
        // Returns before the panel controls or the viewer exist; nothing is cleared in that case,
        // so the list shown before stays as it was.
        if (loadedModelsSection is null || loadedModelsList is null || loadedModelsCount is null || native is null)
            return;
        // The list is rebuilt from scratch on every call, so each checkbox and handler is
        // recreated; callers re-render after any selection or visibility change.
        loadedModelsList.Children.Clear();
        loadedModelsSection.Visibility = _modelPanelModels.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // One model gives "1 model"; any other count, such as 3, gives "3 modellen". Zero never
        // shows because the section is collapsed and the method returns.
        loadedModelsCount.Text = _modelPanelModels.Count == 1 ? "1 model" : $"{_modelPanelModels.Count} modellen";
        if (_modelPanelModels.Count == 0) return;
        // Sorted by name, ignoring case, in the current culture; models with equal names are
        // ordered by slot so the order stays stable between renders.
        foreach (var model in _modelPanelModels.OrderBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(candidate => candidate.ModelSlot))
        {
            var selected = _selectedModelSlot == model.ModelSlot;
            var item = new Border { Background = selected ? Br("#e9f2fb") : System.Windows.Media.Brushes.Transparent, BorderBrush = selected ? Br("#9ebbd6") : System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 4, 5, 4), Margin = new Thickness(0, 0, 0, 3), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = model.Name };
            var row = new Grid(); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A null element list asks for the state of the whole model: true means visible, false
            // means hidden, and null means partly hidden. IsChecked is set before the handlers are
            // attached, so building the row never changes the viewer.
            var visibility = new System.Windows.Controls.CheckBox { IsThreeState = true, IsChecked = native.ElementsVisibleState(model.ModelSlot, null), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), ToolTip = "Toon of verberg dit model" };
            visibility.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, model.Name + " tonen of verbergen");
            visibility.Checked += (_, _) => SetLoadedModelVisible(model.ModelSlot, true);
            visibility.Unchecked += (_, _) => SetLoadedModelVisible(model.ModelSlot, false);
            // A three-state checkbox cycles from checked to indeterminate when clicked. Treating
            // indeterminate as hide means a click on a visible model hides it, and the user can
            // never set a partial state directly.
            visibility.Indeterminate += (_, _) => SetLoadedModelVisible(model.ModelSlot, false);
            Grid.SetColumn(visibility, 0); row.Children.Add(visibility);
            var title = new TextBlock { Text = model.Name, Foreground = Br("#202a35"), FontSize = 11, FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(title, 1); row.Children.Add(title);
            // Only the selected row shows the replace and remove buttons, which take the third
            // column in place of the element count.
            if (selected)
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
                actions.Children.Add(NewInlineButton("Vervangen", "Vervang alleen dit model", ReplaceSelectedModel_Click));
                actions.Children.Add(NewInlineButton("Verwijderen", "Haal dit model uit de sessie", RemoveSelectedModel_Click));
                Grid.SetColumn(actions, 2); row.Children.Add(actions);
                item.ToolTip = $"{model.Name} · {model.ElementCount:N0} elementen";
            }
            else
            {
                var count = new TextBlock { Text = model.ElementCount.ToString("N0"), Foreground = Br("#6e7d8d"), FontSize = 10, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = $"{model.ElementCount:N0} elementen" };
                Grid.SetColumn(count, 2); row.Children.Add(count);
            }
            // Clicking anywhere on the row selects that model, and SelectLoadedModel re-renders
            // the list so the buttons move to the new row.
            item.Child = row; item.MouseLeftButtonDown += (_, _) => SelectLoadedModel(model);
            item.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, $"Model {model.Name}, {model.ElementCount:N0} elementen");
            loadedModelsList.Children.Add(item);
        }
    }
    private void SelectLoadedModel(SemanticModelSummary model) { _selectedModelSlot = model.ModelSlot; RenderLoadedModels(); }
    private void SetLoadedModelVisible(int modelSlot, bool visible)
    {
        // Skips changes made while the tree is being refreshed programmatically.
        if (_refreshingModelTree || native is null) return;
        native.SetModelVisible(modelSlot, visible);
        // After a manual change the storey visibility is marked as custom, the tree states and
        // model list are re-read from the viewer, and keyboard focus goes back to the viewer.
        MarkStoreyVisibilityCustom();
        RefreshModelTreeChecks();
        native.Focus();
    }

    // -------------------- modelboom --------------------

    private TreeViewItem NewTreeItem(ModelTreeNode node, string label)
    {
        // Header: label zwart, zichtbaarheidstoestand grijs; verborgen items worden gedimd.
        var item = new TreeViewItem { Tag = node, Margin = new Thickness(0, 1, 0, 1), ToolTip = label };
        item.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, label);
        item.SetValue(System.Windows.Automation.AutomationProperties.HelpTextProperty, "Rechtsklik voor tonen of verbergen");
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Br("#202a35"),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The second TextBlock is found later by its "visibility-state" tag; it starts collapsed
        // and UpdateTreeItemVisibilityState shows it only for hidden or partly hidden nodes.
        header.Children.Add(new TextBlock
        {
            Tag = "visibility-state",
            Foreground = Br("#6e7d8d"),
            FontSize = 10,
            FontStyle = FontStyles.Italic,
            Margin = new Thickness(6, 1, 0, 0),
            Visibility = Visibility.Collapsed,
        });
        item.Header = header;
        // The state is read as soon as the item is created, so children that are loaded late show
        // the current visibility without a full refresh.
        UpdateTreeItemVisibilityState(item, node);
        // Model-item: selectie markeert dit model in de lijst met geladen modellen.
        if (node.Kind == "model" && node.Model is not null)
        {
            item.Selected += (_, e) =>
            {
                // Selected is a routed event that bubbles up from child items; comparing
                // OriginalSource ignores selections that belong to descendants.
                if (!ReferenceEquals(e.OriginalSource, item)) return;
                _selectedModelSlot = node.ModelSlot;
                RenderLoadedModels();
            };
        }
        else if (node.Element is not null)
        {
            // Ctrl+klik toggelt een element in/uit de multi-selectie. Een klik op een al
            // geselecteerd item selecteert het element opnieuw exclusief.
            item.PreviewMouseLeftButtonDown += (_, e) =>
            {
                bool toggle = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                // A plain click on an unselected item is left to the TreeView, whose Selected
                // event then selects exclusively. A plain click on an item that is already
                // selected raises no new Selected event, so it is handled here.
                if (!toggle && !item.IsSelected)
                {
                    return;
                }
                e.Handled = true;
                SelectTreeElement(node.Element, toggle);
                // IsSelected then mirrors whether the viewer has any selection. The flag stops the
                // Selected handler below from making a second, exclusive selection that would undo
                // a Ctrl toggle. For example, Ctrl+click on the only selected element removes it,
                // SelectionCount becomes 0, and the item is deselected.
                _syncingTreeSelection = true;
                try
                {
                    item.IsSelected = native is not null && native.SelectionCount > 0;
                    if (item.IsSelected) item.BringIntoView();
                }
                finally
                {
                    _syncingTreeSelection = false;
                }
            };
            // Gewone selectie van het item selecteert het element exclusief, behalve tijdens synchronisatie.
            item.Selected += (_, e) =>
            {
                if (!ReferenceEquals(e.OriginalSource, item)) return;
                // Skipped while the Ctrl+click handler is setting IsSelected itself.
                if (_syncingTreeSelection) return;
                SelectTreeElement(node.Element, false);
            };
        }

        // Rechtsklik-context: tonen / verbergen / isoleren, ook voor een enkel element.
        var menu = new ContextMenu();
        if (node.Element is not null)
        {
            var pick = new MenuItem { Header = "Selecteren" };
            pick.Click += (_, _) => SelectTreeElement(node.Element!, false);
            menu.Items.Add(pick);
            var toggle = new MenuItem { Header = "Toevoegen aan selectie" };
            toggle.Click += (_, _) => SelectTreeElement(node.Element!, true);
            menu.Items.Add(toggle);
            var isolate = new MenuItem { Header = "Selectie isoleren" };
            // The element is put into the selection first, then the review command acts on that
            // selection.
            isolate.Click += (_, _) => { EnsureContextElementSelected(node.Element); ExecuteReviewCommand(ReviewCommand.ToggleIsolate, true, null); };
            menu.Items.Add(isolate);
            var hideSel = new MenuItem { Header = "Selectie verbergen" };
            hideSel.Click += (_, _) => { EnsureContextElementSelected(node.Element); ExecuteReviewCommand(ReviewCommand.HideSelection, true, null); };
            menu.Items.Add(hideSel);
            // Headers are recomputed each time the menu opens, because the selection and the
            // isolation state can change after the menu was built.
            menu.Opened += (_, _) =>
            {
                bool selected = native?.IsElementSelected(new NativeViewer.ElementKey(node.Element.ModelSlot, node.Element.LocalIndex, node.Element.Guid)) ?? false;
                toggle.Header = selected ? "Uit selectie verwijderen" : "Toevoegen aan selectie";
                isolate.Header = native?.IsolateActive == true ? "Isolatie opheffen" : "Selectie isoleren";
            };
            menu.Items.Add(new Separator());
        }
        // Show and hide act on the node's LocalIds, which for an element node is that single local
        // index.
        var show = new MenuItem { Header = node.Element is null ? "Tonen" : "Dit element tonen" };
        show.Click += (_, _) => SetNodeVisible(node, true);
        menu.Items.Add(show);
        var hide = new MenuItem { Header = node.Element is null ? "Verbergen" : "Dit element verbergen" };
        hide.Click += (_, _) => SetNodeVisible(node, false);
        menu.Items.Add(hide);
        item.ContextMenu = menu;

        return item;
    }

    // True als de bron binnen een CheckBox ligt (visuele of logische boom omhoog).
    private static bool IsInsideCheckBox(DependencyObject? source)
    {
        // Walks up through the visual parent for visuals and through the logical parent for other
        // objects, such as text content elements. It returns true on the first CheckBox, and the
        // source itself counts.
        for (var node = source; node is not null; node = node is Visual or Visual3D
            ? VisualTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node))
        {
            if (node is CheckBox) return true;
        }
        return false;
    }

    // Onderdruk het automatisch in beeld scrollen van tree-items bij selectie.
    private void ModelTree_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Marking the request handled stops the tree from scrolling by itself whenever a tree item
        // asks to be brought into view.
        if (e.OriginalSource is TreeViewItem) e.Handled = true;
    }

    // Lui laden: de kinderen van een node worden pas bij het openen aangemaakt.

    private void ModelNode_Expanded(object sender, RoutedEventArgs e)
    {
        // Runs only for this item's own event, not one bubbling up from a storey or category, and
        // only while the single placeholder child is still present.
        if (sender is not TreeViewItem { Tag: ModelTreeNode node } item || !ReferenceEquals(e.OriginalSource, item) || node.Model is null || item.Items.Count != 1) return;
        item.Items.Clear();
        foreach (var storey in node.Model.Storeys)
        {
            // The storey node joins the local indices of all its categories, so showing or hiding
            // a storey covers all its elements. For example, categories of 3 and 5 elements give
            // the label "(8)".
            var selectionNode = new ModelTreeNode("storey", node.ModelSlot, storey.Categories.SelectMany(category => category.LocalIndices).ToArray(), node.Model, storey);
            var storeyItem = NewTreeItem(selectionNode, $"{storey.Name} ({selectionNode.LocalIds!.Count:N0})");
            // Een placeholder maakt de verdieping herkenbaar uitklapbaar; categorieen volgen bij het openen.
            storeyItem.Items.Add(new TreeViewItem { Header = "Categorieen laden...", IsEnabled = false });
            storeyItem.Expanded += StoreyNode_Expanded;
            item.Items.Add(storeyItem);
        }
        // A model without storeys gets a disabled notice, so it does not open to an empty list.
        if (item.Items.Count == 0) item.Items.Add(new TreeViewItem { Header = "Geen semantische verdiepingen.", IsEnabled = false });
    }

    private void StoreyNode_Expanded(object sender, RoutedEventArgs e)
    {
        // Same guard as for models: only the item's own event, and only while the placeholder is
        // its single child.
        if (sender is not TreeViewItem { Tag: ModelTreeNode node } item || !ReferenceEquals(e.OriginalSource, item) || node.Storey is null || item.Items.Count != 1) return;
        item.Items.Clear();
        foreach (var category in node.Storey.Categories)
        {
            var catNode = new ModelTreeNode("category", node.ModelSlot, category.LocalIndices, node.Model, node.Storey, category);
            var catItem = NewTreeItem(catNode, $"{category.Name} ({category.LocalIndices.Count:N0})");
            catItem.Items.Add(new TreeViewItem { Header = "Elementen laden...", IsEnabled = false });
            catItem.Expanded += CategoryNode_Expanded;
            item.Items.Add(catItem);
        }
    }

    // Pas bij het openen van een categorie de per-element nodes materialiseren.
    private void CategoryNode_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanding a category also needs the viewer, because its element nodes are built from
        // viewer summaries.
        if (sender is not TreeViewItem { Tag: ModelTreeNode { LocalIds: not null } node } item || item.Items.Count != 1 || native is null) return;
        MaterializeCategory(item, node, null);
    }

    // Vult een categorie-node met maximaal 500 element-nodes; een gevraagd element (ensureLocal)
    // uit deze categorie wordt zo nodig extra toegevoegd.
    private void MaterializeCategory(TreeViewItem item, ModelTreeNode node, int? ensureLocal)
    {
        if (node.LocalIds is null || native is null) return;
        item.Items.Clear();
        const int MaxChildren = 500;
        // With 1200 ids and an ensureLocal at position 900, the first 500 are taken and the target
        // is added: 501 items, and the trailing notice reports 699 more.
        var locals = node.LocalIds.Take(MaxChildren).ToList();
        if (ensureLocal is int target && node.LocalIds.Contains(target) && !locals.Contains(target))
        {
            locals.Add(target);
        }
        foreach (var local in locals)
        {
            var summary = native.GetElementSummary(node.ModelSlot, local);
            // Elements the viewer has no summary for are skipped. The count of remaining elements
            // is based on locals, not on the items actually added.
            if (summary is null) continue;
            var label = string.IsNullOrWhiteSpace(summary.Name) ? summary.Type : summary.Name;
            item.Items.Add(NewTreeItem(new ModelTreeNode("element", node.ModelSlot, new[] { local }, Element: summary), label));
        }
        var left = Math.Max(0, node.LocalIds.Count - locals.Count);
        if (left > 0) item.Items.Add(new TreeViewItem { Header = $"Nog {left:N0} elementen - gebruik zoeken om gericht te vinden.", IsEnabled = false });
    }

    // -------------------- acties --------------------

    private void SetNodeVisible(ModelTreeNode node, bool visible)
    {
        if (_refreshingModelTree || native is null) return;
        // Only model nodes have null LocalIds and hide the whole slot; storey, category and
        // element nodes hide just their own indices.
        if (node.LocalIds is null)
        {
            native.SetModelVisible(node.ModelSlot, visible);
        }
        else
        {
            native.SetElementsVisible(node.ModelSlot, node.LocalIds, visible);
        }
        MarkStoreyVisibilityCustom();
        RefreshModelTreeChecks();
        native.Focus();
    }

    private void RefreshModelTreeChecks()
    {
        if (modelTree is null || native is null) return;
        // While the flag is set, handlers set off by programmatic updates return early; finally
        // clears it even if an update throws. The model list is rebuilt only after the flag is
        // cleared.
        _refreshingModelTree = true;
        try
        {
            foreach (var item in modelTree.Items.OfType<TreeViewItem>())
                RefreshModelTreeChecks(item);
        }
        finally
        {
            _refreshingModelTree = false;
        }

        RenderLoadedModels();
    }

    /// <summary>
    /// Recursion visits only items that have been created; placeholders have no ModelTreeNode tag
    /// and no children.
    /// </summary>
    private void RefreshModelTreeChecks(TreeViewItem item)
    {
        if (item.Tag is ModelTreeNode node)
        {
            UpdateTreeItemVisibilityState(item, node);
        }

        foreach (var child in item.Items.OfType<TreeViewItem>())
            RefreshModelTreeChecks(child);
    }

    private void UpdateTreeItemVisibilityState(TreeViewItem item, ModelTreeNode node)
    {
        if (native is null || item.Header is not StackPanel) return;
        var stateLabel = TreeVisibilityStateLabel(item);
        if (stateLabel is null) return;

        // True hides the label and keeps full opacity; false shows "verborgen" at 0.64 opacity;
        // null shows "deels verborgen" at 0.82.
        bool? state = native.ElementsVisibleState(node.ModelSlot, node.LocalIds);
        stateLabel.Text = state == false ? "verborgen" : "deels verborgen";
        stateLabel.Visibility = state == true ? Visibility.Collapsed : Visibility.Visible;
        item.Opacity = state == false ? 0.64 : state is null ? 0.82 : 1;
        item.SetValue(System.Windows.Automation.AutomationProperties.ItemStatusProperty,
            state == false ? "verborgen" : state is null ? "deels verborgen" : "zichtbaar");
    }

    private static TextBlock? TreeVisibilityStateLabel(TreeViewItem item)
    {
        // Zoekt de TextBlock met de zichtbaarheidstoestand in de header van het item.
        return item.Header is StackPanel panel
            ? panel.Children.OfType<TextBlock>().FirstOrDefault(text => Equals(text.Tag, "visibility-state"))
            : null;
    }

    private void ModelSearch_Changed(object sender, TextChangedEventArgs e)
    {
        // Ignored before the window has loaded and while the text is set programmatically. Each
        // keystroke restarts the timer, so only a pause in typing lets it run out.
        if (!IsLoaded || _settingModelSearch) return;
        _modelSearchDebounce.Stop();
        _modelSearchDebounce.Start();
    }

    // Zoekt elementen over alle modellen; een lege zoekterm herstelt de volledige boom.
    private async void RenderModelSearch()
    {
        if (modelTree is null || native is null) return;
        var query = (modelSearch?.Text ?? "").Trim();
        // An empty query does not cancel a running search; the text check after the await keeps a
        // late result from replacing the restored tree.
        if (query.Length == 0)
        {
            PopulateModelPanel();
            return;
        }
        // Elke nieuwe zoekopdracht annuleert de vorige; alleen het actuele resultaat wordt getoond.
        _semanticSearchCts?.Cancel();
        var cts = _semanticSearchCts = new CancellationTokenSource();
        if (modelTreeHint is not null) modelTreeHint.Text = "Zoeken...";
        List<ElementSemanticSummary> matches;
        try
        {
            // Asking for 251 results shows that the cap of 250 was passed without counting every
            // match.
            matches = (await native.SearchElementsAsync(query, 251, cts.Token)).ToList();
        }
        catch (OperationCanceledException)
        {
            // A cancelled search returns silently; the newer search owns the tree and the hint
            // text.
            return;
        }
        // The result is dropped if a newer search replaced the token source, or if the box text
        // changed since the query was read.
        if (ReferenceEquals(_semanticSearchCts, cts) is false
            || !string.Equals(query, (modelSearch?.Text ?? "").Trim(), StringComparison.Ordinal))
        {
            return;
        }
        var capped = matches.Count > 250;
        if (capped) matches.RemoveRange(250, matches.Count - 250);

        // Results replace the root items with a flat list of element nodes, each labelled with its
        // model name.
        modelTree.Items.Clear();
        foreach (var element in matches)
        {
            var modelName = ModelNameForSlot(element.ModelSlot);
            var label = $"[{modelName}]  {element.Name}  -  {element.Type}  -  {element.Category}";
            modelTree.Items.Add(NewTreeItem(new ModelTreeNode("element", element.ModelSlot, new[] { element.LocalIndex }, Element: element), label));
        }
        if (modelTreeHint is not null)
        {
            modelTreeHint.Text = matches.Count == 0 ? "Geen resultaten."
                : capped ? $"250 resultaten; verfijn je zoekterm."
                : $"{matches.Count} resultaat/resultaten.";
        }
    }

    // Selecteert een element uit de boom in de viewer: exclusief, of met toggle in/uit de selectie.
    private void SelectTreeElement(ElementSemanticSummary element, bool toggle = false)
    {
        if (native is null) return;
        var key = new NativeViewer.ElementKey(element.ModelSlot, element.LocalIndex, element.Guid);
        // The refocus flag is set only when a toggle removes an element that was already selected.
        _treeSelectionNeedsRefocus = toggle && native.IsElementSelected(key);
        // Marks the viewer's selection change as coming from the tree for the length of the call;
        // finally clears the mark even if the viewer throws.
        _selectionFromTree = true;
        try
        {
            if (toggle)
            {
                native.ToggleSelection(key);
            }
            else
            {
                native.ReplaceSelection(key);
            }
        }
        finally { _selectionFromTree = false; }
    }
}
