/*
 * Runs an end-to-end smoke test of the clash workflow against real model files, writes a JSON
 * verdict and two screenshots, and then shuts the application down. A spec of source paths and an
 * output folder is parsed, the sources are prepared and loaded into the native viewer, and one
 * clash scan runs between the first two clash models, or the first model against itself. The
 * method then calls the same UI handlers a user would trigger: opening the clash panel, focusing
 * the first group, stepping between pairs, the show-all button, cancelling scans, changing
 * grouping and closing the panel. It reads viewer diagnostics after each step. Every check folds
 * into one "ok" flag, and the finally block cleans up, writes clash-test.json and exits, whether
 * or not a step threw.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MediaBrushes = System.Windows.Media.Brushes;

using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenuService = System.Windows.Controls.ContextMenuService;
using Microsoft.Win32;
using Xbim.Common;
using Xbim.ModelGeometry.Scene;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// The spec is split at its last '|': for "a;b|out" the sources are "a;b" and output goes to
    /// "out". Without any '|', the whole spec is the source list and output goes to the fixed temp
    /// folder.
    /// </summary>
    private async Task RunClashTestAsync(string spec)
    {
        var split = spec.LastIndexOf('|');
        var sourceSpec = split >= 0 ? spec[..split] : spec;
        var outputDir = split >= 0 ? spec[(split + 1)..] : "C:\\temp\\clash-test";
        // Empty and whitespace-only entries are dropped and the rest are trimmed, so "a; ;b;"
        // yields the two paths "a" and "b".
        var paths = sourceSpec.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Created before the try block so the finally block can write the log into an existing
        // folder.
        Directory.CreateDirectory(outputDir);
        // Keys are added as steps complete, so a run that throws part way still logs the sources
        // and contract results, next to "ok" = false and "error".
        var log = new Dictionary<string, object?> { ["sources"] = paths };
        // Declared outside the try block so the finally block can clean up whatever sources were
        // prepared before a failure.
        var prepared = new List<NativeSessionSource>();
        try
        {
            // The contract self-tests run before the source files are checked, so their results
            // are logged even when a path is missing. The "ok" entry counts only if it is the
            // boolean true.
            log["contract"] = ClashDetectionEngine.ContractSelfTest();
            var contractOk = ((IReadOnlyDictionary<string, object?>)log["contract"]!)["ok"] is true;
            log["previewContract"] = NativeViewer.ClashPreviewContractSelfTest();
            var previewContractOk = ((IReadOnlyDictionary<string, object?>)log["previewContract"]!)["ok"] is true;
            // An empty source list is rejected just like a missing file.
            if (paths.Length == 0 || paths.Any(p => !File.Exists(p)))
                throw new FileNotFoundException("Alle clashtestbronnen moeten bestaan.");
            StartNativeShell();
            statusText.Visibility = Visibility.Collapsed;
            // Sources are prepared one at a time, each with its index and the total count, and
            // with no progress reporter or cancellation.
            for (var i = 0; i < paths.Length; i++)
                prepared.Add(await PrepareNativeSourceAsync(paths[i], i, paths.Length, null, CancellationToken.None));
            // The session's source list is replaced with the prepared ones, not appended to,
            // before the session is applied.
            _nativeSources.Clear();
            _nativeSources.AddRange(prepared);
            ApplyNativeSession(true, false);
            // The wait is given the total model count over all sources; for example, sources
            // holding 3 and 2 models give 5.
            var runtime = await WaitForRuntimeSessionAsync(prepared.Sum(source => source.Models.Count), true);
            // A short delay and a layout pass make ActualWidth reflect the loaded viewer before it
            // is used as the baseline.
            await Task.Delay(100);
            UpdateLayout();
            // These baselines are compared later to prove that clash work changes neither the
            // viewport width, nor the user's selection, nor the properties panel.
            var viewportWidthBefore = native.ActualWidth;
            var selectionBefore = native.SelectionCount;
            var propertiesBefore = propPanel.Visibility;
            RefreshClashAvailability();
            var models = native.GetClashModels();
            if (models.Count == 0) throw new InvalidOperationException("Productsmoke vond geen clashmodel.");
            var modelA = models[0];
            // With a single clash model, model B falls back to model A, so the scan checks that
            // model against itself.
            var modelB = models.Count > 1 ? models[1] : models[0];
            var options = new ClashCheckOptions(modelA.ModelSlot, modelB.ModelSlot, 0.001f, 1.5f, 20000);
            // Diagnostics are taken before the scan, after it and during focus; the three
            // draw-call counts must match for the run to pass.
            var before = native.GetClashSpatialDiagnostics();
            var progressValues = new List<ClashCheckProgress>();
            // Progress<T> raises its callback through the synchronization context captured here,
            // and the list is capped at 200 entries.
            var progress = new Progress<ClashCheckProgress>(value =>
            {
                if (progressValues.Count < 200) progressValues.Add(value);
            });
            // The scan starts without being awaited, and a 50 ms delay is timed while it runs. If
            // the scan held the UI thread, heartbeatMs would come out well above 50.
            var task = native.CheckClashesAsync(options, progress, CancellationToken.None);
            var heartbeat = Stopwatch.StartNew();
            await Task.Delay(50);
            heartbeat.Stop();
            var result = await task;
            var after = native.GetClashSpatialDiagnostics();
            // Collects every (model slot, element) pair that appears on either side of any hit, in
            // any group.
            var involvedElements = result.Groups
                .SelectMany(group => group.Hits)
                .SelectMany(hit => new[] { (hit.ModelASlot, hit.ElementA), (hit.ModelBSlot, hit.ElementB) })
                .ToHashSet();
            (int ModelSlot, int ElementIndex, int Ordinal)? ordinaryIsolationCandidate = null;
            var candidateOrdinal = 0;
            // Finds the first element, in model order, that takes part in no hit. Ordinal is a
            // running index across models: if model 0 has 10 elements and element 3 of model 1 is
            // free, the ordinal is 13.
            foreach (var model in models)
            {
                for (var element = 0; element < model.ElementCount; element++)
                {
                    if (!involvedElements.Contains((model.ModelSlot, element)))
                    {
                        ordinaryIsolationCandidate = (model.ModelSlot, element, candidateOrdinal + element);
                        break;
                    }
                }
                // Stop at the first free element; otherwise advance the running ordinal past this
                // model's elements.
                if (ordinaryIsolationCandidate.HasValue) break;
                candidateOrdinal += model.ElementCount;
            }
            var ordinaryIsolationPrepared = false;
            // With hits and a free element, that element is put into ordinary isolation, which
            // clash isolation must replace and closing the panel must restore. It counts as
            // prepared only if all three isolation counts read exactly 1.
            if (result.UniqueHitCount > 0 && ordinaryIsolationCandidate.HasValue)
            {
                var ordinary = ordinaryIsolationCandidate.Value;
                native.ProbeSelect(ordinary.Ordinal);
                native.ToggleIsolate();
                // Clearing the probe selection keeps it from disturbing the later selection-count
                // checks.
                native.ReplaceSelection(Array.Empty<NativeViewer.ElementKey>());
                var preparedIsolation = native.GetInteractionDiagnostics();
                ordinaryIsolationPrepared = native.IsolateActive &&
                                            preparedIsolation.IsolationCount == 1 &&
                                            preparedIsolation.EffectiveIsolationCount == 1 &&
                                            preparedIsolation.StateIsolatedCount == 1;
            }
            _clashResult = result;
            // At most 300 groups become rows, and the show-all button appears only when there are
            // hits.
            var rows = result.Groups.Take(300).Select(BuildClashRow).ToArray();
            clashResults.ItemsSource = rows;
            btnShowAllClashes.Visibility = result.UniqueHitCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Called as if the toolbar button had been pressed, which opens the clash panel.
            Tb_Clash(btnTbClash, new RoutedEventArgs());
            var isolatedElements = native.ShowClashResults(result);
            var overviewBeforeGroup = native.GetClashSpatialDiagnostics();
            // With no hits nothing may be isolated; otherwise at least one pair (two elements)
            // must be isolated, and the viewer's own count must agree.
            var clashIsolationActive = result.UniqueHitCount == 0
                ? isolatedElements == 0
                : isolatedElements >= 2 && native.ClashIsolatedElementCount == isolatedElements;
            var exclusiveIsolation = native.GetInteractionDiagnostics();
            // Exclusive means the effective and state isolation counts equal the clash count, so
            // the earlier ordinary isolation is not added on top. When a free element existed, its
            // setup must also have succeeded.
            var clashIsolationExclusive = result.UniqueHitCount == 0 ||
                                          (exclusiveIsolation.ClashIsolationActive &&
                                           exclusiveIsolation.EffectiveIsolationCount == isolatedElements &&
                                           exclusiveIsolation.StateIsolatedCount == isolatedElements &&
                                           (!ordinaryIsolationCandidate.HasValue || ordinaryIsolationPrepared));
            // The overview shows at most 100 frames. With 250 hits, 100 are shown out of 250 in
            // total; with 40 hits, 40 of 40. There is no focus pair and no sparing-zone geometry
            // while no group is selected.
            var expectedOverviewFrames = Math.Min(result.UniqueHitCount, 100);
            var overviewIsCalm = overviewBeforeGroup.PreviewBoxes == expectedOverviewFrames &&
                                 overviewBeforeGroup.OverviewFramesShown == expectedOverviewFrames &&
                                 overviewBeforeGroup.OverviewFramesTotal == result.UniqueHitCount &&
                                 overviewBeforeGroup.SparingZoneTriangles == 0 &&
                                 overviewBeforeGroup.FocusElementA < 0 &&
                                 overviewBeforeGroup.FocusElementB < 0;
            // Let the viewer paint once so the screenshot shows what the user sees.
            await Task.Delay(150);
            // Layout is refreshed so ActualWidth and ActualHeight are current for the capture
            // below.
            UpdateLayout();
            var overviewScreenshot = Path.Combine(outputDir, "clash-overview.png");
            // Rendered at 96 DPI, so the pixel size equals the window's size in device-independent
            // units. Math.Max keeps both sizes at least 1, since RenderTargetBitmap does not
            // accept zero.
            var dipWidth = Math.Max(1, (int)Math.Round(ActualWidth));
            var dipHeight = Math.Max(1, (int)Math.Round(ActualHeight));
            var overviewBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(dipWidth, dipHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            overviewBitmap.Render(this);
            var overviewEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            overviewEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(overviewBitmap));
            using (var stream = File.Create(overviewScreenshot)) overviewEncoder.Save(stream);
            var firstRow = rows.FirstOrDefault();
            // Selecting the first row is the user action whose effects the focus checks below
            // verify.
            if (firstRow is not null) clashResults.SelectedItem = firstRow;
            var involved = native.ClashIsolatedElementCount;
            var preview = native.GetClashSpatialDiagnostics();
            // With no row, there must be no hits and the focus bar must stay hidden. Otherwise the
            // first pair must be focused as two distinct elements, with one preview box and the
            // expected triangle count. The legend and title must contain the given text, Previous
            // must be disabled, and Next must be enabled exactly when the group has more than one
            // hit.
            var focusUiWorks = firstRow is null
                ? result.UniqueHitCount == 0 && clashFocusBar.Visibility == Visibility.Collapsed
                : clashFocusBar.Visibility == Visibility.Visible &&
                  involved == 2 &&
                  preview.PreviewBoxes == 1 &&
                  preview.SparingZoneTriangles == 12 &&
                  preview.FocusElementA >= 0 &&
                  preview.FocusElementB >= 0 &&
                  preview.FocusElementA != preview.FocusElementB &&
                  clashFocusLegend.Text.Contains("lichtblauw", StringComparison.OrdinalIgnoreCase) &&
                  clashFocusLegend.Text.Contains("indicatieve", StringComparison.OrdinalIgnoreCase) &&
                  clashFocusTitle.Text.Contains("Clash 1 van", StringComparison.Ordinal) &&
                  !btnPreviousClash.IsEnabled &&
                  btnNextClash.IsEnabled == firstRow.Group.Hits.Count > 1;
            // Stays true when the first group has a single hit, since there is no second pair to
            // step to.
            var pairNavigationWorks = true;
            if (firstRow?.Group.Hits.Count > 1)
            {
                // This round trip must move to index 1 and change at least one focused element,
                // then come back to index 0 with exactly the first pair.
                var firstA = preview.FocusElementA;
                var firstB = preview.FocusElementB;
                NextClash_Click(btnNextClash, new RoutedEventArgs());
                var second = native.GetClashSpatialDiagnostics();
                pairNavigationWorks = _activeClashHitIndex == 1 &&
                                      btnPreviousClash.IsEnabled &&
                                      second.SparingZoneTriangles == 12 &&
                                      (second.FocusElementA != firstA || second.FocusElementB != firstB);
                PreviousClash_Click(btnPreviousClash, new RoutedEventArgs());
                var back = native.GetClashSpatialDiagnostics();
                pairNavigationWorks = pairNavigationWorks &&
                                      _activeClashHitIndex == 0 &&
                                      !btnPreviousClash.IsEnabled &&
                                      back.SparingZoneTriangles == 12 &&
                                      back.FocusElementA == firstA &&
                                      back.FocusElementB == firstB;
            }
            // Visible user operation: after focusing a pair, the normal overview
            // action must remove that focus and return to the capped review frames.
            ShowAllClashes_Click(btnShowAllClashes, new RoutedEventArgs());
            // After the button, the preview must return to the capped overview counts with no
            // focus, the focus bar must be hidden, and the clash isolation count must be
            // unchanged.
            var overviewAfterButton = native.GetClashSpatialDiagnostics();
            var overviewButtonWorks = result.UniqueHitCount == 0
                ? btnShowAllClashes.Visibility == Visibility.Collapsed
                : btnShowAllClashes.Visibility == Visibility.Visible &&
                  native.ClashIsolatedElementCount == isolatedElements &&
                  overviewAfterButton.PreviewBoxes == expectedOverviewFrames &&
                  overviewAfterButton.OverviewFramesShown == expectedOverviewFrames &&
                  overviewAfterButton.OverviewFramesTotal == result.UniqueHitCount &&
                  overviewAfterButton.SparingZoneTriangles == 0 &&
                  overviewAfterButton.FocusElementA < 0 &&
                  overviewAfterButton.FocusElementB < 0 &&
                  clashFocusBar.Visibility == Visibility.Collapsed;
            // Reselects the first row before the browse screenshot; the browse check also expects
            // the focus bar to be visible when a row exists.
            if (firstRow is not null) clashResults.SelectedItem = firstRow;
            var browseStatus = result.UniqueHitCount == 0
                ? "Geen mogelijke clashes in deze fixture."
                : $"{result.UniqueHitCount:N0} mogelijke clashes in {result.Groups.Count:N0} groepen.";
            // Sets the status text with the hit and group counts, together with the truncation
            // flag.
            SetClashStatus(browseStatus, result.Truncated);
            // Waits and refreshes layout so the panel widths measured below reflect the finished
            // layout.
            await Task.Delay(250);
            UpdateLayout();
            var viewportWidthAfterOpen = native.ActualWidth;
            // The panel must replace the model panel and list every clash model in both pickers,
            // with its settings collapsed and within the size limits. The viewport must keep its
            // width to within half a unit, and the selection and properties panel must be
            // untouched.
            var openedInBrowse = btnTbClash.Visibility == Visibility.Visible &&
                                 btnTbClash.IsEnabled &&
                                 clashPanel.Visibility == Visibility.Visible &&
                                 modelPanel.Visibility == Visibility.Collapsed &&
                                 clashModelA.Items.Count == models.Count &&
                                 clashModelB.Items.Count == models.Count &&
                                 !clashSettingsExpander.IsExpanded &&
                                 clashResults.MaxHeight <= 360 &&
                                 clashPanel.ActualWidth <= 276 &&
                                 Math.Abs(viewportWidthAfterOpen - viewportWidthBefore) < 0.5 &&
                                 native.SelectionCount == selectionBefore &&
                                 propPanel.Visibility == propertiesBefore &&
                                 (firstRow is null || clashFocusBar.Visibility == Visibility.Visible);
            // Second capture, taken with the same technique as the overview screenshot.
            var screenshot = Path.Combine(outputDir, "clash-window.png");
            var width = Math.Max(1, (int)Math.Round(ActualWidth));
            var height = Math.Max(1, (int)Math.Round(ActualHeight));
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var stream = File.Create(screenshot)) encoder.Save(stream);
            // A token cancelled before the call must make the scan throw
            // OperationCanceledException; TaskCanceledException derives from it, so it is caught
            // as well.
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            var cancellationObserved = false;
            try
            {
                await native.CheckClashesAsync(options, cancellationToken: cancelled.Token);
            }
            catch (OperationCanceledException)
            {
                cancellationObserved = true;
            }
            // Cancellation must stop the detection worker itself; afterwards the
            // existing viewer remains able to perform a fresh scan.
            using var midCancel = new CancellationTokenSource();
            // The token is cancelled 1 ms after the scan starts. On small models the scan can
            // finish first, so the verdict requires this case only when the model has at least
            // 100,000 parts.
            var midScan = native.CheckClashesAsync(options, cancellationToken: midCancel.Token);
            midCancel.CancelAfter(1);
            var midCancellationObserved = false;
            try
            {
                await midScan;
            }
            catch (OperationCanceledException)
            {
                midCancellationObserved = true;
            }
            // Changing an option invalidates the stale result.
            var originalGroupIndex = clashGrouping.SelectedIndex;
            clashGrouping.SelectedIndex = originalGroupIndex == 0 ? 1 : 0;
            var changedOptionsInvalidateResult = _clashResult is null &&
                                                 clashResults.ItemsSource is null &&
                                                 btnShowAllClashes.Visibility == Visibility.Collapsed;
            _settingClashOptions = true;
            clashGrouping.SelectedIndex = originalGroupIndex;
            _settingClashOptions = false;
            // Closing must bring back the model panel and the original viewport width, and leave
            // no clash isolation.
            CloseClashPanel();
            UpdateLayout();
            var closeRestoredBrowse = clashPanel.Visibility == Visibility.Collapsed &&
                                      modelPanel.Visibility == Visibility.Visible &&
                                      Math.Abs(native.ActualWidth - viewportWidthBefore) < 0.5;
            var interactionAfterClose = native.GetInteractionDiagnostics();
            // Where an ordinary isolation was set up, closing must hand it back: clash isolation
            // is off and all three counts read 1 again.
            var ordinaryIsolationRestored = !ordinaryIsolationCandidate.HasValue ||
                                            result.UniqueHitCount == 0 ||
                                            (ordinaryIsolationPrepared &&
                                             !interactionAfterClose.ClashIsolationActive &&
                                             interactionAfterClose.IsolationCount == 1 &&
                                             interactionAfterClose.EffectiveIsolationCount == 1 &&
                                             interactionAfterClose.StateIsolatedCount == 1);
            // These gates apply only when their environment variable is exactly "1". They then
            // require at least one hit, or at least 700,000 parts; otherwise they pass.
            var requireHits = Environment.GetEnvironmentVariable("BRIVATO_CLASHTEST_REQUIRE_HIT") == "1";
            var requireScale = Environment.GetEnvironmentVariable("BRIVATO_CLASHTEST_REQUIRE_SCALE") == "1";
            // Every UI, contract, isolation, cancellation and screenshot check must hold. The
            // runtime must hold no CPU render geometry, and the result must come from the current
            // runtime generation. Pre-cancellation is always required, while mid-scan cancellation
            // is required only from 100,000 parts upward.
            log["ok"] = contractOk && previewContractOk &&
                        openedInBrowse &&
                        overviewIsCalm &&
                        focusUiWorks &&
                        pairNavigationWorks &&
                        overviewButtonWorks &&
                        closeRestoredBrowse &&
                        before.DrawCalls == after.DrawCalls && after.DrawCalls == preview.DrawCalls &&
                        before.PartCount > 0 && before.RetainedBytes > 0 &&
                        runtime.CpuRenderGeometryBytes == 0 &&
                        result.SessionGeneration == native.RuntimeGeneration &&
                        (!requireHits || result.UniqueHitCount > 0) &&
                        (!requireScale || before.PartCount >= 700_000) &&
                        (result.Groups.Count == 0 || (involved == 2 && preview.PreviewBoxes == 1 &&
                                                      preview.SparingZoneTriangles == 12 &&
                                                      preview.FocusElementA >= 0 && preview.FocusElementB >= 0)) &&
                        native.SelectionCount == selectionBefore &&
                        propPanel.Visibility == propertiesBefore &&
                        clashIsolationActive && clashIsolationExclusive &&
                        native.ClashIsolatedElementCount == 0 &&
                        ordinaryIsolationRestored &&
                        (cancellationObserved && (before.PartCount < 100_000 ||
                                                  midCancellationObserved)) &&
                        changedOptionsInvalidateResult &&
                        File.Exists(overviewScreenshot) &&
                        File.Exists(screenshot);
            // The individual flags and metrics are logged so that a false "ok" can be traced to a
            // step; they are written only if the try block runs to the end.
            log["contractOk"] = contractOk;
            log["previewContractOk"] = previewContractOk;
            log["uiReady"] = openedInBrowse && overviewIsCalm && focusUiWorks && pairNavigationWorks &&
                             overviewButtonWorks && closeRestoredBrowse;
            log["modelCount"] = models.Count;
            log["partCount"] = before.PartCount;
            log["retainedSpatialBytes"] = before.RetainedBytes;
            log["cpuRenderGeometryBytes"] = runtime.CpuRenderGeometryBytes;
            log["candidatePairs"] = result.CandidatePairs;
            log["uniqueHits"] = result.UniqueHitCount;
            log["groups"] = result.Groups.Count;
            log["truncated"] = result.Truncated;
            log["invalidParts"] = result.InvalidParts;
            log["scanMs"] = result.Duration.TotalMilliseconds;
            log["heartbeatMs"] = heartbeat.Elapsed.TotalMilliseconds;
            log["progressUpdates"] = progressValues.Count;
            log["involvedElements"] = involved;
            log["isolatedClashElements"] = isolatedElements;
            log["clashIsolationActiveAfterRun"] = clashIsolationActive;
            log["clashIsolationExclusive"] = clashIsolationExclusive;
            log["ordinaryIsolationPrepared"] = ordinaryIsolationPrepared;
            log["ordinaryIsolationRestored"] = ordinaryIsolationRestored;
            log["effectiveClashIsolationElements"] = exclusiveIsolation.EffectiveIsolationCount;
            log["stateIsolatedElements"] = exclusiveIsolation.StateIsolatedCount;
            log["showAllClashesButtonWorks"] = overviewButtonWorks;
            log["overviewIsCalm"] = overviewIsCalm;
            log["overviewPreviewBoxes"] = overviewBeforeGroup.PreviewBoxes;
            log["overviewFramesShown"] = overviewBeforeGroup.OverviewFramesShown;
            log["overviewFramesTotal"] = overviewBeforeGroup.OverviewFramesTotal;
            log["overviewScreenshot"] = overviewScreenshot;
            log["allClashPreviewBoxes"] = overviewAfterButton.PreviewBoxes;
            log["focusUiWorks"] = focusUiWorks;
            log["pairNavigationWorks"] = pairNavigationWorks;
            log["focusedElementA"] = preview.FocusElementA;
            log["focusedElementB"] = preview.FocusElementB;
            log["clashIsolationRestoredOnClose"] = native.ClashIsolatedElementCount == 0;
            log["analysisFocusIsNotSelection"] = native.SelectionCount == selectionBefore && propPanel.Visibility == propertiesBefore;
            log["openedInBrowse"] = openedInBrowse;
            log["closeRestoresBrowse"] = closeRestoredBrowse;
            log["viewportWidthBefore"] = viewportWidthBefore;
            log["viewportWidthAfterOpen"] = viewportWidthAfterOpen;
            log["previewBoxes"] = preview.PreviewBoxes;
            log["sparingZoneTriangles"] = preview.SparingZoneTriangles;
            log["drawCallsStable"] = before.DrawCalls == after.DrawCalls && after.DrawCalls == preview.DrawCalls;
            log["resultFresh"] = result.SessionGeneration == native.RuntimeGeneration;
            log["cancellationObserved"] = cancellationObserved;
            log["midCancellationObserved"] = midCancellationObserved;
            log["changedOptionsInvalidateResult"] = changedOptionsInvalidateResult;
            log["hitGate"] = !requireHits || result.UniqueHitCount > 0;
            log["scaleGate"] = !requireScale || before.PartCount >= 700_000;
            log["screenshot"] = screenshot;
        }
        catch (Exception exception)
        {
            // Any exception fails the run, and its full text, including the stack trace, is
            // logged.
            log["ok"] = false;
            log["error"] = exception.ToString();
        }
        finally
        {
            // Cleans up the prepared sources, including a partial list after a failure, writes the
            // indented JSON log and then shuts the application down, so each run ends the process
            // whether it passed or failed.
            CleanupOwnedArtifacts(prepared);
            var logPath = Path.Combine(outputDir, "clash-test.json");
            var json = JsonSerializer.Serialize(log, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(logPath, json);
            Application.Current.Shutdown();
        }
    }
}
