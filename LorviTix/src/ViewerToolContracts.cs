using System.IO;
namespace LorviTix;

/// <summary>
/// What an analysis tool is and which source files it reads; every extension starts with a dot,
/// such as ".ifc" (checked by ViewerToolRegistry).
/// </summary>
internal sealed record ViewerToolDefinition(
    string Id,
    string Name,
    string Description,
    string? Badge,
    IReadOnlyList<string> SourceExtensions)
{
    public bool SupportsSourcePath(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && SourceExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A loaded source model offered to a tool; the viewer counts are null when they are not known.
/// </summary>
internal sealed record ViewerToolSource(
    Guid Id,
    string DisplayName,
    string OriginalPath,
    int? ViewerRecordCount,
    int? ViewerPartCount);

internal sealed record ViewerToolAvailability(bool CanRun, string Message);
