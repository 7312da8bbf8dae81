/*
 * Resolves the GUIDs named by a review viewpoint's selection and visibility exceptions to element
 * keys across a set of model snapshots. Resolve collects the non-blank requested GUIDs into an
 * ordinal set, scans every element of each snapshot's source model, and groups the matches by
 * GUID. The caller's generation number is passed through unchanged into the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LorviTix {
public sealed record BcfImportResult(
    string Version,
    IReadOnlyList<ReviewIssue> Issues,
    IReadOnlyList<string> Warnings
);

internal sealed record ReviewModelSnapshot(
    int ModelSlot,
    SubModel Source
);

internal sealed record ReviewGuidResolution(
    long Generation,
    IReadOnlyDictionary<string, IReadOnlyList<NativeViewer.ElementKey>> Matches
);

internal static class ReviewGuidResolver {
    // WHAT: Slår upp visnings-GUID:er mot laddade modeller.
    public static ReviewGuidResolution Resolve(long generation,
        IReadOnlyList<ReviewModelSnapshot> models,
        ReviewViewpoint viewpoint,
        CancellationToken cancellationToken) {
        var requested = viewpoint.SelectionGuids
            .Concat(viewpoint.Visibility?.ExceptionGuids ?? Array.Empty<string>())
            .Where(guid => !string.IsNullOrWhiteSpace(guid))
            .ToHashSet(StringComparer.Ordinal);
        // Every requested GUID gets a bucket up front, so a GUID with no match comes back with an
        // empty list rather than being absent.
        var buckets = requested.ToDictionary(guid => guid, _ => new List<NativeViewer.ElementKey>(), StringComparer.Ordinal);
        foreach (ReviewModelSnapshot snapshot in models) {
            for (int index = 0; index < snapshot.Source.ElementCount; index++) {
                // Checks for cancellation once every 2048 elements (indexes 0, 2048, 4096, …)
                // instead of on every element.
                if ((index & 0x7FF) == 0) cancellationToken.ThrowIfCancellationRequested();
                string guid = snapshot.Source.ElementGuid(index);
                // Elements with an empty GUID never match, and a GUID found in several models or
                // elements collects every key.
                if (guid.Length > 0 && requested.Contains(guid)) buckets[guid].Add(new NativeViewer.ElementKey(snapshot.ModelSlot, index, guid));
            }
        }
        // Copies each list into an array, so the result does not share the working lists.
        return new ReviewGuidResolution(generation, buckets.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<NativeViewer.ElementKey>)pair.Value.ToArray(), StringComparer.Ordinal));
    }
}
}
