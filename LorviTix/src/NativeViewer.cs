/*
 * Collects frame-pacing and allocation measurements while the view renders, and runs two
 * diagnostic checks that start only when their environment variables are set. ProbePacingFrame
 * runs once per presented frame and compares its timestamps, GC counters and allocation counters
 * with the snapshots the previous call left in the _pace fields. The surface-snap check is spread
 * across frames: StartSurfaceSnapTestFromEnvironment puts the view into measurement mode, and
 * RunSurfaceSnapTestTick is then called on each tick until it writes its JSON result. The color
 * check is a single async method that steps through the color modes. Both checks write their
 * result file and then shut the application down. The rest of the file maps quality levels to
 * render settings.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Xbim.Common;
using Xbim.Ifc;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    // Present-to-present interval diagnostics. Records distribution, hitches
    // and GC/tick correlation; optional finish-based GPU attribution blocks
    // the UI thread.
    void ProbePacingFrame(long start, bool moving)
    {
        // Converts Stopwatch ticks to milliseconds. For example, a 10 MHz Stopwatch.Frequency
        // gives 0.0001 ms per tick.
        var msPerTick = 1000.0 / Stopwatch.Frequency;
        var finishMs = -1.0;
        if (_probeFinish)
        {
            // GL.Finish blocks the UI thread until the GPU has drained, so the elapsed time is the
            // GPU work still pending for this frame. Only the largest value seen is kept for the
            // summary.
            var fb = Stopwatch.GetTimestamp();
            GL.Finish();
            finishMs = (Stopwatch.GetTimestamp() - fb) * msPerTick;
            _paceFinishMs = Math.Max(_paceFinishMs, finishMs);
        }
        var renderedAt = Stopwatch.GetTimestamp();
        // These GC counts and the pause total are snapshots. Hitch lines report their difference
        // from the previous frame's snapshot, stored in the _paceGc fields.
        var gc0 = GC.CollectionCount(0);
        var gc1 = GC.CollectionCount(1);
        var gc2 = GC.CollectionCount(2);
        var gcPause = GC.GetTotalPauseDuration();
        // ALLOC PROBE: .NET-heap bytes allocated on this (UI) thread and total
        // process-wide heap growth.
        var allocUi = GC.GetAllocatedBytesForCurrentThread();
        var allocAll = GC.GetTotalAllocatedBytes(false);
        // Frames are sampled only during motion and only between 0.25 s and 8 s of probe time. The
        // very first frame has no previous snapshot (_pacePrevStart is 0), so it is never sampled.
        var sampleAlloc = moving && _probeElapsed > 0.25 && _probeElapsed < 8.0;
        if (_pacePrevStart != 0 && sampleAlloc)
        {
            // The Prev values are refreshed at the end of every call, sampled or not, so each
            // delta covers exactly one frame. The summary divides the totals by _paceAllocFrames.
            _paceAllocUiBytes += allocUi - _paceAllocUiPrev;
            _paceAllocAllBytes += allocAll - _paceAllocAllPrev;
            _paceAllocFrames++;
        }
        if (_pacePrevStart != 0 && sampleAlloc)
        {
            // The interval runs from the previous frame's start to this frame's start. For
            // example, 16.7 ms lands in bucket 3 (13 to 17 ms), 33 ms lands in bucket 5, and
            // anything of 80 ms or more lands in bucket 7.
            var iv = (start - _pacePrevStart) * msPerTick;
            int b = iv < 5 ? 0 : iv < 9 ? 1 : iv < 13 ? 2 : iv < 17 ? 3
                : iv < 25 ? 4 : iv < 40 ? 5 : iv < 80 ? 6 : 7;
            _paceHist[b]++;
            // With vblank pacing, a hitch is longer than two refresh periods plus 3 ms. At 60 Hz
            // that is 2000 / 60 + 3 ≈ 36.3 ms. Without vblank pacing the threshold is a fixed 12
            // ms.
            var hitchThreshold = GLView.PacingToVblank && GLView.RefreshHz > 0
                ? 2000.0 / GLView.RefreshHz + 3.0
                : 12.0;
            // At most 300 hitch lines are written, which keeps the output file bounded during long
            // runs.
            if (iv > hitchThreshold && _paceHitchLines < 300)
            {
                _paceHitchLines++;
                // prevRender is how long the previous render took. outside is the gap between that
                // render ending and this one starting. tickToRender is written as -1 when no tick
                // timestamp exists yet.
                var prevRender = (_pacePrevEnd - _pacePrevStart) * msPerTick;
                var outside = (start - _pacePrevEnd) * msPerTick;
                var tickToRender = _paceLastTick != 0 ? (start - _paceLastTick) * msPerTick : -1;
                // File errors are swallowed so that the probe can never throw inside the render
                // path.
                try
                {
                    File.AppendAllText(_probeOut, $"  HITCH t={_probeElapsed:0.000}s interval={iv:0.0}ms prevRender={prevRender:0.0}ms " +
                        $"outside={outside:0.0}ms tickToRender={tickToRender:0.0}ms wpfTicks={_paceTicksSinceRender} " +
                        $"gc={gc0 - _paceGc0}/{gc1 - _paceGc1}/{gc2 - _paceGc2} gcPause={(gcPause - _paceGcPause).TotalMilliseconds:0.0}ms " +
                        $"asyncApplied={(_paceAsyncApplied ? 1 : 0)} finish={finishMs:0.0}ms\n");
                }
                catch { }
            }
        }
        // The summary is written once, on the first frame at or after 8 s. Math.Max(1L, …)
        // prevents a division by zero when no frames were sampled.
        if (!_paceSummaryWritten && _probeElapsed >= 8.0)
        {
            _paceSummaryWritten = true;
            var total = _paceHist.Sum();
            var hist = string.Join(" ", _paceBuckets.Select((label, i) => $"{label}:{_paceHist[i]}"));
            try
            {
                File.AppendAllText(_probeOut,
                    $"PACING motion frames={total} interval-ms {hist}  vblankPacing={(GLView.PacingToVblank ? 1 : 0)} " +
                    $"monitorHz={GLView.RefreshHz:0} frameCost={GLView.FrameCostMs:0.0}ms " +
                    $"allocUi={_paceAllocUiBytes / Math.Max(1L, _paceAllocFrames) / 1024.0:0.0}KB/frame " +
                    $"allocAll={_paceAllocAllBytes / Math.Max(1L, _paceAllocFrames) / 1024.0:0.0}KB/frame " +
                    $"finishMax={_paceFinishMs:0.0}ms gcTotal={gc0}/{gc1}/{gc2} gcPauseTotal={gcPause.TotalMilliseconds:0}ms\n");
            }
            catch { }
        }
        // These snapshots are updated on every call so the next frame can measure against this
        // one. The tick count restarts at zero after each render.
        _pacePrevStart = start;
        _pacePrevEnd = renderedAt;
        _paceTicksSinceRender = 0;
        _paceGc0 = gc0; _paceGc1 = gc1; _paceGc2 = gc2; _paceGcPause = gcPause;
        _paceAllocUiPrev = allocUi; _paceAllocAllPrev = allocAll;
    }

    /// <summary>
    /// Turning off automatic quality keeps the quality fixed while the navigation test runs.
    /// </summary>
    public void StartNavTest(string outPath) { _navTest = true; _navOut = outPath; _autoQuality = false; }
    public bool NavTestDone => _navDone;

    // ==== SURFACESNAP PROBE: env-gated check of surface snapping. It enters
    // the real measurement-cursor state, presents a deterministic interaction,
    // writes one observation, and exits.
    void StartSurfaceSnapTestFromEnvironment()
    {
        // The method returns without doing anything if the test is already running, if no output
        // path is set, or if no scene is loaded, so repeated calls have no effect.
        var output = Environment.GetEnvironmentVariable("BRIVATO_SURFACESNAPTEST");
        if (_surfaceSnapTest || string.IsNullOrWhiteSpace(output) || _scene == null) return;
        _surfaceSnapTest = true;
        _surfaceSnapTestStarted = false;
        _surfaceSnapTestOut = output;
        _surfaceSnapTestFrames = 0;
        _surfaceSnapExtraDrawModels = 0;
        _autoQuality = false;
        // The quality override is parsed case-insensitively. A value that is missing or
        // unparseable leaves the current quality unchanged.
        if (Enum.TryParse<Quality>(
                Environment.GetEnvironmentVariable("BRIVATO_SURFACESNAPTEST_QUALITY"),
                true, out var q))
            SetQuality(q);
        if (Environment.GetEnvironmentVariable("BRIVATO_SURFACESNAPTEST_ORTHO") == "1")
            SetOrthographic(true);
        // The started marker lets an outside watcher see that the test began.
        // RunSurfaceSnapTestTick later overwrites the same file with the result.
        try { File.WriteAllText(output, "{\"started\":true}"); }
        catch { }
        // This is not a camera animation. It is the real measurement-cursor
        // state.
        _measureMode = true;
        _measureSnapMode = MeasureSnapMode.Surface;
        _measurePts = 0;
        InvalidateSurfaceSnap();
        GLView.Cursor = Cursors.Cross;
        Wake(true);
    }

    void RunSurfaceSnapTestTick()
    {
        if (!_surfaceSnapTest || _scene == null) return;
        // Clamping width and height to at least 2 keeps the pointer well defined even before
        // layout has happened. The pointer is always the centre of the view.
        var w = Math.Max(2.0, GLView.ActualWidth);
        var h = Math.Max(2.0, GLView.ActualHeight);
        var pointer = new Point(w * 0.5, h * 0.5);
        if (!_surfaceSnapTestStarted)
        {
            // A few frames let the camera/scene settle.
            if (++_surfaceSnapTestFrames < 4) { RequestFrame(); return; }
            _surfaceSnapTestStarted = true;
            _surfaceSnapTestFrames = 0;
            // The request and completion counters are recorded as baselines here, so the final
            // counts include only snaps queued from this point on.
            _surfaceSnapTestRequestBaseline = _surfaceSnapRequests;
            _surfaceSnapTestCompletedBaseline = _surfaceSnapCompleted;
            // PurePick supplies the reference world point. A hit is expected only when the pick
            // returns true and reports at least one hit.
            _surfaceSnapTestExpectedHit = PurePick(pointer, out _, out _surfaceSnapTestExpected, out var hitCount) && hitCount > 0;
            QueueSurfaceSnap(pointer, true);
            RequestFrame();
            return;
        }
        _surfaceSnapTestFrames++;
        // The loop waits up to 30 frames for a valid snap. After that the result is written
        // anyway, with an infinite error if no snap became valid.
        if (!_surfaceSnapValid && _surfaceSnapTestFrames < 30) { RequestFrame(); return; }

        var diagnostics = GetSurfaceSnapDiagnostics();
        var requests = diagnostics.Requests - _surfaceSnapTestRequestBaseline;
        var completed = diagnostics.Completed - _surfaceSnapTestCompletedBaseline;
        // This is the world size of one pixel at the reference distance. For example, a distance
        // of 10 and a height of 1000 px give 2·10·tan(0.5)/1000 ≈ 0.0109. The tolerance is then
        // max(0.02, 0.0164) = 0.02.
        var pixelWorld = (float)(2.0 * RefDist() * Math.Tan(0.5) /
                                 Math.Max(1, GLView.ActualHeight));
        var tolerance = Math.Max(0.02f, pixelWorld * 1.5f);
        var error = _surfaceSnapValid ? (_surfaceSnapWorld - _surfaceSnapTestExpected).Length : float.PositiveInfinity;
        // A pass needs all of the following: an expected hit, a valid snap within tolerance, no
        // measurement point added, no extra draw models, at most one request and one completion,
        // and a reported rate equal to SurfaceSnapHz.
        var ok = _surfaceSnapTestExpectedHit && _surfaceSnapValid && error <= tolerance &&
                 _measurePts == 0 && diagnostics.ExtraDrawModels == 0 &&
                 requests <= 1 && completed <= 1 && diagnostics.MaxHz == SurfaceSnapHz;
        try
        {
            File.WriteAllText(_surfaceSnapTestOut, JsonSerializer.Serialize(new {
                ok,
                hit = _surfaceSnapTestExpectedHit,
                valid = _surfaceSnapValid,
                errorMeters = float.IsFinite(error) ? error : -1f,
                toleranceMeters = tolerance,
                pixelWorldMeters = pixelWorld,
                points = _measurePts,
                requests, completed,
                worldChangeRequests = diagnostics.Requests,
                worldChangeCompleted = diagnostics.Completed,
                extraDrawModels = diagnostics.ExtraDrawModels,
                maxHz = diagnostics.MaxHz,
                quality = _effQuality.ToString(),
                projection = _orthographic ? "orthographic" : "perspective",
                totalInstances = diagnostics.TotalInstances,
                scaleReady = diagnostics.TotalInstances >= 700_000,
                framesPresented = _surfaceSnapTestFrames
            }));
        }
        catch { }
        // The flag is cleared first so that further ticks return early. Shutdown is queued through
        // the dispatcher rather than called from inside the tick.
        _surfaceSnapTest = false;
        Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
    }

    // BRIVATO_COLORTEST=<path> runs a short env-gated check: the GPU color
    // modes are exercised in place against the same draw calls.
    async void StartColorTestFromEnvironment()
    {
        var output = Environment.GetEnvironmentVariable("BRIVATO_COLORTEST");
        // The test runs at most once and only when GPU models are loaded. _colorTestStarted is set
        // before the first await, so a second call cannot slip in.
        if (_colorTestStarted || string.IsNullOrWhiteSpace(output) || _gpu.Count == 0) return;
        _colorTestStarted = true;
        var log = new System.Text.Json.Nodes.JsonObject();
        try
        {
            // Path.GetDirectoryName returns null for a root path, in which case the current
            // directory is used.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".");
            // Yielding hands control back to the dispatcher, so the rest of the test runs after
            // the caller returns.
            await Task.Yield();
            var baseline = GetColorDiagnostics();
            var elements = _gpu.Sum(gpu => gpu.Src?.ElementCount ?? 0);
            var semantic = SemanticColorModesAvailable;
            var systemTypeAvailable = SystemTypeColorModeAvailable;
            // Only elements whose system-type index falls inside the SystemTypes array are
            // counted. This count is what the SystemType mode must tint.
            var systemTypeElements = _gpu.Sum(gpu =>
                gpu.Src?.HasSystemTypes == true
                    ? gpu.Src.ElementSystemTypes.Count(index => index >= 0 && index < gpu.Src.SystemTypes.Length)
                    : 0);
            // Each BuildColorMode call receives the previous upload count. A non-material mode
            // passes when it adds exactly one texture upload and one GPU resource over baseline
            // and keeps the draw-call count unchanged. For Model mode, the texture must also hold
            // at least one int per element and every element must be tinted.
            var model = await BuildColorMode(ColorMode.Model, baseline.TextureUploads);
            var modelOk = model.Diagnostics.TextureUploads == baseline.TextureUploads + 1 &&
                          model.Diagnostics.GpuResources == baseline.GpuResources + 1 &&
                          model.Diagnostics.DrawCalls == baseline.DrawCalls &&
                          model.Diagnostics.TextureBytes >= elements * sizeof(int) &&
                          model.Diagnostics.LegendItems > 0 &&
                          model.Diagnostics.TintedElements == elements;
            var selectionPreserved = true;
            var mixed = semantic && HasNonSemanticModels;
            // When the scene is not mixed, the fallback check passes trivially.
            var mixedV2MaterialFallback = !mixed;
            var systemTypeOk = !systemTypeAvailable;
            ColorDiagnostics? systemTypeDiagnostics = null;
            var last = model.Diagnostics;
            var maxCpuBuildMs = model.CpuBuildMs;
            var maxEndToEndMs = model.EndToEndMs;
            var screenshot = Path.ChangeExtension(output, ".storey.png");
            bool semanticOk;
            if (semantic)
            {
                var category = await BuildColorMode(ColorMode.Category, last.TextureUploads);
                var storey = await BuildColorMode(ColorMode.Storey, category.Diagnostics.TextureUploads);
                maxCpuBuildMs = Math.Max(maxCpuBuildMs, Math.Max(category.CpuBuildMs, storey.CpuBuildMs));
                maxEndToEndMs = Math.Max(maxEndToEndMs, Math.Max(category.EndToEndMs, storey.EndToEndMs));
                // In a mixed scene, Category and Storey must tint some elements but not all of
                // them, which shows that non-semantic models keep their material colors.
                mixedV2MaterialFallback = !mixed ||
                    (category.Diagnostics.TintedElements > 0 &&
                     category.Diagnostics.TintedElements < elements &&
                     storey.Diagnostics.TintedElements > 0 &&
                     storey.Diagnostics.TintedElements < elements);
                semanticOk = category.Diagnostics.TextureUploads == last.TextureUploads + 1 &&
                             storey.Diagnostics.TextureUploads == category.Diagnostics.TextureUploads + 1 &&
                             category.Diagnostics.DrawCalls == baseline.DrawCalls &&
                             storey.Diagnostics.DrawCalls == baseline.DrawCalls &&
                             category.Diagnostics.GpuResources == baseline.GpuResources + 1 &&
                             storey.Diagnostics.GpuResources == baseline.GpuResources + 1 &&
                             category.Diagnostics.LegendItems > 0 &&
                             storey.Diagnostics.LegendItems > 0 &&
                             category.Diagnostics.TintedElements > 0 &&
                             storey.Diagnostics.TintedElements > 0 &&
                             mixedV2MaterialFallback;
                last = storey.Diagnostics;
            }
            else
            {
                // Without semantic data, asking for Category must leave the mode at Material and
                // add no upload. The 30 ms delay lets the request settle before this is checked.
                var beforeFallback = last.TextureUploads;
                SetColorMode(ColorMode.Category);
                await Task.Delay(30);
                semanticOk = CurrentColorMode == ColorMode.Material &&
                             GetColorDiagnostics().TextureUploads == beforeFallback;
                last = GetColorDiagnostics();
            }
            if (systemTypeAvailable)
            {
                var systemType = await BuildColorMode(ColorMode.SystemType, last.TextureUploads);
                maxCpuBuildMs = Math.Max(maxCpuBuildMs, systemType.CpuBuildMs);
                maxEndToEndMs = Math.Max(maxEndToEndMs, systemType.EndToEndMs);
                systemTypeOk = systemType.Diagnostics.TextureUploads == last.TextureUploads + 1 &&
                               systemType.Diagnostics.DrawCalls == baseline.DrawCalls &&
                               systemType.Diagnostics.GpuResources == baseline.GpuResources + 1 &&
                               systemType.Diagnostics.LegendItems > 0 &&
                               systemType.Diagnostics.TintedElements == systemTypeElements &&
                               systemTypeElements > 0;
                systemTypeDiagnostics = systemType.Diagnostics;
                last = systemType.Diagnostics;
                // SystemType is the last mode built here, so the screenshot is named after it
                // instead of after Storey.
                screenshot = Path.ChangeExtension(output, ".systemtype.png");
            }
            // The selection and screenshot steps run only when some non-material mode was built.
            // The wait is bounded by 250 polls of 20 ms each.
            if (semantic || systemTypeAvailable)
            {
                // Selection and capture run while the last non-material mode is still active,
                // which is why the selection count must stay at 1 through the later reset.
                ProbeSelect(0);
                selectionPreserved = SelectionCount == 1;
                RequestCapture(screenshot);
                // The screenshot is awaited for at most 250 × 20 ms = 5 s. A missing file does not
                // fail the test by itself.
                for (var attempt = 0; attempt < 250 && !File.Exists(screenshot); attempt++)
                    await Task.Delay(20);
            }
            // The workstand is captured before the reset, so its color mode must match the last
            // mode built. That is systemtype, then storey, then material, in that order of
            // precedence.
            var workstand = CaptureWorkstand();
            var capturedMode = workstand.Color?.Mode ?? "";
            // Resetting to Material must release the extra GPU resource and leave texture bytes,
            // legend items and tinted elements at zero.
            var reset = await BuildColorMode(ColorMode.Material, last.TextureUploads);
            var resetOk = reset.Diagnostics.Mode == ColorMode.Material &&
                          reset.Diagnostics.GpuResources == baseline.GpuResources &&
                          reset.Diagnostics.TextureBytes == 0 &&
                          reset.Diagnostics.LegendItems == 0 &&
                          reset.Diagnostics.TintedElements == 0 &&
                          (!semantic || SelectionCount == 1);
            var requireScale = Environment.GetEnvironmentVariable("BRIVATO_COLORTEST_REQUIRE_SCALE") == "1";
            var requireMixed = Environment.GetEnvironmentVariable("BRIVATO_COLORTEST_REQUIRE_MIXED") == "1";
            var requireSystemType = Environment.GetEnvironmentVariable("BRIVATO_COLORTEST_REQUIRE_SYSTEMTYPE") == "1";
            // The scale requirement counts as met only when at least 700000 elements are loaded.
            // Each require flag, when set to "1", adds a condition to the result.
            var scaleGateEligible = elements >= 700000;
            var expectedMode = systemTypeAvailable ? "systemtype" : semantic ? "storey" : "material";
            // The end-to-end time of every mode build must also stay under 2000 ms.
            var ok = baseline.Mode == ColorMode.Material && modelOk && semanticOk && systemTypeOk &&
                     selectionPreserved && resetOk && maxEndToEndMs < 2000 &&
                     capturedMode == expectedMode &&
                     (!requireScale || scaleGateEligible) &&
                     (!requireMixed || mixed) &&
                     (!requireSystemType || systemTypeAvailable);
            log["ok"] = ok;
            log["semantic"] = semantic;
            log["systemTypeAvailable"] = systemTypeAvailable;
            log["systemTypeRequired"] = requireSystemType;
            log["systemTypeElements"] = systemTypeElements;
            log["systemTypeLegendItems"] = systemTypeDiagnostics?.LegendItems ?? 0;
            log["systemTypeModeOk"] = systemTypeOk;
            log["elements"] = elements;
            log["scaleRequired"] = requireScale;
            log["scaleGateEligible"] = scaleGateEligible;
            log["mixedRequired"] = requireMixed;
            log["mixedV2V3"] = mixed;
            log["mixedV2MaterialFallback"] = mixedV2MaterialFallback;
            log["baselineResources"] = baseline.GpuResources;
            log["modelTextureBytes"] = model.Diagnostics.TextureBytes;
            log["modelTintedElements"] = model.Diagnostics.TintedElements;
            log["modelLegendItems"] = model.Diagnostics.LegendItems;
            log["modelUploadDelta"] = model.Diagnostics.TextureUploads - baseline.TextureUploads;
            log["drawCallsStable"] = (model.Diagnostics.DrawCalls == baseline.DrawCalls);
            log["semanticModesOk"] = semanticOk;
            log["selectionPreserved"] = selectionPreserved && (!semantic || SelectionCount == 1);
            log["capturedWorkstandMode"] = capturedMode;
            log["resetResources"] = reset.Diagnostics.GpuResources;
            log["maxCpuBuildMs"] = maxCpuBuildMs;
            log["maxEndToEndMs"] = maxEndToEndMs;
            // A screenshot path is logged only when semantic modes exist and the file actually
            // appeared. Otherwise the value is null.
            log["screenshot"] = semantic && File.Exists(screenshot) ? screenshot : null;
        }
        catch (Exception exception)
        {
            log["ok"] = false;
            log["error"] = exception.ToString();
        }
        try
        {
            File.WriteAllText(output, log.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
        Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
    }

    /// <summary>
    /// Turning automatic quality off brings back the user's chosen quality if the effective quality
    /// differs from it. The change event is raised every time, whatever the previous state.
    /// </summary>
    public void SetAutoQuality(bool on)
    {
        _autoQuality = on;
        if (!on && _effQuality != _userQuality)
        { _effQuality = _userQuality; ApplyQuality(_userQuality); }
        QualityStateChanged?.Invoke(_userQuality, _effQuality, _autoQuality);
    }

    void ApplyQuality(Quality q)
    {
        // High is the only level that uses no supersampling, paired with 4× MSAA and 3072-pixel
        // shadow maps. ExtraHigh and Ultra set identical values, and ExtraLow turns off edges,
        // SSAO and shadows.
        switch (q)
        {
            case Quality.ExtraLow: _ss = 1; _msaaSamples = 1; _qEdges = false; _qSsao = false; _qShadows = false; _shadowSize = 2048; break;
            case Quality.Low: _ss = 2; _msaaSamples = 2; _qEdges = true; _qSsao = false; _qShadows = true; _shadowSize = 2048; break;
            case Quality.Medium: _ss = 2; _msaaSamples = 2; _qEdges = true; _qSsao = true; _qShadows = true; _shadowSize = 2048; break;
            case Quality.High: _ss = 1; _msaaSamples = 4; _qEdges = true; _qSsao = true; _qShadows = true; _shadowSize = 3072; break;
            case Quality.ExtraHigh: _ss = 2; _msaaSamples = 2; _qEdges = true; _qSsao = true; _qShadows = true; _shadowSize = 4096; break;
            case Quality.Ultra: _ss = 2; _msaaSamples = 2; _qEdges = true; _qSsao = true; _qShadows = true; _shadowSize = 4096; break;
        }
        // An explicitly requested quality must never silently return to a lower
        // resolution after an older automatic settled-frame limit.
        _settledSupersampleLimited = false;
        // The shadow map is marked dirty because _shadowSize may have changed, and a new frame is
        // requested so the new settings appear.
        _shadowDirty = true;
        RequestFrame();
    }

    /// <summary>True while settled frames are limited to no supersampling.</summary>
    public bool SettledSupersampleLimited => _settledSupersampleLimited;
    /// <summary>
    /// Settled frames use a supersampling factor of 1 while the limit is active, and the quality's
    /// _ss otherwise.
    /// </summary>
    int SettledSs => _settledSupersampleLimited ? 1 : _ss;
    /// <summary>Per-program shader errors from compile/link.</summary>
    public string ShaderLog => _shaderLog;

    public byte[] ModelBytes => _loadedGalnetra;
    public string ModelName => _loadedName;
    /// <summary>
    /// A model counts as present when GPU models are uploaded, runtime payloads are pending, or
    /// model bytes are loaded. Any one of these is enough.
    /// </summary>
    public bool HasModel => _gpu.Count > 0 || (_pendingRuntimePayloads?.Count ?? 0) > 0 || _loadedGalnetra != null;

}
