/*
 * Routes review commands to the native viewer and builds the toolbar drop-down menus for views,
 * measuring, location, checks and storeys. ExecuteReviewCommand and SetProjection first check for
 * a viewer and at least one model. They then call the viewer, write a Dutch status text into
 * modeHint and return whether anything visible changed. Each toolbar menu is rebuilt from the
 * viewer's current state every time it opens, so its enabled and checked flags match the moment of
 * opening. The storey menu loads semantic summaries asynchronously and groups storeys by name
 * across models. It caches those groups per viewer RuntimeGeneration and drops any result whose
 * generation went stale during an await.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LorviTix;

public partial class MainWindow
{
    /// <summary>
    /// Handles one review command. The return value reports whether visible state
    /// changed and therefore the BCF snapshot may need refreshing.
    /// </summary>
    private bool ExecuteReviewCommand(
        ReviewCommand command,
        bool focusNative = true,
        NativeViewer.ReviewContextHit? contextHit = null)
    {
        // Without a viewer there is nothing to act on, so no hint is written and focus is not
        // moved.
        if (native == null)
        {
            return false;
        }

        // An empty model set returns before the switch, so no command runs and the viewer is not
        // focused.
        if (native.ModelCount == 0)
        {
            if (modeHint != null) modeHint.Text = NoModelTip;
            return false;
        }

        // Starts as true, so Fit, ToggleMeasure and ClearMeasure always report a change. Cases
        // that can end with nothing visible changed set it to false themselves.
        var changed = true;

        switch (command)
        {
            case ReviewCommand.ShowProperties:
            {
                // A right-clicked element wins. Otherwise the primary selection is used, but only
                // while the viewer reports a selection, so a leftover _selectionPrimary is ignored
                // when nothing is selected.
                var element = contextHit?.Element ?? (native.HasSelection ? _selectionPrimary : null);
                if (element is not { } elementKey)
                {
                    if (modeHint != null)
                    {
                        modeHint.Text = "Eigenschappen: kies eerst een element";
                    }

                    changed = false;
                    break;
                }

                // Only a right-clicked element replaces the selection; opening properties for the
                // current selection leaves a multi-selection untouched.
                if (contextHit?.Element != null)
                {
                    native.ReplaceSelection(elementKey);
                }

                // Feeds the chosen element and the viewer's info for it into OnNativeSelection,
                // which shows the properties.
                OnNativeSelection(elementKey, native.GetElementInfo(elementKey));
                if (modeHint != null)
                {
                    modeHint.Text = "Eigenschappen geopend";
                }

                break;
            }

            case ReviewCommand.Fit:
                native.FitView();
                if (modeHint != null)
                {
                    modeHint.Text = "Model passend in beeld";
                }

                break;

            case ReviewCommand.ToggleSection:
                // Both flags are read before toggling because the hint describes the transition.
                // For example, with placement active and sections present, the toggle cancels
                // placement and the hint says the remaining planes stay active.
                var wasSectionActive = native.SectionActive;
                var wasPlacementActive = native.SectionPlacementActive;
                changed = native.ToggleSectionPlacement();
                if (modeHint != null)
                {
                    // With placement not yet active, the hint invites a click. When sections
                    // already exist it shows the count against a limit of 6, e.g. "(2/6)".
                    modeHint.Text = wasPlacementActive
                        ? wasSectionActive
                            ? $"Toevoegen geannuleerd · {native.SectionPlaneCount} doorsneden blijven actief"
                            : "Doorsnede geannuleerd"
                        : wasSectionActive
                            ? $"Doorsnede toevoegen ({native.SectionPlaneCount}/6): klik een vlak in het model; Esc annuleert"
                            : "Doorsnede: klik een vlak in het model; Esc annuleert";
                }

                break;

            case ReviewCommand.SectionAtContextFace:
                // Without a context hit the && short-circuits, so TryActivateSection is never
                // called and the command reports no change.
                changed = contextHit.HasValue &&
                    native.TryActivateSection(contextHit.Value);
                if (!changed && modeHint != null)
                {
                    modeHint.Text = "Snijvlak hier: kies met rechts een geldig vlak";
                }

                break;

            case ReviewCommand.SectionBoxAroundSelection:
                // The selection is replaced only when the clicked element is not already selected,
                // so a multi-selection that contains it is kept for the box.
                if (contextHit?.Element is { } sectionBoxElement && !native.IsElementSelected(sectionBoxElement))
                {
                    native.ReplaceSelection(sectionBoxElement);
                }

                // The result of the box creation decides the return value; no hint is written
                // here.
                changed = native.CreateSectionBoxAroundSelection();
                break;

            case ReviewCommand.ClearSections:
                // ClearAllSections returning false is read as "nothing to clear" and explained in
                // the hint.
                changed = native.ClearAllSections();
                if (!changed && modeHint != null)
                {
                    modeHint.Text = "Er zijn geen doorsneden om te wissen";
                }
                break;

            case ReviewCommand.ToggleMeasure:
                native.ToggleMeasure();
                break;

            case ReviewCommand.ClearMeasure:
                native.ClearMeasure();
                break;

            case ReviewCommand.ToggleIsolate:
            case ReviewCommand.IsolateSelection:
                // A right-clicked element becomes the selection, and any active isolation is
                // lifted first. The toggle below then isolates the new selection instead of
                // releasing the old one.
                if (contextHit?.Element is { } selectedElement)
                {
                    native.ReplaceSelection(selectedElement);
                    if (native.IsolateActive)
                    {
                        native.ToggleIsolate();
                    }
                }
                else if (command == ReviewCommand.IsolateSelection &&
                    native.IsolateActive && native.HasSelection)
                {
                    // With IsolateSelection, no context hit and isolation already active, this
                    // lift plus the toggle below re-isolates the current selection. ToggleIsolate
                    // in the same state only releases.
                    native.ToggleIsolate();
                }

                // Reached when there is neither an isolation to release nor a selection to
                // isolate.
                if (!native.IsolateActive && !native.HasSelection)
                {
                    if (modeHint != null)
                    {
                        modeHint.Text = "Isoleer: selecteer eerst een of meer elementen";
                    }

                    changed = false;
                    break;
                }

                // Read before toggling so the hint names the direction of the switch.
                var wasIsolated = native.IsolateActive;
                native.ToggleIsolate();
                if (modeHint != null)
                {
                    modeHint.Text = wasIsolated ? "Isolatie opgeheven" : "Selectie geïsoleerd";
                }

                break;

            case ReviewCommand.HideSelection:
                if (contextHit?.Element is { } hiddenElement)
                {
                    native.ReplaceSelection(hiddenElement);
                }
                if (!native.HasSelection)
                {
                    if (modeHint != null)
                    {
                        modeHint.Text = "Verberg: selecteer eerst een of meer elementen";
                    }

                    changed = false;
                    break;
                }

                // HideSelection returns how many elements it hid. Storey visibility is marked
                // custom only when that count is above zero, since a zero result leaves visibility
                // as it was.
                var hidden = native.HideSelection();
                if (hidden > 0)
                {
                    MarkStoreyVisibilityCustom();
                }

                // The model tree checks are refreshed even when nothing was hidden.
                RefreshModelTreeChecks();
                if (modeHint != null)
                {
                    // N0 prints the count with the current culture's group separators, e.g. 1234
                    // as "1,234" or "1.234".
                    modeHint.Text = hidden switch
                    {
                        0 => "Deze selectie kon niet worden verborgen",
                        1 => "1 element verborgen",
                        _ => $"{hidden:N0} elementen verborgen"
                    };
                }

                changed = hidden > 0;
                break;

            case ReviewCommand.ShowAll:
                // Showing everything also resets the storey filter state: no active storey, mode
                // All, and the stamp set to the viewer's current generation.
                native.ShowAll();
                _activeStoreyKey = null;
                _storeyVisibilityGeneration = native.RuntimeGeneration;
                _storeyVisibilityMode = StoreyVisibilityMode.All;
                // A null Tag is the off state, matching the "on"/null Tag used by the other
                // toolbar buttons.
                if (btnTbStoreys != null) btnTbStoreys.Tag = null;
                RefreshModelTreeChecks();
                if (modeHint != null)
                {
                    modeHint.Text = "Alles zichtbaar";
                }

                break;

            case ReviewCommand.OpenColors:
                // Returns before the focus step at the end, so focus stays with the opened popup
                // rather than moving to the viewer.
                if (displayOptionsPopup == null || colorExpander == null)
                {
                    return false;
                }

                displayOptionsPopup.IsOpen = true;
                colorExpander.IsExpanded = true;
                RefreshColorModeUi();
                return true;

            // Comments are not handled here; the command only shows a hint and reports no change.
            case ReviewCommand.AddComment:
                if (modeHint != null)
                {
                    modeHint.Text = "Opmerkingen volgen in de aparte BCF-ring";
                }

                changed = false;
                break;

            case ReviewCommand.ToggleProjection:
                // Returns directly because SetProjection does its own guards and focus handling.
                return SetProjection(!native.Orthographic, focusNative);
        }

        // Every path that reaches this point hands keyboard focus back to the viewer when asked.
        if (focusNative)
        {
            native.Focus();
        }

        // The caller uses this to decide whether the BCF snapshot may need refreshing.
        return changed;
    }

    /// <summary>
    /// Repeats the viewer and model guards because the views menu calls it directly. It reports
    /// true whenever a projection was applied, even if it equals the current one.
    /// </summary>
    private bool SetProjection(bool orthographic, bool focusNative)
    {
        if (native == null)
        {
            return false;
        }

        if (native.ModelCount == 0)
        {
            if (modeHint != null) modeHint.Text = NoModelTip;
            return false;
        }

        native.SetOrthographic(orthographic);
        if (modeHint != null)
        {
            modeHint.Text = orthographic ? "Orthografische projectie" : "Perspectiefprojectie";
        }

        if (focusNative)
        {
            native.Focus();
        }

        return true;
    }

    // ----- Canonical toolbar menus -------------------------------------

    private static System.Windows.Controls.ContextMenu NewReviewMenu(
        System.Windows.UIElement target, double minWidth)
    {
        // Shared look for the toolbar drop-downs: opens below the given button, with colours given
        // as hex strings.
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = target,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            Background = Br("#fffdf9"),
            Foreground = Br("#202a35"),
            BorderBrush = Br("#d7d3ca"),
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(6),
            MinWidth = minWidth,
            HasDropShadow = true
        };
        return menu;
    }

    private static System.Windows.Controls.MenuItem AddMenuEntry(
        System.Windows.Controls.ItemsControl menu, string header, string gesture,
        bool enabled, string tooltip, Action click, object? tag = null, bool isChecked = false)
    {
        // IsChecked only shows state here; the item is not made checkable, so clicking does not
        // flip the mark itself. The menus are rebuilt on each open to refresh it.
        var item = new System.Windows.Controls.MenuItem
        {
            Header = header,
            InputGestureText = gesture,
            IsEnabled = enabled,
            IsChecked = isChecked,
            Tag = tag,
            ToolTip = tooltip,
            Padding = new System.Windows.Thickness(8, 6, 18, 6)
        };
        // Disabled entries still show their tooltip, which is where the reason for disabling (such
        // as NoModelTip) is given.
        ToolTipService.SetShowOnDisabled(item, true);
        // The routed-event arguments are dropped; each entry runs only its own action.
        item.Click += (_, __) => click();
        menu.Items.Add(item);
        return item;
    }

    private void OpenToolbarMenu(System.Windows.Controls.ContextMenu menu)
    {
        // Menus are rebuilt on every open, so this handler is attached once per menu instance and
        // never piles up.
        menu.Closed += (_, __) =>
        {
            // Cleared only if this menu is still the tracked one, so a newer menu opened meanwhile
            // stays tracked.
            if (ReferenceEquals(_openToolbarMenu, menu))
            {
                _openToolbarMenu = null;
            }

            // Deferred at Input priority so focus is restored after the menu has finished closing
            // rather than during it.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                // The focus target is consumed once. A hidden, disabled or absent target falls
                // back to the viewer.
                var focus = _focusAfterToolbarMenu;
                _focusAfterToolbarMenu = null;
                if (focus is { IsVisible: true, IsEnabled: true })
                {
                    focus.Focus();
                    return;
                }

                native?.Focus();
            });
        };
        // Reset before opening so a target left by an earlier menu cannot receive focus when this
        // one closes.
        _focusAfterToolbarMenu = null;
        _openToolbarMenu = menu;
        menu.IsOpen = true;
    }

    private System.Windows.Controls.ContextMenu BuildViewsMenu()
    {
        // Dereferences native without a null check; Tb_Views returns early when it is null.
        var menu = NewReviewMenu(btnTbViews, minWidth: 210);
        var hasModel = native.ModelCount > 0;
        // The Tag carries the command, identifying the entry for code that inspects menu items.
        AddMenuEntry(menu, "In beeld", "Home", hasModel,
            hasModel ? "Het hele model passend in beeld" : NoModelTip,
            () => ExecuteReviewCommand(ReviewCommand.Fit, focusNative: true), ReviewCommand.Fit);
        menu.Items.Add(new System.Windows.Controls.Separator
        {
            Margin = new System.Windows.Thickness(4, 3, 4, 3)
        });
        AddMenuEntry(menu, "Voor", string.Empty, hasModel, hasModel ? "Vooraanzicht van het model" : NoModelTip,
            () => StandardView(NativeViewer.StandardView.Front));
        AddMenuEntry(menu, "Achter", string.Empty, hasModel, hasModel ? "Achteraanzicht van het model" : NoModelTip,
            () => StandardView(NativeViewer.StandardView.Back));
        AddMenuEntry(menu, "Links", string.Empty, hasModel, hasModel ? "Linkeraanzicht van het model" : NoModelTip,
            () => StandardView(NativeViewer.StandardView.Left));
        AddMenuEntry(menu, "Rechts", string.Empty, hasModel, hasModel ? "Rechteraanzicht van het model" : NoModelTip,
            () => StandardView(NativeViewer.StandardView.Right));
        AddMenuEntry(menu, "Boven", string.Empty, hasModel, hasModel ? "Bovenaanzicht van het model" : NoModelTip,
            () => StandardView(NativeViewer.StandardView.Top));
        AddMenuEntry(menu, "Onder", string.Empty, hasModel, hasModel ? "Onderaanzicht van het model" : NoModelTip,
            () => StandardView(NativeViewer.StandardView.Bottom));
        menu.Items.Add(new System.Windows.Controls.Separator
        {
            Margin = new System.Windows.Thickness(4, 3, 4, 3)
        });
        // The projection state is read once, so both projection entries are checked consistently.
        var orthographic = native.Orthographic;
        // A null tooltip when a model is loaded means these two entries show no tooltip then.
        AddMenuEntry(menu, "Orthografisch", "O", hasModel, hasModel ? null : NoModelTip,
            () => SetProjection(true, focusNative: true),
            ReviewCommand.ToggleProjection, isChecked: orthographic);
        // Perspective is checked only with a model loaded, so without a model neither projection
        // entry is checked unless the viewer reports orthographic.
        AddMenuEntry(menu, "Perspectief", string.Empty, hasModel, hasModel ? null : NoModelTip,
            () => SetProjection(false, focusNative: true),
            tag: "perspective", isChecked: hasModel && !orthographic);
        return menu;
    }

    private void Tb_Views(object sender, System.Windows.RoutedEventArgs e)
    {
        if (native == null || btnTbViews == null) return;
        OpenToolbarMenu(BuildViewsMenu());
    }

    private System.Windows.Controls.ContextMenu BuildMeasureMenu()
    {
        var menu = NewReviewMenu(btnTbMeasure, minWidth: 220);
        // The lifted comparison yields false when native is null, so hasModel is a plain bool
        // here.
        var hasModel = native?.ModelCount > 0;
        var measuring = native?.MeasureActive == true;
        AddMenuEntry(menu, "Afstand meten", "M", hasModel,
            !hasModel ? NoModelTip :
                measuring ? "Meten stoppen; de maten blijven staan" :
                "Klik twee punten in het model; Shift = schuine 3D-afstand",
            () => ExecuteReviewCommand(ReviewCommand.ToggleMeasure, focusNative: true),
            ReviewCommand.ToggleMeasure, isChecked: measuring);
        var count = native?.MeasurementCount ?? 0;
        var pending = native?.PendingMeasurementPointCount ?? 0;
        // A half-placed point alone enables the entry. For example, count 0 and pending 1 gives
        // "Meetpunten wissen (0)" in an enabled state.
        var hasMeasurements = hasModel && (count > 0 || pending > 0);
        AddMenuEntry(menu, $"Meetpunten wissen ({count})", string.Empty, hasMeasurements,
            hasMeasurements ? "Alle maten en een half gezet meetpunt wissen; Ctrl+Z zet ze terug" :
                !hasModel ? NoModelTip : "Er zijn nog geen meetpunten om te wissen",
            () => ExecuteReviewCommand(ReviewCommand.ClearMeasure, focusNative: true),
            ReviewCommand.ClearMeasure);
        return menu;
    }

    private void Tb_Measure(object sender, System.Windows.RoutedEventArgs e)
    {
        if (native == null || btnTbMeasure == null) return;
        OpenToolbarMenu(BuildMeasureMenu());
    }

    private System.Windows.Controls.ContextMenu BuildLocationMenu()
    {
        var menu = NewReviewMenu(btnTbLocation, minWidth: 210);
        // Entries in this menu are always enabled; the check marks mirror panel visibility at the
        // moment the menu opens.
        var sunOpen = sunPanel?.Visibility == System.Windows.Visibility.Visible;
        AddMenuEntry(menu, "Zon en schaduw", string.Empty, enabled: true,
            sunOpen ? "Zonpaneel sluiten" : "Bezonning op datum, tijd en locatie (paneel rechtsonder)",
            () => ToggleSunPanel(),
            tag: "sun", isChecked: sunOpen);
        var coordsOpen = coordinatesPanel?.Visibility == System.Windows.Visibility.Visible;
        AddMenuEntry(menu, "Coördinaten", string.Empty, enabled: true,
            coordsOpen ? "Coördinaten sluiten" : "Model- en puntcoördinaten in de zijbalk",
            () => ToggleCoordinatesPanel(),
            tag: "coordinates", isChecked: coordsOpen);
        return menu;
    }

    private void Tb_Location(object sender, System.Windows.RoutedEventArgs e)
    {
        if (btnTbLocation == null) return;
        OpenToolbarMenu(BuildLocationMenu());
    }

    private System.Windows.Controls.ContextMenu BuildCheckMenu()
    {
        var menu = NewReviewMenu(btnTbCheck, minWidth: 220);
        var paramOpen = parameterCheckPanel?.Visibility == System.Windows.Visibility.Visible;
        // Availability and the tooltip for the closed state both come from the
        // _parameterCheckAvailable fields, not from the viewer.
        AddMenuEntry(menu, "Parametercontrole", string.Empty, _parameterCheckAvailable,
            paramOpen ? "Parametercontrole sluiten" : _parameterCheckAvailabilityTip,
            () => ToggleParameterCheck(),
            tag: "parameters", isChecked: paramOpen);
        // The analysis tools entry exists only in builds where ViewerBuild.HasAnalysisTools is
        // true.
        if (ViewerBuild.HasAnalysisTools)
        {
            var toolsOpen = viewerToolsPanel?.Visibility == System.Windows.Visibility.Visible;
            AddMenuEntry(menu, "Analysetools", string.Empty, enabled: true,
                toolsOpen ? "Analysetools sluiten" : "Lokale analysetools (IfcOpenShell-modelcheck), los van de 3D-weergave",
                () => ToggleViewerTools(),
                tag: "tools", isChecked: toolsOpen);
        }
        return menu;
    }

    private void Tb_Check(object sender, System.Windows.RoutedEventArgs e)
    {
        if (btnTbCheck == null) return;
        OpenToolbarMenu(BuildCheckMenu());
    }

    private void RefreshLocationButtonState()
    {
        if (btnTbLocation == null) return;
        // The button shows "on" while either of its two panels is open.
        var open = sunPanel?.Visibility == System.Windows.Visibility.Visible ||
                   coordinatesPanel?.Visibility == System.Windows.Visibility.Visible;
        btnTbLocation.Tag = open ? "on" : null;
    }

    private void RefreshCheckButtonState()
    {
        if (btnTbCheck == null) return;
        // Same rule as the location button, for the parameter check and analysis tools panels.
        var open = parameterCheckPanel?.Visibility == System.Windows.Visibility.Visible ||
                   viewerToolsPanel?.Visibility == System.Windows.Visibility.Visible;
        btnTbCheck.Tag = open ? "on" : null;
    }

    private async void Tb_Storeys(object sender, System.Windows.RoutedEventArgs e)
    {
        if (native == null || btnTbStoreys == null)
        {
            return;
        }

        // The generation captured here is compared after each await. A model load or reset in
        // between abandons the menu instead of showing stale storeys.
        var generation = native.RuntimeGeneration;
        // Prevent duplicate menus while the semantic summaries are loading.
        btnTbStoreys.IsEnabled = false;
        try
        {
            var models = await native.GetSemanticModelsAsync();
            if (generation != native.RuntimeGeneration)
            {
                return;
            }

            SynchronizeStoreyVisibilityGeneration();
            IReadOnlyList<StoreyFilterGroup> groups;
            // Groups built for the same generation are reused, so reopening the menu skips
            // regrouping.
            if (_storeyFilterGroupsGeneration == generation)
            {
                groups = _storeyFilterGroups;
            }
            else
            {
                // Grouping runs on a worker thread; BuildStoreyFilterGroups is static and only
                // reads the summaries it is given.
                groups = await System.Threading.Tasks.Task.Run(() => BuildStoreyFilterGroups(models));
                if (generation != native.RuntimeGeneration)
                {
                    return;
                }

                // The cache is written only after the second generation check, so it never stores
                // groups for a replaced model set.
                _storeyFilterGroups = groups;
                _storeyFilterGroupsGeneration = generation;
            }

            var menu = BuildStoreyContextMenu(models, groups, generation);
            // Unlike the other toolbar menus, this one does not go through OpenToolbarMenu. It is
            // assigned as the button's own context menu and opened directly.
            btnTbStoreys.ContextMenu = menu;
            menu.IsOpen = true;
        }
        catch (Exception ex)
        {
            // Any failure while loading or grouping ends up as a hint with the exception message;
            // no menu is shown.
            if (modeHint != null) modeHint.Text = "Verdiepingen konden niet worden gelezen: " + ex.Message;
        }
        finally
        {
            btnTbStoreys.IsEnabled = true;
        }
    }

    private ContextMenu BuildStoreyContextMenu(
        IReadOnlyList<SemanticModelSummary> models,
        IReadOnlyList<StoreyFilterGroup> groups,
        long generation)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = btnTbStoreys,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MaxHeight = 640,
            Tag = "storeys"
        };
        menu.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, "Verdiepingen");

        // With no summaries at all, the menu holds a single disabled explanation.
        if (models.Count == 0)
        {
            menu.Items.Add(new MenuItem
            {
                Header = "Open eerst een IFC- of GALNETRA-model.",
                IsEnabled = false
            });
            return menu;
        }

        // Summaries exist but none produced a storey group, e.g. all models lack semantics.
        if (groups.Count == 0)
        {
            menu.Items.Add(new MenuItem
            {
                Header = "Geen verdiepingen in deze modelset.",
                ToolTip = "De modellen bevatten geen semantische koppeling van elementen aan een bouwlaag.",
                IsEnabled = false
            });
            return menu;
        }

        // Checked when the stored mode is All, which ShowAll in ExecuteReviewCommand also sets.
        var allItem = new MenuItem
        {
            Header = "Alle verdiepingen tonen",
            IsCheckable = true,
            IsChecked = _storeyVisibilityMode == StoreyVisibilityMode.All,
            Tag = StoreyMenuAllTag
        };
        allItem.Click += (_, __) => ShowAllStoreys();
        menu.Items.Add(allItem);
        menu.Items.Add(new Separator());

        foreach (var group in groups)
        {
            // The model count suffix appears only for storeys shared by several models, e.g.
            // "Begane grond   (1,234 el. · 2 modellen)".
            var modelSummary = group.Models.Count > 1
                ? $" · {group.Models.Count} modellen"
                : "";
            var item = new MenuItem
            {
                Header = $"{group.Name}   ({group.ElementCount:N0} el.{modelSummary})",
                IsCheckable = true,
                IsChecked = _storeyVisibilityMode == StoreyVisibilityMode.Filter
                    && string.Equals(_activeStoreyKey, group.Key, StringComparison.OrdinalIgnoreCase),
                Tag = group,
                ToolTip = "Toon alleen deze verdieping"
            };
            item.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
                $"{group.Name}, {group.ElementCount:N0} elementen");
            item.Click += (_, __) =>
            {
                // Clicking the active storey again switches back to all storeys instead of
                // reapplying the filter.
                if (_storeyVisibilityMode == StoreyVisibilityMode.Filter
                    && string.Equals(_activeStoreyKey, group.Key, StringComparison.OrdinalIgnoreCase))
                {
                    ShowAllStoreys();
                }
                else
                {
                    // The generation the groups were built for goes along with the filter, tying
                    // it to this model set.
                    ApplyStoreyFilter(group, generation);
                }
            };
            menu.Items.Add(item);
        }

        // Models without semantics take no part in the groups, and this note says their visibility
        // is left alone.
        if (models.Any(static model => !model.HasSemantics))
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = "Modellen zonder verdiepingsdata blijven ongewijzigd.",
                IsEnabled = false
            });
        }

        return menu;
    }

    private static IReadOnlyList<StoreyFilterGroup> BuildStoreyFilterGroups(
        IReadOnlyList<SemanticModelSummary> models)
    {
        // Storeys are keyed by trimmed name, case-insensitively, so equal names from different
        // models merge into one group. The first spelling seen becomes the group's key and display
        // name.
        var accumulators = new Dictionary<string, StoreyFilterAccumulator>(
            StringComparer.OrdinalIgnoreCase);
        // Counts groups in first-seen order, which later decides the menu order.
        var order = 0;

        foreach (var model in models.Where(static item => item.HasSemantics))
        {
            foreach (var storey in model.Storeys)
            {
                // Blank or whitespace names all collect under one "Niet toegewezen" group.
                var name = string.IsNullOrWhiteSpace(storey.Name)
                    ? "Niet toegewezen"
                    : storey.Name.Trim();
                if (!accumulators.TryGetValue(name, out var accumulator))
                {
                    accumulator = new StoreyFilterAccumulator
                    {
                        Name = name,
                        Order = order++
                    };
                    accumulators.Add(name, accumulator);
                }

                // Two storeys of one model can fall into one name; their categories are joined.
                accumulator.StoreysByModel[model.ModelSlot] =
                    accumulator.StoreysByModel.TryGetValue(model.ModelSlot, out var earlier)
                        ? earlier with { Categories = [.. earlier.Categories, .. storey.Categories] }
                        : storey;
            }
        }

        // Each slice counts its elements as the sum of LocalIndices counts over its categories.
        // The group count is the sum over all its models' slices.
        return accumulators
            .Select(pair => new StoreyFilterGroup(
                pair.Key,
                pair.Value.Name,
                pair.Value.Order,
                pair.Value.StoreysByModel.ToDictionary(
                    static model => model.Key,
                    static model => new StoreyFilterSlice(
                        model.Value.Categories,
                        model.Value.Categories.Sum(static category => category.LocalIndices.Count))),
                pair.Value.StoreysByModel.Sum(static model =>
                    model.Value.Categories.Sum(static category => category.LocalIndices.Count))))
            .OrderBy(static group => string.Equals(
                group.Name,
                "Niet toegewezen",
                StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(static group => group.Order)
            .ToArray();
    }
}
