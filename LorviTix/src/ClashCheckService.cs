/*
 * Records carry collision check results: hits are gathered into numbered groups with bounds, and
 * each model's spatial data keeps six floats per box next to element ids.
 */
namespace LorviTix;

public sealed record ClashGroup(
    int Number,
    IReadOnlyList<ClashHit> Hits,
    ClashBounds Bounds);

/// <summary>Collision check session results.</summary>
public sealed record ClashCheckResult(
    long SessionGeneration,
    ClashCheckOptions Options,
    IReadOnlyList<ClashGroup> Groups,
    int UniqueHitCount,
    long CandidatePairs,
    int InvalidParts,
    bool Truncated,
    TimeSpan Duration);

/// <summary>Spatial index for one model.</summary>
internal sealed record ClashModelSpatialData(
    int ModelSlot,
    string Name,
    int ElementCount,
    bool HasSemantics,
    float[] Boxes,
    int[] ElementIds)
{
    /// <summary>
    /// Counts only parts that have both an id and a full six-float box. For example, 10 ids and 50
    /// floats give Math.Min(10, 8) = 8, and the two extra floats are ignored.
    /// </summary>
    public int PartCount => Math.Min(ElementIds.Length, Boxes.Length / 6);
}
