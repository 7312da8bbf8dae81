/*
 * Declares three immutable value records on the viewer control that bundle diagnostic readings for
 * the ground compass, the ground shadow and the orientation gizmo. As readonly record structs,
 * each one compares by value, so two readings with equal fields are equal.
 */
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
using Microsoft.Win32;
using Xbim.Common;
using Xbim.Ifc;
using OpenTK.Mathematics;
using Xbim.Common.Configuration;

namespace LorviTix
{
    public partial class NativeViewer : UserControl
    {

        /// <summary>
        /// GeometryBuilds and Draws are long, so these counts can go past the int range, while
        /// VertexCount stays int.
        /// </summary>
        public readonly record struct GroundCompassDiagnostics(
            bool Requested,
            bool Effective,
            double ProjectNorthDegrees,
            int VertexCount,
            long GeometryBuilds,
            long Draws);

        /// <summary>
        /// Source is a reference-typed string, so a default instance holds null there, not an empty
        /// string.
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
        /// Each axis label position is stored as a separate X and Y double, and Heading, like
        /// Source above, is null in a default instance.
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

    }
}
