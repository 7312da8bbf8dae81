/*
 * Runs an end-to-end self-test that saves the native viewer's working state into session .galnetra
 * files, reloads it, and checks that it survives. The state covers selection, isolation, section,
 * view, colour mode and measurements. It loads the given sources, puts the viewer into a known
 * state, captures it, writes and reloads a session file, restores it, and compares the captures.
 * It then loads damaged copies of the session file, runs chained write/load cycles and an in-place
 * overwrite. Each change to the shared _nativeSources list is followed by ApplyNativeSession and a
 * wait for the runtime model count. A JSON report is written and the application shuts down
 * whatever the outcome.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using OpenTK.Mathematics;
using OpenTK.Graphics.OpenGL;
using Microsoft.Web.WebView2.Core;
using Xbim.Ifc;
using Xbim.ModelGeometry.Scene;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// spec holds semicolon-separated source paths, optionally followed by '|' and a working
    /// directory; for example "a.galnetra;b.galnetra|D:\out" gives two sources and D:\out as
    /// workDir, while a spec without '|' uses the built-in directory.
    /// </summary>
    private async Task RunWorkstandTestAsync(string spec)
    {
        int split = spec.LastIndexOf('|');
        string paths = split >= 0 ? spec[..split] : spec;
        string workDir = split >= 0 ? spec[(split + 1)..] : @"C:\temp\workstand-test";
        // Empty and whitespace-only entries are dropped, so "a; ;b" yields two paths and a spec of
        // only separators yields none, which the check inside the try rejects.
        string[] sources = paths.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Directory.CreateDirectory(workDir);
        string sessionPath = Path.Combine(workDir, "roundtrip-session.galnetra");
        string corruptPath = Path.Combine(workDir, "corrupt-workstand.galnetra");
        string overlapPath = Path.Combine(workDir, "overlap-workstand.galnetra");
        string missingDigestPath = Path.Combine(workDir, "missing-digest-workstand.galnetra");
        string oversizedSelectionPath = Path.Combine(workDir, "oversized-selection-workstand.galnetra");
        // result collects every report field and is written in the finally block, so a failing run
        // still produces a report.
        JsonObject result = new() { ["sources"] = string.Join(';', sources) };
        // testSources records every prepared source, including the two later reloads of the
        // session file, so cleanup can reach all of them.
        List<NativeSessionSource> testSources = [];
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        statusText.Visibility = Visibility.Collapsed;
        try
        {
            // Throwing here lands in the catch, which reports ok=false with the exception text.
            if (sources.Length == 0 || sources.Any(path => !File.Exists(path)))
                throw new FileNotFoundException("Geef minimaal één bestaande GALNETRA-bron op.");
            for (int index = 0; index < sources.Length; index++)
            {
                testSources.Add(await PrepareNativeSourceAsync(sources[index], index, sources.Length, null, CancellationToken.None));
            }
            // The viewer picks up the list only after ApplyNativeSession; the wait then blocks
            // until the runtime reports the summed model count of all sources.
            _nativeSources.Clear();
            _nativeSources.AddRange(testSources);
            ApplyNativeSession(true, false);
            // Tijdens start/werkstandtest mag de achtergrondloop geen vorige
            // Install-opdracht herstarten. Productiepaden blijven onafhankelijk.
            RuntimeSessionDiagnostics runtime = await WaitForRuntimeSessionAsync(
                testSources.Sum(source => source.Models.Count), true);
            // The section hit is taken before any state changes and reused for TryActivateSection
            // further down.
            if (!native.TryFindReviewContextHit(out NativeViewer.ReviewContextHit section))
                throw new InvalidDataException("Werkstandtest kon geen zichtbaar doorsnedevlak vinden.");
            // The sum counts indices per category, so a model can qualify with duplicates that
            // Distinct later removes; with exactly three distinct indices nothing gets hidden.
            SemanticModelSummary? semantic = native.GetSemanticModels().FirstOrDefault(model =>
                    model.HasSemantics && model.Storeys.SelectMany(storey => storey.Categories).Sum(category => category.LocalIndices.Count) >= 4)
                ?? throw new InvalidDataException("Werkstandtest heeft één v3-model met minstens vier elementen nodig.");
            // At most twelve distinct indices are used: with twelve, the last three are selected
            // and the first nine hidden; with four, three are selected and one hidden.
            int[] allElements = semantic.Storeys.SelectMany(storey => storey.Categories)
                .SelectMany(category => category.LocalIndices).Distinct().Take(12).ToArray();
            int[] selected = allElements.TakeLast(Math.Min(3, allElements.Length)).ToArray();
            int[] hidden = allElements.Take(allElements.Length - selected.Length).ToArray();
            // Only the non-selected elements of that model slot are hidden; the selection is then
            // replaced and isolated, and the saved selection and isolation sets are later expected
            // to have selected.Length members.
            native.SetElementsVisible(semantic.ModelSlot, hidden, false);
            NativeViewer.ElementKey[] selectedKeys = selected.Select(localIndex =>
                new NativeViewer.ElementKey(semantic.ModelSlot, localIndex)).ToArray();
            native.ReplaceSelection(selectedKeys);
            native.ToggleIsolate();
            native.SetStandardView(NativeViewer.StandardView.Right);
            native.SetOrthographic(true);
            // Activation is skipped when a section is already active; otherwise the earlier hit
            // must be accepted.
            if (!native.SectionActive && !native.TryActivateSection(section))
                throw new InvalidDataException("Werkstandtest kon geen geldig doorsnedevlak kiezen.");
            // SystemType is preferred when available; expectedMode is the lower-cased enum name,
            // for example "systemtype", which the saved Color.Mode must match.
            NativeViewer.ColorMode mode = native.SystemTypeColorModeAvailable
                ? NativeViewer.ColorMode.SystemType : NativeViewer.ColorMode.Discipline;
            string expectedMode = mode.ToString().ToLowerInvariant();
            native.SetColorMode(mode);

            // Drie canoniek verschillende meetstanden: vlak, lege lijn en
            // vrije 3D-lijn. Geen visuele identiteit, metadata, producthit of
            // bestaande selectie mag voor deze test instorten tot dezelfde set.
            Vector3 anchor = section.Point;
            // The three offsets give a nearly flat line, a nearly vertical line and a forced 3D
            // line, so the check after reload expects three measurements with exactly one Force3D.
            if (!(native.AddMeasurementForTest(anchor, anchor + new Vector3(2f, 0.5f, 0.02f), false)
                && native.AddMeasurementForTest(anchor, anchor + new Vector3(0.01f, 0.01f, 2f), false)
                && native.AddMeasurementForTest(anchor, anchor + new Vector3(1f, 1f, 1f), force3D: true)))
                throw new InvalidDataException("Werkstandtest kon de drie maatvoeringen niet opbouwen.");

            // expected is the reference snapshot that the reloaded file and the restored viewer
            // are compared against.
            GalnetraWorkstand expected = native.CaptureWorkstand();
            string[] sourcePaths = _nativeSources.Select(source => source.Artifact.GalnetraPath).ToArray();
            // saveMs covers only the session write, not the reload.
            Stopwatch save = Stopwatch.StartNew();
            await Task.Run(() => NativeIfcService.WriteSessionGalnetra(
                sessionPath, sourcePaths, expected));
            save.Stop();
            BrivatoScene restoredFile = await Task.Run(() => BrivatoScene.Load(sessionPath));
            GalnetraWorkstand? restoredWorkstand = restoredFile.Workstand;
            // Besides counts, SequenceEqual requires the reloaded model keys in the same order as
            // in the captured workstand.
            bool formatValid = restoredFile.Models.Count == expected.Models.Count
                && restoredWorkstand is not null && restoredFile.WorkstandWarning is null
                && restoredWorkstand.SelectionSet?.Count == selected.Length
                && restoredWorkstand.IsolationSet?.Count == selected.Length
                && restoredWorkstand.Measurements?.Count == 3
                && restoredWorkstand.Measurements.Count(measurement => measurement.Force3D) == 1
                && restoredWorkstand.Color?.Mode == expectedMode
                && restoredFile.Models.Select(model => model.SessionModelKey).SequenceEqual(
                    expected.Models.Select(model => model.Key));
            // This is -1 when no workstand was read; the final verdict needs a positive value, so
            // at least one model must carry visibility bits.
            int visibilityBytes = restoredWorkstand?.Models.Sum(model => model.VisibilityBits?.Length ?? 0) ?? -1;
            // Everything is unloaded and the wait for zero models finishes first, so the restore
            // starts from an empty viewer.
            _nativeSources.Clear();
            ApplyNativeSession(false, false);
            await WaitForRuntimeSessionAsync(0, true);
            NativeSessionSource restoreSource = await PrepareNativeSourceAsync(sessionPath, 0, 1, null, CancellationToken.None);
            testSources.Add(restoreSource);
            _nativeSources.Add(restoreSource);
            ApplyNativeSession(true, false);
            await WaitForRuntimeSessionAsync(
                restoreSource.Models.Count, true);
            // The restored workstand is compared against expected over expected.Models.Count
            // models.
            GalnetraWorkstandRestoreResult restore = native.RestoreWorkstand(restoreSource.Workstand);
            GalnetraWorkstand actual = native.CaptureWorkstand();
            bool roundtripEqual = WorkstandsEquivalent(expected, actual, expected.Models.Count);
            bool multiSelectionRestored = native.SelectionCount == selected.Length
                && actual.SelectionSet?.Count == selected.Length
                && actual.IsolationSet?.Count == selected.Length && native.IsolateActive;
            bool measurementsRestored = native.MeasurementCount == 3
                && actual.Measurements?.Count == 3;
            // Onbekende inhoud verandert één kleurmodus; alle modellen blijven
            // geladen en alleen deze eigen afzonderlijke kleurstaat valt veilig terug.
            restoredWorkstand!.Color.Mode = "unknown-test-mode";
            GalnetraWorkstandRestoreResult unknownModeRestore = native.RestoreWorkstand(restoredWorkstand);
            // The restore must still apply, warn about the colour mode, and keep every model
            // loaded.
            bool unknownModeFailOpen = unknownModeRestore.Applied
                && unknownModeRestore.Warnings.Any(warning =>
                    warning.Contains("kleurmodus", StringComparison.OrdinalIgnoreCase))
                && native.ModelCount == restoreSource.Models.Count;
            restoredWorkstand.Color.Mode = expectedMode;
            // The viewer's colour mode is set back so the next capture holds the expected mode.
            native.SetColorMode(mode);

            // The same session file is added as a second source without restoring its workstand;
            // the earlier view must stay equivalent, with extra models allowed.
            GalnetraWorkstand beforeExisting = native.CaptureWorkstand();
            NativeSessionSource existingSource = await PrepareNativeSourceAsync(sessionPath, 0, 1, null, CancellationToken.None);
            testSources.Add(existingSource);
            _nativeSources.Add(existingSource);
            ApplyNativeSession(false, false);
            await WaitForRuntimeSessionAsync(
                restoreSource.Models.Count + existingSource.Models.Count,
                true);
            GalnetraWorkstand afterAdd = native.CaptureWorkstand();
            bool existingStatePreserved = WorkstandsEquivalent(
                beforeExisting, afterAdd, beforeExisting.Models.Count, allowAdditionalModels: true);
            // The second copy is unloaded again but stays in testSources for cleanup.
            _nativeSources.Remove(existingSource);
            ApplyNativeSession(false, false);
            await WaitForRuntimeSessionAsync(
                restoreSource.Models.Count, true);

            // Negatieve artefacttests: corrupte copy naast dezelfde bron-GALNETRA;
            // odd visibility blijft FormatValid maar staat id-mapping niet toe.
            CreateCorruptWorkstandCopy(sessionPath, corruptPath);
            BrivatoScene corrupt = await Task.Run(() => BrivatoScene.Load(corruptPath));
            bool corruptFailOpen = corrupt.Models.Count == restoredFile.Models.Count
                && corrupt.Workstand is null
                && !string.IsNullOrWhiteSpace(corrupt.WorkstandWarning);
            // Overlapping visibility keeps the workstand but must raise a file warning and a read
            // warning on at least one model; the missing-digest copy below is checked the same
            // way.
            CreateOverlappingVisibilityCopy(sessionPath, overlapPath);
            BrivatoScene overlapped = await Task.Run(() => BrivatoScene.Load(overlapPath));
            bool overlapFailOpen = overlapped.Models.Count == restoredFile.Models.Count
                && overlapped.Workstand is not null
                && !string.IsNullOrWhiteSpace(overlapped.WorkstandWarning)
                && overlapped.Workstand.Models.Any(model => !string.IsNullOrWhiteSpace(model.ReadWarning));
            CreateMissingDigestCopy(sessionPath, missingDigestPath);
            BrivatoScene missingDigest = await Task.Run(() => BrivatoScene.Load(missingDigestPath));
            bool missingDigestFailOpen = missingDigest.Models.Count == restoredFile.Models.Count
                && missingDigest.Workstand is not null
                && !string.IsNullOrWhiteSpace(missingDigest.WorkstandWarning)
                && missingDigest.Workstand.Models.Any(model => !string.IsNullOrWhiteSpace(model.ReadWarning));
            // The selection is made one larger than the total element count; Math.Max(0, ...)
            // keeps negative counts from lowering it, so models with 40 and 60 elements give 101.
            // The workstand must then be dropped with a warning.
            CreateOversizedSelectionCopy(sessionPath, oversizedSelectionPath,
                restoredFile.Models.Sum(model => Math.Max(0, model.ElementCount)) + 1);
            BrivatoScene oversized = await Task.Run(() => BrivatoScene.Load(oversizedSelectionPath));
            bool oversizedFailOpen = oversized.Models.Count == restoredFile.Models.Count
                && oversized.Workstand is null
                && !string.IsNullOrWhiteSpace(oversized.WorkstandWarning);

            // BRIVATO_WORKSTANDTEST_CYCLES is clamped to 1..5, so "9" gives 5 and "0" gives 1;
            // unset or non-numeric values give 5.
            int cycles = int.TryParse(Environment.GetEnvironmentVariable("BRIVATO_WORKSTANDTEST_CYCLES"), out int cycleValue)
                ? Math.Clamp(cycleValue, 1, 5) : 5;
            string cycleInput = sessionPath;
            bool cyclesValid = true;
            JsonArray cycleTimings = [];
            // Each cycle writes actual with the previous output as its only source, chaining the
            // files; the &= keeps cyclesValid false after any failed cycle.
            for (int cycle = 1; cycle <= cycles; cycle++)
            {
                string cycleOutput = Path.Combine(workDir, $"cycle-{cycle}.galnetra");
                Stopwatch timer = Stopwatch.StartNew();
                await Task.Run(() => NativeIfcService.WriteSessionGalnetra(
                    cycleOutput, [cycleInput], actual));
                timer.Stop();
                BrivatoScene loaded = await Task.Run(() => BrivatoScene.Load(cycleOutput));
                cyclesValid &= loaded.Models.Count == actual.Models.Count
                    && loaded.Workstand is not null && loaded.WorkstandWarning is null;
                cycleTimings.Add(timer.ElapsedMilliseconds);
                cycleInput = cycleOutput;
            }

            // The viewer is detached from the host window before the session file is overwritten
            // in place.
            await Task.Run(() => native.DetachFromHostWindow());
            BrivatoScene inPlace = await Task.Run(() =>
                GalnetraModelStore.XbimArtifactWriter.OverwriteSessionFileWithRollbackAsync(sessionPath, actual));
            bool inPlaceValid = inPlace.Models.Count == actual.Models.Count
                && inPlace.Workstand is not null && inPlace.WorkstandWarning is null;
            // Any file in workDir matching ".*.tmp" after the writes fails the check.
            bool atomicCleanupValid = Directory.GetFiles(workDir, ".*.tmp").Length == 0;
            // ok requires every check, plus a restore that applied with zero warnings and a
            // positive visibility byte count.
            bool ok = formatValid && visibilityBytes > 0
                && restore.Applied && restore.Warnings.Count == 0
                && roundtripEqual && multiSelectionRestored && measurementsRestored
                && existingStatePreserved
                && corruptFailOpen && overlapFailOpen && missingDigestFailOpen
                && oversizedFailOpen && unknownModeFailOpen
                && cyclesValid && inPlaceValid && atomicCleanupValid;
            result["ok"] = ok;
            result["models"] = expected.Models.Count;
            result["elements"] = expected.Models.Sum(model => model.ElementCount);
            result["instances"] = runtime.TotalInstances;
            result["saveMs"] = save.ElapsedMilliseconds;
            result["visibilityBytes"] = visibilityBytes;
            result["formatValid"] = formatValid;
            result["restoreApplied"] = restore.Applied;
            result["restoreWarnings"] = string.Join(" | ", restore.Warnings);
            result["roundtripEqual"] = roundtripEqual;
            result["multiSelectionMembers"] = selected.Length;
            result["multiSelectionRestored"] = multiSelectionRestored;
            result["measurementsRestored"] = measurementsRestored;
            result["measurementCount"] = actual.Measurements?.Count ?? 0;
            result["colorModeRoundtrip"] = actual.Color?.Mode == expectedMode;
            result["expectedColorMode"] = expectedMode;
            result["unknownColorModeFailOpen"] = unknownModeFailOpen;
            result["addPreservedExistingView"] = existingStatePreserved;
            result["corruptWorkstandFailOpen"] = corruptFailOpen;
            result["corruptWarning"] = corrupt.WorkstandWarning;
            result["overlappingVisibilityFailOpen"] = overlapFailOpen;
            result["overlapWarning"] = overlapped.WorkstandWarning;
            result["missingDigestFailOpen"] = missingDigestFailOpen;
            result["missingDigestWarning"] = missingDigest.WorkstandWarning;
            result["oversizedSelectionFailOpen"] = oversizedFailOpen;
            result["oversizedSelectionWarning"] = oversized.WorkstandWarning;
            result["cyclesValid"] = cyclesValid;
            result["inPlaceOverwriteValid"] = inPlaceValid;
            result["cycleWriteMs"] = cycleTimings;
            // The flag is inverted, so true reports that temporary files were left behind.
            result["atomicTempFilesLeft"] = !atomicCleanupValid;
        }
        catch (Exception ex)
        {
            result["ok"] = false;
            // The full exception text, including the stack trace, goes into the report.
            result["error"] = ex.ToString();
        }
        finally
        {
            // Sources are unloaded before cleanup; errors while waiting for zero models are
            // swallowed so cleanup and the report still happen.
            _nativeSources.Clear();
            ApplyNativeSession(false, false);
            try { await WaitForRuntimeSessionAsync(0, true); }
            catch { }
            // Sources are de-duplicated by Id, so each one is cleaned up once.
            CleanupOwnedArtifacts(testSources.DistinctBy(source => source.Id));
            string resultPath = Path.Combine(workDir, "workstand.json");
            // The indented report goes to workstand.json in workDir, and the application then
            // shuts down, so this method ends the run.
            await File.WriteAllTextAsync(resultPath, result.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            System.Windows.Application.Current.Shutdown();
        }
    }
}
