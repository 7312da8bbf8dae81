/*
 * Shows an IfcOpenShell model-check result in the viewer tool panel, saves its raw JSON report,
 * and runs two self-test routines that write JSON logs and then shut the application down.
 * RenderViewerToolResult turns outcome and severity strings into colours and fills the summary,
 * metric and finding lists. The save handler writes the stored _viewerToolResult through a
 * temporary file. RunViewerToolTestAsync drives the real UI and tool: empty state, loading a
 * source, cancelling a run, a direct run, rejection checks and screenshots via CaptureElement,
 * then one combined "ok" flag. RunViewerChannelTestAsync only records build, menu and
 * packaged-script facts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace LorviTix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills the result panel from one result and enables saving, but does not store it, so
        /// callers must set _viewerToolResult themselves (as the self-test does) for the save
        /// button to have something to write.
        /// </summary>
        private void RenderViewerToolResult(ViewerToolResult result)
        {
            viewerToolResultPanel.Visibility = Visibility.Visible;
            viewerToolSummary.Text = result.Summary;
            viewerToolEngine.Text = $"{result.EngineName} {result.EngineVersion} · tool {result.ToolVersion} · contract v1";
            viewerToolSourceHash.Text = $"SHA256 {result.SourceSha256} · {result.GeneratedUtc.LocalDateTime:HH:mm:ss}";
            viewerToolSourceHash.ToolTip = result.SourceFileName + "\nSHA256 " + result.SourceSha256;
            viewerToolMetrics.ItemsSource = result.Metrics;
            // Each finding becomes a row with a count label and a colour: a count of 1 shows "1×"
            // and 1500 shows "1,500×" in an English culture. Severity is compared
            // case-insensitively: "error" gets red-brown, "warning" ochre, and any other value
            // blue.
            var rows = result.Findings.Select(item => new ViewerToolFindingRow(
                item.Title, item.Detail, item.Count == 1 ? "1×" : $"{item.Count:N0}×",
                item.Severity.Equals("error", StringComparison.OrdinalIgnoreCase) ? Br("#a85a45") :
                item.Severity.Equals("warning", StringComparison.OrdinalIgnoreCase) ? Br("#aa8f51") :
                Br("#4f6f96"))).ToArray();
            viewerToolFindings.ItemsSource = rows;
            // The "no findings" placeholder shows only when the row array is empty.
            viewerToolNoFindings.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The outcome is lowercased before matching, so "PASS" gets the green palette, and
            // every value other than pass or warning falls through to the red-brown error palette.
            var (background, border, status) = result.Outcome.ToLowerInvariant() switch
            {
                "pass" => ("#eef4f1", "#b8d0c2", "#2f7757"),
                "warning" => ("#fbf6e9", "#d7c899", "#8a6f2d"),
                _ => ("#fff3ec", "#d79a72", "#a85a45")
            };
            viewerToolSummaryCard.Background = Br(background);
            viewerToolSummaryCard.BorderBrush = Br(border);
            viewerToolSummary.Foreground = Br(status);
            // This comparison is exact, unlike the switch above, so an outcome of "Pass" gets the
            // pass colours but the findings-count message.
            viewerToolStatus.Text = result.Outcome == "pass"
                ? "Modelcheck voltooid zonder bevindingen."
                : $"Modelcheck voltooid · {result.Findings.Count:N0} bevinding(en).";
            viewerToolStatus.Foreground = Br(status);
            btnSaveViewerToolResult.IsEnabled = true;
        }

        /// <summary>
        /// Writes the stored RawJson unchanged, as UTF-8 without a byte-order mark.
        /// </summary>
        private async void SaveViewerToolResult_Click(object sender, RoutedEventArgs e)
        {
            var result = _viewerToolResult;
            if (result is null) return;
            var baseName = Path.GetFileNameWithoutExtension(result.SourceFileName);
            var dialog = new SaveFileDialog
            {
                Title = "IfcOpenShell Modelcheck opslaan",
                FileName = $"{baseName} - IfcOpenShell modelcheck - {DateTime.Now:yyyy-MM-dd}.json",
                Filter = "JSON-controlerapport (*.json)|*.json|Alle bestanden (*.*)|*.*",
                DefaultExt = ".json",
                AddExtension = true
            };
            if (dialog.ShowDialog() != true) return;
            // The temporary file sits next to the target with a random suffix, so a failed write
            // never leaves a half-written report under the chosen name, and the move stays within
            // one directory.
            var temp = dialog.FileName + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                await File.WriteAllTextAsync(temp, result.RawJson, new UTF8Encoding(false));
                // overwrite: true replaces a report the user chose to overwrite in the dialog.
                File.Move(temp, dialog.FileName, overwrite: true);
                viewerToolStatus.Text = "Rapport opgeslagen: " + Path.GetFileName(dialog.FileName);
                viewerToolStatus.Foreground = Br("#2f7757");
            }
            catch (Exception exception)
            {
                viewerToolStatus.Text = "Rapport opslaan mislukt: " + exception.Message;
                viewerToolStatus.Foreground = Br("#a85a45");
            }
            finally
            {
                // After a successful move the temp file no longer exists; after a failure it is
                // removed. Delete errors are swallowed so cleanup cannot replace the status
                // message set above.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// The spec is "source|outputDir", split at the last '|': "C:\m\a.ifc|C:\out" gives source
        /// "C:\m\a.ifc" and output "C:\out". Without a '|' the whole spec is the source and the
        /// output folder is fixed.
        /// </summary>
        private async Task RunViewerToolTestAsync(string spec)
        {
            var split = spec.LastIndexOf('|');
            var sourcePath = split >= 0 ? spec[..split] : spec;
            var outputDir = split >= 0 ? spec[(split + 1)..] : @"C:\temp\viewer-tool-test";
            Directory.CreateDirectory(outputDir);
            var log = new JsonObject
            {
                ["source"] = sourcePath,
                ["buildMarker"] = ViewerBuild.DisplayMarker,
                ["analysisToolsAvailable"] = ViewerBuild.HasAnalysisTools
            };
            // Any exception inside the checks marks the log as failed with the error text; the
            // finally block always writes the log and shuts the application down.
            try
            {
                if (!ViewerBuild.HasAnalysisTools)
                    throw new InvalidOperationException("Deze gate vereist de verpakte analysetools.");
                // Single() throws unless exactly one tool is registered, which fails the test
                // through the catch below.
                var tool = _viewerToolRegistry.Tools.Single();
                log["registeredTools"] = _viewerToolRegistry.Tools.Count;
                log["toolId"] = tool.Definition.Id;
                // A null source must make the tool report that it cannot run.
                log["emptyStateRejected"] = !tool.GetAvailability(null).CanRun;
                var duplicateToolIdRejected = false;
                // Building a registry with the same tool twice is expected to throw
                // ArgumentException.
                try { _ = new ViewerToolRegistry(new[] { tool, tool }); }
                catch (ArgumentException) { duplicateToolIdRejected = true; }
                log["duplicateToolIdRejected"] = duplicateToolIdRejected;
                web.Visibility = Visibility.Collapsed;
                native.Visibility = Visibility.Visible;

                OpenViewerTools_Click(btnTbCheck, new RoutedEventArgs());
                // Awaiting an empty action at Loaded priority lets pending layout and binding work
                // finish before the panel state is read or captured.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                // The empty state counts as shown only when the run button is disabled and the
                // availability text asks to open a model first.
                var emptyStateVisible = !btnRunViewerTool.IsEnabled &&
                    viewerToolAvailability.Text.Contains("Open eerst", StringComparison.OrdinalIgnoreCase);
                CaptureElement(viewerToolsPanel, Path.Combine(outputDir, "ifcopenshell-tool-empty.png"));
                CloseViewerTools(false);

                await LoadNativeSourcesAsync(new[] { sourcePath }, true);
                // Waits until the runtime session reports the total model count across all loaded
                // native sources.
                await WaitForRuntimeSessionAsync(_nativeSources.Sum(source => source.Models.Count), true);
                OpenViewerTools_Click(btnTbCheck, new RoutedEventArgs());
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);

                var progressValues = new List<double>();
                var selected = SelectedViewerToolSource()
                    ?? throw new InvalidOperationException("De geladen IFC staat niet in de toolbronkeuze.");
                // A run is started and cancelled after 80 ms; cancellation counts only if the
                // status mentions "geannuleerd", no result was stored and the token source was
                // cleared. A run that finishes within 80 ms records false.
                var cancelTask = RunSelectedViewerToolAsync();
                await Task.Delay(80);
                CancelViewerTool_Click(btnCancelViewerTool, new RoutedEventArgs());
                await cancelTask;
                var cancellationObserved = viewerToolStatus.Text.Contains("geannuleerd", StringComparison.OrdinalIgnoreCase)
                    && _viewerToolResult is null && _viewerToolCts is null;

                // Progress<T> posts each report to the UI synchronization context, so
                // progressValues is appended on the UI thread.
                var progress = new Progress<ViewerToolProgress>(value => progressValues.Add(value.Percent));
                var direct = await tool.RunAsync(selected, progress, CancellationToken.None);
                // The direct result is stored and rendered as a normal run would be, so the
                // screenshots and save button reflect real use.
                _viewerToolResult = direct;
                _viewerToolResultSourceId = selected.Id;
                RenderViewerToolResult(direct);
                DoRender();
                CaptureElement(viewerToolsPanel, Path.Combine(outputDir, "ifcopenshell-tool-panel.png"));
                CaptureElement(this, Path.Combine(outputDir, "ifcopenshell-tool-window.png"));

                var mismatchRejected = false;
                // Parsing the same JSON under a different run id ("wrong-run") must throw
                // InvalidDataException.
                try { IfcOpenShellModelCheckTool.ParseResult(direct.RawJson, "wrong-run", selected); }
                catch (InvalidDataException) { mismatchRejected = true; }
                var badIfc = Path.Combine(outputDir, "broken.ifc");
                // Any exception from running on this non-IFC file counts as rejection; its message
                // is logged.
                await File.WriteAllTextAsync(badIfc, "NOT-AN-IFC");
                var badIfcRejected = false;
                var badIfcMessage = "";
                try
                {
                    await tool.RunAsync(new ViewerToolSource(Guid.NewGuid(), "broken.ifc", badIfc, null, null), null, CancellationToken.None);
                }
                catch (Exception exception) { badIfcRejected = true; badIfcMessage = exception.Message; }

                log["sourceChoices"] = viewerToolSourceCombo.Items.Count;
                log["emptyStateVisible"] = emptyStateVisible;
                var toolMenuPresent = AnalysisToolsMenuItemPresent();
                log["toolMenuItemPresent"] = toolMenuPresent;
                log["panelVisible"] = viewerToolsPanel.Visibility == Visibility.Visible;
                log["resultVisible"] = viewerToolResultPanel.Visibility == Visibility.Visible;
                log["metrics"] = direct.Metrics.Count;
                var requiredKeys = new[] { "schema","products","withoutRepresentation","geometryCoverage","viewerComparison",
                    "geometry","triangles","bbox","identity","sourceFile","memory","duration" };
                var requiredMetricsPresent = requiredKeys.All(key => direct.Metrics.Any(metric => metric.Key == key));
                // Every metric tone must be exactly "normal" or "attention".
                var metricTonesValid = direct.Metrics.All(metric => metric.Tone is "normal" or "attention");
                log["viewerRecords"] = selected.ViewerRecordCount;
                log["viewerParts"] = selected.ViewerPartCount;
                log["requiredMetricsPresent"] = requiredMetricsPresent;
                log["metricTonesValid"] = metricTonesValid;
                log["findings"] = direct.Findings.Count;
                log["engine"] = direct.EngineName + " " + direct.EngineVersion;
                log["sourceSha256"] = direct.SourceSha256;
                log["progressUpdates"] = progressValues.Count;
                log["progressReached100"] = progressValues.Any(value => value >= 100);
                log["mismatchedRunRejected"] = mismatchRejected;
                log["cancellationObserved"] = cancellationObserved;
                log["badIfcRejected"] = badIfcRejected;
                log["badIfcMessage"] = badIfcMessage;
                log["panelScreenshot"] = Path.Combine(outputDir, "ifcopenshell-tool-panel.png");
                log["windowScreenshot"] = Path.Combine(outputDir, "ifcopenshell-tool-window.png");
                log["emptyScreenshot"] = Path.Combine(outputDir, "ifcopenshell-tool-empty.png");
                // Some logged values, such as sourceChoices and the findings count, are
                // informational and do not affect this flag. A SHA-256 hex string has 64
                // characters, and at least six metrics are required.
                log["ok"] = ViewerBuild.HasAnalysisTools && toolMenuPresent
                    && viewerToolsPanel.Visibility == Visibility.Visible
                    && viewerToolResultPanel.Visibility == Visibility.Visible
                    && direct.Metrics.Count >= 6
                    && selected.ViewerRecordCount is not null && selected.ViewerPartCount is not null
                    && requiredMetricsPresent && metricTonesValid
                    && direct.SourceSha256.Length == 64
                    && progressValues.Any(value => value >= 100)
                    && emptyStateVisible && duplicateToolIdRejected
                    && mismatchRejected && cancellationObserved && badIfcRejected;
            }
            catch (Exception exception)
            {
                log["ok"] = false;
                log["error"] = exception.ToString();
            }
            finally
            {
                var file = Path.Combine(outputDir, "viewer-tool-test.json");
                await File.WriteAllTextAsync(file, log.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Builds a fresh check menu on each call and looks for an enabled item tagged "tools"; a
        /// hidden check button short-circuits to false.
        /// </summary>
        private bool AnalysisToolsMenuItemPresent()
        {
            if (btnTbCheck.Visibility != Visibility.Visible) return false;
            var menu = BuildCheckMenu();
            return menu.Items.OfType<MenuItem>().Any(item =>
                Equals(item.Tag, "tools") && item.IsEnabled);
        }

        /// <summary>
        /// Renders an element to PNG at its device DPI: a 400×300 DIP element at 150% scaling gives
        /// a 600×450 pixel bitmap at 144 DPI.
        /// </summary>
        private static void CaptureElement(FrameworkElement element, string path)
        {
            // UpdateLayout makes ActualWidth and ActualHeight current before they are read.
            element.UpdateLayout();
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(element);
            var width = element.ActualWidth;
            var height = element.ActualHeight;
            if (width < 1 || height < 1)
                throw new InvalidOperationException("Screenshotoppervlak heeft geen geldige afmeting.");
            var bitmap = new RenderTargetBitmap(
                Math.Max(1, (int)(width * dpi.DpiScaleX)),
                Math.Max(1, (int)(height * dpi.DpiScaleY)),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
                context.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, width, height));
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create overwrites an existing screenshot of the same name.
            using var file = File.Create(path);
            encoder.Save(file);
        }

        /// <summary>
        /// Records which build is running, whether the tools menu and panel are present, and
        /// whether the IfcOpenShell script is packaged, then exits.
        /// </summary>
        private async Task RunViewerChannelTestAsync(string outputPath)
        {
            var directory = Path.GetDirectoryName(outputPath);
            // GetDirectoryName yields an empty string for a bare file name, in which case the
            // current directory is used and nothing is created.
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var sidecar = Path.Combine(AppContext.BaseDirectory, "tools", "ifcopenshell", "ifcos_model_check.py");
            // The script's hash is uppercase hex from Convert.ToHexString, or null when the file
            // is absent, which also drives sidecarPackaged.
            var sidecarSha = File.Exists(sidecar)
                ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sidecar)))
                : null;
            var log = new JsonObject
            {
                ["ok"] = true,
                ["isLab"] = ViewerBuild.IsLab,
                ["analysisToolsAvailable"] = ViewerBuild.HasAnalysisTools,
                ["buildMarker"] = ViewerBuild.DisplayMarker,
                ["assemblyName"] = typeof(MainWindow).Assembly.GetName().Name,
                ["windowTitle"] = Title,
                ["productLabel"] = viewerProductLabel.Text,
                ["toolMenuItemPresent"] = AnalysisToolsMenuItemPresent(),
                ["toolPanelVisibleAtStart"] = viewerToolsPanel.Visibility == Visibility.Visible,
                ["sidecarPackaged"] = sidecarSha != null,
                ["sidecarSha256"] = sidecarSha
            };
            await File.WriteAllTextAsync(outputPath, log.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            System.Windows.Application.Current.Shutdown();
        }
    }
}
