using System.Diagnostics;

namespace LorviTix;

/// <summary>One pass that binds loaded sources into the 3D view, timed from BeginScan.</summary>
internal sealed class ScanningResult
{
    public required int SourceCount { get; init; }
    public Stopwatch Clock { get; } = Stopwatch.StartNew();
}

/// <summary>Logs how long binding sources into the view took, and whether it went through.</summary>
internal static class RenderCoordinationTelemetry
{
    internal static ScanningResult BeginScan(int sourceCount) => new() { SourceCount = sourceCount };

    internal static void ReportScanCompleted(ScanningResult scan) => Report(scan, "completed", null);

    internal static void ReportScanRejected(ScanningResult scan, string reason) => Report(scan, "rejected", reason);

    static void Report(ScanningResult scan, string outcome, string? reason)
        => LoadTimingLog.Append("render-scan", null, scan.Clock.Elapsed.TotalMilliseconds,
            new { sources = scan.SourceCount, outcome, reason });
}
