/*
 * Plans and runs the converter work for one native session load. Cache probes are awaited to find
 * the cold sources, and large cold IFC sources get a quick preview job before their exact
 * conversion. Up to converterSlots jobs run at once from two queues sorted by batch weight: the
 * first slot takes small work first and the other slots take the heaviest exact jobs. Each result,
 * fault or cancellation is routed into the per-index completion sources in coldArtifacts and
 * previewArtifacts. The finally block settles every completion still open, so no awaiting consumer
 * is left hanging.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Xbim.Ifc;
using System.Text.Json;

using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Web.WebView2.Core;
using File = System.IO.File;
using Path = System.IO.Path;
using Application = System.Windows.Application;

namespace LorviTix;

public partial class MainWindow : Window
{
    private sealed partial class NativeSessionLoad
    {
        /// <summary>
        /// Reads the fields probeTasks, normalizedPaths, previewArtifacts, coldArtifacts,
        /// batchWeights and sourceLengths, which are all keyed by source index. Writes
        /// batchCapacity and previewPlanned. Returns after all scheduled jobs finish. Throws
        /// OperationCanceledException if the token was cancelled.
        /// </summary>
        internal async Task PrepareNativeSessionLoadsAsync()
        {
            // One slot per possible worker. A null entry is an idle converter, and only the first
            // converterSlots entries are ever filled.
            Task?[] converters = new Task?[ParallelismPlanner.MaxWorkers];
            try
            {
                List<(int index, string path, ConverterProcessService.CacheProbe probe)> coldSources = new();
                // Probes are awaited in index order, so coldSources comes out sorted by index. A
                // cancelled probe aborts the whole plan. A probe that fails for any other reason
                // is skipped, so that source gets no conversion here.
                foreach ((int index, var probeTask) in probeTasks.OrderBy(pair => pair.Key).ToArray())
                {
                    ConverterProcessService.CacheProbe probe;
                    try
                    {
                        probe = await probeTask;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    // A source is cold only when its cached model is not valid. Only cold sources
                    // are converted.
                    if (!probe.IsValid)
                        coldSources.Add((index, normalizedPaths[index], probe));
                }
                // Returning here still runs the finally block, which settles the completions of
                // the cached sources.
                if (coldSources.Count == 0)
                {
                    loadStatus.IdleText = "alles uit de modelcache";
                    request.window.QueueLoadStatusRefresh();
                    return;
                }

                loadStatus.IdleText = "conversie voorbereiden";
                request.window.QueueLoadStatusRefresh();
                Dictionary<int, int> openingCounts = new();
                // Previews are only considered for sources that have a preview completion slot and
                // no existing native session source.
                List<(int index, string path, ConverterProcessService.CacheProbe probe)> previewCandidates = coldSources
                    .Where(item => previewArtifacts.ContainsKey(item.index)
                        && FindNativeSessionSource(item.path) == null)
                    .ToList();
                if (previewCandidates.Count > 0)
                {
                    var planningClock = Stopwatch.StartNew();
                    // Counts openings for every candidate in parallel on the thread pool, passing
                    // 50 as the limit. The results line up with previewCandidates by position.
                    int[] counts = await Task.WhenAll(previewCandidates.Select(item => Task.Run(() =>
                        ConverterProcessService.CountIfcOpenings(item.path, 50, token), token)));
                    for (int index = 0; index < counts.Length; index++)
                        openingCounts[previewCandidates[index].index] = counts[index];
                    LoadTimingLog.Append("preview-check", null, planningClock.Elapsed.TotalMilliseconds,
                        new
                        {
                            minimumOpenings = 50,
                            lookups = previewCandidates.Select((item, index) => new
                            {
                                file = Path.GetFileName(item.path),
                                openings = counts[index].ToString()
                            }).ToArray()
                        });
                }

                // A preview is queued when the count is missing, negative, or at least 50. For
                // example, a count of 12 drops the preview and a count of 50 keeps it. The queue
                // is ordered by batch weight, then index, so the lightest file goes first.
                List<(int index, string path, ConverterProcessService.CacheProbe probe)> previewQueue = previewCandidates
                    .Where(item => !openingCounts.TryGetValue(item.index, out int count)
                        || count < 0 || count >= 50)
                    .OrderBy(item => batchWeights[item.index])
                    .ThenBy(item => item.index)
                    .ToList();
                foreach ((int index, _, _) in previewQueue)
                    previewPlanned[index] = true;
                // Preview waiters whose preview will not run get a null result right away instead
                // of waiting for the finally block.
                foreach ((int index, var completion) in previewArtifacts)
                {
                    if (!previewPlanned[index])
                        completion.TrySetResult(null);
                }
                // The special case is a single cold source that also has a queued preview. There,
                // the preview and the exact conversion of the same file may run side by side.
                bool exactBesideOwnPreview = coldSources.Count == 1 && previewQueue.Count == 1;

                // The capacity recommendation depends on the case, and it feeds WorkerLimit below.
                batchCapacity = exactBesideOwnPreview
                    ? ConverterProcessService.RecommendProgressivePreviewCapacity(coldSources[0].path)
                    : ConverterProcessService.RecommendBatchCapacity(coldSources.Select(item => item.path));
                int estimatedConverterLaunches = exactBesideOwnPreview
                    ? 2 : coldSources.Count;
                // Slots never exceed the planned launches or the array size. For example,
                // WorkerLimit 4 with 3 cold sources and 8 array entries gives Math.Clamp(4, 1, 3)
                // = 3.
                int converterSlots = Math.Clamp(batchCapacity.WorkerLimit,
                    1, Math.Min(estimatedConverterLaunches, converters.Length));
                // With only one slot, the preview and the exact job cannot run side by side, so
                // the special case is dropped.
                exactBesideOwnPreview &= converterSlots >= 2;
                List<(int index, string path, ConverterProcessService.CacheProbe probe)> exactQueue = coldSources
                    .OrderBy(item => batchWeights[item.index])
                    .ThenBy(item => item.index)
                    .ToList();
                // Indices whose preview has not finished yet. Their exact job is held back until
                // the preview job's finally removes them.
                HashSet<int> previewPending = new(previewQueue.Select(item => item.index));
                string exactMode = converterSlots >= 2
                    ? "exact: converter 1 kleinste-eerst, "
                        + (converterSlots == 2 ? "converter 2" : $"converters 2-{converterSlots}")
                        + " grootste-eerst"
                    : "exact kleinste-eerst";
                // Only logs the planning decision. The Dutch mode text mirrors how selectNext and
                // the slot loop will actually pick jobs.
                ConverterProcessService.LogGateDecision(batchCapacity,
                    coldSources.Count > 1 ? "federatie" : "enkel",
                    exactBesideOwnPreview
                        ? "voorvertoning en exact model tegelijk"
                        : previewQueue.Count > 0
                            ? "eerst voorvertoningen kleinste-eerst, dan " + exactMode
                            : exactMode,
                    exactQueue.Select(item => item.path).ToArray(),
                    new
                    {
                        previewThresholdMb = 12L,
                        previews = previewQueue.Select(item => Path.GetFileName(item.path)).ToArray(),
                        exact = exactQueue.Select(item => Path.GetFileName(item.path)).ToArray(),
                        converters = converterSlots
                    });

                // Runs one job on the given converter number, which is 1-based and used only for
                // logs. Failures go into the job's completion source instead of faulting the
                // returned task.
                async Task RunJobAsync((int index, string path, ConverterProcessService.CacheProbe probe,
                    bool previewJob) job, int converter, bool smallestFirst)
                {
                    LoadTimingLog.Append("schedule", job.path,
                        batchClock.Elapsed.TotalMilliseconds, new
                        {
                            kind = job.previewJob ? "voorvertoning" : "exact",
                            converter,
                            mode = job.previewJob
                                ? "voorvertoning kleinste-eerst"
                                : smallestFirst
                                    ? "kleinste-eerst"
                                    : "grootste-eerst",
                            previewQueueRemaining = previewQueue.Count,
                            exactQueueRemaining = exactQueue.Count
                        });
                    MarkLoadJobStarted(loadStatus, job.index, job.previewJob);
                    request.window.QueueLoadStatusRefresh();
                    try
                    {
                        if (job.previewJob)
                        {
                            var previewProgress = new Progress<ConverterProcessService.ProgressUpdate>(
                                ConverterProgressSink(job.index, true));
                            // If the preview completion was already settled, nobody will take
                            // ownership of the new artifact, so it is deleted.
                            ConverterProcessService.GalnetraArtifact preview = await request.window._converter
                                .CreateOpeningPreviewArtifactAsync(job.path, previewProgress, token);
                            if (!previewArtifacts[job.index].TrySetResult(preview))
                                DeleteOwnedArtifact(preview);
                            return;
                        }
                        // Test hook: when the file name matches, ignoring case, the exact
                        // conversion fails deliberately so the failure path can be exercised.
                        if (request.window._failExactConversionForTest != null
                            && string.Equals(Path.GetFileName(job.path),
                                request.window._failExactConversionForTest,
                                StringComparison.OrdinalIgnoreCase))
                            throw new ConverterProcessService.ConversionFailedException(
                                "TEST_EXACT_FAILED", "TEST",
                                "Zelftest: exacte conversie bewust mislukt");
                        ConverterProcessService.GalnetraArtifact artifact = await request.window
                            .LoadIfcArtifactForNativeAsync(job.path, job.index, request.paths.Count,
                                ownEngine, token, ConverterProgressSink(job.index, false),
                                job.probe);
                        // Same ownership rule as the preview: an artifact that cannot be handed
                        // over is deleted.
                        if (!coldArtifacts[job.index].TrySetResult(artifact))
                            DeleteOwnedArtifact(artifact);
                    }
                    catch (Exception exc)
                    {
                        // A failure only faults the completion of that job's own kind, so a failed
                        // preview does not fail the exact model.
                        if (job.previewJob)
                            previewArtifacts[job.index].TrySetException(exc);
                        else
                            coldArtifacts[job.index].TrySetException(exc);
                    }
                    finally
                    {
                        MarkLoadJobFinished(loadStatus, job.index, job.previewJob);
                        request.window.QueueLoadStatusRefresh();
                        // Releases the held exact job for this index, so the next selectNext call
                        // can schedule it.
                        if (job.previewJob)
                            previewPending.Remove(job.index);
                    }
                }

                (int index, string path, ConverterProcessService.CacheProbe probe, bool
                    previewJob)?
                    selectNext(bool smallestFirst)
                {
                    // The smallest-first slot first takes a small exact job, one below
                    // MinimumPreviewSourceBytes with no pending preview, before any preview.
                    if (smallestFirst)
                    {
                        int smallExact = exactQueue.FindIndex(item =>
                            !previewPending.Contains(item.index)
                            && sourceLengths[item.index]
                            < MinimumPreviewSourceBytes);
                        if (smallExact >= 0)
                        {
                            var job = exactQueue[smallExact];
                            exactQueue.RemoveAt(smallExact);
                            return (job.index, job.path, job.probe, false);
                        }
                    }

                    // Previews go next, in queue order, to any slot.
                    if (previewQueue.Count > 0)
                    {
                        var preview = previewQueue[0];
                        previewQueue.RemoveAt(0);
                        return (preview.index, preview.path, preview.probe, true);
                    }

                    // Exact jobs with a pending preview are skipped. Smallest-first takes the
                    // lightest remaining eligible job, and the other slots take the heaviest from
                    // the end.
                    int exactIndex = smallestFirst
                        ? exactQueue.FindIndex(item =>
                            !previewPending.Contains(item.index))
                        : exactQueue.FindLastIndex(item =>
                            !previewPending.Contains(item.index));
                    // In the side-by-side case, the single exact job may start while its own
                    // preview is still pending.
                    if (exactIndex < 0 && exactBesideOwnPreview)
                        exactIndex = exactQueue.Count > 0 ? 0 : -1;
                    // Null means nothing is eligible right now. The slot stays idle until a
                    // running job finishes and releases work.
                    if (exactIndex < 0)
                        return null;
                    var selected = exactQueue[exactIndex];
                    exactQueue.RemoveAt(exactIndex);
                    return (selected.index, selected.path, selected.probe, false);
                }

                // Each pass fills idle slots, waits for any job to finish, then frees the finished
                // slots. Once cancellation is requested, no new jobs start, but running ones are
                // still awaited.
                while (true)
                {
                    for (int converter = 0; converter < converterSlots && !token.IsCancellationRequested; converter++)
                    {
                        if (converters[converter] != null)
                            continue;
                        // Converter 0, or the only slot, works smallest-first. Every other slot
                        // works largest-first.
                        bool smallestFirst = converterSlots < 2 || converter == 0;
                        var selected = selectNext(smallestFirst);
                        if (selected is { } job)
                            converters[converter] = RunJobAsync(job, converter + 1,
                                smallestFirst);
                    }
                    // The loop ends when no job is running, which happens once no slot could be
                    // filled on this pass.
                    var running = converters.OfType<Task>().ToArray();
                    if (running.Length == 0)
                        break;
                    // RunJobAsync catches job failures itself, so WhenAny is only a wake-up signal
                    // here.
                    await Task.WhenAny(running);
                    for (int index = 0; index < converters.Length; index++)
                    {
                        if (converters[index]?.IsCompleted == true)
                            converters[index] = null;
                    }
                }
                // Turns cancellation into an exception only after all running jobs have drained.
                token.ThrowIfCancellationRequested();
            }
            finally
            {
                // Waits for any jobs still running, for example when planning itself threw. Their
                // exceptions are only traced.
                foreach (var converter in converters)
                {
                    if (converter == null)
                        continue;
                    try { await converter; }
                    catch (Exception exc)
                    {
                        Trace.WriteLine(
                            $"[NativeBatch] converter afgesloten: {exc.Message}");
                    }
                }
                // Settles every cold completion. TrySet calls leave completions that already hold
                // a result untouched. A cold source left unset without cancellation gets an
                // exception asking to reopen the file. Any other unset entry is cancelled.
                foreach ((int index, var completion) in coldArtifacts)
                {
                    if (token.IsCancellationRequested)
                        completion.TrySetCanceled(token);
                    else if (probeTasks[index].IsCompletedSuccessfully
                        && !probeTasks[index].Result.IsValid)
                        completion.TrySetException(new InvalidOperationException(
                            "De conversiewachtrij is onverwacht gestopt; open dit bestand opnieuw."));
                    else
                        completion.TrySetCanceled();
                }
                // Unfinished previews get null unless the load was cancelled, so a missing preview
                // never blocks its consumer.
                foreach ((_, var completion) in previewArtifacts)
                {
                    if (token.IsCancellationRequested)
                        completion.TrySetCanceled(token);
                    else
                        completion.TrySetResult(null);
                }
            }
        }
    }
}
