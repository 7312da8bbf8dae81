/*
 * Renders the loaded GPU models in several passes and answers public queries about those models.
 * The passes are the main or culled pass, the glass pass, the clash-focus x-ray pass and the
 * measure-snap edge and vertex pass. Every pass walks _gpu, skips entries whose cached
 * _modelVisible flag is false, binds the model's VAO and per-model textures on fixed texture
 * units, and issues one indirect multi-draw. Element identity runs through global ids, formed as a
 * model's IdBase plus a local index, and through model slots, which are resolved to _gpu indices
 * by a linear search. The async methods snapshot _gpu on the calling thread and then work on the
 * thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenTK.Graphics.OpenGL4;

namespace LorviTix
{
    public partial class NativeViewer : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Draws triangles for every visible model with whatever program is current, so the caller
        /// must bind it and set the frame-level uniforms first. culled sets _uCull to 1 and reads
        /// draw commands from CulledIndirect instead of Indirect.
        /// </summary>
        private void DrawModels(bool culled)
        {
            // While surface-snap processing is running, each call is counted in
            // _surfaceSnapExtraDrawModels.
            if (_surfaceSnapProcessing)
                _surfaceSnapExtraDrawModels++;
            // EnsureVis runs before the loop so _modelVisible has one entry per _gpu model. The
            // instance sampler is pinned to unit 0, matching the bind below.
            EnsureVis(); GL.Uniform1(_uInstTex, 0);
            OpenTK.Graphics.OpenGL4.GL.Uniform1(_uCull, culled ? 1 : 0);
            for (int g = 0; g < _gpu.Count; g++) if (_modelVisible[g])
            {
                var m = _gpu[g];
                OpenTK.Graphics.OpenGL4.GL.BindVertexArray(m.Vao);
                // With no cap-flag buffer the VAO has attribute 2 disabled, so a constant 0 is set
                // for it; otherwise the value left by the previous model would leak into this one.
                if (m.CapFlagBuffer == 0)
                    OpenTK.Graphics.OpenGL4.GL.VertexAttrib1(2, 0.0f);
                // Per-model textures sit on fixed units: 0 for instances, 5 for draw opacity, 3
                // for visibility and 6 for cross sections. Each sampler uniform is pointed at its
                // unit.
                GL.ActiveTexture(TextureUnit.Texture0); GL.BindTexture(TextureTarget.Texture2D, m.InstTex); OpenTK.Graphics.OpenGL4.GL.Uniform1(_uInstTexW, m.InstTexW);
                GL.ActiveTexture(TextureUnit.Texture5); GL.BindTexture(TextureTarget.Texture2D, m.DrawOpacityTex);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uDrawOpacityTex, 5);
                // Uploads 0 as the width when the model has no opacity texture, so no width is
                // carried over from the previous model.
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uDrawOpacityW, m.DrawOpacityTex != 0 ? m.DrawOpacityTexW : 0);
                GL.ActiveTexture(TextureUnit.Texture3); GL.BindTexture(TextureTarget.Texture2D, m.VisTex); OpenTK.Graphics.OpenGL4.GL.Uniform1(_uVisTex, 3);
                // Keeps the uploaded width at least 1. For example, a VisTexW of 0 uploads 1.
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uVisTexW, Math.Max(1, m.VisTexW));
                OpenTK.Graphics.OpenGL4.GL.Uniform3(_uOffset, m.Offset);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uIdBase, m.IdBase);
                // file-authored normals flag -- must match the glass overlay's _uAuthoredNormals upload (same fields, same branch).
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uAuthoredNormals, m.AuthoredNormals ? 1f : 0f);
                GL.ActiveTexture(TextureUnit.Texture6); GL.BindTexture(TextureTarget.Texture2D, m.CrossTex);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uCrossTex, 6);
                // Uploads a nonzero cross width only when caps are active this pass and the model
                // owns a cross texture. Any other case uploads 0.
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uCrossW, _capsActiveThisPass && m.CrossTex != 0 ? m.CrossTexW : 0);
                GL.BindBuffer(BufferTarget.DrawIndirectBuffer, culled ? m.CulledIndirect : m.Indirect);
                // Reads DrawCount commands starting at offset 0 of the bound indirect buffer.
                // Stride 0 means the commands are tightly packed.
                OpenTK.Graphics.OpenGL4.GL.MultiDrawElementsIndirect(OpenTK.Graphics.OpenGL4.PrimitiveType.Triangles, DrawElementsType.UnsignedInt, IntPtr.Zero, m.DrawCount, 0);
            }
            // Unbinding here stops later GL calls from acting on the last model's indirect buffer
            // or VAO.
            OpenTK.Graphics.OpenGL4.GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0); OpenTK.Graphics.OpenGL4.GL.BindVertexArray(0);
            OpenTK.Graphics.OpenGL4.GL.ActiveTexture(TextureUnit.Texture0); // restore default texture unit
        }
        /// <summary>
        /// Draws snap edges as lines and snap vertices as points with _snapProgram. Single mode
        /// draws both kinds, and any other mode returns before any GL state changes.
        /// </summary>
        private void DrawMeasureSnapTopology(ref OpenTK.Mathematics.Matrix4 vp, int renderWidth)
        {
            bool wantEdge = _measureSnapMode == MeasureSnapMode.Edge || _measureSnapMode == MeasureSnapMode.Single;
            bool wantVertex = _measureSnapMode == MeasureSnapMode.Vertex || _measureSnapMode == MeasureSnapMode.Single;
            if (!wantEdge && !wantVertex)
                return;
            // The element state texture is uploaded if dirty before it is bound to unit 1. A
            // missing state texture uploads a width of 0.
            UploadStateIfDirty();
            EnsureVis();
            OpenTK.Graphics.OpenGL4.GL.UseProgram(_snapProgram);
            OpenTK.Graphics.OpenGL4.GL.UniformMatrix4(_sMvp, false, ref vp);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_sIsolationActive, HasEffectiveIsolation ? 1f : 0f);
            SetMeasureSnapClipUniforms();
            GL.ActiveTexture(TextureUnit.Texture1); GL.BindTexture(TextureTarget.Texture2D, _stateTex);
            OpenTK.Graphics.OpenGL4.GL.Uniform1(_sElState, 1);
            OpenTK.Graphics.OpenGL4.GL.Uniform1(_sStateW, _stateTex != 0 ? _stateW : 0);
            OpenTK.Graphics.OpenGL4.GL.Uniform1(_sCull, 1);
            // Depth testing stays on with Lequal but depth writes are off. The depth range is
            // narrowed to [0, 0.999999], so lines and points lying on a surface win the depth test
            // against it. All of this is reset to the defaults after the loop.
            OpenTK.Graphics.OpenGL4.GL.Disable(OpenTK.Graphics.OpenGL4.EnableCap.Blend);
            OpenTK.Graphics.OpenGL4.GL.Enable(OpenTK.Graphics.OpenGL4.EnableCap.DepthTest);
            OpenTK.Graphics.OpenGL4.GL.DepthFunc(OpenTK.Graphics.OpenGL4.DepthFunction.Lequal);
            OpenTK.Graphics.OpenGL4.GL.DepthMask(false);
            OpenTK.Graphics.OpenGL4.GL.DepthRange(0.0, 0.999999);
            // ProgramPointSize lets the snap shader set the point size itself. It is enabled only
            // when vertices are drawn.
            if (wantVertex)
                OpenTK.Graphics.OpenGL4.GL.Enable(OpenTK.Graphics.OpenGL4.EnableCap.ProgramPointSize);
            // For example, a render width of 2880 on a 1440-unit host gives a ppu of 2, so points
            // are clamp(14, 4, 24) = 14 pixels. A host width of 0 is treated as 1, and the clamp
            // then caps the size at 24.
            float ppu = (float)(renderWidth / Math.Max(1.0, GLView.ActualWidth)); // render pixels per host width unit
            float vertexPointPixels = Math.Clamp(7f * ppu, 4f, 24f);
            for (int g = 0; g < _gpu.Count; g++) if (_modelVisible[g])
            {
                var m = _gpu[g];
                OpenTK.Graphics.OpenGL4.GL.BindVertexArray(m.Vao);
                if (m.CapFlagBuffer == 0)
                    OpenTK.Graphics.OpenGL4.GL.VertexAttrib1(2, 0.0f);
                GL.ActiveTexture(TextureUnit.Texture0);
                    GL.BindTexture(TextureTarget.Texture2D, m.InstTex);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_sInstTexW, m.InstTexW);
                GL.ActiveTexture(TextureUnit.Texture3); GL.BindTexture(TextureTarget.Texture2D, m.VisTex); OpenTK.Graphics.OpenGL4.GL.Uniform1(_sVisTex, 3);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_sVisTexW, Math.Max(1, m.VisTexW));
                OpenTK.Graphics.OpenGL4.GL.Uniform3(_sOffset, m.Offset);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_sIdBase, m.IdBase);
                // The edge pass uploads kind 2 and a point size of 1, then swaps in the edge
                // element buffer. It uses m.DrawCount commands, the same count as the triangle
                // pass.
                if (wantEdge && m.SnapEdgeIndices > 0)
                {
                    OpenTK.Graphics.OpenGL4.GL.Uniform1(_sSnapKind, 2.0f);
                    OpenTK.Graphics.OpenGL4.GL.Uniform1(_sPointSize, 1.0f);
                    GL.BindBuffer(BufferTarget.ElementArrayBuffer, m.SnapEdgeEbo);
                    GL.BindBuffer(BufferTarget.DrawIndirectBuffer, m.SnapEdgeIndirect);
                    OpenTK.Graphics.OpenGL4.GL.MultiDrawElementsIndirect(OpenTK.Graphics.OpenGL4.PrimitiveType.Lines, DrawElementsType.UnsignedInt, IntPtr.Zero, m.DrawCount, 0);
                }
                // The vertex pass uploads kind 3 and the computed pixel size, with its own element
                // and indirect buffers.
                if (wantVertex && m.SnapVertexIndices > 0)
                {
                    OpenTK.Graphics.OpenGL4.GL.Uniform1(_sSnapKind, 3.0f);
                    OpenTK.Graphics.OpenGL4.GL.Uniform1(_sPointSize, vertexPointPixels);
                    GL.BindBuffer(BufferTarget.ElementArrayBuffer, m.SnapVertexEbo);
                    GL.BindBuffer(BufferTarget.DrawIndirectBuffer, m.SnapVertexIndirect);
                    OpenTK.Graphics.OpenGL4.GL.MultiDrawElementsIndirect(OpenTK.Graphics.OpenGL4.PrimitiveType.Points, DrawElementsType.UnsignedInt, IntPtr.Zero, m.DrawCount, 0);
                }
                // The element array binding is stored in the VAO. Without this reset, the next
                // triangle pass on this VAO would index through a snap buffer.
                OpenTK.Graphics.OpenGL4.GL.BindBuffer(BufferTarget.ElementArrayBuffer, m.Ebo); // restore VAO-owned triangle binding
            }
            OpenTK.Graphics.OpenGL4.GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0);
            OpenTK.Graphics.OpenGL4.GL.BindVertexArray(0);
            if (wantVertex)
                OpenTK.Graphics.OpenGL4.GL.Disable(OpenTK.Graphics.OpenGL4.EnableCap.ProgramPointSize);
            OpenTK.Graphics.OpenGL4.GL.DepthRange(0.0, 1.0);
            OpenTK.Graphics.OpenGL4.GL.DepthMask(true);
            OpenTK.Graphics.OpenGL4.GL.DepthFunc(OpenTK.Graphics.OpenGL4.DepthFunction.Less);
            GL.ActiveTexture(TextureUnit.Texture0); // restore for later passes
            // Counted only when a pass actually ran, because the early return skips this line.
            _measureSnapTopologyPasses++;
        }
        /// <summary>
        /// Runs only while a clash preview is focused and _clashFocusGlobalB is not negative. It
        /// redraws every visible model with the x-ray flag on, alpha blending on, and no depth test
        /// or depth writes, so the result overlays what was already drawn.
        /// </summary>
        private void DrawClashFocusXray(bool culled)
        {
            if (!_clashPreviewFocused || _clashFocusGlobalB < 0)
                return;
            OpenTK.Graphics.OpenGL4.GL.Uniform1(_uClashXrayB, 1f);
            // Glass mode and shadows are set to 0 for this pass and are still 0 after the method
            // returns. Only the x-ray flag is reset at the end.
            OpenTK.Graphics.OpenGL4.GL.Uniform1(_uGlassMode, 0f);
            OpenTK.Graphics.OpenGL4.GL.Uniform1(_uShadows, 0f);
            OpenTK.Graphics.OpenGL4.GL.Enable(OpenTK.Graphics.OpenGL4.EnableCap.Blend);
            OpenTK.Graphics.OpenGL4.GL.BlendFunc(OpenTK.Graphics.OpenGL4.BlendingFactor.SrcAlpha, OpenTK.Graphics.OpenGL4.BlendingFactor.OneMinusSrcAlpha);
            OpenTK.Graphics.OpenGL4.GL.DepthMask(false);
            OpenTK.Graphics.OpenGL4.GL.Disable(OpenTK.Graphics.OpenGL4.EnableCap.DepthTest);
            DrawModels(culled);
            OpenTK.Graphics.OpenGL4.GL.Enable(OpenTK.Graphics.OpenGL4.EnableCap.DepthTest);
            OpenTK.Graphics.OpenGL4.GL.DepthMask(true);
            OpenTK.Graphics.OpenGL4.GL.Disable(OpenTK.Graphics.OpenGL4.EnableCap.Blend);
            OpenTK.Graphics.OpenGL4.GL.Uniform1(_uClashXrayB, 0f);
        }
        /// <summary>
        /// When _glassOnly is false, this simply runs DrawModels. Otherwise it draws only models
        /// that have glass draws and a GlassVisTex. It always uploads _uCull as 1 and reads from
        /// GlassIndirect, with GlassVisTex bound on the visibility unit.
        /// </summary>
        private void DrawGlass(bool culled)
        {
            if (!_glassOnly) { DrawModels(culled); return; }
            EnsureVis(); GL.Uniform1(_uInstTex, 0);
            OpenTK.Graphics.OpenGL4.GL.Uniform1(_uCull, 1);
            for (int g = 0; g < _gpu.Count; g++) if (_modelVisible[g])
            {
                var m = _gpu[g];
                // A model with no glass draws or no glass visibility texture is skipped entirely,
                // so nothing is bound for it.
                if (m.GlassCount == 0 || m.GlassVisTex == 0) continue;
                OpenTK.Graphics.OpenGL4.GL.BindVertexArray(m.Vao);
                GL.ActiveTexture(TextureUnit.Texture0); GL.BindTexture(TextureTarget.Texture2D, m.InstTex); OpenTK.Graphics.OpenGL4.GL.Uniform1(_uInstTexW, m.InstTexW);
                GL.ActiveTexture(TextureUnit.Texture5); GL.BindTexture(TextureTarget.Texture2D, m.DrawOpacityTex);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uDrawOpacityTex, 5);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uDrawOpacityW, m.DrawOpacityTex != 0 ? m.DrawOpacityTexW : 0);
                GL.ActiveTexture(TextureUnit.Texture3); GL.BindTexture(TextureTarget.Texture2D, m.GlassVisTex);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uVisTex, 3);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uVisTexW, Math.Max(1, m.VisTexW));
                OpenTK.Graphics.OpenGL4.GL.Uniform3(_uOffset, m.Offset);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uIdBase, m.IdBase);
                OpenTK.Graphics.OpenGL4.GL.Uniform1(_uAuthoredNormals, m.AuthoredNormals ? 1f : 0f);
                GL.BindBuffer(BufferTarget.DrawIndirectBuffer, m.GlassIndirect);
                OpenTK.Graphics.OpenGL4.GL.MultiDrawElementsIndirect(OpenTK.Graphics.OpenGL4.PrimitiveType.Triangles, DrawElementsType.UnsignedInt, IntPtr.Zero, m.DrawCount, 0);
            }
            GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0); OpenTK.Graphics.OpenGL4.GL.BindVertexArray(0);
            OpenTK.Graphics.OpenGL4.GL.ActiveTexture(TextureUnit.Texture0); // restore default texture unit
        }
        /// <summary>
        /// Rebuilds the cached visibility array only when its length differs from _gpu.Count,
        /// copying each model's ModelVisible. Otherwise the cached array is kept, so code that
        /// changes a model's flag also writes _modelVisible, as SetModelVisible does.
        /// </summary>
        private void EnsureVis()
        {
            if (_modelVisible.Length == _gpu.Count) return;
            _modelVisible = _gpu.Select(g => g.ModelVisible).ToArray();
        }

        // -- public API -----------------------------------------------
        public int ModelCount { get { return _gpu.Count; } }
        /// <summary>Model names in load order.</summary>
        public IReadOnlyList<string> ModelNames
        {
            // Builds a new list on each call, in _gpu order. Its indices are load positions, not
            // slots.
            get
            {
                var l = new System.Collections.Generic.List<string>(_gpu.Count);
                foreach (var g in _gpu) l.Add(g.Name);
                return l;
            }
        }
        public string? GetModelDisplayName(int modelSlot)
        {
            // Returns null when the slot is unknown or the stored name is blank.
            int index = GpuIndexFromSlot(modelSlot);
            return index < 0 || string.IsNullOrWhiteSpace(_gpu[index].Name) ? null : _gpu[index].Name;
        }
        /// <summary>Which model a global element index belongs to (-1 if out of range), from the cumulative offsets.</summary>
        private int ModelOfId(float id)
        {
            if (id < 0) return -1;
            // Keeps the last model whose IdBase is at most id and stops at the first larger one,
            // which requires IdBase to ascend in _gpu order. With bases 0 and 500 and an id of
            // 520, r is 1, and the result is 1 only if 520 is below 500 plus that model's
            // ElementCount.
            int r = -1; for (int i = 0; i < _gpu.Count; i++) { if (_gpu[i].IdBase <= id) r = i; else break; }
            return r >= 0 && id < _gpu[r].IdBase + (_gpu[r].Src?.ElementCount ?? 0) ? r : -1; // Src is nullable
        }
        /// <summary>
        /// Returns the first _gpu index whose Slot matches, or -1 when no model matches.
        /// </summary>
        private int GpuIndexFromSlot(int slot){ for(int i=0;i<_gpu.Count;i++) if (_gpu[i].Slot==slot) return i; return -1; }
        public void SetModelVisible(int modelSlot, bool visible)
        {
            // The mutation scope is disposed on every return path through the using declaration.
            using var mutation = BeginReviewMutation("Modelzichtbaarheid");
            EnsureVis();
            int idx = GpuIndexFromSlot(modelSlot);
            if (idx < 0 || idx >= _modelVisible.Length) return;
            // A model with semantics is hidden or shown element by element over all of its
            // ElementVisible indices, and its model-level flag is left untouched.
            if (_gpu[idx].Src?.HasSemantics ?? false)
            {
                SetElementsVisible(modelSlot, Enumerable.Range(0, _gpu[idx].ElementVisible.Length), visible);
                return;
            }
            // Writes both the cache and the model's own flag. Shadows are then marked dirty and
            // the surface snap is invalidated. Interaction pruning happens only when hiding.
            _modelVisible[idx] = visible; _gpu[idx].ModelVisible = visible;
            _shadowDirty = true; InvalidateSurfaceSnap();
            if (!visible) PruneInteractionForVisibility();
            QueueHiddenStateCheck();
            Wake(true);
        }
        /// <summary>Semantic tree metadata per loaded model.</summary>
        public IReadOnlyList<SemanticModelSummary> GetSemanticModels()
        {
            // Returns one summary per model in _gpu order. A model without Src reports no
            // semantics, a count of 0 and an empty tree.
            var list = new List<SemanticModelSummary>(_gpu.Count);
            for (int i = 0; i < _gpu.Count; i++)
            {
                var src = _gpu[i].Src;
                list.Add(new SemanticModelSummary(_gpu[i].Slot, _gpu[i].Name,
                    src?.HasSemantics == true, src?.ElementCount ?? 0,
                    src?.SemanticTree() ?? Array.Empty<SemanticStoreySummary>()));
            }
            return list;
        }
        /// <summary>Semantic tree metadata per loaded model, built off-thread from a snapshot of the loaded models.</summary>
        public Task<IReadOnlyList<SemanticModelSummary>> GetSemanticModelsAsync(CancellationToken cancellationToken = default)
        {
            // The snapshot is taken on the calling thread, so the task never enumerates _gpu
            // itself. Passing the token to Task.Run also keeps an already cancelled request from
            // starting.
            var snapshot = _gpu.Select(g => (g.Slot, g.Name, Src: g.Src)).ToArray();
            return Task.Run<IReadOnlyList<SemanticModelSummary>>(() =>
            {
                var list = new List<SemanticModelSummary>(snapshot.Length);
                foreach (var (slot, name, src) in snapshot)
                {
                    // Cancellation is checked before each model's tree is built.
                    cancellationToken.ThrowIfCancellationRequested();
                    list.Add(new SemanticModelSummary(slot, name, src?.HasSemantics == true,
                        src?.ElementCount ?? 0, src?.SemanticTree() ?? Array.Empty<SemanticStoreySummary>()));
                }
                return list;
            }, cancellationToken);
        }

        public ElementSemanticSummary? GetElementSummary(int modelSlot, int localIndex)
        {
            int index = GpuIndexFromSlot(modelSlot);
            // Returns null when the slot is unknown or the model has no Src.
            return index < 0 ? null : _gpu[index].Src?.Semantic(modelSlot, localIndex);
        }

        public ElementInfo? GetElementInfo(ElementKey key)
        {
            int index = GpuIndexFromSlot(key.ModelSlot);
            return index < 0 ? null : _gpu[index].Src?.Element(key.LocalIndex);
        }

        public string GetElementSystemType(ElementKey key)
        {
            int index = GpuIndexFromSlot(key.ModelSlot);
            // Returns an empty string, never null, when the slot is unknown, the model has no Src
            // or SystemType gives null.
            return index < 0 ? "" : _gpu[index].Src?.SystemType(key.LocalIndex) ?? "";
        }

        public string GetElementSystemType(int globalId)
        {
            // Maps the global id to its model, then to a local index. For example, an IdBase of
            // 500 and a globalId of 520 give local index 20.
            int index = ModelOfId(globalId);
            if (index < 0 || index >= _gpu.Count) return "";
            var g = _gpu[index];
            return g.Src?.SystemType(globalId - (int)g.IdBase) ?? "";
        }
        // Every scope streams the scene once through SubModel metadata and replaces the selection with the matching keys.
        public int SelectSimilar(ElementKey anchor, SimilarScope scope)
        {
            // The anchor key is turned into a global id and back into its model. An unresolvable
            // anchor returns 0 without touching the selection.
            int anchorGlobal = GlobalFromKey(anchor);
            if (anchorGlobal < 0) return 0;
            int modelIndex = ModelOfId(anchorGlobal);
            if (modelIndex < 0) return 0;
            var owner = _gpu[modelIndex];
            var anchorInfo = owner.Src?.Semantic(owner.Slot, anchor.LocalIndex);
            // SameModel works without semantic data for the anchor. Any other scope needs it, and
            // SameType or SameCategory also need a non-empty type or category.
            if (scope != SimilarScope.SameModel && anchorInfo is null) return 0;
            if (scope == SimilarScope.SameType && string.IsNullOrEmpty(anchorInfo!.Type)) return 0;
            if (scope == SimilarScope.SameCategory && string.IsNullOrEmpty(anchorInfo!.Category)) return 0;

            // While isolation is in effect, only its members can be selected.
            bool filtered = HasEffectiveIsolation;
            var members = EffectiveIsolationMembers;
            var keys = new List<ElementKey>();
            for (int m = 0; m < _gpu.Count; m++)
            {
                if (scope == SimilarScope.SameModel && m != modelIndex) continue;
                var model = _gpu[m];
                var src = model.Src;
                if (src is null) continue;
                for (int local = 0; local < src.ElementCount; local++)
                {
                    // Hidden elements are skipped, and so are indices beyond the length of
                    // ElementVisible.
                    if (local >= model.ElementVisible.Length || !model.ElementVisible[local]) continue;
                    int global = (int)model.IdBase + local;
                    if (filtered && !members!.Contains(global)) continue;
                    var info = src.Semantic(model.Slot, local);
                    // Type and category comparisons are ordinal, so they are case-sensitive.
                    if (scope == SimilarScope.SameType &&
                        (info is null || !string.Equals(info.Type, anchorInfo!.Type, StringComparison.Ordinal))) continue;
                    if (scope == SimilarScope.SameCategory &&
                        (info is null || !string.Equals(info.Category, anchorInfo!.Category, StringComparison.Ordinal))) continue;
                    // Elements without semantic info get an empty Guid in their key.
                    keys.Add(new ElementKey(model.Slot, local, info?.Guid ?? ""));
                }
            }
            // The new keys replace the old selection even when the list is empty, and
            // ReplaceSelection's result is returned.
            return ReplaceSelection(keys);
        }
        /// <summary>Find semantic IFC-element rows by name, GlobalId, type, category, storey or property. Results are capped at maxResults.</summary>
        public IReadOnlyList<ElementSemanticSummary> SearchElements(string query, int maxResults = 250)
        {
            // A blank query or a non-positive maxResults returns an empty array.
            if (string.IsNullOrWhiteSpace(query) || maxResults <= 0) return Array.Empty<ElementSemanticSummary>();
            var list = new List<ElementSemanticSummary>(Math.Min(maxResults, 64));
            // Both loops stop once maxResults is reached. For example, a limit of 3 with 10
            // matches returns the first 3 in model order, then element order.
            for (int m = 0; m < _gpu.Count && list.Count < maxResults; m++)
            {
                var src = _gpu[m].Src;
                int slot = _gpu[m].Slot;
                if (src?.HasSemantics != true) continue;
                for (int i = 0; i < src.ElementCount && list.Count < maxResults; i++)
                {
                    var summary = src.Semantic(slot, i);
                    if (summary is null) continue;
                    // Matching is a case-insensitive substring test on five fields. Because of
                    // short-circuiting, PropertiesContain runs only when none of those fields
                    // match.
                    if (summary.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        summary.Guid.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        summary.Type.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        summary.Category.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        summary.Storey.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        src.PropertiesContain(i, query))
                        list.Add(summary);
                }
            }
            return list;
        }
        /// <summary>Same search as SearchElements, run off-thread on a snapshot of the loaded models.</summary>
        public Task<IReadOnlyList<ElementSemanticSummary>> SearchElementsAsync(string query, int maxResults = 250,
            CancellationToken cancellationToken = default)
        {
            // Only slot and Src are snapshotted here. The query is validated inside the task.
            var snapshot = _gpu.Select(g => (g.Slot, Src: g.Src)).ToArray();
            return Task.Run<IReadOnlyList<ElementSemanticSummary>>(() =>
            {
                if (string.IsNullOrWhiteSpace(query) || maxResults <= 0) return Array.Empty<ElementSemanticSummary>();
                var list = new List<ElementSemanticSummary>(Math.Min(maxResults, 64));
                foreach (var (slot, src) in snapshot)
                {
                    if (src?.HasSemantics != true) continue;
                    for (int i = 0; i < src.ElementCount && list.Count < maxResults; i++)
                    {
                        // Cancellation is polled every 1024 elements, at i = 0, 1024, 2048 and so
                        // on, instead of on every element.
                        if ((i & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                        var summary = src.Semantic(slot, i);
                        if (summary is null) continue;
                        if (summary.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            summary.Guid.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            summary.Type.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            summary.Category.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            summary.Storey.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            src.PropertiesContain(i, query)) list.Add(summary);
                    }
                    // Stops walking models once the limit is reached, because the inner loop has
                    // already stopped adding.
                    if (list.Count >= maxResults) break;
                }
                return list;
            }, cancellationToken);
        }
        /// <summary>
        /// Interlocked.Read gives an atomic 64-bit read, even in a 32-bit process.
        /// </summary>
        public long RuntimeGeneration => Interlocked.Read(ref _runtimeGeneration);
    }
}
