/*
 * Runs an end-to-end self-test that loads two IFC sources as one batch, writes a JSON verdict to a
 * report file and then shuts the application down. RunBatchConverterTestAsync optionally evicts
 * both sources from the cache and starts the load. While the load runs, it polls the UI, the
 * native viewer and the converter process count. Afterwards it reads only the LoadTimingLog
 * entries recorded since the batch began and checks probes, gating, preview-then-exact
 * replacement, display order, camera stability and row texts. The spec and environment choose a
 * follow-up: a cancel check, a forced-failure-and-retry check, or a warm reload that must come
 * entirely from cache.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using WinPoint = System.Windows.Point;
using Xbim.Common;
using Xbim.Common.Configuration;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.ModelGeometry.Scene;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// The spec has the form first|second|report[|cancelAfterMs]. A positive cancelAfterMs selects
    /// the cancel mode. Otherwise a set fail-exact variable selects the failure-and-retry mode, and
    /// with neither the cold load is followed by a warm load. The final "ok" field is computed
    /// differently for each of these three modes.
    /// </summary>
    private async Task RunBatchConverterTestAsync(string spec)
    {
        // Entries are trimmed, so spaces around the separators are ignored. A spec with fewer than
        // three parts still reaches the try block, where it is rejected and the error is written
        // to the report.
        var parts = spec.Split('|', StringSplitOptions.TrimEntries);
        // With fewer than three parts, the report goes to this default path, so the finally block
        // always has a target for the error report.
        var reportPath = parts.Length >= 3 ? parts[2] : @"C:\temp\batch-converter-test.json";
        // Unparsable or missing values give 0, which means no cancel. Negative values are clamped,
        // so "-5" becomes 0 and "1200" stays 1200.
        var cancelAfterMs = parts.Length >= 4 && int.TryParse(parts[3], out var cancelAfterParsed)
            ? Math.Max(0, cancelAfterParsed)
            : 0;
        var result = new System.Text.Json.Nodes.JsonObject();
        // Only the exact ordinal value "1" enables the forced cold mode. Values such as "true" or
        // " 1" leave it off.
        var forceCold = string.Equals(
            Environment.GetEnvironmentVariable("BRIVATO_CONVERTER_FORCE_COLD"),
            "1",
            StringComparison.Ordinal);

        // A blank value is treated as unset. The name is stored in _failExactConversionForTest,
        // which is cleared before the retry and again in finally.
        var failExactName = Environment.GetEnvironmentVariable("BRIVATO_BATCHTEST_FAIL_EXACT")?.Trim();
        if (string.IsNullOrWhiteSpace(failExactName)) failExactName = null;
        _failExactConversionForTest = failExactName;
        // Filled by applyHandler on each LoadCompleted event. Every access holds a lock on the
        // list, and it is read later only through a snapshot.
        var applies = new List<(long Sequence, int ModelCount, NativeViewer.CameraInputState Camera)>();
        // Records the log sequence, the active GPU model count and the camera at each completion.
        // These values later show whether any non-empty apply moved the camera.
        Action applyHandler = () =>
        {
            lock (applies)
                applies.Add((
                    LoadTimingLog.CurrentSequence,
                    native.GetRuntimeSessionDiagnostics().ActiveGpuModelCount,
                    native.GetCameraInputState()));
        };
        try
        {
            // Validation runs inside try, so a bad spec or missing file still produces a report
            // with "ok" false and the error text.
            if (parts.Length < 3) throw new ArgumentException("Gebruik: eerste.ifc|tweede.ifc|result.json[|annuleerNaMs]");
            var first = Path.GetFullPath(parts[0]);
            var second = Path.GetFullPath(parts[1]);
            if (!File.Exists(first) || !File.Exists(second))
                throw new FileNotFoundException("Beide IFC-testbronnen moeten bestaan.");
            // The paths are already full, so the case-insensitive comparison rejects the same file
            // given twice in different spellings.
            if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Gebruik twee verschillende IFC-testbronnen.");

            // The capacity precheck only goes into the report; none of its values enter any
            // pass/fail decision.
            var capacity = ConverterProcessService.RecommendBatchCapacity([first, second]);
            result["precheckWorkerLimit"] = capacity.WorkerLimit;
            result["precheckCapacityReason"] = capacity.Reason;
            result["totalPhysicalBytes"] = capacity.TotalPhysicalBytes;
            result["availablePhysicalBytes"] = capacity.AvailablePhysicalBytes;
            result["estimatedPeakBytes"] = capacity.EstimatedPeakBytes;
            result["cancelAfterMs"] = cancelAfterMs;
            var evictedCacheEntries = 0;
            // Outside the forced cold mode, this deletes any cached artifact for both sources and
            // drops their index keys, so the batch starts cold.
            if (!forceCold)
            {
                foreach (var source in new[] { first, second })
                {
                    // The directory comes from OwnEngineForLoad for each source and is passed both
                    // to the probe and to the index removal, so both act on the same cache
                    // location.
                    var dir = OwnEngineForLoad(out var engineName);
                    var probe = await ConverterProcessService.ProbeCacheAsync(source, dir);
                    if (probe.CachePath != null && File.Exists(probe.CachePath))
                    {
                        File.Delete(probe.CachePath);
                        evictedCacheEntries++;
                    }
                    // The index entry is removed even when no cache file existed, so the next
                    // probe cannot take its key from the index.
                    IfcCacheKeyIndex.Remove(source, dir);
                }
            }
            result["forceCold"] = forceCold;
            result["evictedCacheEntries"] = evictedCacheEntries;
            result["workersBefore"] = LiveConverterProcessCount();

            StartNativeShell();
            // Both baselines are taken before the load starts. LoadTimingLog.Since and the key
            // computation delta then cover only this batch.
            var batchSequence = LoadTimingLog.CurrentSequence;
            var keyComputationsBefore = NativeIfcService.CacheKeyComputationCount;
            var loadStopwatch = Stopwatch.StartNew();
            // The handler is attached before the load starts, so even the first apply is recorded.
            native.LoadCompleted += applyHandler;
            var loadTask = LoadNativeSourcesAsync([first, second], true);
            var peakWorkerProcesses = 0;
            var coldObservation = new LoadStatusObservation();
            // The screenshot sits next to the report; a report at C:\temp\r.json gives
            // C:\temp\r-details.png, and the status bar capture becomes C:\temp\r-statusbalk.png.
            var detailsScreenshotPath = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(reportPath)) ?? ".",
                Path.GetFileNameWithoutExtension(reportPath) + "-details.png");
            var detailsScreenshotOk = false;
            var cancelIssued = false;
            var cancelViaDetailsButton = false;
            var sawPartialSession = false;
            var sawSessionShrink = false;
            var firstModelVisibleMs = -1L;
            var lastModelCount = 0;
            NativeViewer.CameraInputState? cameraAtFirstVisible = null;
            // Polls roughly every 40 ms until the load task finishes. Each pass tracks the peak
            // worker count, the row texts, the session size and timing, and a possible cancel.
            while (!loadTask.IsCompleted)
            {
                peakWorkerProcesses = Math.Max(peakWorkerProcesses, LiveConverterProcessCount());
                ObserveLoadStatus(coldObservation);
                // Screenshots are taken at most once: the first time any row has shown load-phase
                // text.
                if (!detailsScreenshotOk &&
                    coldObservation.RowTexts.Values.Any(seen => seen.Any(IsLoadPhaseText)))
                {
                    detailsScreenshotOk = true;
                    if (loadStatusLine.Parent is FrameworkElement loadStatusHost &&
                        loadStatusHost.Parent is FrameworkElement pausedStatusBar)
                        CaptureElement(pausedStatusBar, detailsScreenshotPath.Replace("-details.png", "-statusbalk.png", StringComparison.Ordinal));
                    // Opens the details popup through its click handler and waits 150 ms before
                    // capturing it. The popup is closed again so it does not stay open for later
                    // checks.
                    LoadDetails_Click(btnLoadDetails, new RoutedEventArgs());
                    await Task.Delay(150);
                    if (loadDetailsPopup.IsOpen && loadDetailsPopup.Child is FrameworkElement detailsRoot)
                        CaptureElement(detailsRoot, detailsScreenshotPath);
                    loadDetailsPopup.IsOpen = false;
                }
                var modelCount = _nativeSources.Count;
                // A drop in source count between polls, such as 1 to 0, marks the session as
                // having shrunk. A shrink disqualifies progressiveDisplay.
                if (modelCount < lastModelCount) sawSessionShrink = true;
                lastModelCount = modelCount;
                if (modelCount >= 1 && firstModelVisibleMs < 0) firstModelVisibleMs = loadStopwatch.ElapsedMilliseconds;
                // A session with exactly one source counts as partial. The camera is recorded
                // once, at the first poll where the GPU model and payload counts both equal that
                // source's model count.
                if (modelCount == 1)
                {
                    sawPartialSession = true;
                    var diagnostics = native.GetRuntimeSessionDiagnostics();
                    if (!cameraAtFirstVisible.HasValue &&
                        diagnostics.ActiveGpuModelCount == _nativeSources[0].Models.Count &&
                        diagnostics.ActivePayloadCount == _nativeSources[0].Models.Count)
                        cameraAtFirstVisible = native.GetCameraInputState();
                }
                // The cancel is issued once, after the threshold passes. cancelViaDetailsButton is
                // true only if the title reads "Annuleren…" and the button is already disabled
                // right after the click.
                if (!cancelIssued && cancelAfterMs > 0 && loadStopwatch.ElapsedMilliseconds >= cancelAfterMs)
                {
                    cancelIssued = true;
                    CancelLoad_Click(btnCancelLoad, new RoutedEventArgs());
                    cancelViaDetailsButton = loadStatusTitle.Text == "Annuleren…" && !btnCancelLoad.IsEnabled;
                }
                await Task.Delay(40);
            }
            // Awaiting the completed task rethrows any load exception into the outer catch.
            await loadTask;
            loadStopwatch.Stop();
            // The 350 ms pause gives converter processes time to exit before workersLeft is
            // counted.
            await Task.Delay(350);
            var workersLeft = LiveConverterProcessCount();
            var entries = LoadTimingLog.Since(batchSequence);
            var cancelled = entries.Any(entry => entry.Step == "batch-cancelled");
            // Takes the text of the first TextBlock inside the first Border's StackPanel. Any
            // missing link in that chain yields an empty string.
            var sessionStatusText =
                ((modelSessionList?.Children.OfType<Border>().FirstOrDefault()?.Child as StackPanel)?
                    .Children.OfType<TextBlock>().FirstOrDefault()?.Text) ?? "";
            result["sessionStatus"] = sessionStatusText;
            var keyComputations = NativeIfcService.CacheKeyComputationCount - keyComputationsBefore;
            // Order is preserved only if exactly two sources exist and they match the spec's first
            // and second paths in that order.
            var sourceOrderPreserved = _nativeSources.Count == 2 &&
                                       string.Equals(_nativeSources[0].OriginalPath, first, StringComparison.OrdinalIgnoreCase) &&
                                       string.Equals(_nativeSources[1].OriginalPath, second, StringComparison.OrdinalIgnoreCase);
            // Captured before the recent list is cleared below, so it reflects what the load
            // itself saved.
            var recentPersistedAfterLoad = _settings.Recent.Count == 2 &&
                _settings.Recent.Any(item => string.Equals(item.Path, first, StringComparison.OrdinalIgnoreCase)) &&
                _settings.Recent.Any(item => string.Equals(item.Path, second, StringComparison.OrdinalIgnoreCase));
            // In non-cancel runs the recent list is cleared, saved and refreshed. The next check
            // then expects both paths to be back in it.
            if (cancelAfterMs == 0)
            {
                _settings.Recent.Clear();
                if (!TrySaveSettings(out var cancelReportError)) throw new IOException(cancelReportError);
                RefreshRecentUi();
            }
            // Cancel runs skip this check and count as passed. Otherwise it needs exactly two
            // recent entries whose paths match both sources and still exist on disk.
            var recentSelfHealedFromSession = cancelAfterMs > 0 ||
                (_settings.Recent.Count == 2 &&
                 _settings.Recent.Any(item => string.Equals(item.Path, first, StringComparison.OrdinalIgnoreCase) &&
                     File.Exists(item.Path)) &&
                 _settings.Recent.Any(item => string.Equals(item.Path, second, StringComparison.OrdinalIgnoreCase) &&
                     File.Exists(item.Path)));
            var firstName = Path.GetFileName(first);
            var secondName = Path.GetFileName(second);
            var detail = entries.Where(entry => entry.Step == "cache-probe").ToArray();
            // Each file must have exactly one cache-probe entry. Zero probes or a repeated probe
            // both fail.
            var fullProbeEachOnce = detail.Count(entry => entry.File == firstName) == 1 &&
                                    detail.Count(entry => entry.File == secondName) == 1;
            // Probes whose key did not come from the index need a full key computation. This count
            // must equal the measured delta of CacheKeyComputationCount.
            var attemptedFullProbes = detail.Count(entry => entry.Detail("keyFromIndex")?.GetBoolean() == false);
            var failedProbes = detail.Count(entry => entry.Detail("cacheValid")?.GetBoolean() == false);
            var gate = entries.LastOrDefault(entry => entry.Step == "converter-gate");
            var gateWorkers = gate?.Detail("workers")?.GetInt32() ?? 0;
            // With no cold probes there must be no converter-gate entry. With any cold probe, the
            // last gate entry must exist and report at least one worker.
            var gateLogged = failedProbes == 0 ? gate == null : gate != null && gateWorkers >= 1;
            var visibleEntries = entries.Where(entry => entry.Step == "model-visible").ToArray();
            var visibleTexts = visibleEntries.Select(
                entry => entry.File + "[" + entry.Detail("mode")?.GetString() + "]").ToArray();
            var parseTexts = entries
                .Where(entry => entry.Step == "parse")
                .Select(entry => entry.File ?? "")
                .ToArray();
            // Distinct keeps the first occurrence, so this lists files in the order their first
            // cache artifact step appeared.
            var firstCacheOrder = entries
                .Where(entry => IsCacheArtifactStep(entry.Step) && entry.File != null)
                .Select(entry => entry.File!)
                .Distinct()
                .ToArray();
            var firstVisibleOrder = visibleEntries
                .Where(entry => entry.File != null)
                .Select(entry => entry.File!)
                .Distinct()
                .ToArray();
            // The visible order must contain both files and match the artifact order exactly. The
            // models must appear in the order their conversions finished, not in spec order.
            var displayInCompletionOrder = firstVisibleOrder.Length == 2 &&
                                          firstVisibleOrder.SequenceEqual(firstCacheOrder);
            var firstFileLength = new FileInfo(first).Length;
            var secondFileLength = new FileInfo(second).Length;
            // Sizes differ when the larger file is at least twice the smaller. For example, 10 and
            // 25 MB gives true, and 10 and 19 MB gives false; the result is reported only.
            var sizesDiffer = Math.Max(firstFileLength, secondFileLength) >=
                              2L * Math.Min(firstFileLength, secondFileLength);
            // On equal sizes the first file counts as the smaller one.
            var smaller = firstFileLength <= secondFileLength ? firstName : secondName;
            result["sizesDiffer"] = sizesDiffer;
            result["smallerSourceShownFirst"] = firstVisibleOrder.Length > 0 &&
                                                string.Equals(firstVisibleOrder[0], smaller, StringComparison.Ordinal);
            result["firstArtifactOrder"] = string.Join(" > ", firstCacheOrder);
            // Progressive display needs a partial session, no shrink, and a first visible model
            // strictly before the load's total elapsed time.
            var progressiveDisplay = sawPartialSession && !sawSessionShrink &&
                                     firstModelVisibleMs >= 0 && firstModelVisibleMs < loadStopwatch.ElapsedMilliseconds;
            // Cancel runs read the diagnostics immediately. Other runs wait until the runtime
            // holds as many models as the sources list in total.
            var finalRuntimeDiagnostics = cancelAfterMs > 0
                ? native.GetRuntimeSessionDiagnostics()
                : await WaitForRuntimeSessionAsync(_nativeSources.Sum(source => source.Models.Count));
            await Task.Delay(250);
            native.LoadCompleted -= applyHandler;
            var cameraAfter = native.GetCameraInputState();
            // The result is null when no camera was captured during the partial session. The cold
            // verdict uses != false, so null passes.
            bool? cameraKeptOnAdd = cameraAtFirstVisible?.Equals(cameraAfter);
            var lengthByName = new Dictionary<string, long>(StringComparer.Ordinal)
            {
                [firstName] = firstFileLength,
                [secondName] = secondFileLength,
            };
            // Cold files are those whose probe reported an invalid cache; only they can get a
            // preview or a direct exact conversion.
            var coldFiles = detail
                .Where(entry => entry.Detail("cacheValid")?.GetBoolean() == false)
                .Select(entry => entry.File!)
                .Distinct()
                .ToArray();
            // Maps file names to the raw text of "openings" from the lookups array in each
            // preview-check entry. Later entries overwrite earlier ones, and a null name maps to
            // "".
            var openingVerdict = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var check in entries.Where(entry => entry.Step == "preview-check"))
            {
                if (check.Detail("lookups") is not { ValueKind: JsonValueKind.Array } checkedFiles) continue;
                foreach (var item in checkedFiles.EnumerateArray())
                {
                    if (item.TryGetProperty("file", out var checkedName) && item.TryGetProperty("openings", out var openings))
                        openingVerdict[checkedName.GetString() ?? ""] = openings.ToString();
                }
            }
            // A preview is expected for a cold file with a known nonzero length whose openings
            // verdict exists and is not "0". For example, "3" expects a preview, while "0" or a
            // missing verdict leaves the file in the direct exact group.
            var expectedPreviewFiles = coldFiles
                .Where(file => lengthByName.TryGetValue(file, out var length) && length > 0 &&
                               openingVerdict.TryGetValue(file, out var openings) && openings != "0")
                .ToArray();
            var expectedDirectExactFiles = coldFiles.Except(expectedPreviewFiles).ToArray();
            var schedule = entries.Where(entry => entry.Step == "schedule").ToArray();
            // long.MinValue is used when no preview was scheduled, so the "exact after preview"
            // check below passes for every exact entry.
            var lastPreviewSequence = schedule
                .Where(entry => ScheduleRole(entry) == "voorvertoning")
                .Select(entry => entry.Sequence)
                .DefaultIfEmpty(long.MinValue)
                .Max();
            var previewsScheduledFirst = schedule
                .Where(entry => ScheduleRole(entry) == "exact")
                .All(entry => entry.Sequence > lastPreviewSequence);
            var previewExpectationMet = true;
            var previewsArray = new System.Text.Json.Nodes.JsonArray();
            // For each expected preview file: the preview must show before the exact model, and
            // the exact conversion must be scheduled after the preview converted. The exact model
            // must also reuse the same slots and session index without a camera fit, and the
            // session-temporary preview artifact must be gone.
            foreach (var file in expectedPreviewFiles)
            {
                var previewVisible = visibleEntries.FirstOrDefault(entry => entry.File == file && PreviewTimingMode(entry) == "voorvertoning");
                var exactVisible = visibleEntries.FirstOrDefault(entry => entry.File == file && PreviewTimingMode(entry) == "exact-na-voorvertoning");
                var previewConverted = entries.FirstOrDefault(entry => entry.Step == "preview" && entry.File == file);
                var exactScheduled = schedule.FirstOrDefault(entry => entry.File == file && ScheduleRole(entry) == "exact");
                var visibleBeforeExact = previewVisible != null && exactVisible != null && previewVisible.Sequence < exactVisible.Sequence;
                var exactStartedAfterPreview = previewConverted != null && exactScheduled != null && previewConverted.Sequence < exactScheduled.Sequence;
                // The different fallbacks, "?" versus "!" and -1 versus -2, keep a missing entry
                // from ever matching, so replacedInPlace cannot pass by accident.
                var previewSlots = previewVisible?.Detail("slots")?.GetRawText() ?? "?";
                var exactSlots = exactVisible?.Detail("slots")?.GetRawText() ?? "!";
                var previewIndex = previewVisible?.Detail("sessionIndex")?.GetInt32() ?? -1;
                var exactIndex = exactVisible?.Detail("sessionIndex")?.GetInt32() ?? -2;
                var replacedInPlace = previewSlots == exactSlots && previewIndex == exactIndex && previewIndex >= 0;
                var replaceWithoutCameraFit = exactVisible?.Detail("cameraFit")?.GetBoolean() == false;
                var previewArtifactFile = previewVisible?.Detail("artifactFile")?.GetString();
                var previewWasSessionTemp = previewVisible?.Detail("artifact")?.GetString() == "sessie-tijdelijk" &&
                                            !string.IsNullOrWhiteSpace(previewArtifactFile);
                // The preview artifact counts as gone only if it is in neither the temp converter
                // folder nor the cache directory.
                var previewArtifactGone = previewWasSessionTemp &&
                    !File.Exists(Path.Combine(Path.GetTempPath(), "BrivatoViewer", "converter", previewArtifactFile!)) &&
                    !File.Exists(Path.Combine(NativeIfcService.CacheDirectory, previewArtifactFile!));
                var exactFromCache = exactVisible?.Detail("artifact")?.GetString() == "cache";
                var previewOk = visibleBeforeExact && exactStartedAfterPreview && replacedInPlace &&
                                replaceWithoutCameraFit && previewWasSessionTemp && previewArtifactGone && exactFromCache;
                // Every expected preview file must pass. With no expected previews, the flag stays
                // true.
                previewExpectationMet &= previewOk;
                previewsArray.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["file"] = file,
                    ["previewVisibleMs"] = previewVisible?.Milliseconds,
                    ["exactVisibleMs"] = exactVisible?.Milliseconds,
                    ["previewToExactMs"] = previewVisible != null && exactVisible != null
                        ? Math.Round(exactVisible.Milliseconds - previewVisible.Milliseconds, 1)
                        : (double?)null,
                    ["previewWorkerMs"] = previewConverted?.Detail("workerMs")?.GetDouble(),
                    ["visibleBeforeExact"] = visibleBeforeExact,
                    ["exactStartedAfterPreview"] = exactStartedAfterPreview,
                    ["replacedInPlace"] = replacedInPlace,
                    ["slots"] = previewSlots + " -> " + exactSlots,
                    ["replaceWithoutCameraFit"] = replaceWithoutCameraFit,
                    ["previewWasSessionTemp"] = previewWasSessionTemp,
                    ["previewArtifactGone"] = previewArtifactGone,
                    ["exactFromCache"] = exactFromCache,
                    ["ok"] = previewOk,
                });
            }
            // Direct exact files must never show a visible entry in preview mode.
            var directFilesExact = expectedDirectExactFiles.All(file =>
                !visibleEntries.Any(entry => entry.File == file && PreviewTimingMode(entry) == "voorvertoning"));
            (long Sequence, int ModelCount, NativeViewer.CameraInputState Camera)[] appliesSnapshot;
            // The copy is taken under the same lock the handler uses, so later reads need no lock.
            lock (applies)
                appliesSnapshot = applies.ToArray();
            var nonEmptyApplies = appliesSnapshot.Where(apply => apply.ModelCount > 0).ToArray();
            // With no non-empty applies, this passes only in cancel runs. Otherwise every
            // non-empty apply and the final camera must equal the first recorded camera.
            var cameraUnchanged = nonEmptyApplies.Length == 0
                ? cancelAfterMs > 0
                : nonEmptyApplies.All(apply => apply.Camera.Equals(nonEmptyApplies[0].Camera)) &&
                  cameraAfter.Equals(nonEmptyApplies[0].Camera);
            // Every remaining source must be non-preview, must not be deleted at session end, and
            // must lie in the model cache. An empty session passes trivially.
            var finalSessionExactFromCache = _nativeSources.All(source =>
                !source.IsPreview && !source.Artifact.DeleteWhenSessionEnds &&
                IsInModelCache(source.Artifact.GalnetraPath));
            result["expectedPreviewFiles"] = string.Join(", ", expectedPreviewFiles);
            result["expectedDirectExactFiles"] = string.Join(", ", expectedDirectExactFiles);
            result["previewsScheduledFirst"] = previewsScheduledFirst;
            result["schedule"] = string.Join(" > ", schedule.Select(entry => $"{entry.File}:{ScheduleRole(entry)}@c{entry.Detail("converter")?.GetInt32()}({entry.Detail("mode")?.GetString()})"));
            result["previews"] = previewsArray;
            result["previewFlowOk"] = previewExpectationMet;
            result["directFilesExact"] = directFilesExact;
            result["firstModelVisibleMs"] = visibleEntries.Length > 0 ? visibleEntries[0].Milliseconds : -1d;
            result["gpuApplies"] = appliesSnapshot.Length;
            result["cameraUnchangedAfterFirstVisible"] = cameraUnchanged;
            result["finalSessionExactFromCache"] = finalSessionExactFromCache;
            result["finalModelNames"] = string.Join(" | ", _nativeSources.SelectMany(source => source.Models).Select(model => model.DisplayName));
            result["elapsedMs"] = loadStopwatch.ElapsedMilliseconds;
            result["firstVisibleMs"] = firstModelVisibleMs;
            result["observedPartialSession"] = sawPartialSession;
            result["sessionShrankDuringLoad"] = sawSessionShrink;
            result["progressiveDisplay"] = progressiveDisplay;
            result["visibleOrder"] = string.Join(" > ", visibleTexts);
            result["parseOrder"] = string.Join(" > ", parseTexts);
            result["displayInCompletionOrder"] = displayInCompletionOrder;
            result["cameraKeptOnAdd"] = cameraKeptOnAdd;
            result["coldSources"] = failedProbes;
            result["hashComputations"] = keyComputations;
            result["hashComputationsExpected"] = attemptedFullProbes;
            result["singleProbePerFile"] = fullProbeEachOnce;
            result["gateLogged"] = gateLogged;
            result["gateWorkers"] = gateWorkers;
            result["gateReason"] = gate?.Detail("reason")?.GetString();
            result["gateOrder"] = gate?.Detail("order")?.GetString();
            result["peakWorkerProcesses"] = peakWorkerProcesses;
            result["workersLeft"] = workersLeft;
            var rowsAfter = LoadDetailsRowTexts();
            var expectedNames = new[] { Path.GetFileName(first), Path.GetFileName(second) };
            // Requires exactly two rows, one per file name, with none still ending in "…".
            var normalRowStatus = expectedNames.All(expected => rowsAfter.Any(row => row.Name == expected && !row.Status.EndsWith("…", StringComparison.Ordinal))) &&
                                  rowsAfter.Count == 2;
            // Uses the texts collected while polling, not the final rows: each file must have
            // shown a load-phase text at some point.
            var loadPhasePerModel = expectedNames.All(expected =>
                coldObservation.RowTexts.TryGetValue(expected, out var seen) && seen.Any(IsLoadPhaseText));
            var normalRowsSuccessful = rowsAfter.All(row => row.Status.StartsWith("klaar · ", StringComparison.Ordinal) || row.Status.StartsWith("uit cache · ", StringComparison.Ordinal));
            // After load the status line and details button must be hidden and modelStatus shown.
            var loadStatusCompactAfterLoad = loadStatusLine.Visibility != Visibility.Visible &&
                modelStatus.Visibility == Visibility.Visible &&
                btnLoadDetails.Visibility != Visibility.Visible;
            var totalProgressVisible = coldObservation.StatusLineSeen && coldObservation.SidebarCalm;
            // Also requires the details screenshot to exist on disk, so a failed capture fails the
            // status contract.
            var statusContract = totalProgressVisible && normalRowStatus && loadPhasePerModel && normalRowsSuccessful &&
                                 loadStatusCompactAfterLoad && detailsScreenshotOk && File.Exists(detailsScreenshotPath);
            result["loadStatus"] = LoadObservationJson(coldObservation);
            result["loadRowsAfterLoad"] = string.Join(" | ", rowsAfter.Select(row => row.Name + ": " + row.Status));
            result["loadRowPerModel"] = normalRowStatus;
            result["loadPhasePerModel"] = loadPhasePerModel;
            result["loadRowsFinal"] = normalRowsSuccessful;
            result["loadStatusGoneAfterLoad"] = loadStatusCompactAfterLoad;
            result["loadDetailsScreenshot"] = detailsScreenshotOk ? detailsScreenshotPath : "";
            result["loadStatusContract"] = statusContract;
            result["totalProgressVisible"] = totalProgressVisible;
            result["cancelled"] = cancelled;
            result["sourceOrderPreserved"] = sourceOrderPreserved;
            result["sourceCount"] = _nativeSources.Count;
            result["runtimeModelCount"] = finalRuntimeDiagnostics.ActiveGpuModelCount;
            result["recentPersistedAfterLoad"] = recentPersistedAfterLoad;
            result["recentSelfHealedFromSession"] = recentSelfHealedFromSession;
            // With no cold probes the last clause passes on its own. Otherwise display must have
            // been progressive and the worker peak must equal min(gate workers, cold count); for
            // example, a gate of 4 with 2 cold files expects a peak of 2.
            var coldLoadOk = sourceOrderPreserved && recentPersistedAfterLoad &&
                             recentSelfHealedFromSession && statusContract &&
                             workersLeft == 0 &&
                             fullProbeEachOnce &&
                             keyComputations == attemptedFullProbes && gateLogged && displayInCompletionOrder &&
                             cameraKeptOnAdd != false &&
                             cameraUnchanged && previewsScheduledFirst && previewExpectationMet &&
                             directFilesExact && finalSessionExactFromCache &&
                             (failedProbes == 0 ||
                              progressiveDisplay && peakWorkerProcesses == Math.Min(gateWorkers, failedProbes));
            // Every preview left after a cancel must have a row starting with PreviewOnlyLabel.
            // With no previews left, this is trivially true.
            var cancelKeptPreviewsMarked = _nativeSources
                .Where(source => source.IsPreview)
                .All(source => rowsAfter.Any(row =>
                    row.Name == Path.GetFileName(source.OriginalPath) &&
                    row.Status.StartsWith(PreviewOnlyLabel, StringComparison.Ordinal)));
            result["cancelPreviewsKept"] = _nativeSources.Count(source => source.IsPreview);
            result["cancelKeptPreviewsMarked"] = cancelKeptPreviewsMarked;
            // After a cancel both rows must have settled into one of the listed statuses:
            // cancelled, done, from cache or preview only.
            var cancelRowsSettled = rowsAfter.Count == 2 && rowsAfter.All(row =>
                row.Status == "geannuleerd" ||
                row.Status.StartsWith("klaar · ", StringComparison.Ordinal) ||
                row.Status.StartsWith("uit cache · ", StringComparison.Ordinal) ||
                row.Status.StartsWith(PreviewOnlyLabel, StringComparison.Ordinal));
            if (cancelAfterMs > 0)
            {
                result["cancelViaDetailsButton"] = cancelViaDetailsButton;
                result["cancelRowsSettled"] = cancelRowsSettled;
            }
            var failOk = false;
            // The failure mode runs only without a cancel. It checks how a preview whose exact
            // conversion failed is kept and then retried.
            if (failExactName != null && cancelAfterMs == 0)
            {
                var failedSource = _nativeSources.FirstOrDefault(source =>
                    string.Equals(Path.GetFileName(source.OriginalPath), failExactName, StringComparison.Ordinal));
                // Needs the failed source to still be present with every model name carrying the
                // preview-only suffix.
                var failPreviewKeptMarked = failedSource != null && failedSource.Models.All(model =>
                    model.DisplayName.EndsWith("(alleen voorvertoning, sparingen ontbreken)", StringComparison.Ordinal));
                var failStatusNamesFile = sessionStatusText.Contains(
                    failExactName + ": alleen voorvertoning, sparingen ontbreken: ", StringComparison.Ordinal);
                var failRetryOffered = _retryFailedPaths.Any(path =>
                    string.Equals(Path.GetFileName(path), failExactName, StringComparison.Ordinal));
                var failLogged = entries.Any(entry => entry.File == failExactName && entry.Step == "model-failed");
                bool failSaveBlocked;
                // Saving must throw InvalidOperationException while the failed preview is open.
                // Any other exception propagates to the outer catch.
                try
                {
                    NativeSaveSourcePaths();
                    failSaveBlocked = false;
                }
                catch (InvalidOperationException)
                {
                    failSaveBlocked = true;
                }
                // Slots and session index are recorded before the retry, so the retried source can
                // be compared against them.
                var failedSlots = failedSource?.Models.Select(model => model.Slot).ToArray() ?? Array.Empty<int>();
                var failedIndex = failedSource == null ? -1 : _nativeSources.IndexOf(failedSource);
                var cameraBeforeRetry = native.GetCameraInputState();
                // The fail flag is cleared before the retry, so this time the exact conversion can
                // succeed.
                _failExactConversionForTest = null;
                var retrySequence = LoadTimingLog.CurrentSequence;
                await LoadNativeSourcesAsync(_retryFailedPaths.ToArray(), false);
                await WaitForRuntimeSessionAsync(_nativeSources.Sum(source => source.Models.Count));
                await Task.Delay(250);
                var retryEntries = LoadTimingLog.Since(retrySequence);
                var retryVisible = retryEntries
                    .Where(entry => entry.Step == "model-visible" && entry.File == failExactName)
                    .ToArray();
                var retriedSource = _nativeSources.FirstOrDefault(source =>
                    string.Equals(Path.GetFileName(source.OriginalPath), failExactName, StringComparison.Ordinal));
                // The retry must produce exactly one visible entry in "exact-na-voorvertoning"
                // mode. The source must then be non-preview, with the same slot sequence and the
                // same session index.
                var retryReplacedInPlace = retryVisible.Length == 1 &&
                                           PreviewTimingMode(retryVisible[0]) == "exact-na-voorvertoning" &&
                                           retriedSource != null && !retriedSource.IsPreview &&
                                           retriedSource.Models.Select(model => model.Slot).SequenceEqual(failedSlots) &&
                                           _nativeSources.IndexOf(retriedSource) == failedIndex;
                // No "preview" step may be logged during the retry, so the kept preview is reused
                // rather than rebuilt.
                var retryWithoutSecondPreview = retryEntries.All(entry => entry.Step != "preview");
                var retryCameraKept = cameraBeforeRetry.Equals(native.GetCameraInputState());
                var workersAfterRetry = LiveConverterProcessCount();
                result["failExact"] = failExactName;
                result["failPreviewKeptMarked"] = failPreviewKeptMarked;
                result["failStatusNamesFile"] = failStatusNamesFile;
                result["failRetryOffered"] = failRetryOffered;
                result["failLogged"] = failLogged;
                result["failSaveBlocked"] = failSaveBlocked;
                result["retryReplacedInPlace"] = retryReplacedInPlace;
                result["retryWithoutSecondPreview"] = retryWithoutSecondPreview;
                result["retryCameraKept"] = retryCameraKept;
                result["retryFinalNames"] = string.Join(" | ", _nativeSources.SelectMany(source => source.Models).Select(model => model.DisplayName));
                result["workersAfterRetry"] = workersAfterRetry;
                // Also requires no live workers after either load, an unchanged camera during the
                // batch, and no preview sources left at all.
                failOk = failPreviewKeptMarked && failStatusNamesFile && failRetryOffered && failLogged &&
                         failSaveBlocked && retryReplacedInPlace && retryWithoutSecondPreview && retryCameraKept &&
                         workersLeft == 0 && workersAfterRetry == 0 && cameraUnchanged &&
                         _nativeSources.All(source => !source.IsPreview);
                result["failOk"] = failOk;
                // Clears and saves the recent list so this run's paths do not stay in it.
                _settings.Recent.Clear();
                if (!TrySaveSettings(out var failReportError)) throw new IOException(failReportError);
            }
            var warmOk = true;
            // The warm reload runs only in the plain mode, without cancel or forced failure.
            if (cancelAfterMs == 0 && failExactName == null)
            {
                // Removes the force-cold variable for this process so the warm load does not run
                // under it.
                if (forceCold) Environment.SetEnvironmentVariable("BRIVATO_CONVERTER_FORCE_COLD", null);

                // Empties the session and waits until the runtime reports zero models. It also
                // resets the cache key index's memory before the warm load.
                ClearNativeSession();
                await WaitForRuntimeSessionAsync(0);
                IfcCacheKeyIndex.ResetMemoryForTests();
                var warmSequence = LoadTimingLog.CurrentSequence;
                var warmKeysBefore = NativeIfcService.CacheKeyComputationCount;
                var warmStopwatch = Stopwatch.StartNew();
                var warmLoad = LoadNativeSourcesAsync([first, second], true);
                // The peak counter is reused, so the warm figure must be reset first; the cold
                // value was already written to the result.
                peakWorkerProcesses = 0;
                var warmObservation = new LoadStatusObservation();
                while (!warmLoad.IsCompleted)
                {
                    peakWorkerProcesses = Math.Max(peakWorkerProcesses, LiveConverterProcessCount());
                    ObserveLoadStatus(warmObservation);
                    // Polls every 20 ms, faster than the cold loop.
                    await Task.Delay(20);
                }
                await warmLoad;
                warmStopwatch.Stop();
                await WaitForRuntimeSessionAsync(_nativeSources.Sum(source => source.Models.Count));
                var warmRows = LoadDetailsRowTexts();
                var warmRowsFromCache = warmRows.Count == 2 &&
                                        warmRows.All(row => row.Status.StartsWith("uit cache · ", StringComparison.Ordinal));
                result["warmLoadRowsAfterLoad"] = string.Join(" | ", warmRows.Select(row => row.Name + ": " + row.Status));
                result["warmLoadRowsFromCache"] = warmRowsFromCache;
                result["warmLoadStatus"] = LoadObservationJson(warmObservation);
                var warmEntries = LoadTimingLog.Since(warmSequence);
                var warmDetails = warmEntries.Where(entry => entry.Step == "cache-probe").ToArray();
                var warmHashes = NativeIfcService.CacheKeyComputationCount - warmKeysBefore;
                // Needs exactly two probes, each with its key from the index and a valid cache.
                var warmKeysFromIndex = warmDetails.Length == 2 && warmDetails.All(entry =>
                    entry.Detail("keyFromIndex")?.GetBoolean() == true && entry.Detail("cacheValid")?.GetBoolean() == true);
                var warmCacheHits = warmEntries.Count(entry => entry.Step == "cache-hit");
                var warmGateSkipped = warmEntries.All(entry => entry.Step != "converter-gate");
                var warmSourceOrderPreserved = _nativeSources.Count == 2 &&
                                               string.Equals(_nativeSources[0].OriginalPath, first, StringComparison.OrdinalIgnoreCase) &&
                                               string.Equals(_nativeSources[1].OriginalPath, second, StringComparison.OrdinalIgnoreCase);
                result["warmElapsedMs"] = warmStopwatch.ElapsedMilliseconds;
                result["warmHashComputations"] = warmHashes;
                result["warmKeysFromIndex"] = warmKeysFromIndex;
                result["warmCacheHits"] = warmCacheHits;
                result["warmPeakWorkerProcesses"] = peakWorkerProcesses;
                result["warmGateSkipped"] = warmGateSkipped;
                result["warmSourceOrderPreserved"] = warmSourceOrderPreserved;
                // A warm pass needs no key computations, keys from the index, exactly two cache
                // hits, no workers and no gate entry. It also needs the original order, both rows
                // "uit cache", and a calm sidebar.
                warmOk = warmHashes == 0 && warmKeysFromIndex && warmCacheHits == 2 &&
                         peakWorkerProcesses == 0 && warmGateSkipped &&
                         warmSourceOrderPreserved && warmRowsFromCache && warmObservation.SidebarCalm;
                _settings.Recent.Clear();
                if (!TrySaveSettings(out var warmReportError)) throw new IOException(warmReportError);
            }
            result["coldOk"] = coldLoadOk;
            result["warmOk"] = warmOk;
            // The verdict depends on the mode. Cancel runs use only the cancel checks, failure
            // runs use failOk, and plain runs need both the cold and warm results.
            result["ok"] = cancelAfterMs > 0
                ? cancelIssued && cancelled && workersLeft == 0 && cancelKeptPreviewsMarked && cameraUnchanged &&
                  sessionStatusText.Contains("geannuleerd", StringComparison.OrdinalIgnoreCase) &&
                  cancelViaDetailsButton && cancelRowsSettled && loadStatusCompactAfterLoad
                : failExactName != null
                    ? failOk
                    : coldLoadOk && warmOk;
        }
        catch (Exception exception)
        {
            // Fields filled before the exception stay in the report alongside "ok" false and the
            // full exception text.
            result["ok"] = false;
            result["error"] = exception.ToString();
        }
        finally
        {
            // The handler and the fail flag are reset on every path, including after an exception.
            native.LoadCompleted -= applyHandler;
            _failExactConversionForTest = null;

            // The report directory is created if missing, and the report is written indented. The
            // application then shuts down even after a failure, so this test ends the process run.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath)) ?? ".");
            await File.WriteAllTextAsync(reportPath,
                result.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            Application.Current.Shutdown();
        }
    }

}
