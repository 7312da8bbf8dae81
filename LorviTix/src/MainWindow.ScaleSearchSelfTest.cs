/*
 * Runs a one-shot scale self-test of the native viewer and writes the results as JSON. The spec
 * string gives the source files and an output path. The sources are prepared and loaded as a
 * single native session. The test then times the semantic tree fetch, a no-hit search, a
 * 1000-element visibility toggle and a 10000-element batch selection with isolate, hide and
 * show-all, comparing diagnostics snapshots taken around each step. Whether it passes or fails,
 * the finally block tears the session down, deletes the prepared artifacts, writes the log and
 * shuts the application down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.ModelGeometry.Scene;

namespace LorviTix;

public partial class MainWindow
{
    private async Task RunScaleSearchTestAsync(string spec)
    {
        // The last '|' splits sources from output, so "a.ifc;b.ifc|D:\r.json" gives sources
        // "a.ifc;b.ifc" and output "D:\r.json". Without a '|', the whole spec is taken as sources
        // and the default output path is used.
        var separator = spec.LastIndexOf('|');
        var sourceSpec = separator >= 0 ? spec[..separator] : spec;
        var output = separator >= 0 ? spec[(separator + 1)..] : @"C:\temp\scale-search.json";
        // Blank entries are dropped and entries are trimmed, so "a.ifc; ;b.ifc" yields two paths.
        var paths = sourceSpec.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var log = new JsonObject { ["sources"] = string.Join(';', paths) };
        // Declared outside the try so the finally block can clean up whatever sources were
        // prepared before a failure.
        var prepared = new List<NativeSessionSource>();
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        statusText.Visibility = Visibility.Collapsed;
        try
        {
            // An empty list or any missing file throws here, and the catch block records it as a
            // failed run.
            if (paths.Length == 0 || paths.Any(path => !File.Exists(path)))
            {
                throw new FileNotFoundException("Alle schaaltestbronnen moeten bestaan.");
            }
            for (var sourceIndex = 0; sourceIndex < paths.Length; sourceIndex++)
            {
                // Sources are prepared one at a time, passing each one's index and the total
                // count.
                prepared.Add(await PrepareNativeSourceAsync(
                    paths[sourceIndex], sourceIndex, paths.Length, null,
                    CancellationToken.None));
            }
            _nativeSources.Clear();
            _nativeSources.AddRange(prepared);
            ApplyNativeSession(true);
            // Waits until the session reports as many models as the prepared sources contain; the
            // result is checked later for CPU-side render bytes.
            var loaded = await WaitForRuntimeSessionAsync(prepared.Sum(source => source.Models.Count), true);
            var treeTimer = Stopwatch.StartNew();
            var models = await native.GetSemanticModelsAsync();
            treeTimer.Stop();
            var elementCount = models.Sum(model => model.ElementCount);

            var searchTimer = Stopwatch.StartNew();
            // The search is started but not awaited yet, so the delay below runs while the search
            // is in flight.
            var searchTask = native.SearchElementsAsync("__brivato_no_match_7f4e51a9__", 251);
            var heartbeatTimer = Stopwatch.StartNew();
            // If the search blocked this thread, this 50 ms delay would finish late; the heartbeat
            // check allows up to 250 ms.
            await Task.Delay(50);
            heartbeatTimer.Stop();
            var noHitResults = await searchTask;
            searchTimer.Stop();

            // Throws if no model has elements, which ends the run as a failure through the catch
            // block.
            var first = models.First(model => model.ElementCount > 0);
            // Takes local indices 0 to min(1000, count) - 1; a model with 600 elements gives
            // indices 0..599.
            var indices = Enumerable.Range(0, Math.Min(1000, first.ElementCount)).ToArray();
            var beforeInteraction = native.GetInteractionDiagnostics();
            var toggleTimer = Stopwatch.StartNew();
            native.SetElementsVisible(first.ModelSlot, indices, false);
            // `hidden` is true only when the reported state equals false, and `restored` below
            // only when it equals true.
            var hidden = native.ElementsVisibleState(first.ModelSlot, indices) == false;
            native.SetElementsVisible(first.ModelSlot, indices, true);
            var restored = native.ElementsVisibleState(first.ModelSlot, indices) == true;
            toggleTimer.Stop();
            // Waits for the toggle's state upload, so the selection baseline taken below does not
            // include it.
            await WaitForStateUploadAsync(beforeInteraction.StateTextureUploads);

            // Gathers up to 10000 keys from models with semantics. Distinct stops an index listed
            // under several storeys or categories from being added twice, and elements without a
            // GUID are skipped.
            var selectionKeys = new List<NativeViewer.ElementKey>(10000);
            foreach (var model in models.Where(model => model.HasSemantics))
            {
                foreach (var localIndex in model.Storeys
                             .SelectMany(storey => storey.Categories)
                             .SelectMany(category => category.LocalIndices)
                             .Distinct())
                {
                    var summary = native.GetElementSummary(model.ModelSlot, localIndex);
                    if (summary is not null && !string.IsNullOrWhiteSpace(summary.Guid))
                    {
                        selectionKeys.Add(new NativeViewer.ElementKey(
                            model.ModelSlot,
                            localIndex,
                            summary.Guid));
                        if (selectionKeys.Count == 10000) break;
                    }
                }
                // Exits the outer loop once the inner loop has hit the 10000 cap.
                if (selectionKeys.Count == 10000) break;
            }
            var resourcesBeforeSelection = native.GetRuntimeSessionDiagnostics();
            var interactionBeforeSelection = native.GetInteractionDiagnostics();
            var selectionTimer = Stopwatch.StartNew();
            // Only ReplaceSelection itself is timed; the state upload it triggers is waited for
            // separately.
            var selectedCount = native.ReplaceSelection(selectionKeys);
            selectionTimer.Stop();
            var interactionAfterSelection = await WaitForStateUploadAsync(
                interactionBeforeSelection.StateTextureUploads);
            // Isolation is toggled on the new selection, and the workstand captured afterwards
            // should hold both sets at full size.
            native.ToggleIsolate();
            var interactionAfterIsolation = await WaitForStateUploadAsync(
                interactionAfterSelection.StateTextureUploads);
            var workstand = native.CaptureWorkstand();
            var resourcesAfterSelection = native.GetRuntimeSessionDiagnostics();
            // HideSelection's returned count is checked against the key count, and each model
            // slot's elements must then report hidden.
            var selectedHidden = native.HideSelection();
            var filteredHidden = selectionKeys.GroupBy(key => key.ModelSlot).All(group =>
                native.ElementsVisibleState(
                    group.Key,
                    [.. group.Select(key => key.LocalIndex)]) == false);
            // After ShowAll, every selected element must report visible again.
            native.ShowAll();
            var filteredRestored = selectionKeys.GroupBy(key => key.ModelSlot).All(group =>
                native.ElementsVisibleState(
                    group.Key,
                    [.. group.Select(key => key.LocalIndex)]) == true);
            // The batch step is valid only if every count matches and, after ShowAll, nothing is
            // selected and isolation is off. GPU object counts must not change, selection and
            // isolation must each add exactly one state upload, and draw calls and state texture
            // bytes must stay constant.
            var batchSelectionStateValid =
                selectedCount == selectionKeys.Count
                && workstand.SelectionSet?.Count == selectionKeys.Count
                && workstand.IsolationSet?.Count == selectionKeys.Count
                && selectedHidden == selectionKeys.Count
                && filteredHidden
                && filteredRestored
                && native.SelectionCount == 0
                && !native.IsolateActive
                && resourcesBeforeSelection.GpuResourceObjectCount
                    == resourcesAfterSelection.GpuResourceObjectCount
                && interactionAfterSelection.StateTextureUploads
                    == interactionBeforeSelection.StateTextureUploads + 1
                && interactionAfterIsolation.StateTextureUploads
                    == interactionAfterSelection.StateTextureUploads + 1
                && interactionBeforeSelection.DrawCalls == interactionAfterSelection.DrawCalls
                && interactionAfterSelection.DrawCalls == interactionAfterIsolation.DrawCalls
                && interactionBeforeSelection.StateTextureBytes
                    == interactionAfterSelection.StateTextureBytes
                && interactionAfterSelection.StateTextureBytes
                    == interactionAfterIsolation.StateTextureBytes;

            var heartbeatResponsive = heartbeatTimer.ElapsedMilliseconds < 250;
            // Requires at least 250000 elements, zero search hits, a responsive heartbeat, tree
            // fetch and search each under 10 s, and a toggle that both hid and restored.
            var passed = elementCount >= 250000
                && noHitResults.Count == 0
                && heartbeatResponsive
                && searchTimer.ElapsedMilliseconds < 10000
                && treeTimer.ElapsedMilliseconds < 10000
                && hidden
                && restored;
            // Requires exactly 10000 keys, selection under 2 s, and no CPU-side render geometry
            // left after loading.
            var batchPassed = batchSelectionStateValid
                && selectionKeys.Count == 10000
                && selectionTimer.ElapsedMilliseconds < 2000
                && loaded.CpuRenderGeometryBytes == 0;
            log["ok"] = passed && batchPassed;
            log["elements"] = elementCount;
            log["models"] = models.Count;
            log["semanticTreeMs"] = treeTimer.ElapsedMilliseconds;
            log["fullPropertySearchMs"] = searchTimer.ElapsedMilliseconds;
            log["uiHeartbeatMsDuringSearch"] = heartbeatTimer.ElapsedMilliseconds;
            log["uiResponsiveDuringSearch"] = heartbeatResponsive;
            log["noHitResults"] = noHitResults.Count;
            log["toggle1000Ms"] = toggleTimer.ElapsedMilliseconds;
            log["toggleHidden"] = hidden;
            log["toggleRestored"] = restored;
            log["batchSelectionTarget"] = selectionKeys.Count;
            log["batchSelectionApplied"] = selectedCount;
            log["batchSelectionMs"] = selectionTimer.ElapsedMilliseconds;
            log["batchSelectionStateValid"] = batchSelectionStateValid;
            // Each upload figure is a delta between snapshots, so 1 is the expected value in both.
            log["stateUploadsForBatchSelection"] =
                interactionAfterSelection.StateTextureUploads
                - interactionBeforeSelection.StateTextureUploads;
            log["stateUploadsForIsolation"] =
                interactionAfterIsolation.StateTextureUploads
                - interactionAfterSelection.StateTextureUploads;
            log["drawCallsBeforeSelection"] = interactionBeforeSelection.DrawCalls;
            log["drawCallsAfterSelection"] = interactionAfterSelection.DrawCalls;
            log["drawCallsAfterIsolation"] = interactionAfterIsolation.DrawCalls;
            log["stateTextureBytes"] = interactionAfterIsolation.StateTextureBytes;
            log["gpuResourcesStableDuringSelection"] =
                resourcesBeforeSelection.GpuResourceObjectCount
                == resourcesAfterSelection.GpuResourceObjectCount;
            log["cpuRenderBytesAfterUpload"] = loaded.CpuRenderGeometryBytes;
        }
        catch (Exception ex)
        {
            // All metrics are written only after every check has run, so a failed run logs just
            // the sources, ok and the full exception text.
            log["ok"] = false;
            log["error"] = ex.ToString();
        }
        finally
        {
            _nativeSources.Clear();
            // Release the mapped workspace before its backing files are removed.
            ApplyNativeSession(false);
            // Waits for the session to report zero models. Any error here is swallowed so that
            // cleanup, log writing and shutdown still happen.
            try { await WaitForRuntimeSessionAsync(0, true); } catch { }
            CleanupOwnedArtifacts(prepared);
            // Creates the output folder if needed, falling back to "." when the full path has no
            // parent directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".");
            await File.WriteAllTextAsync(output, log.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Shuts the application down after the log is written, whatever the outcome.
            Application.Current.Shutdown();
        }
    }
}
