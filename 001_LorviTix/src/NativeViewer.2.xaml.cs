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
using Xbim.ModelGeometry.Scene;
using NativeInput = Win32InputDevices;
using NativeMath = NativeViewerMath;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    public readonly partial struct SpaceVisibilityResult : IEquatable<SpaceVisibilityResult>
    {
        /// <summary>
        /// Defined through == so the two operators always agree and equality logic lives in one
        /// place.
        /// </summary>
        public static bool operator !=(SpaceVisibilityResult left, SpaceVisibilityResult right)
        {
            return !(left == right);
        }

        public static bool operator ==(SpaceVisibilityResult left, SpaceVisibilityResult right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Combines the change hash with the count hash using a fixed multiplier, so equal
            // results always hash alike, as Equals requires.
            return EqualityComparer<SpaceVisibilityChange>.Default.GetHashCode(fax) * -1521134295
                + EqualityComparer<int>.Default.GetHashCode(fay);
        }

        public override bool Equals(object? obj)
        {
            return obj is SpaceVisibilityResult other && Equals(other);
        }

        /// <summary>
        /// Compares only fax and fay; any other state in the struct does not affect equality or
        /// hashing.
        /// </summary>
        public bool Equals(SpaceVisibilityResult other)
        {
            return EqualityComparer<SpaceVisibilityChange>.Default.Equals(fax, other.fax)
                && EqualityComparer<int>.Default.Equals(fay, other.fay);
        }

        /// <summary>
        /// Lets callers write var (change, count) = result; values come from the Change and Count
        /// properties.
        /// </summary>
        public void Deconstruct(out SpaceVisibilityChange Change, out int Count)
        {
            Change = this.Change;
            Count = this.Count;
        }
    }

    public readonly record struct ReviewHistoryResult(
        bool Applied,
        string Message,
        int UndoCount,
        int RedoCount,
        bool VisibilityChanged,
        bool ColorChanged);

    /// <summary>
    /// Requested, matched, missing and ambiguous GUID counts are reported separately so callers can
    /// tell partial application apart from failure.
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
    /// Counters are long so they can keep accumulating over a long session without overflowing int.
    /// </summary>
    public readonly record struct SurfaceSnapDiagnostics(
        long Requests,
        long Completed,
        long ExtraDrawModels,
        bool Valid,
        int MaxHz,
        int TotalInstances);

    public readonly record struct MeasureSnapDiagnostics(
        MeasureSnapMode Mode,
        MeasureSnapKind Kind,
        bool Valid,
        long TopologyPasses,
        long EdgeIndices,
        long VertexIndices,
        long GpuIndexBytes,
        long BuildMilliseconds);

    public sealed partial record ColorLegendEntry
    {
        /// <summary>
        /// Parameter names match the property names so the record reads like a positional one.
        /// </summary>
        public ColorLegendEntry(string Label, string HexColor, int ElementCount)
        {
            this.Label = Label;
            this.HexColor = HexColor;
            this.ElementCount = ElementCount;
        }

        public string Label { get; init; }
    }
}
