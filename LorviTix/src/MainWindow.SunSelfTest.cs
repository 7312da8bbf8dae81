/*
 * Runs a scripted self-test of the sun lighting, ground shadow, section clipping and ground
 * compass in the native viewer, then writes a JSON verdict and closes the application.
 * RunSunTestAsync loads one model source and drives the real UI controls in a fixed order: the sun
 * toggle, the date and time sliders, the north angle, the compass checkbox and the play button. It
 * waits a fixed delay after each step and then snapshots the viewer's diagnostics. The snapshots
 * are combined into boolean contracts that feed a single "ok" flag, and the raw values are logged
 * beside them. The finally block stops playback and timers, releases the loaded sources, writes
 * sun-test.json and shuts down, whether the test passed or threw.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// The spec is a model source, optionally followed by '|' and an output directory. Because the
    /// last '|' is used, "a|b|out" gives input "a|b" and directory "out".
    /// </summary>
    private async Task RunSunTestAsync(string spec)
    {
        var separator = spec.LastIndexOf('|');
        var inputSpec = separator >= 0 ? spec[..separator] : spec;
        var outDir = separator >= 0 ? spec[(separator + 1)..] : @"C:\temp\sun-test";
        // Creating the directory up front lets the two PNG captures and the result file be
        // written; the call also succeeds if the directory already exists.
        Directory.CreateDirectory(outDir);
        // The log is filled in step by step and written in finally, so even a failed run records
        // its source and whatever was measured before the failure.
        var log = new JsonObject{["source"] = inputSpec};
        web.Visibility = System.Windows.Visibility.Collapsed;
        native.Visibility = System.Windows.Visibility.Visible;
        statusText.Visibility = System.Windows.Visibility.Collapsed;
        // This stays empty until the session is ready, so a failure while loading releases nothing
        // in finally.
        var cleanup = Array.Empty<NativeSessionSource>();
        try
        {
            await LoadNativeSourcesAsync(new[] { inputSpec }, true);
            // This waits until the runtime session holds every model from all loaded sources
            // before any diagnostics are read.
            await WaitForRuntimeSessionAsync(_nativeSources.Sum(item => item.Models.Count), true);
            cleanup = _nativeSources.ToArray();
            // Turning auto quality off keeps the viewer from changing quality mid-test, which
            // would invalidate the shadow-render counts. Low is the baseline profile checked next.
            native.SetAutoQuality(false);
            native.SetQuality(NativeViewer.Quality.Low);
            var balancedDisplay = native.GetDisplaySettingsDiagnostics();
            // The expected Low profile has shadows and edges wanted and SSAO not wanted.
            var balancedShadowProfile = balancedDisplay.EffectiveQuality == NativeViewer.Quality.Low &&
                                        balancedDisplay.ShadowsDesired && !balancedDisplay.SsaoDesired && balancedDisplay.EdgeDesired;
            sunPanel.Visibility = System.Windows.Visibility.Visible;
            RefreshLocationButtonState();
            var compassDefault = native.GetGroundCompassDiagnostics();
            // The defaults are captured before the test switches anything on. Both the checkbox
            // and the viewer must report off.
            var defaultCompassOff = sunGroundCompassCheck.IsChecked != true && !compassDefault.Requested;
            var defaultSunOff = sunEnabledCheck.IsChecked != true && !native.GetSunDiagnostics().Enabled;
            sunEnabledCheck.IsChecked = true;
            sunGroundCompassCheck.IsChecked = true;
            UpdateLayout();
            // All waits are fixed timings, so the results assume the viewer settles within each
            // delay.
            await Task.Delay(650);
            var initial = native.GetSunDiagnostics();
            var initialCompass = native.GetGroundCompassDiagnostics();
            var initialGroundShadow = native.GetGroundShadowDiagnostics();
            // A brief switch to ExtraLow checks that the ground shadow is neither eligible nor
            // drawn at that quality. Low is then restored before the sun steps.
            native.SetQuality(NativeViewer.Quality.ExtraLow);
            await Task.Delay(120);
            var fastGroundShadow = native.GetGroundShadowDiagnostics();
            native.SetQuality(NativeViewer.Quality.Low);
            await Task.Delay(320);
            // With the sun off, the compass is expected to stop being effective and the ground
            // shadow to stop drawing, even though the compass checkbox is still on.
            sunEnabledCheck.IsChecked = false;
            await Task.Delay(120);
            var disabled = native.GetSunDiagnostics();
            var disabledCompass = native.GetGroundCompassDiagnostics();
            var disabledGroundShadow = native.GetGroundShadowDiagnostics();
            sunEnabledCheck.IsChecked = true;
            // 21 December at hour 4 with north at 0 is expected to be below the horizon. Its
            // ShadowRenders count is the baseline that the daylight case must exceed.
            sunDate.Value = new DateTime(_sunYear, 12, 21).DayOfYear;
            sunTime.Value = 4;
            SetSunNorth(0, "standaard");
            await Task.Delay(360);
            var winterDawn = native.GetSunDiagnostics();
            var winterGroundShadow = native.GetGroundShadowDiagnostics();
            var rendersBeforeDaylight = winterDawn.ShadowRenders;
            // 21 June at hour 13 is expected to put the sun above the horizon and trigger at least
            // one new shadow render.
            sunDate.Value = new DateTime(_sunYear, 6, 21).DayOfYear;
            sunTime.Value = 13;
            await Task.Delay(420);
            var summerDay = native.GetSunDiagnostics();
            var compassNorth0 = native.GetGroundCompassDiagnostics();
            var summerGroundShadow = native.GetGroundShadowDiagnostics();
            var balancedShadowViewport = Path.Combine(outDir, "balanced-shadow-viewport.png");
            native.RequestCapture(balancedShadowViewport);
            native.Wake(false);
            // This polls up to 100 times at 20 ms, about 2 seconds, for the capture file. A
            // missing file does not throw here; it only fails the final ok.
            for (var attempt = 0; attempt < 100 && !File.Exists(balancedShadowViewport); attempt++) await Task.Delay(20);
            var rendersBeforeSection = summerDay.ShadowRenders;
            NativeViewer.ReviewContextHit sectionHit;
            var sectionHitFound = native.TryFindReviewContextHit(out sectionHit);
            // Activation is attempted only when a hit was found, and the toggle below only when
            // activation succeeded, so one failure cascades into both section results being false.
            var sectionActivated = sectionHitFound && native.TryActivateSection(sectionHit);
            await Task.Delay(360);
            var sectionOn = native.GetSunDiagnostics();
            // Clipping passes only if a new shadow render happened after activation, the clip is
            // active with a free plane, and nothing is left deferred or dirty.
            var sectionShadowClipped = sectionActivated && sectionOn.ShadowRenders > rendersBeforeSection && sectionOn.ShadowClipActive &&
                                       sectionOn.ShadowClipFreePlane && !sectionOn.SectionShadowDeferred && !sectionOn.ShadowDirty;
            var sectionDisabled = sectionActivated && native.ToggleSection();
            await Task.Delay(360);
            var sectionOff = native.GetSunDiagnostics();
            // Turning the section off must cause another shadow render and clear every clip flag.
            var fullShadowRestored = sectionDisabled && sectionOff.ShadowRenders > sectionOn.ShadowRenders &&
                                     !sectionOff.ShadowClipActive && !sectionOff.ShadowClipFreePlane && !sectionOff.SectionShadowDeferred && !sectionOff.ShadowDirty;
            var rendersBeforePreview = sectionOff.ShadowRenders;
            var eastBeforePreview = summerDay.East;
            // Changing north should move the light direction at once, as a preview, while the
            // costlier shadow render follows later. The preview snapshot is taken straight after
            // the call for that reason.
            SetSunNorth(45, "handmatig");
            var preview = native.GetSunDiagnostics();
            var committed = native.GetSunDiagnostics();
            var commitClock = Stopwatch.StartNew();
            // This polls every 40 ms for up to 2 s until a new shadow render lands. The elapsed
            // time is logged whether or not one arrived.
            do { await Task.Delay(40); committed = native.GetSunDiagnostics(); }
            while (committed.ShadowRenders <= preview.ShadowRenders && commitClock.ElapsedMilliseconds < 2000);
            log["shadowCommitMs"] = commitClock.ElapsedMilliseconds;
            var compassNorth45 = native.GetGroundCompassDiagnostics();
            var groundShadowNorth45 = native.GetGroundShadowDiagnostics();
            // Moving the camera must not rebuild compass or ground-shadow geometry; their build
            // counts are compared with those at north 45.
            native.SetStandardView(NativeViewer.StandardView.Top);
            await Task.Delay(160);
            var compassAfterCamera = native.GetGroundCompassDiagnostics();
            var groundShadowAfterCamera = native.GetGroundShadowDiagnostics();
            sunGroundCompassCheck.IsChecked = false;
            await Task.Delay(120);
            var compassHidden = native.GetGroundCompassDiagnostics();
            // A wake while the compass is hidden must not add compass draws; the difference is
            // logged as drawsWhileHidden.
            native.Wake(false);
            await Task.Delay(120);
            var compassHiddenAfterWake = native.GetGroundCompassDiagnostics();
            sunGroundCompassCheck.IsChecked = true;
            await Task.Delay(160);
            var compassRestored = native.GetGroundCompassDiagnostics();
            // This reads the settings file back to check that showing the compass was saved. A
            // null result falls back to a fresh AppSettings.
            var persistedCompass = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new();
            var playStart = sunTime.Value;
            var playingBeforeClick = _sunPlaying;
            // The click handler is called directly. The playing flag and timer state are sampled
            // right after and after 220 ms for the log; of the playback checks, only hours
            // advanced, the later shadow render and the stopped state feed ok.
            SunPlay_Click(sunPlayButton, new RoutedEventArgs());
            var playingAfterClick = _sunPlaying;
            var timerAfterClick = _sunAnimationTimer.IsEnabled;
            await Task.Delay(220);
            var playAfter220Ms = sunTime.Value;
            var playingAfter220Ms = _sunPlaying;
            var timerAfter220Ms = _sunAnimationTimer.IsEnabled;
            await Task.Delay(340);
            // The post-animation snapshot must show more shadow renders than the committed
            // north-45 state, which proves the animation re-rendered shadows.
            var animationShadowStart = committed.ShadowRenders;
            var playAdvanced = sunTime.Value - playStart;
            // The 950 ms after stopping gives the display pump time to go idle; PumpActive must be
            // false afterwards.
            StopSunPlayback(true);
            await Task.Delay(950);
            var after = native.GetSunDiagnostics();
            var displayAfter = native.GetDisplaySettingsDiagnostics();
            UpdateLayout();
            var screenshot = Path.Combine(outDir, "sun-panel.png");
            var dpi = VisualTreeHelper.GetDpi(this);
            // The bitmap is sized in device pixels. For example, a 1280×800 window at 150% scaling
            // gives 1920×1200 pixels at 144 DPI. Math.Max keeps each side at least 1 for a
            // zero-size window.
            var renderTarget = new RenderTargetBitmap(Math.Max(1, (int)(ActualWidth * dpi.DpiScaleX)), Math.Max(1, (int)(ActualHeight * dpi.DpiScaleY)), 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            renderTarget.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTarget));
            using (var stream = File.Create(screenshot)) encoder.Save(stream);

            var length = Math.Sqrt(summerDay.East * summerDay.East + summerDay.North * summerDay.North + summerDay.Up * summerDay.Up);
            // The sun direction must be a unit vector within 0.0001. For example, (0.6, 0, 0.8)
            // has length 1 and passes.
            var directionNormalized = Math.Abs(length - 1) < .0001;
            // The filter must use 4 samples, 16 comparisons and hardware linear PCF, and stay the
            // same in the initial, summer and post-animation snapshots.
            var efficientShadowFilter = initial.MainFilterSamples == 4 && initial.EffectiveShadowComparisons == 16 && initial.HardwareLinearPcf &&
                                        summerDay.MainFilterSamples == initial.MainFilterSamples && summerDay.EffectiveShadowComparisons == initial.EffectiveShadowComparisons && summerDay.HardwareLinearPcf &&
                                        after.MainFilterSamples == initial.MainFilterSamples && after.EffectiveShadowComparisons == initial.EffectiveShadowComparisons && after.HardwareLinearPcf;
            // The preview must move East by more than 0.001 while the render count still equals
            // the pre-preview count. The committed snapshot must then show a newer render.
            var previewImmediate = Math.Abs(preview.East - eastBeforePreview) > .001 &&
                                   preview.ShadowRenders == rendersBeforePreview && committed.ShadowRenders > preview.ShadowRenders;
            // The labels are checked against the June step: the date text must read exactly "21
            // jun", and the info text must contain "azimut" in any case.
            var controlsVisible = sunPanel.Visibility == System.Windows.Visibility.Visible && sunControls.Visibility == System.Windows.Visibility.Visible &&
                                 sunTimeLabel.Text.Contains(':') && sunDateLabel.Text == "21 jun" &&
                                 sunInfo.Text.Contains("azimut", StringComparison.OrdinalIgnoreCase) && sunGroundCompassCheck.Visibility == System.Windows.Visibility.Visible;
            // The compass contract requires the following: effective at north 0 with at least 200
            // vertices; a rebuild on the change to 45; no rebuild on a camera move; no state or
            // draws while hidden; and restored and persisted when shown again.
            var compassContractOk = initialCompass.Requested && !disabledCompass.Effective && compassNorth0.Effective &&
                                    compassNorth0.VertexCount >= 200 && Math.Abs(compassNorth0.ProjectNorthDegrees) < .01 &&
                                    compassNorth45.Effective && Math.Abs(compassNorth45.ProjectNorthDegrees - 45) < .01 &&
                                    compassNorth45.GeometryBuilds > compassNorth0.GeometryBuilds &&
                                    compassAfterCamera.GeometryBuilds == compassNorth45.GeometryBuilds &&
                                    !compassHidden.Requested && !compassHidden.Effective && compassHiddenAfterWake.Draws == compassHidden.Draws &&
                                    compassRestored.Requested && compassRestored.Effective &&
                                    persistedCompass.ShowGroundCompass;
            // The ground shadow must draw only when eligible: at Low quality with the sun on and
            // above the horizon. Its quad has 6 vertices, a finite level, a named source and a
            // size above 1, and it does not rebuild on a north or camera change.
            var groundShadowContractOk = initialGroundShadow.Eligible && initialGroundShadow.Drawn && !initialGroundShadow.WritesDepth &&
                                         !fastGroundShadow.Eligible && !fastGroundShadow.Drawn &&
                                         !disabledGroundShadow.Eligible && !disabledGroundShadow.Drawn &&
                                         !winterGroundShadow.Eligible && !winterGroundShadow.Drawn &&
                                         summerGroundShadow.Eligible && summerGroundShadow.Drawn &&
                                         summerGroundShadow.VertexCount == 6 && double.IsFinite(summerGroundShadow.Level) &&
                                         !string.IsNullOrWhiteSpace(summerGroundShadow.Source) &&
                                         summerGroundShadow.Width > 1 && summerGroundShadow.Height > 1 &&
                                         groundShadowNorth45.GeometryBuilds == summerGroundShadow.GeometryBuilds &&
                                         groundShadowAfterCamera.GeometryBuilds == groundShadowNorth45.GeometryBuilds;
            var referenceError = CheckSunReferenceCases();
            // Both maximum errors from the reference cases, Item1 for elevation and Item2 for
            // azimuth, must stay below 0.6.
            var sunReferenceOk = referenceError.Item1 < .6 &&
                                 referenceError.Item2 < .6;
            log["sunReferenceMaxElevationError"] = referenceError.Item1;
            log["sunReferenceMaxAzimuthError"] = referenceError.Item2;
            log["sunReferenceOk"] = sunReferenceOk;
            log["shaderLog"] = native.ShaderLog;
            // The single verdict additionally requires an empty or whitespace-only shader log and
            // that both PNG files exist.
            log["ok"] = string.IsNullOrWhiteSpace(native.ShaderLog) && sunReferenceOk && balancedShadowProfile && defaultCompassOff && defaultSunOff && initial.Enabled && !disabled.Enabled &&
                        !winterDawn.AboveHorizon && summerDay.Enabled && summerDay.AboveHorizon &&
                        summerDay.ShadowRenders > rendersBeforeDaylight && directionNormalized && efficientShadowFilter && previewImmediate &&
                        playAdvanced > .1 && after.ShadowRenders > animationShadowStart && !_sunPlaying && !displayAfter.PumpActive && controlsVisible && compassContractOk && groundShadowContractOk && sectionShadowClipped && fullShadowRestored && File.Exists(balancedShadowViewport) && File.Exists(screenshot);
            // The remaining fields record the individual inputs behind ok, so a failing run can be
            // traced to the contract that broke.
            log["balancedShadowProfile"] = balancedShadowProfile;
            log["balancedShadowsDesired"] = balancedDisplay.ShadowsDesired;
            log["balancedSsaoDesired"] = balancedDisplay.SsaoDesired;
            log["balancedAutomaticEdges"] = balancedDisplay.EdgeDesired;
            log["disabled"] = !disabled.Enabled;
            log["winterBelowHorizon"] = !winterDawn.AboveHorizon;
            log["summerAboveHorizon"] = summerDay.AboveHorizon;
            log["directionNormalized"] = directionNormalized;
            log["mainShadowFilterSamples"] = initial.MainFilterSamples;
            log["effectiveShadowComparisons"] = initial.EffectiveShadowComparisons;
            log["hardwareLinearPcf"] = initial.HardwareLinearPcf;
            log["efficientShadowFilter"] = efficientShadowFilter;
            log["previewChangedLightBeforeShadow"] = previewImmediate;
            log["previewEastBefore"] = eastBeforePreview;
            log["previewEastAfter"] = preview.East;
            log["shadowRendersBeforePreview"] = rendersBeforePreview;
            log["shadowRendersDuringPreview"] = preview.ShadowRenders;
            log["shadowRendersAfterCommit"] = committed.ShadowRenders;
            log["shadowRendersInitial"] = initial.ShadowRenders;
            log["shadowRendersAfterDaylight"] = summerDay.ShadowRenders;
            log["shadowRendersAfterAnimation"] = after.ShadowRenders;
            log["animationHoursAdvanced"] = playAdvanced;
            log["animationPlayingBeforeClick"] = playingBeforeClick;
            log["animationPlayingAfterClick"] = playingAfterClick;
            log["animationTimerAfterClick"] = timerAfterClick;
            log["animationHoursAfter220Ms"] = playAfter220Ms - playStart;
            log["animationPlayingAfter220Ms"] = playingAfter220Ms;
            log["animationTimerAfter220Ms"] = timerAfter220Ms;
            log["idlePumpStopped"] = !displayAfter.PumpActive;
            log["controlsVisible"] = controlsVisible;
            log["groundCompassDefaultOff"] = defaultCompassOff;
            log["sunShadowDefaultOff"] = defaultSunOff;
            log["groundCompassContract"] = compassContractOk;
            log["groundShadowContract"] = groundShadowContractOk;
            log["groundShadowLevel"] = summerGroundShadow.Level;
            log["groundShadowSource"] = summerGroundShadow.Source;
            log["groundShadowWidth"] = summerGroundShadow.Width;
            log["groundShadowHeight"] = summerGroundShadow.Height;
            log["groundShadowVertices"] = summerGroundShadow.VertexCount;
            log["groundShadowWritesDepth"] = summerGroundShadow.WritesDepth;
            log["groundShadowGeometryBuildsAtDaylight"] = summerGroundShadow.GeometryBuilds;
            log["groundShadowGeometryBuildsAfterNorth"] = groundShadowNorth45.GeometryBuilds;
            log["groundShadowGeometryBuildsAfterCamera"] = groundShadowAfterCamera.GeometryBuilds;
            log["groundShadowDrawnWhileSunDisabled"] = disabledGroundShadow.Drawn;
            log["groundShadowDrawnOnFast"] = fastGroundShadow.Drawn;
            log["groundShadowDrawnBelowHorizon"] = winterGroundShadow.Drawn;
            log["sectionHitFound"] = sectionHitFound;
            log["sectionShadowClipped"] = sectionShadowClipped;
            log["sectionShadowRestoredAfterDisable"] = fullShadowRestored;
            log["shadowRendersBeforeSection"] = rendersBeforeSection;
            log["shadowRendersWithSection"] = sectionOn.ShadowRenders;
            log["shadowRendersAfterSection"] = sectionOff.ShadowRenders;
            log["sectionShadowDeferredAfterSettle"] = sectionOn.SectionShadowDeferred;
            log["groundCompassVertices"] = compassRestored.VertexCount;
            log["groundCompassGeometryBuildsAtNorth0"] = compassNorth0.GeometryBuilds;
            log["groundCompassGeometryBuildsAtNorth45"] = compassNorth45.GeometryBuilds;
            log["groundCompassGeometryBuildsAfterCamera"] = compassAfterCamera.GeometryBuilds;
            log["groundCompassDrawsWhileHidden"] = compassHiddenAfterWake.Draws - compassHidden.Draws;
            log["groundCompassPersisted"] = persistedCompass.ShowGroundCompass;
            log["balancedShadowViewport"] = balancedShadowViewport;
            log["screenshot"] = screenshot;
        }
        catch (Exception exception)
        {
            // Fields logged before the exception are kept; ok is forced to false and the full
            // exception text is added.
            log["ok"] = false;
            log["error"] = exception.ToString();
        }
        finally
        {
            // Playback and the shadow debounce timer are stopped before the sources are released,
            // so no tick reaches a viewer whose models are gone.
            StopSunPlayback(false);
            _sunShadowDebounce.Stop();
            CleanupOwnedArtifacts(cleanup);
            var resultFile = Path.Combine(outDir, "sun-test.json");
            var json = log.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(resultFile, json);
            // The application shuts down only after the result file is written, so the caller can
            // read sun-test.json once the process exits.
            Application.Current.Shutdown();
        }
    }
}
