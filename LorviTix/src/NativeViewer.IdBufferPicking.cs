/*
 * Renders element IDs and world positions into an offscreen framebuffer with two color
 * attachments, reads them back for per-pixel picking, and starts mouse gestures from those hits.
 * EnsurePick owns that framebuffer. Attachment 0 holds a 24-bit value that decodes to ID+1, so 0
 * means empty. Attachment 1 holds the world position, with a packed normal in alpha. RenderIds
 * fills both for the frame, and DrawSsao and DrawEdgeLines then sample them in fullscreen passes
 * over _resolveFbo. PurePick renders its own pick frame and reads the pixel under the cursor.
 * GestureBegin and the pivot helpers turn those hits into grip drags, selection and an orbit
 * pivot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using PixelFormat = OpenTK.Graphics.OpenGL4.PixelFormat;

namespace LorviTix
{
    /// Zelfstandig OpenGL-viewerpaneel (geen web).
    public partial class NativeViewer : UserControl
    {
        /// <summary>
        /// Fills the pick framebuffer for the current frame so the later AO and edge passes can
        /// sample it; rw and rh must be the same size those passes are called with. It leaves
        /// _pickFbo bound and draws with culled: false, unlike PurePick, which uses culled: true.
        /// </summary>
        private void RenderIds(int rw, int rh, ref Matrix4 vp)
        {
            GLView.EnsureCurrent();
            // Resizes or creates the attachments first, because binding _pickFbo before they exist
            // at this size would render into stale or missing storage.
            EnsurePick(rw, rh);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _pickFbo);
            GL.Viewport(0, 0, rw, rh);
            // Geen blending op het ID-buffer: elke menging van kleuren levert
            // een ongeldig product-ID op.
            GL.Disable(EnableCap.Blend);
            GL.Clear(ClearBufferMask.DepthBufferBit);
            // Attachment 0 is cleared to zero RGB, which decodes to ID -1, meaning no element.
            GL.ClearBuffer(ClearBuffer.Color, 0, new[] { 0f, 0f, 0f, 1f }); // ID-buffer
            // Attachment 1 is cleared with alpha 0, so pixels no geometry covers fail the alpha >
            // 0.5 tests used when positions are read.
            GL.ClearBuffer(ClearBuffer.Color, 1, new[] { 0f, 0f, 0f, 0f });  // surface geometry
            GL.UseProgram(_program);
            GL.UniformMatrix4(_uMvp, false, ref vp);
            GL.Uniform1(_uPick, 1.0f);
            GL.Uniform1(_uGlassMode, 0.0f);
            BindElementState();
            DisableSemanticColors();
            SetClipUniforms(false); // ook zij-/box-clip (identiek aan de zichtbare draw)
            DrawModels(culled: false);
            // Pick mode is switched off again so that later draws with _program render normal
            // colors.
            GL.Uniform1(_uPick, 0.0f);
        }

        /// Editor-style AO als afzonderlijke fullscreen pass. De scene staat in
        /// een floating-point kleurbuffer; de IFC-ID-buffer blijft hiervan
        /// onaangetast voor enkelvoudige en dubbele klikselectie.
        private void DrawSsao(int rw, int rh, int supersample)
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _resolveFbo);
            GL.Viewport(0, 0, rw, rh);
            GL.UseProgram(_aoProg);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, _pickColor1);
            GL.Uniform1(_uAoPos, 0);
            GL.Uniform3(_uAoEye, _eye);
            GL.Uniform2(_uAoSize, (float)rw, (float)rh);
            // The pixel radius grows with supersampling so the AO footprint stays the same size on
            // screen; for example, ss 2 gives 20 px.
            GL.Uniform1(_uAoRadiusPx, 10f * Math.Max(1, supersample));
            // The world radius is 4% of _radius, with a floor of 0.05; for example, _radius 100
            // gives 4.
            GL.Uniform1(_uAoWorldR, Math.Max(0.05f, _radius * 0.04f));
            GL.Uniform1(_uAoStrength, 2.5f * _ssaoFade);
            GL.Disable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            // Three vertices from _edgeVao form the single fullscreen triangle; no vertex data
            // beyond the count is needed for it here.
            GL.BindVertexArray(_edgeVao);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
            GL.BindVertexArray(0);
            GL.Disable(EnableCap.Blend);
            // Depth testing is restored and blending switched off, so the following scene draws
            // start from the usual state.
            GL.Enable(EnableCap.DepthTest);
        }

        /// Afzonderlijke post-pass voor de randlijnen. Het ID-buffer staat in
        /// _pickColor0, de wereldposities in _pickColor1. Een fullscreen-driehoek
        /// tekent de lijnen met blending over de opgeloste scene.
        private void DrawEdgeLines(int rw, int rh, int supersample)
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _resolveFbo);
            GL.Viewport(0, 0, rw, rh);
            GL.UseProgram(_edgeProg);
            GL.ActiveTexture(TextureUnit.Texture0);
            // The ID texture goes to unit 0 and the position texture to unit 1, matching the
            // sampler uniforms set just after each bind.
            GL.BindTexture(TextureTarget.Texture2D, _pickColor0);
            GL.Uniform1(_uEdgeId, 0);
            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, _pickColor1);
            GL.Uniform1(_uEdgePos, 1);
            GL.Uniform3(_uEdgeEye, _eye);
            GL.Uniform3(_uEdgeViewDir, Forward());
            GL.Uniform1(_uEdgeOrtho, _orthographic ? 1f : 0f);
            GL.Uniform1(_uEdgeAlpha, _edgeAlpha * _edgeFade);
            // _uEdgeRadius is een gehele breedte in pixels, geschaald met de supersample-factor.
            GL.Uniform1(_uEdgeRadius, _edgeRadius * Math.Max(1, supersample));
            GL.Disable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            GL.BindVertexArray(_edgeVao);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
            GL.BindVertexArray(0);
            GL.Disable(EnableCap.Blend);
            GL.Enable(EnableCap.DepthTest);
            // Unit 0 is made active again, so later texture binds do not land on unit 1 and
            // replace the position texture there.
            GL.ActiveTexture(TextureUnit.Texture0);
        }

        /// ID-buffer voor het zuivere pick-pad.
        private void EnsurePick(int w, int h)
        {
            // Storage is reallocated only when the size changes; the GL names are generated once
            // and reused across resizes.
            if (_pickFbo != 0 && _pickW == w && _pickH == h) return;
            if (_pickFbo == 0) _pickFbo = GL.GenFramebuffer();
            if (_pickColor0 == 0) _pickColor0 = GL.GenTexture();
            if (_pickColor1 == 0) _pickColor1 = GL.GenTexture();
            if (_pickDepth == 0) _pickDepth = GL.GenRenderbuffer();
            _pickW = w; _pickH = h;

            GL.BindTexture(TextureTarget.Texture2D, _pickColor0);
            // RGBA8 gives three bytes for the ID plus an unused alpha byte. Nearest filtering is
            // used so that sampling never blends two IDs into a third, invalid one.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, w, h, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);

            GL.BindTexture(TextureTarget.Texture2D, _pickColor1);
            // A 32-bit float target keeps world positions at full precision. It can also hold in
            // alpha an integer up to 2^24 exactly, which the normal packing relies on.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba32f, w, h, 0, PixelFormat.Rgba, PixelType.Float, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);

            GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _pickDepth);
            GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.DepthComponent24, w, h);

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _pickFbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _pickColor0, 0);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment1, TextureTarget.Texture2D, _pickColor1, 0);
            GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, _pickDepth);
            var pickBuffers = new[] { DrawBuffersEnum.ColorAttachment0, DrawBuffersEnum.ColorAttachment1 };
            // Both attachments are enabled as draw buffers, so one draw writes the ID and the
            // position at the same time.
            GL.DrawBuffers(pickBuffers.Length, pickBuffers);
            FramebufferErrorCode pickFboStatus = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            if (pickFboStatus != FramebufferErrorCode.FramebufferComplete)
            {
                // An incomplete framebuffer is only logged, and any file error is swallowed;
                // picking still proceeds with whatever the framebuffer yields.
                try { File.AppendAllText(@"C:\temp\brivato_native_probe.txt", $"pick-FBO incompleet: {pickFboStatus}\n"); } catch { }
            }
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        }

        /// Zuivere per-pixel pick: render de model-IDs en wereldposities in het
        /// pick-FBO en lees de pixel onder de cursor. Retourneert het volledige
        /// 24-bit ID (0 in het buffer = geen element).
        private bool PurePick(Point mouseDip, out int id, out OpenTK.Mathematics.Vector3 world, out int axis)
        {
            // A convenience overload that discards the normal and skips the nearby-clearance scan.
            return PurePick(mouseDip, out id, out world, out axis, out _);
        }

        private bool PurePick(Point mouseDip, out int id, out OpenTK.Mathematics.Vector3 world,
            out int axis, out OpenTK.Mathematics.Vector3 normal)
        {
            // A radius of 0 disables the neighbourhood scan, so nearbyClearance stays at positive
            // infinity.
            return PurePick(mouseDip, out id, out world, out axis, out normal, 0, out _);
        }

        private bool PurePickWithNearbyClearance(Point mouseDip, out int id,
            out OpenTK.Mathematics.Vector3 world, out int axis, out float nearbyClearance)
        {
            // Also scans a 55 DIP neighbourhood around the cursor and reports the smallest eye
            // distance found there.
            return PurePick(mouseDip, out id, out world, out axis, out _, 55, out nearbyClearance);
        }

        private bool PurePick(Point mouseDip, out int id, out OpenTK.Mathematics.Vector3 world,
            out int axis, out OpenTK.Mathematics.Vector3 normal, int nearbyRadiusDip,
            out float nearbyClearance)
        {
            // The outputs are set before any early return, so callers always see id -1 and zero
            // vectors when there is no hit.
            id = -1; world = Vector3.Zero; axis = 0; normal = Vector3.Zero;
            nearbyClearance = float.PositiveInfinity;
            if (!GLView.EnsureCurrent()) return false;

            var dpi = VisualTreeHelper.GetDpi(this);
            // The viewport size in device pixels, kept at least 1 so a collapsed control still
            // gives a valid framebuffer size.
            int W = Math.Max(1, (int)(GLView.ActualWidth * dpi.DpiScaleX));
            int H = Math.Max(1, (int)(GLView.ActualHeight * dpi.DpiScaleY));
            // De pick rendert op de settled resolutie (SettledSs).
            int ss = SettledSs;
            int rw = ss * W, rh = ss * H;
            int px = (int)(mouseDip.X * dpi.DpiScaleX) * ss;
            // WPF measures Y from the top and GL from the bottom, so the row is flipped. For
            // example, with H 500 and ss 2 (rh 1000), mouse Y 0 maps to row 999.
            int py = (rh - 1) - (int)(mouseDip.Y * dpi.DpiScaleY) * ss;
            // A cursor outside the render area returns false before anything is rendered, and is
            // not counted in _exactPickPasses.
            if (px < 0 || py < 0 || px >= rw || py >= rh) return false;
            _exactPickPasses++;
            long t0 = _probe ? Stopwatch.GetTimestamp() : 0;

            EnsurePick(rw, rh);
            GL.GetInteger(GetPName.FramebufferBinding, out int prevFbo);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _pickFbo);
            GL.Viewport(0, 0, rw, rh);
            GL.Disable(EnableCap.Blend);
            // The clear color is changed only for this pick; it is restored by
            // ApplyBackgroundClearColor at the end.
            GL.ClearColor(0, 0, 0, 1); // 0 = geen element (pick-clear)
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            var vp = BuildViewProj(rw, rh);
            GL.UseProgram(_program);
            GL.UniformMatrix4(_uMvp, false, ref vp);
            GL.Uniform1(_uPick, 1.0f);
            GL.Uniform1(_uGlassMode, 0.0f);
            // Pending state is uploaded before drawing, because this pick can run outside the
            // normal frame path.
            UploadStateIfDirty();
            BindElementState();
            DisableSemanticColors();
            SetClipUniforms(false); // ook zij-/box-clip (identiek aan de zichtbare draw)
            DrawModels(culled: true);
            GL.Uniform1(_uPick, 0.0f);

            // id = ID-buffer (attachment 0); wereld-hit en normaal uit attachment 1.
            var px1 = new byte[4];
            GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
            GL.ReadPixels(px, py, 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, px1);
            // The ID is little-endian across R, G and B, minus one. For example, bytes (5,1,0)
            // give 5 + 256 − 1 = 260, and all zero gives −1.
            id = (px1[0] | (px1[1] << 8) | (px1[2] << 16)) - 1;
            if (id >= 0)
            {
                var pw = new float[4];
                GL.ReadBuffer(ReadBufferMode.ColorAttachment1);
                GL.ReadPixels(px, py, 1, 1, PixelFormat.Rgba, PixelType.Float, pw);
                // The position is used only when alpha exceeds 0.5, so a zero alpha leaves world
                // and normal at zero even when an ID was hit.
                if (pw[3] > 0.5f)
                {
                    world = new Vector3(pw[0], pw[1], pw[2]);
                    // Alpha holds the packed normal plus one as a whole number, clamped to 24
                    // bits. The low 12 bits carry the octahedral X and the next 12 bits carry Y.
                    int encoded = Math.Clamp((int)Math.Round(pw[3]) - 1, 0, 16777215);
                    // Normaal uit octaëdercodering (2 x 12 bits) in het alfakanaal.
                    float ox = ((encoded & 0xFFF) / 4094f) * 2f - 1f;
                    // The second 12-bit field is read by shifting by 12 bits; the shift must
                    // match the packing in the shader or the Y component of the normal comes out
                    // wrong.
                    float oy = (((encoded >> 12) & 0xFFF) / 4094f) * 2f - 1f;
                    normal = new Vector3(ox, oy, 1f - Math.Abs(ox) - Math.Abs(oy));
                    // A negative Z marks the folded lower hemisphere of the octahedral map, so X
                    // and Y are unfolded. For example, ox 0.75 and oy 0.5 give z −0.25, then (0.5,
                    // 0.25, −0.25) before normalizing.
                    if (normal.Z < 0f)
                    {
                        float ux = normal.X, uy = normal.Y;
                        normal.X = (1f - Math.Abs(uy)) * (ux >= 0f ? 1f : -1f);
                        normal.Y = (1f - Math.Abs(ux)) * (uy >= 0f ? 1f : -1f);
                    }
                    // A zero-length or non-finite decode keeps normal as decoded and leaves axis
                    // at 0 rather than normalizing.
                    if (float.IsFinite(normal.LengthSquared) && normal.LengthSquared > 1e-6f)
                    {
                        normal = Vector3.Normalize(normal);
                        axis = DominantAxis(normal);
                    }
                }
            }
            if (nearbyRadiusDip > 0)
            {
                int radiusPx = Math.Clamp(
                    (int)Math.Ceiling(nearbyRadiusDip * Math.Max(dpi.DpiScaleX, dpi.DpiScaleY) * ss), 1, 160);
                int left = Math.Max(0, px - radiusPx);
                int bottom = Math.Max(0, py - radiusPx);
                // Left and bottom are clamped at 0 without shrinking the window, so near those
                // edges it shifts rather than shrinks. Width and height are cut only at the right
                // and top.
                int width = Math.Min(rw - left, radiusPx * 2 + 1);
                int height = Math.Min(rh - bottom, radiusPx * 2 + 1);
                int floatCount = Math.Max(4, width * height * 4);
                // A pooled array can be longer than requested, so the loop bound uses
                // width*height*4, not area.Length. The minimum of 4 keeps the request non-zero.
                float[] area = System.Buffers.ArrayPool<float>.Shared.Rent(floatCount);
                try
                {
                    GL.ReadBuffer(ReadBufferMode.ColorAttachment1);
                    GL.ReadPixels(left, bottom, width, height,
                        PixelFormat.Rgba, PixelType.Float, area);
                    var eye = _eye;
                    for (int i = 0; i < width * height * 4; i += 4)
                    {
                        // Pixels with alpha at most 0.5 and non-finite positions are skipped. The
                        // result is the minimum distance from _eye over the remaining ones, or
                        // infinity if none remain.
                        if (area[i + 3] <= 0.5f) continue;
                        float wx = area[i], wy = area[i + 1], wz = area[i + 2];
                        if (!float.IsFinite(wx) || !float.IsFinite(wy) || !float.IsFinite(wz)) continue;
                        float distance = (new Vector3(wx, wy, wz) - eye).Length;
                        if (float.IsFinite(distance) && distance < nearbyClearance)
                            nearbyClearance = distance;
                    }
                }
                finally
                {
                    System.Buffers.ArrayPool<float>.Shared.Return(area);
                }
            }
            // The framebuffer bound before the pick is restored, so a pick made mid-frame does not
            // redirect later drawing.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
            ApplyBackgroundClearColor(); // 0,0,0,1 hierboven is pick-only
            if (t0 != 0)
            {
                // The timing is taken only when probing is on, which is why t0 stays 0 otherwise,
                // and only the slowest pick is kept.
                double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                _probePickMaxMs = Math.Max(_probePickMaxMs, ms);
            }
            return id >= 0;
        }

        /// <summary>
        /// Picks like PurePick, but turns the normal to face the camera and recomputes the axis
        /// from the turned normal.
        /// </summary>
        private bool PurePickSurface(Point mouseDip, out int id, out OpenTK.Mathematics.Vector3 world,
            out int axis, out OpenTK.Mathematics.Vector3 normal)
        {
            bool hit = PurePick(mouseDip, out id, out world, out axis, out normal);
            // A normal pointing away from the eye, with a negative dot product with eye − world,
            // is negated. This can happen with backfaces or winding-dependent normals.
            if (hit && normal.LengthSquared > 1e-6f && Vector3.Dot(normal, _eye - world) < 0f)
                normal = -normal;
            if (hit && normal.LengthSquared > 1e-6f)
                axis = DominantAxis(normal);
            return hit;
        }

        /// <summary>
        /// Maps a normal to a code from 1 to 6 for ±X, ±Y and ±Z (odd for positive, even for
        /// negative). Ties go to X, then Y; for example, (−0.6, 0.6, 0.2) gives 2.
        /// </summary>
        private static int DominantAxis(OpenTK.Mathematics.Vector3 normal)
        {
            var a = new OpenTK.Mathematics.Vector3(Math.Abs(normal.X), Math.Abs(normal.Y), Math.Abs(normal.Z));
            return a.X >= a.Y && a.X >= a.Z ? (normal.X >= 0f ? 1 : 2)
                : a.Y >= a.Z ? (normal.Y >= 0f ? 3 : 4) : (normal.Z >= 0f ? 5 : 6);
        }

        /// Hover: één pick per muisbeweging. Op een element wordt de selectie
        /// vervangen, anders gewist.
        private void ProbeAt(Point mouseDip)
        {
            // Each mouse move runs a full pick render, so hover cost equals one scene draw per
            // event.
            if (PurePickSurface(mouseDip, out int id, out var world, out int axis, out var normal))
                ReplaceSelectionGlobal(id, world, axis, normal);
            else
                ClearSelectionOnly();
        }

        /// <summary>
        /// Returns the point dist units along the cursor ray built by BuildRay.
        /// </summary>
        private Vector3 RayPoint(Point mouseDip, float dist)
        {
            BuildRay(mouseDip, out var origin, out var dir);
            return origin + dir * dist;
        }

        /// Draaipunt voor een orbit-gebaar: het geraakte oppervlak als het ver genoeg
        /// van de camera ligt, anders een punt op de ray op minimale afstand. Zonder
        /// oppervlak het midden van het ray-stuk door de modelgrenzen, of _sceneCenter.
        private Vector3 OrbitPivotForGesture(Point mouseDip, float navigationReference,
            bool surfaceHit, Vector3 surfacePoint)
        {
            // The floor keeps an orbit pivot at least this far in front of the eye, so orbiting
            // around a point almost at the camera is avoided.
            float floor = OrbitFloor();
            if (!surfaceHit)
                return TryPivotAlongRayThroughModel(mouseDip, floor, out var pivot) ? pivot : _sceneCenter;
            float dist = (surfacePoint - _eye).Length;
            if (float.IsFinite(dist) && dist >= floor)
                return surfacePoint;
            // A surface nearer than the floor is replaced by the ray point at the floor distance,
            // in the same screen direction.
            return RayPoint(mouseDip, floor);
        }

        private float OrbitFloor()
        {
            // The value is 0.25% of _radius, clamped to 50–800. For example, _radius 100000 gives
            // 250, and _radius 1000 gives 2.5, raised to 50.
            return Math.Clamp(_radius * 0.0025f, 50f, 800f);
        }

        private bool TryPivotAlongRayThroughModel(Point mouseDip, float floor, out Vector3 pivot)
        {
            pivot = default;
            BuildRay(mouseDip, out var origin, out var dir);
            Span<float> bounds = stackalloc float[6];
            // _world holds min/max pairs per axis in the order xmin, xmax, ymin, ymax, zmin, zmax.
            // When the box is on, the bounds are narrowed to the box.
            for (int i = 0; i < 6; i++) bounds[i] = _world[i];
            if (_boxOn)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    bounds[axis * 2] = Math.Max(bounds[axis * 2], _box[axis * 2]);
                    bounds[axis * 2 + 1] = Math.Min(bounds[axis * 2 + 1], _box[axis * 2 + 1]);
                }
            }
            // tMin starts at 0, so only the part of the ray in front of the origin counts; each
            // slab then narrows [tMin, tMax].
            float tMin = 0f, tMax = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.X : (axis == 1 ? origin.Y : origin.Z);
                float d = axis == 0 ? dir.X : (axis == 1 ? dir.Y : dir.Z);
                float min = bounds[axis * 2], max = bounds[axis * 2 + 1];
                // An empty bounds range, for example when the box lies outside the model, gives no
                // pivot.
                if (min > max) return false;
                // A ray parallel to a slab has no crossing on that axis; it counts only if the
                // origin already lies inside the slab.
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < min || o > max) return false;
                    continue;
                }
                float t0 = (min - o) / d, t1 = (max - o) / d;
                tMin = Math.Max(tMin, Math.Min(t0, t1)); tMax = Math.Min(tMax, Math.Max(t0, t1));
                if (tMin > tMax) return false;
            }
            float tStart = Math.Max(tMin, floor);
            if (!float.IsFinite(tMax) || tMax <= tStart) return false;
            // The pivot is the middle of the inside segment beyond the floor. For example, tMin
            // 10, tMax 300 and floor 50 give t = 175.
            pivot = origin + dir * ((tStart + tMax) * 0.5f);
            return float.IsFinite(pivot.X) && float.IsFinite(pivot.Y) && float.IsFinite(pivot.Z);
        }

        private bool ExceededSystemDragDistance(Point pos)
        {
            double dx = Math.Abs(pos.X - _down.X);
            double dy = Math.Abs(pos.Y - _down.Y);
            // The system drag thresholds are raised to at least 6 DIP, and moving past either axis
            // threshold counts as a drag.
            double minX = Math.Max(6.0, SystemParameters.MinimumHorizontalDragDistance);
            double minY = Math.Max(6.0, SystemParameters.MinimumVerticalDragDistance);
            return dx >= minX || dy >= minY;
        }

        /// <summary>
        /// Picks at _down, so it must run after GestureBegin has stored the press position. On a
        /// hit, _lastHit is updated.
        /// </summary>
        private void AcquireGestureHit()
        {
            _gHitId = -1;
            _gHitPoint = default;
            _gHitAxis = 0;
            _gHitNormal = default;
            if (!PurePickSurface(_down, out _gHitId, out _gHitPoint, out _gHitAxis, out _gHitNormal)) return;
            _lastHit = _gHitPoint;
            _hasLastHit = true;
        }

        /// <summary>
        /// With no hit, a toggle click keeps the current selection, while a plain click clears it.
        /// </summary>
        private void SelectFromGesture(bool toggle)
        {
            if (_gHitId >= 0)
            {
                if (toggle)
                    ToggleSelectionGlobal(_gHitId, _gHitPoint, _gHitAxis, _gHitNormal);
                else
                    ReplaceSelectionGlobal(_gHitId, _gHitPoint, _gHitAxis, _gHitNormal);
                return;
            }
            if (!toggle)
                ClearSelectionOnly();
        }

        private void GestureBegin(int btn, Point pos, bool shift, int clickCount,
            bool alt = false, bool ctrl = false, bool captureMouse = true)
        {
            // Pending nudge history is flushed before the press is interpreted, and focus is taken
            // so that later key input reaches this control.
            FlushSectionNudgeHistory();
            Focus();
            int grip = -1;
            bool onGrip = btn == 0 && !shift && !alt && !ctrl && SectionGripsInteractive
                && TryHitSectionGrip(pos, out grip);
            int face = -1;
            Vector3 faceHit = default;
            // The section-plane hit test runs only when the earlier conditions hold. Otherwise
            // face stays −1 and faceHit stays default.
            bool onSelectedFace = !onGrip && btn == 0 && !shift && !alt && !ctrl && SectionGripsInteractive
                && _selectedFace >= 0 && (face = FrontSectionPlaneAt(pos, out faceHit, true)) == _selectedFace;
            // Clicking an existing measurement selects it instead of starting any camera or grip
            // drag, unless a measurement is in progress (_measurePts non-zero).
            if (!onGrip && !onSelectedFace && btn == 0 && _measurePts == 0 && TrySelectMeasurementAt(pos))
            {
                InvalidateSurfaceSnap();
                _zoomGoal = null;
                _drag = false;
                _faceDrag = false;
                return;
            }

            // The cached sample is read and copied into the _gMeasureSnap fields before
            // InvalidateSurfaceSnap runs just after.
            bool cached = TryCachedSurfaceSample(pos, out bool snapHit, out var snapPoint,
                out float snapDist, out MeasureSnapKind snapKind);
            _gMeasureSnapCached = _measureMode && cached && snapHit;
            _gMeasureSnapPoint = snapPoint;
            _gMeasureSnapKind = snapKind;
            InvalidateSurfaceSnap();
            _zoomGoal = null;
            _zoomAnchorValid = false;
            _pendingGesturePoint = pos;
            _gestureSamplePending = false;
            ResetGestureInput(pos, Stopwatch.GetTimestamp());
            _cameraGestureSettling = false;
            // Buttons outside 0–2 only wake rendering and start no gesture.
            if (btn < 0 || btn > 2)
            {
                Wake(true);
                return;
            }
            // A double click with button 1 fits the view instead of starting a drag.
            if (btn == 1 && clickCount == 2)
            {
                FitView();
                Wake(true);
                return;
            }

            _moved = false;
            _down = pos;
            _gBtn = btn;
            _gShift = shift;
            _gAlt = alt;
            _gCtrl = ctrl;

            if (onGrip)
            {
                _drag = false;
                // A double click on a grip flips that section plane without starting a drag.
                if (clickCount >= 2)
                {
                    _faceDrag = false;
                    _gripDragActive = false;
                    FlipSectionPlane(grip);
                    GLView.Cursor = Cursors.SizeAll;
                    Wake(true);
                    return;
                }
                BeginSectionGripDrag(grip, pos, null);
                GLView.Cursor = Cursors.SizeAll;
                // The mouse is captured unless navigation testing is on or the caller opts out, so
                // that move events keep arriving outside the control.
                if (!_navTest && captureMouse) GLView.CaptureMouse();
                Wake(true);
                return;
            }
            if (onSelectedFace)
            {
                _drag = false;
                BeginSectionGripDrag(face, pos, faceHit);
                GLView.Cursor = Cursors.SizeAll;
                if (!_navTest && captureMouse) GLView.CaptureMouse();
                Wake(true);
                return;
            }

            _faceDrag = false;
            _gripDragActive = false;
            // The hit fields are reset here; they are filled later only if AcquireGestureHit runs
            // for this gesture.
            _gHitId = -1;
            _gHitPoint = default;
            _gHitAxis = 0;
            _gHitNormal = default;
            float reference = RefDist();
            Vector3 pivot;
            // For button 0 without Shift or Alt, the pivot candidates are tried in this order: the
            // resolved surface point, then the cached snap, then a section-box plane when the box
            // is on.
            if (btn == 0 && !shift && !alt)
            {
                bool resolved = TryReadResolvedSurfacePoint(pos, out var resolvedPoint);
                bool surfaceHit = resolved || (cached && snapHit);
                Vector3 surfacePoint = resolved ? resolvedPoint : snapPoint;
                if (!surfaceHit && _boxOn && PickPlane(pos, out var planePoint) >= 0)
                {
                    surfaceHit = true;
                    surfacePoint = planePoint;
                }
                pivot = OrbitPivotForGesture(pos, reference, surfaceHit, surfacePoint);
                // In perspective, when the pivot fell back to _sceneCenter it becomes the last
                // hit, and reference is read again from RefDist after the change.
                if (!_orthographic && !surfaceHit && pivot == _sceneCenter)
                {
                    _lastHit = _sceneCenter;
                    _hasLastHit = true;
                    reference = RefDist();
                }
                if (surfaceHit && !_orthographic)
                {
                    _lastHit = pivot;
                    _hasLastHit = true;
                    reference = RefDist();
                }
            }
            else if (cached && snapHit)
            {
                pivot = snapPoint;
                _lastHit = snapPoint;
                _hasLastHit = true;
                reference = RefDist();
            }
            else
            {
                // Without any hit, the pivot is placed reference units straight ahead of the eye.
                pivot = _eye + Forward() * reference;
            }

            // The camera and hit state at press time are stored in the _g fields before dragging
            // is enabled.
            _gEye0 = _eye;
            _gYaw0 = _yaw;
            _gPitch0 = _pitch;
            _gPivot = pivot;
            _gRef = reference;
            _gLastHit0 = _lastHit;
            _gHasLastHit0 = _hasLastHit;
            _gPanDepth = PanDepth();
            _drag = true;
            if (!_navTest && captureMouse) GLView.CaptureMouse();
            Wake(true);
        }
    }
}
