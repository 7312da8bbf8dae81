using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;

namespace LorviTix;

/// <summary>
/// Batch side of the converter: capacity for parallel converters and the opening check that
/// decides on previews. The batch planner (MainWindow.ConverterScheduling.cs) runs the conversions.
/// </summary>
internal sealed partial class ConverterProcessService
{
    /// <summary>A preview without opening cuts pays off from this many openings on.</summary>
    const int PreviewOpeningThreshold = 50;

    /// <summary>Rough converter peak memory per source byte (xBIM model plus meshes).</summary>
    const long PeakBytesPerSourceByte = 8;
    const long ConverterBaseBytes = 200L * 1024 * 1024;

    internal const string OpeningPrecountTelemetryClient = "converter-queue";

    /// <summary>Opening counts found ahead of the planner by PrecountOpeningsAsync, per source.</summary>
    static readonly ConcurrentDictionary<string, int> OpeningCatalog = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Checking openings ahead of the queue only pays off with a core to spare.</summary>
    internal static bool OpeningPrecountEnabled => Environment.ProcessorCount > 1;

    /// <summary>Sort key of the queues: the source size in whole megabytes, so files of about
    /// the same size keep the order they were given in.</summary>
    internal static long QueueWeight(long sourceLength) => (Math.Max(1L, sourceLength) + 1_048_575L) / 1_048_576L;

    /// <summary>
    /// Counts IfcOpeningElement instances of an .ifc or .ifczip source, stopping at limit, or takes
    /// the count PrecountOpeningsAsync found ahead. Returns -1 when the source cannot be read.
    /// </summary>
    internal static int CountIfcOpenings(string path, int limit, CancellationToken cancellationToken)
        => OpeningCatalog.TryRemove(path, out int counted) ? counted : CountOpeningsInFile(path, limit, cancellationToken);

    static int CountOpeningsInFile(string path, int limit, CancellationToken cancellationToken)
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
    /// Counts the openings of a cache miss ahead of the batch planner, which reads the count when
    /// it decides on a preview. Under live render pressure the file is left for the planner itself.
    /// </summary>
    internal static Task PrecountOpeningsAsync(string path, bool ownEngine, int livePressure,
        CancellationToken cancellationToken)
    {
        if (livePressure > 0)
            return Task.CompletedTask;
        string fullPath = Path.GetFullPath(path);
        return Task.Run(() =>
        {
            OpeningCatalog[fullPath] = CountOpeningsInFile(fullPath, PreviewOpeningThreshold, cancellationToken);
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
}
