namespace LorviTix;

/// <summary>
/// Axis-aligned box of a clash, in the same units as the model's clash boxes (six floats per part,
/// min XYZ then max XYZ).
/// </summary>
public readonly record struct ClashBounds(
    float MinX,
    float MinY,
    float MinZ,
    float MaxX,
    float MaxY,
    float MaxZ)
{
    public float CenterX => (MinX + MaxX) * 0.5f;
    public float CenterY => (MinY + MaxY) * 0.5f;
    public float CenterZ => (MinZ + MaxZ) * 0.5f;

    /// <summary>Largest extent over the three axes.</summary>
    public float Span => MathF.Max(MaxX - MinX, MathF.Max(MaxY - MinY, MaxZ - MinZ));

    public static ClashBounds Union(ClashBounds a, ClashBounds b) => new(
        MathF.Min(a.MinX, b.MinX), MathF.Min(a.MinY, b.MinY), MathF.Min(a.MinZ, b.MinZ),
        MathF.Max(a.MaxX, b.MaxX), MathF.Max(a.MaxY, b.MaxY), MathF.Max(a.MaxZ, b.MaxZ));
}

/// <summary>
/// One clashing element pair. Overlap is the intersection box, PenetrationMetres its smallest
/// axis and OverlapVolume its volume.
/// </summary>
public sealed record ClashHit(
    int ModelASlot,
    int ElementA,
    int ModelBSlot,
    int ElementB,
    ClashBounds Overlap,
    float PenetrationMetres,
    float OverlapVolume);

/// <summary>
/// MinimumOverlapMetres is the tolerance every axis overlap must reach; a negative
/// GroupDistanceMetres turns grouping off; MaxUniquePairs caps the number of element pairs.
/// </summary>
public sealed record ClashCheckOptions(
    int ModelASlot,
    int ModelBSlot,
    float MinimumOverlapMetres,
    float GroupDistanceMetres,
    int MaxUniquePairs);

public sealed record ClashCheckProgress(
    string Stage,
    int ProcessedParts,
    int TotalParts,
    long CandidatePairs,
    int UniqueHits);

/// <summary>A loaded model offered for the clash check.</summary>
public sealed record ClashModelOption(
    int ModelSlot,
    string Name,
    int ElementCount,
    int PartCount,
    bool HasSemantics);
