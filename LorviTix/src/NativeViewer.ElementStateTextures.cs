/*
 * Keeps per-element GPU state for the viewer: a state texture with one byte per global id (glass,
 * opacity level and hidden bits), a flag texture and per-model indirect draw lists for
 * user-transparent elements, and an RGBA colour array for semantic and user colours. A global id
 * is a model's IdBase plus its local index. User marks are stored as (slot, local) pairs and
 * turned back into global ids through ModelOfId and GpuIndexFromSlot. Public mutators only change
 * CPU sets, raise dirty flags and call Wake; GPU uploads happen later, when rendering binds the
 * element state. BuildStateTexture has to run first, because the transparency and colour builders
 * take their size and layout from _stateW and _stateData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    // The element-state texture: one byte per global element id, at most 2048 texels wide.
    private void BuildStateTexture()
    {
        // The texture is sized for the total element count of all models, and each model owns the
        // range that starts at its IdBase.
        int total = 0;
        foreach (var g in _gpu) total += g.Src?.ElementCount ?? 0;
        _hasGlass = false;
        _stateW = 0;
        // With no elements the method leaves _stateW at 0 and builds nothing; the upload and bind
        // code treat a width of 0 as "no state texture".
        if (total == 0) return;
        // The texture is near-square with a width capped at 2048. For example, a total of 10 gives
        // ceil(sqrt(10)) = 4, texH = (10 + 3) / 4 = 3, and 12 bytes. A total of 5,000,000 is
        // capped at width 2048 with 2442 rows.
        _stateW = Math.Min(2048, Math.Max(1, (int)Math.Ceiling(Math.Sqrt(total))));
        int texH = (total + _stateW - 1) / _stateW;
        var data = new byte[_stateW * texH];
        foreach (var g in _gpu)
        {
            var sm = g.Src;
            if (sm is null) continue;
            // Writing to data[baseIdx + i] requires each model's IdBase + ElementCount to fit
            // inside total, or the indexer throws.
            int baseIdx = (int)g.IdBase;
            // The loop is bounded by both Glass.Length and ElementCount. Elements past the end of
            // Glass get no bits at all, not even the hidden bit.
            for (int i = 0; i < sm.Glass.Length && i < sm.ElementCount; i++)
            {
                // An element counts as hidden when it has no visibility entry or its entry is
                // false.
                bool hidden = i >= g.ElementVisible.Length || g.ElementVisible[i] == false;
                if (sm.Glass[i])
                {
                    // Byte: bit0 drawGlass, bits4..7 opacity level (round(opacity × 15/255)).
                    int opacity = i < sm.Opacity.Length ? sm.Opacity[i] : 71;
                    // The level is clamped to 1..15, so a glass element never stores level 0. The
                    // default of 71 gives 71 × 15 / 255 ≈ 4.18, so level 4 and byte 0x41. Opacity
                    // 255 gives 0xF1.
                    int level = Math.Clamp((int)Math.Round(opacity * 15.0 / 255.0), 1, 15);
                    data[baseIdx + i] |= (byte)(1 | (level << 4));
                    _hasGlass = true;   // any glass element enables the blend sub-pass
                }
                // Bit 1 marks the element as hidden. A hidden glass element with the default
                // opacity ends up as 0x43.
                if (hidden) data[baseIdx + i] |= 2;
            }
        }
        // _stateData is the CPU mirror that UploadStateIfDirty re-sends and that the flag and
        // colour builders use for their dimensions.
        _stateData = data;
        _stateDirty = false;
        // The texture handle is created once and reused. TexImage2D below reallocates it at the
        // new size on every rebuild.
        if (_stateTex == 0) _stateTex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _stateTex);
        // Rows are _stateW bytes wide, which need not be a multiple of 4. Without an unpack
        // alignment of 1, rows would be read with the default padding of 4 and come out skewed.
        GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R8, _stateW, texH, 0,
            PixelFormat.Red, PixelType.UnsignedByte, data);
        // Nearest filtering and edge clamping keep each texel an exact flag byte. Linear filtering
        // would blend the bits of neighbouring elements.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        // This runs last, so the selection and isolation bits are layered onto the freshly built
        // bytes.
        ApplySelectionAndIsolationBits();
    }

    // Re-upload the whole state texture from its CPU mirror when it has been changed.
    private void UploadStateIfDirty()
    {
        if (!_stateDirty) return;
        // Nothing is uploaded when no texture exists or the mirror is empty.
        if (_stateTex == 0 || _stateW <= 0 || _stateData.Length == 0) return;
        // _stateData is flattened row-major, _stateW bytes per row.
        int rows = Math.Max(1, _stateData.Length / _stateW);
        GL.BindTexture(TextureTarget.Texture2D, _stateTex);
        GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, _stateW, rows,
            PixelFormat.Red, PixelType.UnsignedByte, _stateData);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        _stateDirty = false;
        _stateUploadCount++;
    }

    // Bind the element-state texture and, for the main program, the user-transparency flags.
    private void BindElementState()
    {
        // Only the main program gets the user-transparency flags, so the active program is queried
        // first. The pending flag upload also runs only for that program.
        GL.GetInteger(GetPName.CurrentProgram, out int currentProgram);
        bool mainProgram = currentProgram == _program;
        if (mainProgram)
        {
            UploadUserTransparencyIfDirty();
        }
        GL.ActiveTexture(TextureUnit.Texture1);
        GL.BindTexture(TextureTarget.Texture2D, _stateTex);
        GL.Uniform1(_uElState, 1);
        // A width of 0 tells the shader there is no state texture to sample.
        GL.Uniform1(_uStateW, _stateTex != 0 ? _stateW : 0);
        GL.Uniform1(_uIsolationActive, HasEffectiveIsolation ? 1f : 0f);
        if (mainProgram)
        {
            // The user-transparency flag texture lives on unit 7; 0 means there are no
            // user-transparent elements at all.
            GL.ActiveTexture(TextureUnit.Texture7);
            GL.BindTexture(TextureTarget.Texture2D, _userFlagTex);
            GL.Uniform1(_uUserFlags, 7);
            GL.Uniform1(_uUserFlagsW, _userFlagTex != 0 ? _userFlagW : 0);
            GL.Uniform1(_uUserTransAlpha, 0.22f);
            // The active unit is reset to 0 so that later texture binds land on the unit the rest
            // of the renderer expects.
            GL.ActiveTexture(TextureUnit.Texture0);
        }
    }

    // Number of user-transparent individually marked elements (props included)
    public int UserTransparentCount => _userTransparent.Count;

    // Mark (or unmark) the current selection as user-transparent. Returns the number of
    // elements whose mark changed.
    public int SetSelectionTransparent(bool transparent)
    {
        Dispatcher.VerifyAccess();
        int changed = 0;
        // Each selected global id becomes a (slot, local) key. For example, with IdBase 1000, id
        // 1042 becomes local 42.
        foreach (int id in _selection.Members.ToArray())   // global state id -> (file slot, local)
        {
            int gi = ModelOfId(id);
            if (gi < 0) continue;
            var gm = _gpu[gi];
            var key = (gm.Slot, id - (int)gm.IdBase);
            // HashSet.Add and Remove return false for duplicates or absent keys, so only real
            // changes are counted.
            if (transparent ? _userTransparent.Add(key) : _userTransparent.Remove(key))
                changed++;
        }
        if (changed > 0)
        {
            _userTransparencyDirty = true;
            // Marking elements transparent also empties the selection. Unmarking leaves the
            // selection as it is.
            if (transparent) ReplaceSelection(Array.Empty<ElementKey>());
            Wake(true);
        }
        return changed;
    }

    // Removes every user-transparency mark; returns how many there were.
    public int ClearUserTransparency()
    {
        int n = _userTransparent.Count;
        // When nothing is marked, it returns 0 without raising the dirty flag or waking the view.
        if (n == 0) return 0;
        _userTransparent.Clear();
        _userTransparencyDirty = true;
        Wake(true);
        return n;
    }

    /// <summary>
    /// Sets or, when color is null, removes a user colour on every selected element. Each component
    /// is clamped to 0..1 and scaled to a byte, so (0.5, 1.2, -0.1) becomes (128, 255, 0). A set
    /// counts as a change even when the colour is the same as before. Removal counts only keys that
    /// were present.
    /// </summary>
    public int SetSelectionUserColor(Vector3? color)
    {
        Dispatcher.VerifyAccess();
        int changed = 0;
        foreach (int id in _selection.Members)
        {
            int gi = ModelOfId(id);
            if (gi < 0) continue;
            var gm = _gpu[gi];
            var key = (gm.Slot, id - (int)gm.IdBase);
            if (color is { } value)
            {
                _userColors[key] = ((byte)Math.Round(Math.Clamp(value.X, 0f, 1f) * 255f),
                                    (byte)Math.Round(Math.Clamp(value.Y, 0f, 1f) * 255f),
                                    (byte)Math.Round(Math.Clamp(value.Z, 0f, 1f) * 255f));
                changed++;
            }
            else if (_userColors.Remove(key)) changed++;
        }
        if (changed > 0)
        {
            // Any change rebuilds the whole colour array, not just the affected texels.
            RebuildSemanticColorData();
            Wake(true);
        }
        return changed;
    }

    public bool IsUserTransparent(ElementKey key)
        => _userTransparent.Contains((key.ModelSlot, key.LocalIndex));

    public int UserColoredCount => _userColors.Count;
    /// <summary>
    /// An element that has both a colour and a transparency mark is counted once.
    /// </summary>
    public int UserMarkedElementCount
        => _userColors.Keys.Concat(_userTransparent).Distinct().Count();
    public bool SelectionHasUserColor
    {
        get
        {
            foreach (int id in _selection.Members)
            {
                int index = ModelOfId(id);
                if (index >= 0 && _userColors.ContainsKey((_gpu[index].Slot, id - (int)_gpu[index].IdBase)))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// When clash isolation is enabled, it replaces the ordinary isolation set.
    /// </summary>
    private HashSet<int> EffectiveIsolationMembers
        => _clashIsolationEnabled ? _clashIsolation : _isolation;

    /// <summary>
    /// This is true whenever clash isolation is enabled, even if its set is empty.
    /// </summary>
    private bool HasEffectiveIsolation
        => _clashIsolationEnabled || _isolation.Count > 0;

    /// <summary>
    /// A user colour keeps the colour texture in use even when the colour mode is Off.
    /// </summary>
    private bool ColorTextureWanted
        => _colorMode != ColorMode.Off || _userColors.Count > 0;

    // Uploads the user-transparency flag texture and, per model, an indirect command list plus
    // visibility texture that hold only the user-transparent instances.
    private void UploadUserTransparencyIfDirty()
    {
        if (!_userTransparencyDirty) return;
        // The flag is cleared up front, so one call consumes the pending change.
        _userTransparencyDirty = false;
        // Texture binds in this method go through unit 7, the unit that BindElementState uses for
        // the flag texture.
        GL.ActiveTexture(TextureUnit.Texture7);
        int n = _stateData.Length;
        // With no marks or no state texture, the flag texture is deleted and a width of 0 tells
        // the shader that no element is user-transparent.
        if (_userTransparent.Count == 0 || n == 0 || _stateW <= 0)
        {
            if (_userFlagTex != 0)
            {
                GL.DeleteTexture(_userFlagTex);
                _userFlagTex = 0;
            }
            _userFlagW = 0;
        }
        else
        {
            // The flags use the same length and row layout as _stateData, so one global id
            // addresses the same texel in both textures.
            var flags = new byte[n];
            foreach (var (slot, local) in _userTransparent)
            {
                int gi = GpuIndexFromSlot(slot);
                if (gi < 0) continue;
                int id = (int)_gpu[gi].IdBase + local;
                // Keys whose slot no longer resolves, or whose id falls outside the state range,
                // are skipped.
                if (id >= 0 && id < n) flags[id] = 255;
            }
            if (_userFlagTex == 0) _userFlagTex = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, _userFlagTex);
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R8, _stateW, Math.Max(1, n / _stateW),
                0, PixelFormat.Red, PixelType.UnsignedByte, flags);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            _userFlagW = _stateW;
        }
        foreach (var gm in _gpu)
        {
            // Each model rescans every mark, so the cost grows with the number of models times the
            // number of marks.
            var locals = new HashSet<int>();
            foreach (var (slot, local) in _userTransparent)
                if (slot == gm.Slot) locals.Add(local);
            int count = 0;
            int visW = Math.Max(1, gm.VisTexW);
            // For example, InstCount 10 with VisTexW 4 gives visH 3, which is 12 floats.
            int visH = Math.Max(1, (gm.InstCount + visW - 1) / visW);
            float[]? vis = null;
            DrawCmd[]? cmds = null;
            if (locals.Count > 0)
            {
                vis = new float[visW * visH];
                // The cloned commands keep their index offsets and BaseInstance; only
                // InstanceCount is reduced to the instances that were kept.
                cmds = (DrawCmd[])gm.Cmds.Clone();
                for (int c = 0; c < cmds.Length; c++)
                {
                    int first = (int)gm.Cmds[c].BaseInstance;
                    int instances = (int)gm.Cmds[c].InstanceCount;
                    int kept = 0;
                    for (int k = 0; k < instances; k++)
                    {
                        int inst = first + k;
                        int element = inst < gm.ClashElementIds.Length ? gm.ClashElementIds[inst] : -1;
                        // Matching instances are packed at the start of the command's BaseInstance
                        // range. For first 8 with instances 9 and 11 marked, vis[8] = 9, vis[9] =
                        // 11 and InstanceCount becomes 2.
                        if (element >= 0 && locals.Contains(element) && first + kept < vis.Length)
                        {
                            vis[first + kept] = inst;
                            kept++;
                        }
                    }
                    cmds[c].InstanceCount = (uint)kept;
                    count += kept;
                }
            }
            // A model with nothing to draw frees its buffer and texture, and DrawUserTransparent
            // then skips it.
            if (count == 0)
            {
                if (gm.UserTransIndirect != 0)
                {
                    GL.DeleteBuffer(gm.UserTransIndirect);
                    gm.UserTransIndirect = 0;
                }
                if (gm.UserTransVisTex != 0)
                {
                    GL.DeleteTexture(gm.UserTransVisTex);
                    gm.UserTransVisTex = 0;
                }
                gm.UserTransCount = 0;
            }
            else
            {
                if (gm.UserTransIndirect == 0) gm.UserTransIndirect = GL.GenBuffer();
                GL.BindBuffer(BufferTarget.DrawIndirectBuffer, gm.UserTransIndirect);
                // Each DrawCmd takes 20 bytes, the five 32-bit fields of an indexed indirect draw
                // command.
                GL.BufferData(BufferTarget.DrawIndirectBuffer, cmds!.Length * 20, cmds, BufferUsageHint.DynamicDraw);
                GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0);
                if (gm.UserTransVisTex == 0) gm.UserTransVisTex = GL.GenTexture();
                GL.BindTexture(TextureTarget.Texture2D, gm.UserTransVisTex);
                // Instance indices are stored as 32-bit floats, which hold integers exactly up to
                // 2^24.
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R32f, visW, visH, 0,
                    PixelFormat.Red, PixelType.Float, vis);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
                GL.BindTexture(TextureTarget.Texture2D, 0);
                gm.UserTransCount = count;
            }
        }
        GL.ActiveTexture(TextureUnit.Texture0);
    }

    // Draws each visible model's user-transparent instances from its own indirect list.
    private void DrawUserTransparent()
    {
        EnsureVis();
        GL.Uniform1(_uInstTex, 0);
        GL.Uniform1(_uCull, 1);
        for (int i = 0; i < _gpu.Count; i++)
        {
            // Hidden models and models without compacted data are skipped.
            if (!_modelVisible[i]) continue;
            var gm = _gpu[i];
            if (gm.UserTransCount == 0 || gm.UserTransVisTex == 0) continue;
            GL.BindVertexArray(gm.Vao);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, gm.InstTex);
            GL.Uniform1(_uInstTexW, gm.InstTexW);
            GL.ActiveTexture(TextureUnit.Texture5);
            GL.BindTexture(TextureTarget.Texture2D, gm.DrawOpacityTex);
            GL.Uniform1(_uDrawOpacityTex, 5);
            GL.Uniform1(_uDrawOpacityW, gm.DrawOpacityTex != 0 ? gm.DrawOpacityTexW : 0);
            GL.ActiveTexture(TextureUnit.Texture3);
            GL.BindTexture(TextureTarget.Texture2D, gm.UserTransVisTex);
            // The compacted index texture is bound on unit 3 as this draw's visibility texture.
            GL.Uniform1(_uVisTex, 3);
            GL.Uniform1(_uVisTexW, Math.Max(1, gm.VisTexW));
            GL.Uniform3(_uOffset, gm.Offset);
            GL.Uniform1(_uIdBase, gm.IdBase);
            GL.Uniform1(_uAuthoredNormals, gm.AuthoredNormals ? 1f : 0f);
            GL.BindBuffer(BufferTarget.DrawIndirectBuffer, gm.UserTransIndirect);
            // Every command is issued, and commands whose InstanceCount was reduced to 0 draw
            // nothing. A stride of 0 means the commands are tightly packed.
            GL.MultiDrawElementsIndirect(PrimitiveType.Triangles, DrawElementsType.UnsignedInt,
                IntPtr.Zero, gm.DrawCount, 0);
        }
        GL.BindBuffer(BufferTarget.DrawIndirectBuffer, 0);
        GL.BindVertexArray(0);
        GL.ActiveTexture(TextureUnit.Texture0);
    }

    public int ClearUserColors()
    {
        int count = _userColors.Count;
        // When no colours exist, it returns 0 without rebuilding or waking.
        if (count == 0) return 0;
        _userColors.Clear();
        RebuildSemanticColorData();
        Wake(true);
        return count;
    }
    private void RebuildSemanticColorData()
    {
        _colorDirty = true;
        _colorTintedElements = 0;
        // A displayable user colour is represented by the existing colour texture, so it must
        // keep that resource alive even when the model-system colour mode is off.
        if (!ColorTextureWanted || _gpu.Count == 0 || _stateW <= 0 || _stateData.Length == 0)
        {
            _colorW = _colorH = 0;
            _colorTextureBytes = 0;
            _colorData = Array.Empty<byte>();
            _colorLegend = Array.Empty<ColorLegendEntry>();
            return;
        }
        _colorW = _stateW;
        _colorH = Math.Max(1, _stateData.Length / _stateW);
        // The array holds 4 RGBA bytes per texel in the state texture's layout. Checked arithmetic
        // throws on overflow instead of allocating a wrapped size.
        var data = new byte[checked(_colorW * _colorH * 4)];
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var colors = new Dictionary<string, (byte Red, byte Green, byte Blue)>(StringComparer.OrdinalIgnoreCase);
        // Paint ignores indices outside the array. It counts labels without regard to case for the
        // legend, and keeps the first colour it sees for each label.
        void Paint(int index, string label)
        {
            var rgb = SemanticColor(_colorMode, label);
            int pixel = index * 4;
            if (index < 0 || pixel + 3 >= data.Length) return;
            data[pixel] = rgb.Red; data[pixel + 1] = rgb.Green; data[pixel + 2] = rgb.Blue; data[pixel + 3] = 200;
            counts[label] = counts.TryGetValue(label, out int count) ? count + 1 : 1;
            colors.TryAdd(label, rgb);
        }
        foreach (var gpu in _gpu)
        {
            var source = gpu.Src;
            // In Off mode only user colours are painted.
            if (source is null || _colorMode == ColorMode.Off) continue;
            int baseIndex = (int)gpu.IdBase;
            if (_colorMode == ColorMode.Model)
            {
                // A model without a usable name is labelled by its slot.
                string label = string.IsNullOrWhiteSpace(gpu.Name) ? $"Model {gpu.Slot}" : gpu.Name;
                for (int local = 0; local < source.ElementCount; local++) Paint(baseIndex + local, label);
            }
            else if (_colorMode == ColorMode.SystemType)
            {
                if (!source.HasSystemTypes) continue;
                for (int local = 0; local < source.ElementCount; local++)
                    Paint(baseIndex + local, source.SystemType(local));
            }
            else
            {
                if (!source.HasSemantics) continue;
                for (int local = 0; local < source.ElementCount; local++)
                {
                    // EMeta holds 9 entries per element. Entry 1 is the category code and entry 2
                    // the storey code. Elements without metadata or with an out-of-range code get
                    // a fixed fallback label.
                    int meta = local * 9;
                    int code = meta + 2 < source.EMeta.Length
                        ? source.EMeta[meta + (_colorMode == ColorMode.Category ? 1 : 2)]
                        : -1;
                    string label = _colorMode == ColorMode.Category
                        ? (code >= 0 && code < source.Cats.Length ? source.Cats[code] : "Ongecategoriseerd")
                        : (code >= 0 && code < source.Storeys.Length ? source.Storeys[code].Item1 : "Niet toegewezen");
                    Paint(baseIndex + local, label);
                }
            }
        }
        // Individual user colours override the model system in the same global-id-indexed
        // colour texture; an unresolved stale key is ignored quietly.
        foreach (var entry in _userColors)
        {
            var owner = GpuIndexFromSlot(entry.Key.Slot);
            if (owner < 0) continue;
            var gpu = _gpu[owner];
            if (gpu.Src is null || entry.Key.Local < 0 || entry.Key.Local >= gpu.Src.ElementCount) continue;
            int pixel = ((int)gpu.IdBase + entry.Key.Local) * 4;
            if (pixel < 0 || pixel + 3 >= data.Length) continue;
            data[pixel] = entry.Value.R;
            data[pixel + 1] = entry.Value.G;
            data[pixel + 2] = entry.Value.B;
            data[pixel + 3] = 200;
        }
        _colorData = data;
        _colorTextureBytes = data.Length;
        // The legend is sorted by element count, largest first, with ties broken by name. A colour
        // of (255, 128, 0) is shown as "#FF8000".
        _colorLegend = counts.OrderByDescending(entry => entry.Value)
            .ThenBy(entry => entry.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(entry => new ColorLegendEntry(entry.Key, $"#{colors[entry.Key].Red:X2}{colors[entry.Key].Green:X2}{colors[entry.Key].Blue:X2}", entry.Value))
            .ToArray();
    }

    /// <summary>
    /// Colours for known system types come from a fixed table. Other labels are hashed into
    /// SemanticPalette.
    /// </summary>
    private static (byte Red, byte Green, byte Blue) SemanticColor(ColorMode mode, string label)
    {
        if (mode == ColorMode.SystemType && SystemTypeColors.TryGetValue(label.Trim(), out var known))
            return known;
        // a process-independent FNV-1a hash keeps storey colours reproducible
        uint hash = 0x811C9DC5;
        // The hash covers the mode name, a colon and the trimmed label, upper-cased and fed as low
        // then high byte of each char. So " pipe" and "Pipe" get the same colour, while the same
        // label can get different colours in different modes.
        foreach (char c in mode + ":" + label.Trim())
        {
            char raw = char.ToUpperInvariant(c);
            hash = unchecked((hash ^ (byte)raw) * 16777619U); hash = unchecked((hash ^ (byte)(raw >> 8)) * 16777619U);
        }
        return SemanticPalette[(int)(hash % (uint)SemanticPalette.Length)];
    }
}
