namespace LorviTix;

/// <summary>
/// How many converter workers may run side by side, with the memory figures the decision rests
/// on. EstimatedPeakBytes is the expected peak of the workers together (0 when unknown).
/// </summary>
internal sealed record ParallelismCapacity(
    int WorkerLimit,
    long TotalPhysicalBytes,
    long AvailablePhysicalBytes,
    long EstimatedPeakBytes,
    string Reason);

/// <summary>Worker limits for importing models.</summary>
internal static class ParallelismPlanner
{
    internal const int MaxWorkers = 3;

    /// <summary>
    /// One worker per two cores, between 1 and MaxWorkers, with the physical memory the runtime
    /// sees (its container limit included) and the part of it not in use.
    /// </summary>
    internal static ParallelismCapacity ForImport()
    {
        GCMemoryInfo memory = GC.GetGCMemoryInfo();
        long total = memory.TotalAvailableMemoryBytes;
        long available = memory.MemoryLoadBytes > 0 ? Math.Max(0L, total - memory.MemoryLoadBytes) : total;
        int workers = Math.Clamp(Environment.ProcessorCount / 2, 1, MaxWorkers);
        return new ParallelismCapacity(workers, total, available, 0,
            $"{workers} van {MaxWorkers} werkers bij {Environment.ProcessorCount} processorkernen");
    }
}
