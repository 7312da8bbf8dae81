/*
 * Declares four immutable value records, nested in the viewer control, that bundle flags and
 * counts for review undo/redo, viewpoint application, and surface and measurement snapping; they
 * compare by value and are copied on assignment.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using OpenTK.Mathematics;
using Microsoft.Web.WebView2.Core;
using Xbim.Common.Geometry;

namespace LorviTix;

public partial class NativeViewer : UserControl
{

    /// <summary>
    /// Parameter order defines the constructor, so swapping positions silently swaps same-typed
    /// values such as UndoCount and RedoCount.
    /// </summary>
    public readonly record struct ReviewHistoryResult(
        bool Applied,
        string Message,
        int UndoCount,
        int RedoCount,
        bool VisibilityChanged,
        bool ColorChanged);

    /// <summary>
    /// Copies and with-expressions share the same Warnings list reference.
    /// </summary>
    public readonly record struct ReviewViewpointApplyResult(
        bool Applied,
        bool CameraApplied,
        bool VisibilityApplied,
        bool SectionApplied,
        int RequestedGuids,
        int MatchedGuids,
        int MissingGuids,
        int AmbiguousGuids,
        int SelectedElements,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// Nothing here keeps Completed at or below Requests.
    /// </summary>
    public readonly record struct SurfaceSnapDiagnostics(
        long Requests,
        long Completed,
        long ExtraDrawModels,
        bool Valid,
        int MaxHz,
        int TotalInstances);

    /// <summary>
    /// Index, byte and time counters are long, so large totals avoid int overflow.
    /// </summary>
    public readonly record struct MeasureSnapDiagnostics(
        MeasureSnapMode Mode,
        MeasureSnapKind Kind,
        bool Valid,
        long TopologyPasses,
        long EdgeIndices,
        long VertexIndices,
        long GpuIndexBytes,
        long BuildMilliseconds);

}
