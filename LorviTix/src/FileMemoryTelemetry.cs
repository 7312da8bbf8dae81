using System.Diagnostics;

namespace LorviTix;

/// <summary>Samples the viewer's memory when a load phase ends, into the load timing log.</summary>
internal static class FileMemoryTelemetry
{
    internal const string PhaseOpeningPrecountCompleted = "matcher-handoff-completed";

    /// <summary>With onlyIfSlow, phases shorter than this are not sampled.</summary>
    const double SlowMilliseconds = 1000;

    /// <summary>
    /// Waits for the task and then logs working set and managed heap. A failure of the task is
    /// left to its owner; the sample is taken all the same.
    /// </summary>
    internal static async Task SampleAsync(string client, string phase, Task task, bool onlyIfSlow)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        if (onlyIfSlow && clock.Elapsed.TotalMilliseconds < SlowMilliseconds)
            return;
        using var process = Process.GetCurrentProcess();
        LoadTimingLog.Append("memory-sample", null, clock.Elapsed.TotalMilliseconds, new
        {
            client,
            phase,
            workingSetMB = process.WorkingSet64 / 1_048_576,
            managedMB = GC.GetTotalMemory(false) / 1_048_576
        });
    }
}
