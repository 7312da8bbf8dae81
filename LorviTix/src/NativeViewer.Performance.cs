/*
 * Times GPU work with OpenGL queries, schedules frames through the WPF Dispatcher, records
 * optional diagnostics, hosts the viewport overlay panels and routes window-level wheel and
 * surface pointer input into the gesture code. RequestFrame merges requests into one Dispatcher
 * item. RunFrame renders and passes AfterPresent to GLView.PresentAsync. AfterPresent clears the
 * in-flight flag and calls RunFrame directly for as long as the render pump conditions hold.
 * BeginGpuFrameTimer and EndGpuFrameTimer must be called as a pair around a frame; they share a
 * six-slot query ring whose results feed RecordGpuSample.
 */
using OpenTK.Graphics.OpenGL4;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DrawBufferMode = OpenTK.Graphics.OpenGL4.DrawBufferMode;
using ClearBufferMask = OpenTK.Graphics.OpenGL4.ClearBufferMask;
using ReadBufferMode = OpenTK.Graphics.OpenGL4.ReadBufferMode;

namespace LorviTix;

public partial class NativeViewer
{
    #region GPU task timer queries

    /// <summary>
    /// Writes a timestamp into the next slot of _tsQ, counted from _tsBase, and post-increments
    /// _tsIdx. It does nothing unless timestamp capture is active and the array exists.
    /// </summary>
    void Mark() { if (_tsActive && _tsQ != null) GL.QueryCounter(_tsQ[_tsBase + _tsIdx++], OpenTK.Graphics.OpenGL4.QueryCounterTarget.Timestamp); }

    void EnsureGpuTimerQueries()
    {
        // A zero first id means the six query names have not been generated yet. Both modes share
        // them: blocking mode uses slots 0 and 1, and the ring uses all six.
        if (_gpuQ[0] == 0)
            GL.GenQueries(6, _gpuQ);
    }

    void RecordProbeQueryWait(long started)
    {
        // A zero start means probing was off when the wait began, so there is nothing to record.
        if (started == 0)
            return;
        // Converts Stopwatch ticks to milliseconds. For example, 50,000 ticks at a frequency of
        // 10,000,000 gives 5 ms.
        double waitMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        // Only the worst wait seen is kept.
        _probeGpuQueryWaitMaxMs = Math.Max(_probeGpuQueryWaitMaxMs, waitMs);
    }

    /// <summary>
    /// Returns the slot to hand to EndGpuFrameTimer, or -1 when no query was begun.
    /// </summary>
    int BeginGpuFrameTimer(bool fullQuality)
    {
        EnsureGpuTimerQueries();

        // Diagnostic blocking mode: read the previous query immediately after
        // its frame presents. Production mode leaves obsolete/late query
        // results queued for a later frame instead of stalling the pipeline.
        if (_probeBlockingGpuQuery)
        {
            // Frame parity alternates between slots 0 and 1.
            int q = _gpuFrame & 1;
            // Frames 0 and 1 have no earlier query in the other slot to read yet.
            if (_gpuFrame >= 2)
            {
                // The other slot holds the previous frame's query; this
                // diagnostic mode deliberately waits for its result.
                long queryWaitStarted = _probe ? Stopwatch.GetTimestamp() : 0;
                GL.GetQueryObject(_gpuQ[1 - q],
                    GetQueryObjectParam.QueryResult, out long elapsedNs);
                RecordProbeQueryWait(queryWaitStarted);
                // The quality flag comes from the other slot. When q is 0 the previous query used
                // slot 1, so _blockingQueryFullQuality1 applies. Dividing nanoseconds by 1e6 gives
                // milliseconds.
                RecordGpuSample(elapsedNs / 1e6, q == 0 ? _blockingQueryFullQuality1 : _blockingQueryFullQuality0);
            }

            // Stores the flag for the slot now being started, so the next frame can pair it with
            // this query's result.
            if (q == 0) _blockingQueryFullQuality0 = fullQuality;
            else _blockingQueryFullQuality1 = fullQuality;
            GL.BeginQuery(QueryTarget.TimeElapsed, _gpuQ[q]);
            return q;
        }

        // Collect every finished result. If the pool is full, skip this GPU
        // sample instead of stalling the UI thread on GL.GetQueryObject.
        long queryWaitStart = _probe ? Stopwatch.GetTimestamp() : 0;
        // Drains results in issue order starting at _gpuQueryRead. It stops at the first slot that
        // is not pending or whose result is not ready. For example, with read at 2, slots 2 and 3
        // pending and only 2 ready, slot 2 is recorded, read moves to 3 and the loop ends.
        while (_gpuQPending[_gpuQueryRead])
        {
            GL.GetQueryObject(_gpuQ[_gpuQueryRead], GetQueryObjectParam.QueryResultAvailable,
                out int available);
            if (available == 0)
                break;
            GL.GetQueryObject(_gpuQ[_gpuQueryRead], GetQueryObjectParam.QueryResult, out long ticks);
            RecordGpuSample(ticks / 1e6, _gpuQFullQuality[_gpuQueryRead]);
            _gpuQPending[_gpuQueryRead] = false;
            // Wraps around the six-slot ring.
            _gpuQueryRead = (_gpuQueryRead + 1) % 6;
        }
        RecordProbeQueryWait(queryWaitStart);

        int queryWrite = _gpuQueryWrite;
        // A still-pending write slot means all six queries are awaiting results, so this frame is
        // not timed.
        if (_gpuQPending[queryWrite])
            return -1;

        _gpuQFullQuality[queryWrite] = fullQuality;
        GL.BeginQuery(QueryTarget.TimeElapsed, _gpuQ[queryWrite]);
        return queryWrite;
    }

    void EndGpuFrameTimer(int slot)
    {
        // A slot of -1 means BeginQuery was never called, so EndQuery must not be issued.
        if (slot < 0)
            return;
        GL.EndQuery(QueryTarget.TimeElapsed);
        if (!_probeBlockingGpuQuery)
        {
            // Only ring mode marks the slot as awaiting a result and advances the write index.
            // Blocking mode picks its slot from _gpuFrame parity instead.
            _gpuQPending[slot] = true;
            _gpuQueryWrite = (slot + 1) % 6;
        }
        // Advances in both modes; blocking mode's slot choice depends on it.
        _gpuFrame++;
    }
    #endregion
    #region User-initiated rendering pump

    void StartRenderPump()
    {
        // AfterPresent keeps the pump running only while this flag is set.
        _renderPumpActive = true;
        RequestFrame();
    }

    void StopRenderPump()
    {
        // Only clears the flag, so a frame already scheduled or in flight still runs.
        _renderPumpActive = false;
    }

    #endregion
    #region Scheduled rendering

    void RequestFrame()
    {
        // Coalesce repeated requests into one Dispatcher item. A request made
        // while a frame is in flight is remembered and served after present.
        if (_frameInFlight) { _frameRequestedInFlight = true; return; }
        // A Dispatcher item is already queued, so this request is covered by it.
        if (_frameScheduled) return;
        _frameScheduled = true;
        // Render priority runs the frame alongside WPF's own rendering work.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RunFrame));
    }

    void RunFrame()
    {
        // Cleared first so requests made after this point can queue again. AfterPresent also
        // relies on this when it calls RunFrame directly.
        _frameScheduled = false;
        if (_frameInFlight) { _frameRequestedInFlight = true; return; }
        // If the view is hidden or the GL context cannot be made current, the frame is dropped
        // with no present. _frameInFlight stays false, so a later request can still run.
        if (!IsVisible || !GLView.IsReady || !GLView.EnsureCurrent())
            return;
        _frameInFlight = true;
        _compositionTicks++;
        // Probe counters used to measure frame pacing.
        if (_probe) { _paceLastTick = Stopwatch.GetTimestamp(); _paceTicksSinceRender++; }

        AdvanceWalkCamera();

        // Held walk keys keep the pump active for another 500 ms.
        if (_walkKeys != 0) _activeUntilTick = Environment.TickCount64 + 500;

        // Time step for the walk physics; the first frame assumes 60 fps.
        long now = Stopwatch.GetTimestamp();
        // The delta is the tick difference divided by Stopwatch.Frequency. For example, 166,667
        // ticks at 10 MHz gives about 16.7 ms.
        TimeSpan frameDelta = _lastFrameTimestamp == 0 ? TimeSpan.FromSeconds(1.0 / 60.0)
            : TimeSpan.FromSeconds((now - _lastFrameTimestamp) / (double)Stopwatch.Frequency);
        _lastFrameTimestamp = now;

        // Rendering starts on the default framebuffer's back buffer, whatever an earlier capture
        // or pass left bound.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        GL.DrawBuffer(DrawBufferMode.Back);
        // The finally block still logs, captures and presents when OnGlRender throws.
        try
        {
            OnGlRender(frameDelta);
        }
        finally
        {
            // Logged with invariant culture so decimal separators in the log do not depend on
            // locale.
            if (_inputLog is not null)
                WriteInputLog(FormattableString.Invariant($"F {now} drag={(_drag ? 1 : 0)} moved={(_moved ? 1 : 0)} down=({_down.X:0.0},{_down.Y:0.0}) pending=({_pendingGesturePoint.X:0.0},{_pendingGesturePoint.Y:0.0}) yaw={_yaw:0.000000} pitch={_pitch:0.000000} eye=({_eye.X:0.0},{_eye.Y:0.0},{_eye.Z:0.0}) pivot=({_gPivot.X:0},{_gPivot.Y:0},{_gPivot.Z:0})"));

            // Runs before the present so the back buffer still holds this frame.
            if (_frameCapDir is not null) CaptureFrameForDiagnosis(now, _lastFrameWasMotion);
            // The timestamp and motion flag travel with the present, and AfterPresent is the
            // continuation.
            GLView.PresentAsync(AfterPresent, now, _lastFrameWasMotion);
        }
    }

    #endregion
    #region Diagnostic frame capture (BRIVATO_FRAMECAP)

    void WriteInputLog(string line)
    {
        // Serialises writes, because GLView.InputLog is also pointed at this method. Write
        // failures are swallowed.
        lock (_inputLogGate)
        {
            try { _inputLog?.WriteLine(line); }
            catch { /* diagnostic only: never destabilize input/presentation */ }
        }
    }

    void CaptureFrameForDiagnosis(long ticks, bool motion)
    {
        // Capture happens only once. After a flush _frameCapDone stays set, so no later frames are
        // collected.
        if (_frameCapDone || _frameCapDir is null) return;
        // While not in motion, fewer than ten collected frames stay buffered until motion resumes.
        if (!motion)
        {
            // Once motion stops, flush what has been captured so far.
            if (_frameCaps.Count >= 10) FlushFrameCaps();
            return;
        }
        int w = GLView.DeviceWidth, h = GLView.DeviceHeight;
        // Capture a centered crop of at most 640x400.
        int cw = Math.Min(w, 640), ch = Math.Min(h, 400);
        // Centres the crop. At 1920x1080 the crop is 640x400 with offsets 640 and 340.
        int ox = (w - cw) / 2, oy = (h - ch) / 2;
        // The texture and FBO are created on first use and resized when the crop size changes;
        // existing ids are reused.
        if (_frameCapFbo == 0 || cw != _frameCapW || ch != _frameCapH)
        {
            if (_frameCapFbo is 0) _frameCapFbo = GL.GenFramebuffer();
            if (_frameCapTex is 0) _frameCapTex = GL.GenTexture();
            _frameCapW = cw; _frameCapH = ch;
            GL.BindTexture(TextureTarget.Texture2D, _frameCapTex);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, cw, ch, 0,
                PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _frameCapFbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                TextureTarget.Texture2D, _frameCapTex, 0);
        }
        // Copies the back-buffer crop into the capture texture. Source and destination sizes
        // match, so Nearest does no scaling.
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
        GL.ReadBuffer(ReadBufferMode.Back);
        GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, _frameCapFbo);
        GL.BlitFramebuffer(ox, oy, ox + cw, oy + ch, 0, 0, cw, ch, ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
        // Reads back from the capture texture rather than the window.
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _frameCapFbo);
        GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
        var rgba = new byte[cw * ch * 4];
        // Pack alignment 1 keeps rows tightly packed at cw*4 bytes. A 640x400 crop fills 1,024,000
        // bytes.
        GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
        GL.ReadPixels(0, 0, cw, ch, PixelFormat.Bgra, PixelType.UnsignedByte, rgba);
        // Restores the default framebuffer and back buffer for read and draw, the state rendering
        // and presenting expect.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        GL.ReadBuffer(ReadBufferMode.Back);
        GL.DrawBuffer(DrawBufferMode.Back);
        _frameCaps.Add((ticks, cw, ch, rgba));
        // Reaching FrameCapMax also flushes, which ends capturing.
        if (_frameCaps.Count >= FrameCapMax) FlushFrameCaps();
    }

    void FlushFrameCaps()
    {
        // Marked done and the list copied and cleared on this thread, so the background task never
        // touches _frameCaps.
        _frameCapDone = true;
        string dir = _frameCapDir!;
        var frames = _frameCaps.ToArray();
        _frameCaps.Clear();
        // PNG encoding and file writes run on the thread pool, off the UI thread.
        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(dir);
                // freq for converting ticks to frame deltas in analysis
                var stamps = new StringBuilder($"# freq={Stopwatch.Frequency} scale=1 crop=center\n");
                for (int i = 0; i < frames.Length; i++)
                {
                    var (t, w, h, px) = frames[i];
                    int stride = w * 4;
                    // OpenGL returns rows bottom-up, so rows are reversed into top-down order for
                    // the bitmap.
                    var flipped = new byte[px.Length];
                    for (int y = 0; y < h; y++)
                        Array.Copy(px, y * stride, flipped, (h - 1 - y) * stride, stride);
                    var bmp = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                        null, flipped, stride);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(bmp));
                    // Files are numbered in capture order: c0000.png, c0001.png and so on.
                    string name = $"c{i:D4}.png";
                    using (var fs = File.Create(Path.Combine(dir, name))) png.Save(fs);
                    // Each stamps.txt line pairs a frame's Stopwatch tick with its file name.
                    stamps.Append($"C {t} {name}\n");
                }
                File.WriteAllText(Path.Combine(dir, "stamps.txt"), stamps.ToString());
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine("[NativeViewer] framecap mislukt: " + ex.Message); }
        });
    }

    void StartInputLogFromEnvironment()
    {
        // A non-blank BRIVATO_FRAMECAP turns on frame capture into that directory.
        string? frameCap = Environment.GetEnvironmentVariable("BRIVATO_FRAMECAP");
        if (!string.IsNullOrWhiteSpace(frameCap))
            _frameCapDir = frameCap;
        string? path = Environment.GetEnvironmentVariable("BRIVATO_INPUTLOG");
        // The log is opened once and overwrites any existing file.
        if (string.IsNullOrWhiteSpace(path) || _inputLog is not null) return;
        try
        {
            _inputLog = new StreamWriter(path, false) { AutoFlush = true };
            _inputLog.WriteLine($"# freq={Stopwatch.Frequency}");
            // The surface host writes into the same log through this delegate.
            GLView.InputLog = WriteInputLog;
        }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine("[NativeViewer] inputlog niet te openen: " + ex.Message); }
    }
    #endregion
    #region Host-driven viewport panels (OverlayPanel design system)

    // Keep scheduled rendering active while input, walking, or an edge/SSAO
    // fade is still settling.
    void AfterPresent()
    {
        _frameInFlight = false;
        // Takes over a request that arrived while the frame was in flight.
        bool more = _frameRequestedInFlight;
        _frameRequestedInFlight = false;
        // && binds tighter than ||: either an edge or an SSAO fade in progress counts. A fade
        // keeps the pump alive for at most 3 s past _activeUntilTick.
        bool fadeActive = (_edges && _edgeFade < 1f || _ssao && _ssaoFade < 1f)
            && Environment.TickCount64 < _activeUntilTick + 3000;
        // Continues only while the pump is on and walk keys are held, the active window is open,
        // _idleT is under 0.54 or a fade is running.
        bool pump = _renderPumpActive && (_walkKeys != 0
            || Environment.TickCount64 < _activeUntilTick
            || _idleT < 0.54 || fadeActive);
        // Once dropped, the pump stays off until StartRenderPump is called again.
        if (!pump) _renderPumpActive = false;
        if (pump || more)
        {
            // Set before the direct call so a RequestFrame in between does not queue a duplicate;
            // RunFrame clears it.
            _frameScheduled = true;
            RunFrame();
        }
    }

    public void Wake(bool immediate = true)
    {
        // Keeps the pump active for at least 500 ms from now.
        _activeUntilTick = Environment.TickCount64 + 500;
        StartRenderPump();
    }

    // Window.GetWindow is null until the control is attached to a window's
    // visual tree. Panels added before then are queued in _pendingViewportOverlays.
    void CreateViewportOverlays()
    {
        // Runs once; later calls do nothing.
        if (_overlays is not null) return;
        if (Window.GetWindow(this) is not { } owner) return;
        _overlays = new ViewportOverlayHost(GLView, owner);
        _overlays.PanelsChanged += () => ViewportPanelsChanged?.Invoke();
        // Built-in layers and panels register before any queued ones.
        _overlays.AddLayer(AnchoredOverlayLayer, MeasureOverlay, clickThrough: true);
        _overlays.AddLayer(AnchoredOverlayLayer, OverlayCanvas, clickThrough: true);
        _overlays.AddLayer("diagnostiek", DiagPanel, clickThrough: true);
        _overlays.AddPanel(SectionHandleDock, acceptsTyping: false);
        _overlays.AddPanel(MeasureSnapBar, acceptsTyping: false);
        _overlays.AddPanel(OrientationGizmo, acceptsTyping: false);
        _overlays.AddPanel(NavigationMapPanel, acceptsTyping: false);
        // A null group marks a queued panel. For panels the third element holds acceptsTyping,
        // even though it is named clickThrough here.
        foreach (var (element, group, clickThrough) in _pendingViewportOverlays)
        {
            if (group is null)
                _overlays.AddPanel(element, clickThrough);
            else
                _overlays.AddLayer(group, element, clickThrough);
        }
        // The queue is applied once, since later attachments go straight to the host.
        _pendingViewportOverlays.Clear();
        // Mirror the control's own visibility: a hidden viewport must not
        // keep its overlay windows visible.
        _overlays.SetVisible(IsVisible);
    }

    public void AttachViewportPanel(FrameworkElement element, bool acceptsTyping = false)
    {
        // Attached now if the host exists, otherwise queued for CreateViewportOverlays.
        if (_overlays is not null)
            _overlays.AddPanel(element, acceptsTyping);
        else
            _pendingViewportOverlays.Add((element, null, acceptsTyping));
    }

    // Layers are grouped by name; regular panels go through AttachViewportPanel.
    public void AttachViewportLayer(string group, FrameworkElement element, bool clickThrough)
    {
        if (_overlays is not null)
            _overlays.AddLayer(group, element, clickThrough);
        else
            _pendingViewportOverlays.Add((element, group, clickThrough));
    }

    public void SetViewportPanelMargin(FrameworkElement element, Thickness margin)
    {
        // Without a host the margin is set on the element directly.
        if (_overlays is not null) _overlays.SetPanelMargin(element, margin);
        else element.Margin = margin;
    }

    public IReadOnlyList<(FrameworkElement Element, Rect Bounds)> GetViewportPanelBounds()
        => _overlays?.GetVisiblePanelBounds() ?? Array.Empty<(FrameworkElement, Rect)>();

    public event Action? ViewportPanelsChanged;

    #endregion
    #region Legacy WebView-parent pointer compatibility
    void ReportSurfaceError()
    {
        // Substitutes a fixed cause when InitError is blank. The message is stored in _loadError
        // and raised through LoadFailed.
        var detail = string.IsNullOrWhiteSpace(GLView.InitError) ? "onbekende oorzaak" : GLView.InitError;
        _loadError = "3D-weergave niet beschikbaar: " + detail;
        LoadFailed?.Invoke(_loadError);
    }

    // Catch WM_MOUSEWHEEL at the window level so wheel input reaches the 3D
    // surface even when another child window holds keyboard focus.
    void HookWheelFallback()
    {
        // Hooks only once; UnhookWheelFallback resets this so the hook can be added again.
        if (_wheelSource is not null) return;
        // If the control is not hosted in an HwndSource this is null, and ?. skips adding the
        // hook.
        _wheelSource = PresentationSource.FromVisual(this) as HwndSource;
        _wheelSource?.AddHook(WheelFallbackHook);
    }

    void UnhookWheelFallback()
    {
        _wheelSource?.RemoveHook(WheelFallbackHook);
        _wheelSource = null;
    }

    IntPtr WheelFallbackHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Returning zero without setting handled leaves every other message, and wheel input while
        // hidden or without a surface, to normal processing.
        if (message != 0x020A // WM_MOUSEWHEEL
            || !IsVisible
            || GLView.SurfaceHandle == IntPtr.Zero)
            return IntPtr.Zero;

        // The low and high words of lParam are signed 16-bit screen x and y, so positions on
        // monitors left of or above the primary stay negative. For example, 0x0064FFF6 gives (-10,
        // 100).
        var screen = new Point(unchecked((short)(long)lParam), unchecked((short)((long)lParam >> 16)));
        Point local;
        // Conversion can fail when the view is not connected to a presentation source; the wheel
        // is then passed on.
        try { local = GLView.PointFromScreen(screen); }
        catch (InvalidOperationException) { return IntPtr.Zero; }
        // The point must fall inside GLView's own bounds.
        if (local.X < 0 || local.Y < 0
            || local.X >= GLView.ActualWidth || local.Y >= GLView.ActualHeight)
            return IntPtr.Zero;

        // Wheel belongs to whatever window is visually on top at the cursor,
        // never to shared keyboard focus.
        if (!IsPointOverSurface(screen)) return IntPtr.Zero;
        // The high word of wParam is the signed wheel delta, ±120 per notch on a standard wheel.
        OnSurfacePointerWheel(local, unchecked((short)((long)wParam >> 16)));
        // Marked handled so WPF does not process the same wheel message again.
        handled = true;
        return IntPtr.Zero;
    }

    // Ask Windows which window is under the cursor; only the 3D surface
    // itself counts.
    bool IsPointOverSurface(Point screen)
    {
        var hit = SurfaceWindowFromPoint((int)screen.X, (int)screen.Y);
        // Any other window on top at that point, including overlay windows, returns a different
        // handle.
        return hit == GLView.SurfaceHandle;
    }

    static IntPtr SurfaceWindowFromPoint(int x, int y)
        => GlSurfaceHost.Native.WindowFromPoint(new GlSurfaceHost.Native.PointInt { X = x, Y = y });

    void OnSurfacePointerDown(int button, Point position, int clickCount)
    {
        // Shift, Alt and Control are sampled at the moment of the press.
        GestureBegin(button, position, (Keyboard.Modifiers & ModifierKeys.Shift) != 0, clickCount,
            (Keyboard.Modifiers & ModifierKeys.Alt) != 0, (Keyboard.Modifiers & ModifierKeys.Control) != 0,
            captureMouse: true);
    }

    void OnSurfacePointerUp(int button, Point position)
    {
        // Ignores releases with no active gesture, or of a different button from the one that
        // started it.
        if (!_drag && !_faceDrag) return;
        if (button != _gBtn) return;
        // Applies the release position before ending so the gesture ends where the button was
        // released.
        GestureMove(position);
        var ended = GestureEnd();
        // Release the surface's mouse capture before raising the context event.
        if (GLView.IsMouseCaptured) GLView.ReleaseMouseCapture();
        // Raised only when GestureEnd returns true, using the hit data gathered during the
        // gesture.
        if (ended) ReviewContextRequested?.Invoke(new ReviewContextHit(
            KeyFromGlobal(_gHitId), _gHitPoint, _gHitAxis, _gHitNormal, RuntimeGeneration));
    }

    void OnSurfacePointerWheel(Point position, int delta)
        => WheelZoom(position, delta, (Keyboard.Modifiers & ModifierKeys.Control) != 0);
    #endregion
}
