using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using PixelFormat = OpenTK.Graphics.OpenGL4.PixelFormat;

namespace LorviTix;

// Test and probe hooks that the MainWindow self-test modes call on the viewer: frame capture,
// section-cap pixel counts, model and property dumps and sample element ids.
internal static class NativeViewerTestHooks
{
    /// <summary>A captured frame: Bgra32 pixels, top row first, or an error code.</summary>
    internal sealed record CaptureFrame(bool Ok, string ErrorCode, string ErrorMessage, int Width, int Height, byte[]? Pixels)
    {
        internal static CaptureFrame Fail(string code) => new(false, code, code, 0, 0, null);
    }
}

public partial class NativeViewer
{
    #region Test hooks

    /// <summary>The loaded models, null before a scene is loaded.</summary>
    public IReadOnlyList<SubModel>? Model => _scene?.Models;

    /// <summary>True once the GL surface is up and at least one model is on the GPU.</summary>
    public bool IsReady => _glReady && _gpu.Count > 0;

    internal string LastPropsClass { get; private set; } = "";
    internal string LastPropsError { get; private set; } = "";

    /// <summary>Cap pixels of the last MeasureSectionCapPixelsForTest, bottom row first.</summary>
    internal bool[] LastCapMask { get; private set; } = Array.Empty<bool>();
    internal int LastCapMaskWidth { get; private set; }
    internal int LastCapMaskHeight { get; private set; }

    public void SelectElement(ElementKey key) => ReplaceSelection(key);

    /// <summary>Releases the viewer from its host window as an unload does; callable from any thread.</summary>
    public void DetachFromHostWindow() => Dispatcher.Invoke(ReleaseHostWindow);

    void ReleaseHostWindow()
    {
        StopWalkInput();
        _sectionNudgeHistoryTimer.Stop();
        _navigationMapBuildCancellation?.Cancel();
        StopRenderPump();
        UnhookWheelFallback();
        _overlays?.SetVisible(false);
    }

    /// <summary>
    /// Grabs the next presented frame through the RequestCapture path and returns its pixels.
    /// Runs on a worker thread; the wait is bounded at 9 s.
    /// </summary>
    internal NativeViewerTestHooks.CaptureFrame CaptureFrameForTest()
    {
        string path = Path.Combine(Path.GetTempPath(), $"brivato-frame-{Environment.ProcessId}-{Guid.NewGuid():N}.png");
        try
        {
            Dispatcher.Invoke(() => RequestCapture(path));
            for (int attempt = 0; attempt < 180; attempt++)
            {
                Thread.Sleep(50);
                // The render pass writes the file on the UI thread and then clears _capturePath,
                // so the file is complete once both hold.
                var frame = Dispatcher.Invoke(() => _capturePath == null && File.Exists(path) ? ReadFrame(path) : null);
                if (frame != null) return frame;
            }
            return new NativeViewerTestHooks.CaptureFrame(false, "no-frame", "Geen frame gepresenteerd binnen 9 s.", 0, 0, null);
        }
        catch (Exception ex)
        {
            return new NativeViewerTestHooks.CaptureFrame(false, "FATAL", ex.Message, 0, 0, null);
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }

        static NativeViewerTestHooks.CaptureFrame ReadFrame(string png)
        {
            using var stream = File.OpenRead(png);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0d);
            var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
            bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
            return new NativeViewerTestHooks.CaptureFrame(true, "", "", bgra.PixelWidth, bgra.PixelHeight, pixels);
        }
    }

    /// <summary>
    /// Renders the current view twice into the pick target: once as ids and world positions, once
    /// with unlit shading and a pure red single-colour cap fill, so cap pixels are the red ones.
    /// Returns (cap pixels, opaque model pixels, cap pixels without an element id, centre of the
    /// cap pixels or the scene centre, false cap pixels). A false cap is one whose view ray does
    /// not pass through an active section plane or box before it reaches the surface.
    /// </summary>
    internal (int, int, int, Vector3, int) MeasureSectionCapPixelsForTest()
    {
        Dispatcher.VerifyAccess();
        LastFalseCapIds.Clear();
        if (_scene == null || _gpu.Count == 0 || !GLView.EnsureCurrent())
            return (0, 0, 0, _sceneCenter, 0);
        int w = GLView.DeviceWidth, h = GLView.DeviceHeight;
        var vp = BuildViewProj(w, h);
        RenderIds(w, h, ref vp);
        var ids = new byte[w * h * 4];
        var pos = new float[w * h * 4];
        GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
        GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
        GL.ReadPixels(0, 0, w, h, PixelFormat.Rgba, PixelType.UnsignedByte, ids);
        GL.ReadBuffer(ReadBufferMode.ColorAttachment1);
        GL.ReadPixels(0, 0, w, h, PixelFormat.Rgba, PixelType.Float, pos);

        // Same draw as the visible pass, with the sun down and no shadows or semantic colours, so
        // a model pixel is its model colour at 0.45 (or selection blue) and a cap pixel is at
        // least 0.45 red.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _pickFbo);
        GL.Viewport(0, 0, w, h);
        GL.Enable(EnableCap.DepthTest);
        GL.Clear(ClearBufferMask.DepthBufferBit);
        GL.ClearBuffer(ClearBuffer.Color, 0, new[] { 0f, 0f, 0f, 0f });
        GL.UseProgram(_program);
        GL.UniformMatrix4(_uMvp, false, ref vp);
        GL.Uniform3(_uEye, _eye);
        GL.Uniform1(_uPick, 0f);
        GL.Uniform1(_uSunMode, 1f);
        GL.Uniform1(_uSunUp, 0f);
        GL.Uniform1(_uShadows, 0f);
        SetClipUniforms(false);
        GL.Uniform4(_uCapFill, 1f, 0f, 0f, 1f);
        GL.Uniform4(_uCapHatch, 0f, SectionHatchSpacingMm, 0f, 0f);
        BindElementState();
        DisableSemanticColors();
        GL.Uniform1(_uClashFocusA, -1f);
        GL.Uniform1(_uClashFocusB, -1f);
        GL.Uniform1(_uGlassAlpha, 0.28f);
        GL.Uniform1(_uGlassMode, HasEffectiveIsolation ? 0f : 1f);
        DrawModels(culled: false);
        var shade = new byte[w * h * 4];
        GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
        GL.ReadPixels(0, 0, w, h, PixelFormat.Rgba, PixelType.UnsignedByte, shade);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

        var mask = new bool[w * h];
        int cap = 0, model = 0, capWithoutId = 0, falseCap = 0;
        var sum = Vector3.Zero;
        var forward = Forward();
        for (int i = 0; i < w * h; i++)
        {
            int o = i * 4;
            if (shade[o + 3] > 127) model++;
            if (shade[o] - shade[o + 1] <= 64 || shade[o] - shade[o + 2] <= 64) continue;
            mask[i] = true;
            cap++;
            int code = ids[o] | ids[o + 1] << 8 | ids[o + 2] << 16;
            if (code == 0 || pos[o + 3] <= 0f)
            {
                capWithoutId++;
                continue;
            }
            var p = new Vector3(pos[o], pos[o + 1], pos[o + 2]);
            sum += p;
            var origin = _orthographic ? p - forward * Vector3.Dot(p - _eye, forward) : _eye;
            if (!ViewRayCrossesSection(origin))
            {
                falseCap++;
                LastFalseCapIds[code - 1] = LastFalseCapIds.GetValueOrDefault(code - 1) + 1;
            }
        }
        LastCapMask = mask;
        LastCapMaskWidth = w;
        LastCapMaskHeight = h;
        int placed = cap - capWithoutId;
        return (cap, model, capWithoutId, placed > 0 ? sum / placed : _sceneCenter, falseCap);
    }

    // The shader discards what lies outside the box, or on the positive side of an active free
    // plane; a view ray only passes a cut when its origin lies in that discarded region.
    bool ViewRayCrossesSection(Vector3 origin)
    {
        if (!_boxOn) return false;
        if (!_freeSectionPlane)
            return origin.X < _box[0] || origin.X > _box[1] || origin.Y < _box[2] || origin.Y > _box[3]
                || origin.Z < _box[4] || origin.Z > _box[5];
        for (int i = 0; i < 6; i++)
            if ((_sectionPlaneMask & (1 << i)) != 0 && Vector3.Dot(origin - _sectionPlanePoints[i], _sectionPlaneNormals[i]) > 0f)
                return true;
        return false;
    }

    /// <summary>The elements with the most false cap pixels in the last measurement, most first.</summary>
    internal IEnumerable<string> DescribeFalseCapsForTest(int max)
    {
        foreach (var (global, pixels) in LastFalseCapIds.OrderByDescending(pair => pair.Value).Take(max))
        {
            var info = GetElementInfo(global);
            yield return info is null
                ? $"#{global}: {pixels} px"
                : $"#{global} {info.Type} '{info.Name}' {info.Guid}: {pixels} px";
        }
    }

    /// <summary>Static check of the clash preview geometry: zone margins, wire box and solid box.</summary>
    internal static IReadOnlyDictionary<string, object?> ClashPreviewContractSelfTest()
    {
        var small = new ClashBounds(0, 0, 0, 4, 2, 1);
        var large = new ClashBounds(0, 0, 0, 20000, 100, 100);
        var smallZone = IndicativeSparingZone(small);
        var largeZone = IndicativeSparingZone(large);
        // Span 4 gives 1 before the clamp, so the zone grows by the 10 floor; span 20000 gives 5000,
        // capped at ClashZoneMaximumVisualMargin.
        bool minimumMargin = smallZone == new ClashBounds(-10, -10, -10, 14, 12, 11);
        bool maximumMargin = largeZone.MinX == -ClashZoneMaximumVisualMargin && largeZone.MaxX == 20000 + ClashZoneMaximumVisualMargin;
        var lines = new List<float>();
        AddBox(lines, small);
        bool wireBox = lines.Count == 12 * 2 * 3;
        var triangles = new List<float>();
        var faces = new List<float>();
        AddSolidBox(triangles, faces, small);
        bool solidBox = triangles.Count == 6 * 2 * 3 * 3 && faces.Count == 6 * 2 * 3
            && Enumerable.Range(1, 6).All(face => faces.Count(f => f == face) == 6);
        return new Dictionary<string, object?>
        {
            ["ok"] = minimumMargin && maximumMargin && wireBox && solidBox,
            ["zoneMinimumMargin"] = minimumMargin,
            ["zoneMaximumMargin"] = maximumMargin,
            ["wireBoxEdges"] = wireBox,
            ["solidBoxFaces"] = solidBox
        };
    }

    /// <summary>Global ids of a visible element with properties and one without (-1 when none).</summary>
    public (int, int) FindSampleIds()
        => (FindSampleId(info => info.PropsJson.Length > 0), FindSampleId(info => info.PropsJson.Length == 0));

    /// <summary>Global ids of a visible element with a storey and one with a system type (-1 when none).</summary>
    public (int, int) FindBasicMetadataSampleIds()
        => (FindSampleId(info => info.Storey.Length > 0), FindSampleId((global, _) => GetElementSystemType(global).Length > 0));

    int FindSampleId(Func<ElementInfo, bool> match) => FindSampleId((_, info) => match(info));

    int FindSampleId(Func<int, ElementInfo, bool> match)
    {
        foreach (var g in _gpu)
        {
            if (g.Src is not { } src) continue;
            for (int local = 0; local < src.ElementCount; local++)
            {
                int global = (int)g.IdBase + local;
                if (IsInteractableGlobal(global) && src.Element(local) is { } info && match(global, info)) return global;
            }
        }
        return -1;
    }

    /// <summary>Every element as a JSON array of nodes: slot, index, guid, name, type, category, storey and properties.</summary>
    internal string DebugModelTree()
    {
        var nodes = new JsonArray();
        foreach (var g in _gpu)
        {
            if (g.Src is not { } src) continue;
            for (int local = 0; local < src.ElementCount; local++)
            {
                if (src.Element(local) is not { } info) continue;
                var node = new JsonObject
                {
                    ["m"] = g.Slot, ["i"] = local, ["g"] = info.Guid, ["n"] = info.Name,
                    ["t"] = info.Type, ["c"] = info.Category, ["s"] = info.Storey
                };
                if (info.PropsJson.Length > 0) node["p"] = ParseProps(info.PropsJson);
                nodes.Add(node);
            }
        }
        return nodes.ToJsonString();
    }

    /// <summary>
    /// The properties of the first element whose properties contain the query, a JSON string.
    /// Sets LastPropsClass to its IFC class and LastPropsError when nothing is found.
    /// </summary>
    internal string QueryElementProps(string query)
    {
        LastPropsClass = "";
        LastPropsError = "";
        try
        {
            string text = JsonSerializer.Deserialize<string>(query) ?? "";
            foreach (var g in _gpu)
            {
                if (g.Src is not { } src) continue;
                for (int local = 0; local < src.ElementCount; local++)
                {
                    if (!src.PropertiesContain(local, text) || src.Element(local) is not { } info) continue;
                    LastPropsClass = info.Type;
                    return ParseProps(info.PropsJson)?.ToJsonString() ?? "null";
                }
            }
            LastPropsError = $"Geen element met eigenschap {text}.";
        }
        catch (Exception ex)
        {
            LastPropsError = ex.Message;
        }
        return "null";
    }

    /// <summary>Element and geometry counts per model, for all elements or those whose properties contain the query (a JSON string).</summary>
    internal string DebugGeoAudit(string query)
    {
        string? text = query == "all" ? null : JsonSerializer.Deserialize<string>(query);
        var models = new JsonArray();
        foreach (var g in _gpu)
        {
            if (g.Src is not { } src) continue;
            int elements = 0, withGeometry = 0, draws = 0;
            for (int local = 0; local < src.ElementCount; local++)
            {
                if (text != null && !src.PropertiesContain(local, text)) continue;
                elements++;
                int count = src.DrawCount(local);
                draws += count;
                if (count > 0) withGeometry++;
            }
            models.Add(new JsonObject
            {
                ["slot"] = g.Slot, ["name"] = g.Name, ["elements"] = elements, ["withGeometry"] = withGeometry,
                ["withoutGeometry"] = elements - withGeometry, ["draws"] = draws
            });
        }
        return new JsonObject { ["query"] = text ?? "all", ["models"] = models }.ToJsonString();
    }

    /// <summary>Scene-wide counts of models, instances, draws, vertices and triangles.</summary>
    internal string DebugNodeCounts() => new JsonObject
    {
        ["models"] = _scene?.Models.Count ?? 0, ["gpuModels"] = _gpu.Count, ["elements"] = _gpu.Sum(g => g.Src?.ElementCount ?? 0),
        ["instances"] = _instTotal, ["visible"] = _lastVisible, ["drawCalls"] = _drawCalls,
        ["vertices"] = _vertTotal, ["triangles"] = _tris
    }.ToJsonString();

    /// <summary>Geometry per loaded model: sizes and bounds.</summary>
    internal string DebugModelGeometry()
    {
        var models = new JsonArray();
        foreach (var m in _scene?.Models ?? new List<SubModel>())
            models.Add(new JsonObject
            {
                ["name"] = m.Name, ["elements"] = m.ElementCount, ["meshes"] = m.Meshes.Count, ["vertices"] = m.VertexCount,
                ["instances"] = m.InstanceCount, ["triangles"] = m.TriangleCount,
                ["min"] = new JsonArray(m.Min[0], m.Min[1], m.Min[2]), ["max"] = new JsonArray(m.Max[0], m.Max[1], m.Max[2]),
                ["offset"] = new JsonArray(m.Offset[0], m.Offset[1], m.Offset[2])
            });
        return models.ToJsonString();
    }

    static JsonNode? ParseProps(string json)
    {
        try { return JsonNode.Parse(json); }
        catch (JsonException) { return JsonValue.Create(json); }
    }

    #endregion
}
