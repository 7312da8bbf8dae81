/*
 * Runs a converter contract self-test driven by a pipe-separated spec. It loads or converts an IFC
 * input through _converter while recording progress events, then inspects the resulting scene for
 * geometry warnings, window transparency and engine notes. It also reads the timing log entries
 * written during the run and counts leftover worker processes and temp files. The checks combine
 * into one "ok" flag, and several of them apply only when a BRIVATO_CONVERTERTEST_* environment
 * variable is "1" or names an expected engine. The JSON report is written to the output path and
 * the application then shuts down, so the call ends the process.
 */
using Wpf = System.Windows;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using Xbim.Common;
using Xbim.ModelGeometry.Scene;
using Xbim.Ifc;
using Microsoft.Web.WebView2.Core;
using OpenTK.Mathematics;

namespace LorviTix;

public partial class MainWindow
{
    /// <summary>
    /// The spec reads input|output|cancelAfterMs|expectedErrorCode. Only input is required, because
    /// Split always returns at least one element.
    /// </summary>
    private async Task RunConverterContractSelfTestAsync(string spec)
    {
        var parts = spec.Split('|');
        var input = parts[0];
        var output = parts.Length > 1 ? parts[1] : "C:\\temp\\convertertest.json";
        // A missing or non-numeric cancel value becomes 0, which means no cancellation is
        // scheduled.
        var cancelAfterMs = parts.Length > 2 && int.TryParse(parts[2], out var parsedCancel) ? parsedCancel : 0;
        var expectedErrorCode = parts.Length > 3 ? parts[3] : "";
        var progressEvents = new System.Text.Json.Nodes.JsonArray();
        var result = new System.Text.Json.Nodes.JsonObject
        {
            ["input"] = input,
            ["cancelAfterMs"] = cancelAfterMs,
            ["expectedErrorCode"] = expectedErrorCode,
            ["progress"] = progressEvents
        };
        // Starting at -1 means the first update (0 or more) never counts as a regression. If no
        // progress arrives, the report shows -1.
        var lastProgress = -1;
        var progressMonotonic = true;
        var engineRetrySeen = false;
        var engineRetryMessage = "";
        var progress = new Progress<ConverterProcessService.ProgressUpdate>(update =>
        {
            progressEvents.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["percent"] = update.Percent,
                ["stage"] = update.Stage
            });
            // Any single decrease, for example 40 followed by 35, marks the whole run as
            // non-monotonic for good.
            if (update.Percent < lastProgress)
                progressMonotonic = false;
            lastProgress = update.Percent;
            // A stage containing this phrase marks an own-engine retry. The last such stage text
            // is kept for the report.
            if (update.Stage.Contains("eigen engine niet gebruikt", StringComparison.Ordinal))
            {
                engineRetrySeen = true;
                engineRetryMessage = update.Stage;
            }
        });
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled only when a positive delay was given; otherwise it never fires.
        if (cancelAfterMs > 0)
            cancellation.CancelAfter(cancelAfterMs);

        // This check does not depend on the conversion, and its boolean is required by the final
        // ok flag.
        var windowFallback = NativeIfcService.WindowTransparencyFallbackContractSelfTest();
        result["windowFallbackSelfTest"] = windowFallback;
        // These snapshots are taken before conversion so that the later probe and hash counts
        // cover only this run.
        var timingMark = LoadTimingLog.CurrentSequence;
        var keyComputationsBeforeCache = NativeIfcService.CacheKeyComputationCount;
        try
        {
            var galnetraBytes = await _converter.LoadOrConvertAsync(input, OwnEngineForLoad(out _), progress, cancellation.Token);
            result["completed"] = true;
            result["bytes"] = galnetraBytes.Length;
            var scene = BrivatoScene.LoadFromBytes(galnetraBytes);
            // Warnings are deduplicated across models with ordinal comparison, so the count is of
            // distinct texts.
            var degradedWarnings = scene.Models.SelectMany(model => model.ConversionWarnings).Distinct(StringComparer.Ordinal).ToArray();
            result["degradedGeometryCount"] = degradedWarnings.Length;
            result["geometryWarnings"] = new System.Text.Json.Nodes.JsonArray(degradedWarnings
                .Select(warning => System.Text.Json.Nodes.JsonValue.Create(warning)).ToArray());
            result["geometryWarningMessage"] = BuildGeometryWarning(scene.Models);
            result["products"] = scene.Models.Sum(model => model.ElementCount);
            // A product counts here only if at least one of its draw counts is positive.
            result["renderProducts"] = scene.Models.Sum(model => model.ProductDrawCounts.Count(count => count > 0));
            result["drawParts"] = scene.Models.Sum(model => model.InstanceCount);
            // Any opacity below 255 counts as transparent here, while the window scan below uses a
            // stricter threshold of 250.
            result["transparentDraws"] = scene.Models.Sum(model => model.DrawOpacity.Count(opacity => opacity < 255));
            var renderWindowProducts = 0;
            var transparentWindowProducts = 0;
            var opaqueOnlyWindowProducts = 0;
            var mixedWindowProducts = 0;
            var transparentWindowDraws = 0;
            var opaqueWindowDraws = 0;
            // Only models with HasProductDrawContract set are scanned, and the per-product flag
            // arrays are rebuilt for each model.
            foreach (var model in scene.Models.Where(candidate => candidate.HasProductDrawContract))
            {
                var hasWindow = new bool[model.ElementCount];
                var hasTranslucentDraw = new bool[model.ElementCount];
                var hasOpaqueDraw = new bool[model.ElementCount];
                for (var instance = 0; instance < model.InstanceCount; instance++)
                {
                    // Each instance takes 16 floats in Inst, and offset 15 holds its product index
                    // as a float, which is rounded. For example, instance 2 reads Inst[47].
                    var productIndex = (int)MathF.Round(model.Inst[instance * 16 + 15]);
                    // Out-of-range indices are skipped so they cannot overrun the per-product flag
                    // arrays.
                    if (productIndex < 0 || productIndex >= model.ElementCount)
                        continue;
                    var element = model.Element(productIndex);
                    if (!string.Equals(element?.Type, "IfcWindow", StringComparison.Ordinal))
                        continue;
                    hasWindow[productIndex] = true;
                    // Opacity below 250 counts as translucent and 250 to 255 as opaque. Draw
                    // counters are per instance, while the loop below counts products.
                    if (model.DrawOpacity[instance] < 250)
                    {
                        hasTranslucentDraw[productIndex] = true;
                        transparentWindowDraws++;
                    }
                    else
                    {
                        hasOpaqueDraw[productIndex] = true;
                        opaqueWindowDraws++;
                    }
                }
                // A window with any translucent draw counts as transparent. Mixed windows
                // (translucent plus opaque) are a subset of those. Opaque-only windows are exactly
                // those with no translucent draw.
                for (var product = 0; product < model.ElementCount; product++)
                {
                    if (!hasWindow[product])
                        continue;
                    renderWindowProducts++;
                    if (hasTranslucentDraw[product])
                        transparentWindowProducts++;
                    if (!hasTranslucentDraw[product] && hasOpaqueDraw[product])
                        opaqueOnlyWindowProducts++;
                    if (hasTranslucentDraw[product] && hasOpaqueDraw[product])
                        mixedWindowProducts++;
                }
            }
            result["renderWindowProducts"] = renderWindowProducts;
            result["transparentWindowProducts"] = transparentWindowProducts;
            result["opaqueOnlyWindowProducts"] = opaqueOnlyWindowProducts;
            result["mixedWindowProducts"] = mixedWindowProducts;
            result["transparentWindowDraws"] = transparentWindowDraws;
            result["opaqueWindowDraws"] = opaqueWindowDraws;
            result["displayNotes"] = new System.Text.Json.Nodes.JsonArray(scene.Models
                .SelectMany(model => model.DisplayNotes)
                .Distinct(StringComparer.Ordinal)
                .Select(note => System.Text.Json.Nodes.JsonValue.Create(note))
                .ToArray());
            var engineSummary = BuildEngineNote(scene.Models);
            result["engineNote"] = engineSummary.Label;
            result["engineDetail"] = engineSummary.Detail;
            // Models without engine data contribute 0 to the total.
            result["engineOwn"] = scene.Models.Sum(model => model.Engine?.Own ?? 0);
            // Keeps the first non-blank failure text, or null when there is none.
            result["engineFailure"] = scene.Models.Select(model => model.Engine?.Failure)
                .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        }
        catch (OperationCanceledException exception)
        {
            // On cancellation "completed" is never set, so a run expected to complete fails.
            result["cancelled"] = true;
            result["message"] = exception.Message;
        }
        catch (ConverterProcessService.ConversionFailedException exception)
        {
            result["errorCode"] = exception.ErrorCode;
            result["diagnosticId"] = exception.DiagnosticId;
            result["message"] = exception.Message;
            // The diagnostic log is expected under roaming AppData, and its name is taken from the
            // exception's DiagnosticId.
            var diagnosticPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Brivato", "viewer-logs",
                $"converter-{exception.DiagnosticId}.log");
            result["diagnosticLogExists"] = File.Exists(diagnosticPath);
            // Passing with an expected error code requires this to be false.
            result["internalWarningExposed"] = exception.Message.Contains("InternalServices", StringComparison.OrdinalIgnoreCase)
                || exception.Message.Contains("LoggerFactory", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
        {
            // Other exceptions leave both "completed" and "errorCode" unset, so passed is false
            // whatever the spec asked for.
            result["error"] = exception.ToString();
        }

        // The pause gives queued progress callbacks and exiting worker processes time to settle
        // before the flags and counts below are read.
        await Task.Delay(250);
        result["progressMonotonic"] = progressMonotonic;
        result["lastProgress"] = lastProgress;
        // This counts every process with this name on the machine, not only workers started by
        // this run.
        result["workerProcessesLeft"] = Process.GetProcessesByName("ifc-to-galnetra").Length;
        var ifcZipTempDir = Path.Combine(Path.GetTempPath(), "BrivatoViewer", "converter");
        result["ifcZipTempsLeft"] = Directory.Exists(ifcZipTempDir)
            ? Directory.EnumerateFiles(ifcZipTempDir, "ifczip-*.ifc", SearchOption.TopDirectoryOnly).Count()
            : 0;
        // Without an expected code, the run needs "cancelled" when a cancel delay was set and
        // "completed" otherwise. A conversion that finishes before the timer therefore fails a
        // cancel test. With a code, it needs an exact match, an existing log and no exposed
        // internal names.
        var passed = string.IsNullOrWhiteSpace(expectedErrorCode)
            ? cancelAfterMs > 0 ? result["cancelled"]?.GetValue<bool>() == true : result["completed"]?.GetValue<bool>() == true
            : string.Equals(result["errorCode"]?.GetValue<string>(), expectedErrorCode, StringComparison.Ordinal)
              && result["diagnosticLogExists"]?.GetValue<bool>() == true
              && result["internalWarningExposed"]?.GetValue<bool>() == false;
        // Each expects* flag is true unless its variable is exactly "1". When it is "1", the run
        // needs degraded warnings whose message contains the given phrase.
        var expectsWarning = Environment.GetEnvironmentVariable("BRIVATO_CONVERTERTEST_REQUIRE_WARNING") != "1"
            || (result["degradedGeometryCount"]?.GetValue<int>() > 0
                && result["geometryWarningMessage"]?.GetValue<string>().Contains("bron-IFC is niet gewijzigd", StringComparison.Ordinal) == true);
        var expectsSpaceFallback = Environment.GetEnvironmentVariable("BRIVATO_CONVERTERTEST_REQUIRE_SPACE_FALLBACK") != "1"
            || (result["renderProducts"]?.GetValue<int>() > 0
                && result["transparentDraws"]?.GetValue<int>() > 0
                && result["displayNotes"] is System.Text.Json.Nodes.JsonArray notes
                && notes.Any(note => note?.GetValue<string>().Contains("IfcSpace", StringComparison.Ordinal) == true));
        // Requires at least one rendered window, every rendered window transparent, none
        // opaque-only, and at least one mixed.
        var expectsWindowFallback = Environment.GetEnvironmentVariable("BRIVATO_CONVERTERTEST_REQUIRE_WINDOW_FALLBACK") != "1"
            || (result["renderWindowProducts"]?.GetValue<int>() > 0
                && result["transparentWindowProducts"]?.GetValue<int>() == result["renderWindowProducts"]?.GetValue<int>()
                && result["opaqueOnlyWindowProducts"]?.GetValue<int>() == 0
                && result["mixedWindowProducts"]?.GetValue<int>() > 0);
        var timingEntries = LoadTimingLog.Since(timingMark);
        var cacheProbeCount = timingEntries.Count(entry => entry.Step == "cache-probe");
        var cacheKeyComputations = NativeIfcService.CacheKeyComputationCount - keyComputationsBeforeCache;
        var convertTiming = timingEntries.LastOrDefault(entry => entry.Step is "convert" or "convert-failed");
        // Peak values are used only when the detail is a JSON number; otherwise they stay null.
        var peakMB = convertTiming?.Detail("peakWorkingSetMB")?.ValueKind == JsonValueKind.Number
            ? convertTiming.Detail("peakWorkingSetMB")!.Value.GetDouble() : (double?)null;
        var peakRatio = convertTiming?.Detail("peakToSourceRatio")?.ValueKind == JsonValueKind.Number
            ? convertTiming.Detail("peakToSourceRatio")!.Value.GetDouble() : (double?)null;
        // A cancelled run may stop before probing, so zero probes are allowed; otherwise it needs
        // exactly one. Either way, at most one key computation is allowed.
        var singleCacheProbe = (cancelAfterMs > 0 ? cacheProbeCount <= 1 : cacheProbeCount == 1) && cacheKeyComputations <= 1;
        // With no convert entry the check passes. A null peak fails, because a lifted comparison
        // with null yields false.
        var workerPeakReported = convertTiming == null || peakMB > 0;
        result["cacheProbes"] = cacheProbeCount;
        result["hashComputations"] = cacheKeyComputations;
        result["singleCacheProbe"] = singleCacheProbe;
        result["workerPeakWorkingSetMB"] = peakMB;
        result["workerPeakToSourceRatio"] = peakRatio;
        result["workerPeakReported"] = workerPeakReported;
        var expectEngine = Environment.GetEnvironmentVariable("BRIVATO_CONVERTERTEST_EXPECT_ENGINE") ?? "";
        // Takes the diagnostic id from the last own-engine-retry entry, but only when that detail
        // is a JSON string.
        var firstAttemptDiagnosticId = timingEntries.LastOrDefault(entry => entry.Step == "own-engine-retry")
            ?.Detail("diagnosticId") is { ValueKind: JsonValueKind.String } diagnosticValue
            ? diagnosticValue.GetString() : null;
        var firstAttemptSaved = firstAttemptDiagnosticId != null && File.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Brivato", "viewer-logs", $"converter-{firstAttemptDiagnosticId}.log"));
        var convertMarkedRetry = convertTiming?.Detail("ownEngineRetry") is { ValueKind: JsonValueKind.True };
        // Every event carries a stage (see the callback above), so the null-forgiving access
        // holds.
        var cacheHitSeen = progressEvents.Any(node =>
            string.Equals(node!["stage"]!.GetValue<string>(), "Eerder geconverteerd", StringComparison.Ordinal));
        // These two checks require the failure detail to start with "eerste poging: " and the
        // engine note to match this exact text.
        var detailHonest = result["engineFailure"]?.GetValue<string>()?.StartsWith("eerste poging: ", StringComparison.Ordinal) == true;
        var noteHonest = result["engineNote"]?.GetValue<string>() == "eigen engine niet gebruikt, alles via xBIM";
        // Unknown or empty BRIVATO_CONVERTERTEST_EXPECT_ENGINE imposes no engine expectation.
        var engineExpectationMet = expectEngine switch
        {
            "retry" => engineRetrySeen && firstAttemptSaved && convertMarkedRetry
                       && result["engineOwn"]?.GetValue<int>() == 0 && detailHonest && noteHonest,
            "cached-retry" => cacheHitSeen && !engineRetrySeen && detailHonest && noteHonest,
            _ => true
        };
        result["expectEngine"] = expectEngine;
        result["engineRetrySeen"] = engineRetrySeen;
        result["engineRetryMessage"] = engineRetryMessage;
        result["firstAttemptDiagnosticId"] = firstAttemptDiagnosticId;
        result["firstAttemptDiagnosticSaved"] = firstAttemptSaved;
        result["convertMarkedRetry"] = convertMarkedRetry;
        result["cacheHitSeen"] = cacheHitSeen;
        result["engineContract"] = engineExpectationMet;
        // Leftover worker processes or ifczip temp files fail the run even when every other check
        // passes.
        result["ok"] = passed && expectsWarning && expectsSpaceFallback && expectsWindowFallback
            && windowFallback && engineExpectationMet && progressMonotonic
            && singleCacheProbe && workerPeakReported
            && result["workerProcessesLeft"]?.GetValue<int>() == 0 && result["ifcZipTempsLeft"]?.GetValue<int>() == 0;
        // GetDirectoryName returns null for a root path, and "." covers that case. The directory
        // is created so the write below does not fail on a missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".");
        await File.WriteAllTextAsync(output, result.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // Shutdown follows the write, so the report exists before the process exits.
        Application.Current.Shutdown();
    }
}
