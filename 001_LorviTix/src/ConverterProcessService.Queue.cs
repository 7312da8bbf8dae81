using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace LorviTix;

/// <summary>
/// Batch side of the converter: capacity for parallel converters, the opening check that decides
/// on previews, and the queue that serves cache hits and converts the misses of one batch.
/// </summary>
internal sealed partial class ConverterProcessService
{
    /// <summary>At most three converter processes run side by side.</summary>
    const int MaxConverters = ParallelismPlanner.MaxWorkers;

    /// <summary>A preview without opening cuts pays off from this many openings on.</summary>
    const int PreviewOpeningThreshold = 50;

    /// <summary>Rough converter peak memory per source byte (xBIM model plus meshes).</summary>
    const long PeakBytesPerSourceByte = 8;
    const long ConverterBaseBytes = 200L * 1024 * 1024;

    internal const string MatcherHandoffTelemetryClient = "converter-queue";

    /// <summary>Opening counts found ahead of the queue by GetMatcherCatalogAsync, per source.</summary>
    static readonly ConcurrentDictionary<string, int> OpeningCatalog = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Checking openings ahead of the queue only pays off with a core to spare.</summary>
    internal static bool MatcherParallelismEnabled => Environment.ProcessorCount > 1;

    /// <summary>The own engine keeps its meshes beside xBIM's, so fewer of those converters fit.</summary>
    internal static int MatcherLimitForLive(bool ownEngine) => ownEngine ? MaxConverters - 1 : MaxConverters;

    /// <summary>Sort key of the queues: the source size in whole megabytes, so files of about
    /// the same size keep the order they were given in.</summary>
    internal static long QueueWeight(long sourceLength) => (Math.Max(1L, sourceLength) + 1_048_575L) / 1_048_576L;

    /// <summary>
    /// Counts IfcOpeningElement instances of an .ifc or .ifczip source, stopping at limit.
    /// Returns -1 when the source cannot be read.
    /// </summary>
    internal static int CountIfcOpenings(string path, int limit, CancellationToken cancellationToken)
    {
        try
        {
            using ZipArchive? archive = Path.GetExtension(path).Equals(".ifczip", StringComparison.OrdinalIgnoreCase)
                ? ZipFile.OpenRead(path) : null;
            ZipArchiveEntry? entry = archive?.Entries.FirstOrDefault(candidate =>
                candidate.Name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase));
            if (archive is not null && entry is null)
                return -1;
            using var reader = new StreamReader(entry?.Open() ?? File.OpenRead(path));
            int count = 0;
            string? line;
            while (count < limit && (line = reader.ReadLine()) is not null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (line.Contains("IFCOPENINGELEMENT(", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("IFCOPENINGSTANDARDCASE(", StringComparison.OrdinalIgnoreCase))
                    count++;
            }
            return count;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Counts the openings of a cache miss ahead of the queue, which reads the count when it
    /// decides on a preview. Under live render pressure the file is left for the queue itself.
    /// </summary>
    internal static Task GetMatcherCatalogAsync(string path, bool ownEngine, int livePressure,
        CancellationToken cancellationToken)
    {
        if (livePressure > 0)
            return Task.CompletedTask;
        string fullPath = Path.GetFullPath(path);
        return Task.Run(() =>
        {
            OpeningCatalog[fullPath] = CountIfcOpenings(fullPath, PreviewOpeningThreshold, cancellationToken);
        }, cancellationToken);
    }

    static long SourceLength(string path)
    {
        try { return new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return 0; }
    }

    static long EstimatedPeakBytes(string path)
    {
        long length = SourceLength(path);
        // An .ifczip unpacks to about four times its size.
        if (Path.GetExtension(path).Equals(".ifczip", StringComparison.OrdinalIgnoreCase))
            length *= 4;
        return ConverterBaseBytes + length * PeakBytesPerSourceByte;
    }

    /// <summary>
    /// How many of these conversions may run at once: the heaviest ones together must fit in
    /// 70 % of the free memory, within the import worker limit. At least one always runs.
    /// </summary>
    internal static ParallelismCapacity RecommendBatchCapacity(IEnumerable<string> paths)
    {
        ParallelismCapacity basis = ParallelismPlanner.ForImport();
        long[] peaks = paths.Select(EstimatedPeakBytes).OrderByDescending(peak => peak).ToArray();
        long budget = basis.AvailablePhysicalBytes / 10 * 7;
        int workers = 1;
        long estimated = peaks.FirstOrDefault();
        while (workers < Math.Min(basis.WorkerLimit, peaks.Length) && estimated + peaks[workers] <= budget)
            estimated += peaks[workers++];
        return basis with
        {
            WorkerLimit = workers,
            EstimatedPeakBytes = estimated,
            Reason = $"{workers} converter(s), geschat piekgeheugen {estimated / 1_048_576} MB van "
                + $"{budget / 1_048_576} MB vrij; {basis.Reason}"
        };
    }

    /// <summary>A preview and the exact conversion of the same file side by side.</summary>
    internal static ParallelismCapacity RecommendProgressivePreviewCapacity(string path)
        => RecommendBatchCapacity([path, path]);

    internal static void LogGateDecision(ParallelismCapacity capacity, string scope, string mode,
        string[] exactQueue, object details)
    {
        LoadTimingLog.Append("converter-gate", null, 0, new
        {
            workers = capacity.WorkerLimit,
            scope,
            mode,
            reason = capacity.Reason,
            totalPhysicalMB = capacity.TotalPhysicalBytes / 1_048_576,
            availablePhysicalMB = capacity.AvailablePhysicalBytes / 1_048_576,
            estimatedPeakMB = capacity.EstimatedPeakBytes / 1_048_576,
            queue = exactQueue.Select(Path.GetFileName).ToArray(),
            details
        });
    }

    /// <summary>
    /// Runs the conversions of one batch. It waits for the matcher tasks and the probes (handed
    /// over by ProbeCacheAsync), serves the hits in the given order, then converts the misses
    /// smallest first on up to three converters: previews first (sources with a preview pipeline,
    /// not yet shown exactly, whose opening count is unknown or at least 50), then the exact
    /// conversions. Every cold and preview completion is settled before it returns; a preview
    /// that fails or never runs resolves to null, since a preview is optional.
    /// </summary>
    internal static async Task ExecuteCacheMissQueueAsync(
        IEnumerable<KeyValuePair<int, Task<CacheProbe>>> hits,
        string?[] normalizedPaths,
        bool ownEngine,
        HashSet<int> exactShown,
        IReadOnlyDictionary<int, TaskCompletionSource<GalnetraArtifact>> coldArtifacts,
        IReadOnlyDictionary<int, TaskCompletionSource<GalnetraArtifact>> previewArtifacts,
        CancellationTokenSource cancellation,
        int conversionLimit,
        int reservedWorkers,
        int concurrentWorkers,
        int liveBoxProducerLimit,
        Action<int, ProgressUpdate> progress,
        Action<int, ProgressUpdate> projectionProgress,
        Action<int, GalnetraArtifact> result,
        Action<int, GalnetraArtifact?> previewResult,
        Action<int, Exception> failure,
        Task[] customMatcherTasks)
    {
        CancellationToken token = cancellation.Token;
        var converter = new ConverterProcessService();
        // Created here, on the caller's context, so the callbacks are posted back to it in order.
        var exactProgress = coldArtifacts.Keys.ToDictionary(index => index,
            index => (IProgress<ProgressUpdate>)new Progress<ProgressUpdate>(update => progress(index, update)));
        var previewProgress = previewArtifacts.Keys.ToDictionary(index => index,
            index => (IProgress<ProgressUpdate>)new Progress<ProgressUpdate>(update => projectionProgress(index, update)));
        var settled = new ConcurrentDictionary<(int Index, bool Preview), bool>();
        try
        {
            var probes = coldArtifacts.Keys.Where(index => normalizedPaths[index] is not null)
                .ToDictionary(index => index, index =>
                    ProbeHandoff.TryRemove((normalizedPaths[index]!, ownEngine), out var handed)
                        ? handed
                        : ProbeCacheAsync(normalizedPaths[index]!, ownEngine, token));
            foreach (Task task in customMatcherTasks.Concat(probes.Values))
            {
                try
                {
                    await (task is Task<Task> outer ? outer.Unwrap() : task);
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    // A failed probe is reported for its file below; a failed matcher task only
                    // loses its opening count.
                }
            }

            foreach ((int index, Task<CacheProbe> probe) in hits)
            {
                try
                {
                    result(index, await converter.LoadOrConvertArtifactAsync(normalizedPaths[index]!,
                        ownEngine, exactProgress[index], token, probe.Result));
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    failure(index, ex);
                }
                settled[(index, false)] = true;
            }
            foreach ((int index, Task<CacheProbe> probe) in probes.Where(pair => pair.Value.IsFaulted))
            {
                failure(index, probe.Exception!.GetBaseException());
                settled[(index, false)] = true;
            }

            var misses = probes
                .Where(pair => !settled.ContainsKey((pair.Key, false)) && pair.Value.IsCompletedSuccessfully)
                .OrderBy(pair => QueueWeight(SourceLength(normalizedPaths[pair.Key]!)))
                .ThenBy(pair => pair.Key)
                .Select(pair => (Index: pair.Key, Path: normalizedPaths[pair.Key]!, Probe: pair.Value.Result))
                .ToList();
            if (misses.Count == 0)
                return;

            var candidates = misses.Where(miss => previewArtifacts.ContainsKey(miss.Index) && !exactShown.Contains(miss.Index)).ToList();
            int[] openings = await Task.WhenAll(candidates.Select(miss =>
                OpeningCatalog.TryRemove(miss.Path, out int known)
                    ? Task.FromResult(known)
                    : Task.Run(() => CountIfcOpenings(miss.Path, PreviewOpeningThreshold, token), token)));
            if (candidates.Count > 0)
                LoadTimingLog.Append("preview-check", null, 0, new
                {
                    minimumOpenings = PreviewOpeningThreshold,
                    bestanden = candidates.Select((miss, index) => new
                    {
                        file = Path.GetFileName(miss.Path),
                        sparingen = openings[index].ToString()
                    }).ToArray()
                });
            var previews = candidates.Where((_, index) => openings[index] < 0 || openings[index] >= PreviewOpeningThreshold).ToList();

            ParallelismCapacity capacity = RecommendBatchCapacity(misses.Select(miss => miss.Path));
            int workers = Math.Clamp(
                Math.Min(Math.Min(concurrentWorkers, conversionLimit), capacity.WorkerLimit) - reservedWorkers,
                1, MaxConverters);
            int previewWorkers = liveBoxProducerLimit > 0 ? Math.Min(liveBoxProducerLimit, workers) : workers;
            LogGateDecision(capacity, misses.Count > 1 ? "federatie" : "enkel",
                previews.Count > 0 ? "eerst voorvertoningen kleinste-eerst, dan exact kleinste-eerst" : "exact kleinste-eerst",
                misses.Select(miss => miss.Path).ToArray(),
                new
                {
                    converters = workers,
                    previews = previews.Select(miss => Path.GetFileName(miss.Path)).ToArray()
                });

            // Converters past previewWorkers take exact jobs only.
            var previewJobs = new ConcurrentQueue<(int Index, string Path, CacheProbe Probe)>(previews);
            var exactJobs = new ConcurrentQueue<(int Index, string Path, CacheProbe Probe)>(misses);
            async Task ConvertNextAsync(int converterNumber)
            {
                while (!token.IsCancellationRequested)
                {
                    (int Index, string Path, CacheProbe Probe) job = default;
                    bool preview = converterNumber <= previewWorkers && previewJobs.TryDequeue(out job);
                    if (!preview && !exactJobs.TryDequeue(out job))
                        break;
                    // The batch self-test reads these entries for the preview-before-exact order.
                    LoadTimingLog.Append("schedule", job.Path, 0, new
                    {
                        kind = preview ? "voorvertoning" : "exact",
                        converter = converterNumber,
                        volgorde = "kleinste-eerst"
                    });
                    try
                    {
                        if (preview)
                            previewResult(job.Index, await converter.CreateOpeningPreviewArtifactAsync(
                                job.Path!, previewProgress[job.Index], token));
                        else
                            result(job.Index, await converter.LoadOrConvertArtifactAsync(
                                job.Path!, ownEngine, exactProgress[job.Index], token, job.Probe));
                    }
                    catch (Exception ex) when (preview && !token.IsCancellationRequested)
                    {
                        LoadTimingLog.Append("preview-failed", job.Path, 0, new { kind = ex.GetType().Name });
                        previewResult(job.Index, null);
                    }
                    catch (Exception ex) when (!preview && !token.IsCancellationRequested)
                    {
                        failure(job.Index, ex);
                    }
                    settled[(job.Index, preview)] = true;
                }
            }
            await Task.WhenAll(Enumerable.Range(1, workers).Select(ConvertNextAsync));
        }
        finally
        {
            foreach (int index in coldArtifacts.Keys.Where(index => !settled.ContainsKey((index, false))))
                failure(index, token.IsCancellationRequested
                    ? new OperationCanceledException(token)
                    : new InvalidOperationException("De conversiewachtrij is onverwacht gestopt; open dit bestand opnieuw."));
            foreach (int index in previewArtifacts.Keys.Where(index => !settled.ContainsKey((index, true))))
                previewResult(index, null);
        }
    }
}
