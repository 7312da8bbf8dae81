/*
 * Shared lookup tables, brushes and small helpers for the viewer, plus the types that hold
 * per-model GPU state, background snap-topology results, asynchronous cull results and the element
 * selection. GpuModel gathers OpenGL object handles (plain ints) next to the CPU-side arrays that
 * feed them, including separate culled-command and scratch arrays for the synchronous and
 * asynchronous cull paths. Snap-topology work per model runs as a Task with its own cancellation
 * source and lock object, and reports through SnapTopologyCompletion. OrderedSelection keeps a set
 * and an insertion-ordered list of the same ids in step.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace LorviTix;

/// <summary>
/// OpenGL-weergave (OpenTK) in een WPF-UserControl.
/// </summary>
public partial class NativeViewer : UserControl
{
    /// <summary>
    /// Returns false for NaN and for both infinities, true for every other float including zero and
    /// subnormals.
    /// </summary>
    internal static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>
    /// Eight labels in ascending order, open-ended at both ends ("&lt;5" and "&gt;80").
    /// </summary>
    private static readonly string[] _paceBuckets = new[] { "<5", "5-9", "9-13", "13-17", "17-25", "25-40", "40-80", ">80" };
    /// <summary>
    /// Nine pass names, one string per entry.
    /// </summary>
    private static readonly string[] _passNames = new[] { "shadow", "main", "glass", "overlay", "resolve", "id", "ssao", "edge", "down" };
    /// <summary>
    /// Converts milliseconds to timer ticks using frequency.TicksPerSecond, truncating toward
    /// zero: 16.6 ms at 10,000,000 ticks per second gives 166,000 ticks.
    /// </summary>
    private static long MsToTicks(double ms, ref TimerFrequency frequency) => (long)(ms * frequency.TicksPerSecond / 1000.0);

    /// <summary>
    /// Divides the mean absolute deviation, not the standard deviation, by the mean: steps {10, 20,
    /// 30} give mean 20, deviations 10, 0, 10, average 6.67, result 0.333. A zero or negative mean
    /// yields NaN, and an empty list makes Average throw InvalidOperationException.
    /// </summary>
    internal static double CoefficientOfVariation(List<double> steps)
    {
        double mean = steps.Average();
        if (mean <= 0) return double.NaN;
        return steps.Select(s => System.Math.Abs(s - mean)).Average() / mean;
    }

    /// <summary>
    /// A null, non-visible or zero-width overlay never hits. Otherwise the overlay's top-left is
    /// mapped into relativeTo's coordinates and the rectangle is grown by 4 on every side: origin
    /// (100, 50) with size 200×120 gives Rect(96, 46, 208, 128), so (98, 48) counts as a hit. Only
    /// the width is checked, so a zero-height overlay still has an 8-unit-tall hit strip.
    /// </summary>
    internal static bool IsMapOverlayHit(FrameworkElement? overlay, Point point, FrameworkElement relativeTo)
    {
        if (overlay is null || overlay.Visibility != Visibility.Visible || overlay.ActualWidth <= 0) return false;
        var origin = overlay.TranslatePoint(new Point(0, 0), relativeTo);
        return new Rect(origin.X - 4, origin.Y - 4, overlay.ActualWidth + 8, overlay.ActualHeight + 8).Contains(point);
    }

    /// <summary>
    /// Eight labels, one per entry, starting at "N".
    /// </summary>
    private static readonly string[] GizmoCompass = { "N", "NO", "O", "ZO", "Z", "ZW", "W", "NW" };
    /// <summary>
    /// Two parallel sets of stroke, fill and cone fill, one set for "inside" and one for "outside";
    /// each cone fill passes 102 as its first argument where the others pass 255.
    /// </summary>
    private static readonly SolidColorBrush NavigationMapCameraInsideStroke = FrozenBrush(255, 69, 111, 145);
    private static readonly SolidColorBrush NavigationMapCameraInsideFill = FrozenBrush(255, 47, 96, 136);
    private static readonly SolidColorBrush NavigationMapCameraInsideConeFill = FrozenBrush(102, 86, 143, 184);
    private static readonly SolidColorBrush NavigationMapCameraOutsideStroke = FrozenBrush(255, 184, 118, 34);
    private static readonly SolidColorBrush NavigationMapCameraOutsideFill = FrozenBrush(255, 154, 91, 18);
    private static readonly SolidColorBrush NavigationMapCameraOutsideConeFill = FrozenBrush(102, 209, 138, 46);

    private static readonly string[] FaceName = { "Links", "Rechts", "Voor", "Achter", "Onder", "Boven" };
    /// <summary>
    /// Normalized once at type initialization; (0.35, 0.25, 0.9) has length about 0.9975, so the
    /// direction is nearly unchanged.
    /// </summary>
    private static readonly Vector3 StudioSun = Vector3.Normalize(new Vector3(0.35f, 0.25f, 0.9f));
    private static readonly SolidColorBrush MeasureSnapVertexFill = FrozenBrush(0x45, 0x38, 0xa1, 0x69);
    private static readonly SolidColorBrush MeasureSnapVertexStroke = FrozenBrush(0xff, 0x2f, 0x85, 0x5a);
    private static readonly SolidColorBrush MeasureSnapEdgeFill = FrozenBrush(0x45, 0x42, 0x90, 0xc8);
    private static readonly SolidColorBrush MeasureSnapEdgeStroke = FrozenBrush(0xff, 0x2b, 0x6c, 0xb0);
    private static readonly SolidColorBrush MeasureSnapSurfaceFill = FrozenBrush(0x33, 0xe6, 0xb8, 0x5c);
    private static readonly SolidColorBrush MeasureSnapSurfaceStroke = FrozenBrush(0xff, 0xbf, 0x8a, 0x5a);
    /// <summary>
    /// The centre comes first, then the four axis neighbours, then four diagonals; 0.707 is about
    /// 1/√2, so each of the eight non-centre offsets lies at distance about 1 from the centre.
    /// </summary>
    private static readonly (double X, double Y)[] SurfaceSnapOffsets =
    {
        (0, 0), (-1, 0), (1, 0), (0, -1), (0, 1), (-0.707, -0.707), (0.707, -0.707), (-0.707, 0.707), (0.707, 0.707),
    };
    private static readonly SolidColorBrush SectionHandleRowHover = FrozenBrush(232, 231, 239, 247);
    private static readonly SolidColorBrush SectionHandleRowSelected = FrozenBrush(240, 248, 238, 214);
    private static readonly SolidColorBrush SectionHandleBorderNormal = FrozenBrush(255, 208, 198, 174);
    private static readonly SolidColorBrush SectionHandleBorderActive = FrozenBrush(255, 86, 122, 163);
    private static readonly SolidColorBrush SectionHandleBorderSelected = FrozenBrush(255, 184, 137, 45);
    private static readonly SolidColorBrush SectionHandleLabelNormal = FrozenBrush(255, 82, 103, 121);
    private static readonly SolidColorBrush SectionHandleLabelActive = FrozenBrush(255, 47, 85, 125);
    private static readonly SolidColorBrush SectionHandleArrowNormal = FrozenBrush(255, 128, 94, 31);
    private static readonly SolidColorBrush SectionGripFillNormal = FrozenBrush(238, 251, 250, 247);
    private static readonly SolidColorBrush SectionGripFillHover = FrozenBrush(255, 238, 244, 250);
    private static readonly SolidColorBrush SectionGripFillSelected = FrozenBrush(255, 251, 244, 227);

    /// <summary>
    /// Sixteen RGB triples, stored as bytes.
    /// </summary>
    private static readonly (byte R, byte G, byte B)[] SemanticPalette =
    {
        (78, 121, 167), (242, 142, 43), (89, 161, 79), (225, 87, 89),
        (118, 183, 178), (76, 166, 184), (176, 122, 161), (255, 157, 167),
        (156, 117, 95), (186, 176, 172), (91, 143, 249), (97, 221, 170),
        (101, 120, 155), (81, 114, 172), (114, 98, 253), (120, 211, 248),
    };

    /// <summary>
    /// Keys are compared ordinal and case-insensitively, so "kw" finds "KW". Spaces in keys such as
    /// "Supply Air" must still match exactly, and the indexer throws for a missing key where
    /// TryGetValue returns false.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (byte R, byte G, byte B)> SystemTypeColors =
        new Dictionary<string, (byte R, byte G, byte B)>(StringComparer.OrdinalIgnoreCase)
        {
            ["CVA"] = (214, 61, 51),
            ["CVR"] = (71, 107, 189),
            ["KW"] = (61, 153, 219),
            ["WW"] = (224, 112, 46),
            ["GKWA"] = (41, 168, 158),
            ["GKWR"] = (92, 194, 184),
            ["HWA"] = (107, 133, 158),
            ["VWA"] = (140, 107, 77),
            ["Supply Air"] = (77, 173, 92),
            ["Return Air"] = (184, 158, 61),
            ["Exhaust Air"] = (158, 82, 158),
            ["DBL"] = (122, 122, 133),
        };

    /// <summary>
    /// As a readonly record struct it compares by value across all five fields.
    /// </summary>
    public readonly record struct MeasureSnapPreparationUpdate(
        int ModelSlot,
        string ModelName,
        MeasureSnapPreparationState State,
        long BuildMilliseconds,
        string Error);

    public readonly record struct MeasureSnapPreparationDiagnostics(
        int Models,
        int Building,
        int Ready,
        int Failed,
        long BuildMilliseconds);

    /// <summary>
    /// The int fields hold OpenGL object names and stay 0 until assigned; the arrays start empty
    /// rather than null, so length checks work before any upload.
    /// </summary>
    private sealed class GpuModel
    {
        public List<MeshRange> Meshes = new List<MeshRange>();
        public string Name = "";
        public float[] Sphere = Array.Empty<float>();
        public float[] ClashBoxes = Array.Empty<float>();
        public int[] ClashElementIds = Array.Empty<int>();
        public DrawCmd[] Cmds = Array.Empty<DrawCmd>();
        public int Indirect;
        public int Vao;
        public int Ebo;
        public int PositionBuffer;
        public int NormalBuffer;
        public int InstTex;
        public int InstTexW;
        public int CapFlagBuffer;
        public CapTopology.Result? Caps;
        public string? CapError;
        public DrawCmd[] CulledCmds = Array.Empty<DrawCmd>();
        public DrawCmd[] AsyncCulledCmds = Array.Empty<DrawCmd>();
        public int CulledIndirect;
        public int VisTex, VisTexW;
        public float[] VisScratch = Array.Empty<float>(), AsyncVisScratch = Array.Empty<float>();
        public int GlassIndirect;
        public int GlassVisTex, GlassCount;
        public bool[] InstanceMirrored = Array.Empty<bool>();
        public byte[] CrossScratch = Array.Empty<byte>();
        public int CrossTex, CrossTexW;
        public int DrawOpacityTex, DrawOpacityTexW;
        public int UserTransIndirect, UserTransVisTex, UserTransCount;
        public bool AuthoredNormals;
        public int NormalBytes;
        public int Slot;
        public int DrawCount;
        public int VertexCount;
        public Vector3 Offset;
        public float IdBase;
        public int InstCount;
        /// <summary>
        /// Starts as null behind the null-forgiving operator and must be assigned after
        /// construction before any member reads it.
        /// </summary>
        public SubModel Src = null!;

        public int SnapEdgeEbo, SnapVertexEbo;
        public int SnapEdgeIndirect, SnapVertexIndirect;
        public int SnapEdgeIndices, SnapVertexIndices;
        public long SnapTopologyBuildMilliseconds;
        public CancellationTokenSource? SnapTopologyCancellation;
        public Task? SnapTopologyTask;
        /// <summary>
        /// Shared lock object for this model's snap-topology state, which a background task and the
        /// caller can both reach; it is readonly, so every holder locks the same instance.
        /// </summary>
        public readonly object SnapTopologyGate = new();
        public MeasureSnapPreparationState SnapPreparationState;
        public string? SnapPreparationError;
        public DrawCmd[] SnapEdgeCmds = Array.Empty<DrawCmd>();
        public DrawCmd[] SnapVertexCmds = Array.Empty<DrawCmd>();
        public bool Disposed;

        public bool ModelVisible = true;
        public bool[] ElementVisible = Array.Empty<bool>();
    }

    /// <summary>
    /// Caps and CapError default to null, so a completion can be built with only the snap-topology
    /// fields.
    /// </summary>
    private sealed record SnapTopologyCompletion(
        GpuModel Model,
        MeasureSnapTopology.Data? Data,
        string? Error,
        bool Canceled,
        CapTopology.Result? Caps = null,
        string? CapError = null);

    /// <summary>
    /// Generation sits next to the camera yaw, pitch, eye, radius and viewport size the cull ran
    /// with, so a reader can compare these against the current values.
    /// </summary>
    private sealed class AsyncCullResult
    {
        public long Generation;
        public GpuModel[] Models = Array.Empty<GpuModel>();
        public int TotalVisible;
        public double ComputeMs;
        public float Yaw, Pitch, EyeX, EyeY, EyeZ, Radius;
        public int Width, Height;
        public bool DetailCulled;
    }

    /// <summary>
    /// _members gives constant-time Contains and _order keeps insertion order; every mutator
    /// changes both so they always hold the same ids. Primary is the most recently added id, or -1
    /// when empty.
    /// </summary>
    private sealed class OrderedSelection
    {
        private readonly HashSet<int> _members = new();
        private readonly List<int> _order = new();

        public int Count => _order.Count;

        public int Primary => _order.Count != 0 ? _order[_order.Count - 1] : -1;

        public bool Contains(int id) => _members.Contains(id);

        public IEnumerable<int> Members => _order;

        public int[] Snapshot() => _order.ToArray();

        /// <summary>
        /// Returns false only when the selection is already exactly this one id: {5} with
        /// Replace(5) is false, while {5, 7} with Replace(5) is true and leaves {5}.
        /// </summary>
        public bool Replace(int id)
        {
            if (_order.Count == 1 && _order[0] == id) return false;
            _members.Clear();
            _order.Clear();
            _members.Add(id);
            _order.Add(id);
            return true;
        }

        /// <summary>
        /// Always returns true; a removal also drops the id from _order by a linear search, and a
        /// re-add puts it at the end, where it becomes Primary.
        /// </summary>
        public bool Toggle(int id)
        {
            if (_members.Remove(id))
            {
                _order.Remove(id);
                return true;
            }
            _members.Add(id);
            _order.Add(id);
            return true;
        }

        /// <summary>
        /// Returns false when the id was not selected, leaving both collections untouched.
        /// </summary>
        public bool Remove(int id)
        {
            if (!_members.Remove(id)) return false;
            _order.Remove(id);
            return true;
        }

        /// <summary>
        /// Returns false on an already empty selection so callers can skip a redundant update.
        /// </summary>
        public bool Clear()
        {
            if (_order.Count == 0) return false;
            _members.Clear();
            _order.Clear();
            return true;
        }
    }

}
