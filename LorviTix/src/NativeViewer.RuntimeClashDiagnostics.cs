/*
 * Declares three immutable positional record structs that bundle counters and flags into snapshot
 * values; they hold no logic, so their contents depend entirely on the code that constructs them.
 */
#nullable enable

using System.Text.Json;

namespace LorviTix;

public partial class NativeViewer
{
/// <summary>
/// Arguments are positional, so constructor calls and deconstruction must follow this field order
/// exactly.
/// </summary>
public readonly record struct InteractionDiagnostics(
        int SelectionCount,
        int IsolationCount,
        int StateTextureBytes,
        long StateTextureUploads,
        int DrawCalls,
        int EffectiveIsolationCount,
        int StateIsolatedCount,
        bool ClashIsolationActive);

    /// <summary>
    /// Record equality compares every field, including Guid, so two values match only when all
    /// fields agree.
    /// </summary>
    public readonly record struct ProductDrawDiagnostics(
        int ModelSlot,
        int ProductId,
        int SourceEntityLabel,
        int DeclaredDraws,
        int RuntimeDraws,
        int OpaqueDraws,
        int TransparentDraws,
        bool Selected,
        bool Visible,
        bool Isolated,
        string Guid);

    /// <summary>
    /// PartCount and RetainedBytes are long, so those totals can exceed the int range that limits
    /// the other counters.
    /// </summary>
    public readonly record struct ClashSpatialDiagnostics(
        int ModelCount,
        long PartCount,
        long RetainedBytes,
        int PreviewBoxes,
        int OverviewFramesShown,
        int OverviewFramesTotal,
        int DrawCalls,
        int FocusElementA,
        int FocusElementB,
        int SparingZoneTriangles);
}
