/*
 * Test helpers for the main window, in three groups: comparing two saved workstands, building
 * deliberately altered copies of a saved GALNETRA file, and running a scripted product/draw check
 * against the native viewer. The comparison methods compare camera, section, colour mode,
 * per-model visibility bits, measurements, and selection and isolation references, and stop at the
 * first difference. Each copy helper reads the JSON header at offset 12, using the length stored
 * at offset 8, and edits one field. It then writes a new header and copies the binary payload
 * after it byte for byte. The draw test writes a JSON log and always shuts the application down.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Compares only the first modelCount models of each workstand and returns false at the first
    /// difference it finds. Camera and section values are compared with NearlyEqual. Flags, strings
    /// and counts must match exactly.
    /// </summary>
    private static bool WorkstandsEquivalent(
        GalnetraWorkstand expected,
        GalnetraWorkstand actual,
        int modelCount,
        bool allowAdditionalModels = false)
    {
        // If either side lacks a camera or a section, the workstands are not equivalent, even when
        // both sides lack the same block.
        if (expected.Camera is null || actual.Camera is null ||
            expected.Section is null || actual.Section is null)
        {
            return false;
        }

        // A missing colour block counts as mode "material", so a workstand without it equals one
        // that states "material" explicitly.
        if (!string.Equals(
                expected.Color?.Mode ?? "material",
                actual.Color?.Mode ?? "material",
                StringComparison.Ordinal))
        {
            return false;
        }

        // Because && binds tighter than ||, this reads (!allow && actual != modelCount) || actual
        // < modelCount || expected < modelCount. For example, with modelCount 2 and actual holding
        // 3 models, the check passes only when allowAdditionalModels is true. Extra models in
        // expected are always allowed.
        if (!allowAdditionalModels && actual.Models.Count != modelCount ||
            actual.Models.Count < modelCount || expected.Models.Count < modelCount)
        {
            return false;
        }

        // Zip pairs components only up to the shorter array. Projection is compared ordinally, and
        // section planes go through SectionPlanesEqual.
        if (!expected.Camera.EyeWorld
                .Zip(actual.Camera.EyeWorld, NearlyEqual)
                .All(equal => equal)
            || !expected.Camera.ReferenceWorld
                .Zip(actual.Camera.ReferenceWorld, NearlyEqual)
                .All(equal => equal)
            || !NearlyEqual(expected.Camera.Yaw, actual.Camera.Yaw)
            || !NearlyEqual(expected.Camera.Pitch, actual.Camera.Pitch)
            || !NearlyEqual(expected.Camera.ReferenceDistance, actual.Camera.ReferenceDistance)
            || !string.Equals(
                expected.Camera.Projection,
                actual.Camera.Projection,
                StringComparison.Ordinal)
            || expected.Section.Active != actual.Section.Active
            || expected.Section.ActiveFace != actual.Section.ActiveFace
            || !expected.Section.BoxWorld.Zip(actual.Section.BoxWorld,
                NearlyEqual).All(equal => equal)
            || !VectorsEqual(expected.Section.PlanePointWorld, actual.Section.PlanePointWorld)
            || !VectorsEqual(expected.Section.PlaneNormal, actual.Section.PlaneNormal)
            || !SectionPlanesEqual(expected.Section.Planes, actual.Section.Planes))
        {
            return false;
        }

        // For each compared model, the element count and the model-level visibility must match
        // before per-element visibility is checked.
        for (var model = 0; model < modelCount; model++)
        {
            var left = expected.Models[model];
            var right = actual.Models[model];
            if (left.ElementCount != right.ElementCount ||
                left.ModelVisible != right.ModelVisible)
            {
                return false;
            }

            // The loop can use left.ElementCount for both sides because the check above has
            // already made both counts equal.
            for (var local = 0; local < left.ElementCount; local++)
            {
                if (VisibleAt(left, local) != VisibleAt(right, local))
                {
                    return false;
                }
            }
        }

        // Measurements are compared position by position with the same tolerance used for the
        // camera.
        if (!SameMeasurements(expected.Measurements, actual.Measurements,
                NearlyEqual))
        {
            return false;
        }

        // The selection set is compared in order. The isolation set is compared as an unordered
        // collection. Both fall back to the single primary reference when a set is absent.
        return SameElementReference(expected, expected.Selection, actual, actual.Selection) &&
               SameElementReference(expected, expected.Isolation, actual, actual.Isolation) &&
               SameElementReferenceSet(expected, expected.SelectionSet, expected.Selection,
                   actual, actual.SelectionSet, actual.Selection, ordered: true) &&
               SameElementReferenceSet(expected, expected.IsolationSet, expected.Isolation,
                   actual, actual.IsolationSet, actual.Isolation, ordered: false);
    }

    /// <summary>
    /// Bits are packed least significant first, eight elements per byte. For example, local 10
    /// reads byte 10 &gt;&gt; 3 = 1 with mask 1 &lt;&lt; (10 &amp; 7) = 4.
    /// </summary>
    private static bool VisibleAt(GalnetraModelState model, int local) =>
        // Een afwezige bit betekent een oudere v3-werkstand zonder bewust verborgen
        // product.
        model.VisibilityBits is null ||
        (model.VisibilityBits[local >> 3] & (1 << (local & 7))) != 0;

    /// <summary>
    /// Two null references are equal, and one null reference is not. The model is matched by the
    /// position of its key in each workstand's model list, so both workstands must place the model
    /// at the same index. LocalIndex and Guid must also match.
    /// </summary>
    private static bool SameElementReference(
        GalnetraWorkstand leftState,
        GalnetraElementReference? left,
        GalnetraWorkstand rightState,
        GalnetraElementReference? right)
    {
        if (left is null || right is null)
        {
            // This is true only when both references are null.
            return left is null && right is null;
        }

        var leftModel = leftState.Models.FindIndex(model => model.Key == left.ModelKey);
        var rightModel = rightState.Models.FindIndex(model => model.Key == right.ModelKey);
        // When leftModel is at least 0 and equal to rightModel, the right model was also found.
        return leftModel >= 0 &&
               leftModel == rightModel &&
               left.LocalIndex == right.LocalIndex &&
               string.Equals(left.Guid, right.Guid, StringComparison.Ordinal);
    }

    // Een ontbrekende selectieset is pre-v4-compatibiliteit en blijft met de primaire
    // selectiereferentie vergelijkbaar.
    private static bool SameElementReferenceSet(
        GalnetraWorkstand leftState,
        IReadOnlyList<GalnetraElementReference>? leftSet,
        GalnetraElementReference? leftFallback,
        GalnetraWorkstand rightState,
        IReadOnlyList<GalnetraElementReference>? rightSet,
        GalnetraElementReference? rightFallback,
        bool ordered)
    {
        // A null or empty set is replaced by a one-item list holding the primary reference, or by
        // an empty list when that is also null. For example, a null set with primary X compares
        // equal to a stored set [X].
        var left = leftSet is { Count: > 0 }
            ? leftSet
            : leftFallback is null ? Array.Empty<GalnetraElementReference>() : [leftFallback];
        var right = rightSet is { Count: > 0 }
            ? rightSet
            : rightFallback is null ? Array.Empty<GalnetraElementReference>() : [rightFallback];
        if (left.Count != right.Count)
        {
            return false;
        }

        // The keys come from ViewpointElementKey for each side's own workstand, so the sides are
        // compared by key rather than by object.
        var leftIds = left
            .Select(element => ViewpointElementKey(leftState, element))
            .ToArray();
        var rightIds = right
            .Select(element => ViewpointElementKey(rightState, element))
            .ToArray();
        // If any reference yields no key, the sets are unequal, even when both sides fail in the
        // same way.
        if (leftIds.Any(id => id is null) || rightIds.Any(id => id is null))
        {
            return false;
        }

        // The unordered case sorts both key lists ordinally, so [a, b] equals [b, a]. Duplicates
        // still count, so [a, a] does not equal [a, b].
        return ordered
            ? leftIds.SequenceEqual(rightIds, StringComparer.Ordinal)
            : leftIds.OrderBy(id => id, StringComparer.Ordinal)
                .SequenceEqual(
                    rightIds.OrderBy(id => id, StringComparer.Ordinal),
                    StringComparer.Ordinal);
    }

    /// <summary>
    /// A null list counts as empty. Each pair must agree on Force3D, on the lengths of both point
    /// arrays, and on every component within near.
    /// </summary>
    private static bool SameMeasurements(
        IReadOnlyList<GalnetraMeasurementState>? left,
        IReadOnlyList<GalnetraMeasurementState>? right,
        Func<double, double, bool> near)
    {
        var leftCount = left?.Count ?? 0;
        var rightCount = right?.Count ?? 0;
        if (leftCount != rightCount)
        {
            return false;
        }

        for (var measurement = 0; measurement < leftCount; measurement++)
        {
            // The null-forgiving operators hold here: the loop runs only when the count is above
            // zero, so neither list can be null.
            var first = left![measurement];
            var second = right![measurement];
            if (first.Force3D != second.Force3D ||
                first.StartWorld.Length != second.StartWorld.Length ||
                first.EndWorld.Length != second.EndWorld.Length ||
                !first.StartWorld.Zip(second.StartWorld, near).All(equal => equal) ||
                !first.EndWorld.Zip(second.EndWorld, near).All(equal => equal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Produces a copy whose JSON still parses but whose camera eyeWorld holds strings instead of
    /// numbers. The payload is left untouched.
    /// </summary>
    private static void CreateCorruptWorkstandCopy(string sourcePath, string targetPath)
    {
        var bytes = File.ReadAllBytes(sourcePath);
        var jsonLength = BitConverter.ToInt32(bytes, 8);
        // The header is the 8-byte marker followed by a 4-byte length, so the JSON starts at 12.
        // For example, a length of 500 puts the payload at 512.
        var payloadOffset = 12 + jsonLength;
        // AsSpan throws if the stored length runs past the end of the file. A root that is not a
        // JSON object is rejected with InvalidDataException.
        var root = JsonNode.Parse(bytes.AsSpan(12, jsonLength)) as JsonObject ??
                   throw new InvalidDataException("Test-GALNETRA heeft geen objectkop.");
        // Een JSON-schemafout is bewust anders dan een payloadfout.
        var camera = root["werkstand"]?["camera"] as JsonObject ??
                     throw new InvalidDataException("Test-GALNETRA mist camera.");
        camera["eyeWorld"] = new JsonArray("ongeldige", "camera", "waarden");
        // The edited JSON can differ in length from the original, so the length field is written
        // again rather than patched in place.
        var envelope = Encoding.UTF8.GetBytes(root.ToJsonString());
        using var output = new FileStream(
            targetPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None);
        // leaveOpen keeps the FileStream alive for the raw payload write and for the outer using
        // that disposes it.
        using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            // These 8 ASCII bytes place the length at offset 8 and the JSON at 12 again, the same
            // layout the helpers read.
            writer.Write(Encoding.ASCII.GetBytes("BRIVATO1"));
            writer.Write(envelope.Length);
            writer.Write(envelope);
            // The payload is appended straight to the stream unchanged, so only the header differs
            // from the source.
            output.Write(bytes, payloadOffset, bytes.Length - payloadOffset);
        }
    }

    /// <summary>
    /// Sets the "o" entry of the first model's "vis" object to 0 and keeps everything else,
    /// including the payload, as it was.
    /// </summary>
    private static void CreateOverlappingVisibilityCopy(
        string sourcePath,
        string targetPath)
    {
        var bytes = File.ReadAllBytes(sourcePath);
        var jsonLength = BitConverter.ToInt32(bytes, 8);
        var payloadOffset = 12 + jsonLength;
        var root = JsonNode.Parse(bytes.AsSpan(12, jsonLength)) as JsonObject ??
                   throw new InvalidDataException("Test-GALNETRA heeft geen objectkop.");
        var models = root["werkstand"]?["models"] as JsonArray ??
                    throw new InvalidDataException("Test-GALNETRA mist werkstandmodellen.");
        // OfType drops models that have no "vis" value or whose "vis" is not an object. The method
        // throws if no model has one.
        var visibility = models
            .Select(node => node?["vis"])
            .OfType<JsonObject>()
            .FirstOrDefault(node => node != null) ??
            throw new InvalidDataException("Test-GALNETRA mist een zichtbaarheidsblok.");
        visibility["o"] = 0;
        var envelope = Encoding.UTF8.GetBytes(root.ToJsonString());
        using var output = new FileStream(
            targetPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None);
        using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("BRIVATO1"));
            writer.Write(envelope.Length);
            writer.Write(envelope);
            output.Write(bytes, payloadOffset, bytes.Length - payloadOffset);
        }
    }

    /// <summary>
    /// Removes "guidDigest" from the first model that has a "vis" entry. The result of Remove is
    /// discarded, so a model without the key still produces a copy.
    /// </summary>
    private static void CreateMissingDigestCopy(string sourcePath, string targetPath)
    {
        var bytes = File.ReadAllBytes(sourcePath);
        var jsonLength = BitConverter.ToInt32(bytes, 8);
        var payloadOffset = 12 + jsonLength;
        var root = JsonNode.Parse(bytes.AsSpan(12, jsonLength)) as JsonObject ??
                   throw new InvalidDataException("Test-GALNETRA heeft geen objectkop.");
        var models = root["werkstand"]?["models"] as JsonArray ??
                    throw new InvalidDataException("Test-GALNETRA mist werkstandmodellen.");
        var semanticModel = models
            .Select(node => node as JsonObject)
            .FirstOrDefault(node => node?["vis"] != null) ??
            throw new InvalidDataException("Test-GALNETRA mist een semantisch zichtbaarheidsmodel.");
        _ = semanticModel.Remove("guidDigest");
        var envelope = Encoding.UTF8.GetBytes(root.ToJsonString());
        using var output = new FileStream(
            targetPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None);
        using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("BRIVATO1"));
            writer.Write(envelope.Length);
            writer.Write(envelope);
            output.Write(bytes, payloadOffset, bytes.Length - payloadOffset);
        }
    }

    /// <summary>
    /// Replaces selectionSet with referenceCount copies of its first entry. For example, a count of
    /// 3 gives three identical references, and a count of 0 gives an empty set.
    /// </summary>
    private static void CreateOversizedSelectionCopy(
        string sourcePath,
        string targetPath,
        int referenceCount)
    {
        var bytes = File.ReadAllBytes(sourcePath);
        var jsonLength = BitConverter.ToInt32(bytes, 8);
        var payloadOffset = 12 + jsonLength;
        var root = JsonNode.Parse(bytes.AsSpan(12, jsonLength)) as JsonObject ??
                   throw new InvalidDataException("Test-GALNETRA heeft geen objectkop.");
        var state = root["werkstand"] as JsonObject ??
                    throw new InvalidDataException("Test-GALNETRA mist werkstand.");
        // A missing or empty selectionSet throws before anything is written.
        var selectedRef = (state["selectionSet"] as JsonArray ??
                           throw new InvalidDataException("Test-GALNETRA mist selectieset."))
            .FirstOrDefault()?.DeepClone() ??
            throw new InvalidDataException("Test-GALNETRA heeft een lege selectieset.");
        var selection = new JsonArray();
        for (var reference = 0; reference < referenceCount; reference++)
        {
            // Each entry needs its own DeepClone, because a JsonNode can have only one parent and
            // adding the same instance twice throws.
            selection.Add(selectedRef.DeepClone());
        }
        state["selectionSet"] = selection;
        var envelope = Encoding.UTF8.GetBytes(root.ToJsonString());
        using var output = new FileStream(
            targetPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None);
        using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("BRIVATO1"));
            writer.Write(envelope.Length);
            writer.Write(envelope);
            output.Write(bytes, payloadOffset, bytes.Length - payloadOffset);
        }
    }

    /// <summary>
    /// The spec is split at the last '|'. For example, "a.gal|out.json" gives source "a.gal" and
    /// output "out.json". Without a '|', the whole spec is the source and the log goes to the fixed
    /// default path.
    /// </summary>
    private async Task RunGalnetra4ProductDrawTestAsync(string spec)
    {
        var separator = spec.LastIndexOf('|');
        var source = separator >= 0 ? spec[..separator] : spec;
        var output = separator >= 0
            ? spec[(separator + 1)..]
            : "C:\\temp\\galnetra4-product-draw.json";
        var log = new JsonObject { ["source"] = source };
        var prepared = new List<NativeSessionSource>();
        // Hides the web view and status text so that only the native viewer is shown during the
        // run.
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        statusText.Visibility = Visibility.Collapsed;
        try
        {
            if (!File.Exists(source))
            {
                throw new FileNotFoundException("GALNETRA v4-testbron bestaat niet.", source);
            }

            prepared.Add(await PrepareNativeSourceAsync(source, 0, 1, null,
                CancellationToken.None));
            // Replaces any previously loaded sources, so the session holds only the test source.
            _nativeSources.Clear();
            _nativeSources.AddRange(prepared);
            ApplyNativeSession(true);
            // Waits until the runtime session reports as many models as the prepared sources
            // contain.
            await WaitForRuntimeSessionAsync(
                prepared.Sum(source => source.Models.Count),
                true);

            // Uses the first model with a product/draw contract. If none exists, this throws, and
            // the catch block records the error in the log.
            var payload = prepared.SelectMany(source => source.Models)
                .FirstOrDefault(model => model.Model.HasProductDrawContract)
                ?? throw new InvalidDataException(
                    "Testbron bevat geen geldig GALNETRA v4 product/draw-contract.");

            NativeViewer.ProductDrawDiagnostics? candidate = null;
            NativeViewer.ProductDrawDiagnostics? mixedMaterial = null;
            // Only products with more than one draw part that also return diagnostics qualify. The
            // first one becomes the fallback candidate, and the loop stops at the first product
            // with both opaque and transparent draws.
            for (var local = 0; local < payload.Model.ElementCount; local++)
            {
                if (payload.Model.DrawCount(local) <= 1)
                {
                    continue;
                }
                var diagnostics = native.GetProductDrawDiagnostics(payload.Slot, local);
                if (diagnostics is null)
                {
                    continue;
                }
                candidate ??= diagnostics;
                if (diagnostics.Value.OpaqueDraws > 0 &&
                    diagnostics.Value.TransparentDraws > 0)
                {
                    mixedMaterial = diagnostics;
                    break;
                }
            }
            candidate = mixedMaterial ?? candidate ??
                throw new InvalidDataException(
                    "Testbron bevat geen product met meerdere draw-parts.");
            // The key combines slot, product id and GUID and is used to select the whole product.
            var key = new NativeViewer.ElementKey(
                payload.Slot,
                candidate.Value.ProductId,
                candidate.Value.Guid);

            // These snapshots are taken before any interaction and serve as the baseline for the
            // stability checks.
            var resourcesBefore = native.GetRuntimeSessionDiagnostics();
            var stateBefore = native.GetInteractionDiagnostics();
            native.ReplaceSelection(key);
            // Each wait is given the StateTextureUploads count from the previous snapshot,
            // chaining select, isolate, reset, hide and show one upload after another.
            var afterSelectionUpload = await WaitForStateUploadAsync(
                stateBefore.StateTextureUploads);
            // The null-forgiving Value assumes the product still has diagnostics. If it does not,
            // the exception is logged as a failure.
            var selected = native.GetProductDrawDiagnostics(
                payload.Slot,
                candidate.Value.ProductId)!.Value;

            // The first toggle isolates the current selection. The second toggle after the
            // snapshot undoes it before the hide step.
            native.ToggleIsolate();
            var afterIsolationUpload = await WaitForStateUploadAsync(
                afterSelectionUpload.StateTextureUploads);
            var isolated = native.GetProductDrawDiagnostics(
                payload.Slot,
                candidate.Value.ProductId)!.Value;

            native.ToggleIsolate();
            var afterIsolationReset = await WaitForStateUploadAsync(
                afterIsolationUpload.StateTextureUploads);
            native.SetElementsVisible(
                payload.Slot,
                [candidate.Value.ProductId],
                visible: false);
            var afterHide = await WaitForStateUploadAsync(
                afterIsolationReset.StateTextureUploads);
            var hidden = native.GetProductDrawDiagnostics(
                payload.Slot,
                candidate.Value.ProductId)!.Value;

            native.SetElementsVisible(
                payload.Slot,
                [candidate.Value.ProductId],
                visible: true);
            // Only the wait matters here; the returned snapshot is not used.
            await WaitForStateUploadAsync(afterHide.StateTextureUploads);
            var restored = native.GetProductDrawDiagnostics(
                payload.Slot,
                candidate.Value.ProductId)!.Value;
            var resourcesAfter = native.GetRuntimeSessionDiagnostics();

            // The draw contract counts as applied when the runtime draw count equals the declared
            // count and that count is above one.
            var drawContractApplied = candidate.Value.RuntimeDraws == candidate.Value.DeclaredDraws &&
                                      candidate.Value.DeclaredDraws > 1;
            // When no mixed-material product was found, this condition is simply true. Otherwise
            // the candidate must have both opaque and transparent draws.
            var materialBits = !mixedMaterial.HasValue ||
                               (candidate.Value.OpaqueDraws > 0 &&
                                candidate.Value.TransparentDraws > 0);
            // Requires the selected, isolated, hidden and restored states seen at each step. It
            // also requires native.SelectionCount to read 0 at this point, after all the steps.
            var productInteractionIsAtomic =
                selected.Selected &&
                native.SelectionCount == 0 &&
                isolated.Isolated &&
                !hidden.Visible &&
                restored.Visible &&
                !restored.Isolated;
            // GPU object counts before and after must be equal, and the draw-call count must not
            // change across the selection and isolation uploads.
            var drawCallsStable =
                resourcesBefore.GpuResourceObjectCount == resourcesAfter.GpuResourceObjectCount &&
                stateBefore.DrawCalls == afterSelectionUpload.DrawCalls &&
                afterSelectionUpload.DrawCalls == afterIsolationUpload.DrawCalls;

            log["ok"] = drawContractApplied && materialBits &&
                        productInteractionIsAtomic && drawCallsStable;
            log["formatVersion"] = payload.Model.FormatVersion;
            log["products"] = payload.Model.ElementCount;
            log["drawParts"] = payload.Model.DrawOpacity.Length;
            log["productId"] = candidate.Value.ProductId;
            log["sourceEntityLabel"] = candidate.Value.SourceEntityLabel;
            log["guid"] = candidate.Value.Guid;
            log["declaredDraws"] = candidate.Value.DeclaredDraws;
            log["runtimeDraws"] = candidate.Value.RuntimeDraws;
            log["opaqueDraws"] = candidate.Value.OpaqueDraws;
            log["transparentDraws"] = candidate.Value.TransparentDraws;
            log["mixedMaterialCandidate"] = mixedMaterial.HasValue;
            // The single-product claims also rely on the viewer's own counts taken at each upload.
            log["selectedAsOneProduct"] = selected.Selected &&
                                         afterSelectionUpload.SelectionCount == 1;
            log["isolatedAsOneProduct"] = isolated.Isolated &&
                                         afterIsolationUpload.IsolationCount == 1;
            log["hiddenProduct"] = !hidden.Visible;
            log["restoredProduct"] = restored.Visible;
            log["drawCallsStable"] = drawCallsStable;
            log["gpuResourcesStable"] =
                resourcesBefore.GpuResourceObjectCount ==
                resourcesAfter.GpuResourceObjectCount;
        }
        catch (Exception exception)
        {
            // Any failure, including a missing source file or absent contract, is recorded as ok
            // false together with the full exception text.
            log["ok"] = false;
            log["error"] = exception.ToString();
        }
        finally
        {
            // Clears the session even after a failure. Exceptions from the wait for zero models
            // are swallowed so that the log is still written.
            _nativeSources.Clear();
            ApplyNativeSession(false);
            try { await WaitForRuntimeSessionAsync(0, true); }
            catch { }
            CleanupOwnedArtifacts(prepared);
            // GetDirectoryName returns null for a root path, so "." is used instead.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".");
            await File.WriteAllTextAsync(output, log.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true
            }));
            // The application is shut down only after the log is written, whether the run passed
            // or failed.
            Application.Current.Shutdown();
        }
    }
}
