using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using LorviTix.Integration;
using LorviTix.Models;
using LorviTix.Services;
using Microsoft.Win32;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.ModelGeometry.Scene;
using OpenTK.Mathematics;
using Xbim.Common.Configuration;

namespace LorviTix
{
    public partial class NativeViewer : UserControl
    {
        public readonly partial struct SunDiagnostics : IEquatable<SunDiagnostics>
        {
            /// <summary>
            /// Every field that Equals compares is folded in here, in the same order, so equal
            /// snapshots always get equal hashes. A field added to Equals must also be added here.
            /// </summary>
            public override int GetHashCode()
            {
                // The multiply-and-add is meant to wrap on overflow. It relies on the default
                // unchecked context; in a checked context it would throw OverflowException.
                const int multiplier = -1521134295;
                // The first field seeds the hash, so an all-default snapshot hashes to the hash of
                // false rather than zero.
                int hash = EqualityComparer<bool>.Default.GetHashCode(fdf);
                hash = hash * multiplier + EqualityComparer<double>.Default.GetHashCode(fdg);
                hash = hash * multiplier + EqualityComparer<double>.Default.GetHashCode(fdh);
                hash = hash * multiplier + EqualityComparer<double>.Default.GetHashCode(fdi);
                hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(fdj);
                hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(fdk);
                hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(fdl);
                hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(fdm);
                hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(fdn);
                hash = hash * multiplier + EqualityComparer<long>.Default.GetHashCode(fdo);
                hash = hash * multiplier + EqualityComparer<int>.Default.GetHashCode(fdp);
                hash = hash * multiplier + EqualityComparer<int>.Default.GetHashCode(fdq);
                hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(fdr);
                return hash;
            }

            /// <summary>
            /// A null argument or a boxed value of any other type returns false.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is SunDiagnostics other && Equals(other);
            }

            public bool Equals(SunDiagnostics other)
            {
                // EqualityComparer<double>.Default uses double.Equals, which treats NaN as equal
                // to NaN, unlike ==. A snapshot holding NaN coordinates therefore still equals
                // itself and matches its hash.
                return EqualityComparer<bool>.Default.Equals(fdf, other.fdf)
                    && EqualityComparer<double>.Default.Equals(fdg, other.fdg)
                    && EqualityComparer<double>.Default.Equals(fdh, other.fdh)
                    && EqualityComparer<double>.Default.Equals(fdi, other.fdi)
                    && EqualityComparer<bool>.Default.Equals(fdj, other.fdj)
                    && EqualityComparer<bool>.Default.Equals(fdk, other.fdk)
                    && EqualityComparer<bool>.Default.Equals(fdl, other.fdl)
                    && EqualityComparer<bool>.Default.Equals(fdm, other.fdm)
                    && EqualityComparer<bool>.Default.Equals(fdn, other.fdn)
                    && EqualityComparer<long>.Default.Equals(fdo, other.fdo)
                    && EqualityComparer<int>.Default.Equals(fdp, other.fdp)
                    && EqualityComparer<int>.Default.Equals(fdq, other.fdq)
                    && EqualityComparer<bool>.Default.Equals(fdr, other.fdr);
            }

            /// <summary>
            /// The order of the out parameters fixes the positional order for `var (enabled, east,
            /// ...) = snapshot`. Many neighbours share a type, such as five bools in a row, so
            /// reordering them would compile silently and swap meanings at call sites.
            /// </summary>
            public void Deconstruct(
                out bool enabled,
                out double east,
                out double north,
                out double up,
                out bool aboveHorizon,
                out bool shadowDirty,
                out bool sectionShadowDeferred,
                out bool shadowClipActive,
                out bool shadowClipFreePlane,
                out long shadowRenders,
                out int mainFilterSamples,
                out int effectiveShadowComparisons,
                out bool hardwareLinearPcf)
            {
                enabled = Enabled;
                east = East;
                north = North;
                up = Up;
                aboveHorizon = AboveHorizon;
                shadowDirty = ShadowDirty;
                sectionShadowDeferred = SectionShadowDeferred;
                shadowClipActive = ShadowClipActive;
                shadowClipFreePlane = ShadowClipFreePlane;
                shadowRenders = ShadowRenders;
                mainFilterSamples = MainFilterSamples;
                effectiveShadowComparisons = EffectiveShadowComparisons;
                hardwareLinearPcf = HardwareLinearPcf;
            }
        }

        /// <summary>
        /// A record struct generates value equality, GetHashCode and Deconstruct in parameter
        /// order. Reordering parameters of the same type, such as GeometryBuilds and Draws,
        /// silently changes what positional callers receive.
        /// </summary>
        public readonly record struct GroundCompassDiagnostics(
            bool Requested,
            bool Effective,
            double ProjectNorthDegrees,
            int VertexCount,
            long GeometryBuilds,
            long Draws);

        /// <summary>
        /// Source is compared with default string equality, which is ordinal and case-sensitive,
        /// and two null Sources are equal.
        /// </summary>
        public readonly record struct GroundShadowDiagnostics(
            bool Eligible,
            bool Drawn,
            bool WritesDepth,
            double Level,
            string Source,
            double Width,
            double Height,
            int VertexCount,
            long GeometryBuilds,
            long Draws);

        /// <summary>
        /// The label coordinates come in X-then-Y pairs per axis; keep that pairing when adding
        /// axes, because deconstruction is positional.
        /// </summary>
        public readonly record struct OrientationGizmoDiagnostics(
            bool Visible,
            string Heading,
            double XLabelX,
            double XLabelY,
            double YLabelX,
            double YLabelY,
            double ZLabelX,
            double ZLabelY,
            long Updates);

        public readonly partial record struct NavigationMapDiagnostics(
            bool Visible,
            bool Ready,
            bool Expanded,
            bool CameraOutside,
            double CameraX,
            double CameraY,
            double Heading,
            int OccupiedPixels,
            long BuildRequests,
            long Builds,
            long CameraUpdates,
            string Storey,
            int StoreyCount,
            bool ManualStorey,
            string StoreyLevels);
    }
}
