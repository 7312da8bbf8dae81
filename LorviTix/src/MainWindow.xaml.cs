/*
 * Positions two floating cards over the native 3D viewport, a hidden-elements notice and a
 * selection toolbar, so that they avoid the viewport's other panels, and switches the toolbar
 * between a labelled and a compact form to make it fit. It also drives the analysis-tool side
 * panel: it fills the tool and source lists, checks whether a run is possible, runs the chosen
 * tool asynchronously with progress and cancellation, and throws away results that no longer match
 * the current choice. Layout requests are merged by ScheduleViewportBarsLayout into one queued
 * LayoutViewportBars pass, which collects the other panels' bounds and places each visible card.
 * _viewerToolCts marks the current run: only that run may write status or results, and while it is
 * set no new run can start. _settingViewerToolUi mutes the selection handlers while combo boxes
 * are filled from code.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.ModelGeometry.Scene;
using Brushes = System.Windows.Media.Brushes;

namespace LorviTix;

public partial class MainWindow : Window
{
    private IReadOnlyList<(Button Button, string Name)> SelectionBarActions()
    {
        // Takes buttons that sit directly in the bar or are wrapped in a Border; any other child
        // is left out.
        return selectionBarContent.Children
            .OfType<FrameworkElement>()
            .Select(child => child as Button ?? (child as Border)?.Child as Button)
            .OfType<Button>()
            .Select(DescribeToolbarButton)
            .ToArray();
    }

    private void ScheduleViewportBarsLayout()
    {
        // Merges requests: however many calls arrive before the dispatcher runs the queued action,
        // they give one layout pass.
        if (_viewportBarsLayoutQueued || native is null)
        {
            return;
        }
        _viewportBarsLayoutQueued = true;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            // The flag is cleared before the layout runs, so a request made during that pass
            // queues a new pass instead of being lost.
            _viewportBarsLayoutQueued = false;
            LayoutViewportBars();
        }));
    }

    private void LayoutViewportBars()
    {
        if (native is null || hiddenNotice is null || selectionBar is null)
        {
            return;
        }
        var noticeVisible = hiddenNotice.Visibility == Visibility.Visible;
        var barVisible = selectionBar.Visibility == Visibility.Visible;
        if (!noticeVisible && !barVisible)
        {
            return;
        }
        // Forces a measure so the bar's ActualWidth and ActualHeight match its current content,
        // for example right after its labels were collapsed or shown.
        selectionBar.UpdateLayout();

        var width = native.ActualWidth;
        var height = native.ActualHeight;
        // The viewport has not been measured yet or is collapsed, so there is nothing to place
        // against.
        if (width < 1 || height < 1)
        {
            return;
        }

        _viewportBarsLayoutCount++;
        // Bounds of every other viewport panel; the two cards being placed are left out so they
        // don't count as obstacles to themselves.
        var others = native.GetViewportPanelBounds()
            .Where(entry => !ReferenceEquals(entry.Element, hiddenNotice) && !ReferenceEquals(entry.Element, selectionBar))
            .Select(entry => entry.Bounds)
            .ToList();

        if (noticeVisible)
        {
            PlaceHiddenNotice(others);
        }
        if (barVisible)
        {
            PlaceSelectionBar(others, width, height);
        }
    }

    private static Size CardSize(FrameworkElement element)
    {
        // The visible card lies inside the element with an inset on each side, so twice the inset
        // is taken off and the result is held at zero or more. With an inset of 8, an element of
        // 200x40 gives a card of 184x24.
        return new Size(Math.Max(0, element.ActualWidth - 2 * ViewportCardInset), Math.Max(0, element.ActualHeight - 2 * ViewportCardInset));
    }

    private void PlaceHiddenNotice(List<Rect> others)
    {
        var size = CardSize(hiddenNotice);
        var zone = new Rect(HiddenNoticeLeft, HiddenNoticeTop, size.Width, size.Height);

        // Bij overlap met een ander paneel schuift de melding omlaag tot onder dat paneel,
        // tot er een vrije zone is.
        for (var pass = 0; pass < 8; pass++)
        {
            // Each pass finds the lowest-reaching panel that touches the zone grown by 6 px, then
            // moves the zone 8 px below that panel. After at most 8 passes the notice stays where
            // the last pass put it, even if it still overlaps something.
            var blocker = Rect.Empty;
            foreach (var other in others)
            {
                if (other.IntersectsWith(Rect.Inflate(zone, 6, 6)) && (blocker.IsEmpty || other.Bottom > blocker.Bottom))
                {
                    blocker = other;
                }
            }
            if (blocker.IsEmpty)
            {
                break;
            }
            zone.Y = blocker.Bottom + 8;
        }

        // The margin is set on the element, so the inset is taken off again to put the visible
        // card exactly at the zone.
        native.SetViewportPanelMargin(hiddenNotice, new Thickness(zone.X - ViewportCardInset, zone.Y - ViewportCardInset, 0, 0));
    }

    private void PlaceSelectionBar(List<Rect> others, double width, double height)
    {
        // The measured size depends on the mode shown now. When the bar is compact, the full width
        // is the measured width plus the label width; when it is full, the compact width is the
        // measured width minus the label width. In full mode, 300 measured with 120 of labels
        // gives a compact width of 180.
        var measuredSize = CardSize(selectionBar);
        var labelsWidth = SelectionBarLabelsWidth();
        var fullSize = _selectionBarCompact
            ? new Size(measuredSize.Width + labelsWidth, measuredSize.Height)
            : measuredSize;
        var compactSize = _selectionBarCompact
            ? measuredSize
            : new Size(Math.Max(0, measuredSize.Width - labelsWidth), measuredSize.Height);

        // Eerst 22 px onder de viewport-rand proberen; alleen als daar een ander paneel
        // staat in het verticale bereik van de balk, wordt de bodemafstand vergroot.
        // Daarna zoekt dezelfde logica horizontaal naar vrije ruimte, eerst met labels
        // en daarna als compacte balk.
        var bottomOffset = SelectionBarBottom;
        // The vertical band the compact bar would take at the default bottom distance.
        var bandTop = height - SelectionBarBottom - compactSize.Height;
        var bandBottom = height - SelectionBarBottom;
        foreach (var other in others)
        {
            // Only panels whose centre lies in the left half and that overlap the band push the
            // bar up, to just above that panel's top plus the inset. With a height of 800 and such
            // a panel's top at 700, the offset becomes 100 plus the inset.
            if (other.Top < bandBottom
                && other.Bottom > bandTop
                && other.Left + other.Width / 2 < width / 2)
            {
                bottomOffset = Math.Max(bottomOffset, height - other.Top + ViewportCardInset);
            }
        }

        // Candidates are tried in this order: full at the default bottom, compact at the default
        // bottom, and compact at the raised offset. Item1 is the size, Item2 whether it is
        // compact, and Item3 the bottom offset.
        var candidates = new[] { (fullSize, false, SelectionBarBottom), (compactSize, true, SelectionBarBottom), (compactSize, true, bottomOffset) };
        // Used if no candidate fits: compact at the raised offset, with zero side margins.
        var placement = (compact: true, bottomOffset: bottomOffset, left: 0.0, right: 0.0);
        foreach (var candidate in candidates)
        {
            var bottom = height - candidate.Item3;
            var top = bottom - candidate.Item1.Height;
            var leftLimit = 0.0;
            var rightLimit = 0.0;
            // Only panels that overlap the candidate's vertical range limit it. A panel in the
            // left half moves the left limit to its right edge plus the gap, and a panel in the
            // right half moves the right limit in from the right edge.
            foreach (var other in others)
            {
                if (other.Bottom <= top || other.Top >= bottom)
                {
                    continue;
                }
                if (other.Left + other.Width / 2 < width / 2)
                {
                    leftLimit = Math.Max(leftLimit, other.Right + ViewportPanelGap);
                }
                else
                {
                    rightLimit = Math.Max(rightLimit, width - other.Left + ViewportPanelGap);
                }
            }
            // A candidate whose mode differs from the current one counts as wider by
            // SelectionBarModeHysteresis, so the bar does not flip between modes when the free
            // width sits right at the threshold.
            var left = (width - (candidate.Item1.Width + (candidate.Item2 == _selectionBarCompact ? 0 : SelectionBarModeHysteresis)))
                / 2;
            // The centred position fits between both limits, so zero margins leave the bar
            // centred.
            if (left >= leftLimit && left + candidate.Item1.Width + (candidate.Item2 == _selectionBarCompact ? 0 : SelectionBarModeHysteresis) <= width - rightLimit)
            {
                placement = (candidate.Item2, candidate.Item3, 0, 0);
                break;
            }
            // It does not fit centred but does fit in the gap, so the limits become margins that
            // push the bar into that gap.
            if (candidate.Item1.Width + (candidate.Item2 == _selectionBarCompact ? 0 : SelectionBarModeHysteresis) <= width - leftLimit - rightLimit)
            {
                placement = (candidate.Item2, candidate.Item3, leftLimit, rightLimit);
                break;
            }
        }

        SetSelectionBarCompact(placement.compact);
        // Records whether the chosen offset is higher than the default bottom distance.
        _selectionBarRaised = placement.bottomOffset > SelectionBarBottom;

        native.SetViewportPanelMargin(
            selectionBar,
            new Thickness(
                placement.left,
                0,
                placement.right,
                placement.bottomOffset - ViewportCardInset));
        // Text-only record of the inputs and the chosen placement; the invariant culture keeps the
        // number formatting the same on every machine.
        _selectionBarLayoutTrace = string.Create(
            CultureInfo.InvariantCulture,
            $"viewport {width:0}x{height:0}; vol {fullSize.Width:0}x{fullSize.Height:0}; compact {compactSize.Width:0}; " +
            $"gekozen {(placement.compact ? "compact" : "vol")} onder {placement.bottomOffset:0} links {placement.left:0} rechts {placement.right:0}; " +
            $"panelen {string.Join(" ", others.Select(other => $"[{other.X:0},{other.Y:0} {other.Width:0}x{other.Height:0}]"))}");
    }

    /// <summary>
    /// Adds 4 per button plus the measured text width and horizontal margins of each tagged label.
    /// FormattedText measures the text itself, so the result is also correct in compact mode, where
    /// the labels are collapsed and have no layout size.
    /// </summary>
    private double SelectionBarLabelsWidth()
    {
        var width = 0.0;
        foreach (var button in selectionBarContent.Children.OfType<Button>())
        {
            width += 4;
            if (button.Content is not Panel content)
            {
                continue;
            }
            foreach (var label in content.Children.OfType<TextBlock>().Where(text => Equals(text.Tag, "selection-bar-label")))
            {
                var formatted = new FormattedText(
                    label.Text,
                    CultureInfo.CurrentUICulture,
                    label.FlowDirection,
                    new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch),
                    label.FontSize,
                    Brushes.Black,
                    VisualTreeHelper.GetDpi(label).PixelsPerDip);
                width += formatted.WidthIncludingTrailingWhitespace + label.Margin.Left + label.Margin.Right;
            }
        }
        return width;
    }

    private void SetSelectionBarCompact(bool compact)
    {
        // Does nothing when the mode is unchanged, so the padding and label visibility are not
        // reset on every layout pass.
        if (_selectionBarCompact == compact)
        {
            return;
        }
        _selectionBarCompact = compact;
        var horizontalPadding = compact ? SelectionBarCompactButtonPadding : SelectionBarButtonPadding;
        foreach (var button in selectionBarContent.Children.OfType<Button>())
        {
            // The padding changes for every button, including buttons that have no label panel.
            button.Padding = new Thickness(horizontalPadding, 0, horizontalPadding, 0);
            if (button.Content is not Panel content)
            {
                continue;
            }
            foreach (var label in content.Children.OfType<TextBlock>().Where(text => Equals(text.Tag, "selection-bar-label")))
            {
                label.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }

    private void InitializeViewerToolsUi()
    {
        if (viewerToolsPanel is null)
        {
            return;
        }
        // The panel starts hidden. In a build without analysis tools it stays hidden and the title
        // and labels are left as they are.
        viewerToolsPanel.Visibility = Visibility.Collapsed;
        if (!ViewerBuild.HasAnalysisTools)
        {
            return;
        }

        Title = "BRIVATO Viewer — " + ViewerBuild.DisplayMarker;
        viewerProductLabel.Text = "IFC Viewer";
        viewerProductLabel.ToolTip = "BRIVATO Viewer " + ViewerBuild.DisplayMarker;
        viewerToolFooter.Text = ViewerBuild.DisplayMarker + " · lokaal · read-only";

        // Filling the combo and setting SelectedIndex would raise ViewerToolSelection_Changed; the
        // flag makes that handler return early. The first tool is selected, or nothing if the
        // registry is empty.
        _settingViewerToolUi = true;
        viewerToolCombo.Items.Clear();
        foreach (var tool in _viewerToolRegistry.Tools)
        {
            viewerToolCombo.Items.Add(new ComboBoxItem { Content = tool.Definition.Name, Tag = tool });
        }
        viewerToolCombo.SelectedIndex = viewerToolCombo.Items.Count > 0 ? 0 : -1;
        _settingViewerToolUi = false;

        // The definition is refreshed first because the source list is filtered by the selected
        // tool's definition.
        RefreshViewerToolDefinition();
        RefreshViewerToolSources();
    }

    private IViewerAnalysisTool SelectedViewerTool()
    {
        return viewerToolCombo?.SelectedItem is ComboBoxItem { Tag: IViewerAnalysisTool tool } ? tool : null;
    }

    private ViewerToolSource SelectedViewerToolSource()
    {
        return viewerToolSourceCombo?.SelectedItem as ViewerToolSource;
    }

    private void OpenViewerTools_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewerBuild.HasAnalysisTools || viewerToolsPanel is null)
        {
            return;
        }
        // Er is maar één rechterpaneel tegelijk open.
        CloseProperties();
        if (parameterCheckPanel?.Visibility == Visibility.Visible)
        {
            _parameterCheckCts?.Cancel();
            parameterCheckPanel.Visibility = Visibility.Collapsed;
        }
        viewerToolsPanel.Visibility = Visibility.Visible;
        propertiesColumn.Width = new GridLength(380);
        RefreshCheckButtonState();
        RefreshViewerToolSources();
        viewerToolCombo.Focus();
    }

    private void CloseViewerTools_Click(object sender, RoutedEventArgs e)
    {
        CloseViewerTools(true);
        native?.Focus();
    }

    private void CloseViewerTools(bool cancelActiveRun)
    {
        if (cancelActiveRun)
        {
            _viewerToolCts?.Cancel();
        }
        if (viewerToolsPanel is not null)
        {
            viewerToolsPanel.Visibility = Visibility.Collapsed;
        }
        RefreshCheckButtonState();
        if (parameterCheckPanel?.Visibility != Visibility.Visible)
        {
            // The right column is collapsed only when the parameter-check panel does not still
            // need it.
            propertiesColumn.Width = new GridLength(0);
        }
    }

    private void ViewerToolSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_settingViewerToolUi || !IsLoaded)
        {
            return;
        }
        // Changing the tool cancels a run in progress and clears its result before the lists are
        // rebuilt for the new tool.
        _viewerToolCts?.Cancel();
        InvalidateViewerToolResult("Kies een bronmodel en start deze tool.");
        RefreshViewerToolDefinition();
        RefreshViewerToolSources();
    }

    private void ViewerToolSource_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_settingViewerToolUi || !IsLoaded)
        {
            return;
        }
        _viewerToolCts?.Cancel();
        // The result is cleared only when the new source differs from the one it was computed for,
        // so choosing that source again keeps it.
        if (_viewerToolResultSourceId != SelectedViewerToolSource()?.Id)
        {
            InvalidateViewerToolResult("De bronkeuze is gewijzigd; start een nieuwe controle.");
        }
        RefreshViewerToolAvailability();
    }

    private void RefreshViewerToolDefinition()
    {
        if (viewerToolName is null)
        {
            return;
        }
        var tool = SelectedViewerTool();
        viewerToolName.Text = tool?.Definition.Name ?? "Geen tool geregistreerd";
        viewerToolDescription.Text = tool?.Definition.Description ?? "Deze installatie bevat geen analysetools.";
        viewerToolBadgeText.Text = tool?.Definition.Badge ?? "";
        viewerToolBadge.Visibility = string.IsNullOrWhiteSpace(tool?.Definition.Badge) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshViewerToolSources()
    {
        if (!ViewerBuild.HasAnalysisTools || viewerToolSourceCombo is null)
        {
            return;
        }
        var selectedId = SelectedViewerToolSource()?.Id;
        var definition = SelectedViewerTool()?.Definition;
        // Runtime models keyed by slot; ToDictionary throws if two models share a slot.
        var runtimeModels = native.GetClashModels().ToDictionary(model => model.ModelSlot);
        // A source is offered only if the selected tool accepts its path and the file still exists
        // on disk; with no tool selected, the list is empty.
        var sources = _nativeSources
            .Where(source => definition?.SupportsSourcePath(source.OriginalPath) == true)
            .Where(source => File.Exists(source.OriginalPath))
            .Select(source =>
            {
                var elementCount = SafeViewerCount(source.Models.Select(model => model.Model.ElementCount));
                // The part count is given only when every model of the source is loaded at
                // runtime; otherwise it is null.
                int? partCount = source.Models.All(model => runtimeModels.ContainsKey(model.Slot))
                    ? SafeViewerCount(source.Models.Select(model => runtimeModels[model.Slot].PartCount))
                    : null;
                return new ViewerToolSource(source.Id, source.DisplayName, source.OriginalPath, elementCount, partCount);
            })
            .ToArray();
        _settingViewerToolUi = true;
        viewerToolSourceCombo.ItemsSource = sources;
        // Keeps the earlier selection by Id if it is still offered, otherwise takes the first
        // source, or null when the list is empty.
        viewerToolSourceCombo.SelectedItem = sources.FirstOrDefault(source => source.Id == selectedId) ?? sources.FirstOrDefault();
        _settingViewerToolUi = false;
        // The source the stored result came from is no longer offered, so any run is cancelled and
        // the result is cleared.
        if (_viewerToolResultSourceId is not null && sources.All(source => source.Id != _viewerToolResultSourceId.Value))
        {
            _viewerToolCts?.Cancel();
            InvalidateViewerToolResult("Het gecontroleerde bronmodel is niet meer geladen; het oude resultaat is gewist.");
        }
        RefreshViewerToolAvailability();
    }

    /// <summary>
    /// Adds in a long so the running total cannot overflow int. A negative count or a total above
    /// 100,000,000 gives null, and an empty sequence gives 0. For example, 60,000,000 plus
    /// 50,000,000 goes over the limit and gives null.
    /// </summary>
    private static int? SafeViewerCount(IEnumerable<int> counts)
    {
        long total = 0;
        foreach (var count in counts)
        {
            if (count < 0)
            {
                return null;
            }
            total += count;
            if (total > 100_000_000L)
            {
                return null;
            }
        }
        return (int)total;
    }

    private void RefreshViewerToolAvailability()
    {
        if (!ViewerBuild.HasAnalysisTools || btnRunViewerTool is null)
        {
            return;
        }
        var availability = SelectedViewerTool()?.GetAvailability(SelectedViewerToolSource())
            ?? new ViewerToolAvailability(false, "Geen analysetool gekozen.");
        viewerToolAvailability.Text = availability.Message;
        viewerToolAvailability.Foreground = availability.CanRun ? Br("#405568") : Br("#a85a45");
        // The run button is enabled only when the tool reports it can run and no run is in
        // progress.
        btnRunViewerTool.IsEnabled = availability.CanRun && _viewerToolCts is null;
    }

    private async void RunViewerTool_Click(object sender, RoutedEventArgs e)
    {
        await RunSelectedViewerToolAsync();
    }

    private async Task RunSelectedViewerToolAsync()
    {
        // Only one run at a time; a click during a run does nothing.
        if (_viewerToolCts is not null)
        {
            return;
        }
        var tool = SelectedViewerTool();
        var source = SelectedViewerToolSource();
        var availability = tool?.GetAvailability(source) ?? new ViewerToolAvailability(false, "Geen analysetool gekozen.");
        if (tool is null || source is null || !availability.CanRun)
        {
            viewerToolStatus.Text = availability.Message;
            viewerToolStatus.Foreground = Br("#a85a45");
            RefreshViewerToolAvailability();
            return;
        }

        // The old result is cleared before the run, so an earlier result is never shown next to a
        // new run.
        InvalidateViewerToolResult("Controle starten…");
        var cts = new CancellationTokenSource();
        _viewerToolCts = cts;
        SetViewerToolRunActive(true);
        // Progress created on the UI thread sends its callbacks back to that thread. Reports from
        // a run that is no longer current are ignored. A percentage of zero or less shows an
        // indeterminate bar, and the value is held between 0 and 100.
        var progress = new Progress<ViewerToolProgress>(update =>
        {
            if (!ReferenceEquals(_viewerToolCts, cts))
            {
                return;
            }
            viewerToolProgress.IsIndeterminate = update.Percent <= 0;
            viewerToolProgress.Value = Math.Clamp(update.Percent, 0, 100);
            viewerToolStatus.Text = update.Message;
            viewerToolStatus.Foreground = Br("#405568");
        });
        try
        {
            var result = await tool.RunAsync(source, progress, cts.Token);
            // The run is no longer the current one, so its result must not be applied.
            if (!ReferenceEquals(_viewerToolCts, cts))
            {
                return;
            }
            // Tool- of bronkeuze kan tijdens de run wijzigen; dan wordt het resultaat niet toegepast.
            if (SelectedViewerToolSource()?.Id != source.Id || SelectedViewerTool()?.Definition.Id != result.ToolId)
            {
                viewerToolStatus.Text = "De tool- of bronkeuze wijzigde tijdens de controle; het oude resultaat is niet toegepast.";
                viewerToolStatus.Foreground = Br("#a85a45");
                return;
            }
            // The source Id stored here is what ViewerToolSource_Changed and
            // RefreshViewerToolSources compare against to spot a stale result.
            _viewerToolResult = result;
            _viewerToolResultSourceId = source.Id;
            RenderViewerToolResult(result);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run changes the status only if it is still the current run.
            if (ReferenceEquals(_viewerToolCts, cts))
            {
                viewerToolStatus.Text = "Controle geannuleerd. Er is geen half resultaat toegepast.";
                viewerToolStatus.Foreground = Br("#66798a");
            }
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_viewerToolCts, cts))
            {
                viewerToolStatus.Text = "Modelcheck mislukt: " + ex.Message;
                viewerToolStatus.Foreground = Br("#a85a45");
                viewerToolResultPanel.Visibility = Visibility.Collapsed;
                btnSaveViewerToolResult.IsEnabled = false;
            }
        }
        finally
        {
            // Only the current run clears the field and unlocks the controls; the token source is
            // disposed in every case.
            if (ReferenceEquals(_viewerToolCts, cts))
            {
                _viewerToolCts = null;
                SetViewerToolRunActive(false);
            }
            cts.Dispose();
        }
    }

    private void SetViewerToolRunActive(bool active)
    {
        // While a run is active the tool and source choice are locked and only cancel is offered.
        // When it ends, save is enabled only if a result exists, and the run button goes back to
        // following availability.
        viewerToolCombo.IsEnabled = !active;
        viewerToolSourceCombo.IsEnabled = !active;
        btnRunViewerTool.IsEnabled = !active;
        btnCancelViewerTool.IsEnabled = active;
        btnCancelViewerTool.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        viewerToolProgress.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (!active)
        {
            viewerToolProgress.IsIndeterminate = false;
        }
        btnSaveViewerToolResult.IsEnabled = !active && _viewerToolResult is not null;
        if (!active)
        {
            RefreshViewerToolAvailability();
        }
    }

    private void CancelViewerTool_Click(object sender, RoutedEventArgs e)
    {
        if (_viewerToolCts is null)
        {
            return;
        }
        viewerToolStatus.Text = "Controle wordt geannuleerd…";
        // The button is disabled so it cannot be clicked twice. The field is cleared only by the
        // run's finally block once the tool stops.
        btnCancelViewerTool.IsEnabled = false;
        _viewerToolCts.Cancel();
    }

    private void InvalidateViewerToolResult(string message)
    {
        // Clears the stored result and its source Id. Each control is checked for null, so this
        // can run before the panel's controls exist.
        _viewerToolResult = null;
        _viewerToolResultSourceId = null;
        if (viewerToolResultPanel is not null)
        {
            viewerToolResultPanel.Visibility = Visibility.Collapsed;
        }
        if (viewerToolMetrics is not null)
        {
            viewerToolMetrics.ItemsSource = null;
        }
        if (viewerToolFindings is not null)
        {
            viewerToolFindings.ItemsSource = null;
        }
        if (btnSaveViewerToolResult is not null)
        {
            btnSaveViewerToolResult.IsEnabled = false;
        }
        if (viewerToolStatus is not null)
        {
            viewerToolStatus.Text = message;
            viewerToolStatus.Foreground = Br("#66798a");
        }
    }
}
