/*
 * Drives the viewer's camera and what it draws each frame. WASD keys set walk flags that move the
 * eye across the horizontal plane, and mouse orbiting turns the eye around a pivot. The camera
 * state (_eye, _yaw, _pitch) feeds the view-projection matrices, the clip and section uniforms,
 * and the CPU frustum and detail cull. The cull packs visible instance indices per draw command
 * and uploads them as indirect commands and a visibility texture. A background cull can run
 * through StartAsyncCull, after which TryApplyAsyncCull polls it, drops results made for a
 * different model set, and uploads the rest on the calling thread.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OpenTK.Mathematics;
using OpenTK.Graphics.OpenGL4;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    /// <summary>
    /// Any key other than W, A, S or D maps to None, which tells SetWalkKeyState to report the key
    /// as not consumed.
    /// </summary>
    private static WalkKeys WalkKeyFor(Key key) =>
        key switch
        {
            Key.W => WalkKeys.Forward,
            Key.S => WalkKeys.Backward,
            Key.A => WalkKeys.Left,
            Key.D => WalkKeys.Right,
            _ => WalkKeys.None
        };

    /// <summary>
    /// Returns true when the key is a walk key, whether or not the held set changed. The walk keys
    /// are combined as bit flags.
    /// </summary>
    private bool SetWalkKeyState(Key key, bool pressed)
    {
        var walkKey = WalkKeyFor(key);
        if (walkKey == WalkKeys.None) return false;

        if (pressed && _scene == null)
        {
            // Key-repeat after the next first-person action should keep the
            // user's gesture intact and not fall through to element shortcuts.
            return true;
        }
        // Example: with Forward held, pressing D gives Forward|Right; releasing W then leaves
        // Right.
        var updated = pressed
            ? _walkKeys | walkKey
            : _walkKeys & ~walkKey;
        // Keyboard auto-repeat sends a press for a key that is already held, which gives the same
        // mask. Returning here keeps the walk timer from restarting and the view from being woken
        // again.
        if (updated == _walkKeys) return true;

        // The timer starts only on the change from no keys to some keys, so the first frame's
        // elapsed time is measured from this press. When the last key is released the tick drops
        // to 0.
        var startsWalk = _walkKeys == WalkKeys.None && updated != WalkKeys.None;
        _walkKeys = updated;
        if (startsWalk) _walkLastTick = Stopwatch.GetTimestamp();
        else if (_walkKeys == WalkKeys.None) _walkLastTick = 0;

        // WASD is a different interaction surface. Do not carry a wheel zoom
        // destination into first-person mode; turning, locked pitch and clip
        // movement must decide the target on every frame.
        _zoomGoal = null;
        _zoomAnchorValid = false;
        InvalidateSurfaceSnap();
        _idleT = 0;
        Wake();
        return true;
    }

    /// <summary>
    /// Does nothing when no walk key is held, so Wake is only called when there is movement to
    /// stop.
    /// </summary>
    private void StopWalkInput()
    {
        if (_walkKeys == WalkKeys.None) return;
        _walkKeys = WalkKeys.None;
        _walkLastTick = 0;
        Wake();
    }

    /// <summary>
    /// Called once per frame. It returns whether the camera moved.
    /// </summary>
    private bool AdvanceWalkCamera()
    {
        if (_walkKeys == WalkKeys.None || _scene == null) return false;

        var now = Stopwatch.GetTimestamp();
        // A stalled frame is clamped to 0.05 s, so a 200 ms hitch moves the camera as far as 50 ms
        // would. A tick of 0 or less gives 0 s, and MoveWalkCamera then rejects the step.
        var elapsed = _walkLastTick <= 0
            ? 0f
            : (float)Math.Clamp((now - _walkLastTick) / (double)Stopwatch.Frequency, 0, 0.05);
        _walkLastTick = now;
        // Shift is read live on each frame rather than latched at the key press.
        return MoveWalkCamera(_walkKeys, elapsed, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
    }

    /// <summary>
    /// Movement stays in the XY plane, so pitch never tilts the walk direction.
    /// </summary>
    private bool MoveWalkCamera(WalkKeys keys, float elapsedSeconds, bool fast)
    {
        if (_scene == null || elapsedSeconds <= 0 || keys == WalkKeys.None) return false;

        // Yaw is never modified in this mode, and reverse is a true heading reversal:
        // W + S therefore cancels and produces no camera, clip or pick changes.
        Vector3 heading = new((float)Math.Cos(_yaw), (float)Math.Sin(_yaw), 0);
        // Right is the heading turned −90° about Z. For yaw 0 the heading is (1,0,0) and right is
        // (0,−1,0).
        Vector3 right = new(heading.Y, -heading.X, 0);
        Vector3 move = Vector3.Zero;
        if ((keys & WalkKeys.Forward) != 0) move += heading;
        if ((keys & WalkKeys.Backward) != 0) move -= heading;
        if ((keys & WalkKeys.Right) != 0) move += right;
        if ((keys & WalkKeys.Left) != 0) move -= right;
        // Opposite keys cancel to a zero vector, and then nothing is moved or invalidated.
        if (move.LengthSquared < 1e-8f) return false;

        // Normalizing keeps diagonal moves at the same speed: W+D at yaw 0 becomes (1,−1,0)/√2.
        // Shift triples the speed.
        move = Vector3.Normalize(move);
        float speed = WalkSpeedUnitsPerSecond * (fast ? 3f : 1f);
        Vector3 displacement = move * speed * elapsedSeconds;
        _eye += displacement;
        // Shifting the last hit by the same amount keeps RefDist unchanged, so near/far and the
        // orthographic scale don't jump while walking.
        if (_hasLastHit) _lastHit += displacement;

        // If a camera-pan drag somehow continued, preserve the same relative
        // anchor. Face drags use the exact ray/section anchor instead.
        if (_drag && !_faceDrag)
        {
            _gEye0 += displacement;
            _gPivot += displacement;
        }

        _zoomGoal = null;
        _zoomAnchorValid = false;
        InvalidateSurfaceSnap();
        // Flags a new cull for the moved eye. No Wake is called here; SetWalkKeyState wakes the
        // loop when keys change.
        _cullDirty = true;
        _idleT = 0;
        return true;
    }

    // === camera en projectie ===
    private float RefDist()
    {
        // Reference distance used for the orthographic size and the clip range. The last hit is
        // used first (minimum 0.5), then the scene centre (minimum 2), else 60.
        if (_hasLastHit) return MathF.Max(0.5f, (_lastHit - _eye).Length);
        if (_scene != null) return MathF.Max(2, (_sceneCenter - _eye).Length);
        return 60f;
    }
    private void CameraBasis(float yaw, float pitch, out Vector3 right, out Vector3 up)
    {
        // Right is world up crossed with the negated forward. Up is then perpendicular to both, so
        // the three form an orthonormal basis.
        var f = -ForwardOf(yaw, pitch);
        right = Vector3.Normalize(Vector3.Cross(Vector3.UnitZ, f));
        up = Vector3.Cross(f, right);
    }
    /// <summary>
    /// Rotates v by angle a about the axis k, which must be unit length for the result to stay a
    /// pure rotation.
    /// </summary>
    private static Vector3 Rodrigues(Vector3 v, Vector3 k, float a)
    {
        float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
        return v * c + Vector3.Cross(k, v) * s + k * (Vector3.Dot(k, v) * (1 - c));
    }
    private static Vector3 RotZ(Vector3 v, float a)
    {
        // Rotates about world Z and leaves Z unchanged; a = π/2 maps (1,0,0) to (0,1,0).
        float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
        return new Vector3(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
    }
    // Orbit om een vast doelpunt: yaw om de wereld-up, pitch om de huidige
    // zijas (de horizontale richting die de muis-H+V-lijn gebruikt).
    private void OrbitAround(Vector3 pivot, float dYaw, float dPitch)
    {
        // The pitch is clamped first, and dp is the change actually applied. Example: at ElMax−0.1
        // with dPitch 0.3, dp is 0.1, so the eye never swings past the limit.
        float p2 = Math.Clamp(_pitch + dPitch, -ElMax, ElMax);
        float dp = p2 - _pitch;
        var fwd = ForwardOf(_yaw, _pitch);
        var hRight = new Vector3(fwd.Y, -fwd.X, 0);
        float hl = hRight.Length;
        // If the forward has no horizontal component, a fixed −Y axis stands in for the side axis.
        var axis = hl > 1e-9f ? hRight / hl : new Vector3(0, -1, 0);

        var rel = _eye - pivot;
        // With the eye on the pivot there is nothing to rotate, so only the angles change.
        if (rel.Length > 0.0001f)
        {
            // Pitch is applied about the horizontal side axis first, then yaw about world Z, both
            // around the pivot.
            rel = RotZ(Rodrigues(rel, axis, dp), dYaw);
            _eye = pivot + rel;
        }
        _yaw += dYaw;
        _pitch = p2;
    }
    private static Matrix4 ViewMatrix(Vector3 eye, Vector3 forward)
        => Matrix4.CreateTranslation(-eye) * Matrix4.LookAt(Vector3.Zero, forward, Vector3.UnitZ);
    private Matrix4 BuildViewProj(int w, int h)
    {
        var forward = Forward();
        var view = ViewMatrix(_eye, forward);
        float refDist = RefDist();
        ProjectionRange(out float near, out float far);
        float aspect = (float)w / h;
        Matrix4 proj;
        if (_orthographic)
        {
            // The orthographic half-height is refDist·tan(0.5), which matches the 1 rad
            // perspective view at that distance. Example: refDist 10 gives hh ≈ 5.46.
            float hh = MathF.Max(0.01f, refDist * (float)Math.Tan(0.5));
            proj = Matrix4.CreateOrthographic(hh * 2f * aspect, hh * 2f, near, far);
        }
        else
        {
            proj = Matrix4.CreatePerspectiveFieldOfView(1f, aspect, near, far);
        }
        return view * proj;
    }

    private Matrix4 BuildMotionCullViewProj(int w, int h)
    {
        var forward = Forward();
        var view = ViewMatrix(_eye, forward);
        ProjectionRange(out float near, out float far);
        // Height is clamped to 1 here, so a collapsed surface can't divide by zero.
        float aspect = (float)w / Math.Max(1, h);
        Matrix4 proj;
        if (_orthographic)
        {
            float hh = MathF.Max(0.01f, RefDist() * (float)Math.Tan(0.5)) * 1.5f;
            proj = Matrix4.CreateOrthographic(hh * 2f * aspect, hh * 2f, near, far);
        }
        else
        {
            // Slightly larger than the live projection keeps active rotations,
            // pans and range recomputation on the responsive preview path.
            float fovY = MathF.Min(1.35f, 2.6f);
            proj = Matrix4.CreatePerspectiveFieldOfView(fovY, aspect, near, far);
        }
        return view * proj;
    }
    private void ProjectionRange(out float near, out float far)
    {
        float refDist = RefDist();
        // Near scales with the smaller of refDist and the scene diameter. Example: refDist 10 and
        // radius 100 give near = max(0.02, 10·0.002) = 0.02 and far = max(700, 2400) = 2400.
        near = MathF.Max(0.02f, MathF.Min(refDist, _radius * 2f) * 0.002f);
        far = MathF.Max(refDist * 20 + 500, _radius * 4 + 2000);
    }
    // Box + section-plane uniforms for visual object shaders (mask bit i = plane i).
    private void SetClipUniforms(bool shadowPass = false)
    {
        // Box clipping and plane clipping are exclusive: the free section mode turns off the axis
        // box and turns on the plane mask. _box holds min/max pairs as
        // [xmin,xmax,ymin,ymax,zmin,zmax].
        bool boxPlaneActive = _boxOn && _freeSectionPlane;
        GL.Uniform1(_uClip, _boxOn && !boxPlaneActive ? 1f : 0f);
        GL.Uniform3(_uBMin, _box[0], _box[2], _box[4]);
        GL.Uniform3(_uBMax, _box[1], _box[3], _box[5]);
        GL.Uniform1(_uPlaneClip, boxPlaneActive ? 1f : 0f);
        GL.Uniform1(_uPlaneMask, boxPlaneActive ? _sectionPlaneMask : 0);
        // All six planes are always uploaded, and the mask picks which of them the shader uses.
        for (int i = 0; i < 6; i++)
        {
            GL.Uniform3(_uPlanePoints[i], _sectionPlanePoints[i]);
            GL.Uniform3(_uPlaneNormals[i], _sectionPlaneNormals[i]);
        }
        // Caps are never drawn in the shadow pass. The crossing mask is refreshed before the caps
        // uniform is set.
        _capsActiveThisPass = _boxOn && _sectionCaps && !shadowPass;
        if (_capsActiveThisPass) UpdateCapCrossingIfNeeded();
        GL.Uniform1(_uCaps, _capsActiveThisPass ? 1f : 0f);
        GL.Uniform4(_uCapFill, _sectionFillColor.X, _sectionFillColor.Y, _sectionFillColor.Z,
                    _sectionFill == SectionFill.SingleColor ? 1f : 0f);
        GL.Uniform4(_uCapHatch, (float)_sectionHatch, SectionHatchSpacingMm, 0f, 0f);
        GL.Uniform1(_uOrtho, _orthographic ? 1f : 0f);
        GL.Uniform3(_uViewDir, Forward());
        GL.Uniform3(_uEye, _eye);
        // The shadow pass records which clip mode it rendered with.
        if (shadowPass)
        {
            _lastShadowClipActive = _boxOn;
            _lastShadowClipFreePlane = boxPlaneActive;
        }
    }

    /// <summary>
    /// Keeps a per-instance byte mask on texture unit 6 telling the cap shader which instances
    /// cross the section. A hash signature skips the rebuild when nothing relevant changed and
    /// every model already has its texture. Callers only reach it with the box on, so the mode here
    /// depends only on _freeSectionPlane.
    /// </summary>
    private void UpdateCapCrossingIfNeeded()
    {
        bool boxPlaneActive = _freeSectionPlane;
        var hash = new HashCode();
        hash.Add(RuntimeGeneration); hash.Add(_gpu.Count); hash.Add(boxPlaneActive); hash.Add(_sectionPlaneMask);
        for (int i = 0; i < 6; i++)
        {
            // In plane mode only the masked planes enter the hash. In box mode all planes are
            // hashed along with the box bounds.
            if (!boxPlaneActive || (_sectionPlaneMask & (1 << i)) != 0)
            { hash.Add(_sectionPlanePoints[i]); hash.Add(_sectionPlaneNormals[i]); }
        }
        if (!boxPlaneActive)
            for (int j = 0; j < 6; j++) hash.Add(_box[j]);
        foreach (var g in _gpu) hash.Add(g.Slot);
        long signature = hash.ToHashCode();
        // Even when the authored planes are unchanged, the first cap pass may
        // still lack a texture created after the previous signature was built.
        if (signature == _capCrossSignature && _gpu.All(g => g.CrossTex != 0)) return;
        _capCrossSignature = signature;

        // The active unit and unpack alignment are saved because this runs in the middle of a pass
        // and must restore them.
        GL.GetInteger(GetPName.ActiveTexture, out int prevTexture);
        GL.GetInteger(GetPName.UnpackAlignment, out int prevAlignment);
        GL.ActiveTexture(TextureUnit.Texture6);
        // R8 rows of CrossTexW bytes need not be a multiple of 4, so the alignment is set to 1.
        GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        foreach (var g in _gpu)
        {
            // Limited by both the instance count and the number of complete six-float boxes.
            int len = Math.Min(g.InstCount, g.ClashBoxes.Length / 6);
            if (g.CrossTex == 0)
            {
                // Deliberately keep this auxiliary mask small. The renderer
                // derives its coordinate from the batch's existing visibility
                // texture, so an unrelated model can be almost 16M rows
                // without forcing a third 16M-entry cap mask.
                g.CrossTexW = Math.Min(4096, Math.Max(1, g.InstCount));
                // Example: 10,000 instances gives a width of 4096 and a height of 3, so 12,288
                // scratch bytes.
                int height = Math.Max(1, (g.InstCount + g.CrossTexW - 1) / g.CrossTexW);
                g.CrossScratch = new byte[g.CrossTexW * height];
                g.CrossTex = GL.GenTexture();
                GL.BindTexture(TextureTarget.Texture2D, g.CrossTex);
                GL.TexImage2D(
                    TextureTarget.Texture2D, 0, PixelInternalFormat.R8,
                    g.CrossTexW, height, 0,
                    PixelFormat.Red, PixelType.UnsignedByte, g.CrossScratch);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
            }

            // Cleared on every rebuild so instances that no longer cross drop back to 0.
            Array.Clear(g.CrossScratch);
            var boxes = g.ClashBoxes;
            for (int i = 0; i < len; i++)
            {
                int o = i * 6;
                var mn = new Vector3(boxes[o], boxes[o + 1], boxes[o + 2]);
                var mx = new Vector3(boxes[o + 3], boxes[o + 4], boxes[o + 5]);
                // A non-finite min or max X marks an instance with no usable box, which stays 0.
                if (!float.IsFinite(mn.X) || !float.IsFinite(mx.X)) continue;
                bool cross;
                if (boxPlaneActive)
                {
                    // Conservative finite-slab/world-plane intersection test.
                    // It may include disconnected pieces, but must not lose a
                    // visible part of a large element to its original origin.
                    var center = (mn + mx) * 0.5f;
                    var half = (mx - mn) * 0.5f;
                    bool crossesSelectedPlane = false;
                    bool outsideSelectedPlane = false;
                    for (int plane = 0; plane < 6 && !outsideSelectedPlane; ++plane)
                    {
                        if ((_sectionPlaneMask & (1 << plane)) == 0) continue;
                        var normal = _sectionPlaneNormals[plane];
                        float signedDistance = Vector3.Dot(center - _sectionPlanePoints[plane], normal);
                        // This is the box's extent projected onto the normal. Example: half
                        // (1,2,3) with normal (0,0,1) gives 3.
                        float radiusOnNormal =
                            MathF.Abs(half.X * normal.X) +
                            MathF.Abs(half.Y * normal.Y) +
                            MathF.Abs(half.Z * normal.Z);
                        // Both tests allow 1 unit of tolerance. Example with a radius of 3: a
                        // distance of 5 is outside (5−3 = 2 > 1) and ends the loop, while a
                        // distance of 2 crosses.
                        if (signedDistance - radiusOnNormal > 1f) outsideSelectedPlane = true;
                        else if (MathF.Abs(signedDistance) <= radiusOnNormal + 1f) crossesSelectedPlane = true;
                    }
                    cross = crossesSelectedPlane && !outsideSelectedPlane;
                }
                else
                {
                    // A section cap belongs to an element crossing the box
                    // faces, not to one floating entirely inside the box.
                    bool crossesBox =
                        mx.X >= _box[0] - 1f && mn.X <= _box[1] + 1f &&
                        mx.Y >= _box[2] - 1f && mn.Y <= _box[3] + 1f &&
                        mx.Z >= _box[4] - 1f && mn.Z <= _box[5] + 1f;
                    bool floats =
                        mn.X > _box[0] + 1f && mx.X < _box[1] - 1f &&
                        mn.Y > _box[2] + 1f && mx.Y < _box[3] - 1f &&
                        mn.Z > _box[4] + 1f && mx.Z < _box[5] - 1f;
                    cross = crossesBox && !floats;
                }
                if (cross) g.CrossScratch[i] = 255;
            }
            GL.BindTexture(TextureTarget.Texture2D, g.CrossTex);
            // Height is recovered from the scratch length, which equals the height allocated
            // above.
            GL.TexSubImage2D(
                TextureTarget.Texture2D, 0, 0, 0,
                g.CrossTexW, g.CrossScratch.Length / g.CrossTexW,
                PixelFormat.Red, PixelType.UnsignedByte,
                g.CrossScratch);
        }
        GL.BindTexture(TextureTarget.Texture2D, 0);
        GL.PixelStore(PixelStoreParameter.UnpackAlignment, prevAlignment);
        GL.ActiveTexture((TextureUnit)prevTexture);
    }

    // Boxgrenzen + vlakken voor de meting-snap-pass (leesmodus → variabele
    // uniform-locaties via de gecachete _s*-velden).
    private void SetMeasureSnapClipUniforms()
    {
        bool boxPlaneActive = _boxOn && _freeSectionPlane;
        GL.Uniform1(_sClip, _boxOn && !boxPlaneActive ? 1f : 0f);
        GL.Uniform3(_sBMin, _box[0], _box[2], _box[4]);
        GL.Uniform3(_sBMax, _box[1], _box[3], _box[5]);
        GL.Uniform1(_sPlaneClip, boxPlaneActive ? 1f : 0f);
        GL.Uniform1(_sPlaneMask, boxPlaneActive ? _sectionPlaneMask : 0);
        for (int i = 0; i < 6; i++)
        {
            GL.Uniform3(_sPlanePoints[i], _sectionPlanePoints[i]);
            GL.Uniform3(_sPlaneNormals[i], _sectionPlaneNormals[i]);
        }
    }

    // === GPU cull ===
    private static void ExtractFrustum(ref Matrix4 vp, float[] planes)
    {
        // Normalizes each plane to (a,b,c,d) so that dot(n,p)+d is a signed distance, positive
        // inside. A near-zero normal is left unscaled to avoid dividing by zero.
        void P(int s, float a, float b, float c, float d)
        {
            float l = (float)Math.Sqrt(a * a + b * b + c * c);
            if (l < 1e-20f) l = 1f;
            planes[s * 4] = a / l; planes[s * 4 + 1] = b / l; planes[s * 4 + 2] = c / l; planes[s * 4 + 3] = d / l;
        }
        float m1 = vp.M11, m2 = vp.M12, m3 = vp.M13, m4 = vp.M14;
        float m5 = vp.M21, m6 = vp.M22, m7 = vp.M23, m8 = vp.M24;
        float m9 = vp.M31, m10 = vp.M32, m11 = vp.M33, m12 = vp.M34;
        float m13 = vp.M41, m14 = vp.M42, m15 = vp.M43, m16 = vp.M44;
        // Planes are combinations of the fourth column with the first, second and third, giving
        // left/right, bottom/top and near/far in that order.
        P(0, m1 + m4, m5 + m8, m9 + m12, m13 + m16);
        P(1, m4 - m1, m8 - m5, m12 - m9, m16 - m13);
        P(2, m2 + m4, m6 + m8, m10 + m12, m14 + m16);
        P(3, m4 - m2, m8 - m6, m12 - m10, m16 - m14);
        P(4, m3 + m4, m7 + m8, m11 + m12, m15 + m16);
        P(5, m4 - m3, m8 - m7, m12 - m11, m16 - m15);
    }

    private int CullModels(ref Matrix4 vp)
        => CullModels(ref vp, CullDetail.None);

    /// <summary>
    /// Synchronous path: it fills the shared _planes, culls and uploads each model at once, and
    /// returns the total visible instances.
    /// </summary>
    private int CullModels(ref Matrix4 vp, CullDetail detail)
    {
        ExtractFrustum(ref vp, _planes);
        int total = 0;
        for (int mi = 0; mi < _gpu.Count; mi++)
        {
            var g = _gpu[mi];
            total += ComputeCull(g, _planes, g.CulledCmds, g.VisScratch, detail);
            UploadCull(g, g.CulledCmds, g.VisScratch);
        }
        return total;
    }

    /// <summary>
    /// Pixels per world unit. In orthographic mode this is screen half-height over world
    /// half-height. In perspective it is per unit at distance 1 and is divided by distance later.
    /// Example: 1000 px gives 500/0.546 ≈ 915.
    /// </summary>
    private CullDetail MotionCullDetail(int screenHeight)
    {
        float halfHeightPx = Math.Max(1, screenHeight) * 0.5f;
        if (_orthographic)
        {
            float halfHeightWorld = MathF.Max(
                0.01f,
                RefDist() * (float)Math.Tan(0.5));
            return new CullDetail(
                _eye.X,
                _eye.Y,
                _eye.Z,
                halfHeightPx / halfHeightWorld,
                2f,
                true);
        }

        // The detail threshold follows the live projection's vertical FOV,
        // not the wider motion-cull frustum.
        return new CullDetail(
            _eye.X,
            _eye.Y,
            _eye.Z,
            halfHeightPx / (float)Math.Tan(0.5),
            2f,
            false);
    }

    private static int ComputeCull(
        GpuModel g,
        float[] planes,
        DrawCmd[] outc,
        float[] vis)
        => ComputeCull(g, planes, outc, vis, CullDetail.None);

    /// <summary>
    /// Static and writes only into the arrays it is given, which lets the async task run it on
    /// private buffers. Each instance has four sphere floats (x, y, z, radius). It returns 0 and
    /// writes nothing when the sphere data is missing or short.
    /// </summary>
    private static int ComputeCull(
        GpuModel g,
        float[] planes,
        DrawCmd[] outc,
        float[] vis,
        CullDetail detail)
    {
        if (g.InstCount == 0 || g.Sphere.Length < g.InstCount * 4) return 0;
        int visTotal = 0;
        var sph = g.Sphere;
        var cmds = g.Cmds;
        bool detailCull = detail.Active;
        float minPixels = detail.MinPixels;
        float pixelsPerUnit = detail.PixelsPerUnit;
        for (int ci = 0; ci < cmds.Length; ci++)
        {
            var cmd = cmds[ci];
            int b = (int)cmd.BaseInstance, end = b + (int)cmd.InstanceCount;
            int kept = 0;
            for (int k = b; k < end; k++)
            {
                int off = k * 4;
                // zero sphere: always draw
                if (sph[off + 3] <= 0) { vis[b + kept] = k; kept++; continue; }
                bool culled = false;
                for (int p = 0; p < 6; p++)
                {
                    float d = planes[p * 4] * sph[off] + planes[p * 4 + 1] * sph[off + 1] + planes[p * 4 + 2] * sph[off + 2] + planes[p * 4 + 3];
                    // A sphere is rejected as soon as it lies wholly outside any one plane
                    // (distance below minus its radius). Survivors are packed to the front of
                    // the command's own range, starting at BaseInstance.
                    if (d < -sph[off + 3]) { culled = true; break; }
                }
                if (!culled && detailCull)
                {
                    // Camera-relative detail cut. In perspective projection
                    // the result scales with distance; orthographic
                    // projection has the same scale everywhere. Bounding
                    // sphere is radius r and centre distance d: its projected
                    // size is r*pixelsPerUnit/d, compared squared to avoid a
                    // square root.
                    float pixels = sph[off + 3] * pixelsPerUnit;
                    if (detail.Orthographic)
                    {
                        culled = pixels < minPixels;
                    }
                    else
                    {
                        float dx = sph[off] - detail.EyeX;
                        float dy = sph[off + 1] - detail.EyeY;
                        float dz = sph[off + 2] - detail.EyeZ;
                        float minPixelsSquared = minPixels * minPixels;
                        // Example: radius 0.1, 915 px/unit, distance 50 gives 91.5² ≈ 8372, which
                        // is below 2²·2500 = 10000, so the instance is culled.
                        culled = pixels * pixels < minPixelsSquared * (dx * dx + dy * dy + dz * dz);
                    }
                }
                // Survivor indices are stored as floats. Slots after kept keep stale values, which
                // the shortened InstanceCount hides.
                if (!culled) { vis[b + kept] = k; kept++; }
            }
            // Each command copy keeps its BaseInstance, so the shader reads its packed survivors
            // from the same range.
            outc[ci] = cmd; outc[ci].InstanceCount = (uint)kept;
            visTotal += kept;
        }
        return visTotal;
    }

    private static void UploadCull(GpuModel g, DrawCmd[] commands, float[] visible)
    {
        if (g.InstCount == 0 || g.Sphere.Length < g.InstCount * 4) return;
        GL.BindBuffer(BufferTarget.DrawIndirectBuffer, g.CulledIndirect);
        // Each indirect command is 20 bytes (five 32-bit fields).
        GL.BufferSubData(BufferTarget.DrawIndirectBuffer, IntPtr.Zero, commands.Length * 20, commands);
        GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0);
        // The derived snap edge and vertex commands follow the same culled
        // instance counts.
        if (g.SnapEdgeCmds.Length == commands.Length && g.SnapVertexCmds.Length == commands.Length)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                g.SnapEdgeCmds[i].InstanceCount = commands[i].InstanceCount;
                g.SnapVertexCmds[i].InstanceCount = commands[i].InstanceCount;
            }
            GL.BindBuffer(BufferTarget.DrawIndirectBuffer, g.SnapEdgeIndirect);
            GL.BufferSubData(BufferTarget.DrawIndirectBuffer, IntPtr.Zero, g.SnapEdgeCmds.Length * 20, g.SnapEdgeCmds);
            GL.BindBuffer(BufferTarget.DrawIndirectBuffer, g.SnapVertexIndirect);
            GL.BufferSubData(BufferTarget.DrawIndirectBuffer, IntPtr.Zero, g.SnapVertexCmds.Length * 20, g.SnapVertexCmds);
            GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0);
        }
        // Example: 10,000 instances at VisTexW 4096 gives 3 rows. The visible array must hold
        // VisTexW × rows floats, since that whole rectangle is read.
        int rows = Math.Max(1, (g.InstCount + g.VisTexW - 1) / g.VisTexW);
        GL.BindTexture(TextureTarget.Texture2D, g.VisTex);
        GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, g.VisTexW, rows, PixelFormat.Red, PixelType.Float, visible);
        GL.BindTexture(TextureTarget.Texture2D, 0);
    }

    private void StartAsyncCull(Matrix4 viewProjection, int width, int height)
        => StartAsyncCull(viewProjection, width, height, CullDetail.None);

    private void StartAsyncCull(
        Matrix4 viewProjection,
        int width,
        int height,
        CullDetail detail)
    {
        // Only one background cull runs at a time, and none once async culling has been disabled.
        if (_asyncCullTask != null || _asyncCullDisabled || _gpu.Count == 0) return;
        // The model list and camera values are snapshotted so the result can later be compared
        // with the live state.
        var models = _gpu.ToArray();
        var result = new AsyncCullResult
        {
            Generation = RuntimeGeneration,
            Models = models,
            Yaw = _yaw,
            Pitch = _pitch,
            EyeX = _eye.X,
            EyeY = _eye.Y,
            EyeZ = _eye.Z,
            Radius = _radius,
            Width = width,
            Height = height,
            DetailCulled = detail.Active
        };
        _asyncCullJobs++;
        _asyncCullTask = Task.Run(() =>
        {
            var planes = new float[24];
            ExtractFrustum(ref viewProjection, planes);
            var sw = Stopwatch.StartNew();
            int visible = 0;
            // Results go into each model's Async* buffers, kept apart from the synchronous
            // CulledCmds/VisScratch.
            foreach (var g in result.Models) visible += ComputeCull(g, planes, g.AsyncCulledCmds, g.AsyncVisScratch, detail);
            result.TotalVisible = visible;
            result.ComputeMs = sw.Elapsed.TotalMilliseconds;
            return result;
        });
    }

    /// <summary>
    /// Polled each frame. A pending task wakes the loop so it is checked again. A cancelled or
    /// faulted task turns async culling off for good.
    /// </summary>
    private bool TryApplyAsyncCull(int currentWidth, int currentHeight)
    {
        var task = _asyncCullTask;
        if (task == null) return false;
        if (!task.IsCompleted)
        {
            Wake();
            return false;
        }
        _asyncCullTask = null;
        if (task.IsCanceled || task.IsFaulted)
        {
            _asyncCullDiscards++;
            _asyncCullDisabled = true;
            Trace.WriteLine("BRIVATO async cull uitgeschakeld: " + (task.Exception?.GetBaseException().Message ?? "geannuleerd"));
            UpdateHud();
            return false;
        }

        // The task has already completed without fault, so this returns at once.
        var result = task.GetAwaiter().GetResult();
        if (!IsCurrentAsyncCullResult(result))
        {
            _asyncCullDiscards++; // current camera gets a fresh synchronous pass next frame
            return false;
        }

        var upload = Stopwatch.StartNew();
        // Uploads happen here, on the calling thread, because GL calls are never made from the
        // worker.
        foreach (var g in result.Models)
            UploadCull(g, g.AsyncCulledCmds, g.AsyncVisScratch);
        _asyncCullUploadMs = upload.Elapsed.TotalMilliseconds;
        _asyncCullComputeMs = result.ComputeMs;
        _asyncCullApplies++;
        _lastCullDetail = result.DetailCulled;

        _lastVisible = result.TotalVisible;
        _cullMs = result.ComputeMs + _asyncCullUploadMs;
        _cullYaw = result.Yaw;
        _cullPitch = result.Pitch;
        _cullEyeX = result.EyeX;
        _cullEyeY = result.EyeY;
        _cullEyeZ = result.EyeZ;
        _cullRadius = result.Radius;
        _cullW = result.Width;
        _cullH = result.Height;
        // Example: if the yaw changed while the task ran, the result is still uploaded, but the
        // cull is flagged dirty so a fresh one follows.
        _cullDirty = _yaw != _cullYaw || _pitch != _cullPitch ||
                     _eye.X != _cullEyeX || _eye.Y != _cullEyeY || _eye.Z != _cullEyeZ ||
                     _radius != _cullRadius || currentWidth != _cullW || currentHeight != _cullH;
        return true;
    }

    private bool IsCurrentAsyncCullResult(AsyncCullResult result)
    {
        // A result is current only when the generation matches and the model list holds the same
        // objects in the same order.
        bool current = result.Generation == RuntimeGeneration
                       && result.Models.Length == _gpu.Count;
        for (int i = 0; current && i < result.Models.Length; i++)
            current = ReferenceEquals(result.Models[i], _gpu[i]);
        return current;
    }
}
