/*
 * Hosts a Win32 child window inside WPF that owns an OpenGL 4.6 compatibility context, turns its
 * mouse messages into pointer events in DIPs, and presents frames off the UI thread. The UI thread
 * renders while the context is current there. PresentAsync then releases the context and wakes a
 * background loop, which makes it current, swaps, releases it and posts the caller's callback back
 * through the dispatcher. EnsureCurrent must run before further GL work. Motion frames are paced
 * to a per-monitor vertical-blank counter, with refreshes per frame chosen from recent frame
 * costs.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using OpenTK.Graphics.OpenGL4;

namespace LorviTix;

/// <summary>
/// OpenGL-draagvlak dat de viewer muisinvoer en presentatie biedt.
/// </summary>
internal sealed class GlSurfaceHost : HwndHost
{
    /// <summary>
    /// Base name of the window class; BuildWindowCore appends a process-wide counter, giving the
    /// base name plus 1, then plus 2, and so on.
    /// </summary>
    private const string WindowClassName = "BrivatoGlSurface";
    /// <summary>
    /// Shared by all instances and raised with Interlocked, so hosts built at the same moment still
    /// register distinct class names.
    /// </summary>
    private static int _classCounter;
    private string _className = WindowClassName;
    /// <summary>
    /// Optional sink for diagnostic text: mouse moves are logged as lines starting with M and
    /// presents as lines starting with P, each followed by a Stopwatch timestamp.
    /// </summary>
    public Action<string>? InputLog;

    /// <summary>
    /// Keeps the window-procedure delegate reachable for the host's lifetime; the registered class
    /// holds only a function pointer, which does not stop the garbage collector from collecting the
    /// delegate.
    /// </summary>
    private WndProc? _wndProc;
    private nint _hwnd;
    /// <summary>
    /// Device context fetched once in CreateContext and released in DestroyWindowCore; the class is
    /// registered with CsOwnDc, so this single DC stays bound to the window for the context's whole
    /// life.
    /// </summary>
    private nint _hdc;
    /// <summary>
    /// Zero until CreateContext succeeds and zero again after destruction; IsReady, EnsureCurrent
    /// and PresentAsync all test it.
    /// </summary>
    private nint _context;
    /// <summary>
    /// True zodra de context huidig is op de ui-thread. Voor het presenteren
    /// laat de ui-thread hem los; <see cref="EnsureCurrent"/> neemt hem terug.
    /// </summary>
    private bool _currentOnUi;
    /// <summary>
    /// Empty after a successful build; holds the exception message when CreateContext throws, so
    /// the caller can show why no surface exists.
    /// </summary>
    public string InitError { get; private set; } = "";

    /// <summary>
    /// True while a TrackMouseEvent request for WM_MOUSELEAVE is armed; the leave message clears it
    /// so the next move arms it again.
    /// </summary>
    private bool _trackingLeave;
    /// <summary>
    /// System cursor handle for the element's Cursor property, refreshed in OnPropertyChanged and
    /// applied on WM_SETCURSOR.
    /// </summary>
    private nint _cursorHandle;
    /// <summary>
    /// Low 32 bits of the last WM_MOUSEMOVE lParam that was passed on; the masked value is never
    /// negative, so -1 lets the first move through.
    /// </summary>
    private long _lastMovePosition = -1;

    // De swap loopt op een eigen thread; alleen de huidigheid van de context
    // wisselt tussen ui-thread en presentatiethread.
    private Thread? _presentThread;
    /// <summary>
    /// Callback for the pending present, written by the UI thread in PresentAsync and read once per
    /// wake by PresentLoop.
    /// </summary>
    private Action? _presented;
    /// <summary>
    /// Volatile because DestroyWindowCore sets it on the UI thread while PresentLoop polls it on
    /// the present thread.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Captured in BuildWindowCore so the present thread can post callbacks back to the UI thread.
    /// </summary>
    private Dispatcher? _dispatcher;
    /// <summary>
    /// Wakes PresentLoop. An auto-reset event does not count signals, so two Set calls before the
    /// loop wakes produce one present with the later callback.
    /// </summary>
    private readonly AutoResetEvent _presentRequest = new AutoResetEvent(false);
    /// <summary>
    /// Set whenever the present thread is not using the context; it starts set because nothing is
    /// presenting. PresentAsync resets it and PresentLoop sets it again in a finally block.
    /// </summary>
    private readonly ManualResetEventSlim _presentIdle = new ManualResetEventSlim(true);
    /// <summary>
    /// Arguments are the button index (0 left, 1 middle, 2 right), the position in DIPs and a click
    /// count of 1 for a press or 2 for a double click.
    /// </summary>
    public event Action<int, Point, int>? PointerDown;
    public event Action<int, Point>? PointerUp;
    public event Action<Point>? PointerMove;
    /// <summary>
    /// Arguments are the client position in DIPs and the signed wheel delta taken from wParam.
    /// </summary>
    public event Action<Point, int>? PointerWheel;
    public event Action? PointerLeave;
    public event Action? CaptureLost;
    /// <summary>
    /// Raised once per successful build, posted at Loaded priority from BuildWindowCore.
    /// </summary>
    public event Action? SurfaceReady;

    public bool IsReady => _context != nint.Zero;
    public nint SurfaceHandle => _hwnd;
    /// <summary>
    /// Client width in device pixels, never below 1; a client area of zero width reports 1, so
    /// divisions by this size stay defined.
    /// </summary>
    public int DeviceWidth { get { Native.GetClientRect(_hwnd, out var r); return Math.Max(1, r.Right - r.Left); } }
    public int DeviceHeight { get { Native.GetClientRect(_hwnd, out var r); return Math.Max(1, r.Bottom - r.Top); } }

    /// <summary>
    /// WPF calls this to create the child window. It registers a fresh class bound to WindowProc,
    /// creates a visible 1x1 child of the WPF parent and tries to create the GL context.
    /// OnWindowPositionChanged sizes the child later. A failed context leaves the window in place
    /// with IsReady false.
    /// </summary>
    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // Kept for the present thread, which has no dispatcher of its own to post callbacks on.
        _dispatcher = Dispatcher;
        // A rebuilt window starts with a fresh present thread and monitor state.
        _stopping = false;
        _presentThread = null;
        _monitor = nint.Zero;
        // Assigned before the function pointer is taken, so the field roots the exact delegate the
        // class will call.
        _wndProc = WindowProc;
        // Each build registers its own class, so its messages reach this build's delegate.
        _className = WindowClassName + Interlocked.Increment(ref _classCounter);
        var module = Native.GetModuleHandle(null);
        // CsDblClks makes the window receive the double-click messages that WindowProc reports
        // with a click count of 2; CsOwnDc gives it a private DC that keeps its pixel format
        // between GetDC calls.
        var windowClass = new Native.WndClassEx
        {
            Size = Marshal.SizeOf<Native.WndClassEx>(),
            Style = Native.CsOwnDc | Native.CsDblClks,
            WndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            Instance = module,
            ClassName = _className
        };
        Native.RegisterClassEx(ref windowClass);
        _hwnd = Native.CreateWindowEx(
            0, _className, "",
            Native.WsChild | Native.WsVisible | Native.WsClipSiblings | Native.WsClipChildren,
            0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, module, IntPtr.Zero);
        // The Cursor property may have been set before the window existed, so the handle is mapped
        // here as well as in OnPropertyChanged.
        _cursorHandle = MapCursor(Cursor);
        try { CreateContext(); }
        catch (Exception exception)
        {
            // De viewer start zonder draagvlak; InitError bewaart de reden.
            InitError = exception.Message;
            Trace.WriteLine($"[GlSurfaceHost] geen OpenGL 4.6-context: {exception}");
        }
        // Signaleer de gereedheid pas na het laden, want BuildWindowCore loopt nog.
        if (IsReady)
        {
            // Only a successful context raises SurfaceReady; after a failure, callers see IsReady
            // false and a non-empty InitError instead.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(
                () => SurfaceReady?.Invoke()));
        }
        // The HandleRef pairs the handle with this host, so the host stays reachable while WPF
        // uses the handle.
        return new HandleRef(this, _hwnd);
    }

    /// <summary>
    /// Creates the context in two steps. A legacy context from wglCreateContext is made current
    /// only so that wglGetProcAddress can return wglCreateContextAttribsARB, which then creates the
    /// real 4.6 context. Each failing step throws InvalidOperationException, which BuildWindowCore
    /// turns into InitError.
    /// </summary>
    private void CreateContext()
    {
        const int WglContextMajorVersionArb = 0x2091;
        const int WglContextMinorVersionArb = 0x2092;
        const int WglContextProfileMaskArb = 0x9126;
        const int WglContextCompatibilityProfileBitArb = 2;

        // Loads opengl32.dll into the process before any pixel-format or wgl call is made.
        Native.LoadLibrary("opengl32.dll");
        _hdc = Native.GetDC(_hwnd);
        // Requests a double-buffered window format with 32-bit color, 8-bit alpha, 24-bit depth
        // and 8-bit stencil; ChoosePixelFormat returns the closest match, which may differ from
        // the request.
        var descriptor = new Native.PixelFormatDescriptor
        {
            Size = (ushort)Marshal.SizeOf<Native.PixelFormatDescriptor>(),
            Version = 1,
            Flags = Native.PfdDrawToWindow | Native.PfdSupportOpenGl | Native.PfdDoubleBuffer,
            ColorBits = 32,
            AlphaBits = 8,
            DepthBits = 24,
            StencilBits = 8
        };
        var format = Native.ChoosePixelFormat(_hdc, ref descriptor);
        // A window's pixel format can be set only once, which works here because every build
        // creates a new window.
        if (format == 0 || !Native.SetPixelFormat(_hdc, format, ref descriptor))
        {
            throw new InvalidOperationException("Geen geschikt OpenGL-pixelformaat voor dit scherm.");
        }

        var bootstrap = Native.wglCreateContext(_hdc);
        if (bootstrap == nint.Zero || !Native.wglMakeCurrent(_hdc, bootstrap))
        {
            throw new InvalidOperationException("OpenGL kon niet worden gestart (wglCreateContext).");
        }

        // wglGetProcAddress answers only while a context is current, which is why the bootstrap
        // context was made current first.
        var createContextPtr = Native.wglGetProcAddress("wglCreateContextAttribsARB");
        if (createContextPtr == nint.Zero)
        {
            Native.wglMakeCurrent(nint.Zero, nint.Zero);
            Native.wglDeleteContext(bootstrap);
            throw new InvalidOperationException("De grafische driver ondersteunt geen moderne OpenGL-context.");
        }
        var createContext = Marshal.GetDelegateForFunctionPointer<Native.WglCreateContextAttribs>(createContextPtr);
        // Zero-terminated list of attribute/value pairs: major version 4, minor version 6, and the
        // compatibility bit in the profile mask.
        var attributes = new[]
        {
            WglContextMajorVersionArb, 4,
            WglContextMinorVersionArb, 6,
            WglContextProfileMaskArb, WglContextCompatibilityProfileBitArb,
            0
        };
        var context = createContext(_hdc, nint.Zero, attributes);
        // The bootstrap context is released and deleted before the result is checked, so it is
        // gone whether or not the 4.6 context was created.
        Native.wglMakeCurrent(nint.Zero, nint.Zero);
        Native.wglDeleteContext(bootstrap);
        if (context == nint.Zero)
        {
            throw new InvalidOperationException("De grafische driver levert geen OpenGL 4.6 (nodig voor de viewer).");
        }

        _context = context;
        Native.wglMakeCurrent(_hdc, _context);
        // The new context is left current on the UI thread, which matches this flag, so the caller
        // can render right after the build.
        _currentOnUi = true;
        // OpenTK resolves its GL entry points through WglBindings, and that needs the new context
        // to be current.
        GL.LoadBindings(new WglBindings());

        // Verticale synchronisatie: de swap wacht op de verversing.
        var swapIntervalPtr = Native.wglGetProcAddress("wglSwapIntervalEXT");
        // Without the extension, the swap interval stays at the driver's default.
        if (swapIntervalPtr != nint.Zero)
        {
            Marshal.GetDelegateForFunctionPointer<Native.WglSwapInterval>(swapIntervalPtr)(1);
        }
    }

    /// <summary>
    /// Stelt de context voor het ui-thread in. De context leeft op de
    /// achtergrond-presentatiethread terwijl die laatste nog swapt; GPU-werk op
    /// het ui-thread zou dat laten hangen.
    /// </summary>
    public bool EnsureCurrent()
    {
        // Returns false when there is no context, so callers can skip GL work after a failed
        // build.
        if (_context == nint.Zero)
        {
            return false;
        }
        // Wacht tot de presentatiethread de context heeft losgelaten.
        if (!_presentIdle.IsSet)
        {
            // Blocks the UI thread until PresentLoop signals idle; a WGL context can be current on
            // only one thread at a time, so taking it back earlier would fail.
            _presentIdle.Wait();
        }
        // Skips the make-current call when the UI thread already holds the context, so repeated
        // calls within one frame are cheap.
        if (!_currentOnUi)
        {
            Native.wglMakeCurrent(_hdc, _context);
            _currentOnUi = true;
        }
        return true;
    }

    /// <summary>
    /// Presenteert de zojuist getekende scène zonder het ui-thread: context los,
    /// swap + <c>glFinish</c> op de presentatiethread, dan terugmelding via de
    /// dispatcher. <paramref name="frameStartTimestamp"/> telt alleen bij
    /// bewegingsframes mee voor het ritme; stilstandhertekeningen laten de
    /// tijdlijn los.
    /// </summary>
    public void PresentAsync(Action presented, long frameStartTimestamp, bool motionFrame)
    {
        // Without a context, or while shutting down, the callback runs at once on the calling
        // thread, so the caller's frame cycle still continues.
        if (_context == nint.Zero || _stopping)
        {
            presented();
            return;
        }
        // Checked on every present, so moving the window to another monitor resets pacing before
        // this frame is handed over.
        TrackMonitor();
        // Releasing the context here first is what allows the present thread to make it current.
        Native.wglMakeCurrent(nint.Zero, nint.Zero);
        _currentOnUi = false;
        // Reset before the request is signaled, so any EnsureCurrent from this point waits for the
        // present to finish.
        _presentIdle.Reset();
        _presented = presented;
        // Alleen bewegingsframes tellen mee voor de framekost.
        _frameStart = motionFrame ? frameStartTimestamp : 0;
        // De thread eerst, de request pas bij een levende thread.
        if (_presentThread == null)
        {
            // Background thread, so it does not keep the process alive. A rebuild clears the
            // field, so the next present starts a new thread.
            _presentThread = new Thread(PresentLoop) { IsBackground = true, Name = "BRIVATO GL present" };
            _presentThread.Start();
        }
        _presentRequest.Set();
    }

    /// <summary>
    /// Present-thread loop. It waits for a request, takes the context, finishes outstanding GL
    /// work, swaps, finishes again and releases the context. It then signals idle, paces to the
    /// vblank, logs timings and posts the callback. It exits when it wakes with _stopping set.
    /// </summary>
    private void PresentLoop()
    {
        while (true)
        {
            _presentRequest.WaitOne();
            if (_stopping)
            {
                // Signals idle before exiting, so the waits in DestroyWindowCore return without
                // running into their timeouts.
                _presentIdle.Set();
                return;
            }
            // Read once per wake; a newer callback written before this point replaces the older
            // one, which then never runs.
            var presented = _presented;
            // Both stamps stay zero when an exception occurs before they are taken; PaceToVblank
            // treats a zero renderDone as a frame without pacing.
            var renderDone = 0L;
            var flipDone = 0L;
            try
            {
                Native.wglMakeCurrent(_hdc, _context);
                // glFinish vóór en na de swap: de tijden meten het eigen werk
                // en de swap zelf.
                GL.Finish();
                renderDone = Stopwatch.GetTimestamp();
                Native.SwapBuffers(_hdc);
                GL.Finish();
                flipDone = Stopwatch.GetTimestamp();
                // Released on this thread before idle is signaled, so EnsureCurrent can make the
                // context current on the UI thread.
                Native.wglMakeCurrent(nint.Zero, nint.Zero);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GlSurfaceHost] presenteren mislukt: " + ex.Message);
            }
            finally
            {
                // In finally, so even a failed present unblocks EnsureCurrent and TrackMonitor.
                _presentIdle.Set();
            }
            // Pacing runs after idle is signaled, so the UI thread can already render the next
            // frame while this thread waits for the vblank; the callback is posted only after that
            // wait.
            PaceToVblank(renderDone);
            // swapMs is the gap between the two finishes in milliseconds; for example, a gap of
            // 4.2 ms worth of ticks prints swapMs=4.20.
            InputLog?.Invoke(FormattableString.Invariant(
                $"P {Stopwatch.GetTimestamp()} n={_refreshesPerFrame} cost={_frameCostMs:0.00} swapMs={(flipDone - renderDone) * 1000.0 / Stopwatch.Frequency:0.00} vblank={_anchorVblank}"));
            if (presented != null && !_stopping)
            {
                // Posted at Render priority and skipped once stopping, so no callback reaches a
                // destroyed host.
                _dispatcher?.BeginInvoke(DispatcherPriority.Render, presented);
            }
        }
    }

    /// <summary>
    /// True when a frame spans more than one refresh; for example, n=2 on a 60 Hz screen gives 30
    /// frames per second.
    /// </summary>
    public bool PacingToVblank => _refreshesPerFrame > 1;
    public int RefreshesPerFrame => _refreshesPerFrame;
    /// <summary>
    /// Zero when the monitor's rate is unknown; a period of 16.67 ms gives about 60 Hz.
    /// </summary>
    public double RefreshHz => _refreshMs > 0 ? 1000.0 / _refreshMs : 0.0;
    public double FrameCostMs => _frameCostMs;

    // ---- pacing naar de verticale synchronisatie -------------------------------
    //
    // Het ritme is het schermpulsbeeld: n volgt het venster over de winnende
    // framekosten (plus marge), en het frame wacht tot n verversingen na het
    // vorige anker.
    private long _frameStart;
    /// <summary>
    /// Ring buffer of accepted frame costs in milliseconds; _costNext is the next slot to write and
    /// _costCount the number of filled slots, capped at CostWindow.
    /// </summary>
    private readonly double[] _costs = new double[CostWindow];
    private int _costCount;
    private int _costNext;
    /// <summary>
    /// Counts motion frames since the last still frame; the first WarmupFrames of each run are not
    /// stored.
    /// </summary>
    private int _motionRunFrames;
    /// <summary>
    /// Accepted frames since n last changed; lowering n waits until this reaches CostWindow.
    /// </summary>
    private int _framesSinceChange;
    /// <summary>
    /// Most recently accepted frame cost, exposed through FrameCostMs and written to the P log
    /// line.
    /// </summary>
    private double _frameCostMs;
    // n treedt bij opschaling meteen op maar keert pas na een venster van
    // kosten terug.
    private const int CostWindow = 30;
    // De eerste twee bewegingsframes van een reeks mogen de kostenbak niet
    // vullen; ze dragen nog opwarmkosten.
    private const int WarmupFrames = 2;
    // Marge bovenop de gemeten framekost.
    private const double CostMarginMs = 1.0;
    // Bovengrens van n.
    private const int MaxRefreshesPerFrame = 6;
    /// <summary>
    /// Volatile because the present thread writes it while the UI thread reads it through
    /// PacingToVblank and RefreshesPerFrame.
    /// </summary>
    private volatile int _refreshesPerFrame = 1;
    /// <summary>
    /// Vblank count at which the previous motion frame was released, or -1 after a still frame, a
    /// monitor change or a frame without a clock.
    /// </summary>
    private long _anchorVblank = -1;
    // Uitschieters boven deze kost (GC-pauze, driverstal) tellen niet mee.
    private const double MaxCostMs = 250;
    /// <summary>
    /// Monitor that the pacing state belongs to; a rebuild sets it to zero, so the first present
    /// reloads everything.
    /// </summary>
    private nint _monitor;
    /// <summary>
    /// Refresh period in milliseconds from the current display mode; zero when it could not be
    /// read.
    /// </summary>
    private double _refreshMs;
    /// <summary>
    /// Vblank counter for the current monitor; TrackMonitor replaces it and DestroyWindowCore
    /// disposes it.
    /// </summary>
    private VblankClock? _vblank;

    /// <summary>
    /// Runs on the present thread after the swap. It measures the time from the frame's start stamp
    /// to the end of rendering, stores that cost, may change n, then blocks until n refreshes after
    /// the previous anchor. Chaining from the last anchor rather than from the live count keeps
    /// frames on a fixed grid of refreshes.
    /// </summary>
    private void PaceToVblank(long renderDone)
    {
        // Read once, so the whole call works with one clock even if TrackMonitor swaps the field.
        var clock = _vblank;
        if (_frameStart == 0 || _refreshMs <= 0 || clock == null || renderDone == 0)
        {
            // Een stilstandafbeelding of een scherm zonder verversingsklok:
            // de verticale synchronisatie telt dan niet mee.
            _anchorVblank = -1;
            return;
        }
        // Ticks converted to milliseconds; for example, a gap of Frequency/40 ticks gives a cost
        // of 25.0.
        var cost = (renderDone - _frameStart) * 1000.0 / Stopwatch.Frequency;
        // Een bewegingsframe na stilstand (_anchorVblank < 0) begint de run-teller opnieuw.
        _motionRunFrames = _anchorVblank < 0 ? 1 : _motionRunFrames + 1;
        // Costs of 250 ms or more are dropped, and so are the first two frames of a run; the third
        // frame of a run is the first one stored.
        if (cost < MaxCostMs && _motionRunFrames > WarmupFrames)
        {
            _frameCostMs = cost;
            _costs[_costNext] = cost;
            // Wraps at CostWindow: after slot 29 the next cost goes to slot 0.
            _costNext = (_costNext + 1) % CostWindow;
            _costCount = Math.Min(_costCount + 1, CostWindow);
            ChooseRefreshesPerFrame();
        }
        // After a still frame, the chain restarts from the live count; for example, with a count
        // of 500 and n=2 the frame waits for 502, and the next frame then targets the returned
        // anchor plus n.
        var current = _anchorVblank >= 0 ? _anchorVblank : clock.Count;
        var target = current + _refreshesPerFrame;
        // WaitUntil can return less than target when its 100 ms wait lapses or the clock stops;
        // whatever it returns becomes the next anchor.
        _anchorVblank = clock.WaitUntil(target);
    }

    /// <summary>
    /// Chooses n, the refreshes per frame, from the stored costs. n rises as soon as the costs need
    /// it. It falls only after CostWindow accepted frames without a change, and only as far as the
    /// highest cost plus 1.5 ms allows.
    /// </summary>
    private void ChooseRefreshesPerFrame()
    {
        _framesSinceChange++;
        var highest = 0.0;
        var second = 0.0;
        // One pass over slots 0 to _costCount-1 finds the highest and second-highest values.
        for (int i = 0; i < _costCount; i++)
        {
            double item = _costs[i];
            if (item > highest)
            {
                second = highest;
                highest = item;
            }
            else if (item > second)
            {
                second = item;
            }
        }
        // Met genoeg metingen telt de op één na hoogste kost: één uitschieter
        // drijft n dan niet op.
        var cost = (_costCount >= 8 ? second : highest) + CostMarginMs;
        // Example at 60 Hz (16.67 ms): a second-highest cost of 20 ms plus 1 gives 21, and
        // ceil(21/16.67) is 2, so n=2; a cost of 120 ms gives 8, which is clamped to 6.
        var needed = Math.Clamp((int)Math.Ceiling(cost / _refreshMs), 1, MaxRefreshesPerFrame);
        var current = _refreshesPerFrame;
        if (needed > current)
        {
            _refreshesPerFrame = needed;
            _framesSinceChange = 0;
            return;
        }
        // Terugschakelen pas na een volledig venster, met een ruimere marge op
        // de hoogste kost.
        if (needed < current && _framesSinceChange >= CostWindow)
        {
            // Example with n=2 and needed=1: a highest cost of 14 ms gives ceil(15.5/16.67)=1, so
            // n drops to 1, while a highest cost of 16 ms gives ceil(17.5/16.67)=2, so n stays at
            // 2.
            var lower = Math.Clamp((int)Math.Ceiling((highest + 1.5) / _refreshMs), needed, current);
            if (lower < current)
            {
                _refreshesPerFrame = lower;
                _framesSinceChange = 0;
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread before each present and returns at once while the window stays on the
    /// same monitor. On a change, it clears all pacing state and waits for the present thread to go
    /// idle before disposing the old clock. It then reads the new monitor's refresh rate and opens
    /// a clock for it.
    /// </summary>
    private void TrackMonitor()
    {
        var monitor = Native.MonitorFromWindow(_hwnd, 2);
        if (monitor == _monitor)
        {
            return;
        }
        _monitor = monitor;
        // De kosten en het ritme van het vorige scherm gelden hier niet.
        _frameCostMs = 0.0;
        _costCount = 0;
        _motionRunFrames = 0;
        _framesSinceChange = 0;
        _refreshesPerFrame = 1;
        _anchorVblank = -1;
        var previousClock = _vblank;
        _vblank = null;
        _refreshMs = 0.0;
        // Wacht tot de presentatiethread klaar is voordat zijn klok verdwijnt.
        if (!_presentIdle.IsSet)
        {
            _presentIdle.Wait();
        }
        previousClock?.Dispose();
        var info = new Native.MonitorInfoEx { Size = Marshal.SizeOf<Native.MonitorInfoEx>() };
        if (!Native.GetMonitorInfo(monitor, ref info))
        {
            return;
        }
        var mode = new Native.DevMode { Size = (short)Marshal.SizeOf<Native.DevMode>() };
        // Frequencies of 0 or 1 are skipped, leaving _refreshMs at zero; 144 Hz gives about 6.94
        // ms.
        if (Native.EnumDisplaySettings(info.DeviceName, -1, ref mode)
            && mode.DisplayFrequency > 1)
        {
            _refreshMs = 1000.0 / mode.DisplayFrequency;
        }
        if (_refreshMs > 0)
        {
            // A clock opens only for a known rate; without one, PaceToVblank does no pacing.
            _vblank = VblankClock.Open(info.DeviceName, _refreshMs);
        }
    }

    /// <summary>
    /// Tears down in dependency order: stop and wake the present thread, wait for it, dispose the
    /// clock, release and delete the context, release the DC, destroy the window and unregister the
    /// class.
    /// </summary>
    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        _stopping = true;
        _presentRequest.Set();
        // Bounded waits, so shutdown continues after 500 ms even if the present thread has not
        // finished.
        _presentThread?.Join(500);
        _presentIdle.Wait(500);
        _vblank?.Dispose();
        _vblank = null;
        // Releases the context from the UI thread before deleting it, so it is no longer current
        // here.
        Native.wglMakeCurrent(nint.Zero, nint.Zero);
        _currentOnUi = false;
        if (_context != nint.Zero)
        {
            Native.wglDeleteContext(_context);
            _context = nint.Zero;
        }
        if (_hdc != nint.Zero)
        {
            Native.ReleaseDC(_hwnd, _hdc);
            _hdc = nint.Zero;
        }
        Native.DestroyWindow(hwnd.Handle);
        _hwnd = nint.Zero;
        // A class can be unregistered only once no window uses it, which is why this comes after
        // DestroyWindow.
        Native.UnregisterClass(_className, Native.GetModuleHandle(null));
    }

    /// <summary>
    /// Sizes the child from the element's DIP size times the DPI scale and places it at the rounded
    /// bounding box; for example, 400 DIPs at a scale of 1.25 give 500 pixels. SurfaceMoved follows
    /// each move.
    /// </summary>
    protected override void OnWindowPositionChanged(Rect rcBoundingBox)
    {
        // Skipped before the build and after destruction, when there is no window to move.
        if (_hwnd == nint.Zero)
        {
            return;
        }
        var dpi = VisualTreeHelper.GetDpi(this);
        var width = Math.Max(1, (int)(ActualWidth * dpi.DpiScaleX));
        var height = Math.Max(1, (int)(ActualHeight * dpi.DpiScaleY));
        Native.SetWindowPos(_hwnd, nint.Zero,
                            (int)Math.Round(rcBoundingBox.X), (int)Math.Round(rcBoundingBox.Y),
                            width, height,
                            Native.SwpNoZOrder | Native.SwpNoActivate);
        SurfaceMoved?.Invoke();
    }

    /// <summary>Volgt op elke verplaatsing van het draagvlak.</summary>
    public event Action? SurfaceMoved;

    /// <summary>
    /// Takes Win32 capture for the child window, so button-up and move messages keep arriving here
    /// after the pointer leaves it.
    /// </summary>
    public bool CaptureMouse()
    {
        Native.SetCapture(_hwnd);
        return true;
    }

    public void ReleaseMouseCapture()
    {
        // Releases only when this window holds capture, so capture held by another window is left
        // alone.
        if (Native.GetCapture() == _hwnd)
        {
            Native.ReleaseCapture();
        }
    }

    public bool IsMouseCaptured => _hwnd != nint.Zero && Native.GetCapture() == _hwnd;

    /// <summary>
    /// Window procedure for the child. Mouse messages become pointer events in DIPs, painting and
    /// background erasing are suppressed, and focus is passed to the parent. Messages not returned
    /// from the switch fall through to DefWindowProc.
    /// </summary>
    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        switch (message)
        {
            case Native.WmEraseBkgnd:
                // Geen achtergrond wissen: de GL-inhoud dekt het venster.
                return 1;
            case Native.WmPaint:
                // De viewer tekent zelf; alleen het ongeldige gebied vrijgeven.
                Native.ValidateRect(hwnd, IntPtr.Zero);
                return IntPtr.Zero;
            case Native.WmSetFocus:
                // Focus naar het ouder-venster, zodat toetsinvoer bij WPF blijft.
                Native.SetFocus(Native.GetParent(hwnd)); return IntPtr.Zero;
            case Native.WmMouseMove:
                // TrackMouseEvent ends after delivering one WM_MOUSELEAVE, so tracking is armed
                // again on the first move after each leave.
                if (!_trackingLeave)
                {
                    var track = new Native.TrackMouseEventInfo
                    {
                        Size = Marshal.SizeOf<Native.TrackMouseEventInfo>(),
                        Flags = Native.TmeLeave,
                        Track = hwnd
                    };
                    _trackingLeave = Native.TrackMouseEvent(ref track);
                }
                // Een herhaalde WM_MOUSEMOVE op dezelfde plek is geen beweging,
                // behalve tijdens een capture.
                var position = (long)lParam & 0xFFFFFFFFL;
                // Example: two moves that both report x=10, y=20 are passed on once, unless the
                // mouse is captured.
                if (position == _lastMovePosition && !IsMouseCaptured)
                {
                    return IntPtr.Zero;
                }
                _lastMovePosition = position;
                // Coordinates are read as signed words, so positions left of or above the window
                // come out negative during capture.
                var input = $"M {Stopwatch.GetTimestamp()} {(short)(lParam & 65535L)} {(short)((lParam >> 16) & 65535L)} msgTime={Native.GetMessageTime()}";
                InputLog?.Invoke(input);
                PointerMove?.Invoke(ToDip(lParam));
                return IntPtr.Zero;
            case Native.WmMouseLeave:
                _trackingLeave = false;
                PointerLeave?.Invoke();
                return IntPtr.Zero;
            // Each button's press, double click and release use the same index: 0 left, 1 middle,
            // 2 right.
            case Native.WmLButtonDown:
                PointerDown?.Invoke(0, ToDip(lParam), 1);
                return IntPtr.Zero;
            case Native.WmMButtonDown:
                PointerDown?.Invoke(1, ToDip(lParam), 1);
                return IntPtr.Zero;
            case Native.WmRButtonDown:
                PointerDown?.Invoke(2, ToDip(lParam), 1);
                return IntPtr.Zero;
            // With CsDblClks, the second press of a double click arrives as this message instead
            // of a button-down, hence the click count of 2.
            case Native.WmLButtonDblClk:
                PointerDown?.Invoke(0, ToDip(lParam), 2);
                return IntPtr.Zero;
            case Native.WmMButtonDblClk:
                PointerDown?.Invoke(1, ToDip(lParam), 2);
                return IntPtr.Zero;
            case Native.WmRButtonDblClk:
                PointerDown?.Invoke(2, ToDip(lParam), 2);
                return IntPtr.Zero;
            case Native.WmLButtonUp:
                PointerUp?.Invoke(0, ToDip(lParam));
                return IntPtr.Zero;
            case Native.WmMButtonUp:
                PointerUp?.Invoke(1, ToDip(lParam));
                return IntPtr.Zero;
            case Native.WmRButtonUp:
                PointerUp?.Invoke(2, ToDip(lParam));
                return IntPtr.Zero;
            case Native.WmMouseWheel:
                {
                    // WM_MOUSEWHEEL levert schermcoördinaten.
                    var point = new Native.PointInt { X = (short)(lParam & 0xFFFF), Y = (short)(lParam >> 16 & 0xFFFF) };
                    // Converted to client coordinates so the wheel position uses the same origin
                    // as the other pointer events.
                    Native.ScreenToClient(hwnd, ref point);
                    // Signed high word of wParam, positive when the wheel turns away from the
                    // user; one notch is usually 120.
                    var delta = (short)(wParam >> 16 & 0xFFFF);
                    PointerWheel?.Invoke(DeviceToDip(point.X, point.Y), delta);
                    return IntPtr.Zero;
                }
            case Native.WmCaptureChanged:
                // Sent to this window whenever it loses capture, including after
                // ReleaseMouseCapture here.
                CaptureLost?.Invoke();
                return IntPtr.Zero;
            case Native.WmSetCursor:
                // Alleen in het clientgebied de cursor van WPF tonen.
                if (unchecked((int)lParam & 0xFFFF) == Native.HtClient)
                {
                    // OverrideCursor takes precedence over the element's own Cursor, following
                    // WPF's rule.
                    Native.SetCursor(System.Windows.Input.Mouse.OverrideCursor != null
                        ? MapCursor(System.Windows.Input.Mouse.OverrideCursor)
                        : _cursorHandle);
                    // Returning 1 marks the message handled, so DefWindowProc does not set another
                    // cursor.
                    return 1;
                }
                // Other hit-test areas fall through to DefWindowProc.
                break;
        }
        return Native.DefWindowProc(hwnd, message, wParam, lParam);
    }

    /// <summary>
    /// Unpacks client coordinates from lParam as signed 16-bit words before scaling them.
    /// </summary>
    private Point ToDip(nint lParam)
    {
        return DeviceToDip((short)(lParam & 0xFFFF), (short)(lParam >> 16 & 0xFFFF));
    }

    /// <summary>
    /// Divides device pixels by the DPI scale, which is read on every call so per-monitor DPI
    /// changes take effect; for example, x=300 at scale 1.5 gives 200 DIPs.
    /// </summary>
    private Point DeviceToDip(int x, int y)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Point(x / dpi.DpiScaleX, y / dpi.DpiScaleY);
    }

    // Volg de WPF-Cursor-eigenschap met de zichtbare muisaanwijzer.
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only the Cursor property matters here; every other change is left to the base class.
        if (!ReferenceEquals(e.Property, CursorProperty))
        {
            return;
        }
        _cursorHandle = MapCursor(Cursor);
        // WM_SETCURSOR komt pas bij de volgende beweging; staat de muis al
        // boven het draagvlak, zet de cursor dan meteen.
        if (_hwnd != nint.Zero &&
            Native.GetCursorPos(out var point) &&
            Native.WindowFromPoint(point) == _hwnd)
        {
            Native.SetCursor(_cursorHandle);
        }
    }

    /// <summary>
    /// Maps a WPF cursor to a system cursor by its ToString name; null, Arrow and every unlisted
    /// name get the default id. LoadCursor with a zero instance returns a shared system cursor, so
    /// the handle is not freed.
    /// </summary>
    private static nint MapCursor(Cursor? cursor)
    {
        var name = cursor?.ToString() ?? "Arrow";
        var id = name switch
        {
            "Cross" => 32515,
            "SizeAll" => 32646,
            "Hand" => 32649,
            "IBeam" => 32513,
            "Wait" => 32514,
            "AppStarting" => 32650,
            "SizeNS" => 32645,
            "SizeWE" => 32644,
            "SizeNWSE" => 32642,
            "SizeNESW" => 32643,
            "No" => 32648,
            "Help" => 32651,
            _ => 32512
        };
        return Native.LoadCursor(nint.Zero, id);
    }

    /// <summary>
    /// Telt de verticale verversingen van één scherm op een eigen thread.
    /// Zonder vblank-bron loopt de teller op de nominale verversingstijd.
    /// </summary>
    private sealed class VblankClock : IDisposable
    {
        /// <summary>
        /// D3DKMT ids for the monitor's adapter and video source; an _adapter of zero means no
        /// vblank source, and the loop then counts by sleeping.
        /// </summary>
        private readonly uint _source;
        private uint _adapter;
        private readonly double _refreshMs;
        private readonly Thread _thread;
        /// <summary>
        /// Refresh counter, guarded by _gate and raised once per vblank or per timed sleep.
        /// </summary>
        private long _count;
        /// <summary>
        /// TickCount64 of the last WaitUntil call; the loop goes idle after more than 1000 ms
        /// without use.
        /// </summary>
        private long _lastUseTicks;
        private volatile bool _stop;
        private readonly object _gate = new object();
        /// <summary>
        /// Lets WaitUntil wake a loop that has gone idle.
        /// </summary>
        private readonly ManualResetEventSlim _active = new ManualResetEventSlim(false);

        /// <summary>
        /// Starts the counting thread at once; AboveNormal priority keeps each increment close to
        /// its vblank.
        /// </summary>
        private VblankClock(uint adapter, uint source, double refreshMs)
        {
            _adapter = adapter;
            _source = source;
            _refreshMs = refreshMs;
            _thread = new Thread(Loop) { IsBackground = true, Name = "BRIVATO vblank", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }

        /// <summary>
        /// Resolves the monitor's device name to a D3DKMT adapter and source through a temporary
        /// DC; if that fails, the clock still opens and counts by time.
        /// </summary>
        public static VblankClock Open(string deviceName, double refreshMs)
        {
            uint adapter = 0;
            uint source = 0;
            var hdc = Native.CreateDC(null, deviceName, null, nint.Zero);
            if (hdc != nint.Zero)
            {
                try
                {
                    var open = new Native.OpenAdapterFromHdc { Hdc = hdc };
                    // D3DKMT calls return an NTSTATUS, which is zero on success.
                    if (Native.D3DKMTOpenAdapterFromHdc(ref open) == 0)
                    {
                        adapter = open.Adapter;
                        source = open.VidPnSourceId;
                    }
                }
                finally
                {
                    Native.DeleteDC(hdc);
                }
            }
            if (adapter == 0)
            {
                Trace.WriteLine("[GlSurfaceHost] geen vblank-bron voor " + deviceName + ": tijdgestuurd ritme");
            }
            return new VblankClock(adapter, source, refreshMs);
        }

        /// <summary>
        /// Read under the lock, so the 64-bit value is consistent with the increments and pulses
        /// made in Loop.
        /// </summary>
        public long Count
        {
            get
            {
                lock (_gate)
                {
                    return _count;
                }
            }
        }

        /// <summary>
        /// Marks the clock as in use, wakes an idle loop and waits for pulses until the count
        /// reaches target. It returns at once if the count is already there. If no pulse arrives
        /// within 100 ms, it returns early with the current count.
        /// </summary>
        public long WaitUntil(long target)
        {
            Interlocked.Exchange(ref _lastUseTicks, Environment.TickCount64);
            _active.Set();
            lock (_gate)
            {
                while (_count < target && !_stop)
                {
                    if (!Monitor.Wait(_gate, 100))
                    {
                        break;
                    }
                }
                return _count;
            }
        }

        /// <summary>
        /// Counting thread: waits for each vblank from the kernel, or sleeps one period when there
        /// is no source or the wait fails, then raises the count and wakes all waiters.
        /// </summary>
        private void Loop()
        {
            var wait = new Native.WaitForVblankEvent { Adapter = _adapter, Device = 0, VidPnSourceId = _source };
            while (!_stop)
            {
                // Zonder recent gebruik rust de klok tot WaitUntil hem wekt.
                if (Environment.TickCount64 - Interlocked.Read(ref _lastUseTicks) > 1000)
                {
                    // Resets and then waits, so a WaitUntil that sets the event after the reset
                    // wakes the loop at once; otherwise the condition is checked again after a
                    // second.
                    _active.Reset();
                    _active.Wait(1000);
                    continue;
                }
                // Falls back to sleeping the rounded period, for example 17 ms for 16.67 ms, and
                // never less than 1 ms.
                if (_adapter == 0 || Native.D3DKMTWaitForVerticalBlankEvent(ref wait) != 0)
                {
                    Thread.Sleep(Math.Max(1, (int)Math.Round(_refreshMs)));
                }
                lock (_gate)
                {
                    _count++;
                    // PulseAll wakes every waiter, and each one checks its own target against the
                    // new count.
                    Monitor.PulseAll(_gate);
                }
            }
        }

        /// <summary>
        /// Stops the loop, wakes both the idle wait and any waiters, waits up to 200 ms for the
        /// thread, then closes the adapter if one was opened.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            _active.Set();
            lock (_gate)
            {
                Monitor.PulseAll(_gate);
            }
            _thread.Join(200);
            if (_adapter == 0)
            {
                return;
            }
            var close = new Native.CloseAdapter { Adapter = _adapter };
            Native.D3DKMTCloseAdapter(ref close);
            _adapter = 0;
        }
    }

    /// <summary>
    /// Entry-point resolver given to OpenTK's GL.LoadBindings.
    /// </summary>
    private sealed class WglBindings : OpenTK.IBindingsContext
    {
        /// <summary>
        /// Static, so opengl32.dll is loaded once per process for the fallback lookups.
        /// </summary>
        private static readonly nint OpenGl32 = Native.LoadLibrary("opengl32.dll");

        /// <summary>
        /// Tries wglGetProcAddress first; for the small sentinel results, it looks the name up
        /// among the exports of opengl32.dll instead.
        /// </summary>
        public nint GetProcAddress(string procName)
        {
            var address = Native.wglGetProcAddress(procName);
            var value = address.ToInt64();
            // wglGetProcAddress geeft -1..3 terug voor de functies van OpenGL 1.1.
            if (value >= -1 && value <= 3)
            {
                address = Native.GetProcAddress(OpenGl32, procName);
            }
            return address;
        }
    }

    /// <summary>
    /// Win32 constants, P/Invoke declarations and interop structs used above; each struct is passed
    /// by reference to native code, so its field order follows the native layout.
    /// </summary>
    internal static class Native
    {
        public const uint CsOwnDc = 32;
        public const uint CsDblClks = 8;
        public const uint WsChild = 0x40000000;
        public const uint WsVisible = 0x10000000;
        public const uint WsClipSiblings = 0x04000000;
        public const uint WsClipChildren = 0x02000000;
        public const uint WmSetFocus = 7;
        public const uint WmPaint = 15;
        public const uint WmEraseBkgnd = 20;
        public const uint WmSetCursor = 32;
        public const uint WmMouseMove = 512;
        public const uint WmLButtonDown = 513;
        public const uint WmLButtonUp = 514;
        public const uint WmLButtonDblClk = 515;
        public const uint WmRButtonDown = 516;
        public const uint WmRButtonUp = 517;
        public const uint WmRButtonDblClk = 518;
        public const uint WmMButtonDown = 519;
        public const uint WmMButtonUp = 520;
        public const uint WmMButtonDblClk = 521;
        public const uint WmMouseWheel = 522;
        public const uint WmCaptureChanged = 533;
        public const uint WmMouseLeave = 675;
        public const uint TmeLeave = 2;
        public const uint SwpNoZOrder = 4;
        public const uint SwpNoActivate = 16;
        /// <summary>
        /// Compared with the low word of lParam in WM_SETCURSOR to detect the client area.
        /// </summary>
        public const long HtClient = 1;
        public const uint PfdDrawToWindow = 4;
        public const uint PfdSupportOpenGl = 32;
        public const uint PfdDoubleBuffer = 1;

        [DllImport("user32.dll")]
        public static extern nint MonitorFromWindow(nint hwnd, uint flags);

        [DllImport("user32.dll")]
        public static extern int GetMessageTime();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool EnumDisplaySettings(string device, int mode, ref DevMode devMode);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        public static extern nint CreateDC(string? driver, string device, string? output, nint mode);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(nint hdc);

        /// <summary>
        /// Returns an NTSTATUS; VblankClock.Open treats zero as success.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern int D3DKMTOpenAdapterFromHdc(ref OpenAdapterFromHdc data);

        [DllImport("gdi32.dll")]
        public static extern int D3DKMTWaitForVerticalBlankEvent(ref WaitForVblankEvent data);

        [DllImport("gdi32.dll")]
        public static extern int D3DKMTCloseAdapter(ref CloseAdapter data);

        /// <summary>
        /// SetLastError is enabled so a failure code can be read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ushort RegisterClassEx(ref WndClassEx windowClass);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool UnregisterClass(string className, nint instance);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

        [DllImport("user32.dll")]
        public static extern nint DefWindowProc(nint hwnd, uint message, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(nint hwnd);

        [DllImport("user32.dll")]
        public static extern bool ValidateRect(nint hwnd, nint rect);

        /// <summary>
        /// cursorName is an integer here, so MapCursor can pass numeric system cursor ids instead
        /// of a string.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern nint LoadCursor(nint instance, nint cursorName);

        [DllImport("user32.dll")]
        public static extern nint SetCursor(nint cursor);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out PointInt point);

        [DllImport("user32.dll")]
        public static extern nint WindowFromPoint(PointInt point);

        [DllImport("user32.dll")]
        public static extern nint GetDC(nint hwnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(nint hwnd, nint hdc);

        [DllImport("user32.dll")]
        public static extern bool GetClientRect(nint hwnd, out Rect rect);

        [DllImport("user32.dll")]
        public static extern bool ScreenToClient(nint hwnd, ref PointInt point);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll")]
        public static extern nint SetCapture(nint hwnd);

        [DllImport("user32.dll")]
        public static extern nint GetCapture();

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern nint SetFocus(nint hwnd);

        [DllImport("user32.dll")]
        public static extern nint GetParent(nint hwnd);

        [DllImport("user32.dll")]
        public static extern bool TrackMouseEvent(ref TrackMouseEventInfo info);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern nint GetModuleHandle(string? name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern nint LoadLibrary(string name);

        /// <summary>
        /// Declared with CharSet.Ansi because GetProcAddress takes ANSI export names.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern nint GetProcAddress(nint module, string name);

        [DllImport("gdi32.dll")]
        public static extern int ChoosePixelFormat(nint hdc, ref PixelFormatDescriptor pfd);

        [DllImport("gdi32.dll")]
        public static extern bool SetPixelFormat(nint hdc, int format, ref PixelFormatDescriptor pfd);

        [DllImport("gdi32.dll")]
        public static extern bool SwapBuffers(nint hdc);

        [DllImport("opengl32.dll")]
        public static extern nint wglCreateContext(nint hdc);

        [DllImport("opengl32.dll")]
        public static extern bool wglMakeCurrent(nint hdc, nint context);

        [DllImport("opengl32.dll")]
        public static extern bool wglDeleteContext(nint context);

        [DllImport("opengl32.dll", CharSet = CharSet.Ansi)]
        public static extern nint wglGetProcAddress(string name);

        /// <summary>
        /// Input to D3DKMTCloseAdapter, filled from the adapter handle that Open obtained.
        /// </summary>
        public struct CloseAdapter
        {
            public uint Adapter;
        }

        /// <summary>
        /// Wide-character display-mode layout; Size must be set before EnumDisplaySettings, and
        /// TrackMonitor reads only DisplayFrequency.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            public short SpecVersion;
            public short DriverVersion;
            public short Size;
            public short DriverExtra;
            public int Fields;
            public int PositionX;
            public int PositionY;
            public int DisplayOrientation;
            public int DisplayFixedOutput;
            public short Color;
            public short Duplex;
            public short YResolution;
            public short TTOption;
            public short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FormName;
            public short LogPixels;
            public int BitsPerPel;
            public int PelsWidth;
            public int PelsHeight;
            public int DisplayFlags;
            /// <summary>
            /// Refresh rate in hertz, turned into _refreshMs by TrackMonitor.
            /// </summary>
            public int DisplayFrequency;
            public int IcmMethod;
            public int IcmIntent;
            public int MediaType;
            public int DitherType;
            public int Reserved1;
            public int Reserved2;
            public int PanningWidth;
            public int PanningHeight;
        }

        public struct Luid
        {
            public uint Low;
            public int High;
        }

        /// <summary>
        /// Wide-character monitor info; DeviceName feeds both EnumDisplaySettings and CreateDC.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MonitorInfoEx
        {
            public int Size;
            public Rect Monitor;
            public Rect Work;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
        }

        /// <summary>
        /// Hdc goes in; Adapter and VidPnSourceId come out for the vblank wait.
        /// </summary>
        public struct OpenAdapterFromHdc
        {
            public nint Hdc;
            public uint Adapter;
            public Luid AdapterLuid;
            public uint VidPnSourceId;
        }

        /// <summary>
        /// Only Size, Version, Flags and the bit counts are set in CreateContext; the other fields
        /// stay zero.
        /// </summary>
        public struct PixelFormatDescriptor
        {
            public ushort Size;
            public ushort Version;
            public uint Flags;
            public byte PixelType;
            public byte ColorBits;
            public byte RedBits;
            public byte RedShift;
            public byte GreenBits;
            public byte GreenShift;
            public byte BlueBits;
            public byte BlueShift;
            public byte AlphaBits;
            public byte AlphaShift;
            public byte AccumBits;
            public byte AccumRedBits;
            public byte AccumGreenBits;
            public byte AccumBlueBits;
            public byte AccumAlphaBits;
            public byte DepthBits;
            public byte StencilBits;
            public byte AuxBuffers;
            public byte LayerType;
            public byte Reserved;
            public uint LayerMask;
            public uint VisibleMask;
            public uint DamageMask;
        }

        public struct PointInt
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Native client rectangle filled by GetClientRect, separate from WPF's Rect.
        /// </summary>
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Size must be set before TrackMouseEvent; HoverTime stays zero because only leave
        /// tracking is requested.
        /// </summary>
        public struct TrackMouseEventInfo
        {
            public int Size;
            public uint Flags;
            public nint Track;
            public uint HoverTime;
        }

        /// <summary>
        /// Filled from the clock's adapter and source, with Device left at zero.
        /// </summary>
        public struct WaitForVblankEvent
        {
            public uint Adapter;
            public uint Device;
            public uint VidPnSourceId;
        }

        /// <summary>
        /// The int array is marshaled as a pointer to its first element, which the zero-terminated
        /// attribute list needs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate nint WglCreateContextAttribs(nint hdc, nint share, int[] attributes);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate bool WglSwapInterval(int interval);

        /// <summary>
        /// Wide-character class description; Size must equal the marshaled size, and WndProc holds
        /// the pointer taken from _wndProc.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WndClassEx
        {
            public int Size;
            public uint Style;
            public nint WndProc;
            public int ClassExtra;
            public int WindowExtra;
            public nint Instance;
            public nint Icon;
            public nint Cursor;
            public nint Background;
            public string? MenuName;
            public string ClassName;
            public nint IconSmall;
        }

        public delegate nint WndProc(nint hwnd, uint message, nint wParam, nint lParam);
    }

    /// <summary>
    /// Signature of WindowProc; the _wndProc field holds an instance of it, so the pointer given to
    /// RegisterClassEx stays callable.
    /// </summary>
    private delegate nint WndProc(nint hwnd, uint message, nint wParam, nint lParam);
}
