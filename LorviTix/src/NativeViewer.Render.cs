/*
 * Derives rendering decisions from input state and measured GPU time: edge style, pan depth,
 * interaction phase and when quality drops during motion. It also sets up and writes the headless
 * performance probe. RecordGpuSample receives timings from the GPU query ring, keeps a smoothed
 * full-quality estimate and may limit supersampling. KeepQualityInMotion reads that estimate with
 * hysteresis. StartProbe reads its settings from environment variables and writes the probe header
 * once the renderer name is known.
 */
using OpenTK.Mathematics;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace LorviTix;

public partial class NativeViewer
{
    public void SetEdgeStyle(int style)
    {
        // Limited to -1..3. Style 3 gives radius 2 and alpha 0.55. Style -1 behaves like style 1
        // but with alpha 0.34. Style 0 gives alpha 0.
        int clamped = Math.Clamp(style, -1, 3);
        _edgeUserStyle = clamped;
        // -1 selects the default style with its own alpha.
        int effective = clamped < 0 ? 1 : clamped;
        _edgeRadius = effective >= 3 ? 2 : 1;
        _edgeAlpha = clamped < 0 ? 0.34f : effective switch
        {
            1 => 0.24f,
            2 => 0.4f,
            3 => 0.55f,
            _ => 0f
        };
        Wake(immediate: true);
    }

    #region Roam

    float PanDepth()
    {
        // The last cursor hit is expensive during mouse pan. Reuse its linear
        // view depth; otherwise preserve the conservative reference distance.
        if (!_hasLastHit)
            return RefDist();

        // Distance of the last hit along the view direction. Values of 0.5 or less, including hits
        // behind the eye, fall back to RefDist.
        float depth = Vector3.Dot(_lastHit - _eye, Forward());
        return depth > 0.5f ? depth : RefDist();
    }

    InteractionRenderPhase CurrentInteractionPhase()
    {
        // Checks run in order and the first match wins, so any motion outranks every recovery
        // phase.
        if (((_drag || _faceDrag) && _moved) || _cameraGestureSettling || _zoomGoal.HasValue || _idleT < MotionTailSec)
            return InteractionRenderPhase.Motion;
        if (_idleT < CullRecoveryEndsSec)
            return InteractionRenderPhase.CullRecovery;
        if (_idleT < EdgeRecoveryEndsSec)
            return InteractionRenderPhase.EdgeRecovery;
        if (_idleT < FullQualityRestoreSec)
            return InteractionRenderPhase.EffectRecovery;
        // Past FullQualityRestoreSec every recovery phase is complete.
        return InteractionRenderPhase.Settled;
    }

    void RecordGpuSample(double gpuMs, bool fullQuality)
    {
        // Every sample, of any quality, becomes the last-frame GPU time.
        _frameGpuMs = gpuMs;

        // Only full-quality frames feed the settled estimate.
        if (!fullQuality || gpuMs <= 0.01)
            return;

        // A one-time downgrade. The first over-budget full-quality sample while supersampling sets
        // the flag, reports the quality state and wakes rendering. Nothing here clears the flag.
        if (_ss > 1 && !_settledSupersampleLimited && gpuMs > SettledSupersampleBudgetMs)
        {
            _settledSupersampleLimited = true;
            Trace.WriteLine($"[NativeViewer] stilstaand beeld {gpuMs:0} ms GPU op 2x: terug naar 1x");
            QualityStateChanged?.Invoke(_userQuality, _effQuality, _autoQuality);
            Wake();
        }

        // Exponential average with weight 0.2, seeded by the first sample. For example, a 10 ms
        // estimate followed by a 5 ms sample gives 9 ms.
        _fullQualityGpuMs = _fullQualityGpuMs <= 0 ? gpuMs : _fullQualityGpuMs * 0.8 + gpuMs * 0.2;
    }

    // Motion keeps full quality until the settled GPU time exceeds 7 ms; it
    // returns once that time falls below MotionLodLeaveGpuMs.
    bool KeepQualityInMotion()
    {
        // With no estimate yet, motion does not keep full quality.
        if (_fullQualityGpuMs <= 0)
            return false;

        // Hysteresis: an estimate of 8 ms turns LOD on. It stays on until the estimate drops below
        // MotionLodLeaveGpuMs, not merely below 7.
        if (_motionLodRequired)
        {
            if (_fullQualityGpuMs < MotionLodLeaveGpuMs) _motionLodRequired = false;
        }
        else if (_fullQualityGpuMs > 7)
        {
            _motionLodRequired = true;
        }
        return !_motionLodRequired;
    }

    // Edges draw from edge recovery on; with supersampling only once settled.
    static bool ShouldRenderEdges(InteractionRenderPhase phase, bool desired, int targetSupersample)
    {
        // Relies on enum order. With supersample 2, Settled draws edges but EdgeRecovery does not;
        // at 1x EdgeRecovery draws them.
        if (!desired || phase < InteractionRenderPhase.EdgeRecovery)
            return false;
        return targetSupersample <= 1 || phase == InteractionRenderPhase.Settled;
    }
    #endregion
    #region Quality

    public event Action<Quality, Quality, bool>? QualityStateChanged;

    // A manual quality choice sets both the user and the effective quality.
    public void SetQuality(Quality q)
    {
        _userQuality = q;
        _effQuality = q;
        // Automatic quality is left unchanged and reported as it stands.
        ApplyQuality(q);
        QualityStateChanged?.Invoke(_userQuality, _effQuality, _autoQuality);
        Wake();
    }
    #endregion
    #region Native performance probe (BRIVATO_PROBE)

    // Headless measurement of frame cost, timed with the GPU's own timer
    // queries.

    public void StartProbe(string outPath, bool cullDuringMotion)
    {
        _probeOut = outPath;
        _cullDuringMotion = cullDuringMotion;
        _probe = true;
        // BRIVATO_PROBE_FULLMOTION=1 turns automatic quality off.
        _autoQuality = Environment.GetEnvironmentVariable("BRIVATO_PROBE_FULLMOTION") != "1";
        _probeBlockingGpuQuery = Environment.GetEnvironmentVariable("BRIVATO_PROBE_BLOCKING_GPU_QUERY") == "1";
        _probePickDuringMotion = Environment.GetEnvironmentVariable("BRIVATO_PROBE_PICK") == "1";
        // Glass optimisation stays on unless the variable is exactly "0".
        _glassOnly = Environment.GetEnvironmentVariable("BRIVATO_GLASSOPT") != "0";
        _probeClose = Environment.GetEnvironmentVariable("BRIVATO_PROBE_CLOSE") == "1";
        _probeShadowRebuilds = Environment.GetEnvironmentVariable("BRIVATO_PROBE_SHADOW") == "1";
        _probeFinish = Environment.GetEnvironmentVariable("BRIVATO_PROBE_FINISH") == "1";
        // Parsed with invariant culture and clamped to 0..120 seconds. An unparsable value leaves
        // the earlier delay unchanged.
        if (double.TryParse(Environment.GetEnvironmentVariable("BRIVATO_PROBE_DELAY"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double delay))
            _probeDelayLeft = Math.Clamp(delay, 0, 120);
        _probeShot = Environment.GetEnvironmentVariable("BRIVATO_PROBE_SHOT") ?? "";
        _probeMotionShotDir = Environment.GetEnvironmentVariable("BRIVATO_PROBE_MOTIONSHOTS") ?? "";
        // If the motion-shot directory cannot be created, the empty path disables motion shots.
        if (_probeMotionShotDir.Length > 0)
        {
            try { Directory.CreateDirectory(_probeMotionShotDir); }
            catch { _probeMotionShotDir = ""; }
        }
        // Only 1, 2, 4 or 8 samples are accepted; any other value leaves the MSAA setting
        // unchanged.
        if (Environment.GetEnvironmentVariable("BRIVATO_MSAA") is { } msaa
            && int.TryParse(msaa, out int msaaValue)
            && (msaaValue is 1 or 2 or 4 or 8))
        {
            _msaaSamples = msaaValue;
        }
        // Truncates the output file. The header follows now, or later once the renderer is known.
        try { File.WriteAllText(outPath, ""); } catch { }
        WriteProbeHeaderIfReady();
    }

    void WriteProbeHeaderIfReady()
    {
        // Waits until the renderer name is real (neither blank nor "?") and writes the header only
        // once.
        if (!_probe || _probeHeaderWritten || string.IsNullOrWhiteSpace(_renderer) || _renderer == "?")
            return;
        _probeHeaderWritten = true;
        // The shader log is appended only when shader setup failed.
        string shader = string.IsNullOrWhiteSpace(_shaderLog) ? "ok" : "failed";
        try
        {
            File.AppendAllText(_probeOut,
                $"probe renderer={_renderer} shader={shader} filter=4\n" +
                (shader == "failed" ? _shaderLog : ""));
        }
        catch { }
    }

    void LogProbeScene()
    {
        // Without a scene nothing is logged.
        if (_scene is null) return;
        var diag = new System.Text.StringBuilder();
        diag.Append(FormattableString.Invariant(
            $"SCENE min=({_scene.Min[0]:0},{_scene.Min[1]:0},{_scene.Min[2]:0}) max=({_scene.Max[0]:0},{_scene.Max[1]:0},{_scene.Max[2]:0}) "));
        diag.Append(FormattableString.Invariant(
            $"sceneOrigin=({_scene.SceneOrigin[0]:0},{_scene.SceneOrigin[1]:0},{_scene.SceneOrigin[2]:0}) center=({_sceneCenter.X:0},{_sceneCenter.Y:0},{_sceneCenter.Z:0}) radius={_radius:0} eye=({_eye.X:0},{_eye.Y:0},{_eye.Z:0})"));
        foreach (var gm in _gpu)
        {
            var m = gm.Src;
            if (m is null) continue;
            float maxPos = 0;
            // Largest absolute vertex coordinate. The position count below is Pos.Length/3.
            for (int i = 0; i < m.Pos.Length; i++) maxPos = Math.Max(maxPos, Math.Abs(m.Pos[i]));
            float maxT = 0;
            // Reads each 16-float instance record and takes the largest absolute value of elements
            // 3, 7 and 11. A trailing partial record is skipped.
            for (int i = 0; i + 15 < m.Inst.Length; i += 16)
                maxT = Math.Max(maxT, Math.Max(Math.Abs(m.Inst[i + 3]),
                    Math.Max(Math.Abs(m.Inst[i + 7]), Math.Abs(m.Inst[i + 11]))));
            diag.Append(FormattableString.Invariant(
                $" | {m.Name}: origin=({m.Origin[0]:0},{m.Origin[1]:0},{m.Origin[2]:0}) offset=({m.Offset[0]:0},{m.Offset[1]:0},{m.Offset[2]:0}) min=({m.Min[0]:0},{m.Min[1]:0},{m.Min[2]:0}) max=({m.Max[0]:0},{m.Max[1]:0},{m.Max[2]:0}) posAbsMax={maxPos:0} (pos {m.Pos.Length / 3}) instTAbsMax={maxT:0} insts={m.Inst.Length / 16}"));
        }
        // Everything goes out as one appended line; write failures are ignored.
        try { File.AppendAllText(_probeOut, diag + "\n"); } catch { }
    }
    #endregion
}
