/*
 * Loads model files into the native render session in two ways: ReplaceNativeSourceAsync swaps one
 * session source for a newly prepared file, and LoadNativeSourcesAsync loads a batch of paths that
 * are either appended or replace the session. Both share the window's _conversionCts. Each new
 * load cancels and disposes the previous one, and callbacks and cleanup check by reference that
 * their token source is still current before they touch shared UI state. In a batch, IFC files are
 * checked against the cache, precounted, served or planned for conversion, and each valid file
 * runs an optional preview pipeline plus an exact pipeline. Finished sources are pushed into the
 * session on the UI thread as they arrive, and artifacts of sources that never enter the session
 * are deleted in the end.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.ModelGeometry.Scene;

namespace LorviTix;

public partial class MainWindow
{
    /// <summary>
    /// Prepares the file at path as a replacement for source and swaps it in at the same position
    /// in _nativeSources. The new models reuse the slots of source's models. The old source's
    /// artifact is queued for cleanup only after the swap. On failure or cancellation the existing
    /// model stays and the prepared artifact is deleted in finally. Progress is shown as a single
    /// status row, so every status call uses row 0.
    /// </summary>
    private async Task ReplaceNativeSourceAsync(NativeSessionSource source, string path)
    {
        // If the user declines to interrupt a running load, the method returns before it touches
        // the token source, the cursor or the status.
        if (!ConfirmInterruptRunningLoad(true))
        {
            return;
        }

        // The previous load is cancelled and disposed before the new token source is published.
        // That load's progress callbacks and finally block then see a different _conversionCts and
        // leave shared state alone.
        _conversionCts?.Cancel();
        _conversionCts?.Dispose();
        // Kept in a local as well as in the field. The progress callback and finally compare the
        // field with this local by reference to tell whether a newer load has taken over.
        CancellationTokenSource conversionCts = new();
        _conversionCts = conversionCts;
        // Holds the prepared source until the session owns it. It is set back to null at the end
        // of the try, so finally deletes its artifact only when the swap did not complete.
        NativeSessionSource? replacement = null;

        if (btnCancelLoad is not null)
        {
            btnCancelLoad.IsEnabled = true;
            btnCancelLoad.Visibility = Visibility.Visible;
        }

        LoadStatusSession loadStatus =
            BeginLoadStatus([path], "Vervangen");
        Mouse.OverrideCursor = Cursors.Wait;
        bool replaceCancelled = false;
        try
        {
            // The source must still be in the session before any conversion work starts. Otherwise
            // the replace fails with a message, the row is marked failed and nothing is prepared.
            int index = _nativeSources.FindIndex(candidate => candidate.Id == source.Id);
            if (index < 0)
            {
                throw new InvalidOperationException("Het geselecteerde model staat niet meer in de sessie.");
            }

            // Only .ifc and .ifczip files go through conversion. For other files the row's
            // conversion part is set to load 100 up front, while IFC files report their own phases
            // through the callback below.
            if (!IsIfcModelPath(path))
            {
                TrackLoadProgress(
                    loadStatus,
                    0,
                    new ConverterProcessService.ProgressUpdate("load", 100, "", false));
            }

            // Index 0 of a total of 1 matches the single status row. The slot array taken from
            // source's models lets the new models take over the old models' slots.
            replacement = await PrepareNativeSourceAsync(
                path,
                0,
                1,
                [.. source.Models.Select(model => model.Slot)],
                conversionCts.Token,
                conversionProgress: update =>
                {
                    // Updates from a load that a newer one has superseded are dropped, so they
                    // cannot move this window's status.
                    if (!ReferenceEquals(_conversionCts, conversionCts))
                    {
                        return;
                    }

                    LoadStatusRow row = loadStatus.Rows[0];
                    // The exact conversion counts as finished on a cache hit, or when the write
                    // phase reaches 100. The row's job is then marked finished and its load step
                    // is shown as complete.
                    bool preciseComplete = update.IsCacheHit ||
                        (update.Phase.Equals("write", StringComparison.Ordinal) &&
                         update.Percent >= 100);
                    // The row's exact job is marked started once, on the first update that is not
                    // a cache hit, and never again while it is active or after it has converted.
                    if (!update.IsCacheHit && !row.ExactJobActive && !row.ExactConverted)
                    {
                        MarkLoadJobStarted(loadStatus, 0, preview: false);
                    }

                    TrackLoadProgress(loadStatus, 0, update);
                    if (preciseComplete)
                    {
                        MarkLoadJobFinished(loadStatus, 0, preview: false);
                        TrackLoadProgress(
                            loadStatus,
                            0,
                            new ConverterProcessService.ProgressUpdate("load", 100, "", false));
                    }

                    // Conversion fills at most 94 percent of the overall bar, and the last part is
                    // set once the session has applied the model. For example, 50 gives 50*94/100
                    // = 47, and a cache hit jumps straight to 94.
                    int percent = update.IsCacheHit
                        ? 94
                        : Math.Clamp(update.Percent * 94 / 100, 0, 94);
                    // Math.Max keeps the overall bar from moving backward when a later phase
                    // reports a lower percent.
                    loadStatus.OverallPercent = Math.Max(
                        loadStatus.OverallPercent,
                        percent);
                    QueueLoadStatusRefresh();
                });

            // Checked again after the await, because the session list can change while the
            // conversion runs. The index found before the await may no longer point at source.
            index = _nativeSources.FindIndex(candidate => candidate.Id == source.Id);
            if (index < 0)
            {
                throw new InvalidOperationException("De modelsessie is tijdens het vervangen gewijzigd.");
            }

            // The replacement's saved workstand is restored only when the session holds just this
            // one source. With more sources the federation view stays as it is, and the message
            // below says why.
            bool restoreWorkstand = _nativeSources.Count == 1;
            _nativeSources[index] = replacement;
            if (restoreWorkstand && replacement.Workstand is not null)
            {
                _pendingWorkstandRestore = new(replacement.Id, replacement.Workstand);
            }
            else if (restoreWorkstand && !string.IsNullOrWhiteSpace(replacement.WorkstandWarning))
            {
                _pendingWorkstandNotice =
                    "Model geladen; opgeslagen werkstand overgeslagen: " + replacement.WorkstandWarning;
            }

            ApplyNativeSession(restoreWorkstand, true);
            loadStatus.OverallPercent = 100;
            SetLoadEngineInfo(
                loadStatus,
                0,
                replacement.EngineNote,
                replacement.EngineDetail);
            MarkLoadDone(loadStatus, 0);
            // The old source's artifact is queued for cleanup only now that the new source has
            // taken its place in the session.
            QueueArtifactCleanup([source]);
            AddRecent(path, replacement.DisplayName);
            // Selection moves to the first slot of the new source, or becomes null when it has no
            // models.
            _selectedModelSlot = replacement.Models.FirstOrDefault()?.Slot;
            UpdateNativeSaveName();
            SyncActiveProjectFromSession();
            string message = $"{source.DisplayName} is vervangen door {replacement.DisplayName}.";
            // The skipped-workstand note is added only when the workstand was not restored and the
            // replacement actually carried a workstand or a workstand warning.
            if (!restoreWorkstand &&
                (replacement.Workstand is not null ||
                 !string.IsNullOrWhiteSpace(replacement.WorkstandWarning)))
            {
                message +=
                    " De opgeslagen werkstand is niet toegepast zodat de huidige federatieview behouden blijft.";
            }

            if (!string.IsNullOrWhiteSpace(replacement.IdentityWarning))
            {
                message += " " + replacement.IdentityWarning;
            }

            if (!string.IsNullOrWhiteSpace(replacement.GeometryWarning))
            {
                message += " " + replacement.GeometryWarning;
            }

            if (!string.IsNullOrWhiteSpace(replacement.DisplayNote))
            {
                message += " " + replacement.DisplayNote;
            }

            // For IFC files, the warning from OwnEngineForLoad is appended when that call returns
            // false and gives a warning.
            if (IsIfcModelPath(path) &&
                !OwnEngineForLoad(out string? engineWarning) &&
                engineWarning is not null)
            {
                message += " " + engineWarning;
            }

            SetSessionStatus(
                message,
                false,
                null,
                warning: !string.IsNullOrWhiteSpace(replacement.GeometryWarning));
            // From here on the session owns the artifact, so finally must not delete it.
            replacement = null;
        }
        catch (OperationCanceledException) when (conversionCts.IsCancellationRequested)
        {
            // Only cancellation of this load's own token lands here. Any other
            // OperationCanceledException falls through to the general catch and marks the row
            // failed. In both cases the retry path is offered only if the file still exists.
            replaceCancelled = true;
            SetSessionStatus(
                "Vervangen geannuleerd; het bestaande model is behouden.",
                false,
                File.Exists(path) ? [path] : null);
        }
        catch (Exception exception)
        {
            MarkLoadFailed(loadStatus, 0, exception.Message);
            SetSessionStatus(
                $"Vervangen mislukt; het bestaande model is behouden. {exception.Message}",
                false,
                File.Exists(path) ? [path] : null,
                warning: true);
        }
        finally
        {
            // A non-null value here means the swap did not complete, so nothing in the session
            // refers to this artifact.
            if (replacement is not null)
            {
                DeleteOwnedArtifact(replacement.Artifact);
            }

            Mouse.OverrideCursor = null;
            // Only the load that still owns _conversionCts clears it, hides the cancel button and
            // ends the status. A superseded load leaves the newer load's state alone.
            if (ReferenceEquals(_conversionCts, conversionCts))
            {
                _conversionCts = null;
                conversionCts.Dispose();
                if (btnCancelLoad is not null)
                {
                    btnCancelLoad.Visibility = Visibility.Collapsed;
                }

                EndLoadStatus(loadStatus, replaceCancelled);
                if (!replaceCancelled)
                {
                    RefreshMeasureSnapPreparationStatus();
                }
            }

            // The mode hint is reset whether or not this load is still the current one.
            if (modeHint != null)
            {
                modeHint.Text = "native GPU-render";
            }
        }
    }

    /// <summary>
    /// Loads paths as one batch. When replaceSession is true, the session's sources of other files
    /// leave when the first new model is shown. Returns false only when there is nothing to load or
    /// the user declines to interrupt a running load. Otherwise it returns true, even when every
    /// file fails, because failures are reported through the status instead.
    /// </summary>
    private async Task<bool> LoadNativeSourcesAsync(
        IReadOnlyList<string> paths,
        bool replaceSession)
    {
        if (paths is null || paths.Count == 0)
        {
            return false;
        }

        if (!ConfirmInterruptRunningLoad(replaceSession))
        {
            return false;
        }

        // As in the single replace, the previous load is cancelled and disposed before this one's
        // token source is published.
        _conversionCts?.Cancel();
        _conversionCts?.Dispose();
        CancellationTokenSource conversionCts = new();
        _conversionCts = conversionCts;
        // Removal marks from an earlier load are cleared, so only files the user removes during
        // this batch are dropped.
        _removedDuringLoad.Clear();
        CancellationToken token = conversionCts.Token;
        if (btnCancelLoad is not null)
        {
            btnCancelLoad.IsEnabled = true;
            btnCancelLoad.Visibility = Visibility.Visible;
        }

        LoadStatusSession loadStatus = BeginLoadStatus(paths, "Laden");
        Mouse.OverrideCursor = Cursors.Wait;
        _pendingWorkstandRestore = null;
        _pendingWorkstandNotice = null;
        Stopwatch batchClock = Stopwatch.StartNew();
        // The arrays below are indexed by position in paths. normalizedPaths stays null for an
        // entry that failed validation, and every later loop skips null entries. sourceLengths
        // orders the conversion queue, batchWeights weighs the progress bar, and batchPercents
        // holds each entry's progress, which only rises.
        List<(string Path, string Reason)> failed = [];
        List<string> completionNotes = [];
        bool ownEngine = OwnEngineForLoad(out string? ownEngineWarning);
        if (ownEngineWarning is not null)
        {
            completionNotes.Add(ownEngineWarning);
        }

        List<string> workstandSkipped = [];
        HashSet<string> seenPaths = new(StringComparer.OrdinalIgnoreCase);
        string?[] normalizedPaths = new string?[paths.Count];
        long[] sourceLengths = new long[paths.Count];
        int[] batchPercents = new int[paths.Count];
        long[] batchWeights = [.. Enumerable.Repeat(1L, paths.Count)];
        bool[] previewPlanned = new bool[paths.Count];
        // These maps exist only for IFC entries. probeTasks checks the cache, and coldArtifacts is
        // settled with the exact artifact by the hit pass or the planner. previewArtifacts exists
        // only for files large enough for a preview.
        Dictionary<int, Task<ConverterProcessService.CacheProbe>> probeTasks = [];
        Dictionary<int, TaskCompletionSource<ConverterProcessService.GalnetraArtifact>> coldArtifacts = [];
        Dictionary<int, TaskCompletionSource<ConverterProcessService.GalnetraArtifact>> previewArtifacts = [];
        Dictionary<int, Task<NativeSessionSource>> previewStages = [];
        // Maps each preparation task to its entry and stage, so the loop can tell a preview result
        // from an exact one and finally can clean up the artifact of every task.
        Dictionary<Task<NativeSessionSource>, (int Index, bool IsPreview)> pipelines = [];
        List<NativeSessionSource> shownSources = [];
        // shownIds holds the sources that entered the session in this batch. batchIndexById maps a
        // source Id back to its entry, and exactShown marks entries whose exact model has arrived,
        // so a later preview for them is discarded.
        HashSet<Guid> shownIds = [];
        Dictionary<Guid, int> batchIndexById = [];
        HashSet<int> exactShown = [];
        // Only the latest show task is kept. Each show walks every source collected so far and
        // skips those already in shownIds, so the last one covers all arrivals.
        Task lastShow = Task.CompletedTask;
        // Maps an entry to the reason its preview stays visible instead of the exact model. Its
        // keys also keep those previews out of promotion, rebinding and CurrentBatchPreviews.
        Dictionary<int, string> previewOnly = [];
        Task? coldQueue = null;
        ParallelismCapacity? batchCapacity = null;
        int validCount = 0;
        int visibleEvents = 0;
        bool restoreWorkstand = false;
        using SemaphoreSlim parseSlots = new(2, 2); // Zelfst. per batch: geen globale vastlegging
        // Sources already logged as visible, so each one is logged, marked done and added to
        // recents once. While it is empty, a replace still fits the camera on bind.
        HashSet<Guid> visibleLogged = [];
        // Set by both the success path and the cancel branch. Only other exceptions leave it
        // false, and finally then cancels background work and marks leftover previews as aborted.
        bool finishedNormally = false;

        void RecordBatchEvent(
            string kind,
            string? sourcePath,
            object? detail = null)
        {
            // Every event carries the milliseconds since the batch started, so timings of all
            // files share one clock.
            LoadTimingLog.Append(kind, sourcePath, batchClock.Elapsed.TotalMilliseconds, detail);
        }

        void RefreshBatchStatus()
        {
            // WeightedProgressPerMille yields per mille, which is divided by 10 to give a percent. For
            // example, 873.6 rounds to 874, then 874/10 gives 87.
            int overall = Math.Clamp(
                (int)Math.Round(WeightedProgressPerMille(
                    normalizedPaths,
                    batchPercents,
                    batchWeights)) / 10,
                0,
                100);
            // Math.Max keeps the overall bar from moving backward when weights or per-file
            // percents change the weighted sum.
            loadStatus.OverallPercent = Math.Max(loadStatus.OverallPercent, overall);
            QueueLoadStatusRefresh();
        }

        void ProjectBatchPhase(
            int index,
            ConverterProcessService.ProgressUpdate update,
            bool isPreview)
        {
            // Updates from a batch that a newer load has superseded are dropped.
            if (!ReferenceEquals(_conversionCts, conversionCts))
            {
                return;
            }

            // For an exact stage, write, cache or complete at 100 ends the conversion. Preview
            // updates never mark the exact job finished unless they report a cache hit.
            bool preciseComplete = update.IsCacheHit ||
                (!isPreview &&
                 (update.Phase.Equals("write", StringComparison.Ordinal) ||
                  update.Phase.Equals("cache", StringComparison.Ordinal) ||
                  update.Phase.Equals("complete", StringComparison.Ordinal)) &&
                 update.Percent >= 100);
            if (!update.IsCacheHit &&
                !isPreview &&
                !loadStatus.Rows[index].ExactJobActive &&
                !loadStatus.Rows[index].ExactConverted)
            {
                MarkLoadJobStarted(loadStatus, index, preview: false);
            }

            TrackLoadProgress(loadStatus, index, update, isPreview);
            if (preciseComplete)
            {
                MarkLoadJobFinished(loadStatus, index, preview: false);
                TrackLoadProgress(
                    loadStatus,
                    index,
                    new ConverterProcessService.ProgressUpdate("load", 100, "", false));
            }

            // Uses the same 94 cap as the single replace. An entry reaches 100 only when its
            // source is handed to the session or it fails. For example, 80 gives 80*94/100 = 75 by
            // integer division.
            int overall = update.IsCacheHit
                ? 94
                : Math.Clamp(update.Percent * 94 / 100, 0, 94);
            // A preview stage and an exact stage report to the same entry, and Math.Max keeps the
            // higher of the two.
            batchPercents[index] = Math.Max(batchPercents[index], overall);
            RefreshBatchStatus();
        }

        Task StartBatchCatalogAsync()
        {
            // Created lazily once per batch and reused for the batch-done telemetry.
            batchCapacity ??= ParallelismPlanner.ForImport();
            List<Task>? batchTasks = null;
            if (ConverterProcessService.OpeningPrecountEnabled)
            {
                batchTasks = [];
                // CompareExchange with the same value and comparand reads the shared field
                // atomically without changing it.
                int livePressure = (int)Interlocked.CompareExchange(ref CatalogPressureModes, 0, 0);
                for (int i = 0; i < paths.Count; i++)
                {
                    if (!exactShown.Contains(i) &&
                        normalizedPaths[i] is string path &&
                        probeTasks.ContainsKey(i) &&
                        probeTasks[i].IsCompletedSuccessfully &&
                        probeTasks[i].Result.Kind != ConverterProcessService.CacheStatus.Hit)
                    {
                        Task matcherTask =
                            ConverterProcessService.PrecountOpeningsAsync(path, false, livePressure, token);
                        batchTasks.Add(matcherTask);
                        _ = FileMemoryTelemetry.SampleAsync(
                            ConverterProcessService.OpeningPrecountTelemetryClient,
                            FileMemoryTelemetry.PhaseOpeningPrecountCompleted,
                            matcherTask,
                            onlyIfSlow: true);
                    }
                }
            }

            // Continuations for probes not known to be hits are put in front, in ascending
            // QueueWeight of the file size. Each one runs only if its probe ran to completion, and
            // on a miss it returns a precount task, so these items are Task<Task>. With precount
            // disabled, batchTasks stays null, nothing is added and the waiter gets an empty
            // array.
            batchTasks?.InsertRange(0, probeTasks
                .Where(pair => !probeTasks[pair.Key].IsCompletedSuccessfully ||
                               probeTasks[pair.Key].Result.Kind !=
                               ConverterProcessService.CacheStatus.Hit)
                .OrderBy(pair => ConverterProcessService.QueueWeight(sourceLengths[pair.Key]))
                .Select(candidate =>
                {
                    var (candidateIndex, candidateProbe) = candidate;
                    return candidateProbe.ContinueWith(completed =>
                    {
                        if (completed.IsCompletedSuccessfully &&
                            completed.Result.Kind != ConverterProcessService.CacheStatus.Hit &&
                            normalizedPaths[candidateIndex] is string path)
                        {
                            return ConverterProcessService.PrecountOpeningsAsync(path, ownEngine, 0, token);
                        }

                        return Task.CompletedTask;
                    }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
                }));

            return ServeHitsThenPlanMissesAsync([.. batchTasks ?? []]);
        }

        // Once the matcher tasks and the probes are done, the cache hits are served in queue order;
        // the misses then go through the batch planner (NativeSessionLoad), which settles every
        // completion still open, also on failure or cancellation.
        async Task ServeHitsThenPlanMissesAsync(Task[] matcherTasks)
        {
            try
            {
                // Task<Task> items are unwrapped, so the wait covers the precount itself and not
                // just its start. A continuation cancelled because its probe failed makes WhenAll
                // throw, and the catch below absorbs that.
                await Task.WhenAll(matcherTasks.Select(task => task is Task<Task> outer ? outer.Unwrap() : task));
            }
            catch (Exception)
            {
                // A failed matcher task only loses its opening count.
            }
            // Probes are handled one at a time in ascending QueueWeight. ToArray takes a snapshot
            // of the dictionary before the awaits.
            foreach ((int index, Task<ConverterProcessService.CacheProbe> probe) in probeTasks
                .OrderBy(pair => ConverterProcessService.QueueWeight(sourceLengths[pair.Key])).ToArray())
            {
                try
                {
                    // Only a valid probe result is loaded here. For any other result the file's
                    // completion is left open for the planner. TrySetResult and TrySetException
                    // leave an already settled completion as it is.
                    if ((await probe).IsValid)
                        coldArtifacts[index].TrySetResult(await LoadIfcArtifactForNativeAsync(
                            normalizedPaths[index]!, index, paths.Count, ownEngine, token,
                            update => ProjectBatchPhase(index, update, false), probe.Result));
                }
                catch (Exception ex)
                {
                    // A failed probe or hit fails its own file; the planner leaves it alone.
                    coldArtifacts[index].TrySetException(ex);
                }
            }
            // The planner gets the batch's shared arrays and dictionaries as references. The
            // completions it settles are the same ones the exact and preview pipelines are
            // awaiting.
            await new NativeSessionLoad
            {
                request = (this, paths),
                token = token,
                loadStatus = loadStatus,
                batchClock = batchClock,
                ownEngine = ownEngine,
                normalizedPaths = normalizedPaths,
                sourceLengths = sourceLengths,
                batchWeights = batchWeights,
                previewPlanned = previewPlanned,
                probeTasks = probeTasks,
                coldArtifacts = coldArtifacts,
                previewArtifacts = previewArtifacts,
                projectBatchPhase = ProjectBatchPhase,
            }.PrepareNativeSessionLoadsAsync();
        }

        void MarkBatchPreviewVisible(int index, NativeSessionSource source, string reason)
        {
            // The reason is stored first, so CurrentBatchPreviews no longer lists this source and
            // later passes do not mark it again.
            previewOnly[index] = reason;
            MarkLoadPreviewOnly(loadStatus, index, reason);
            RelabelPreviewModels(source, PreviewOnlyLabel);
            RecordBatchEvent("preview", normalizedPaths[index], new
            {
                mode = "preview-only",
                sequence = Interlocked.Increment(ref visibleEvents),
                totalVisibleRuns = validCount
            });
        }

        // Runs at Send priority on the UI thread so the session list and renderer update before
        // other queued UI work. The loop goes on without it; the batch's end awaits the last one.
        async Task ShowBatchSourcesAsync()
        {
            // The latency scan is begun inside the UI call and reported once: as rejected on an
            // exception, otherwise as completed. If the scan was never begun, a fresh one is begun
            // for the report.
            RenderScan latencyScan = null;
            bool latencyReported = false;
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    latencyScan = RenderCoordinationTelemetry.BeginScan(_nativeSources.Count);
                    // A replace takes the previous session's sources of other files out when its
                    // first model enters. They are queued for cleanup, so a failed load can still
                    // put them back.
                    if (replaceSession && shownIds.Count == 0)
                    {
                        // This happens only on the first show of a replace, while shownIds is
                        // still empty. Sources whose path is in this batch stay here and are
                        // swapped in place by path below.
                        NativeSessionSource[] leaving = [.. _nativeSources.Where(existing =>
                            !normalizedPaths.Contains(existing.OriginalPath, StringComparer.OrdinalIgnoreCase))];
                        _nativeSources.RemoveAll(leaving.Contains);
                        QueueArtifactCleanup(leaving);
                    }

                    for (int i = 0; i < shownSources.Count; i++)
                    {
                        NativeSessionSource source = shownSources[i];
                        // Each source enters the session once, on the first show after it arrives.
                        if (!shownIds.Add(source.Id))
                        {
                            continue;
                        }

                        // A source with the same path already in the session is swapped at its
                        // position, so session order is kept. That can be an earlier preview, or
                        // in a replace the previous model of that file.
                        NativeSessionSource? oldSource = _nativeSources
                            .FirstOrDefault(existing => string.Equals(
                                existing.OriginalPath,
                                source.OriginalPath,
                                StringComparison.OrdinalIgnoreCase));
                        // The exact model replacing a preview: the old preview is relabeled as
                        // pending before the new source takes its place and it is cleaned up.
                        bool promoting = !previewOnly.ContainsKey(batchIndexById[source.Id]) &&
                                         oldSource?.IsPreview == true;
                        if (oldSource is not null)
                        {
                            if (promoting)
                            {
                                RelabelPreviewModels(oldSource, PreviewPendingLabel);
                            }

                            // The old source's artifact is queued for cleanup only after the new
                            // source has taken its index.
                            _nativeSources[_nativeSources.IndexOf(oldSource)] = source;
                            QueueArtifactCleanup([oldSource]);
                        }
                        else
                        {
                            // A file with no source in the session yet is appended at the end.
                            _nativeSources.Add(source);
                        }

                        // A replace by one file restores its saved workstand once it is bound.
                        // Otherwise the skipped workstand is named in the completion note.
                        if (restoreWorkstand && source.Workstand is not null)
                        {
                            _pendingWorkstandRestore = new(source.Id, source.Workstand);
                        }
                        else if (restoreWorkstand && !string.IsNullOrWhiteSpace(source.WorkstandWarning))
                        {
                            _pendingWorkstandNotice =
                                "Model geladen; opgeslagen werkstand overgeslagen: " + source.WorkstandWarning;
                        }
                        else if (source.Workstand is not null)
                        {
                            workstandSkipped.Add(source.DisplayName);
                        }
                    }

                    // The exact sources are bound in batch order only when at least one exact
                    // model exists. When appending, binding also waits until every shown source is
                    // exact. A replace fits the camera on the batch's first bind only.
                    if (previewOnly.Count < shownSources.Count &&
                        (replaceSession ||
                         _nativeSources.Where(source => shownIds.Contains(source.Id)).All(source => !source.IsPreview)))
                    {
                        // Preview-only entries are left out. Their sources stay in the session
                        // with the preview-only label but are not rebound here.
                        NativeSessionSource[] exact = [.. shownSources
                            .Where(source => !previewOnly.ContainsKey(batchIndexById[source.Id]))
                            .OrderBy(source => batchIndexById[source.Id])];
                        MainWindow.TraceRenderInitCheckpoint($"binding exact batch source(s): {string.Join(", ", exact.Select(s => s.DisplayName))}");
                        SetLoadStage(loadStatus, "verbinden bij volgorde");
                        ApplyNativeSessionBatch(exact, restoreCamera: replaceSession && visibleLogged.Count == 0, false, true);
                        MainWindow.TraceRenderInitCheckpoint($"exact batch source(s) completed: {string.Join(", ", exact.Select(s => s.DisplayName))}");
                    }

                    RecordBatchEvent("session", null, new
                    {
                        sequence = Interlocked.Increment(ref visibleEvents),
                        appended = shownSources.Count,
                        sources = _nativeSources.Count
                    });
                }
                catch (Exception ex)
                {
                    // Logged and reported as rejected, then rethrown to whoever awaits this show
                    // task. At the batch end that is the wait on the last show.
                    RecordBatchEvent("session-catch", "", new
                    {
                        kind = ex.GetType().FullName,
                        message = ex.Message
                    });
                    RenderCoordinationTelemetry.ReportScanRejected(
                        latencyScan ?? RenderCoordinationTelemetry.BeginScan(_nativeSources.Count),
                        "session-catch");
                    latencyReported = true;
                    throw;
                }
                finally
                {
                    if (!latencyReported)
                    {
                        RenderCoordinationTelemetry.ReportScanCompleted(
                            latencyScan ?? RenderCoordinationTelemetry.BeginScan(_nativeSources.Count));
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Send);
        }

        // Parses one artifact (or, without one, the file in place) into a session source. At most
        // two parses run at once per batch.
        async Task<NativeSessionSource> PrepareBatchSourceAsync(
            int index,
            string sourcePath,
            ConverterProcessService.GalnetraArtifact? artifact,
            bool isPreview)
        {
            // The wait is outside the try, so a cancellation while waiting does not release a slot
            // it never took.
            await parseSlots.WaitAsync(token);
            try
            {
                // An exact model takes the slots of its file's preview, so it replaces it in place.
                return await PrepareNativeSourceAsync(
                    sourcePath, index, paths.Count,
                    isPreview ? null : FindReusablePreview(sourcePath)?.Models.Select(model => model.Slot).ToArray(),
                    token, artifact,
                    openingPreview: isPreview,
                    conversionProgress: update => ProjectBatchPhase(index, update, isPreview));
            }
            finally
            {
                // Released on success, failure and cancellation, so a failed parse does not block
                // the batch's other files.
                parseSlots.Release();
            }
        }

        // A preview that never ran resolves to null and gives no source (the loop skips null),
        // instead of loading the whole file a second time under the preview label.
        async Task<NativeSessionSource> ResolvePreviewAsync(int index, string sourcePath) =>
            await previewArtifacts[index].Task is { } preview
                ? await PrepareBatchSourceAsync(index, sourcePath, preview, true)
                : null!;

        // Entries without a cold completion are the non-IFC files, and they are parsed from the
        // file itself with a null artifact. For IFC entries this waits until the hit pass or the
        // planner settles the completion, and a failed completion throws here.
        async Task<NativeSessionSource> ResolveExactAsync(int index, string sourcePath) =>
            await PrepareBatchSourceAsync(
                index,
                sourcePath,
                coldArtifacts.TryGetValue(index, out var cold) ? await cold.Task : null,
                false);

        // A preview of this file that is still in the session and can stand in for it.
        NativeSessionSource? FindReusablePreview(string fullPath) =>
            _nativeSources.FirstOrDefault(source => source.IsPreview &&
                string.Equals(source.OriginalPath, fullPath, StringComparison.OrdinalIgnoreCase));

        // Previews this batch put in the session that are still waiting for their exact model.
        NativeSessionSource[] CurrentBatchPreviews() => [.. _nativeSources
            .Where(source => source.IsPreview && shownIds.Contains(source.Id) &&
                             !previewOnly.ContainsKey(batchIndexById[source.Id]))];

        // Counts this batch's sources still in the session. Sources that were removed, or replaced
        // by a later source of the same path, no longer count.
        int CurrentBatchLoadCount() => _nativeSources.Count(source => shownIds.Contains(source.Id));

        // True while no newer load has replaced this batch's token source.
        bool IsCurrentBatch() => ReferenceEquals(_conversionCts, conversionCts);

        // Binds the batch sources into the 3D view and logs each newly visible one.
        void ApplyNativeSessionBatch(
            NativeSessionSource[] sources,
            bool restoreCamera,
            bool carryUserMarks,
            bool markLoaded)
        {
            // ApplyNativeSession runs first. Each source is then logged only once, and
            // visibleLogged skips those an earlier bind already logged.
            ApplyNativeSession(restoreCamera, carryUserMarks);
            foreach (NativeSessionSource source in sources)
            {
                int index = batchIndexById[source.Id];
                if (!visibleLogged.Add(source.Id))
                {
                    continue;
                }

                // The mode tells an exact model that followed a preview stage, found through
                // previewStages, from one loaded without a preview. The artifact field tells a
                // session-temporary artifact from a cached one.
                RecordBatchEvent("model-visible", source.OriginalPath, new
                {
                    kind = source.IsPreview ? "voorvertoning" : "exact",
                    mode = source.IsPreview
                        ? "voorvertoning"
                        : previewStages.ContainsKey(index) ? "exact-na-voorvertoning" : "exact",
                    sessionIndex = _nativeSources.IndexOf(source),
                    slots = source.Models.Select(model => model.Slot).ToArray(),
                    cameraFit = restoreCamera,
                    artifact = source.Artifact.DeleteWhenSessionEnds ? "sessie-tijdelijk" : "cache",
                    artifactFile = Path.GetFileName(source.Artifact.GalnetraPath),
                    sequence = Interlocked.Increment(ref visibleEvents)
                });
                // Only exact sources mark the row done and go into the recent list. A preview
                // leaves its row open for the exact model.
                if (markLoaded && !source.IsPreview)
                {
                    MarkLoadDone(loadStatus, index);
                    AddRecent(source.OriginalPath, source.DisplayName);
                }
            }
        }

        try
        {
            // Each failed check records the reason for the summary and marks the row, then leaves
            // normalizedPaths[i] null so no later step touches the entry.
            for (int i = 0; i < paths.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                string sourcePath = paths[i];
                string fullPath;
                try
                {
                    fullPath = Path.GetFullPath(sourcePath);
                }
                catch (Exception ex) when (
                    ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    failed.Add((sourcePath, "ongeldig bestandspad"));
                    MarkLoadFailed(loadStatus, i, "ongeldig bestandspad");
                    continue;
                }

                // Duplicates are compared after GetFullPath and without regard to case, so
                // "C:\M\a.ifc" and "c:\m\A.IFC" count as one file. The first occurrence is kept.
                if (!seenPaths.Add(fullPath))
                {
                    failed.Add((fullPath, "dit bronbestand staat dubbel in de selectie"));
                    MarkLoadFailed(loadStatus, i, "dubbel in selectie");
                    continue;
                }

                if (Directory.Exists(fullPath))
                {
                    failed.Add((fullPath, "mappen worden niet ondersteund"));
                    MarkLoadFailed(loadStatus, i, "mappen niet ondersteund");
                    continue;
                }

                if (!File.Exists(fullPath))
                {
                    failed.Add((fullPath, "bestand bestaat niet meer"));
                    MarkLoadFailed(loadStatus, i, "bestand ontbreekt");
                    continue;
                }

                if (!IsSupportedNativeModelPath(fullPath))
                {
                    failed.Add((fullPath, "ondersteund: .ifc, .ifczip, .galnetra en .brivato"));
                    MarkLoadFailed(loadStatus, i, "niet ondersteund bestandstype");
                    continue;
                }

                // When appending, a file already loaded as an exact model is rejected. A preview
                // of it does not block, so a retry can promote a preview-only model.
                if (!replaceSession &&
                    _nativeSources.Any(s => !s.IsPreview && string.Equals(
                        s.OriginalPath,
                        fullPath,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    failed.Add((fullPath, "dit bronbestand is al geladen"));
                    MarkLoadFailed(loadStatus, i, "al geladen");
                    continue;
                }

                try
                {
                    // An empty file counts as 1 byte, so every valid entry has a nonzero weight.
                    // An .ifczip weighs four times its size, so a 5,000,000-byte archive weighs
                    // 20,000,000. checked turns an overflow into the catch below, which caps the
                    // weight at long.MaxValue / 4.
                    long sourceLength = Math.Max(1L, new FileInfo(fullPath).Length);
                    sourceLengths[i] = sourceLength;
                    batchWeights[i] = Path.GetExtension(fullPath)
                        .Equals(".ifczip", StringComparison.OrdinalIgnoreCase)
                        ? checked(sourceLength * 4)
                        : sourceLength;
                }
                catch (OverflowException)
                {
                    batchWeights[i] = long.MaxValue / 4;
                }
                normalizedPaths[i] = fullPath;
            }

            // Bepaal de werkstandpas alleen op basis van geldige bronmodellen.
            validCount = normalizedPaths.Count(path => path is not null);
            // The workstand is restored only when a replace ends up with exactly one valid file.
            // With more files, skipped workstands are named in the completion note.
            restoreWorkstand = replaceSession && validCount == 1;
            for (int i = 0; i < paths.Count; i++)
            {
                string? sourcePath = normalizedPaths[i];
                // Only .ifc and .ifczip entries get a cache probe and completions. Other supported
                // files are parsed directly by their exact pipeline.
                if (sourcePath is not null && IsIfcModelPath(sourcePath))
                {
                    if (!probeTasks.ContainsKey(i))
                    {
                        probeTasks[i] = ConverterProcessService.ProbeCacheAsync(sourcePath, ownEngine, token);
                    }

                    // RunContinuationsAsynchronously keeps the code awaiting these completions
                    // from running inline on the thread that settles them, such as the planner's.
                    coldArtifacts[i] = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Files below MinimumPreviewSourceBytes get no preview completion, so only
                    // their exact pipeline is started below.
                    if (sourceLengths[i] >= MinimumPreviewSourceBytes)
                    {
                        previewArtifacts[i] = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    }
                }
            }

            // The catalog task runs alongside the pipelines and is awaited in finally. Without IFC
            // entries there is nothing to convert.
            if (probeTasks.Count > 0)
            {
                coldQueue = StartBatchCatalogAsync();
            }
            else
            {
                loadStatus.IdleText = "geen conversie nodig";
            }

            // Shows the starting weighted bar before any pipeline reports progress.
            RefreshBatchStatus();
            for (int i = 0; i < paths.Count; i++)
            {
                if (normalizedPaths[i] is not string sourcePath)
                {
                    continue;
                }

                // The preview pipeline and the exact pipeline of an entry run at the same time.
                // parseSlots limits how many of them parse at once across the batch.
                if (previewArtifacts.ContainsKey(i))
                {
                    Task<NativeSessionSource> previewTask = ResolvePreviewAsync(i, sourcePath);
                    previewStages[i] = previewTask;
                    pipelines[previewTask] = (i, IsPreview: true);
                }

                pipelines[ResolveExactAsync(i, sourcePath)] = (i, IsPreview: false);
            }

            List<Task<NativeSessionSource>> pending = [.. pipelines.Keys];
            // Results are handled in completion order. The loop does not wait for the UI show it
            // starts, so it can take the next result at once.
            while (pending.Count > 0)
            {
                Task<NativeSessionSource> completed = await Task.WhenAny(pending);
                pending.Remove(completed);
                // Cancellation is checked after each completion, so a result that arrives after a
                // cancel is not shown. Its artifact is deleted in finally, because its Id is not
                // in shownIds.
                token.ThrowIfCancellationRequested();

                (int index, bool isPreview) = pipelines[completed];
                string fullPath = normalizedPaths[index]!;
                NativeSessionSource? source;
                try
                {
                    source = await completed;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (isPreview)
                {
                    // A failed preview only adds a note. The entry's exact pipeline is still
                    // pending, so the loop goes on, and the entry's progress stays open.
                    completionNotes.Add(
                        Path.GetFileName(fullPath) + ": snelle voorvertoning niet beschikbaar (" +
                        ex.Message.TrimEnd('.') + ").");
                    RecordBatchEvent(
                        "preview-failed",
                        fullPath,
                        new { kind = ex.GetType().Name, run = validCount });
                    MarkLoadPreviewFailed(loadStatus, index);
                    ProjectBatchPhase(
                        index,
                        new ConverterProcessService.ProgressUpdate(
                            "failed",
                            100,
                            "voorvertoning mislukt, exact model volgt",
                            false),
                        isPreview: true);
                    continue;
                }
                catch (Exception ex)
                {
                    // A failed exact stage falls back to a preview of the same file already in the
                    // session, which then stays visible as preview-only with the error as its
                    // reason. Without such a preview, the entry ends at 100 and is marked removed
                    // if the user removed it during the load, otherwise failed.
                    NativeSessionSource? fallbackPreview =
                        FindReusablePreview(fullPath);
                    if (fallbackPreview is not null)
                    {
                        MarkBatchPreviewVisible(index, fallbackPreview, ex.Message.TrimEnd('.'));
                    }
                    else
                    {
                        batchPercents[index] = 100;
                        if (_removedDuringLoad.Contains(fullPath))
                        {
                            // Niet falen: het gebruikersbesluit geldt.
                            MarkLoadRemoved(loadStatus, index);
                        }
                        else
                        {
                            failed.Add((fullPath, ex.Message));
                            MarkLoadFailed(loadStatus, index, ex.Message);
                        }
                    }

                    RecordBatchEvent(
                        "model-failed",
                        fullPath,
                        new
                        {
                            kind = ex.GetType().Name,
                            run = validCount,
                            fallbackPreview = fallbackPreview is not null
                        });
                    RefreshBatchStatus();
                    continue;
                }

                // A null source comes from a preview that never ran and needs no handling.
                if (source is not null)
                {
                    // A file the user removed while it loaded is dropped before it reaches the
                    // session, whether the result is a preview or the exact model.
                    if (_removedDuringLoad.Contains(fullPath))
                    {
                        // De gebruiker wilde dit model weg terwijl het laden doorliep:
                        // niet toevoegen, en het artefact direct opruimen.
                        DeleteOwnedArtifact(source.Artifact);
                        RecordBatchEvent(
                            "model-dropped",
                            fullPath,
                            new
                            {
                                reason = "verwijderd tijdens laden",
                                preview = isPreview
                            });
                        MarkLoadRemoved(loadStatus, index);
                        continue;
                    }

                    // A preview that arrives after its exact model was shown is discarded, and its
                    // artifact is deleted.
                    if (isPreview && exactShown.Contains(index))
                    {
                        DeleteOwnedArtifact(source.Artifact);
                    }
                    else
                    {
                        MaybeRecordPreviewPreempted(loadStatus, index);
                        // Arrival sets the entry to 100, which covers the 6 percent above the
                        // conversion cap.
                        batchPercents[index] = 100;
                        shownSources.Add(source);
                        batchIndexById[source.Id] = index;
                        if (!isPreview)
                        {
                            exactShown.Add(index);
                        }

                        RecordBatchEvent(
                            "model-loaded",
                            fullPath,
                            new
                            {
                                elapsedMs = batchClock.Elapsed.TotalMilliseconds,
                                preview = isPreview,
                                bytes = source.Artifact?.Length ?? 0L
                            });
                        // The show is started and not awaited here. Shows at the same dispatcher
                        // priority run in order, and each one walks all collected sources.
                        lastShow = ShowBatchSourcesAsync();
                    }
                }
            }

            // The end of the batch reads the session, so the last show runs first. A failed show
            // is logged as session-catch and does not fail the batch.
            try
            {
                await lastShow;
            }
            catch (Exception)
            {
            }

            // Sources that were added in this batch and are no longer in the session did not
            // survive binding, unless the user removed them. Fall back to a preview if one exists,
            // otherwise report the file as failed when no source of its path is left.
            NativeSessionSource[] unboundSources = [.. shownSources
                .Where(source => !_nativeSources.Any(existing => existing.Id == source.Id) &&
                                 !_removedDuringLoad.Contains(source.OriginalPath))];
            // A missing source falls back to a preview of its path that is still in the session.
            // If no source of that path is left at all, the file is reported failed.
            foreach (NativeSessionSource source in unboundSources)
            {
                int liveIndex = batchIndexById[source.Id];
                NativeSessionSource? replacementSource = FindReusablePreview(source.OriginalPath);

                if (replacementSource is not null)
                {
                    // An entry that is already preview-only keeps its earlier reason.
                    if (!previewOnly.ContainsKey(liveIndex))
                    {
                        MarkBatchPreviewVisible(
                            liveIndex,
                            replacementSource,
                            "het exacte model kon niet in de 3D-weergave worden geladen");
                    }
                }
                else if (!_nativeSources.Any(existing =>
                    string.Equals(existing.OriginalPath, source.OriginalPath, StringComparison.OrdinalIgnoreCase)))
                {
                    // Reached only when no source of that path remains, so a file whose previous
                    // model is still in the session is not counted as failed.
                    failed.Add((source.OriginalPath, "het model kon niet in de 3D-weergave worden geladen"));
                    MarkLoadFailed(
                        loadStatus,
                        liveIndex,
                        "het model kon niet in de 3D-weergave worden geladen");
                }
            }

            // Previews still waiting here never got their exact model, so they are kept as
            // preview-only.
            foreach (NativeSessionSource source in CurrentBatchPreviews())
            {
                MarkBatchPreviewVisible(batchIndexById[source.Id], source, "het exacte model ontbreekt");
            }

            // Counted after the fallbacks, so the count reflects what is actually in the session
            // now.
            int stagedCount = CurrentBatchLoadCount();

            if (workstandSkipped.Count > 0)
            {
                // In a replace the workstands were skipped because several files were opened. When
                // appending, they were skipped to keep the current view.
                completionNotes.Add(replaceSession
                    ? "De opgeslagen werkstand van " +
                      string.Join(", ", workstandSkipped) + " is niet toegepast omdat meerdere " +
                      "bestanden tegelijk zijn geopend; de federatie is op het eerste model " +
                      "passend in beeld gezet."
                    : string.Join(", ", workstandSkipped) + " toegevoegd; de opgeslagen werkstand is " +
                      "bewust niet toegepast zodat de huidige view behouden blijft.");
            }

            // Distinct drops repeated notes, such as the same engine warning added for several
            // files.
            string? completionMessage = completionNotes.Count == 0
                ? null
                : string.Join(" ", completionNotes.Distinct());
            // A geometry warning on any shown source turns the success status into a warning.
            bool geometryProblem = shownSources.Any(source =>
                !string.IsNullOrWhiteSpace(source.GeometryWarning));
            // The retry list holds failed files and preview-only files that still exist on disk,
            // each once regardless of case.
            string[] offlineRepairPaths = [.. failed
                .Select(failedSource => failedSource.Path)
                .Concat(previewOnly.Keys.Select(index => normalizedPaths[index]!))
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)];
            string previewOnlySummary = string.Join(" | ", previewOnly
                .OrderBy(pair => pair.Key)
                .Select(pair =>
                {
                    string name = Path.GetFileName(normalizedPaths[pair.Key]!);
                    return string.IsNullOrWhiteSpace(pair.Value)
                        ? $"{name}: exacte conversie niet beschikbaar, voorvertoning blijft zichtbaar"
                        : $"{name}: {pair.Value}";
                }));
            // Three outcomes follow: nothing staged with failures gives a "no model added"
            // warning. Some failures or preview-only files give a mixed summary. Otherwise only
            // the completion notes are shown.
            if (stagedCount == 0 && failed.Count > 0)
            {
                // Altijd een melding bij een niet-gelukte drop.
                string summary = "Geen model toegevoegd. " + string.Join(" | ",
                    failed.Select(failedSource => $"{Path.GetFileName(failedSource.Path)}: {failedSource.Reason}"));
                if (completionMessage is not null)
                {
                    summary += " " + completionMessage;
                }

                SetSessionStatus(
                    summary,
                    false,
                    offlineRepairPaths,
                    warning: true);
                // If the session is empty afterwards, the central status text tells the user that
                // no model is loaded.
                if (_nativeSources.Count == 0 && statusText is not null)
                {
                    statusText.Text = "Geen model geladen. Controleer de melding links en probeer opnieuw.";
                    statusText.Visibility = Visibility.Visible;
                }
            }
            else if (failed.Count > 0 || previewOnly.Count > 0)
            {
                List<string> parts = [];
                if (previewOnly.Count > 0)
                {
                    parts.Add(previewOnlySummary);
                }

                if (failed.Count > 0)
                {
                    parts.Add("Overgeslagen: " + string.Join(
                        " | ",
                        failed.Select(f => $"{Path.GetFileName(f.Path)}: {f.Reason}")));
                }

                if (completionMessage is not null)
                {
                    parts.Add(completionMessage);
                }

                SetSessionStatus(
                    string.Join(" ", parts),
                    false,
                    offlineRepairPaths,
                    warning: true);
            }
            else
            {
                SetSessionStatus(
                    completionMessage,
                    false,
                    null,
                    warning: geometryProblem);
            }

            // The worker limit is 0 when no catalog ran, because batchCapacity is created only by
            // StartBatchCatalogAsync.
            RecordBatchEvent("batch-done", null, new
            {
                run = validCount,
                loaded = stagedCount,
                failed = failed.Count,
                previewOnly = previewOnly.Count,
                replaceSession,
                workers = batchCapacity?.WorkerLimit ?? 0
            });
            PushRecentToViewer();
            UpdateNativeSaveName();
            // The active project is not synced while project sources themselves are loading, or
            // when this batch added nothing.
            if (!_loadingProjectSources && stagedCount > 0)
            {
                SyncActiveProjectFromSession();
            }

            finishedNormally = true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // This branch runs both for a user cancel and when a newer load cancelled this batch.
            // Only a batch that is still current writes status and hints.
            int stagedCount = CurrentBatchLoadCount();
            NativeSessionSource[] cancellationPreviews = CurrentBatchPreviews();
            // Previews still waiting for their exact model stay in the session as preview-only,
            // marked as cancelled.
            foreach (NativeSessionSource preview in cancellationPreviews)
            {
                MarkBatchPreviewVisible(batchIndexById[preview.Id], preview, "laden geannuleerd");
            }

            RecordBatchEvent("batch-cancelled", null, new
            {
                run = validCount,
                loaded = stagedCount,
                preview = cancellationPreviews.Length
            });

            if (IsCurrentBatch())
            {
                // With nothing staged, a pending workstand restore or notice from an earlier show
                // is cleared.
                if (stagedCount == 0)
                {
                    _pendingWorkstandRestore = null;
                    _pendingWorkstandNotice = null;
                }

                // In a replace every valid file that still exists is offered for retry. When
                // appending, only those with no source in the session are offered.
                string[] offlineRepairPaths = [.. normalizedPaths
                    .OfType<string>()
                    .Where(File.Exists)
                    .Where(path => replaceSession || !_nativeSources.Any(source =>
                        string.Equals(source.OriginalPath, path, StringComparison.OrdinalIgnoreCase)))];

                string cancelMessage = stagedCount == 0
                    ? "Laden geannuleerd. Reeds toegevoegde modellen blijven beschikbaar."
                    : $"Laden geannuleerd. {stagedCount} van {validCount} modellen waren al zichtbaar en blijven in de sessie.";
                if (cancellationPreviews.Length > 0)
                {
                    cancelMessage +=
                        $" {string.Join(", ", cancellationPreviews.Select(source => source.DisplayName))}: {PreviewOnlyLabel}; " +
                        "kies Opnieuw proberen voor het exacte model.";
                }

                SetSessionStatus(
                    cancelMessage,
                    false,
                    offlineRepairPaths,
                    warning: cancellationPreviews.Length > 0);
                if (modeHint is not null)
                {
                    modeHint.Text = "laden geannuleerd";
                }

                if (modelStatus is not null)
                {
                    modelStatus.Text = "Modelstatus: laden geannuleerd";
                }
            }

            // Sources that became visible before the cancel stay, so recents, the save name and
            // the project are updated even for a superseded batch.
            if (stagedCount > 0)
            {
                PushRecentToViewer();
                UpdateNativeSaveName();
                if (!_loadingProjectSources)
                {
                    SyncActiveProjectFromSession();
                }
            }

            // Marked as finished so finally treats a cancel as an orderly end, not a crash.
            // cancelledDuringLoad then becomes true.
            finishedNormally = true;
        }
        finally
        {
            // On any other exception, this batch's own token is cancelled so the probes, the
            // planner and the parses stop. ObjectDisposedException means a newer load already
            // disposed it.
            if (!finishedNormally && !token.IsCancellationRequested)
            {
                try
                {
                    conversionCts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            if (!finishedNormally)
            {
                // After a crash, previews still waiting are marked as aborted and the session is
                // reapplied to show their new labels. A failure there is only traced, so cleanup
                // can go on.
                NativeSessionSource[] affectedPreviews = CurrentBatchPreviews();
                foreach (NativeSessionSource preview in affectedPreviews)
                {
                    previewOnly[batchIndexById[preview.Id]] = "laden afgebroken";
                    MarkLoadPreviewOnly(loadStatus, batchIndexById[preview.Id], "laden afgebroken");
                    RelabelPreviewModels(preview, PreviewOnlyLabel);
                }

                if (affectedPreviews.Length > 0)
                {
                    try
                    {
                        ApplyNativeSession(false);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"[NativeBatch] voorvertoningslabel niet bijgewerkt: {ex.Message}");
                    }
                }
            }

            // The catalog is awaited before the pipelines, so the completions it settles let the
            // exact pipelines waiting on them finish.
            if (coldQueue is not null)
            {
                try
                {
                    await coldQueue;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[NativeBatch] conversiewachtrij afgesloten: {ex.Message}");
                }
            }

            // Every pipeline is awaited. Sources that never entered the session have their
            // artifacts deleted, and failures are traced with the entry's 1-based number.
            foreach ((Task<NativeSessionSource> task, (int Index, bool IsPreview) stage) in pipelines)
            {
                try
                {
                    NativeSessionSource? source = await task;
                    if (source is not null && !shownIds.Contains(source.Id))
                    {
                        DeleteOwnedArtifact(source.Artifact);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[NativeBatch] bron {stage.Index + 1}{(stage.IsPreview ? " (voorvertoning)" : "")} afgesloten: {ex.Message}");
                }
            }

            if (ReferenceEquals(_conversionCts, conversionCts))
            {
                // True after the cancel branch, or after a normal finish whose token was cancelled
                // late. A batch ended by another exception ends its status as not cancelled.
                bool cancelledDuringLoad = finishedNormally && token.IsCancellationRequested;
                Mouse.OverrideCursor = null;
                _conversionCts = null;
                conversionCts.Dispose();
                if (btnCancelLoad is not null)
                {
                    btnCancelLoad.Visibility = Visibility.Collapsed;
                }

                // Alleen terugzetten als de annuleertak hier niet net
                // "laden geannuleerd" heeft geschreven.
                if (modeHint is not null &&
                    modeHint.Text != "laden geannuleerd")
                {
                    modeHint.Text = "native GPU-render";
                }

                EndLoadStatus(loadStatus, cancelled: cancelledDuringLoad);
                if (!cancelledDuringLoad)
                {
                    RefreshMeasureSnapPreparationStatus();
                }
            }
        }

        return true;
    }

    /// <summary>True voor losse bronbestanden die zelf geconverteerd en gecachet worden.</summary>
    private static bool IsIfcModelPath(string path)
    {
        // Path.GetExtension keeps the leading dot and returns an empty string for a path without
        // an extension, so such paths give false.
        string extension = Path.GetExtension(path);
        return extension.Equals(".ifc", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ifczip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Vervangt de voorvertoningsaanduiding in de modelnamen door het opgegeven label.</summary>
    private static void RelabelPreviewModels(NativeSessionSource source, string label)
    {
        // Each model is replaced by a copy with the new name. The record with-expression leaves
        // the other fields as they were.
        for (int i = 0; i < source.Models.Count; i++)
        {
            RuntimeModelPayload model = source.Models[i];
            string name = model.DisplayName;
            // Only one known label suffix is stripped, so repeated relabeling never stacks labels.
            // For example, "Wall (" + PreviewPendingLabel + ")" becomes "Wall (" + label + ")",
            // and a name without a suffix just gets " (" + label + ")" added.
            foreach (string oldLabel in new[] { PreviewPendingLabel, PreviewOnlyLabel })
            {
                string suffix = $" ({oldLabel})";
                if (name.EndsWith(suffix, StringComparison.Ordinal))
                {
                    name = name[..^suffix.Length];
                    break;
                }
            }

            source.Models[i] = model with
            {
                DisplayName = $"{name} ({label})",
            };
        }
    }
}
