/*
 * Keeps a per-element state byte array in step with selection, isolation and visibility, and
 * manages the OpenGL framebuffers used for multisampling and shadows. In the state bytes, bit 4
 * marks selected, bit 8 isolated and bit 2 hidden, while _stateSelectedIds and _stateIsolatedIds
 * record which ids currently carry bits 4 and 8 so later syncs can diff instead of rescanning.
 * Selection and isolation changes end in PublishSelectionChange or SyncInteractionStateBits, which
 * mark _stateDirty, refresh the HUD, raise events and wake the view. Visibility commands flip each
 * model's ElementVisible flags, mirror them into the state bytes, mark shadow and cull data dirty,
 * and queue one coalesced hidden-state summary on the dispatcher. The GL half builds a multisample
 * target, a resolve target sampled by a full-screen downsample pass, and an orthographic shadow
 * map fitted around the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using Xbim.Common;
using Xbim.Ifc;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    /// <summary>
    /// Only ORs bits 4 and 8 into _stateData after emptying the id sets, so a bit already set on an
    /// element outside the current selection or isolation stays set; SyncInteractionStateBits is
    /// the variant that also clears stale bits.
    /// </summary>
    void ApplySelectionAndIsolationBits()
    {
        void AddIsolated(IEnumerable<int> ids)
        {
            foreach (int global in ids)
            {
                // Ids outside the array are skipped, e.g. with 100 state bytes the id 100 is
                // ignored.
                if (global < 0 || global >= _stateData.Length) continue;
                _stateData[global] |= 8;
                _stateIsolatedIds.Add(global);
            }
        }

        _stateSelectedIds.Clear();
        _stateIsolatedIds.Clear();
        // With no state array the id sets stay empty and _stateDirty is left untouched.
        if (_stateData.Length == 0) return;
        foreach (int global in _selection.Members)
        {
            if (global < 0 || global >= _stateData.Length) continue;
            _stateData[global] |= 4;
            _stateSelectedIds.Add(global);
        }
        AddIsolated(EffectiveIsolationMembers);
        // The dirty flag is raised only when at least one bit may have been set.
        if (_selection.Count > 0 || HasEffectiveIsolation) _stateDirty = true;
    }

    /// <summary>
    /// Diffs the tracked id sets against the current selection and effective isolation. Example:
    /// tracked selection {3,5}, new selection {5,7}: id 3 loses bit 4, id 7 gains it, id 5 is left
    /// as is, and changed becomes true.
    /// </summary>
    void SyncInteractionStateBits()
    {
        bool changed = false;
        void AddIsolated(IEnumerable<int> ids)
        {
            foreach (int global in ids)
            {
                // HashSet.Add returns false for an id already tracked, so such ids are neither
                // rewritten nor counted as a change.
                if (global < 0 || global >= _stateData.Length || !_stateIsolatedIds.Add(global)) continue;
                _stateData[global] |= 8;
                changed = true;
            }
        }
        // With no state array, the sets are reset but _selId is still synced so the primary stays
        // consistent.
        if (_stateData.Length == 0)
        {
            _stateSelectedIds.Clear();
            _stateIsolatedIds.Clear();
            _selId = _selection.Primary;
            return;
        }
        // ToArray copies the set so entries can be removed from it while looping.
        foreach (int old in _stateSelectedIds.ToArray())
        {
            if (_selection.Contains(old)) continue;
            // ~4 is the int -5, which needs an unchecked cast to fit a byte; the resulting mask
            // 0xFB clears only the selection bit.
            if (old >= 0 && old < _stateData.Length) _stateData[old] &= unchecked((byte)~4);
            _stateSelectedIds.Remove(old);
            changed = true;
        }
        foreach (int added in _selection.Members)
        {
            if (added < 0 || added >= _stateData.Length || !_stateSelectedIds.Add(added)) continue;
            _stateData[added] |= 4;
            changed = true;
        }
        // Read once so the removal pass and the add pass test against the same members.
        var effective = EffectiveIsolationMembers;
        foreach (int old in _stateIsolatedIds.ToArray())
        {
            if (effective.Contains(old)) continue;
            if (old >= 0 && old < _stateData.Length) _stateData[old] &= unchecked((byte)~8);
            _stateIsolatedIds.Remove(old);
            changed = true;
        }
        AddIsolated(effective);
        if (changed) _stateDirty = true;
        // _selId and the queued hidden-state check run even when no bit changed.
        _selId = _selection.Primary;
        QueueHiddenStateCheck();
    }

    void PublishSelectionChange()
    {
        // _selId is compared with 0f below, so a negative primary always discards the stored
        // snapping metadata.
        _selId = _selection.Primary;
        // Snapping metadata describes a specific valid world hit. Never reuse
        // it after selection changes.
        if (_selId < 0f || _selSurfaceGlobal != (int)_selId || _selSurfaceGeneration != RuntimeGeneration)
        {
            _selAxis = 0;
            _selPoint = default;
            _selNormal = default;
            _selSurfaceGlobal = -1;
            _selSurfaceGeneration = -1;
        }
        // The bits are synced before the HUD and notifications run, so anything they read from the
        // state array already reflects the new selection.
        SyncInteractionStateBits(); UpdateHud(); NotifySelection(); NotifySelectionSetChanged(); Wake(true);
    }

    void ReplaceSelectionGlobal(int global, Vector3 point = default, int axis = 0,
                                Vector3 normal = default)
    {
        // A target that cannot be interacted with clears the selection instead of replacing it.
        if (!IsInteractableGlobal(global)) { ClearSelectionOnly(); return; }
        _selectedMeasurement = -1;
        _selection.Replace(global);
        _selPoint = point;
        _selAxis = axis;
        _selNormal = normal;
        // Hit metadata is tagged with the global id and RuntimeGeneration only when the surface is
        // valid, so PublishSelectionChange keeps it only while that element stays primary in the
        // same generation.
        bool validSurface = IsValidSurface(point, axis, normal);
        _selSurfaceGlobal = validSurface ? global : -1;
        _selSurfaceGeneration = validSurface ? RuntimeGeneration : -1;
        PublishSelectionChange();
    }

    void ToggleSelectionGlobal(int global, Vector3 point = default, int axis = 0,
                               Vector3 normal = default)
    {
        // Unlike ReplaceSelectionGlobal, an unusable target leaves the selection unchanged.
        if (!IsInteractableGlobal(global)) return;
        _selectedMeasurement = -1;
        // The primary is read before the toggle, because the toggle may change it.
        int oldPrimary = _selection.Primary;
        bool added = !_selection.Contains(global);
        _selection.Toggle(global);
        if (added)
        {
            _selPoint = point; _selAxis = axis; _selNormal = normal;
            bool validSurface = IsValidSurface(point, axis, normal);
            _selSurfaceGlobal = validSurface ? global : -1;
            _selSurfaceGeneration = validSurface ? RuntimeGeneration : -1;
        }
        else if (oldPrimary == global)
        {
            _selPoint = default; _selAxis = 0; _selNormal = default;
            _selSurfaceGlobal = -1;
            _selSurfaceGeneration = -1;
        }
        PublishSelectionChange();
    }

    void ClearSelectionOnly()
    {
        // Clear reports whether anything was removed, so clearing an empty selection publishes
        // nothing.
        if (!_selection.Clear()) return;
        PublishSelectionChange();
    }

    /// <summary>
    /// Returns true only when an isolation existed and was cleared; listeners then receive false.
    /// </summary>
    bool ClearIsolationOnly()
    {
        if (_isolation.Count == 0) return false;
        _isolation.Clear();
        SyncInteractionStateBits();
        _shadowDirty = true; InvalidateSurfaceSnap();
        IsolateChanged?.Invoke(false); UpdateHud(); Wake(true);
        return true;
    }

    void StartIsolationFromSelection()
    {
        if (_selection.Count == 0) return;
        _isolation.Clear();
        // Only interactable members are copied, so hidden or otherwise unusable selected elements
        // never join the isolation.
        foreach (int global in _selection.Members)
            if (IsInteractableGlobal(global)) _isolation.Add(global);
        if (_isolation.Count == 0) return;
        SyncInteractionStateBits();
        _shadowDirty = true; InvalidateSurfaceSnap();
        UpdateHud();
        IsolateChanged?.Invoke(true);
        Wake(true);
    }

    // === Elementen verbergen / tonen ===============================
    // `HideSelection` sets the local visibility bit without deleting or
    // collapsing the loaded element. A second explicit visibility command can
    // restore it.

    public int HideSelection()
    {
        // The mutation scope is disposed when the method returns, after all flags and events
        // below.
        using var history = BeginReviewMutation("Elementen verbergen");
        int hidden = 0;
        // Iterates a snapshot, since the selection is cleared later in the method.
        foreach (int global in _selection.Snapshot())
        {
            int gpu = ModelOfId(global);
            if (gpu < 0 || gpu >= _gpu.Count) continue;
            var model = _gpu[gpu];
            // Local index is the global id minus the model's IdBase, e.g. IdBase 1000 and global
            // 1042 give local 42.
            int local = global - (int)model.IdBase;
            // Elements out of range or already hidden are not counted.
            if (local < 0 || local >= model.ElementVisible.Length || !model.ElementVisible[local]) continue;
            model.ElementVisible[local] = false;
            // Clearing with ~14 drops bits 2, 4 and 8 before setting 2, e.g. 0b1100 (selected and
            // isolated) becomes 0b0010.
            if (global < _stateData.Length) _stateData[global] = (byte)((_stateData[global] & ~14) | 2);
            hidden++;
        }
        // Selection and isolation are dropped as a whole, including ids that were skipped above.
        _selection.Clear();
        _isolation.Clear();
        _selId = -1f;
        _selPoint = default; _selAxis = 0; _selNormal = default;
        _selSurfaceGlobal = -1;
        _selSurfaceGeneration = -1;
        SyncInteractionStateBits();
        // Render caches are invalidated only when at least one element was actually hidden.
        if (hidden > 0) { _stateDirty = true; _shadowDirty = true; _cullDirty = true; InvalidateSurfaceSnap(); }
        IsolateChanged?.Invoke(false);
        UpdateHud(); NotifySelection(); NotifySelectionSetChanged(); Wake(true);
        return hidden;
    }

    /// <summary>
    /// Empties the memo that lets the next toggle restore what it hid.
    /// </summary>
    void ClearSpaceVisibilityRestore()
    {
        _spaceHiddenElements = Array.Empty<int>();
        _spaceHiddenRuntimeGeneration = -1;
        _spaceHiddenSelectionRevision = -1;
    }

    /// <summary>
    /// With a selection, hides it and remembers it; without one, restores the remembered elements
    /// only if the memo still matches the current runtime generation and selection revision.
    /// </summary>
    public SpaceVisibilityResult ToggleSpaceElementVisibility()
    {
        using var history = BeginReviewMutation("Elementen verbergen of tonen");
        if (_selection.Count > 0)
        {
            var selected = _selection.Snapshot().Where(IsInteractableGlobal).ToArray();
            int hidden = HideSelection();
            // The memo is kept only when every interactable selected element was hidden; e.g.
            // three selected but two hidden returns None with the memo cleared, while those two
            // stay hidden.
            if (hidden <= 0 || selected.Length != hidden)
            {
                ClearSpaceVisibilityRestore();
                return new SpaceVisibilityResult(SpaceVisibilityChange.None, 0);
            }
            _spaceHiddenElements = selected;
            _spaceHiddenRuntimeGeneration = RuntimeGeneration;
            _spaceHiddenSelectionRevision = _selectionRevision;
            return new SpaceVisibilityResult(SpaceVisibilityChange.Hidden, hidden);
        }

        // Any generation or selection-revision change since the hide makes the memo unusable.
        if (_spaceHiddenElements.Length == 0 ||
            _spaceHiddenRuntimeGeneration != RuntimeGeneration ||
            _spaceHiddenSelectionRevision != _selectionRevision)
        {
            ClearSpaceVisibilityRestore();
            return new SpaceVisibilityResult(SpaceVisibilityChange.None, 0);
        }
        // Validates every remembered element before changing anything, so a restore is all or
        // nothing: a missing or hidden model, or an element already visible, cancels it.
        foreach (int global in _spaceHiddenElements)
        {
            int gpu = ModelOfId(global);
            if (gpu < 0 || gpu >= _gpu.Count || !_gpu[gpu].ModelVisible)
            {
                ClearSpaceVisibilityRestore();
                return new SpaceVisibilityResult(SpaceVisibilityChange.None, 0);
            }
            var model = _gpu[gpu];
            int local = global - (int)model.IdBase;
            if (local < 0 || local >= model.ElementVisible.Length || model.ElementVisible[local])
            {
                ClearSpaceVisibilityRestore();
                return new SpaceVisibilityResult(SpaceVisibilityChange.None, 0);
            }
        }

        // Keeps the list before ClearSpaceVisibilityRestore replaces the field with an empty
        // array.
        var previous = _spaceHiddenElements;
        ClearSpaceVisibilityRestore();
        _selection.Clear();
        foreach (int global in previous)
        {
            int gpu = ModelOfId(global);
            // Indexing without range checks relies on the validation loop above having checked
            // each id.
            var model = _gpu[gpu];
            int local = global - (int)model.IdBase;
            model.ElementVisible[local] = true;
            // Hidden, selected and isolated bits are cleared; the toggle below reselects the
            // element, and PublishSelectionChange then sets bit 4 again.
            if (global < _stateData.Length) _stateData[global] = (byte)(_stateData[global] & ~14);
            _selection.Toggle(global);
        }
        _isolation.Clear();
        _selPoint = default; _selAxis = 0; _selNormal = default;
        _selSurfaceGlobal = -1;
        _selSurfaceGeneration = -1;
        _stateDirty = true; _shadowDirty = true; _cullDirty = true; InvalidateSurfaceSnap();
        IsolateChanged?.Invoke(false);
        PublishSelectionChange();
        return new SpaceVisibilityResult(SpaceVisibilityChange.Restored, previous.Length);
    }

    /// <summary>
    /// Removes selected and isolated ids that are no longer interactable; PublishSelectionChange
    /// already syncs isolation bits too, so the isolation-only path runs only when the selection is
    /// unchanged.
    /// </summary>
    void PruneInteractionForVisibility()
    {
        bool selectionChanged = false, isolationChanged = false;
        foreach (int global in _selection.Snapshot())
            if (!IsInteractableGlobal(global)) { _selection.Remove(global); selectionChanged = true; }
        foreach (int global in _isolation.ToArray())
            if (!IsInteractableGlobal(global)) { _isolation.Remove(global); isolationChanged = true; }
        if (selectionChanged) PublishSelectionChange();
        else if (isolationChanged) { SyncInteractionStateBits(); UpdateHud(); Wake(true); }
        // Listeners learn whether any isolation is left after pruning.
        if (isolationChanged) IsolateChanged?.Invoke(_isolation.Count > 0);
    }

    public void SetElementsVisible(int modelSlot, IEnumerable<int> localIndices, bool visible)
    {
        using var history = BeginReviewMutation("Elementzichtbaarheid");
        EnsureVis();
        // An unknown slot is ignored.
        int g = GpuIndexFromSlot(modelSlot); if (g < 0) return;
        // Models without semantic data cannot hide single elements, so the whole model is switched
        // instead.
        GpuModel m = _gpu[g]; if (m.Src?.HasSemantics != true) { SetModelVisible(modelSlot, visible); return; }
        bool changed = false;
        // Out-of-range indices and elements already in the requested state are skipped.
        foreach (var l in localIndices) if (l >= 0 && l < m.ElementVisible.Length && m.ElementVisible[l] != visible)
        { m.ElementVisible[l] = visible; int id = (int)m.IdBase + l; if (id >= 0 && id < _stateData.Length) _stateData[id] = (byte)((_stateData[id] & ~14) | (visible ? 0 : 2)); changed = true; }
        if (!changed) return;
        // Any element change forces its model visible, so a shown element cannot stay inside a
        // hidden model.
        _modelVisible[g] = true; m.ModelVisible = true; _stateDirty = true; _shadowDirty = true; _cullDirty = true; InvalidateSurfaceSnap();
        // Only hiding can make selected or isolated elements unusable, so pruning is skipped when
        // showing.
        if (!visible) PruneInteractionForVisibility();
        QueueHiddenStateCheck(); UpdateHud(); Wake(true);
    }

    public void ShowAllElements()
    {
        using var history = BeginReviewMutation("Alles tonen");
        EnsureVis(); bool changed = false;
        // Every model is made visible even when no element flag changes. If neither a model nor
        // an element flag changes, only the hidden-state check is queued.
        for (int g = 0; g < _gpu.Count; g++) { GpuModel m = _gpu[g]; if (!_modelVisible[g] || !m.ModelVisible) changed = true; _modelVisible[g] = true; m.ModelVisible = true; for (int l = 0; l < m.ElementVisible.Length; l++) if (!m.ElementVisible[l]) { m.ElementVisible[l] = true; int id = (int)m.IdBase + l; if (id >= 0 && id < _stateData.Length) _stateData[id] = (byte)(_stateData[id] & ~14); changed = true; } }
        QueueHiddenStateCheck();
        if (changed) { _stateDirty = true; _shadowDirty = true; _cullDirty = true; InvalidateSurfaceSnap(); Wake(true); }
    }

    // Keep one coalesced UI request in flight.
    public event Action<HiddenStateSummary> HiddenStateChanged;

    /// <summary>
    /// A model counts as hidden when either visibility flag is false or all of its elements are
    /// hidden; otherwise its hidden elements are added. Example: 10 of 10 hidden adds one model, 3
    /// of 10 adds three elements, and a model with no elements adds nothing.
    /// </summary>
    public HiddenStateSummary GetHiddenState()
    {
        int elements = 0, models = 0;
        for (int g = 0; g < _gpu.Count; g++)
        {
            GpuModel m = _gpu[g];
            // Because && binds tighter than ||, the _modelVisible entry is read only when g is
            // within that array.
            if (!m.ModelVisible || g < _modelVisible.Length && !_modelVisible[g]) { models++; continue; }
            bool[] vis = m.ElementVisible; int hidden = 0;
            for (int i = 0; i < vis.Length; i++) if (!vis[i]) hidden++;
            if (hidden > 0 && hidden == vis.Length) models++; else elements += hidden;
        }
        return new HiddenStateSummary(elements, models, HasEffectiveIsolation);
    }

    // One UI-thread pass over the loaded models.
    void QueueHiddenStateCheck()
    {
        // The flag is set before posting, so repeated calls before the dispatcher runs add no
        // further work.
        if (_hiddenStateCheckQueued) return; _hiddenStateCheckQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
        {
            // Reset first, so a change made while this pass runs can queue another pass.
            _hiddenStateCheckQueued = false;
            HiddenStateSummary state = GetHiddenState();
            // A summary equal to the last published one raises no event.
            if (state == _publishedHiddenState) return;
            _publishedHiddenState = state;
            HiddenStateChanged?.Invoke(state);
        }));
    }

    /// <summary>
    /// Storage is reallocated only when the size or sample count changes; existing GL objects are
    /// reused and the sample count is clamped to at least 1.
    /// </summary>
    void EnsureMsaa(int w, int h)
    {
        if (_msaaFbo != 0 && _msaaW == w && _msaaH == h && _msaaN == _msaaSamples) return;
        if (_msaaFbo == 0) _msaaFbo = GL.GenFramebuffer();
        if (_msaaColor == 0) _msaaColor = GL.GenRenderbuffer();
        if (_msaaDepth == 0) _msaaDepth = GL.GenRenderbuffer();
        _msaaW = w; _msaaH = h; _msaaN = _msaaSamples;
        int samples = Math.Max(1, _msaaSamples);
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _msaaColor);
        GL.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, samples, RenderbufferStorage.Rgba8, w, h);
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _msaaDepth);
        GL.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, samples, RenderbufferStorage.DepthComponent24, w, h);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _msaaFbo);
        GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, RenderbufferTarget.Renderbuffer, _msaaColor);
        GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, _msaaDepth);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    /// <summary>
    /// The color target is a texture so Downsample can sample it; an incomplete framebuffer throws
    /// instead of rendering into nothing.
    /// </summary>
    void EnsureResolve(int w, int h)
    {
        if (_resolveFbo != 0 && _resolveW == w && _resolveH == h) return;
        if (_resolveFbo == 0) _resolveFbo = GL.GenFramebuffer();
        if (_resolveColor == 0) _resolveColor = GL.GenTexture();
        if (_resolveDepth == 0) _resolveDepth = GL.GenRenderbuffer();
        _resolveW = w; _resolveH = h;
        GL.BindTexture(TextureTarget.Texture2D, _resolveColor);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, w, h, 0,
                      OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _resolveFbo);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _resolveColor, 0);
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _resolveDepth);
        GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.DepthComponent24, w, h);
        GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, _resolveDepth);
        if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
            throw new InvalidOperationException("Resolved depth framebuffer is incomplete.");
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, 0);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    void ResolveMsaa(int rw, int rh)
    {
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _msaaFbo);
        GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, _resolveFbo);
        // Depth is blitted together with color, and OpenGL requires the Nearest filter for depth
        // blits.
        GL.BlitFramebuffer(0, 0, rw, rh, 0, 0, rw, rh,
                           ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit, BlitFramebufferFilter.Nearest);
    }

    /// <summary>
    /// Draws three vertices from _edgeVao with the post program, sampling the resolved color into
    /// dstFbo at w by h; depth testing is disabled for the pass and enabled again afterward.
    /// </summary>
    void Downsample(int dstFbo, int w, int h, int rw, int rh)
    {
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, dstFbo);
        GL.Viewport(0, 0, w, h);
        GL.UseProgram(_postProg);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _resolveColor);
        GL.Uniform1(_uPostTex, 0);
        GL.Uniform2(_uPostSize, (float)w, (float)h);
        GL.Disable(EnableCap.DepthTest);
        GL.BindVertexArray(_edgeVao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
        GL.BindVertexArray(0);
        GL.Enable(EnableCap.DepthTest);
    }

    void EnsureShadow()
    {
        // The depth texture is rebuilt only when _shadowSize changes.
        if (_shadowFbo != 0 && _shadowTexSize == _shadowSize) return;
        if (_shadowFbo == 0) _shadowFbo = GL.GenFramebuffer();
        if (_shadowTex == 0) _shadowTex = GL.GenTexture();
        _shadowTexSize = _shadowSize;
        GL.BindTexture(TextureTarget.Texture2D, _shadowTex);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent32f, _shadowSize, _shadowSize, 0,
                      OpenTK.Graphics.OpenGL4.PixelFormat.DepthComponent, PixelType.Float, IntPtr.Zero);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        // Compare mode makes shader lookups return a depth comparison against the stored value
        // rather than the raw depth.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureCompareMode, (int)TextureCompareMode.CompareRefToTexture);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureCompareFunc, (int)DepthFunction.Lequal);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureBorderColor, new float[] { 1f, 1f, 1f, 1f });
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _shadowFbo);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, TextureTarget.Texture2D, _shadowTex, 0);
        // No color buffer is attached, so draw and read buffers are set to None to leave a
        // depth-only framebuffer complete.
        GL.DrawBuffer(DrawBufferMode.None);
        GL.ReadBuffer(ReadBufferMode.None);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    void RenderShadowMap()
    {
        if (_scene == null || _gpu.Count == 0) return;
        // The caller's framebuffer binding is saved and restored at the end.
        GL.GetInteger(GetPName.FramebufferBinding, out int previousFbo);
        EnsureShadow();
        var min = new Vector3(_scene.Min[0], _scene.Min[1], _scene.Min[2]);
        var max = new Vector3(_scene.Max[0], _scene.Max[1], _scene.Max[2]);
        // Ground shadow bounds widen the scene box so the shadow map also covers the ground shadow
        // geometry.
        if (_groundShadowDirty) RebuildGroundShadowGeom();
        if (_groundShadowValid)
        {
            min.X = Math.Min(min.X, _groundShadowMinX);
            min.Y = Math.Min(min.Y, _groundShadowMinY);
            min.Z = Math.Min(min.Z, _groundShadowRenderZ);
            max.X = Math.Max(max.X, _groundShadowMaxX);
            max.Y = Math.Max(max.Y, _groundShadowMaxY);
            max.Z = Math.Max(max.Z, _groundShadowRenderZ);
        }
        Vector3 center = (min + max) * 0.5f;
        // Radius is half the box diagonal, at least 0.5. Example: bounds 0 to 10 on every axis
        // give radius about 8.66, the light sits 17.32 from the center, the ortho width is about
        // 19.05, near 1.73 and far 34.64.
        float radius = Math.Max(0.5f, (max - min).Length * 0.5f);
        Vector3 lightDir = Vector3.Normalize(_sun);
        // The up vector switches to Y when the light is almost vertical, so LookAt never gets an
        // up vector parallel to the view direction.
        Vector3 up = Math.Abs(lightDir.Z) > 0.99f ? Vector3.UnitY : Vector3.UnitZ;
        Matrix4 view = Matrix4.LookAt(center + lightDir * (radius * 2f), center, up);
        float halfExtent = radius * 1.1f;
        Matrix4 projection = Matrix4.CreateOrthographic(halfExtent * 2f, halfExtent * 2f, radius * 0.2f, radius * 4f);
        _lightVP = view * projection;
        // Bias is 1.5 shadow texels in world units, e.g. width 19.05 over 2048 texels gives about
        // 0.014.
        _shadowNormalBias = halfExtent * 2f / _shadowSize * 1.5f;

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _shadowFbo);
        GL.Viewport(0, 0, _shadowSize, _shadowSize);
        GL.Clear(ClearBufferMask.DepthBufferBit);
        GL.Enable(EnableCap.PolygonOffsetFill);
        // Polygon offset pushes stored depths away from the light, reducing self-shadowing
        // artifacts.
        GL.PolygonOffset(2f, 4f);
        GL.UseProgram(_program);
        GL.UniformMatrix4(_uMvp, false, ref _lightVP);
        // The pick uniform is raised only for this pass and reset to 0 after drawing.
        GL.Uniform1(_uPick, 1f);
        SetClipUniforms(true);
        GL.Uniform1(_uGlassMode, 1f);
        BindElementState();
        DisableSemanticColors();
        DrawModels(false);
        GL.Uniform1(_uPick, 0f);
        GL.Disable(EnableCap.PolygonOffsetFill);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, previousFbo);
        // Counts every completed shadow map render.
        _shadowRenderCount++;
    }
}
