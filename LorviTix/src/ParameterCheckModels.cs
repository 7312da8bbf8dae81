/*
 * Immutable records that carry a parameter check's rules, its running counts and each reported
 * element; they hold data only.
 */
namespace LorviTix;

/// <summary>
/// Expected, minimum and maximum stay as text and default to empty strings.
/// </summary>
public sealed record ParameterCheckRule(
    int? ModelSlot,
    string Category,
    string PropertySet,
    string ParameterName,
    ParameterCheckOperator Operator,
    string ExpectedText = "",
    string Minimum = "",
    string Maximum = "");

public sealed record ParameterCheckProgress(
    int ScannedElements,
    int TotalElements,
    int EligibleElements,
    int Violations,
    int UnknownElements);

/// <summary>
/// IsUnknown is stored as a separate flag alongside Reason.
/// </summary>
public sealed record ParameterCheckHit(
    string ModelName,
    int ModelSlot,
    int LocalIndex,
    string Guid,
    string Name,
    string Type,
    string Category,
    string Storey,
    ParameterCheckIssueReason Reason,
    string ActualValue,
    string Message,
    bool IsUnknown);
