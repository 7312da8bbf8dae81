namespace LorviTix;

/// <summary>
/// Outcome of one parameter check. Models without semantics (GALNETRA v2) are counted in
/// SkippedV2Models and their elements in SkippedV2Elements; they are scanned but never eligible.
/// Hits holds at most the requested number of rows; HitsTruncated tells that more findings exist.
/// </summary>
public sealed record ParameterCheckResult(
    long SessionGeneration,
    int TotalElements,
    int ScannedElements,
    int EligibleElements,
    int CompliantElements,
    int ViolationCount,
    int UnknownCount,
    int ElementsWithProperties,
    int SkippedV2Models,
    int SkippedV2Elements,
    IReadOnlyList<string> SkippedModelNames,
    IReadOnlyList<ParameterCheckHit> Hits,
    bool HitsTruncated,
    long ElapsedMilliseconds,
    long AllocatedBytes);

/// <summary>One loaded model as the parameter check sees it.</summary>
internal sealed record ParameterModelSnapshot(
    int Slot,
    string Name,
    SubModel Source);

/// <summary>
/// Scan holds the counts of the check behind the report; ExportedRows counts the finding rows
/// (header and summary not included) and FileBytes the size of the written file.
/// </summary>
public sealed record ParameterCheckExportResult(
    ParameterCheckResult Scan,
    int ExportedRows,
    long FileBytes);
