using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using OpenTK.Mathematics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Automation;
using WpfCursors = System.Windows.Input.Cursors;
using WpfImage = System.Windows.Controls.Image;
using WpfPoint = System.Windows.Point;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfPen = System.Windows.Media.Pen;
using WpfPath = System.Windows.Shapes.Path;
using WpfSize = System.Windows.Size;
using GL = OpenTK.Graphics.OpenGL4.GL;
using ES20 = OpenTK.Graphics.ES20;
using BufferTarget = OpenTK.Graphics.OpenGL4.BufferTarget;
using BufferUsageHint = OpenTK.Graphics.OpenGL4.BufferUsageHint;
using DepthFunction = OpenTK.Graphics.OpenGL4.DepthFunction;
using DrawBuffersEnum = OpenTK.Graphics.OpenGL4.DrawBuffersEnum;
using FramebufferAttachment = OpenTK.Graphics.OpenGL4.FramebufferAttachment;
using FramebufferErrorCode = OpenTK.Graphics.OpenGL4.FramebufferErrorCode;
using FramebufferTarget = OpenTK.Graphics.OpenGL4.FramebufferTarget;
using GetPName = OpenTK.Graphics.OpenGL4.GetPName;
using MapBufferAccessMask = OpenTK.Graphics.OpenGL4.MapBufferAccessMask;
using ProgramProperty = OpenTK.Graphics.OpenGL4.ProgramProperty;
using PrimitiveType = OpenTK.Graphics.OpenGL4.PrimitiveType;
using RenderbufferStorage = OpenTK.Graphics.OpenGL4.RenderbufferStorage;
using ShaderType = OpenTK.Graphics.OpenGL4.ShaderType;
using SyncCondition = OpenTK.Graphics.OpenGL4.SyncCondition;
using SyncBehaviorFlags = OpenTK.Graphics.OpenGL4.SyncBehaviorFlags;
using SyncStatus = OpenTK.Graphics.OpenGL4.SyncStatus;
using TextureMagFilter = OpenTK.Graphics.OpenGL4.TextureMagFilter;
using TextureMinFilter = OpenTK.Graphics.OpenGL4.TextureMinFilter;
using TextureParameterName = OpenTK.Graphics.OpenGL4.TextureParameterName;
using TextureSwizzle = OpenTK.Graphics.OpenGL4.TextureSwizzle;
using TextureTarget = OpenTK.Graphics.OpenGL4.TextureTarget;
using TextureWrapMode = OpenTK.Graphics.OpenGL4.TextureWrapMode;

namespace LorviTix
{
    // Native OpenGL surface for .b2/.b5 engine models: renders the runtime WPF asks
    // the real Xbim engine to build.
    public partial class NativeViewer
    {
        readonly List<GpuModel> _gpu = new();
        private readonly ConcurrentQueue<SnapTopologyCompletion> _pendingSnapTopology = new();
        private readonly List<RuntimeModelPayload> _runtimePayloads = new();
        /// <summary>
        /// Runtime slot numbers start at 1.
        /// </summary>
        private int _nextRuntimeSlot = 1;
        /// <summary>
        /// The array stays empty until models arrive, so code indexing it must check its length
        /// first.
        /// </summary>
        private bool[] _modelVisible = Array.Empty<bool>();
        bool _sectionCaps = true;
        // Section planes. The five floor presets keep their fixed storey meaning; extra
        // slots use arbitrary ortho-snapped orientations with free world distances.
        readonly int[] _uPlanePoints = new int[6], _uPlaneNormals = new int[6], _sPlanePoints = new int[6], _sPlaneNormals = new int[6];
        /// <summary>
        /// The starting yaw of 1e9 lies far from any real camera yaw, so the first comparison
        /// against the live yaw differs.
        /// </summary>
        bool _cullDirty = true; float _cullYaw = 1e9f;
        bool _glassOnly = true;
        string _probeOut = "";  // BRIVATO_PROBE=<file>: dump GL entity ids + render HUD, then exit
        string _probeShot = ""; // BRIVATO_PROBE_SHOT=<file.png>: save an EXACT-SIZE screenshot
        string _probeMotionShotDir = "";// BRIVATO_PROBE_MOTION_SHOT_DIR=<dir>: capture the move/orbit probe sweep too
        string _navOut = "";    // BRIVATO_NAV_OUT=<file>: warmup log + per-iteration GPU + wake + wall timings
        // GPU model transform (double-buffered queries): tells real frame cost
        // apart from measurement artifacts — if a MOVE still shows 1-2 FPS while
        // sd/gpu/H/wake look idle, suspend is measuring and the residue is OBJECT.
        readonly int[] _gpuQ = new int[6]; readonly bool[] _gpuQPending = new bool[6];
        // Wall-frame pace histogram (ms buckets 8/16/33/50/100/200/1000/>1000)
        // and per-pass GPU costs (slot0 PRE unused, 1 MAIN, 2 Hardware ITP,
        // 3 ground contact pass, 4 cap color+stencil, 5 hatch,
        // 6 edges, 7 ssao, 8 resolve) — without per-pass numbers there is no
        // diff gate beyond a weighted scene average.
        readonly int[] _paceHist = new int[8];
        /// <summary>
        /// Nine entries cover pass slots 0 to 8 as listed above, and slot 0 stays unused.
        /// </summary>
        readonly double[] _passMs = new double[9];
        readonly object _inputLogGate = new();
        int _ss = 1, _msaaSamples = 4;
        /// <summary>
        /// The array holds a single float, one depth sample per read.
        /// </summary>
        readonly float[] _resolvedSurfaceDepthReadback = new float[1];
        bool _edges = true; int _edgeUserStyle = -1, _edgeRadius = 1; float _edgeAlpha = 0.34f; bool _ssao = true;
        // Edges+SSAO drop while moving, return after idle
        bool _qEdges = true, _qSsao = true; double _idleT = 999; float _edgeFade = 1f, _ssaoFade = 1f;
        readonly bool[] _gpuQFullQuality = new bool[6];
        // Contact shadow: orthographic sun-depth map + PCF softness,
        // same fade channel as edges/SSAO. Geometry IDs are irrelevant to the
        // shadow pass — silhouettes shade under any hatch/geometry family.
        int _shadowSize = 2048; bool _qShadows = true, _shadowDirty = true;
        Matrix4 _lightVP = Matrix4.Identity;
        Vector3 _sun = StudioSun;
        // Cached ground contact visibility. The sun depth is sampled at the four
        // support corners, so cost stays constant while diagonal sun offsets can
        // never reject a corner that would still touch at the viewport centre.
        bool _groundShadowDirty = true; string _groundShadowSource = "";
        // Orientation compass is evaluated on pointer/camera commits only; not a per-frame stream.
        bool _groundCompassDirty = true;
        float[] _clashPreviewVertices = Array.Empty<float>();
        float[] _clashZoneVertices = Array.Empty<float>();
        float[] _clashZoneFaces = Array.Empty<float>();
        int _clashFocusGlobalA = -1, _clashFocusGlobalB = -1;
        readonly List<ReviewHistoryEntry> _undoHistory = new(), _redoHistory = new();
        string _pendingReviewHistoryLabel = "wijziging";
        private readonly List<MeasureEntry> _measurements = new();
        private int _selectedMeasurement = -1;
        // CPU snapping samples read the depth already resolved by Hardware under the
        // current render FSAA. A Core-profile multisampled texture cannot be copied
        // with CopyImageSubData; rendering into separate one-sample hit/depth targets
        // would change FSAA and add a surface pass for ordinary viewport interaction.
        readonly int[] _surfaceSnapPbos = new int[2];
        /// <summary>
        /// Each fence pairs with the PBO at the same index, giving two readbacks that can be in
        /// flight at once.
        /// </summary>
        readonly IntPtr[] _surfaceSnapFences = new IntPtr[2];
        readonly float[] _surfaceSnapReadback = new float[37645];
        readonly WpfPoint[] _surfaceSnapInFlightSamples = new WpfPoint[9];
        float _surfaceSnapNearbyClearance = float.PositiveInfinity;
        Quality _userQuality = Quality.Medium, _effQuality = Quality.Medium;
        bool _autoQuality = true;
        // Selection state (driven from WPF via SelectByGuid). _selection is an ordered
        // set (mode 0/1): ids holds every selected viewer score order, anchors holds
        // the corresponding engine-global anchor, and IsolateActive appends only while
        // the selection is exactly the isolation union, so hiding the union and
        // selecting a single model member stack the two results like Revit.
        readonly OrderedSelection _selection = new();
        private readonly HashSet<int> _isolation = new(); // viewer_index set (persistent hide)
        private readonly HashSet<int> _clashIsolation = new(); // viewer_index set (persistent hide)
        private int[] _spaceHiddenElements = Array.Empty<int>();
        // Row-wide permission to hide one model (any-section anchor lookups).
        long _spaceHiddenRuntimeGeneration = -1;
        // Element-wide permission to hide exactly the selected viewer indices,
        // including multiple members selected from one model.
        long _spaceHiddenSelectionRevision = -1;
        /// <summary>
        /// -1 means no hover or selection outline.
        /// </summary>
        float _selId = -1; // hover/selection-outline id
        int _selSurfaceGlobal = -1;
        long _selSurfaceGeneration = -1;


        bool _boxDirty = true;
        // Direct face manipulation: hit-test face over the live model silhouette in
        // ViewOrtho (exact same silhouette pixels the pick shader uses, geometry/cap
        // front-most regardless of transparency). The hovered face gets the full baked
        // hint; a grabbed face gets a BRIGHTER baked overlay so the direct handle stays
        // visible even with the box hidden. Grab sets the ONE authoritative cut.
        // Slot index is the sole handle identity. Hover feedback, keyboard state and
        // the retained plane all use this slot; placement order never grants
        // different shortcuts or authority.
        int _hoverFace = -1, _dockHoverFace = -1, _selectedFace = -1;
        SectionHandleDockRow[] _sectionHandleDockRows = Array.Empty<SectionHandleDockRow>();
        readonly int[] _sectionHandleRowOrder = new int[6];
        readonly float[] _sectionDockShownPosition = new float[6];
        int _sectionHandleDockMask = -1;
        // Dedicated Canvas overlay rather than GL pixels. Camera rotation cannot keep a
        // row upright independently from its handle; Canvas controls provide stable hit
        // testing, native text, buttons and explicit row navigation.
        SectionGripView[] _sectionGrips = Array.Empty<SectionGripView>();
        readonly bool[] _sectionGripVisible = new bool[6];
        readonly WpfPoint[] _sectionGripCenters = new WpfPoint[6];
        readonly Vector3[] _sectionGripWorld = new Vector3[6];
        readonly Vector3[] _sectionGripNormals = new Vector3[6];
        readonly float[] _sectionGripDepth = new float[6];
        readonly double[] _sectionGripAngle = new double[6];
        readonly SectionDirectionCue[] _sectionGripCue = new SectionDirectionCue[6];
        readonly int[] _sectionGripZ = new int[6];
        int _dragFace = -1;
        // Projected-centre control has an explicit isotropic inverse. Outward contact
        // on the visible right/upper edge of the grip drags toward the exact
        // centre instead of a visually stretched arrow-row projection.
        float _gripDragScreenSign = 1f;
        /// <summary>
        /// "?" stands in until a renderer string is read.
        /// </summary>
        string _shaderLog = "", _renderer = "?";
        internal string LastMeasureCommitTestDetails { get; private set; } = "not-run";

        // User "show transparent" override (BCF-3 passthrough) — (model, global id) pairs
        readonly HashSet<(int model, int gid)> _userTransparent = new();
        // User "isolate colour" — per-element colour override (persisted, same IDX scope)
        readonly Dictionary<(int Slot, int Local), (byte R, byte G, byte B)> _userColors = new();

        // Section state. Presets and custom slots share one indexable array so
        // flipping, disabling and editing use the same arithmetic for both.
        // Direction: planes keep a positive six-plane slot for compatibility with
        // backlinks/annotations, while the WebGL payload carries exact signed normals.
        // For distance sections the sign is the viewing side, not a hidden offset.
        readonly float[] _planes = new float[6 * 4];
        /// <summary>
        /// These three arrays are parallel, with 64 entries each. Tick, X and Y at one index
        /// describe the same input sample, so all three must be written together.
        /// </summary>
        readonly long[] _gestureInputTicks = new long[GestureInputCapacity];
        readonly double[] _gestureInputX = new double[GestureInputCapacity];
        readonly double[] _gestureInputY = new double[GestureInputCapacity];
        Vector3 _sectionFillColor = Vector3.One;
        SectionHatch _sectionHatch = SectionHatch.Diagonal;
        readonly List<(long, int, int, byte[])> _frameCaps = new();
        readonly List<(FrameworkElement element, string key, bool viewSpace)> _pendingViewportOverlays = new();
        internal readonly Dictionary<int, int> LastFalseCapIds = new();
        byte[] _stateData = Array.Empty<byte>();
        readonly HashSet<int> _stateSelectedIds = new(), _stateIsolatedIds = new();
        byte[] _colorData = Array.Empty<byte>();
        IReadOnlyList<ColorLegendEntry> _colorLegend = Array.Empty<ColorLegendEntry>();
        string _loadError = "";
        float _yaw = 0.9f, _pitch = -0.5f, _radius = 1f;
        // Separate orbit memory for the camera gizmo face clicks — a viewcube pick
        // is 3×90° discrete turns, never the free orbit angles.
        float _gizmoYaw = float.NaN, _gizmoPitch = float.NaN;
        // Mini-map/navigation panel. The two-arrow button toggles
        // its panel; the upward chevron hides the whole control without freezing it.
        bool _navigationMapExpanded = true;
        NavigationMapStoreyLayer[] _navigationMapStoreys = Array.Empty<NavigationMapStoreyLayer>();
        int _navigationMapActiveStorey = -2;
        float _navigationMapEyeX = float.NaN;
        float _navigationMapEyeY = float.NaN;
        float _navigationMapEyeZ = float.NaN;
        float _navigationMapYaw = float.NaN;
        float _navigationMapPitch = float.NaN;
        int _gHitId = -1;
        float _zoomAnchorClearance = float.PositiveInfinity;
        // Signed distances of each plane from the origin along its normal(toward kept),
        // recomputed from state.bin when the world box arrives. planes holds the f32s.
        readonly float[] _world = new float[6], _box = new float[6]; // min[3],max[3]
        /// <summary>
        /// Slot 5 is the initial active face, matching the +Z default normal.
        /// </summary>
        int _activeFace = 5;
        // World cut position keeps its exact projected geometry. The screen-pixel
        // box normalises such distances at unrelated camera scales.
        readonly Vector3[] _sectionPlanePoints = new[] { Vector3.Zero, Vector3.Zero, Vector3.Zero, Vector3.Zero, Vector3.Zero, Vector3.Zero }, _sectionPlaneNormals =
            { -Vector3.UnitX, Vector3.UnitX, -Vector3.UnitY, Vector3.UnitY, -Vector3.UnitZ, Vector3.UnitZ };
        Vector3 _sectionNormal = Vector3.UnitZ;

        public NativeViewer()
        {
            InitializeComponent();
            InitializeSectionHandleDock();
            InitializeSectionGrips();
            // Leaving the surface clears grip hover, so no grip stays highlighted once the pointer
            // is gone.
            GLView.PointerLeave += () => SetSectionGripHover(-1);
            GLView.PointerDown += OnSurfacePointerDown;
            GLView.PointerUp += OnSurfacePointerUp;
            GLView.PointerMove += GestureMove;
            GLView.PointerWheel += OnSurfacePointerWheel;
            GLView.CaptureLost += CancelGesture;
            // Readiness is reported even when initialisation failed. The error is surfaced first,
            // then a forced wake still runs.
            GLView.SurfaceReady += () => {
                if (!string.IsNullOrEmpty(GLView.InitError)) ReportSurfaceError();
                Wake(true);
            };
            GLView.SizeChanged += (_, __) => Wake(true);
            IsVisibleChanged += (_, __) => {
                _overlays?.SetVisible(IsVisible);
                if (IsVisible) Wake(true);
            };
            Loaded += (_, __) => {
                // A surface that has a handle at load time but is not ready counts as a failed
                // initialisation.
                if (GLView.SurfaceHandle != IntPtr.Zero && !GLView.IsReady) ReportSurfaceError();
                HookWheelFallback();
                CreateViewportOverlays();
                StartInputLogFromEnvironment();
            };
            // Section nudges are grouped for history. Each 240 ms tick on this timer flushes the
            // pending nudge history through FlushSectionNudgeHistory.
            _sectionNudgeHistoryTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(240) };
            _sectionNudgeHistoryTimer.Tick += (_, __) => FlushSectionNudgeHistory();
            // Trailing-edge cache refresh, never on the motion stamp: 12 Hz wakes the
            // dispatcher less and keeps the readback off the per-event path, so the
            // input queue stays empty and the render pump's input==stamp idle-stop actually fires.
            _surfaceSnapTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(1000d / SurfaceSnapHz) };
            _surfaceSnapTimer.Tick += (_, __) => SurfaceSnapTick();
            // Any resize invalidates cached snap samples, because their pixel positions no longer
            // match the surface.
            SizeChanged += (_, __) => InvalidateSurfaceSnap();
            KeyDown += OnKeyDown; KeyUp += OnKeyUp;
            // Walk input stops when focus leaves the viewer. Key-ups then go elsewhere, and a held
            // key would otherwise keep moving the camera.
            IsKeyboardFocusWithinChanged += (_, __) => { if (!IsKeyboardFocusWithin) StopWalkInput(); };
            // On unload, walk input, the nudge timer, the render pump, the wheel hook and any
            // pending mini-map build are all stopped, and the overlays are hidden.
            Unloaded += (_, __) => ReleaseHostWindow();
            // The diagnostics panel appears only when BRIVATO_DIAG is exactly "1" and the panel
            // exists. Any other value leaves it as declared.
            if (Environment.GetEnvironmentVariable("BRIVATO_DIAG") == "1" && DiagPanel != null) DiagPanel.Visibility = Visibility.Visible;
        }

        // Six fixed-size rows fill the former left rail. HTML controls replace
        // the ten overlapping WPF overlays; sidebar scrolling moves them with the rows.
        void InitializeSectionHandleDock()
        {
            // -1 marks a display row with no slot assigned yet.
            Array.Fill(_sectionHandleRowOrder, -1);
            // NaN marks a row whose position has never been shown. Any comparison with NaN is
            // false, so no real position can equal it.
            Array.Fill(_sectionDockShownPosition, float.NaN);
            Geometry interactArrow = Geometry.Parse("M 3,4 L 3,16 M 3,10 L 17,10 M 13,6 L 17,10 L 13,14");
            // Frozen geometry is shared by all six rows and carries no change notifications.
            // Parsing it once avoids six copies.
            interactArrow.Freeze();
            Style? rowButtonStyle = TryFindResource("SectionRowButton") as Style;
            _sectionHandleDockRows = new SectionHandleDockRow[6];
            for (int displaySlot = 0; displaySlot < _sectionHandleDockRows.Length; displaySlot++)
            {
                // The handlers below capture rowSlot, not displaySlot. A C# for-loop variable is
                // shared across iterations, so capturing it directly would leave every row's click
                // and hover bound to the value after the loop ends, which is 6.
                int rowSlot = displaySlot;
                RotateTransform rotate = new();
                Canvas arrowCanvas = new()
                {
                    Width = 20,
                    Height = 20,
                    RenderTransformOrigin = new WpfPoint(.5, .5),
                    RenderTransform = rotate,
                    IsHitTestVisible = false
                };
                WpfPath arrowPath = new()
                {
                    Data = interactArrow,
                    Stroke = SectionHandleArrowNormal,
                    StrokeThickness = 1.7,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                };
                arrowCanvas.Children.Add(arrowPath);
                TextBlock rowDepthCue = CreateSectionDepthCue(11);
                Border glyph = new()
                {
                    Width = 26,
                    Height = 26,
                    CornerRadius = new CornerRadius(13),
                    Background = FrozenBrush(234, 251, 250, 247),
                    BorderBrush = SectionHandleBorderNormal,
                    BorderThickness = new Thickness(1.5),
                    HorizontalAlignment = WpfHorizontalAlignment.Center,
                    VerticalAlignment = WpfVerticalAlignment.Center,
                    IsHitTestVisible = false
                };
                WpfGrid glyphContent = new();
                glyphContent.Children.Add(arrowCanvas);
                glyphContent.Children.Add(rowDepthCue);
                glyph.Child = glyphContent;

                TextBlock label = new()
                {
                    Text = "",
                    Foreground = SectionHandleLabelNormal,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                TextBlock position = new()
                {
                    Text = "",
                    Foreground = FrozenBrush(255, 113, 131, 145),
                    FontSize = 9.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    IsHitTestVisible = false
                };
                StackPanel text = new()
                {
                    Margin = new Thickness(5, 0, 3, 0),
                    VerticalAlignment = WpfVerticalAlignment.Center
                };
                text.Children.Add(label);
                text.Children.Add(position);

                WpfButton flip = new() { Content = "⇅", FontFamily = new FontFamily("Segoe UI Symbol"), ToolTip = "Omdraaien: de andere kant wegknippen (ook: dubbelklik op de greep)" };
                AutomationProperties.SetName(flip, "Doorsnede omdraaien");
                WpfButton remove = new() { Content = "×", FontSize = 16, ToolTip = "Deze doorsnede verwijderen (Delete)" };
                AutomationProperties.SetName(remove, "Doorsnede verwijderen");
                // Without the shared style the buttons are made non-focusable, so a click does not
                // move keyboard focus onto the button.
                if (rowButtonStyle != null) { flip.Style = rowButtonStyle; remove.Style = rowButtonStyle; }
                else { flip.Focusable = false; remove.Focusable = false; }
                // Focus() hands keyboard focus back to the viewer after the action, so Delete and
                // other shortcuts keep reaching OnKeyDown.
                flip.Click += (_, e) => { e.Handled = true; FlipSectionPlane(rowSlot); Focus(); };
                remove.Click += (_, e) => { e.Handled = true; RemoveSectionPlane(rowSlot); Focus(); };

                WpfGrid row = new();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(glyph, 0);
                Grid.SetColumn(text, 1);
                Grid.SetColumn(flip, 2);
                Grid.SetColumn(remove, 3);
                row.Children.Add(glyph);
                row.Children.Add(text);
                row.Children.Add(flip);
                row.Children.Add(remove);

                Border card = new()
                {
                    Height = 36,
                    Margin = new Thickness(0, 0, 0, 2),
                    Padding = new Thickness(2, 2, 2, 2),
                    CornerRadius = new CornerRadius(6),
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(1),
                    Cursor = WpfCursors.Hand,
                    // Browser dropdown rows own these readiness/detail/action controls.
                    Visibility = Visibility.Collapsed
                };
                card.Child = row;
                // The automation name is 1-based, so slot 0 reads as "Doorsnede 1".
                AutomationProperties.SetName(card, $"Doorsnede {displaySlot + 1}");
                // Handled stops the press from bubbling past the card. Focus() returns keyboard
                // input to the viewer, the same as the row buttons do.
                card.MouseLeftButtonDown += (_, e) => { e.Handled = true; SelectSectionSlotFromDock(rowSlot); Focus(); };
                card.MouseEnter += (_, __) => SetSectionDockHover(rowSlot);
                // Clear hover only if this row still owns it. Another row may already have taken
                // hover, and an unconditional -1 would wipe that row's highlight.
                card.MouseLeave += (_, __) => { if (_dockHoverFace == rowSlot) SetSectionDockHover(-1); };
                SectionHandleRows.Children.Add(card);
                // The record is stored at displaySlot, which equals rowSlot, so row lookups and
                // the closures above index the same entry.
                _sectionHandleDockRows[displaySlot] = new SectionHandleDockRow(
                    card, glyph, arrowCanvas, arrowPath, rotate, rowDepthCue, label, position, flip, remove);
            }
        }

        // One plane + one drag thumb per cut. Direction is expressed by arrows, not by
        // opaque narrow-strip colours: toward the viewer means the visible screen
        // normal points to the camera; away means it points behind the visible strip.
        void InitializeSectionGrips()
        {
            Geometry rotateArrow = Geometry.Parse("M 6,14 L 18,14 M 9.5,10.5 L 6,14 L 9.5,17.5");
            rotateArrow.Freeze();
            Geometry rotateHead = Geometry.Parse("M 17.5,10 L 22,14 L 17.5,18 Z");
            rotateHead.Freeze();
            // One grip per plane slot: _planes holds four floats per slot, so 24 / 4 gives six
            // grips, matching the six-entry per-grip arrays above.
            _sectionGrips = new SectionGripView[_planes.Length / 4];
            for (int slot = 0; slot < _sectionGrips.Length; slot++)
            {
                RotateTransform rotate = new();
                Canvas arrowCanvas = new()
                {
                    Width = SectionGripSize,
                    Height = SectionGripSize,
                    RenderTransformOrigin = new WpfPoint(.5, .5),
                    RenderTransform = rotate,
                    IsHitTestVisible = false
                };
                WpfPath shaft = new()
                {
                    Data = rotateArrow,
                    Stroke = SectionHandleLabelActive,
                    StrokeThickness = 1.8,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                };
                WpfPath head = new()
                {
                    Data = rotateHead,
                    Fill = SectionHandleLabelActive
                };
                arrowCanvas.Children.Add(shaft);
                arrowCanvas.Children.Add(head);

                Ellipse thumb = new()
                {
                    Width = SectionGripSize,
                    Height = SectionGripSize,
                    Fill = SectionGripFillNormal,
                    Stroke = SectionHandleBorderActive,
                    StrokeThickness = 1.6
                };
                // The grip cue uses a fixed 15 pt size, while dock rows use 11 pt.
                TextBlock depthCue = CreateSectionDepthCue(15);
                ScaleTransform hoverScale = new(1, 1);
                // Outer container owns both layout and animated hover scale; its
                // transform is reserved for tangential text alignment.
                WpfGrid container = new()
                {
                    Width = SectionGripSize,
                    Height = SectionGripSize,
                    RenderTransformOrigin = new WpfPoint(.5, .5),
                    RenderTransform = hoverScale,
                    Visibility = Visibility.Collapsed,
                    IsHitTestVisible = false
                };
                container.Children.Add(thumb);
                container.Children.Add(arrowCanvas);
                container.Children.Add(depthCue);
                SectionGripLayer.Children.Add(container);
                _sectionGrips[slot] = new SectionGripView(
                    container, thumb, arrowCanvas, shaft, head, rotate, depthCue, hoverScale);
            }
        }

        /// <summary>
        /// The cue starts collapsed and non-hit-testable. Callers show it only when a depth cue
        /// applies, and it never steals clicks from the thumb or row beneath it.
        /// </summary>
        static TextBlock CreateSectionDepthCue(double fontSize)
        {
            TextBlock cue = new()
            {
                Text = "⊙",
                Foreground = SectionHandleArrowNormal,
                FontFamily = new FontFamily("Segoe UI Symbol"),
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = WpfHorizontalAlignment.Center,
                VerticalAlignment = WpfVerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            return cue;
        }
    }
}
