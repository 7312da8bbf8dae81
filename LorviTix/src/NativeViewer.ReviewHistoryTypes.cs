/*
 * Nested data types for the viewer. They cover measurement results and entries, and snapshot
 * records of review state: section box and planes, selection, isolation, per-model visibility and
 * measurements. A snapshot is paired with a label to form a history entry. A disposable scope
 * closes a review mutation, and a record groups the controls of one section-handle dock row.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using OpenTK.Mathematics;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;

namespace LorviTix;

public partial class NativeViewer : UserControl
{

    private readonly record struct MeasureSolution(
        MeasureKind Kind, float Value, Vector3 Foot,
        float Horizontal, float Vertical, float Distance3D);

    private sealed class MeasureEntry
    {
        public Vector3 Start;
        public Vector3 End;
        public bool Force3D;
        public NativeViewer.MeasureSolution Solution;
        /// <summary>
        /// These start as empty strings, so both texts are non-null even before anything assigns
        /// them.
        /// </summary>
        public string ValueText = "";
        public string DetailText = "";
    }

    /// <summary>
    /// The record's generated equality compares VisibilityBits by array reference, not by its
    /// bytes, so two snapshots with equal bit contents in separate arrays are unequal.
    /// </summary>
    private readonly record struct ReviewModelHistoryState(
        int Slot,
        bool ModelVisible,
        int ElementCount,
        byte[] VisibilityBits);

    private readonly record struct ReviewMeasurementHistoryState(
        OpenTK.Mathematics.Vector3 Start,
        OpenTK.Mathematics.Vector3 End,
        bool Force3D);

    /// <summary>
    /// Every array field starts empty rather than null, so a freshly created snapshot can be
    /// enumerated without null checks.
    /// </summary>
    private sealed class ReviewHistoryState
    {
        public long Generation;
        public bool BoxOn;
        public bool FreeSectionPlane;
        public bool Orthographic;
        public int ActiveFace;
        public int SelectedFace;
        public int SelectedMeasurement;
        public int SectionPlaneMask;
        public Vector3 SectionPoint;
        public Vector3 SectionNormal;
        public ColorMode ColorMode;
        public ReviewModelHistoryState[] Models = Array.Empty<ReviewModelHistoryState>();
        public int[] Selection = Array.Empty<int>();
        public int[] Isolation = Array.Empty<int>();
        public int[] SpaceHiddenElements = Array.Empty<int>();
        public float[] Box = Array.Empty<float>();
        public Vector3[] SectionPlanePoints = Array.Empty<Vector3>();
        public Vector3[] SectionPlaneNormals = Array.Empty<Vector3>();
        public ReviewMeasurementHistoryState[] Measurements =
            Array.Empty<ReviewMeasurementHistoryState>();
    }

    private sealed record ReviewHistoryEntry(string Label, ReviewHistoryState State);

    private sealed class ReviewMutationScope : IDisposable
    {
        private NativeViewer? _owner;

        public ReviewMutationScope(NativeViewer owner) => _owner = owner;

        /// <summary>
        /// Interlocked.Exchange swaps in null and returns the previous owner atomically, so
        /// EndReviewMutation runs at most once even if Dispose is called repeatedly or from two
        /// threads.
        /// </summary>
        public void Dispose() =>
            Interlocked.Exchange(ref _owner, null)?.EndReviewMutation();
    }

    /// <summary>
    /// Keeps references to one dock row's controls so they can be reached together after the row is
    /// built.
    /// </summary>
    private sealed record SectionHandleDockRow(
        Border Root,
        Border Glyph,
        Canvas ArrowCanvas,
        System.Windows.Shapes.Path ArrowPath,
        RotateTransform Rotation,
        TextBlock DepthCue,
        TextBlock Label,
        TextBlock Position,
        Button Flip,
        Button Remove);
}
