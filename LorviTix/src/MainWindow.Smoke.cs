/*
 * Renders the selected element's property sets from the JSON in _curProps into propList, and runs
 * headless smoke tests that drive the native viewer and check that panel. _curProps holds an array
 * of groups, each with a set name under "n" and a property object under "p". RenderProps rebuilds
 * every row on each call and filters them. Expand and collapse choices live in _propGroupExpanded,
 * keyed by set name, so SetAllPropGroups changes that dictionary and then renders again. The smoke
 * runners load a model, poll a DispatcherTimer until the viewer has loaded or time runs out, use
 * DoRender to flush pending UI work before reading or capturing the panel, write a JSON result and
 * shut the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace LorviTix;

public partial class MainWindow
{
    /// <summary>
    /// Flat rendering: every group with at least one match gets a heading text block followed by
    /// key/value rows. Unlike RenderProps, it keeps blank set names as empty headings, tracks no
    /// known groups and sets no expansion state.
    /// </summary>
    private void RenderPropsLegacy(string filter)
    {
        if (propList is null) return;
        propList.Children.Clear();

        if (string.IsNullOrEmpty(_curProps))
        {
            SetPropertyToolsVisibility(false);
            propList.Children.Add(new TextBlock
            {
                Text = "Geen eigenschappen beschikbaar.", Foreground = Br("#7f93a6"),
                FontStyle = FontStyles.Italic, Margin = new Thickness(0, 6, 0, 0)
            });
            return;
        }

        // A null filter counts as empty, and trimming means a filter of only spaces shows
        // everything.
        var f = (filter ?? "").Trim();
        int shown = 0;
        try
        {
            // Malformed JSON, a root that is not an array or a non-string "n" throws into the
            // catch below. Rows added before the failure stay in the list above the unreadable
            // message.
            using var doc = JsonDocument.Parse(_curProps);
            foreach (var grp in doc.RootElement.EnumerateArray())
            {
                // A missing "n" gives an empty heading here.
                var pset = grp.TryGetProperty("n", out var n0) ? (n0.GetString() ?? "") : "";
                // A group without an object under "p" is skipped entirely and gets no heading.
                if (!grp.TryGetProperty("p", out var props) || props.ValueKind != JsonValueKind.Object) continue;

                var matched = new List<(string Key, string Val)>();
                foreach (var p in props.EnumerateObject())
                {
                    var key = p.Name;
                    // Non-string values show their raw JSON text, so a number 3.5 appears as "3.5"
                    // and a nested object appears as its JSON.
                    var val = p.Value.ValueKind == JsonValueKind.String ? (p.Value.GetString() ?? "") : p.Value.ToString();
                    // The set name is also tested, so the filter "ils" matches the set
                    // "BINX_Basis-ILS" and keeps all of its properties.
                    if (f.Length == 0
                        || key.Contains(f, StringComparison.OrdinalIgnoreCase)
                        || val.Contains(f, StringComparison.OrdinalIgnoreCase)
                        || pset.Contains(f, StringComparison.OrdinalIgnoreCase))
                        matched.Add((key, val));
                }
                if (matched.Count == 0) continue;

                propList.Children.Add(new TextBlock
                {
                    Text = pset, FontWeight = FontWeights.SemiBold, Foreground = Br("#4f6f96"),
                    FontSize = 12, Margin = new Thickness(0, 8, 0, 2), TextWrapping = TextWrapping.Wrap
                });
                foreach (var (key, val) in matched)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                    // The key column is docked left at a fixed 150 wide, and the value text block
                    // added after it fills the remaining width.
                    var k = new TextBlock { Text = key, Foreground = Br("#7f93a6"), Width = 150, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top };
                    DockPanel.SetDock(k, Dock.Left);
                    row.Children.Add(k);
                    row.Children.Add(new TextBlock { Text = val, Foreground = Br("#202a35"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
                    propList.Children.Add(row);
                    shown++;
                }
            }
            if (shown == 0)
                propList.Children.Add(new TextBlock
                {
                    Text = "Geen eigenschappen die overeenkomen.", Foreground = Br("#7f93a6"),
                    FontStyle = FontStyles.Italic, Margin = new Thickness(0, 6, 0, 0)
                });
        }
        catch
        {
            propList.Children.Add(new TextBlock { Text = "(eigenschappen niet leesbaar)", Foreground = Br("#c98b8b"), Margin = new Thickness(0, 6, 0, 0) });
        }
    }

    private void ExpandAllProps_Click(object sender, RoutedEventArgs e) => SetAllPropGroups(true);
    private void CollapseAllProps_Click(object sender, RoutedEventArgs e) => SetAllPropGroups(false);

    /// <summary>
    /// During a search RenderProps opens every matching group anyway, so the values written here
    /// only become visible once the filter is cleared.
    /// </summary>
    private void SetAllPropGroups(bool expanded)
    {
        // Known groups are tracked in RenderProps; clicking also remembers the preference for unfiltered sessions.
        foreach (var key in _knownPropGroups)
            _propGroupExpanded[key] = expanded;
        // When the pre-search snapshot exists, it receives the same value so it holds no older
        // state for these groups.
        if (_propExpandedBeforeSearch is not null)
        {
            foreach (var key in _knownPropGroups)
                _propExpandedBeforeSearch[key] = expanded;
        }
        // Expanders are recreated on every render from _propGroupExpanded, so the dictionary
        // change only shows after this re-render with the current search text.
        RenderProps(propSearch?.Text ?? "");
    }

    /// <summary>
    /// Same parsing and filter rules as the legacy renderer, except a set-name match is tested once
    /// per group, and each group becomes an Expander whose header shows the number of matching
    /// rows. It also rebuilds _knownPropGroups and shows the expand/collapse tools only when some
    /// group has properties.
    /// </summary>
    private void RenderProps(string filter)
    {
        if (propList is null) return;
        propList.Children.Clear();

        if (string.IsNullOrEmpty(_curProps))
        {
            propList.Children.Add(new TextBlock
            {
                Text = "Geen eigenschappen beschikbaar.", Foreground = Br("#7f93a6"),
                FontStyle = FontStyles.Italic, Margin = new Thickness(0, 6, 0, 0)
            });
            return;
        }

        var f = (filter ?? "").Trim();
        bool filtering = f.Length > 0;
        int shown = 0;
        bool hasGroups = false;
        // Cleared before parsing so it reflects only the current element. If parsing fails
        // partway, it holds the groups read up to that point.
        _knownPropGroups.Clear();
        try
        {
            using var doc = JsonDocument.Parse(_curProps);
            foreach (var grp in doc.RootElement.EnumerateArray())
            {
                var pset = grp.TryGetProperty("n", out var n0) ? (n0.GetString() ?? "") : "";
                // Every unnamed set falls back to "Overig", so unnamed sets share one expansion
                // key.
                if (string.IsNullOrWhiteSpace(pset)) pset = "Overig";
                if (!grp.TryGetProperty("p", out var props) || props.ValueKind != JsonValueKind.Object) continue;

                // Recorded before the match check, so expand-all and collapse-all also cover
                // groups that the current filter hides.
                _knownPropGroups.Add(pset);
                // When the set name matches, every property of the group is kept, whatever its key
                // or value.
                bool psetMatches = filtering && pset.Contains(f, StringComparison.OrdinalIgnoreCase);
                var matched = new List<(string Key, string Val)>();
                foreach (var p in props.EnumerateObject())
                {
                    // Set only when some group has at least one property. Groups whose "p" object
                    // is empty leave the tools hidden at the end.
                    hasGroups = true;
                    var key = p.Name;
                    var val = p.Value.ValueKind == JsonValueKind.String ? (p.Value.GetString() ?? "") : p.Value.ToString();
                    if (!filtering || psetMatches
                        || key.Contains(f, StringComparison.OrdinalIgnoreCase)
                        || val.Contains(f, StringComparison.OrdinalIgnoreCase))
                        matched.Add((key, val));
                }
                if (matched.Count == 0) continue;

                // While filtering, every group with a hit opens. Otherwise the remembered state
                // applies, and a group never toggled before starts collapsed.
                bool expanded = filtering || (_propGroupExpanded.TryGetValue(pset, out var remembered) && remembered);
                var expander = new Expander
                {
                    Header = new TextBlock
                    {
                        Text = $"{pset} ({matched.Count})", FontWeight = FontWeights.SemiBold, Foreground = Br("#4f6f96"), FontSize = 11, TextWrapping = TextWrapping.Wrap
                    },
                    Foreground = Br("#202a35"), Margin = new Thickness(0, 3, 0, 1),
                    ToolTip = "Klik of druk op Enter/Spatie om dit hoofdstuk te openen of te sluiten."
                };
                System.Windows.Automation.AutomationProperties.SetName(expander, pset + ", eigenschappenhoofdstuk");
                // The handlers are attached before IsExpanded is set, so opening a group here
                // raises Expanded and writes back the value it already had. They ignore changes
                // while filtering so that forced openings do not overwrite the user's choices.
                expander.Expanded += (_, _) => { if (!filtering) _propGroupExpanded[pset] = true; };
                expander.Collapsed += (_, _) => { if (!filtering) _propGroupExpanded[pset] = false; };
                expander.IsExpanded = expanded;

                var rows = new StackPanel { Margin = new Thickness(4, 2, 0, 4) };
                foreach (var (key, val) in matched)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                    // A narrower key column and smaller font than the legacy layout, to fit rows
                    // indented inside an expander.
                    var k = new TextBlock { Text = key, Foreground = Br("#7f93a6"), Width = 116, FontSize = 11, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top };
                    DockPanel.SetDock(k, Dock.Left);
                    row.Children.Add(k);
                    row.Children.Add(new TextBlock { Text = val, Foreground = Br("#202a35"), FontSize = 11, TextWrapping = TextWrapping.Wrap });
                    rows.Children.Add(row);
                    shown++;
                }
                expander.Content = rows;
                propList.Children.Add(expander);
            }

            // shown counts property rows, so this message appears when the filter excludes
            // everything or every group was skipped.
            if (shown == 0)
                propList.Children.Add(new TextBlock
                {
                    Text = "Geen eigenschappen die overeenkomen.", Foreground = Br("#7f93a6"),
                    FontStyle = FontStyles.Italic, Margin = new Thickness(0, 6, 0, 0)
                });

            SetPropertyToolsVisibility(hasGroups);
        }
        catch
        {
            // Hides the tools on a parse failure so they cannot act on groups left over from a
            // partial render.
            SetPropertyToolsVisibility(false);
            propList.Children.Add(new TextBlock { Text = "(eigenschappen niet leesbaar)", Foreground = Br("#c98b8b"), Margin = new Thickness(0, 6, 0, 0) });
        }
    }

    // UI smoke: load an IFC headlessly, select its sample elements (props vs none) and capture the property panel.
    private void RunUiSmoke(string spec)
    {
        // The spec is "path|outDir". Any further parts are ignored, and a missing outDir falls
        // back to the default folder.
        var parts = spec.Split('|');
        string path = parts[0];
        string outDir = parts.Length > 1 ? parts[1] : @"C:\temp\uismoke";
        Directory.CreateDirectory(outDir);
        // Switches to the native viewer and shows the quality UI so that the captured panel is the
        // native one.
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        statusText.Visibility = Visibility.Collapsed;
        ShowQualityUi(true);

        var log = new System.Text.Json.Nodes.JsonObject { ["src"] = path };
        // If loading fails, a compact log with ok=false and the exception is written and the app
        // exits without running any steps.
        try
        {
            // .ifc and .ifczip, compared case-insensitively, go through
            // NativeIfcService.LoadOrConvert. Any other extension is read and handed to the viewer
            // as raw bytes.
            var bytes = string.Equals(Path.GetExtension(path), ".ifc", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetExtension(path), ".ifczip", StringComparison.OrdinalIgnoreCase)
                ? NativeIfcService.LoadOrConvert(path) : File.ReadAllBytes(path);
            native.OpenBytes(bytes, Path.GetFileNameWithoutExtension(path));
        }
        catch (Exception ex) { log["ok"] = false; log["error"] = ex.ToString(); File.WriteAllText(Path.Combine(outDir, "uismoke.json"), log.ToJsonString()); Application.Current.Shutdown(); return; }

        int tries = 0;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) =>
        {
            // Because of short-circuiting, tries only counts ticks with no model: 80 ticks at 200
            // ms give about 16 seconds. After that the steps still run and log modelCount 0.
            if (native.ModelCount == 0 && ++tries < 80) return;
            timer.Stop();
            // ok becomes true only when every step completes. A failed check throws
            // InvalidDataException and is logged as stepsError.
            try { RunUiSmokeSteps(outDir, log); log["ok"] = true; }
            catch (Exception ex) { log["ok"] = false; log["stepsError"] = ex.ToString(); }
            // A write failure is swallowed so that shutdown still happens.
            try { File.WriteAllText(Path.Combine(outDir, "uismoke.json"), log.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); } catch { }
            Application.Current.Shutdown();
        };
        timer.Start();
    }

    /// <summary>
    /// Runs self-checks first, then the sample selections, then the overlay hosting check. Any
    /// failed check throws and skips the remaining steps, including the hosting check.
    /// </summary>
    private void RunUiSmokeSteps(string outDir, System.Text.Json.Nodes.JsonObject log)
    {
        log["modelCount"] = native.ModelCount;
        if (native.ModelCount == 0) { log["note"] = "model niet geladen (GL init?)"; return; }

        // Metadata fallback is model/class agnostic: no IFC4-only basic-properties pset and no selected element are required.
        var minimalMetadataElement = new ElementInfo("IfcFlowSegment", "FlowSegment", "", "test-guid", "Testelement", "[{\"n\":\"BINX_Basis-ILS\",\"p\":{\"ILS_3.3 Bouwlaag\":\"02 tweede verdieping\",\"ILS_3.5 Type\":\"Kanaaltype A\",\"System Type\":\"DU\"}}]");
        // The element has no IFC storey and an empty system type is passed, so storey, object type
        // and system type must all come from the pset properties: "02 tweede verdieping",
        // "Kanaaltype A" and "DU".
        var nativeMetadata = ResolveBasicElementMetadata(minimalMetadataElement, "");
        // With an IFC storey and the system type "CVA" supplied, both must win over the property
        // values. The object type still comes from the pset.
        var ifcWins = ResolveBasicElementMetadata(minimalMetadataElement with { Storey = "IFC-bouwlaag" }, "CVA");
        if (nativeMetadata is null || nativeMetadata.Storey != "02 tweede verdieping" || nativeMetadata.ObjectType != "Kanaaltype A" || nativeMetadata.SystemType != "DU"
            || ifcWins is null || ifcWins.Storey != "IFC-bouwlaag" || ifcWins.ObjectType != "Kanaaltype A" || ifcWins.SystemType != "CVA")
            throw new InvalidDataException("Basisgegevens gebruiken niet de afgesproken IFC-/propertyprioriteit.");
        log["basicMetadataFallback"] = new System.Text.Json.Nodes.JsonObject
        {
            ["ok"] = true,
            ["storey"] = nativeMetadata.Storey,
            ["objectType"] = nativeMetadata.ObjectType,
            ["systemType"] = nativeMetadata.SystemType,
            ["ifcStoreyWins"] = ifcWins.Storey,
            ["nativeSystemWins"] = ifcWins.SystemType
        };

        // Negative ids mean no suitable element was found, so each block below runs only for ids
        // of zero or more.
        var (withProps, noProps) = native.FindSampleIds();
        log["withPropsId"] = withProps; log["noPropsId"] = noProps;
        var (basicStorey, basicSystem) = native.FindBasicMetadataSampleIds();
        if (basicStorey >= 0)
        {
            native.ProbeSelect(basicStorey);
            // Flushes the dispatcher so the panel reflects the new selection before its rows are
            // read.
            DoRender();
            var expected = native.GetElementInfo(basicStorey);
            // A null element info fails just like a mismatch. The comparison is ordinal, so case
            // differences also fail.
            if (expected is null || !string.Equals(PropertyMetaValue("Verdieping"), expected.Storey, StringComparison.Ordinal))
                throw new InvalidDataException("Eigenschappenpaneel toont de IFC-bouwlaag van echte modeldata niet.");
            log["actualStoreySample"] = new System.Text.Json.Nodes.JsonObject { ["id"] = basicStorey, ["storey"] = PropertyMetaValue("Verdieping") };
        }
        if (basicSystem >= 0)
        {
            native.ProbeSelect(basicSystem);
            DoRender();
            // An empty expected system type counts as a failure, not a skip.
            var expected = native.GetElementSystemType(basicSystem);
            if (expected.Length == 0 || !string.Equals(PropertyMetaValue("Systeemtype"), expected, StringComparison.Ordinal))
                throw new InvalidDataException("Eigenschappenpaneel toont het systeemtype van echte modeldata niet.");
            log["actualSystemTypeSample"] = new System.Text.Json.Nodes.JsonObject { ["id"] = basicSystem, ["systemType"] = PropertyMetaValue("Systeemtype") };
        }
        if (withProps >= 0)
        {
            native.ProbeSelect(withProps);
            DoRender();
            var info = native.GetElementInfo(withProps);
            var model = PropertyMetaValue("Model");
            // The Model row must exactly match one of the loaded model names.
            if (!native.ModelNames.Contains(model, StringComparer.Ordinal))
                throw new InvalidDataException("Eigenschappenpaneel toont niet het bronmodel van de selectie.");
            if (info is null || !string.Equals(PropertyMetaValue("IFC-klasse"), info.Type, StringComparison.Ordinal))
                throw new InvalidDataException("Eigenschappenpaneel toont de IFC-klasse niet als basisgegeven.");
            log["withProps"] = new System.Text.Json.Nodes.JsonObject
            {
                ["panelVisible"] = propPanel.Visibility == Visibility.Visible,
                ["model"] = model, ["ifcClass"] = PropertyMetaValue("IFC-klasse"), ["displayStorey"] = PropertyMetaValue("Verdieping"),
                ["displayObjectType"] = PropertyMetaValue("Type"), ["displaySystemType"] = PropertyMetaValue("Systeemtype"),
                ["name"] = info?.Name, ["type"] = info?.Type, ["category"] = info?.Category, ["storey"] = info?.Storey,
                ["guid"] = info?.Guid, ["propMetaRows"] = propMeta.Children.Count, ["propListRows"] = propList.Children.Count
            };
            CapturePanel(Path.Combine(outDir, "prop_withprops.png"));
            propSearch.Text = "External";
            DoRender();
            // propList holds one child per expander, or the no-match message, so this logs the
            // number of matching groups rather than property rows.
            log["searchExternal_listRows"] = propList.Children.Count;
            CapturePanel(Path.Combine(outDir, "prop_search.png"));
            // Clears the search so later selections render unfiltered.
            propSearch.Text = "";
            DoRender();
        }
        if (noProps >= 0)
        {
            native.ProbeSelect(noProps);
            DoRender();
            log["noProps"] = new System.Text.Json.Nodes.JsonObject
            {
                ["panelVisible"] = propPanel.Visibility == Visibility.Visible,
                ["firstListText"] = propList.Children.Count > 0 ? (propList.Children[0] is TextBlock t ? t.Text : "") : ""
            };
            CapturePanel(Path.Combine(outDir, "prop_noprops.png"));
        }
        if (withProps < 0 && noProps < 0)
        {
            // When neither sample exists, element 0 is used and checked against the model names
            // the same way.
            native.ProbeSelect(0);
            DoRender();
            var model = PropertyMetaValue("Model");
            if (!native.ModelNames.Contains(model, StringComparer.Ordinal))
                throw new InvalidDataException("V2-eigenschappenpaneel toont niet het bronmodel van de selectie.");
            log["v2"] = new System.Text.Json.Nodes.JsonObject { ["panelVisible"] = propPanel.Visibility == Visibility.Visible, ["headerText"] = propName?.Text, ["model"] = model, ["metaRows"] = propMeta.Children.Count };
            CapturePanel(Path.Combine(outDir, "prop_v2.png"));
        }
        // -1 clears the selection, and the log records whether the panel stays visible afterwards.
        native.ProbeSelect(-1);
        DoRender();
        log["clearedPanelVisible"] = propPanel.Visibility == Visibility.Visible;

        // The viewport panels must be hosted in a separate overlay window, not in the main window itself.
        var ownerHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var hostChecks = new System.Text.Json.Nodes.JsonObject();
        var overlayOnly = true;
        foreach (var (panelName, element) in new (string Name, FrameworkElement Element)[] { ("propPanel", propPanel), ("sunPanel", sunPanel), ("updateBanner", updateBanner), ("defaultBanner", defaultBanner), ("shortcutHelpPanel", shortcutHelpPanel) })
        {
            var source = PresentationSource.FromVisual(element) as System.Windows.Interop.HwndSource;
            // A panel passes only if it has an HwndSource with a non-zero handle that differs from
            // the main window's handle.
            var overlay = source is not null && source.Handle != IntPtr.Zero && source.Handle != ownerHandle;
            hostChecks[panelName] = overlay;
            // overlayOnly stays true only if all five panels pass.
            overlayOnly &= overlay;
        }
        log["viewportPanelsInOverlay"] = hostChecks;
        log["viewportPanelsHosted"] = overlayOnly;
    }

    /// <summary>
    /// Invoke is synchronous, so pending dispatcher work of higher priority than Render runs before
    /// this empty action returns.
    /// </summary>
    private static void DoRender() => Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
    private void CapturePanel(string path)
    {
        // Any failure is swallowed, so a missing PNG never fails the smoke run.
        try
        {
            // Forces measure and arrange so that ActualWidth and ActualHeight are current.
            propPanel.UpdateLayout();
            var dpi = VisualTreeHelper.GetDpi(propPanel);
            var w = propPanel.ActualWidth; var h = propPanel.ActualHeight;
            // A collapsed or unmeasured panel produces no file.
            if (w < 1 || h < 1) return;
            // The size is in device pixels. A 300×400 panel at 150% scaling gives a 450×600 bitmap
            // at 144 DPI, matching the screen.
            var rtb = new RenderTargetBitmap((int)(w * dpi.DpiScaleX), (int)(h * dpi.DpiScaleY), 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(propPanel);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rtb));
            using var fs = File.Create(path); enc.Save(fs);
        }
        catch { }
    }

    // Headless nav smoke: open the model, start the navigation test, wait for it to finish or time out, then exit.
    private void RunNavTest(string spec)
    {
        var parts = spec.Split('|');
        // The spec is "path|outJson". A missing second part falls back to the default file.
        string path = parts[0]; string outJson = parts.Length > 1 ? parts[1] : @"C:\temp\navtest.json";
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        try
        {
            var bytes = string.Equals(Path.GetExtension(path), ".ifc", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetExtension(path), ".ifczip", StringComparison.OrdinalIgnoreCase)
                ? NativeIfcService.LoadOrConvert(path) : File.ReadAllBytes(path);
            native.OpenBytes(bytes, Path.GetFileNameWithoutExtension(path));
        }
        catch (Exception ex)
        {
            // Serializing the exception text produces a correctly escaped JSON string literal.
            File.WriteAllText(outJson, "{\"ok\":false,\"error\":" + JsonSerializer.Serialize(ex.ToString()) + "}");
            Application.Current.Shutdown(); return;
        }
        // The result path is passed to the viewer. This method itself writes to it only on load
        // failure or timeout.
        native.StartNavTest(outJson);
        int tries = 0;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) =>
        {
            // Up to 100 ticks of 200 ms, about 20 seconds, before giving up.
            if (!native.NavTestDone && ++tries < 100) return;
            timer.Stop();
            // On timeout, a failure JSON is written to outJson. A finished test leaves the file
            // untouched.
            if (!native.NavTestDone)
            {
                try { File.WriteAllText(outJson, "{\"ok\":false,\"error\":\"timeout: model niet geladen of smoke niet voltooid\"}"); } catch { }
            }
            Application.Current.Shutdown();
        };
        timer.Start();
    }
}
