/*
 * Sets up the viewer's OpenGL programs and buffers, queues model loads for later processing, and
 * builds read-only diagnostic snapshots. InitGl links the main, snap, box, edge, background, SSAO,
 * post, line and ground-shadow programs. It caches their uniform locations in fields and creates
 * small dynamic vertex buffers, then shows either the GPU name or the shader log. OpenFile,
 * OpenBytes and ApplyRuntimeModels do no loading themselves: they store pending fields, then call
 * RequestFrame or Wake. The Get…Diagnostics methods walk the _gpu model list and session counters
 * and pack the results into value objects without changing any state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using Xbim.Common.Geometry;

namespace LorviTix
{
    public partial class NativeViewer
    {
                private void InitGl()
        {
            // The ready flag is raised before any program is linked, so it is already true even
            // when linking later fails and okMain ends up false.
            _glReady = true;
            // Depth testing is on and face culling is off, so both sides of every triangle are
            // rasterised.
            GL.Enable(EnableCap.DepthTest); GL.Disable(EnableCap.CullFace);
            ApplyBackgroundClearColor();
            // okMain collects the link result of this program and is later ANDed with the snap and
            // ground-shadow results; a false value switches the info text to the shader log.
            _program = LinkProgram(VertexSrc, FragmentSrc, out bool okMain);
            _uMvp = GL.GetUniformLocation(_program, "uMVP");
            _uOffset = GL.GetUniformLocation(_program, "uOffset");
            _uInstTexW = GL.GetUniformLocation(_program, "uInstTexW");
            _uInstTex = GL.GetUniformLocation(_program, "uInstTex");
            _uDrawOpacityTex = GL.GetUniformLocation(_program, "uDrawOpacityTex");
            _uDrawOpacityW = GL.GetUniformLocation(_program, "uDrawOpacityW");
            _uEye = GL.GetUniformLocation(_program, "uEye");
            _uIdBase = GL.GetUniformLocation(_program, "uIdBase");
            _uAuthoredNormals = GL.GetUniformLocation(_program, "uAuthoredNormals");
            _uPointSize = GL.GetUniformLocation(_program, "uPointSize");
            _uClip = GL.GetUniformLocation(_program, "uClip"); _uCaps = GL.GetUniformLocation(_program, "uCaps"); _uOrtho = GL.GetUniformLocation(_program, "uOrtho"); _uViewDir = GL.GetUniformLocation(_program, "uViewDir");
            _uCrossTex = GL.GetUniformLocation(_program, "uCrossTex");
            _uCrossW = GL.GetUniformLocation(_program, "uCrossW");
            _uCapFill = GL.GetUniformLocation(_program, "uCapFill");
            _uCapHatch = GL.GetUniformLocation(_program, "uCapHatch");
            // Sets the constant value that vertex attribute 2 takes whenever its array is not
            // enabled, so shaders reading that attribute see 0 by default.
            GL.VertexAttrib1(2, 0.0f);
            _uBMin = GL.GetUniformLocation(_program, "bMin"); _uBMax = GL.GetUniformLocation(_program, "bMax");
            _uPlaneClip = GL.GetUniformLocation(_program, "uPlaneClip");
            _uPlaneMask = GL.GetUniformLocation(_program, "uPlaneMask");
            // Each element of the six-entry plane arrays has its own uniform location, so the
            // point and normal of every plane are queried one by one.
            for (int i = 0; i < 6; i++) { _uPlanePoints[i] = GL.GetUniformLocation(_program, $"uPlanePoints[{i}]"); _uPlaneNormals[i] = GL.GetUniformLocation(_program, $"uPlaneNormals[{i}]"); }
            _uPick = GL.GetUniformLocation(_program, "uPick");
            _uIsolationActive = GL.GetUniformLocation(_program, "uIsolationActive");
            // Uniform1 writes to the program currently in use, so _program must be bound before
            // the initial values below are set.
            GL.UseProgram(_program);
            GL.Uniform1(_uIsolationActive, 0f);
            _uElState = GL.GetUniformLocation(_program, "uElState"); _uStateW = GL.GetUniformLocation(_program, "uStateW");
            _uUserFlags = GL.GetUniformLocation(_program, "uUserFlags"); _uUserFlagsW = GL.GetUniformLocation(_program, "uUserFlagsW"); _uUserTransAlpha = GL.GetUniformLocation(_program, "uUserTransAlpha");
            _uColorTex = GL.GetUniformLocation(_program, "uColorTex"); _uColorW = GL.GetUniformLocation(_program, "uColorW");
            _uGlassMode = GL.GetUniformLocation(_program, "uGlassMode"); _uGlassAlpha = GL.GetUniformLocation(_program, "uGlassAlpha");
            _uClashFocusA = GL.GetUniformLocation(_program, "uClashFocusA");
            _uClashFocusB = GL.GetUniformLocation(_program, "uClashFocusB");
            _uClashXrayB = GL.GetUniformLocation(_program, "uClashXrayB");
            // These starting values for the clash focus and X-ray uniforms are written while
            // _program is still bound.
            GL.Uniform1(_uClashFocusA, -1f);
            GL.Uniform1(_uClashFocusB, -1f);
            GL.Uniform1(_uClashXrayB, 0f);
            _uSun = GL.GetUniformLocation(_program, "uSun"); _uSunMode = GL.GetUniformLocation(_program, "uSunMode"); _uSunUp = GL.GetUniformLocation(_program, "uSunUp");
            _uLightVP = GL.GetUniformLocation(_program, "uLightVP"); _uShadowMap = GL.GetUniformLocation(_program, "uShadowMap");
            _uShadows = GL.GetUniformLocation(_program, "uShadows"); _uShadowTexel = GL.GetUniformLocation(_program, "uShadowTexel"); _uNormalBias = GL.GetUniformLocation(_program, "uNormalBias");
            _uCull = GL.GetUniformLocation(_program, "uCull");
            _uVisTex = GL.GetUniformLocation(_program, "uVisTex"); _uVisTexW = GL.GetUniformLocation(_program, "uVisTexW");
            // The point size starts at 1 so point primitives have a defined size before any draw
            // sets another value.
            GL.Uniform1(_uPointSize, 1.0f);

            // The snap program reuses the main vertex shader with its own fragment shader; its
            // link failure also turns okMain false.
            _snapProgram = LinkProgram(VertexSrc, MeasureSnapFragmentSrc, out bool okSnap);
            okMain &= okSnap;
            _sMvp = GL.GetUniformLocation(_snapProgram, "uMVP");
            _sOffset = GL.GetUniformLocation(_snapProgram, "uOffset");
            _sInstTexW = GL.GetUniformLocation(_snapProgram, "uInstTexW");
            _sInstTex = GL.GetUniformLocation(_snapProgram, "uInstTex");
            _sIdBase = GL.GetUniformLocation(_snapProgram, "uIdBase");
            _sIsolationActive = GL.GetUniformLocation(_snapProgram, "uIsolationActive");
            _sElState = GL.GetUniformLocation(_snapProgram, "uElState");
            _sStateW = GL.GetUniformLocation(_snapProgram, "uStateW");
            _sCull = GL.GetUniformLocation(_snapProgram, "uCull");
            _sVisTex = GL.GetUniformLocation(_snapProgram, "uVisTex");
            _sVisTexW = GL.GetUniformLocation(_snapProgram, "uVisTexW");
            _sPointSize = GL.GetUniformLocation(_snapProgram, "uPointSize");
            _sSnapKind = GL.GetUniformLocation(_snapProgram, "uSnapKind");
            _sClip = GL.GetUniformLocation(_snapProgram, "uClip");
            _sBMin = GL.GetUniformLocation(_snapProgram, "bMin");
            _sBMax = GL.GetUniformLocation(_snapProgram, "bMax");
            _sPlaneClip = GL.GetUniformLocation(_snapProgram, "uPlaneClip");
            _sPlaneMask = GL.GetUniformLocation(_snapProgram, "uPlaneMask");
            for (int i = 0; i < 6; i++) { _sPlanePoints[i] = GL.GetUniformLocation(_snapProgram, $"uPlanePoints[{i}]"); _sPlaneNormals[i] = GL.GetUniformLocation(_snapProgram, $"uPlaneNormals[{i}]"); }
            GL.UseProgram(_snapProgram);
            // Integer values on sampler uniforms choose texture units: instance data on unit 0,
            // element state on unit 1 and visibility on unit 3. Any code that binds these textures
            // must use the same units.
            GL.Uniform1(_sInstTex, 0); GL.Uniform1(_sElState, 1); GL.Uniform1(_sVisTex, 3); GL.Uniform1(_sPointSize, 1.0f);
            // Switches back to the main program so it stays current after initialisation, since
            // the snap setup above replaced it.
            GL.UseProgram(_program);
            // The box program's link result is discarded and cannot change what the info text
            // shows.
            _boxProg = LinkProgram(BoxVertexSrc, BoxFragmentSrc, out _);
            _bMvp = GL.GetUniformLocation(_boxProg, "uMVP"); _bActive = GL.GetUniformLocation(_boxProg, "uActive"); _bHover = GL.GetUniformLocation(_boxProg, "uHover");
            _bTint = GL.GetUniformLocation(_boxProg, "uTint"); _bAlpha = GL.GetUniformLocation(_boxProg, "uAlpha"); _bSel = GL.GetUniformLocation(_boxProg, "uSel"); _bAlphaSel = GL.GetUniformLocation(_boxProg, "uAlphaSel");
            // MakeBoxVao returns a vertex array plus a position buffer and a face buffer; it is
            // called twice so the box and box-edge drawing each get their own separate set.
            var bo = MakeBoxVao(); _boxVao = bo.Item1; _boxPosVbo = bo.Item2; _boxFaceVbo = bo.Item3;
            var eo = MakeBoxVao(); _boxEdgeVao = eo.Item1; _boxEdgePosVbo = eo.Item2; _boxEdgeFaceVbo = eo.Item3;
            _edgeProg = LinkProgram(EdgeVertexSrc, EdgeFragmentSrc, out _);
            _uEdgeId = GL.GetUniformLocation(_edgeProg, "uId"); _uEdgeAlpha = GL.GetUniformLocation(_edgeProg, "uEdgeAlpha"); _uEdgeRadius = GL.GetUniformLocation(_edgeProg, "uRadius"); _uEdgePos = GL.GetUniformLocation(_edgeProg, "uPos"); _uEdgeEye = GL.GetUniformLocation(_edgeProg, "uEye"); _uEdgeViewDir = GL.GetUniformLocation(_edgeProg, "uViewDir"); _uEdgeOrtho = GL.GetUniformLocation(_edgeProg, "uOrtho");
            // This vertex array gets no buffer or attribute setup here, and the edge, background,
            // SSAO and post programs all share EdgeVertexSrc.
            _edgeVao = GL.GenVertexArray();
            // The link results of the overlay programs are discarded; none of them feed okMain.
            _bgProg = LinkProgram(EdgeVertexSrc, BackgroundFragmentSrc, out _); _uBgTop = GL.GetUniformLocation(_bgProg, "uTop"); _uBgBottom = GL.GetUniformLocation(_bgProg, "uBottom"); _uBgHeight = GL.GetUniformLocation(_bgProg, "uHeight");
            _aoProg = LinkProgram(EdgeVertexSrc, SsaoFragmentSrc, out _);
            _uAoPos = GL.GetUniformLocation(_aoProg, "uPos"); _uAoEye = GL.GetUniformLocation(_aoProg, "uEye"); _uAoSize = GL.GetUniformLocation(_aoProg, "uSize"); _uAoRadiusPx = GL.GetUniformLocation(_aoProg, "uRadiusPx"); _uAoWorldR = GL.GetUniformLocation(_aoProg, "uWorldR"); _uAoStrength = GL.GetUniformLocation(_aoProg, "uStrength");
            _postProg = LinkProgram(EdgeVertexSrc, PostFragmentSrc, out _);
            _uPostTex = GL.GetUniformLocation(_postProg, "uTex"); _uPostSize = GL.GetUniformLocation(_postProg, "uSize");
            _lineProg = LinkProgram(LineVertexSrc, LineFragmentSrc, out _);
            _uLineMvp = GL.GetUniformLocation(_lineProg, "uMVP"); _uLineColor = GL.GetUniformLocation(_lineProg, "uColor");
            _lineVao = GL.GenVertexArray(); _lineVbo = GL.GenBuffer();
            GL.BindVertexArray(_lineVao); GL.BindBuffer(BufferTarget.ArrayBuffer, _lineVbo);
            // Storage for two xyz points (2 × 3 × 4 = 24 bytes) is allocated with no data, so one
            // line segment can be uploaded later; DynamicDraw suits frequent rewrites.
            GL.BufferData(BufferTarget.ArrayBuffer, 2 * 3 * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
            // Attribute 0 reads three tightly packed floats per vertex (stride 0, offset 0). This
            // layout is recorded in the bound vertex array.
            GL.EnableVertexAttribArray(0); GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 0, 0);
            // Unbinding leaves no vertex array or buffer bound, so later buffer calls cannot
            // accidentally change this setup.
            GL.BindVertexArray(0); GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            // Unlike the overlay programs, a failed ground-shadow link does make okMain false.
            _groundShadowProg = LinkProgram(GroundShadowVertexSrc, GroundShadowFragmentSrc, out bool okGroundShadow);
            okMain &= okGroundShadow;
            _groundShadowMvp = GL.GetUniformLocation(_groundShadowProg, "uMVP"); _groundShadowLightVp = GL.GetUniformLocation(_groundShadowProg, "uLightVP");
            _groundShadowMap = GL.GetUniformLocation(_groundShadowProg, "uShadowMap"); _groundShadowTexel = GL.GetUniformLocation(_groundShadowProg, "uShadowTexel"); _groundShadowWorldBias = GL.GetUniformLocation(_groundShadowProg, "uWorldBias");
            _groundShadowVao = GL.GenVertexArray(); _groundShadowVbo = GL.GenBuffer();
            GL.BindVertexArray(_groundShadowVao); GL.BindBuffer(BufferTarget.ArrayBuffer, _groundShadowVbo);
            // The buffer starts with room for six xyz vertices: 6 × 3 × 4 = 72 bytes.
            GL.BufferData(BufferTarget.ArrayBuffer, 6 * 3 * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
            GL.EnableVertexAttribArray(0); GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 0, 0);
            GL.BindVertexArray(0); GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            _groundCompassVao = GL.GenVertexArray(); _groundCompassVbo = GL.GenBuffer();
            GL.BindVertexArray(_groundCompassVao); GL.BindBuffer(BufferTarget.ArrayBuffer, _groundCompassVbo);
            // One xyz vertex is a placeholder size; the buffer is refilled with its real data when it is built.
            GL.BufferData(BufferTarget.ArrayBuffer, 3 * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
            GL.EnableVertexAttribArray(0); GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 0, 0);
            GL.BindVertexArray(0); GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            _clashPreviewVao = GL.GenVertexArray(); _clashPreviewVbo = GL.GenBuffer();
            GL.BindVertexArray(_clashPreviewVao); GL.BindBuffer(BufferTarget.ArrayBuffer, _clashPreviewVbo);
            // The clash preview buffer starts with the same single-vertex placeholder size as the
            // compass buffer and uses the same attribute 0 layout.
            GL.BufferData(BufferTarget.ArrayBuffer, 3 * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
            GL.EnableVertexAttribArray(0); GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 0, 0);
            GL.BindVertexArray(0); GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            // The clash zone gets a third independent set of box vertex array and buffers from
            // MakeBoxVao.
            var clashZone = MakeBoxVao(); _clashZoneVao = clashZone.Item1; _clashZonePosVbo = clashZone.Item2; _clashZoneFaceVbo = clashZone.Item3;
            // The "?" fallback keeps the GPU line in the info text from showing an empty or null
            // name.
            _renderer = GL.GetString(StringName.Renderer) ?? "?";
            // Only the main, snap and ground-shadow link results decide between the GPU greeting
            // and the shader error log.
            Info.Text = okMain ? $"GPU: {_renderer}\nOpen een .brivato-werkstand." : $"SHADERFOUT:\n{_shaderLog}";
            WriteProbeHeaderIfReady();
        }


                /// <summary>Open een .brivato-werkstand (ingesloten modellen en geladen opmaking).</summary>
        public void OpenFile(string path)
        {
            // Clearing the byte buffer ensures only the path source is pending. OpenBytes does the
            // reverse, so one pending source always replaces the other.
            _pendingBytes = null;
            _pendingPath = path;
            _pendingName = Path.GetFileName(path);
            // Nothing is read here; the reload flag plus the frame request leave the actual load
            // to the frame that consumes these pending fields.
            _needReload = true;
            RequestFrame();
        }

        /// <summary>Open een werkstand direct uit geheugen (cloud: doorgeven in plaats van file-dialoog).</summary>
        public void OpenBytes(byte[] data, string name)
        {
            // The caller's array is stored as given, so the pending load reads whatever that array
            // holds at the moment it is processed.
            _pendingBytes = data;
            _pendingPath = null;
            _pendingName = name;
            _needReload = true;
            RequestFrame();
        }

        /// <summary>Bereid een modelpayload met een nieuw runtime-slot voor.</summary>
        public RuntimeModelPayload CreateRuntimePayload(string displayName, SubModel model)
        {
            // The null check runs before the counter is incremented, so a rejected call uses up no
            // slot number.
            if (model == null) throw new ArgumentNullException(nameof(model));
            // Interlocked.Increment returns the new value, so subtracting one gives the value
            // before the increment. For example, a counter at 1 becomes 2 and the payload gets
            // slot 1, unique even across threads. A slot of zero or below would be rejected by
            // ApplyRuntimeModels.
            return new RuntimeModelPayload(Interlocked.Increment(ref _nextRuntimeSlot) - 1, displayName, model);
        }

        /// <summary>Geef de gevalideerde gewenste modellen door aan de render-thread.</summary>
        public void ApplyRuntimeModels(IReadOnlyList<RuntimeModelPayload> desired,
            bool resetFederationOrigin = false, bool carryUserMarksAcrossReset = false)
        {
            if (desired == null) throw new ArgumentNullException(nameof(desired));
            // The list is copied into an array first, so later changes to the caller's list cannot
            // affect what is validated and queued.
            var payloads = desired.ToArray();
            // Every payload must be non-null, have a slot above zero and carry a model; one bad
            // entry rejects the whole batch and leaves the pending state untouched.
            if (payloads.Any(p => p == null || p.Slot <= 0 || p.Model == null))
                throw new ArgumentException("Runtime-payload mist slot of model.", nameof(desired));
            // Duplicate slots are detected by comparing counts; for example, slots 1, 2, 2 give 2
            // distinct values against a length of 3, so the call throws.
            if (payloads.Select(p => p.Slot).Distinct().Count() != payloads.Length)
                throw new ArgumentException("Runtime-slots moeten uniek zijn.", nameof(desired));

            // Coalesce pas NA validatie.
            bool carryReset = _pendingRuntimePayloads != null && _pendingRuntimeReset;
            // The new array replaces any pending one, so only the latest desired set is applied
            // when calls come faster than they are consumed.
            _pendingRuntimePayloads = payloads;
            _pendingRuntimeReset = resetFederationOrigin || carryReset;
            // If this call asks for a reset, its own carry argument wins. Otherwise the earlier
            // carry flag is kept only while an inherited reset is pending. For example, pending
            // reset with carry true plus a call without reset keeps carry true, and with no
            // pending reset it becomes false.
            _pendingCarryMarksAcrossReset = resetFederationOrigin
                ? carryUserMarksAcrossReset
                : carryReset && _pendingCarryMarksAcrossReset;
            // Wakes the renderer so the queued models are applied without waiting for other input.
            Wake(true);
        }

        /// <summary>Vraag resources, CPU-bytes, GPU-objecten en instanties van deze sessie op.</summary>
        public RuntimeSessionDiagnostics GetRuntimeSessionDiagnostics()
        {
            long cpu = 0, instances = 0; int objects = 0;
            foreach (var g in _gpu)
            {
                var s = g.Src;
                // CPU bytes count the Pos, Idx and Inst lengths at 4 bytes each and the Nrm length
                // as-is. For example, Pos 300, Nrm 300, Idx 600 and Inst 16 give 1200 + 300 + 2400
                // + 64 = 3964.
                if (s != null) cpu += (long)s.Pos.Length * 4 + s.Nrm.Length + (long)s.Idx.Length * 4 + (long)s.Inst.Length * 4;
                instances += g.InstCount;
                // Seven objects are counted for every GPU model, plus one when NormalBuffer is nonzero. Each
                // snap buffer that is present adds two, and the optional textures and buffers add
                // one each.
                objects += 7 + (g.NormalBuffer != 0 ? 1 : 0);
                if (g.SnapEdgeEbo != 0) objects += 2;
                if (g.SnapVertexEbo != 0) objects += 2;
                if (g.DrawOpacityTex != 0) objects++;
                if (g.GlassIndirect != 0) objects++;
                if (g.GlassVisTex != 0) objects++;
            }
            // The state and color textures are shared by the session, so each adds one object in
            // total rather than one per model.
            if (_stateTex != 0) objects++;
            if (_colorTex != 0) objects++;
            return new RuntimeSessionDiagnostics(_runtimePayloads.Count, _gpu.Count, cpu, objects, instances);
        }

        /// <summary>Pure diagnose van normalenlader/-shader.</summary>
        public GeometryNormalDiagnostics GetGeometryNormalDiagnostics()
        {
            // The runtime diagnostics are computed only to reuse their GPU object count, which
            // means _gpu is walked once more.
            var rt = GetRuntimeSessionDiagnostics();
            return new GeometryNormalDiagnostics(
                _gpu.Count(g => g.Src != null && g.Src.HasAuthoredNormals),
                _gpu.Count(g => g.Src != null && !g.Src.HasAuthoredNormals),
                _gpu.Where(g => g.Src != null && !g.Src.HasAuthoredNormals).Sum(g => (long)g.Src!.Pos.Length),
                _gpu.Sum(g => (long)g.InstCount),
                _drawCalls,
                rt.GpuResourceObjectCount);
        }

        /// <summary>Pure selectie/isolatie/Userstate-telers uit de bestaande CPU→GPU-synchronisatie.</summary>
        public InteractionDiagnostics GetInteractionDiagnostics() =>
            new InteractionDiagnostics(_selection.Count, _isolation.Count, _stateData.Length,
                _stateUploadCount, _drawCalls, EffectiveIsolationMembers.Count, _stateIsolatedIds.Count, _clashIsolationEnabled);

        /// <summary>
        /// Pure per-product drawmapping: telt de draws van dit runtime-product en de bestaande
        /// product-opaciteiten. Raakt geen selectie, state, camera, upload of pick.
        /// </summary>
        public ProductDrawDiagnostics? GetProductDrawDiagnostics(int modelSlot, int productId)
        {
            // An unknown model slot gives null instead of throwing.
            int gi = GpuIndexFromSlot(modelSlot);
            if (gi < 0) return null;
            var g = _gpu[gi];
            var s = g.Src;
            // The method also returns null when the model has no source, has no product draw
            // contract, or productId falls outside 0 to ElementCount − 1.
            if (s?.HasProductDrawContract != true || productId < 0 || productId >= s.ElementCount) return null;

            int single = 0, product = 0, translucent = 0;
            // Every draw entry whose clash element id matches the product is counted in single and
            // then split by opacity into translucent or product.
            for (int i = 0; i < g.ClashElementIds.Length; i++)
            {
                if (g.ClashElementIds[i] != productId) continue;
                single++;
                // An opacity below 250 counts as translucent, so 200 is translucent while 250 or
                // 255 is not. An index past the end of DrawOpacity also counts as product.
                if (i < s.DrawOpacity.Length && s.DrawOpacity[i] < 250) translucent++;
                else product++;
            }
            // The global id is IdBase plus the product index, with unchecked wrapping; this is the
            // form looked up in the selection and isolation sets.
            int id = unchecked((int)g.IdBase + productId);
            // A product index beyond the visibility array is reported as not visible.
            bool visible = productId < g.ElementVisible.Length && g.ElementVisible[productId];
            return new ProductDrawDiagnostics(modelSlot, productId, s.SourceEntityLabel(productId), s.DrawCount(productId),
                single, product, translucent, _selection.Contains(id), visible, _isolation.Contains(id),
                s.ElementGuid(productId));
        }

        /// <summary>Pure 3D-clash-diagnose wat direct uit bestaande coarse-bounds-shardprojectie volgt.</summary>
        public ClashSpatialDiagnostics GetClashSpatialDiagnostics() =>
            new ClashSpatialDiagnostics(_gpu.Count, _gpu.Sum(g => (long)Math.Min(g.ClashElementIds.Length, g.ClashBoxes.Length / 6)),
                _gpu.Sum(g => (g.ClashBoxes.Length + (long)g.ClashElementIds.Length) * 4), _clashPreviewVertexCount / 24,
                _clashOverviewFramesShown, _clashOverviewFramesTotal, _drawCalls,
                _clashFocusGlobalA, _clashFocusGlobalB, _clashZoneVertexCount / 3);

        /// <summary>Pure weergaveprofielmetingen: alleen bestaande deferred/MSAA/SSAO/schaduw-resources + edge-state.</summary>
        public DisplaySettingsDiagnostics GetDisplaySettingsDiagnostics()
        {
            // A negative user edge style falls back to the quality setting _qEdges, while zero or
            // positive means off or on: −1 gives _qEdges, 0 gives false and 1 gives true.
            return new DisplaySettingsDiagnostics(_userQuality, _effQuality, _autoQuality, _msaaSamples, _ss,
                _qSsao, _qShadows, _edgeUserStyle, _edgeUserStyle < 0 ? _qEdges : _edgeUserStyle > 0,
                _edges, _edgeAlpha, _edgeRadius, true, _renderPumpActive, _renderFrames, _compositionTicks, _shadowSize);
        }

        /// <summary>
        /// Read-only witness van GPU-collider en asynchrone raakstroom. Counters zijn diagnostisch.
        /// </summary>
        public SurfaceSnapDiagnostics GetSurfaceSnapDiagnostics() =>
            new SurfaceSnapDiagnostics(_surfaceSnapRequests, _surfaceSnapCompleted,
                _surfaceSnapExtraDrawModels, _surfaceSnapValid,
                SurfaceSnapHz, _instTotal);

        /// <summary>
        /// Snap edge and vertex index totals and their command counts are summed over all GPU
        /// models, each as a long.
        /// </summary>
        public MeasureSnapDiagnostics GetMeasureSnapDiagnostics() =>
            new MeasureSnapDiagnostics(_measureSnapMode, _measureSnapKind, _surfaceSnapValid,
                _measureSnapTopologyPasses,
                _gpu.Sum(g => (long)g.SnapEdgeIndices),
                _gpu.Sum(g => (long)g.SnapEdgeCmds.Length),
                _gpu.Sum(g => (long)g.SnapVertexIndices),
                _gpu.Sum(g => (long)g.SnapVertexCmds.Length));
    }
}
