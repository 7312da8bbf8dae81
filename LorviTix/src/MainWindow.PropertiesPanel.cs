/*
 * Runs two command-driven diagnostic modes (a native-viewer performance probe and a load self-test
 * that writes JSON and exits) and builds the properties and coordinates panels from native viewer
 * selection events. Selection handlers fill `propMeta` through `AddMetaRow`, store the element's
 * property JSON in `_curProps` for `RenderProps`, and debounce tree focus through
 * `_pendingTreeFocus` and `_treeFocusDebounce`. One-shot flags such as
 * `_selectionFromParameterResult` and `_treeSelectionNeedsRefocus` are read and cleared here. The
 * search box saves and restores group expansion state through `_propExpandedBeforeSearch`, and
 * `_settingPropSearch` lets code clear the box without triggering that logic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.IO.Compression;
using System.IO;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sets up a fixed measurement: only the native viewport is shown, the quality level is fixed,
    /// and auto quality is off. The file is opened before `StartProbe`, so the probe measures a
    /// loaded model and writes its results to `outPath`.
    /// </summary>
    private void RunPerfProbe(string path)
    {
        // WebView2 pauzeert zijn compositor zodra het zichtbaar is maar niet bij het
        // venster in beeld zit → eerste GPU-aanroep hangt ("Exclusives QI"/"Vsync"
        // backtrace), wat de probe veel te hoog zou meten. Voor de diagnose tonen we
        // alleen de native 3D-viewport.
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        statusText.Visibility = Visibility.Collapsed;
        ShowQualityUi(true);
        // Probe context: optioneel eerdere kwaliteit (om verschil te zien)
        // en de auto-hysteresis uitgeschakeld zodat de gemeten stand blijft staan.
        var qualityOverride = Environment.GetEnvironmentVariable("BRIVATO_PROBE_Q");
        // When `BRIVATO_PROBE_Q` is unset, the method parses "ExtraLow". Parsing ignores case. An
        // unparseable value skips `SetQuality` and leaves the current level, but auto quality is
        // still switched off on the next line.
        if (Enum.TryParse<NativeViewer.Quality>(qualityOverride ?? "ExtraLow", true, out var quality))
            native.SetQuality(quality);
        native.SetAutoQuality(false);
        // Only the exact string "1" turns cull-move on; any other value, including "true", leaves
        // it off.
        var cullMove = Environment.GetEnvironmentVariable("BRIVATO_PROBE_CULLMOVE") == "1";
        var outPath = Environment.GetEnvironmentVariable("BRIVATO_PROBE_OUT")
                      ?? @"C:\temp\viewer_perf.txt";
        // Viewport exact 1200x800 (client area) op gekend scherm.
        var screen = Environment.GetEnvironmentVariable("BRIVATO_PROBE_SCREEN");
        // Expects "x,y", for example "1920,0". The window is placed at that point at 1200x800 and
        // then maximized there. Anything malformed is ignored, and the window keeps its current
        // placement.
        if (!string.IsNullOrEmpty(screen))
        {
            var parts = screen.Split(',');
            if (parts.Length == 2 && int.TryParse(parts[0], out var sx)
                                  && int.TryParse(parts[1], out var sy))
            {
                // `EnsureHandle` creates the native window handle even if the window is not shown
                // yet, so `SetWindowPos` has a target.
                var h = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
                WindowState = WindowState.Normal;        // Maximized negeert x/y
                SetWindowPos(h, IntPtr.Zero, sx, sy, 1200, 800, 0x0014); // SWP_NOZORDER | SWP_NOACTIVATE
                WindowState = WindowState.Maximized;
            }
        }
        native.OpenFile(path);
        native.StartProbe(outPath, cullMove);
        // Gives the viewport keyboard focus so probe input goes to the 3D view.
        native.Focus();
    }

    /// <summary>
    /// The spec has the form "path|outPath|cache", for example "model.ifc|C:\o.json|cache". Only
    /// the first part is required. The method always shuts the application down after writing
    /// either a success or a failure JSON.
    /// </summary>
    private void RunSelfTest(string spec)
    {
        var parts = spec.Split('|');
        var path = parts[0];
        var outPath = parts.Length > 1 ? parts[1] : @"C:\temp\galnetra_selftest.json";
        var opts = new JsonSerializerOptions { WriteIndented = true };
        try
        {
            // Optioneel "|cache" als derde onderdeel → laadt via het writable
            // cachepad (sidecar lezen + evt. schrijven) i.p.v. read-only.
            var useCache = parts.Length > 2 && parts[2] == "cache";
            var sw = Stopwatch.StartNew();
            // The extension is lowercased, so ".IFC" and ".IfcZip" also take the IFC branch.
            var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            BrivatoScene scene;
            long bundleBytes;
            long headerCache = -1;
            if (ext == ".ifc" || ext == ".ifczip")
            {
                // IFC-pad: met cache via de sidecar, anders converteren naar .galnetra in het geheugen.
                var galnetraBytes = useCache
                    ? LorviTix.NativeIfcService.LoadOrConvert(path)
                    : LorviTix.NativeIfcService.ConvertToGalnetra(path);
                bundleBytes = galnetraBytes.Length;
                // The buffer needs at least 12 bytes: an 8-byte ASCII tag plus a 4-byte value at
                // offset 8. A shorter buffer or a different tag leaves `headerCache` at -1.
                if (galnetraBytes.Length >= 12 && System.Text.Encoding.ASCII.GetString(galnetraBytes, 0, 8) == "BRIVATO1")
                    headerCache = BitConverter.ToUInt32(galnetraBytes, 8);
                scene = BrivatoScene.LoadFromBytes(galnetraBytes);
            }
            else
            {
                // Non-IFC files are loaded directly, and their size on disk is reported. A missing
                // file throws here and ends up in the catch block as ok=false.
                bundleBytes = new FileInfo(path).Length;
                scene = BrivatoScene.Load(path);
            }
            // For IFC input this time includes the conversion or cache lookup as well as the scene
            // parse.
            var loadMs = sw.ElapsedMilliseconds;

            int totalEl = 0;
            // Sums the element counts of every model; `firstModel` below only describes the model
            // at index 0.
            foreach (var m in scene.Models) totalEl += m.ElementCount;
            var first = scene.Models.Count > 0 ? scene.Models[0] : null;
            // Neem voor firstElement het eerste element mét eigenschappen (methode-eigenaardigheid:
            // geometry zonder semantiek komt voor) — anders JSON-null/leeg in de diagnose, en lijkt
            // een perfect geverrijkte export achteraf toch niet gevuld.
            ElementInfo? firstElementInfo = null; int firstElementIndex = -1;
            // Scans the first model in order and stops at the first non-null element whose
            // `PropsJson` is non-empty.
            if (first != null)
                for (int ei = 0; ei < first.ElementCount; ei++)
                {
                    var e = first.Element(ei);
                    if (e != null && e.PropsJson.Length > 0) { firstElementInfo = e; firstElementIndex = ei; break; }
                }
            // If no element has properties, element 0 is reported anyway. If that element is null,
            // `firstElement` serializes as null while `firstElementIndex` is 0.
            if (first != null && firstElementInfo == null)
            {
                firstElementInfo = first.Element(0);   // fallback: ook een props-loos element leggen
                firstElementIndex = 0;
            }

            // The samples are capped at 20 storeys and 30 categories, and the property JSON is cut
            // to 500 characters. Elevation uses the format "0.##", so 3.456 becomes "3.46" and 3.5
            // stays "3.5".
            var result = new
            {
                ok = true,
                path,
                bundleBytes,
                headerCache,   // versie uit de .galnetra-header, -1 als die ontbreekt
                loadMs,
                diag = scene.LoadDiagnostics,
                modelCount = scene.Models.Count,
                elementCount = totalEl,
                firstModel = first == null ? null : new
                {
                    name = first.Name,
                    elements = first.ElementCount,
                    instances = first.InstanceCount,
                    triangles = first.TriangleCount,
                    hasSemantics = first.HasSemantics,
                    types = first.Types.Length,
                    categories = first.Cats.Length,
                    storeys = first.Storeys.Length,
                    storeySample = first.Storeys.Take(20).Select(s => $"{s.Name} @ {s.Elevation:0.##}").ToArray(),
                    categorySample = first.Cats.Take(30).ToArray(),
                    firstElementIndex = firstElementIndex,
                    firstElement = firstElementInfo == null ? null : new
                    {
                        type = firstElementInfo.Type,
                        category = firstElementInfo.Category,
                        storey = firstElementInfo.Storey,
                        guid = firstElementInfo.Guid,
                        name = firstElementInfo.Name,
                        propsJsonLen = firstElementInfo.PropsJson.Length,
                        propsJsonFirst500 = firstElementInfo.PropsJson.Length > 500
                            ? firstElementInfo.PropsJson.Substring(0, 500) : firstElementInfo.PropsJson,
                    },
                },
            };
            // Overwrites any existing file at `outPath`.
            File.WriteAllText(outPath, JsonSerializer.Serialize(result, opts));
        }
        catch (Exception ex)
        {
            // The failure report holds the full exception text, including the stack trace, so a
            // failed load still leaves a readable result file.
            File.WriteAllText(outPath,
                JsonSerializer.Serialize(new { ok = false, path, error = ex.ToString() }, opts));
        }
        // Reached after both the success and the failure path, so a self-test run never leaves the
        // window open.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Parses a colour string into a new brush on every call. An unparseable string makes the
    /// converter throw.
    /// </summary>
    private static Brush Br(string hex) =>
        (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Flow of a selection event: an empty key clears everything; otherwise tree focus is
    /// scheduled, coordinates are refreshed, and, unless the selection came from a parameter-check
    /// result, the properties panel is rebuilt from `info`.
    /// </summary>
    private void OnNativeSelection(NativeViewer.ElementKey? key, ElementInfo? info)
    {
        if (propPanel == null) return;
        // The flag is read and then cleared right away, so it only affects this one selection. It
        // only counts while the parameter-check panel is visible.
        bool fromParameterResult = _selectionFromParameterResult && parameterCheckPanel?.Visibility == Visibility.Visible;
        _selectionFromParameterResult = false;
        // Deselection: drop any pending tree focus so a late timer tick cannot focus a stale
        // element, close the panel, and empty `_curProps` so later searches find nothing.
        if (key == null)
        {
            _treeFocusDebounce.Stop();
            _pendingTreeFocus = null;
            if (propPanel.Visibility == Visibility.Visible) CloseProperties();
            _curProps = "";
            if (coordinatesPanel?.Visibility == Visibility.Visible) RefreshCoordinates();
            return;
        }
        // Boomfocus alleen wanneer het modelpaneel zichtbaar is en geen BCF/clash-paneel
        // erover ligt.
        bool treeVisible = modelPanel?.Visibility == Visibility.Visible
            && bcfPanel?.Visibility != Visibility.Visible
            && clashPanel?.Visibility != Visibility.Visible;
        // Restarting the debounce timer on each selection means rapid clicks focus only the last
        // element. Selections that came from the tree are not sent back to it.
        if (!_selectionFromTree && treeVisible)
        {
            _pendingTreeFocus = (key.Value, info);
            _treeFocusDebounce.Stop();
            _treeFocusDebounce.Start();
        }
        else if (!treeVisible)
        {
            _treeFocusDebounce.Stop();
            _pendingTreeFocus = null;
        }
        // Refreshed before the early return, so the clicked point also updates for
        // parameter-result selections.
        if (coordinatesPanel?.Visibility == Visibility.Visible)
            RefreshCoordinates();
        // A selection made from a parameter-check result keeps that panel open and leaves the
        // properties panel as it is.
        if (fromParameterResult)
            return;
        // Any other selection cancels a running parameter check and collapses its panel and
        // column, so the properties panel can take that space.
        if (parameterCheckPanel?.Visibility == Visibility.Visible)
        {
            _parameterCheckCts?.Cancel();
            parameterCheckPanel.Visibility = Visibility.Collapsed;
            propertiesColumn.Width = new GridLength(0);
            RefreshCheckButtonState();
        }
        propPanel.Visibility = Visibility.Visible;
        // Counts other than 1 use the N0 format, so 1234 shows with a culture-specific group
        // separator.
        if (propSelectionCount != null)
            propSelectionCount.Text = native.SelectionCount == 1
                ? "1 geselecteerd"
                : $"{native.SelectionCount:N0} geselecteerd";
        propMeta.Children.Clear();
        propList.Children.Clear();
        // Falls back to the slot number, for example "Model 3", when the viewer has no display
        // name.
        var modelName = native.GetModelDisplayName(key.Value.ModelSlot) ?? $"Model {key.Value.ModelSlot}";
        AddMetaRow("Model", modelName, false);

        // Elements without semantic data get only the model row and a notice. The search and
        // action tools are hidden, and `_curProps` is emptied.
        if (info == null)
        {
            propName.Text = "Element zonder semantiek";
            AddMetaRow("Let op", "Uitgebreide eigenschappen ontbreken (v2-bestand). Heropen de IFC voor volledige BIM-gegevens.", false);
            SetPropertyToolsVisibility(false);
            _curProps = "";
            return;
        }

        propName.Text = string.IsNullOrWhiteSpace(info.Name) ? "(naamloos element)" : info.Name;
        // The viewer's own system type takes precedence over any system type found in the property
        // JSON.
        var basicMetadata = ResolveBasicElementMetadata(info, native.GetElementSystemType(key.Value));
        AddMetaRow("IFC-klasse", info.Type, false);
        AddMetaRow("Categorie", info.Category, false);
        if (basicMetadata.ObjectType.Length > 0) AddMetaRow("Type", basicMetadata.ObjectType, false);
        AddMetaRow("Verdieping", basicMetadata.Storey, false);
        if (basicMetadata.SystemType.Length > 0) AddMetaRow("Systeemtype", basicMetadata.SystemType, false);
        AddMetaRow("GUID", info.Guid, true);
        SetPropertyToolsVisibility(true);
        // Clears the search box for the new element. `_settingPropSearch` makes
        // `PropSearch_Changed` return early, so it neither snapshots nor renders. The `finally`
        // block resets the flag even if setting the text throws.
        _propExpandedBeforeSearch = null;
        _settingPropSearch = true;
        try {
            propSearch.Text = "";
        } finally {
            _settingPropSearch = false;
        }
        _curProps = info.PropsJson;
        // Renders the full property list from `_curProps`, with no filter.
        RenderProps("");
    }

    /// <summary>
    /// Keeps the selection bar, the properties count and the status text in step with the size of
    /// the selection set.
    /// </summary>
    private void OnNativeSelectionSetChanged(NativeViewer.ElementKey? primary, int count)
    {
        // One-shot flag: it is cleared even when there is no primary element, so a later,
        // unrelated selection-set change does not refocus the tree.
        if (_treeSelectionNeedsRefocus)
        {
            _treeSelectionNeedsRefocus = false;
            if (primary != null)
            {
                var info = native?.GetElementInfo(primary.Value);
                _pendingTreeFocus = (primary.Value, info);
                _treeFocusDebounce.Stop();
                _treeFocusDebounce.Start();
            }
        }
        RefreshSelectionBar(primary, count);
        if (propSelectionCount != null)
            propSelectionCount.Text = count == 1 ? "1 geselecteerd" : $"{count:N0} geselecteerd";
        if (statusDetails != null)
            statusDetails.Text = count switch
            {
                0 => "",
                1 => "1 element geselecteerd",
                _ => $"{count:N0} elementen geselecteerd",
            };
    }

    /// <summary>
    /// Rebuilds the coordinates list from every model of every native source. Origins and points
    /// are stored in millimetres and shown in metres.
    /// </summary>
    private void RefreshCoordinates()
    {
        if (coordinatesList == null || native == null)
            return;
        coordinatesList.Children.Clear();
        var models = _nativeSources.SelectMany(source => source.Models).ToArray();
        if (models.Length == 0)
        {
            coordinatesList.Children.Add(new TextBlock
            {
                Text = "Nog geen model geladen.",
                Foreground = Br("#7f93a6"),
                FontStyle = FontStyles.Italic,
                FontSize = 11,
            });
            return;
        }

        // De oorsprong van het EERSTE model is de gedeelde nulreferentie (de renderer
        // translateert elk model naar dit beginpunt). Andere modellen tonen we alleen als
        // hún afwijking t.o.v. dat punt — bij een goed georiënteerde set is die klein;
        // een groot verschil wijst op een fout coördinatenstelsel.
        var reference = models[0].Model.Origin;
        // The "(referentie)" suffix is only added to the first model when more than one model is
        // loaded.
        for (int mi = 0; mi < models.Length; mi++)
        {
            var m = models[mi];
            coordinatesList.Children.Add(new TextBlock
            {
                Text = m.DisplayName + (mi == 0 && models.Length > 1 ? "  (referentie)" : ""),
                Foreground = Br("#405568"), FontWeight = FontWeights.SemiBold,
                FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 6, 0, 2), ToolTip = m.DisplayName,
            });
            var o = m.Model.Origin;
            // The first model shows its absolute origin; the others show their offset from it. For
            // example, reference x = 100000 mm and another model's x = 100500 mm gives ΔX +0.500
            // m.
            if (mi == 0)
                AddCoordinateRow("Oorsprong", o[0], o[1], o[2]);
            else
                AddCoordinateDelta(o[0] - reference[0], o[1] - reference[1], o[2] - reference[2],
                    o[0], o[1], o[2]);
        }

        // Shows the last clicked world point if the viewer has one, and otherwise a hint to click.
        var point = native.GetSelectedWorldPoint();
        if (point != null)
        {
            coordinatesList.Children.Add(new Separator { Margin = new Thickness(0, 7, 0, 4) });
            coordinatesList.Children.Add(new TextBlock
            {
                Text = "Aangeklikt punt", Foreground = Br("#405568"), FontWeight = FontWeights.SemiBold,
                FontSize = 11,
            });
            AddCoordinateRow("Punt", point.Value.X, point.Value.Y, point.Value.Z);
        }
        else
        {
            coordinatesList.Children.Add(new TextBlock
            {
                Text = "Klik in het model voor een puntcoördinaat.",
                Foreground = Br("#7f93a6"), FontStyle = FontStyles.Italic,
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 7, 0, 0),
            });
        }
    }

    /// <summary>
    /// Converts millimetres to metres for display and copying. For example, (12345, 0, -20) mm is
    /// copied as "12.345", "0.000" and "-0.020", separated by tabs, with the culture's decimal
    /// separator.
    /// </summary>
    private void AddCoordinateRow(string label, double xMm, double yMm, double zMm)
    {
        var meters = new[] { xMm / 1000.0, yMm / 1000.0, zMm / 1000.0 };
        var row = new DockPanel { Margin = new Thickness(0, 1, 0, 2) };
        var copy = new Button
        {
            Content = "kopieer", FontSize = 10, Padding = new Thickness(5, 1, 5, 1),
            VerticalAlignment = VerticalAlignment.Top,
            Style = (Style)FindResource("SecondaryBtn"),
            ToolTip = label + " kopiëren (meters, tab-gescheiden)",
        };
        // The clipboard text is fixed when the row is built, so the button copies the values shown
        // when the list was last refreshed.
        var clip = string.Join("\t", meters.Select(v => v.ToString("0.000")));
        copy.Click += (_, _) =>
        {
            // A failed clipboard write is reported in `modeHint` instead of propagating from the
            // click handler.
            try { Clipboard.SetText(clip); }
            catch (Exception ex) { if (modeHint != null) modeHint.Text = "Kopiëren mislukt: " + ex.Message; }
        };
        DockPanel.SetDock(copy, Dock.Right);
        row.Children.Add(copy);
        row.Children.Add(CoordinateGrid(meters, signed: false));
        coordinatesList.Children.Add(row);
    }

    private void AddCoordinateDelta(double dxMm, double dyMm, double dzMm, double xMm, double yMm, double zMm)
    {
        // All three offsets under 1 mm in absolute value count as the same origin. For example, Δ
        // (0.4, -0.9, 0) mm shows the check mark, with the absolute origin kept in the tooltip.
        if (Math.Abs(dxMm) < 1.0 && Math.Abs(dyMm) < 1.0 && Math.Abs(dzMm) < 1.0)
        {
            coordinatesList.Children.Add(new TextBlock
            {
                Text = "✓ zelfde oorsprong als de referentie", Foreground = Br("#1E8E4E"),
                FontSize = 11, Margin = new Thickness(0, 0, 0, 2),
                ToolTip = $"X {xMm / 1000.0:N3} · Y {yMm / 1000.0:N3} · Z {zMm / 1000.0:N3} m",
            });
            return;
        }
        // Offsets larger than the tolerance are shown as signed metres, with the absolute origin
        // in the tooltip.
        var grid = CoordinateGrid(new[] { dxMm / 1000.0, dyMm / 1000.0, dzMm / 1000.0 }, signed: true);
        grid.ToolTip = $"Verschil met de referentie. Oorsprong zelf: X {xMm / 1000.0:N3} · Y {yMm / 1000.0:N3} · Z {zMm / 1000.0:N3} m";
        grid.Margin = new Thickness(0, 0, 0, 2);
        coordinatesList.Children.Add(grid);
    }

    /// <summary>
    /// Builds a three-row grid with an axis label column and a value column. `meters` needs at
    /// least three entries, and `CoordinateAxes` supplies the label and colour for indexes 0 to 2.
    /// </summary>
    private Grid CoordinateGrid(double[] meters, bool signed)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int i = 0; i < 3; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var axis = new TextBlock
            {
                Text = (signed ? "Δ" : "") + CoordinateAxes[i].Axis,
                Foreground = Br(CoordinateAxes[i].Hex), FontWeight = FontWeights.Bold,
                FontSize = 11,
            };
            // Signed grids put "Δ" before each axis label, so the label column is widened from 16
            // to 24 to fit it.
            if (signed) grid.ColumnDefinitions[0].Width = new GridLength(24);
            // Only positive values get a "+". Negative values already carry "-", and zero shows no
            // sign, so 0.5 becomes "+0.500 m".
            var value = new TextBlock
            {
                Text = (signed && meters[i] > 0 ? "+" : "") + meters[i].ToString("N3") + " m",
                Foreground = Br("#202a35"), FontSize = 11,
                FontFamily = new FontFamily("Consolas, Cascadia Mono, Segoe UI"),
            };
            Grid.SetRow(axis, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
            grid.Children.Add(axis); grid.Children.Add(value);
        }
        return grid;
    }

    private void CloseProperties_Click(object sender, RoutedEventArgs e)
    {
        // Gives keyboard focus back to the 3D viewer after the panel closes.
        CloseProperties();
        native?.Focus();
    }

    private void CloseProperties()
    {
        if (propPanel != null) propPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Hides or shows the property search and actions panels together. Elements without property
    /// data get neither.
    /// </summary>
    private void SetPropertyToolsVisibility(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (propSearchPanel != null) propSearchPanel.Visibility = visibility;
        if (propActionsPanel != null) propActionsPanel.Visibility = visibility;
    }

    private void AddMetaRow(string label, string value, bool copyable)
    {
        // The label is stored in `Tag` so `PropertyMetaValue` can find this row again later.
        var row = new DockPanel { Margin = new Thickness(0,1,0,1), Tag = label };
        var lbl = new TextBlock { Text = label, Foreground = Br("#7f93a6"), Width = 80, FontSize = 12, VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(lbl, Dock.Left);
        row.Children.Add(lbl);
        if (copyable)
        {
            var v = value;
            var copy = new Button { Content = "kopieer", FontSize = 10, Padding = new Thickness(6,1,6,1), Margin=new Thickness(6,0,0,0),
                Cursor = System.Windows.Input.Cursors.Hand, Foreground = Br("#f7f5ef"), Background=Br("#4f6f96"), BorderThickness = new Thickness(0) };
            // Clipboard errors are ignored without any message.
            copy.Click += (_, _) => { try { Clipboard.SetText(v); if (modeHint != null) modeHint.Text = "GUID gekopieerd"; } catch { } };
            DockPanel.SetDock(copy, Dock.Right);
            row.Children.Add(copy);
        }
        // An empty value is shown as "—", so `PropertyMetaValue` returns "—" rather than an empty
        // string for such rows.
        row.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(value) ? "—" : value, Foreground = Br("#202a35"),
            FontSize = 12, TextWrapping = TextWrapping.Wrap });
        propMeta.Children.Add(row);
    }

    /// <summary>
    /// Finds a meta row by its `Tag`, ignoring case, and returns the text of its last `TextBlock`,
    /// which is the value block added last in `AddMetaRow`. Returns null when no row has that
    /// label.
    /// </summary>
    private string? PropertyMetaValue(string label)
    {
        var row = propMeta.Children.OfType<DockPanel>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, label, StringComparison.OrdinalIgnoreCase));
        return row?.Children.OfType<TextBlock>().LastOrDefault()?.Text;
    }

    /// <summary>
    /// Storey: `info.Storey` is used when it is meaningful, otherwise the first meaningful alias
    /// found in the properties, and otherwise "—". Object type: blanked when it only repeats the
    /// IFC class or the element name. System type: the native value comes first, then the property
    /// aliases.
    /// </summary>
    private static BasicElementMetadata ResolveBasicElementMetadata(ElementInfo info, string? nativeSystemType)
    {
        var properties = ReadBasicPropertyValues(info.PropsJson);
        var storey = IsMeaningfulBasicValue(info.Storey)
            ? info.Storey.Trim()
            : FirstKnownProperty(properties, StoreyPropertyAliases);
        var objectType = FirstKnownProperty(properties, ObjectTypePropertyAliases);
        if (string.Equals(objectType, info.Type, StringComparison.OrdinalIgnoreCase)
            || string.Equals(objectType, info.Name, StringComparison.OrdinalIgnoreCase))
            objectType = "";
        var systemType = IsMeaningfulBasicValue(nativeSystemType)
            ? nativeSystemType!.Trim()
            : FirstKnownProperty(properties, SystemTypePropertyAliases);
        return new BasicElementMetadata(storey.Length == 0 ? "—" : storey, objectType, systemType);
    }

    /// <summary>
    /// Expects a JSON array of objects, each with a "p" object of name/value pairs, and flattens
    /// all of them into one dictionary that ignores case. The first meaningful value for a name
    /// wins, so `[{"p":{"A":"x"}},{"p":{"a":"y"}}]` gives A = "x".
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadBasicPropertyValues(string json)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return values;
        try
        {
            using var document = JsonDocument.Parse(json);
            // A root that is not an array yields an empty dictionary.
            if (document.RootElement.ValueKind != JsonValueKind.Array) return values;
            foreach (var property in document.RootElement.EnumerateArray())
            {
                if (!property.TryGetProperty("p", out var valuesElement)
                    || valuesElement.ValueKind != JsonValueKind.Object)
                    continue;
                foreach (var value in valuesElement.EnumerateObject())
                {
                    // String values are unwrapped. Other kinds, such as numbers, are kept as their
                    // JSON text.
                    var text = value.Value.ValueKind == JsonValueKind.String
                        ? value.Value.GetString() ?? ""
                        : value.Value.ToString();
                    if (!values.ContainsKey(value.Name) && IsMeaningfulBasicValue(text))
                        values[value.Name] = text.Trim();
                }
            }
        }
        catch (JsonException)
        {
        }
        // Malformed JSON fails inside `Parse` before any value is read, so the result is then
        // empty.
        return values;
    }

    /// <summary>
    /// The order of the aliases sets their priority. Returns an empty string when no alias has a
    /// meaningful value.
    /// </summary>
    private static string FirstKnownProperty(IReadOnlyDictionary<string, string> properties, IEnumerable<string> aliases)
    {
        foreach (var alias in aliases)
            if (properties.TryGetValue(alias, out var value) && IsMeaningfulBasicValue(value))
                return value.Trim();
        return "";
    }

    /// <summary>
    /// Rejects empty text and common placeholders after trimming, ignoring case. For example, " N/A
    /// " is rejected, while "0" is accepted.
    /// </summary>
    private static bool IsMeaningfulBasicValue(string? value)
    {
        var text = value?.Trim() ?? "";
        return text.Length > 0
            && text != "-"
            && text != "—"
            && !text.Equals("none", StringComparison.OrdinalIgnoreCase)
            && !text.Equals("<none>", StringComparison.OrdinalIgnoreCase)
            && !text.Equals("not assigned", StringComparison.OrdinalIgnoreCase)
            && !text.Equals("not associated", StringComparison.OrdinalIgnoreCase)
            && !text.Equals("niet toegewezen", StringComparison.OrdinalIgnoreCase)
            && !text.Equals("n/a", StringComparison.OrdinalIgnoreCase)
            && !text.Equals("n.v.t.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When a search starts, saves which groups were expanded. While the query stays non-empty,
    /// that snapshot is kept. When the query is cleared, the snapshot is restored, so expansion
    /// changes made during a search do not last. Whitespace-only text counts as empty.
    /// </summary>
    private void PropSearch_Changed(object sender, TextChangedEventArgs e)
    {
        if (_settingPropSearch) return;
        var query = (propSearch?.Text ?? "").Trim();
        if (query.Length > 0 && _propExpandedBeforeSearch == null)
        {
            _propExpandedBeforeSearch = new Dictionary<string, bool>(_propGroupExpanded, StringComparer.OrdinalIgnoreCase);
        }
        else if (query.Length == 0 && _propExpandedBeforeSearch != null)
        {
            _propGroupExpanded.Clear();
            foreach (var (group, expanded) in _propExpandedBeforeSearch)
                _propGroupExpanded[group] = expanded;
            _propExpandedBeforeSearch = null;
        }
        RenderProps(query);
    }
}
