/*
 * Runs two headless self-tests of the native viewer, each of which writes a JSON report and then
 * shuts the application down; a third helper injects an undo or redo keystroke. The tree test
 * loads one file, polls on a timer until the native view returns a model tree, and then dumps
 * tree, property, geometry and node diagnostics. The session test repeatedly puts sources into
 * _nativeSources, applies the session and waits on runtime diagnostics after each change. It then
 * federates two sources to check slots, selection, visibility and replacement, and records memory
 * after each removal. Both tests touch WPF controls, so they run on the dispatcher thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// The spec is "source|output"; without a '|' the report goes to the default temp path. The
    /// native view is shown and the web view hidden before loading.
    /// </summary>
    private void RunTreeTest(string spec)
    {
        var parts = spec.Split('|');
        var src = parts[0];
        var outJson = parts.Length > 1 ? parts[1] : @"C:\temp\treetest.json";
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        try
        {
            var extension = Path.GetExtension(src).ToLowerInvariant();
            // IFC inputs go through NativeIfcService.LoadOrConvert, and every other extension is
            // read as raw bytes. Because of ToLowerInvariant, ".IFC" also takes the IFC route.
            var bytes = extension is ".ifc" or ".ifczip"
                ? NativeIfcService.LoadOrConvert(src)
                : File.ReadAllBytes(src);
            native.OpenBytes(bytes, Path.GetFileNameWithoutExtension(src));
        }
        catch (Exception ex)
        {
            // A failed load still produces a report, with ok=false and the exception text. The
            // return means the polling timer is never started.
            File.WriteAllText(outJson, JsonSerializer.Serialize(new { ok = false, error = ex.ToString() }));
            Application.Current.Shutdown();
            return;
        }

        // Polls every 200 ms for up to 100 ticks, which is about 20 seconds. It stops early once
        // the tree string is longer than 10 characters, that is, once something beyond an empty or
        // near-empty tree came back.
        var tries = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) =>
        {
            tries++;
            var tree = native.DebugModelTree();
            if (tree.Length > 10 || tries >= 100)
            {
                timer.Stop();
                // The first property name found in the tree is used as the query for both the
                // property dump and the geometry audit.
                var q = FirstPropertyQuery(tree);
                var props = q.Length == 0
                    ? ""
                    : native.QueryElementProps($"\"{q}\"");
                // The report is assembled by splicing the raw JSON strings returned by the native
                // debug methods. Only propsError is escaped, and backslashes are doubled before
                // quotes are escaped, so the backslashes added for quotes are not doubled again.
                // The geometry audit gets "all" when no query name was found, and the quoted name
                // otherwise.
                File.WriteAllText(outJson, $"{{\"tree\":{tree},\"props\":{props},\"propsCls\":\"{native.LastPropsClass}\",\"propsError\":\"{native.LastPropsError.Replace("\\","\\\\").Replace("\"","\\\"")}\",\"geo\":{native.DebugGeoAudit(string.IsNullOrEmpty(q) ? "all" : $"\"{q}\"")},\"nodeCounts\":{native.DebugNodeCounts()},\"modelGeo\":{native.DebugModelGeometry()}}}");
                Application.Current.Shutdown();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Expects a JSON array of node objects, each optionally carrying a "p" object. For
    /// [{"p":{"id":1,"Name":"x"}}] the result is "Name", because "id" is too short.
    /// </summary>
    private static string FirstPropertyQuery(string json) {
        // Eerste eigenschapsnaam van minstens drie tekens in de boom
        if (string.IsNullOrWhiteSpace(json)) return "";
        // Any parse failure, including a root that is not an array, is swallowed, and the method
        // falls through to the empty result.
        try {
            using var doc = JsonDocument.Parse(json);
            foreach (var n in doc.RootElement.EnumerateArray()) {
                if (n.TryGetProperty("p", out var pr) && pr.ValueKind == JsonValueKind.Object)
                    foreach (var p in pr.EnumerateObject()) if (p.Name.Length >= 3) return p.Name;
            }
        } catch {}
        return "";
    }

    /// <summary>
    /// LastIndexOf is used so that only the final '|' separates the output path. For example,
    /// "a.ifc;b.ifc|out.json" gives the sources "a.ifc;b.ifc" and the output "out.json".
    /// </summary>
    private async Task RunSessionTestAsync(string spec)
    {
        var separator = spec.LastIndexOf('|');
        var sourcesSpec = separator >= 0 ? spec[..separator] : spec;
        var output = separator >= 0 ? spec[(separator + 1)..] : @"C:\temp\sessiontest.json";
        // Entries are trimmed and empty ones dropped, so " a.ifc ; ;b.ifc" becomes
        // ["a.ifc","b.ifc"].
        var paths = sourcesSpec.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var log = new JsonObject { ["sources"] = string.Join(";", paths) };
        var cycles = new JsonArray();
        log["cycles"] = cycles;
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        statusText.Visibility = Visibility.Collapsed;
        try
        {
            // Thrown errors land in the catch below, which marks the report ok=false; the finally
            // block still writes the report.
            if (paths.Length == 0 || paths.Any(path => !File.Exists(path)))
                throw new FileNotFoundException("Geef minimaal één bestaand GALNETRA-bestand op.");

            var emptyMemory = new List<long>();
            var managedMemory = new List<long>();
            // Memory samples are also grouped per source path, case-insensitively, so repeated
            // loads of the same file can be compared with one another.
            var privateMemoryBySource = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
            var managedMemoryBySource = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
            // allSlots collects distinct slot numbers, while allocatedSlotCount counts every slot
            // handed out. The two match only if no slot number is reused across cycles.
            var allSlots = new HashSet<int>();
            var allocatedSlotCount = 0;
            var diagnosticsOk = true;
            // An unparsable or missing value gives 5 cycles; otherwise the value is clamped, so
            // "3" becomes 5 and "50" becomes 20.
            var cycleCount = int.TryParse(Environment.GetEnvironmentVariable("BRIVATO_SESSIONTEST_CYCLES"), out var configuredCycles)
                ? Math.Clamp(configuredCycles, 5, 20)
                : 5;
            for (var cycle = 1; cycle <= cycleCount; cycle++)
            {
                // Sources are used round-robin: with two paths, cycles 1 to 5 use paths[0],
                // paths[1], paths[0], paths[1], paths[0].
                var cycleSource = paths[(cycle - 1) % paths.Length];
                var source = await PrepareNativeSourceAsync(cycleSource, 0, 1, null, CancellationToken.None);
                // Clearing first means the session holds only this cycle's source.
                _nativeSources.Clear();
                _nativeSources.Add(source);
                allocatedSlotCount += source.Models.Count;
                foreach (var payload in source.Models) allSlots.Add(payload.Slot);
                ApplyNativeSession(true, false);
                var loaded = await WaitForRuntimeSessionAsync(source.Models.Count);
                // Na het uploaden naar de GPU mag geen CPU-renderdata meer bewaard blijven.
                diagnosticsOk &= loaded.CpuRenderGeometryBytes == 0
                    && loaded.ActiveGpuModelCount == source.Models.Count;

                _nativeSources.Clear();
                ApplyNativeSession(false, false);
                // Waits until the runtime reports zero models before the artifact is deleted
                // below.
                var empty = await WaitForRuntimeSessionAsync(0);
                // Het owned artifact van de vrijgegeven generatie is nu volledig uit het runtime-pad.
                DeleteOwnedArtifact(source.Artifact);
                // Drops the last local reference so the collections below can reclaim the source.
                source = null!;
                // Collect, wait for finalizers, and collect again, so that objects released by
                // finalizers are also gone before memory is sampled.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                var privateMemory = Process.GetCurrentProcess().PrivateMemorySize64;
                // false is passed because a full collection has just run.
                var managedMemoryBytes = GC.GetTotalMemory(false);
                emptyMemory.Add(privateMemory);
                managedMemory.Add(managedMemoryBytes);
                if (!privateMemoryBySource.TryGetValue(cycleSource, out var sourcePrivate))
                    privateMemoryBySource[cycleSource] = sourcePrivate = new List<long>();
                if (!managedMemoryBySource.TryGetValue(cycleSource, out var sourceManaged))
                    managedMemoryBySource[cycleSource] = sourceManaged = new List<long>();
                sourcePrivate.Add(privateMemory);
                sourceManaged.Add(managedMemoryBytes);
                // After removal, no GPU models, CPU render bytes or GPU resource objects may
                // remain; any nonzero value clears diagnosticsOk for the rest of the run.
                diagnosticsOk &= empty.ActiveGpuModelCount == 0
                    && empty.CpuRenderGeometryBytes == 0
                    && empty.GpuResourceObjectCount == 0;
                cycles.Add(new JsonObject
                {
                    ["cycle"] = cycle,
                    ["source"] = Path.GetFileName(cycleSource),
                    ["loadedModels"] = loaded.ActiveGpuModelCount,
                    ["loadedInstances"] = loaded.TotalInstances,
                    ["cpuRenderBytesAfterUpload"] = loaded.CpuRenderGeometryBytes,
                    ["gpuResourcesLoaded"] = loaded.GpuResourceObjectCount,
                    ["gpuResourcesAfterRemove"] = empty.GpuResourceObjectCount,
                    ["privateMbAfterRemove"] = Math.Round(privateMemory / 1024d / 1024d, 1),
                    ["managedMbAfterRemove"] = Math.Round(managedMemoryBytes / 1024d / 1024d, 1)
                });
            }

            // With only one path, the second source is the same file prepared a second time.
            var first = await PrepareNativeSourceAsync(paths[0], 0, 2, null, CancellationToken.None);
            var second = await PrepareNativeSourceAsync(paths.Length > 1 ? paths[1] : paths[0], 1, 2, null, CancellationToken.None);
            _nativeSources.Clear();
            _nativeSources.Add(first);
            ApplyNativeSession(true, false);
            await WaitForRuntimeSessionAsync(first.Models.Count);
            var firstSlots = first.Models.Select(payload => payload.Slot).ToArray();
            var secondSlots = second.Models.Select(payload => payload.Slot).ToArray();
            // True only when the first source has at least one model and none of its models has
            // semantics.
            var retainedSourceIsV2 = first.Models.Count > 0
                && first.Models.All(payload => !payload.Model.HasSemantics);

            // Selects element 0 and isolates it; the check requires exactly one selected element
            // with isolation active.
            native.ProbeSelect(0);
            native.ToggleIsolate();
            var runtimeSelectionPrepared = native.SelectionCount == 1 && native.IsolateActive;

            _nativeSources.Add(second);
            ApplyNativeSession(false, false);
            var federated = await WaitForRuntimeSessionAsync(first.Models.Count + second.Models.Count);
            // B toevoegen laat A's selectie en isoleerstand overeind.
            var runtimeSelectionPreservedOnAdd = runtimeSelectionPrepared
                && native.SelectionCount == 1 && native.IsolateActive;
            native.ShowAll();

            // Selects element 0 of each source's first model in turn. After each selection, the
            // "Model" meta value must equal that payload's DisplayName, compared ordinally.
            var firstPayload = first.Models[0];
            var secondPayload = second.Models[0];
            var selectedA = native.ProbeSelectModelElement(firstPayload.Slot, 0);
            var selectedModelNameA = PropertyMetaValue("Model");
            var selectedB = native.ProbeSelectModelElement(secondPayload.Slot, 0);
            var selectedModelNameB = PropertyMetaValue("Model");
            var selectionShowsSourceModel = selectedA && selectedB
                && string.Equals(selectedModelNameA, firstPayload.DisplayName, StringComparison.Ordinal)
                && string.Equals(selectedModelNameB, secondPayload.DisplayName, StringComparison.Ordinal);
            var firstSlot = first.Models[0].Slot;
            var secondSlot = second.Models[0].Slot;
            // Hides only the first model and expects the second to stay visible. Visibility is
            // restored right after, so later steps start with both models shown.
            native.SetModelVisible(firstSlot, false);
            var crossModelVisibility = native.ElementsVisibleState(firstSlot) == false
                && native.ElementsVisibleState(secondSlot) == true;
            native.SetModelVisible(firstSlot, true);

            _nativeSources.Remove(first);
            ApplyNativeSession(false, false);
            var afterRemoveFirst = await WaitForRuntimeSessionAsync(second.Models.Count);
            DeleteOwnedArtifact(first.Artifact);
            // After A is removed, every slot of B must still appear among the semantic models, and
            // no slot of A may remain.
            var stableSlots = secondSlots.All(slot =>
            {
                return native.GetSemanticModels().Any(model => model.ModelSlot == slot);
            })
                            && !firstSlots.Any(slot =>
                            {
                                return native.GetSemanticModels().Any(model => model.ModelSlot == slot);
                            });

            // The replacement is prepared with B's slot array. The check below requires its models
            // to come back with exactly those slots, in the same order.
            var replacement = await PrepareNativeSourceAsync(paths[0], 0, 1, secondSlots, CancellationToken.None);
            // After A's removal the list holds only B, so index 0 replaces B.
            _nativeSources[0] = replacement;
            ApplyNativeSession(true, false);
            var afterReplace = await WaitForRuntimeSessionAsync(replacement.Models.Count);
            var replacementKeptSlots = replacement.Models.Select(payload => payload.Slot).SequenceEqual(secondSlots)
                && secondSlots.All(slot =>
            {
                return native.GetSemanticModels().Any(model => model.ModelSlot == slot);
            });
            DeleteOwnedArtifact(second.Artifact);

            _nativeSources.Clear();
            ApplyNativeSession(false, false);
            var final = await WaitForRuntimeSessionAsync(0);
            DeleteOwnedArtifact(replacement.Artifact);
            // Growth is measured from the first to the last empty-session sample, and is 0 when
            // there is only one sample.
            var emptyPrivateGrowthMb = emptyMemory.Count > 1 ? (emptyMemory[^1] - emptyMemory[0]) / 1024d / 1024d : 0d;
            var emptyManagedGrowthMb = managedMemory.Count > 1 ? (managedMemory[^1] - managedMemory[0]) / 1024d / 1024d : 0d;
            var maxPerSourcePrivateTailGrowthMb = LargestSampleGrowthMegabytes(privateMemoryBySource);
            var maxPerSourceManagedTailGrowthMb = LargestSampleGrowthMegabytes(managedMemoryBySource);
            // Requires at least five distinct slots, and no slot reuse across the load cycles.
            var monotoneSlots = allSlots.Count >= 5 && allSlots.Count == allocatedSlotCount;
            // The per-source growth values must stay below 64 MB of private memory and 32 MB of
            // managed memory.
            var memoryStable = maxPerSourcePrivateTailGrowthMb < 64d && maxPerSourceManagedTailGrowthMb < 32d;
            // The report passes only if every check holds and the final session has no GPU models
            // or resources left.
            var ok = diagnosticsOk && stableSlots && replacementKeptSlots && monotoneSlots && crossModelVisibility
                    && retainedSourceIsV2 && runtimeSelectionPreservedOnAdd && selectionShowsSourceModel
                    && final.ActiveGpuModelCount == 0 && final.GpuResourceObjectCount == 0
                    && memoryStable;
            log["federatedModels"] = federated.ActiveGpuModelCount;
            log["modelsAfterRemoveA"] = afterRemoveFirst.ActiveGpuModelCount;
            log["stableSlotsAfterRemove"] = stableSlots;
            log["modelsAfterReplace"] = afterReplace.ActiveGpuModelCount;
            log["replacementKeptSlots"] = replacementKeptSlots;
            log["crossModelVisibilityIndependent"] = crossModelVisibility;
            log["retainedSourceIsV2"] = retainedSourceIsV2;
            log["runtimeSelectionPrepared"] = runtimeSelectionPrepared;
            log["runtimeSelectionPreservedOnAdd"] = runtimeSelectionPreservedOnAdd;
            log["selectionModelA"] = selectedModelNameA;
            log["selectionModelB"] = selectedModelNameB;
            log["selectionShowsSourceModel"] = selectionShowsSourceModel;
            log["monotoneSlots"] = monotoneSlots;
            log["emptyPrivateGrowthMb"] = Math.Round(emptyPrivateGrowthMb, 1);
            log["emptyManagedGrowthMb"] = Math.Round(emptyManagedGrowthMb, 1);
            log["memoryStabilityBasis"] = "laatste twee verwijderingen per bronmodel";
            log["maxPerSourcePrivateTailGrowthMb"] = Math.Round(maxPerSourcePrivateTailGrowthMb, 1);
            log["maxPerSourceManagedTailGrowthMb"] = Math.Round(maxPerSourceManagedTailGrowthMb, 1);
            log["memoryStable"] = memoryStable;
            log["finalGpuResources"] = final.GpuResourceObjectCount;
            log["ok"] = ok;
        }
        catch (Exception ex)
        {
            log["ok"] = false;
            log["error"] = ex.ToString();
        }
        finally
        {
            // Creates the output folder if needed, falling back to "." when the full path has no
            // directory part. Being in finally, the report is written and the app shut down even
            // after a failure or timeout.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".");
            await File.WriteAllTextAsync(output, log.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Polls every 50 ms for up to 600 attempts, which is about 30 seconds. It needs both the GPU
    /// model count and the payload count to equal expectedModels. For a nonzero target it also
    /// waits for the CPU render bytes to reach zero, unless waitForCpuRenderRelease is false.
    /// </summary>
    private async Task<RuntimeSessionDiagnostics> WaitForRuntimeSessionAsync(int expectedModels, bool waitForCpuRenderRelease = true)
    {
        for (var attempt = 0; attempt < 600; attempt++)
        {
            await Task.Delay(50);
            var diagnostics = native.GetRuntimeSessionDiagnostics();
            if (diagnostics.ActiveGpuModelCount == expectedModels && diagnostics.ActivePayloadCount == expectedModels
                && (expectedModels == 0 || !waitForCpuRenderRelease || diagnostics.CpuRenderGeometryBytes == 0))
                return diagnostics;
        }

        // The counts are read once more so the timeout message shows the last observed GPU and
        // payload numbers.
        var last = native.GetRuntimeSessionDiagnostics();
        throw new TimeoutException($"Runtime-sessie bereikte {expectedModels} modellen niet (GPU={last.ActiveGpuModelCount}, payloads={last.ActivePayloadCount}).");
    }

    /// <summary>
    /// Uses keybd_event to press the modifiers first, then press and release the key, and finally
    /// release the modifiers in reverse order. The Shift press and release happen only for redo.
    /// </summary>
    private static void SendHistoryShortcut(bool redo)
    {
        keybd_event(VirtualKeyControl, 0, 0, 0);
        if (redo) keybd_event(VirtualKeyShift, 0, 0, 0);
        keybd_event(VirtualKeyZ, 0, 0, 0);
        keybd_event(VirtualKeyZ, 0, KeyEventKeyUp, 0);
        if (redo) keybd_event(VirtualKeyShift, 0, KeyEventKeyUp, 0);
        keybd_event(VirtualKeyControl, 0, KeyEventKeyUp, 0);
    }
}
