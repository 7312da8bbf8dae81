/*
 * Measurement snapping reads the GPU back asynchronously so the render loop never stalls on it.
 * After the resolve pass, ProcessSurfaceSnapAfterResolve queues reads into one pixel-pack buffer
 * from a small ring, guarded by a fence. It reads nine depth samples around the cursor and, in
 * non-surface snap modes, a small window of topology marker pixels drawn into the pick
 * framebuffer. On a later frame ConsumeSurfaceSnapRead polls that fence without waiting, copies
 * the floats back and drops results whose generation changed. It then unprojects depth or picks
 * vertex and edge candidates by mode and applies the snap. The in-flight fields snapshot the
 * matrix, sizes and cursor at issue time, so decoding uses the state the pixels were rendered
 * with.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using Xbim.Common.Geometry; using Xbim.Ifc; using Xbim.Ifc4.Interfaces;
using OpenTK.Graphics; using OpenTK.Graphics.OpenGL4; using OpenTK.Mathematics; using M = OpenTK.Mathematics;
namespace LorviTix;
public partial class NativeViewer
{
    /// <summary>Renders visible snap edges and vertices only around the cursor.</summary>
    bool RenderMeasureSnapTopology(ref Matrix4 vp, int rw, int rh,
        out int x, out int y, out int width, out int height, out int cursorX, out int cursorY)
    {
        // All outputs are zeroed first so callers get defined values when the method returns
        // false.
        x = y = width = height = cursorX = cursorY = 0;
        if (!_measureMode || _measureSnapMode == MeasureSnapMode.Surface || _gpu.Count == 0)
            return false;
        if (!_gpu.Any(model => model.SnapEdgeIndices > 0 || model.SnapVertexIndices > 0))
            return false;
        // The cursor is converted from DIPs to framebuffer pixels with Y flipped for OpenGL's
        // bottom-left origin; with cw=800, rw=1600, ch=600, rh=1200 and the cursor at (400,100),
        // this gives (800, 1199-200=999).
        double cw = Math.Max(1.0, GLView.ActualWidth), ch = Math.Max(1.0, GLView.ActualHeight);
        cursorX = Math.Clamp((int)(_surfaceSnapCursorDip.X / cw * rw), 0, rw - 1);
        cursorY = Math.Clamp(rh - 1 - (int)(_surfaceSnapCursorDip.Y / ch * rh), 0, rh - 1);
        double ppd = Math.Max(rw / cw, rh / ch);
        // Pixels per DIP times the DIP radius gives the window half-size, clamped to between 1 and
        // MeasureSnapMaxRadiusPx pixels.
        int radiusPx = Math.Clamp((int)Math.Ceiling(MeasureSnapRadiusDip * ppd), 1, MeasureSnapMaxRadiusPx);
        // The window is cut at the framebuffer edges, so near a border it can be narrower than
        // 2*radius+1 or off-centre.
        x = Math.Max(0, cursorX - radiusPx);
        y = Math.Max(0, cursorY - radiusPx);
        width = Math.Min(rw - x, radiusPx * 2 + 1);
        height = Math.Min(rh - y, radiusPx * 2 + 1);
        EnsurePick(rw, rh);
        // Only the window's depth is copied from the resolved scene into the pick framebuffer
        // before topology is drawn there.
        GL.BindFramebuffer(OpenTK.Graphics.OpenGL4.FramebufferTarget.ReadFramebuffer, _resolveFbo);
        GL.BindFramebuffer(OpenTK.Graphics.OpenGL4.FramebufferTarget.DrawFramebuffer, _pickFbo);
        GL.BlitFramebuffer(x, y, x + width, y + height, x, y, x + width, y + height,
            OpenTK.Graphics.OpenGL4.ClearBufferMask.DepthBufferBit,
            OpenTK.Graphics.OpenGL4.BlitFramebufferFilter.Nearest);
        GL.BindFramebuffer(OpenTK.Graphics.OpenGL4.FramebufferTarget.Framebuffer, _pickFbo);
        GL.Viewport(0, 0, rw, rh);
        // The scissor confines both the clear and the topology draw to the window. Clearing
        // attachment 1 to zero leaves marker 0 wherever nothing is drawn.
        GL.Enable(OpenTK.Graphics.OpenGL4.EnableCap.ScissorTest);
        GL.Scissor(x, y, width, height);
        GL.ClearBuffer(OpenTK.Graphics.OpenGL4.ClearBuffer.Color, 1, new[] { 0f, 0f, 0f, 0f });
        DrawMeasureSnapTopology(ref vp, rw);
        // Scissoring is switched off again so later passes draw the full viewport.
        GL.Disable(OpenTK.Graphics.OpenGL4.EnableCap.ScissorTest);
        return true;
    }
    void ProcessSurfaceSnapAfterResolve(ref Matrix4 vp, int rw, int rh)
    {
        // The flag stays set for the whole pass; the finally block resets it on early returns too.
        _surfaceSnapProcessing = true;
        try
        {
            // A finished read is consumed first, which frees its slot and clears the in-flight
            // flag before deciding whether to issue a new one.
            ConsumeSurfaceSnapRead();
            if (!_surfaceSnapIssueRequested || _surfaceSnapInFlight || rw <= 0 || rh <= 0)
                return;
            double w = Math.Max(1.0, GLView.ActualWidth), h = Math.Max(1.0, GLView.ActualHeight);
            EnsureSurfaceSnapBuffers();
            int slot = _surfaceSnapWriteSlot;
            // A slot that still holds a fence has not been read back yet, so nothing is issued
            // this frame.
            if (_surfaceSnapFences[slot] != IntPtr.Zero)
                return;

            // Topology must be drawn before the reads below, because its pixels go into the same
            // pack buffer after the depth samples.
            bool includeTopology = RenderMeasureSnapTopology(ref vp, rw, rh,
                out int topologyX, out int topologyY, out int topologyW, out int topologyH,
                out int topologyCursorX, out int topologyCursorY);
            GL.BindFramebuffer(OpenTK.Graphics.OpenGL4.FramebufferTarget.ReadFramebuffer, _resolveFbo);
            GL.ReadBuffer(OpenTK.Graphics.OpenGL4.ReadBufferMode.ColorAttachment0);
            // With a pixel-pack buffer bound, the last ReadPixels argument is a byte offset into
            // that buffer, and the copy completes asynchronously.
            GL.BindBuffer(BufferTarget.PixelPackBuffer, _surfaceSnapPbos[slot]);
            // Materialize the fixed nine-way ring once.
            for (int i = 0; i < 9; i++)
            {
                // Each ring point is clamped just inside the view; w-0.001 keeps the pixel index
                // below rw after scaling.
                double x = Math.Clamp(_surfaceSnapCursorDip.X + SurfaceSnapOffsets[i].Item1 * SurfaceSnapNearbyRadiusDip, 0, w - 0.001);
                double y = Math.Clamp(_surfaceSnapCursorDip.Y + SurfaceSnapOffsets[i].Item2 * SurfaceSnapNearbyRadiusDip, 0, h - 0.001);
                _surfaceSnapInFlightSamples[i] = new Point(x, y);
                int px = Math.Clamp((int)(x / w * rw), 0, rw - 1);
                int py = Math.Clamp(rh - 1 - (int)(y / h * rh), 0, rh - 1);
                // Depth sample i lands as one float at byte i*4, so floats 0 to 8 of the buffer
                // are the ring depths.
                GL.ReadPixels(px, py, 1, 1, OpenTK.Graphics.OpenGL4.PixelFormat.DepthComponent, OpenTK.Graphics.OpenGL4.PixelType.Float, (IntPtr)(i * 4));
            }
            if (includeTopology)
            {
                GL.BindFramebuffer(OpenTK.Graphics.OpenGL4.FramebufferTarget.ReadFramebuffer, _pickFbo);
                GL.ReadBuffer(OpenTK.Graphics.OpenGL4.ReadBufferMode.ColorAttachment1);
                // RGBA float pixels of the window follow at byte 36, row by row, four floats per
                // pixel.
                GL.ReadPixels(topologyX, topologyY, topologyW, topologyH,
                    OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, OpenTK.Graphics.OpenGL4.PixelType.Float, (IntPtr)(9 * 4));
            }
            GL.BindBuffer(BufferTarget.PixelPackBuffer, 0);
            // The fence follows all reads, so its signal means the whole buffer is ready.
            _surfaceSnapFences[slot] = GL.FenceSync(OpenTK.Graphics.OpenGL4.SyncCondition.SyncGpuCommandsComplete, OpenTK.Graphics.OpenGL4.WaitSyncFlags.None);
            GL.BindFramebuffer(OpenTK.Graphics.OpenGL4.FramebufferTarget.ReadFramebuffer, 0);
            // Issue-time state is saved because by the time the read completes, the view and
            // cursor may have moved.
            _surfaceSnapVp = vp; _surfaceSnapRw = rw; _surfaceSnapRh = rh;
            _surfaceSnapInFlightCursorDip = _surfaceSnapCursorDip;
            _surfaceSnapInFlightHasTopology = includeTopology;
            _surfaceSnapTopologyX = topologyX; _surfaceSnapTopologyY = topologyY; _surfaceSnapTopologyW = topologyW; _surfaceSnapTopologyH = topologyH;
            _surfaceSnapTopologyCursorX = topologyCursorX; _surfaceSnapTopologyCursorY = topologyCursorY;
            _surfaceSnapInFlightGeneration = _surfaceSnapGeneration;
            _surfaceSnapInFlight = true;
            _surfaceSnapIssueRequested = false;
            _surfaceSnapCursorDirty = false;
            _surfaceSnapRequests++;
        }
        finally { _surfaceSnapProcessing = false; }
    }
    /// <summary>
    /// Called once per frame before issuing; returns without blocking while the GPU is still busy.
    /// </summary>
    void ConsumeSurfaceSnapRead()
    {
        if (!_surfaceSnapInFlight)
            return;
        int slot = _surfaceSnapWriteSlot;
        var fence = _surfaceSnapFences[slot];
        // An in-flight flag without a fence has nothing to read, so it is simply cleared.
        if (fence == IntPtr.Zero)
        {
            _surfaceSnapInFlight = false;
            return;
        }
        // A zero timeout only polls; on any other status the read stays in flight and is retried
        // next frame.
        var status = GL.ClientWaitSync(fence, OpenTK.Graphics.OpenGL4.ClientWaitSyncFlags.None, 0);
        if (status != OpenTK.Graphics.OpenGL4.WaitSyncStatus.AlreadySignaled &&
            status != OpenTK.Graphics.OpenGL4.WaitSyncStatus.ConditionSatisfied)
            return;
        GL.BindBuffer(BufferTarget.PixelPackBuffer, _surfaceSnapPbos[slot]);
        // An 11x11 window gives 9 + 11*11*4 = 493 floats, or 1972 bytes.
        int floatsToRead = 9 + (_surfaceSnapInFlightHasTopology ? _surfaceSnapTopologyW * _surfaceSnapTopologyH * 4 : 0);
        GL.GetBufferSubData(BufferTarget.PixelPackBuffer, IntPtr.Zero, floatsToRead * 4, _surfaceSnapReadback);
        GL.BindBuffer(BufferTarget.PixelPackBuffer, 0);
        GL.DeleteSync(fence);
        _surfaceSnapFences[slot] = IntPtr.Zero;
        // The slot is released and the write index advances to the next buffer in the ring.
        _surfaceSnapWriteSlot = (_surfaceSnapWriteSlot + 1) % _surfaceSnapPbos.Length;
        _surfaceSnapInFlight = false;
        // A generation change since issue makes the sample stale. Hit and topology stay false,
        // clearance is reset to infinity, and the apply step clears the snap.
        bool currentSample = _surfaceSnapInFlightGeneration == _surfaceSnapGeneration;
        Vector3 world = default;
        // Ring sample 0 supplies the surface hit point.
        bool hit = currentSample && TryUnprojectSurfaceDepth(_surfaceSnapInFlightSamples[0], _surfaceSnapReadback[0], ref _surfaceSnapVp, _surfaceSnapRw, _surfaceSnapRh, out world);
        // Conservative local clearance: the closest finite depth in this
        // cursor's own nine-sample ring. Missing background samples can only
        // raise clearance slightly; they never shrink it or change the pixel.
        float nearbyClearance = float.PositiveInfinity;
        if (currentSample)
            for (int i = 0; i < 9; i++)
                if (TryUnprojectSurfaceDepth(_surfaceSnapInFlightSamples[i], _surfaceSnapReadback[i], ref _surfaceSnapVp, _surfaceSnapRw, _surfaceSnapRh, out Vector3 nearbyWorld))
                    nearbyClearance = Math.Min(nearbyClearance, (float)(nearbyWorld - _eye).Length);
        _surfaceSnapResultAvailable = currentSample;
        _surfaceSnapResultCursorDip = _surfaceSnapInFlightCursorDip;
        _surfaceSnapNearbyClearance = currentSample ? nearbyClearance : float.PositiveInfinity;
        // Select topology candidates only after validating generation.
        bool vertexHit = false, edgeHit = false;
        Vector3 vertexWorld = default, edgeWorld = default;
        if (currentSample && _surfaceSnapInFlightHasTopology)
            FindMeasureTopologyCandidates(out vertexHit, out vertexWorld, out edgeHit, out edgeWorld);
        bool resultHit;
        Vector3 resultWorld;
        MeasureSnapKind resultKind;
        // Surface mode or measure off uses the depth hit, and Vertex or Edge mode uses only that
        // kind. Any other mode prefers a vertex, then an edge, then the surface.
        if (!_measureMode || _measureSnapMode == MeasureSnapMode.Surface)
        {
            resultHit = hit; resultWorld = world; resultKind = MeasureSnapKind.Surface;
        }
        else if (_measureSnapMode == MeasureSnapMode.Vertex)
        {
            resultHit = vertexHit; resultWorld = vertexWorld; resultKind = MeasureSnapKind.Vertex;
        }
        else if (_measureSnapMode == MeasureSnapMode.Edge)
        {
            resultHit = edgeHit; resultWorld = edgeWorld; resultKind = MeasureSnapKind.Edge;
        }
        else if (vertexHit) { resultHit = true; resultWorld = vertexWorld; resultKind = MeasureSnapKind.Vertex; }
        else if (edgeHit) { resultHit = true; resultWorld = edgeWorld; resultKind = MeasureSnapKind.Edge; }
        else { resultHit = hit; resultWorld = world; resultKind = MeasureSnapKind.Surface; }
        ApplySurfaceSnapResult(resultHit, resultWorld, resultKind);
        _surfaceSnapCompleted++;
        // A redraw is requested only when applying the result changed the measurement preview.
        if (_measureDirty)
            RequestFrame();
        // Schedule one delayed sample rather than issuing another read.
        if (_surfaceSnapCursorDirty && !_surfaceSnapTimer.IsEnabled)
            _surfaceSnapTimer.Start();
    }
    /// <summary>
    /// Each window pixel's RGB is a world position and its alpha a marker, 2 for edge and 3 for
    /// vertex. Candidates are reprojected with the issue-time matrix, and the nearest of each kind
    /// to the issue-time cursor wins. Only those within MeasureSnapRadiusDip plus one DIP count.
    /// </summary>
    void FindMeasureTopologyCandidates(out bool vertexHit, out Vector3 vertexWorld, out bool edgeHit, out Vector3 edgeWorld)
    {
        vertexHit = edgeHit = false;
        vertexWorld = edgeWorld = default;
        double bestVertex = double.PositiveInfinity, bestEdge = double.PositiveInfinity;
        int n = _surfaceSnapTopologyW * _surfaceSnapTopologyH;
        for (int i = 0; i < n; i++)
        {
            int j = 9 + i * 4;
            int marker = (int)Math.Round(_surfaceSnapReadback[j + 3]);
            if (marker != 2 && marker != 3)
                continue;
            var candidate = new Vector3(_surfaceSnapReadback[j], _surfaceSnapReadback[j + 1], _surfaceSnapReadback[j + 2]);
            if (!float.IsFinite(candidate.X) || !float.IsFinite(candidate.Y) || !float.IsFinite(candidate.Z) ||
                !ProjectToScreen(candidate, ref _surfaceSnapVp, out double cx, out double cy))
                continue;
            double dx = cx - _surfaceSnapInFlightCursorDip.X, dy = cy - _surfaceSnapInFlightCursorDip.Y;
            double distanceDip = Math.Sqrt(dx * dx + dy * dy);
            if (distanceDip > MeasureSnapRadiusDip + 1.0) continue;
            if (marker == 3 && distanceDip < bestVertex) { bestVertex = distanceDip; vertexWorld = candidate; vertexHit = true; }
            else if (marker == 2 && distanceDip < bestEdge) { bestEdge = distanceDip; edgeWorld = candidate; edgeHit = true; }
        }
    }
    void ApplySurfaceSnapResult(bool hit, Vector3 world, MeasureSnapKind kind = MeasureSnapKind.Surface)
    {
        // No hit means over sky, below geometry, outside the model, or measure
        // mode disabled. Never retain a stale world point in that case.
        _surfaceSnapValid = hit;
        _measureSnapKind = hit ? kind : MeasureSnapKind.None;
        if (!hit)
            return;
        _surfaceSnapWorld = world;
        // The live preview is updated only while exactly one measure point has been placed.
        if (_measurePts == 1)
        {
            _measurePreview = world;
            _measurePreviewValid = true;
            _measureDirty = true;
        }
    }
    // Ordinary surface must be reconstructed through the effective projection
    // range from the sampled depth. World-position alpha is only a topology
    // marker and must never be projected/clamped.
    bool TryUnprojectSurfaceDepth(Point dip, float depth, ref Matrix4 vp, int rw, int rh, out Vector3 world)
    {
        world = default;
        // Depth 0 and values at or near 1, where the cleared background sits, cannot be
        // unprojected and are rejected.
        if (!float.IsFinite(depth) || depth <= 0f || depth >= 0.999999f || rw <= 0 || rh <= 0)
            return false;
        ProjectionRange(out float near, out float far);
        // Orthographic depth is linear between near and far. Perspective inverts the hyperbolic
        // mapping; with near 0.1, far 100 and depth 0.5, that is 10/(100-49.95) ≈ 0.1998.
        double eyeDepth = _orthographic ? near + (double)depth * (far - near) : (double)near * far / (far - (double)depth * (far - near));
        if (!double.IsFinite(eyeDepth) || eyeDepth <= 0)
            return false;
        BuildRay(dip, out Vector3 origin, out Vector3 dir);
        double t = eyeDepth;
        if (!_orthographic)
        {
            // In perspective, eye depth is measured along the view axis, so it is divided by the
            // ray's cosine with Forward to get distance along the ray.
            double along = Vector3.Dot(dir, Forward());
            if (!double.IsFinite(along) || along <= 1e-6)
                return false;
            t /= along;
        }
        if (!double.IsFinite(t) || t <= 0 || t > float.MaxValue)
            return false;
        world = origin + dir * (float)t;
        return float.IsFinite(world.X) && float.IsFinite(world.Y) && float.IsFinite(world.Z);
    }
    /// <summary>
    /// Freezing makes the brush immutable, so WPF can share it across threads.
    /// </summary>
    static SolidColorBrush FrozenBrush(byte a, byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b)); brush.Freeze(); return brush; }
    /// <summary>
    /// Both shader objects are deleted after linking. The program handle is returned even when
    /// compile or link fails, with ok false and the errors appended to _shaderLog.
    /// </summary>
    int LinkProgram(string vs, string fs, out bool ok) { int v = Compile(ShaderType.VertexShader, vs, out bool vo), f = Compile(ShaderType.FragmentShader, fs, out bool fo), p = GL.CreateProgram(); GL.AttachShader(p, v); GL.AttachShader(p, f); GL.LinkProgram(p); GL.GetProgram(p, OpenTK.Graphics.OpenGL4.GetProgramParameterName.LinkStatus, out int lo); if (lo != 1) _shaderLog += "LINK: " + GL.GetProgramInfoLog(p) + "\n"; GL.DeleteShader(v); GL.DeleteShader(f); ok = vo && fo && lo == 1; return p; }
    /// <summary>
    /// The shader handle is returned even on failure; ok reports the compile status.
    /// </summary>
    int Compile(ShaderType type, string src, out bool ok) { int s = GL.CreateShader(type); GL.ShaderSource(s, src); GL.CompileShader(s); GL.GetShader(s, OpenTK.Graphics.OpenGL4.ShaderParameter.CompileStatus, out int o); ok = o == 1; if (!ok) _shaderLog += type + ": " + GL.GetShaderInfoLog(s) + "\n"; return s; }
}
