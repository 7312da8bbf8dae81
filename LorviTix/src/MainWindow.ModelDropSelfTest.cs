/*
 * Runs an end-to-end self-test of native model drag-and-drop and writes the results as a JSON
 * report. It builds a drop of two model files, a repeat of the first and a generated unsupported
 * text file, then classifies it, shows and screenshots the drop overlay, and checks that a drop is
 * refused while a conversion runs. Next it loads the first model, drops the batch onto the session
 * and reads the load log, camera state, session status line and source list. The checks share
 * `_conversionCts`, `_nativeSources` and `LoadTimingLog` with the rest of the window. The report
 * is written in every case, and then the application shuts down.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Xbim.Common;
using Xbim.ModelGeometry.Scene;
using Ifc4Semantic = Xbim.Ifc4.Interfaces;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// The spec is split on '|' with each part trimmed, so "a.ifc | b.ifc | out.json" gives three
    /// clean paths.
    /// </summary>
    private async Task RunNativeDropSequenceDiagnosticsAsync(string spec)
    {
        string[] parts = spec.Split('|', StringSplitOptions.TrimEntries);
        // The default output path keeps the `finally` block able to write a failure report when
        // the spec has fewer than three parts. With four or more parts, `parts[2]` is used, but
        // the check below still fails.
        string outputPath = parts.Length >= 3
            ? parts[2]
            : @"C:\temp\model-drop-test.json";
        // GetDirectoryName returns null for a root path, and the temp folder is used then.
        string outputDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath))
            ?? Path.GetTempPath();
        string unsupportedPath = Path.Combine(outputDirectory, "model-drop-unsupported.txt");
        JsonObject evidence = new();
        try
        {
            // Each validation failure throws into the `catch` below, which records "ok": false
            // with the exception text.
            if (parts.Length != 3)
            {
                throw new ArgumentException("Gebruik: eerste.ifc|tweede.ifc|result.json");
            }
            string first = Path.GetFullPath(parts[0]);
            string second = Path.GetFullPath(parts[1]);
            if (!File.Exists(first) || !File.Exists(second))
            {
                throw new FileNotFoundException("Beide modelbestanden moeten bestaan.");
            }
            if (!IsSupportedNativeModelPath(first) || !IsSupportedNativeModelPath(second))
            {
                throw new NotSupportedException("De twee testbronnen moeten IFC-, IFCZIP- of GALNETRA-modellen zijn.");
            }
            // Both paths are already normalised by GetFullPath, so "C:\M\A.ifc" and "c:\m\a.ifc"
            // count as the same file.
            if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Gebruik twee verschillende modelbestanden.");
            }

            Directory.CreateDirectory(outputDirectory);
            await File.WriteAllTextAsync(unsupportedPath,
                "Dit bestand hoort zichtbaar te worden overgeslagen.");
            // Four paths, with `first` repeated. The expected classification at the end is 3
            // distinct paths, 2 supported and 1 unsupported.
            DataObject data = new(DataFormats.FileDrop,
                new[] { first, second, first, unsupportedPath });
            NativeModelDropBatch dropBatch = ClassifyNativeModelDrop(data);
            // A batch holding only the unsupported file must report `CanOpen` false.
            NativeModelDropBatch invalidBatch = ClassifyNativeModelDrop(new[] { unsupportedPath });
            StartNativeShell();
            ShowNativeModelDropOverlay(dropBatch);
            // The overlay state and texts are captured right after showing it, before anything
            // else can change them.
            bool overlayVisible = modelDropOverlay.Visibility == Visibility.Visible;
            string overlayTitle = modelDropTitle.Text;
            string overlayDetail = modelDropDetail.Text;
            // The short delay and UpdateLayout let WPF lay out and draw the overlay before
            // RenderTargetBitmap captures the window.
            await Task.Delay(100);
            UpdateLayout();
            string screenshotPath = Path.ChangeExtension(outputPath, ".png");
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // Sizes are in device pixels. For example, a 800-wide window at scale 1.5 gives a
            // 1200-pixel bitmap at 144 DPI. Math.Max keeps the size at least 1 when the window has
            // no measured size.
            RenderTargetBitmap bitmap = new(
                Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY)),
                96 * dpi.DpiScaleX,
                96 * dpi.DpiScaleY,
                PixelFormats.Pbgra32);
            bitmap.Render(this);
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(screenshotPath))
            {
                encoder.Save(stream);
            }
            HideNativeModelDropOverlay();
            bool busyDropRejected;
            string busyOverlayTitle;
            using (CancellationTokenSource busyCts = new())
            {
                // A conversion is marked as running while the busy overlay is shown and drop
                // acceptance is queried. The field is cleared before `using` disposes the source,
                // so no later code finds a disposed token there.
                _conversionCts = busyCts;
                ShowNativeModelDropOverlay(dropBatch, busy: true);
                busyDropRejected = !CanAcceptNativeModelDrop(dropBatch);
                busyOverlayTitle = modelDropTitle.Text;
                _conversionCts = null;
                HideNativeModelDropOverlay();
            }
            // Only the first model is loaded, and the wait covers every model of the loaded
            // sources. The camera baseline is then taken from a settled scene.
            await LoadNativeSourcesAsync(new[] { first }, true);
            await WaitForRuntimeSessionAsync(_nativeSources.Sum(source => source.Models.Count),
                true);
            NativeViewer.CameraInputState cameraBeforeLoad = native.GetCameraInputState();
            // Only log entries written after this sequence number are read, which isolates the add
            // step.
            long loadSequence = LoadTimingLog.CurrentSequence;
            // This drop holds the new model, the already loaded one and the unsupported file.
            await AddDroppedModelsAsync([second, first, unsupportedPath]);
            LoadTimingLog.Entry[] ingestEntries = LoadTimingLog.Since(loadSequence)
                .Where(entry => entry.Step == "model-visible")
                .ToArray();
            // One or two "model-visible" entries are accepted, and each must carry mode "exact" or
            // "exact-na-voorvertoning".
            bool ingestLoggedWithoutCameraFit =
                ingestEntries.Length is >= 1 and <= 2 &&
                ingestEntries.All(entry =>
                {
                    string? mode = entry.Detail("mode")?.GetString();
                    return mode == "exact" || mode == "exact-na-voorvertoning";
                });
            if (ingestLoggedWithoutCameraFit)
            {
                string? lastMode = ingestEntries[ingestEntries.Length - 1].Detail("mode")?.GetString();
                ingestLoggedWithoutCameraFit = lastMode == "exact" || lastMode == "exact-na-voorvertoning";
            }
            evidence["addLoggedWithoutCameraFit"] = ingestLoggedWithoutCameraFit;
            // The count is recomputed here because `_nativeSources` now also holds the second
            // model.
            int expectedRuntime = _nativeSources.Sum(source => source.Models.Count);
            RuntimeSessionDiagnostics diagnostics = await WaitForRuntimeSessionAsync(
                expectedRuntime,
                true);
            NativeViewer.CameraInputState cameraAfterLoad = native.GetCameraInputState();
            // The status is the first TextBlock in the StackPanel of the first Border in the
            // session list. If that structure differs, the result is an empty string, and every
            // status text check then fails.
            string finalStatus = ((modelSessionList.Children
                .OfType<Border>()
                .FirstOrDefault()
                ?.Child as StackPanel)
                ?.Children
                .OfType<TextBlock>()
                .FirstOrDefault()
                ?.Text) ?? "";
            // Equal camera states before and after show that adding models did not refit the view.
            bool cameraPreserved = cameraBeforeLoad.Equals(cameraAfterLoad);
            // The source set is expected to be exactly two, with distinct original paths compared
            // case-insensitively, so the repeated `first` must not add a source.
            bool uniqueSourceSetAvailable =
                _nativeSources.Count == 2 &&
                _nativeSources.Select(source => source.OriginalPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() == 2;
            evidence["classifiedPaths"] = dropBatch.Paths.Count;
            evidence["supportedPaths"] = dropBatch.SupportedCount;
            evidence["unsupportedPaths"] = dropBatch.UnsupportedCount;
            // Three paths from four dropped ones means the repeated `first` was collapsed during
            // classification.
            evidence["duplicateDropPathCollapsed"] = dropBatch.Paths.Count == 3;
            evidence["invalidOnlyRejected"] = !invalidBatch.CanOpen;
            evidence["overlayVisible"] = overlayVisible;
            evidence["overlayTitle"] = overlayTitle;
            evidence["overlayDetail"] = overlayDetail;
            evidence["overlayScreenshot"] = screenshotPath;
            evidence["busyDropRejected"] = busyDropRejected;
            evidence["busyOverlayTitle"] = busyOverlayTitle;
            evidence["sourceCount"] = _nativeSources.Count;
            evidence["runtimeModelCount"] = diagnostics.ActiveGpuModelCount;
            evidence["cameraPreserved"] = cameraPreserved;
            evidence["status"] = finalStatus;
            evidence["duplicateReported"] =
                finalStatus.Contains("al geladen", StringComparison.OrdinalIgnoreCase);
            evidence["unsupportedReported"] =
                finalStatus.Contains("Ondersteund:", StringComparison.OrdinalIgnoreCase);
            evidence["partialSuccessReported"] =
                finalStatus.StartsWith("Overgeslagen:", StringComparison.OrdinalIgnoreCase);
            evidence["sources"] = new JsonArray(_nativeSources
                .Select(source => JsonValue.Create(source.DisplayName))
                .ToArray());
            // The test passes only when every classification, overlay, busy, load, camera, log and
            // status check holds.
            evidence["ok"] =
                dropBatch.SupportedCount == 2 &&
                dropBatch.UnsupportedCount == 1 &&
                dropBatch.Paths.Count == 3 &&
                !invalidBatch.CanOpen &&
                overlayVisible &&
                overlayTitle.Contains("openen", StringComparison.OrdinalIgnoreCase) &&
                overlayDetail.Contains("2 modellen", StringComparison.OrdinalIgnoreCase) &&
                busyDropRejected &&
                busyOverlayTitle.Contains("worden geladen", StringComparison.OrdinalIgnoreCase) &&
                uniqueSourceSetAvailable &&
                diagnostics.ActiveGpuModelCount == expectedRuntime &&
                cameraPreserved &&
                ingestLoggedWithoutCameraFit &&
                finalStatus.Contains("al geladen", StringComparison.OrdinalIgnoreCase) &&
                finalStatus.Contains("Ondersteund:", StringComparison.OrdinalIgnoreCase) &&
                finalStatus.StartsWith("Overgeslagen:", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Any exception, including the validation ones, marks the run as failed and stores the
            // full exception text.
            evidence["ok"] = false;
            evidence["error"] = ex.ToString();
        }
        finally
        {
            try
            {
                if (File.Exists(unsupportedPath))
                {
                    File.Delete(unsupportedPath);
                }
            }
            catch
            {
                // Evidence is already recorded; a stale temp marker must not stop reporting.
            }
            // The directory is created again because validation may have thrown before the earlier
            // CreateDirectory. Shutdown follows whether the test passed or failed.
            Directory.CreateDirectory(outputDirectory);
            await File.WriteAllTextAsync(outputPath,
                evidence.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            Application.Current.Shutdown();
        }
    }
}
