using System.Diagnostics;

namespace LorviTix;

/// <summary>One pass that binds loaded sources into the 3D view, timed from BeginScan.</summary>
internal sealed class RenderScan
{
    public required int SourceCount { get; init; }
    public Stopwatch Clock { get; } = Stopwatch.StartNew();
}

/// <summary>Logs how long binding sources into the view took, and whether it went through.</summary>
internal static class RenderCoordinationTelemetry
{
    internal static RenderScan BeginScan(int sourceCount) => new() { SourceCount = sourceCount };

    internal static void ReportScanCompleted(RenderScan scan) => Report(scan, "completed", null);

    internal static void ReportScanRejected(RenderScan scan, string reason) => Report(scan, "rejected", reason);

    static void Report(RenderScan scan, string outcome, string? reason)
        => LoadTimingLog.Append("render-scan", null, scan.Clock.Elapsed.TotalMilliseconds,
            new { sources = scan.SourceCount, outcome, reason });
}
