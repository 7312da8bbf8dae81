/*
 * Declares the data shapes for building and reporting a navigation map. A NavigationMapBuildInput
 * holds an XY bounding rectangle and one NavigationMapModelParts per model. A
 * NavigationMapBuildResult pairs a global NavigationMapRaster with per-storey rasters.
 * NavigationMapStoreyLayer carries the same label, elevation and names as a storey raster, with a
 * BitmapSource image in place of the raw pixels. NavigationMapDiagnostics is a flat, read-only
 * snapshot of map state and counters.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using Xbim.Common;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    public readonly record struct NavigationMapDiagnostics(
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

    /// <summary>
    /// The arrays are flat and unlabelled, so their layout must agree with whatever code fills and
    /// reads them.
    /// </summary>
    private readonly record struct NavigationMapModelParts(
        float[] PartBoxes,
        int[] ElementIds,
        int[] ElementStoreys,
        (string Label, float ElevationM)[] Storeys,
        float[] StoreyWorldElevations);

    private readonly record struct NavigationMapBuildInput(
        float MinX,
        float MinY,
        float MaxX,
        float MaxY,
        NavigationMapModelParts[] Models);

    /// <summary>
    /// The occupied-pixel count travels with the raw byte pixels.
    /// </summary>
    private readonly record struct NavigationMapRaster(byte[] Pixels, int OccupiedPixels);

    private readonly record struct NavigationMapStoreyRaster(
        string Label,
        float Elevation,
        string[] Names,
        NavigationMapRaster Raster);

    private readonly record struct NavigationMapBuildResult(
        NavigationMapRaster Global,
        NavigationMapStoreyRaster[] Storeys);

    /// <summary>
    /// This is a reference-type record because it holds a WPF image, unlike the value-type structs
    /// above.
    /// </summary>
    private sealed record NavigationMapStoreyLayer(
        string Label,
        float Elevation,
        string[] Names,
        BitmapSource Image,
        int OccupiedPixels);
}
