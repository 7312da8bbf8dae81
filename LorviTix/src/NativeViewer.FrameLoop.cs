/*
 * Runs one frame of the viewer on the GL side. OnGlRender first drains pending reloads, runtime
 * model payloads, snap topology and gesture input, advances any zoom animation, and drives the
 * optional navigation-test and probe harnesses. It then picks an interaction phase and quality
 * level. It draws into a supersampled multisample target in order: background, shadows, opaque
 * models, glass, user transparency and overlays. After resolving, it adds optional id, SSAO and
 * edge passes and downsamples into the host framebuffer. Culling is chosen each frame between a
 * synchronous pass, an asynchronous job and a throttled motion refresh, and the synchronous pass
 * records the camera it was computed for. Helpers upload the semantic color texture on unit 4, fit
 * the camera to scene bounds and turn yaw and pitch into a forward vector.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using PixelFormat = OpenTK.Graphics.OpenGL4.PixelFormat;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    /// <summary>
    /// Uploads the pending RGBA bytes only when _colorDirty is set. If coloring is unwanted, the
    /// buffer is empty or a size is not positive, it deletes any live texture and clears the flag
    /// instead, so BindSemanticColors later binds handle 0 and sends width 0. OnGlRender calls this
    /// after UseProgram and before BindSemanticColors.
    /// </summary>
    private void UploadSemanticColorIfDirty()
    {
        if (!_colorDirty)
            return;
        // Unit 4 is made active before any bind so this work never replaces the texture bound on
        // unit 0. Both exit paths switch back to Texture0.
        GL.ActiveTexture(TextureUnit.Texture4);
        if (!ColorTextureWanted || _colorData.Length == 0 || _colorW <= 0 || _colorH <= 0)
        {
            if (_colorTex != 0)
            {
                GL.DeleteTexture(_colorTex);
                _colorTex = 0;
            }
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.ActiveTexture(TextureUnit.Texture0);
            _colorDirty = false;
            return;
        }
        // The handle is kept across uploads and created only while it is zero, so repeated uploads
        // reuse one texture object.
        if (_colorTex == 0)
            _colorTex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _colorTex);
        GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        // Storage is respecified on every upload. _colorData must hold at least _colorW * _colorH
        // * 4 bytes, for example 2048 bytes for 256 x 2.
        GL.TexImage2D(
            TextureTarget.Texture2D,
            0,
            PixelInternalFormat.Rgba8,
            _colorW,
            _colorH,
            0,
            PixelFormat.Rgba,
            PixelType.UnsignedByte,
            _colorData
        );
        // Nearest filtering with edge clamping returns each texel's exact color instead of a blend
        // of neighbouring entries.
        GL.TexParameter(
            TextureTarget.Texture2D,
            TextureParameterName.TextureMinFilter,
            (int)TextureMinFilter.Nearest
        );
        GL.TexParameter(
            TextureTarget.Texture2D,
            TextureParameterName.TextureMagFilter,
            (int)TextureMagFilter.Nearest
        );
        GL.TexParameter(
            TextureTarget.Texture2D,
            TextureParameterName.TextureWrapS,
            (int)TextureWrapMode.ClampToEdge
        );
        GL.TexParameter(
            TextureTarget.Texture2D,
            TextureParameterName.TextureWrapT,
            (int)TextureWrapMode.ClampToEdge
        );
        GL.BindTexture(TextureTarget.Texture2D, 0);
        GL.ActiveTexture(TextureUnit.Texture0);
        // The CPU copy is dropped after upload, so a later upload needs a new array as well as a
        // raised _colorDirty. The counter counts completed uploads.
        _colorData = Array.Empty<byte>();
        _colorDirty = false;
        _colorUploadCount++;
    }

    // Bound on texture unit 4 all frame; uColorW = 0 disables sampling.
    private void BindSemanticColors()
    {
        GL.ActiveTexture(TextureUnit.Texture4);
        GL.BindTexture(TextureTarget.Texture2D, _colorTex);
        // The sampler uniform names unit 4, the unit UploadSemanticColorIfDirty uploads to.
        GL.Uniform1(_uColorTex, 4);
        // Only honour the flag while the texture is alive.
        GL.Uniform1(_uColorW, ColorTextureWanted && _colorTex != 0 ? _colorW : 0);
        GL.ActiveTexture(TextureUnit.Texture0);
    }

    /// <summary>
    /// Turns semantic coloring off through the width uniform alone and leaves the texture bound.
    /// </summary>
    private void DisableSemanticColors()
    {
        GL.Uniform1(_uColorW, 0);
    }

    /// <summary>
    /// Centres the orbit on the midpoint of the scene bounds. Example: bounds 0..10, 0..20, 0..4
    /// give centre (5,10,2) and extent (10,20,4); the radius is half of about 22.72, so 11.36, and
    /// the distance is 20 * 1.3 + 5 = 31. The last hit, zoom goal and zoom anchor are cleared so a
    /// stale zoom cannot pull away from the new framing.
    /// </summary>
    private void FitCamera(BrivatoScene scene)
    {
        _sceneCenter = new Vector3(
            (scene.Min[0] + scene.Max[0]) * 0.5f,
            (scene.Min[1] + scene.Max[1]) * 0.5f,
            (scene.Min[2] + scene.Max[2]) * 0.5f
        );
        var extent = new Vector3(
            scene.Max[0] - scene.Min[0],
            scene.Max[1] - scene.Min[1],
            scene.Max[2] - scene.Min[2]
        );
        // The 0.5 floor keeps the radius positive for a flat or single-point scene whose extent is
        // zero.
        _radius = MathF.Max(0.5f, extent.Length * 0.5f);
        var distance = MathF.Max(extent.X, MathF.Max(extent.Y, extent.Z)) * 1.3f + 5f;
        _yaw = 0.9f;
        _pitch = -0.5f;
        // Forward() reads _yaw and _pitch, so these must be set first. With pitch -0.5 the forward
        // z is about -0.479, so the eye sits about 0.479 * distance above the centre and looks
        // down at it.
        _eye = _sceneCenter - Forward() * distance;
        _hasLastHit = false;
        _zoomGoal = null;
        _zoomAnchorValid = false;
    }

    /// <summary>
    /// Stores the bounds interleaved as minX, maxX, minY, maxY, minZ, maxZ, and starts _box as a
    /// copy of them. Both arrays need at least six entries.
    /// </summary>
    private void InitBox(BrivatoScene scene)
    {
        _world[0] = scene.Min[0];
        _world[1] = scene.Max[0];
        _world[2] = scene.Min[1];
        _world[3] = scene.Max[1];
        _world[4] = scene.Min[2];
        _world[5] = scene.Max[2];
        Array.Copy(_world, _box, 6);
    }

    // One view-linear zoom step: reduce remaining distance to the captured goal
    // by a constant per-second factor (exponential settle). Geometry refresh ticks
    // while the animation is active; it ends when the eye reaches the goal.
    private bool AdvanceZoomAnimation(double elapsedSeconds)
    {
        // Returns false at once when no goal is captured. The update multiplies the remaining gap
        // by R^dt per frame, with R = ZoomRemainingPerSecond, so two frames of dt/2 leave the same
        // R^dt as one frame of dt; the settle does not depend on frame rate while deltas stay
        // below the MotionTailSec clamp.
        if (_zoomGoal is not { } goal)
            return false;
        // A near-zero or missing delta (at most 1e-4 s) is treated as one 60 Hz frame so the
        // animation still advances. Long stalls are capped at MotionTailSec so the eye cannot jump
        // most of the way in one frame.
        var tailDt = (float)Math.Min(MotionTailSec, elapsedSeconds > 1e-4 ? elapsedSeconds : 1.0 / 60.0);
        var step = 1f - (float)Math.Pow(ZoomRemainingPerSecond, tailDt);
        var diff = goal - _eye;
        // The snap threshold is the larger of 1e-4 and 0.02% of RefDist(). Once the eye is that
        // close it lands exactly on the goal and the animation ends.
        if (diff.Length < MathF.Max(1e-4f, RefDist() * 2e-4f))
        {
            _eye = goal;
            _zoomGoal = null;
        }
        else
            _eye += diff * step;
        // An in-progress drag is re-anchored to the moved eye so it continues from here. The idle
        // timer is reset and culling is marked dirty for the new viewpoint.
        RebaseActiveNavigationGesture(_pendingGesturePoint);
        _idleT = 0;
        _cullDirty = true;
        return _zoomGoal != null;
    }

    /// <summary>
    /// Order matters throughout: inputs and camera updates come first, then culling against the
    /// final camera, passes in the order the timestamp marks expect, and finally capture,
    /// statistics and logging.
    /// </summary>
    private void OnGlRender(TimeSpan delta)
    {
        _renderFrames++;
        var probeFrameStart = _probe ? Stopwatch.GetTimestamp() : 0L;
        // GL resources are created on the first render call, before anything below touches them.
        if (!_glReady)
            InitGl();
        if (_needReload)
        {
            _needReload = false;
            LoadPending();
        }
        // The pending fields are read and cleared before applying, so a payload that throws is not
        // retried every frame. Its message is kept in _loadError and raised through LoadFailed.
        if (_pendingRuntimePayloads is { } runtimePayloads)
        {
            var reset = _pendingRuntimeReset;
            var carryMarks = _pendingCarryMarksAcrossReset;
            _pendingRuntimePayloads = null;
            _pendingRuntimeReset = false;
            _pendingCarryMarksAcrossReset = false;
            var gpuStopwatch = Stopwatch.StartNew();
            try
            {
                ApplyRuntimeModelsOnGl(runtimePayloads, reset, carryMarks);
                LoadTimingLog.Append("gpu-upload", null, gpuStopwatch.Elapsed.TotalMilliseconds, new { states = runtimePayloads.Count, instances = _instTotal });
            }
            catch (Exception ex)
            {
                _loadError = ex.Message;
                LoadFailed?.Invoke(ex.Message);
            }
        }
        // Snap topology and the gesture sample at the current timestamp are applied before the
        // zoom step and culling, so this frame draws the latest input.
        ApplyPendingSnapTopology();
        ResampleCameraGesture(Stopwatch.GetTimestamp());
        ApplyPendingGestureSample();
        // Zero means untimed. The CPU render time is measured from here only when probing with
        // geometry loaded.
        var probeGpuSw = _probe && _gpu.Count > 0 ? Stopwatch.GetTimestamp() : 0L;

        // While the animation runs, Wake asks for another frame. On the frame it finishes, a
        // surface snap is queued at the stored zoom anchor.
        if (_zoomGoal != null)
        {
            if (AdvanceZoomAnimation(delta.TotalSeconds))
                Wake();
            else
                QueueSurfaceSnap(new Point(_zoomAnchorX, _zoomAnchorY));
        }

        // The navigation test waits up to 180 frames for the map. Once the map is ready, or that
        // wait runs out, the counter must reach 3 before the assertions run; if the map is ready
        // at once, that is the third frame. A failure writes a JSON error holding the serialized
        // exception, a failed write is ignored, and _navDone makes it run once.
        if (_navTest && !_navDone && _gpu.Count > 0)
        {
            if (!_navigationMapReady && _navFrame < 180)
            {
                _navFrame++;
                Wake();
            }
            else if (++_navFrame >= 3)
            {
                try
                {
                    File.WriteAllText(_navOut, RunNavAssertions());
                }
                catch (Exception ex)
                {
                    try
                    {
                        File.WriteAllText(_navOut, "{\"ok\":false,\"error\":" + JsonSerializer.Serialize(ex.ToString()) + "}");
                    }
                    catch { }
                }
                _navDone = true;
            }
            else
                Wake();
        }

        // The probe timeline first burns _probeDelayLeft using clamped deltas. It then orbits
        // until 8 s and settles the camera until 13 s; frames past 13 s get no more probe driving.
        if (_probe && _gpu.Count > 0 && _probeDelayLeft > 0)
        {
            _probeDelayLeft -= Math.Min(delta.TotalSeconds, MotionTailSec);
            Wake();
        }
        else if (_probe && _gpu.Count > 0)
        {
            if (!_probeSceneLogged)
            {
                _probeSceneLogged = true;
                LogProbeScene();
            }
            _probeElapsed += Math.Min(delta.TotalSeconds, MotionTailSec);
            // Track the worst frame gap once the effect fade ramp has settled.
            if (_probeElapsed > EffectFadeSec)
                _probeFrameGapMaxMs = Math.Max(_probeFrameGapMaxMs, delta.TotalMilliseconds);
            // During the orbit, a pick is made at the viewport centre every 0.5 s to measure pick
            // cost under motion.
            if (_probePickDuringMotion && _probeElapsed < 8.0 && _probeElapsed >= _probeNextPickAt)
            {
                _probeNextPickAt = _probeElapsed + 0.5;
                var pickPoint = new Point(
                    Math.Max(1, GLView.ActualWidth) * 0.5,
                    Math.Max(1, GLView.ActualHeight) * 0.5);
                PurePickWithNearbyClearance(pickPoint, out _, out _, out _, out _);
            }
            // Three screenshot sets start at 2, 4 and 6 s. Each is a burst of three consecutive
            // frames named motion_{set}_1 to _3, because 4 - 3 = 1 on the first frame of a burst.
            // A new frame is queued only when no capture is pending.
            if (_probeMotionShotDir.Length > 0 && _probeElapsed < 8.0 && _capturePath == null)
            {
                if (_probeMotionShotBurst == 0 && _probeMotionShotSet < 3
                    && _probeElapsed >= 2.0 + 2.0 * _probeMotionShotSet)
                {
                    _probeMotionShotSet++;
                    _probeMotionShotBurst = 3;
                }
                if (_probeMotionShotBurst > 0)
                {
                    _capturePath = Path.Combine(_probeMotionShotDir,
                        $"motion_{_probeMotionShotSet}_{4 - _probeMotionShotBurst}.png");
                    _probeMotionShotBurst--;
                }
            }
            // The orbit step is applied every frame. Zeroing _idleT keeps the frames in motion
            // quality.
            if (_probeElapsed < 8.0)
            {
                // Continuous slow orbit, rendered every frame
                OrbitAround(_sceneCenter, 0.01f, 0f);
                _idleT = 0; // stay in motion quality
                Wake();
            }
            // Camera state is logged around the first burst, between 1.9 and 2.3 s, so the motion
            // shots can be matched to their viewpoints.
            if (_probeMotionShotDir.Length > 0 && _probeElapsed > 1.9 && _probeElapsed < 2.3)
            {
                try
                {
                    File.AppendAllText(_probeOut, FormattableString.Invariant(
                        $"CAM f={_renderFrames} t={_probeElapsed:0.0000} yaw={_yaw:0.000000} pitch={_pitch:0.000000} eye=({_eye.X:0.0},{_eye.Y:0.0},{_eye.Z:0.0}) zoomGoal={_zoomGoal.HasValue} capture={(_capturePath != null ? 1 : 0)}\n"
                    ));
                }
                catch { }
            }
            else if (_probeElapsed < 13.0)
            {
                // Settle the camera at the close viewpoint so subsequent pixels
                // are stable, then one snapshot frame
                if (_probeShot.Length > 0 && !_shotFixed && _scene != null)
                {
                    // Runs once: refit, orbit to the close view and force a cull so the final
                    // snapshot sees stable pixels.
                    FitCamera(_scene);
                    OrbitAround(_sceneCenter, 0.6f, 0f);
                    _cullDirty = true;
                    _shotFixed = true;
                }
                // The single snapshot is taken at 11 s, after the settle above has had time to
                // take effect.
                if (_probeShot.Length > 0 && !_shotDone && _probeElapsed >= 11.0)
                {
                    _capturePath = _probeShot;
                    _shotDone = true;
                }
                // Exercise the settle-triggered shadow refresh under load.
                if (_probeShadowRebuilds && _probeElapsed >= 9.0 && _probeElapsed < 12.0)
                    _shadowDirty = true;
                Wake();
            }
        }
        // The gizmo and navigation map are updated after every camera change above, so they match
        // this frame's view.
        UpdateOrientationGizmo();
        UpdateNavigationMapCamera();
        var dpi = VisualTreeHelper.GetDpi(this);
        // Sizes are in device pixels, with a floor of 1; 800 DIP at 150% scale gives 1200 px.
        var viewportWidth = Math.Max(1, (int)(GLView.ActualWidth * dpi.DpiScaleX));
        var viewportHeight = Math.Max(1, (int)(GLView.ActualHeight * dpi.DpiScaleY));

        _idleT += delta.TotalSeconds;
        var settle = CurrentInteractionPhase();
        var motionFrame = settle == InteractionRenderPhase.Motion;
        _lastFrameWasMotion = motionFrame;
        var settled = settle == InteractionRenderPhase.Settled;
        // Anchored overlays are hidden while the camera moves, except during a face drag.
        _overlays?.SetLayerSuppressed(AnchoredOverlayLayer, motionFrame && !_faceDrag);
        // A negative user style follows the preset's _qEdges, a positive one forces edges on and
        // zero forces them off.
        var wantEdges = _edgeUserStyle < 0 ? _qEdges : _edgeUserStyle > 0;
        // When not settled, settled quality is kept if auto quality is off or
        // KeepQualityInMotion() allows it. presentPhase then counts as Settled when edges and SSAO
        // are chosen.
        var keepQuality = !settled && (!_autoQuality || KeepQualityInMotion());
        var settledSs = _settledSupersampleLimited ? 1 : _ss;
        var presentPhase = keepQuality ? InteractionRenderPhase.Settled : settle;
        _edges = ShouldRenderEdges(presentPhase, wantEdges, settledSs);
        _ssao = presentPhase >= InteractionRenderPhase.Settled && _qSsao;
        // Effects fade in linearly over EffectFadeSec using clamped deltas, so three frames each a
        // third of EffectFadeSec reach full strength. An effect switched off drops to 0 at once.
        var fadeStep = (float)(Math.Min(delta.TotalSeconds, MotionTailSec) / EffectFadeSec);
        _edgeFade = _edges ? MathF.Min(1f, _edgeFade + fadeStep) : 0f;
        _ssaoFade = _ssao ? MathF.Min(1f, _ssaoFade + fadeStep) : 0f;

        // The host framebuffer is saved so the final downsample and any capture write into it and
        // not into framebuffer 0.
        GL.GetInteger(GetPName.FramebufferBinding, out var finalFbo);

        // Supersampling is used only in settled or keep-quality frames, so a factor of 2 at
        // 1200x800 draws at 2400x1600. fullQualityFrame is true only when supersampling, edges and
        // SSAO all match the requested quality.
        var sampleCount = settled || keepQuality ? settledSs : 1;
        var fullQualityFrame = sampleCount == _ss && _edges == wantEdges && _ssao == _qSsao;
        var drawWidth = sampleCount * viewportWidth;
        var drawHeight = sampleCount * viewportHeight;
        EnsureMsaa(drawWidth, drawHeight);
        EnsureResolve(drawWidth, drawHeight);

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _msaaFbo);
        GL.Viewport(0, 0, drawWidth, drawHeight);
        ApplyBackgroundClearColor();
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        DrawBackgroundGradient(drawHeight);

        // With no geometry the frame is still cleared, given its background, resolved and
        // presented; the caption shows a dash when loading failed. It returns before the GPU
        // timers start.
        if (_gpu.Count == 0)
        {
            ResolveMsaa(drawWidth, drawHeight);
            Downsample(finalFbo, viewportWidth, viewportHeight, drawWidth, drawHeight);
            Fps.Text = _loadError.Length > 0 ? "—" : "";
            return;
        }
        var gpuTimerFrame = BeginGpuFrameTimer(fullQualityFrame);
        _tsActive = _probe && settled && _gpu.Count > 0;
        // Timestamp queries form two banks of 10 that alternate between frames. Reading the other
        // bank gives last frame's results, and the ten Mark calls below bracket the nine passes
        // logged later. GL timestamps are in nanoseconds, hence the division by 1e6.
        if (_tsActive)
        {
            if (_tsQ == null)
            {
                _tsQ = new int[20];
                GL.GenQueries(20, _tsQ);
            }
            _tsBase = (_tsFrame & 1) * 10;
            _tsIdx = 0;
            if (_tsHave)
            {
                var prev = (1 - (_tsFrame & 1)) * 10;
                GL.GetQueryObject(_tsQ[prev], GetQueryObjectParam.QueryResult, out long t0q);
                for (var k = 0; k < 9; k++)
                {
                    GL.GetQueryObject(_tsQ[prev + k + 1], GetQueryObjectParam.QueryResult, out long t1q);
                    _passMs[k] = (t1q - t0q) / 1e6;
                    t0q = t1q;
                }
            }
            Mark(); // shadow(0)
        }
        GL.UseProgram(_program);
        UploadStateIfDirty();
        UploadSemanticColorIfDirty();

        // The shadow map is rebuilt only when dirty, with shadows enabled, the sun above the
        // horizon (z > 0.02) and section shadows not deferred. The viewport is restored afterwards
        // so the main pass covers the whole draw target.
        if (_qShadows && _sunEnabled && _sun.Z > 0.02f && _shadowDirty && !_sectionShadowDeferred)
        {
            RenderShadowMap();
            _shadowDirty = false;
            GL.Viewport(0, 0, drawWidth, drawHeight);
        }
        Mark(); // shadow_map

        // Close-approach mode: pin the camera to a tight viewpoint, then refresh
        // geometry for it.
        if (_probe && _probeClose && !_probeCloseApplied && _gpu.Count > 0)
        {
            _eye = _sceneCenter - Forward() * Math.Max(_radius * 0.55f, 2000f);
            _cullDirty = true;
            _probeCloseApplied = true;
        }

        var frameViewProjection = BuildViewProj(drawWidth, drawHeight);
        var applyingAsyncCull = TryApplyAsyncCull(viewportWidth, viewportHeight);
        _paceAsyncApplied = applyingAsyncCull;
        // Adaptive motion culling applies to motion frames when motion culling is otherwise off
        // and at least MotionCullMinInstances instances are loaded. On switch-on the counter is
        // preset to 3, so after the increment below the first motion frame refreshes at once if
        // the view changed.
        var shouldCullNow = motionFrame && !_cullDuringMotion && _instTotal >= MotionCullMinInstances;
        if (shouldCullNow != _adaptiveMotionCullActive)
        {
            _adaptiveMotionCullActive = shouldCullNow;
            _motionCullFramesSinceRefresh = shouldCullNow ? 3 : 0;
        }
        // This is false only for a motion frame without any motion culling. All instances are then
        // drawn and the visible count reported is the total.
        var refreshCull = (_cullDuringMotion || !motionFrame) || shouldCullNow;
        // The current camera and viewport are compared with the snapshot saved by the last
        // synchronous cull.
        var viewChanged = _cullDirty
            || _yaw != _cullYaw || _pitch != _cullPitch
            || _eye.X != _cullEyeX || _eye.Y != _cullEyeY || _eye.Z != _cullEyeZ
            || _radius != _cullRadius || viewportWidth != _cullW || viewportHeight != _cullH;
        var runSyncCull = false;
        // Motion culling uses its own matrix and reduced detail. Other culls use the frame matrix
        // and no detail reduction.
        var snapMatrix = shouldCullNow ? BuildMotionCullViewProj(drawWidth, drawHeight) : frameViewProjection;
        var cullDetail = shouldCullNow ? MotionCullDetail(viewportHeight) : CullDetail.None;
        if (shouldCullNow)
        {
            // Motion cull refreshes every third frame while the view keeps changing.
            _motionCullFramesSinceRefresh++;
            // Each refresh runs the async job, or the synchronous cull when async culling is
            // disabled.
            if (_motionCullFramesSinceRefresh >= 3 && viewChanged)
            {
                _motionCullFramesSinceRefresh = 0;
                if (_asyncCullDisabled)
                    runSyncCull = true;
                else
                    StartAsyncCull(snapMatrix, viewportWidth, viewportHeight, cullDetail);
            }
        }
        else if (refreshCull)
        {
            // A cull also runs when the last result used reduced detail, so the full-detail result
            // replaces it once motion stops. It is skipped while an async job is outstanding or
            // being applied this frame.
            if (viewChanged || _lastCullDetail)
            {
                if (_asyncCullTask == null && !applyingAsyncCull)
                    runSyncCull = true;
            }
        }
        // The camera snapshot saved here is what the next frame's viewChanged compares against.
        if (runSyncCull)
        {
            var cullStopwatch = Stopwatch.StartNew();
            _lastVisible = CullModels(ref snapMatrix, cullDetail);
            _lastCullDetail = cullDetail.Active;
            _cullMs = cullStopwatch.Elapsed.TotalMilliseconds;
            _cullDirty = false;
            _cullYaw = _yaw; _cullPitch = _pitch;
            _cullEyeX = _eye.X; _cullEyeY = _eye.Y; _cullEyeZ = _eye.Z;
            _cullRadius = _radius;
            _cullW = viewportWidth; _cullH = viewportHeight;
            _motionCullFramesSinceRefresh = 0;
        }
        if (!refreshCull)
            _lastVisible = _instTotal; // nothing culled: report the full instance count

        GL.UseProgram(_program);
        GL.UniformMatrix4(_uMvp, false, ref frameViewProjection);
        GL.Uniform3(_uEye, _eye);
        GL.Uniform3(_uSun, _sun);
        GL.Uniform1(_uSunMode, _sunEnabled ? 1f : 0f);
        GL.Uniform1(_uSunUp, _sun.Z > 0.02f ? 1f : 0f);
        GL.Uniform1(_uPick, 0f);
        // Shadows are sampled only from a map that is current (not dirty) and allocated. It is
        // bound on unit 2, with a texel size of 1 / _shadowSize.
        var applyShadows = _qShadows && _sunEnabled && _sun.Z > 0.02f && !_shadowDirty && !_sectionShadowDeferred
            && _shadowTex != 0;
        GL.Uniform1(_uShadows, applyShadows ? 1f : 0f);
        if (applyShadows)
        {
            GL.UniformMatrix4(_uLightVP, false, ref _lightVP);
            GL.ActiveTexture(TextureUnit.Texture2);
            GL.BindTexture(TextureTarget.Texture2D, _shadowTex);
            GL.Uniform1(_uShadowMap, 2);
            GL.Uniform1(_uShadowTexel, 1f / _shadowSize);
            GL.Uniform1(_uNormalBias, _shadowNormalBias);
        }
        SetClipUniforms(false);
        BindElementState();
        BindSemanticColors();
        GL.Uniform1(_uClashFocusA, (float)_clashFocusGlobalA);
        GL.Uniform1(_uClashFocusB, (float)_clashFocusGlobalB);
        GL.Uniform1(_uGlassAlpha, 0.28f);
        // In the opaque pass, glass mode is 0 under isolation and 1 otherwise.
        GL.Uniform1(_uGlassMode, HasEffectiveIsolation ? 0f : 1f);
        var submitStopwatch = Stopwatch.StartNew();
        DrawModels(refreshCull);
        _submitMs = submitStopwatch.Elapsed.TotalMilliseconds;
        Mark(); // main

        // Opaque before transparent.
        if (_hasGlass && !HasEffectiveIsolation)
        {
            GL.Uniform1(_uGlassMode, 2f);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            GL.DepthMask(false);
            DrawGlass(refreshCull);
            GL.DepthMask(true);
            GL.Disable(EnableCap.Blend);
            GL.Uniform1(_uGlassMode, 0f);
        }
        if (_userTransparent.Count > 0)
        {
            GL.Uniform1(_uGlassMode, 3f);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            GL.DepthMask(false);
            DrawUserTransparent();
            GL.DepthMask(true);
            GL.Disable(EnableCap.Blend);
            GL.Uniform1(_uGlassMode, 0f);
        }
        Mark(); // glass

        DrawGroundShadow(ref frameViewProjection, applyShadows);
        DrawClashFocusXray(refreshCull);
        DrawGroundCompass(ref frameViewProjection);
        DrawClashPreview(ref frameViewProjection);

        // Box geometry is rebuilt lazily, only on frames after it was marked dirty.
        if (_boxDirty)
        {
            RebuildBoxGeom();
            _boxDirty = false;
        }
        if (_boxOn && _quadCount > 0)
            DrawBox(ref frameViewProjection);
        UpdateSectionHandle();
        if (_measureDirty)
        {
            UpdateMeasureGeom();
            _measureDirty = false;
        }
        DrawMeasure(ref frameViewProjection);
        Mark(); // overlays

        // Surface snapping, the measure overlay and the snap marker run right after the resolve
        // and use this frame's matrix.
        ResolveMsaa(drawWidth, drawHeight);
        RecordResolvedSurfaceSnapshot();
        ProcessSurfaceSnapAfterResolve(
            ref frameViewProjection,
            drawWidth,
            drawHeight
        );
        UpdateMeasureOverlay(ref frameViewProjection);
        UpdateSurfaceSnapMarker(ref frameViewProjection);
        Mark(); // resolve

        // The id buffer is rendered only when SSAO or edges will use it.
        if (_ssao || _edges)
            RenderIds(drawWidth, drawHeight, ref frameViewProjection);
        Mark(); // ids

        if (_ssao)
            DrawSsao(drawWidth, drawHeight, sampleCount);
        Mark(); // ssao

        if (_edges)
            DrawEdgeLines(drawWidth, drawHeight, sampleCount);
        Mark(); // edge

        Downsample(finalFbo, viewportWidth, viewportHeight, drawWidth, drawHeight);
        Mark(); // down

        EndGpuFrameTimer(gpuTimerFrame);
        // Flipping _tsFrame switches to the other query bank for the next timed frame.
        if (_tsActive)
        {
            _tsHave = true;
            _tsFrame++;
        }

        // Reads the final framebuffer, from the back buffer when it is the default one and from
        // attachment 0 otherwise. Rows are flipped because GL's origin is bottom-left; with h = 3,
        // row 0 goes to row 2. Errors are ignored and the path is cleared, so each request
        // captures once.
        if (_capturePath != null)
        {
            try
            {
                var w = Math.Max(1, viewportWidth);
                var h = Math.Max(1, viewportHeight);
                var px = new byte[w * h * 4];
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, finalFbo);
                GL.ReadBuffer(finalFbo == 0 ? ReadBufferMode.Back : ReadBufferMode.ColorAttachment0);
                GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
                GL.ReadPixels(0, 0, w, h, PixelFormat.Bgra, PixelType.UnsignedByte, px);
                var flipped = new byte[px.Length];
                int row = w * 4;
                for (var y = 0; y < h; y++)
                    Array.Copy(px, y * row, flipped, (h - 1 - y) * row, row);
                var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, flipped, row);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var fs = File.Create(_capturePath);
                enc.Save(fs);
            }
            catch { }
            _capturePath = null;
        }

        RunSurfaceSnapTestTick();

        if (probeGpuSw != 0)
        {
            var gpuCpuMs = (Stopwatch.GetTimestamp() - probeGpuSw) * 1000.0 / Stopwatch.Frequency;
            _probeRenderCpuMaxMs = Math.Max(_probeRenderCpuMaxMs, gpuCpuMs);
        }

        if (probeFrameStart != 0 && _gpu.Count > 0)
            ProbePacingFrame(probeFrameStart, motionFrame);

        // FPS is averaged over windows of at least 0.5 s of clamped deltas, so 30 frames in 0.5 s
        // shows 60. Each window writes one probe line and resets the maxima, so the logged maxima
        // cover one window.
        _fpsAccum += Math.Min(delta.TotalSeconds, MotionTailSec);
        _fpsFrames++;
        if (_fpsAccum >= 0.5)
        {
            _lastFps = _fpsFrames / _fpsAccum;
            _fpsAccum = 0;
            _fpsFrames = 0;
            var lodText = _effQuality != _userQuality ? $"  ·  auto: {_effQuality}" : "";
            var cullText = _instTotal > 0 ? $"  ·  vis {_lastVisible:N0}/{_instTotal:N0}" : "";
            Fps.Text =
                $"{_lastFps:0} fps  ·  submit {_submitMs:0.00} ms  ·  cull {_cullMs:0.00} ms  ·  {_gpu.Count} multi-draws ({_drawCalls} meshes){cullText}{lodText}";
            UpdateHud();
            if (_probe)
            {
                var phaseName = settle.ToString().ToUpperInvariant();
                var ms = "";
                // Per-pass times are included only for settled frames that have finished timestamp
                // results.
                if (settled && _tsHave)
                    ms =
                        $"  [shadow={_passMs[0]:0.00} main={_passMs[1]:0.00} glass={_passMs[2]:0.00} ovl={_passMs[3]:0.00} resolve={_passMs[4]:0.00} id={_passMs[5]:0.00} ssao={_passMs[6]:0.00} edge={_passMs[7]:0.00} down={_passMs[8]:0.00}]";
                try
                {
                    File.AppendAllText(_probeOut,
                        $"{_probeElapsed,5:0.0}s {phaseName,-7} " +
                        $"fps={_lastFps,5:0}  gpu={_frameGpuMs,6:0.00}ms  cull={_cullMs,6:0.00}ms  " +
                        $"acpu={_asyncCullComputeMs,5:0.00}ms  " +
                        $"aup={_asyncCullUploadMs,5:0.00}ms  " +
                        $"submit={_submitMs,6:0.00}ms  gapMax={_probeFrameGapMaxMs,6:0.00}ms  " +
                        $"cpuMax={_probeRenderCpuMaxMs,6:0.00}ms  pickMax={_probePickMaxMs,6:0.00}ms  " +
                        $"qwaitMax={_probeGpuQueryWaitMaxMs,6:0.00}ms  qmode={(_probeBlockingGpuQuery ? "block" : "async"),5}  " +
                        $"vis={_lastVisible}/{_instTotal}  acull={(_adaptiveMotionCullActive ? 1 : 0)}  " +
                        $"keepQ={(keepQuality ? 1 : 0)}  " +
                        $"fullQgpu={_fullQualityGpuMs:0.00}ms  " +
                        $"ajob={_asyncCullJobs}/{_asyncCullApplies}/{_asyncCullDiscards}  " +
                        $"eff={_effQuality}{ms}\n");
                }
                catch { }
                _probeFrameGapMaxMs = 0;
                _probeRenderCpuMaxMs = 0;
                _probePickMaxMs = 0;
                _probeGpuQueryWaitMaxMs = 0;
            }
        }
    }

    /// <summary>
    /// Returns a unit vector with z up, where yaw turns from +x toward +y and pitch raises toward
    /// +z. Yaw 0 and pitch 0 give (1,0,0); the length is 1 because cos²p(cos²y + sin²y) + sin²p =
    /// 1.
    /// </summary>
    private static Vector3 ForwardOf(float yaw, float pitch)
    {
        return new Vector3(
            (float)(Math.Cos(pitch) * Math.Cos(yaw)),
            (float)(Math.Cos(pitch) * Math.Sin(yaw)),
            (float)Math.Sin(pitch)
        );
    }

    /// <summary>
    /// Reads the current _yaw and _pitch, so callers such as FitCamera set those first.
    /// </summary>
    private Vector3 Forward()
    {
        return ForwardOf(_yaw, _pitch);
    }
}
