/*
 * Holds MainWindow's test and diagnostic helpers and the private types that carry load-wave
 * status, viewer panel rows, storey filter data and native sessions. The measure-snap helper
 * drives the native viewer with a queue-then-poll pattern. The static helpers read preview timing
 * entries, count live converter processes, and record self-test checks into a shared state object.
 * LoadStatusSession owns the per-file LoadStatusRow array and a clock started when the session is
 * created. StoreyFilterAccumulator gathers one storey per model slot before it becomes a
 * StoreyFilterGroup.
 */
using System;
using System.Buffers.Text;
using Xbim.Ifc4.Interfaces;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using OpenTK.Mathematics;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc4;
using Xbim.ModelGeometry.Scene;

namespace LorviTix;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Sets the snap mode, queues the point, then polls every 25 ms up to 24 times, about 600 ms of
    /// delay in all. It returns true as soon as a snap at that point reports the expected kind. A
    /// snap of another kind keeps the loop going, and the method returns false after the last
    /// attempt.
    /// </summary>
    private async Task<bool> WaitForMeasureSnapForTestAsync(
        NativeViewer.MeasureSnapMode mode,
        NativeViewer.MeasureSnapKind expectedKind,
        System.Windows.Point point)
    {
        native.SetMeasureSnapMode(mode);
        native.QueueMeasureSnapForTest(point);
        const int maxAttempts = 24;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            await Task.Delay(25);
            if (native.TryGetMeasureSnapForTest(
                    point,
                    out var actualKind,
                    out _)
                && actualKind == expectedKind)
            {
                return true;
            }
        }
        return false;
    }


    /// <summary>
    /// Lets internal callers read the worker count from OwnConverterWorkerCount.
    /// </summary>
    internal static int BackgroundOwnConverterWorkerCount() => OwnConverterWorkerCount();
    /// <summary>
    /// Only these three step names count as preview runs; any other name, including null, gives
    /// false.
    /// </summary>
    internal static bool PreviewTimingStepRuns(string step)
        => step is "preview" or "convert" or "cache-hit";
    /// <summary>
    /// A missing "job" detail, or one whose string value is null, yields an empty string instead of
    /// null.
    /// </summary>
    internal static string PreviewTimingJobId(LoadTimingLog.Entry entry)
        => entry.Detail("job")?.GetString() ?? "";
    /// <summary>
    /// Falls back to an empty string the same way for the "mode" detail.
    /// </summary>
    internal static string PreviewTimingMode(LoadTimingLog.Entry entry)
        => entry.Detail("mode")?.GetString() ?? "";
    /// <summary>
    /// Counts running processes with this name. Each Process object is disposed in the finally
    /// block after the length is read, so the handles are released even though only the count
    /// leaves the method.
    /// </summary>
    internal static int LiveConverterProcessCount()
    {
        var processes = Process.GetProcessesByName("ifc-to-galnetra");
        try
        {
            return processes.Length;
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Bumps exactly one of the passed or failed counters and appends a {name, ok, detail} record
    /// to the check list. State is taken by ref, so the counters change the caller's variable even
    /// when SelfTestState is a value type.
    /// </summary>
    private static void SelfTestAddCheck(string name, bool ok, string detail, ref SelfTestState state)
    {
        if (ok)
        {
            state.passed++;
        }
        else
        {
            state.failed++;
        }
        state.checks.Add(new JsonObject
        {
            ["name"] = name,
            ["ok"] = ok,
            ["detail"] = detail
        });
    }

    // Per-file row of the load status panel.
    private sealed class LoadStatusRow
    {
        public required int Index { get; init; }
        public required string Name { get; init; }
        public LoadRowState State;
        /// <summary>
        /// Any state other than Waiting counts as terminal.
        /// </summary>
        public bool Terminal => State != LoadRowState.Waiting;

        public bool PreviewJobActive;
        public bool ExactJobActive;
        public bool PreviewConverted;
        public bool ExactConverted;
        public int PreviewPercent;
        public int ExactPercent;
        public string PreviewPhase = "";
        public string ExactPhase = "";

        public bool ReadingPreview;
        public bool ReadingExact;
        public bool PreviewShown;
        public bool FromCache;
        public bool EngineRetry;
        /// <summary>
        /// A value of -1 means the time has not been recorded yet.
        /// </summary>
        public double StartedMs = -1d;
        public double FinishedMs = -1d;
        public string Reason = "";
        public string EngineNote = "";
        public string EngineDetail = "";
    }

    // One entry per load wave. Rows stay in submission order.
    private sealed class LoadStatusSession
    {
        /// <summary>
        /// The Rows array keeps the same order in which the files were submitted.
        /// </summary>
        public required LoadStatusRow[] Rows { get; init; }
        public required string Verb { get; init; }
        public string IdleText = "modelcache controleren";
        public int OverallPercent;
        public bool Cancelling;
        public bool Active = true;
        /// <summary>
        /// The stopwatch starts when the session is constructed, so NowMs counts milliseconds since
        /// then.
        /// </summary>
        public Stopwatch Clock { get; } = Stopwatch.StartNew();
        public double NowMs => Clock.Elapsed.TotalMilliseconds;
    }

    // What a load wave saw of the status line and sidebar while it ran.
    private sealed class LoadStatusObservation
    {
        public bool StatusLineSeen;
        public string StatusLineSample = "";
        /// <summary>
        /// Starts true and only changes if code elsewhere clears it.
        /// </summary>
        public bool SidebarCalm = true;
        public string SidebarDuringLoad = "";
        /// <summary>
        /// Keys are compared ignoring case, so row names that differ only in case share one list.
        /// </summary>
        public readonly Dictionary<string, List<string>> RowTexts =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }

    private sealed record ViewerToolFindingRow(
        string Title,
        string Detail,
        string CountLabel,
        System.Windows.Media.Brush Accent);

    /// <summary>
    /// Kind says which node this is; the summary fields that do not apply to that kind stay null.
    /// </summary>
    private sealed record ModelTreeNode(
        string Kind,
        int ModelSlot,
        IReadOnlyList<int> LocalIds,
        SemanticModelSummary? Model = null,
        SemanticStoreySummary? Storey = null,
        SemanticCategorySummary? Category = null,
        ElementSemanticSummary? Element = null);

    private sealed record ClashGroupRow(
        ClashGroup Group,
        string Title,
        string Detail,
        string Metric);

    // One model's share of a storey filter group.
    private sealed record StoreyFilterSlice(
        IReadOnlyList<SemanticCategorySummary> Categories,
        int ElementCount);

    // One storey across every loaded model.
    private sealed record StoreyFilterGroup(
        string Key,
        string Name,
        int Order,
        IReadOnlyDictionary<int, StoreyFilterSlice> Models,
        int ElementCount);

    /// <summary>
    /// Collects one storey's entries across models while the filter groups are built. One storey
    /// summary is kept per model slot; storeys of one model that share a name are joined in it.
    /// </summary>
    private sealed class StoreyFilterAccumulator
    {
        public required string Name { get; init; }
        public required int Order { get; init; }
        /// <summary>
        /// Keyed by model slot, so each model keeps at most one storey summary here.
        /// </summary>
        public Dictionary<int, SemanticStoreySummary> StoreysByModel { get; } = new();
    }

    // A document that arrived as a native session rather than a
    // parsed model source.
    private sealed class NativeSessionSource
    {
        public required Guid Id { get; init; }
        public required string OriginalPath { get; init; }
        public required string DisplayName { get; init; }
        public required ConverterProcessService.GalnetraArtifact Artifact { get; init; }
        public required List<RuntimeModelPayload> Models { get; init; }
        public GalnetraWorkstand? Workstand { get; init; }
        /// <summary>
        /// These warning and note strings have no initializer, so they are null unless set at
        /// construction.
        /// </summary>
        public string WorkstandWarning { get; init; }
        public string IdentityWarning { get; init; }
        public string GeometryWarning { get; init; }
        public string DisplayNote { get; init; }

        // Engine the session arrived on.
        public string EngineNote { get; init; } = "";
        public string EngineDetail { get; init; } = "";

        // Set when the document arrived as the fast preview document.
        public bool IsPreview { get; init; }
    }

}
