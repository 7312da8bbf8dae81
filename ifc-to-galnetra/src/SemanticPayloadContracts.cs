/*
 * Immutable records carry model summaries: product GUID counts, per-element semantic fields, a
 * storey-to-category tree whose leaves are element local indices, and a runtime model payload
 * numbered by slot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
namespace LorviTix;
public sealed record ProductIdentityDiagnostics(
    int Products,
    int MissingGuidProducts,
    int DuplicateGuidValues,
    int DuplicateGuidProducts)
{
    public static readonly ProductIdentityDiagnostics Empty = new(0, 0, 0, 0);

    /// <summary>
    /// Adds missing GUIDs to every product that shares a duplicated GUID and leaves out
    /// DuplicateGuidValues, so two products sharing one GUID add 2 warnings, not 3.
    /// </summary>
    public int WarningCount => MissingGuidProducts + DuplicateGuidProducts;
}
public sealed record ElementSemanticSummary(
    int ModelSlot,
    int LocalIndex,
    string Guid,
    string Name,
    string Type,
    string Category,
    string Storey);
public sealed record SemanticCategorySummary(
    string Name,
    IReadOnlyList<int> LocalIndices);
public sealed record SemanticStoreySummary(
    string Name,
    IReadOnlyList<SemanticCategorySummary> Categories);
public sealed record SemanticModelSummary(
    int ModelSlot,
    string Name,
    bool HasSemantics,
    int ElementCount,
    IReadOnlyList<SemanticStoreySummary> Storeys);
public sealed record RuntimeModelPayload(
    int Slot,
    string DisplayName,
    SubModel Model);
