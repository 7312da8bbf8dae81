/*
 * Shared records describe how a 3D viewer tool reports progress, metrics, findings and a final
 * result. The registry checks a set of tools once, when it is constructed, and then exposes them
 * as a read-only list. CreateDefault builds a registry that holds only the IfcOpenShell
 * model-check tool.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace LorviTix;

/// <summary>
/// Versioned resultaat van een 3D-viewertool. Nieuwe engines leveren allemaal dezelfde
/// voorkant-model zodat tabbladen, modules en AI-context niet per engine uiteen lopen.
/// </summary>
internal sealed record ViewerToolProgress(double Percent, string Phase, string Message);

internal sealed record ViewerToolMetric(string Key, string Label, string Value, string Detail, string Tone);

internal sealed record ViewerToolFinding(string Severity, string Code, string Title, string Detail, int Count);

internal sealed record ViewerToolResult(
    string ToolId,
    string ToolVersion,
    string EngineName,
    string EngineVersion,
    string SourceFileName,
    string SourceSha256,
    string Outcome,
    string Summary,
    DateTimeOffset GeneratedUtc,
    IReadOnlyList<ViewerToolMetric> Metrics,
    IReadOnlyList<ViewerToolFinding> Findings,
    string RawJson);

/// <summary>
/// Registratie is de enige plek waar de viewer tools kent.
/// </summary>
internal sealed class ViewerToolRegistry
{
    private readonly IReadOnlyList<IViewerAnalysisTool> _tools;

    public ViewerToolRegistry(IEnumerable<IViewerAnalysisTool> tools)
    {
        // The input is enumerated once into an array, so every check and the stored list see the
        // same items. A null argument throws ArgumentNullException.
        var toolArray = tools?.ToArray() ?? throw new ArgumentNullException(nameof(tools));
        if (toolArray.Length == 0)
            throw new ArgumentException("Registreer minimaal één viewertool.", nameof(tools));
        // This null check runs before any Definition access, so a null entry gives an
        // ArgumentException instead of a NullReferenceException.
        if (toolArray.Any(tool => tool == null))
            throw new ArgumentException("Een viewertool mag niet null zijn.", nameof(tools));
        if (toolArray.Any(tool => string.IsNullOrWhiteSpace(tool.Definition.Id)))
            throw new ArgumentException("Iedere viewertool heeft een stabiele id nodig.", nameof(tools));
        // An empty extension list is rejected. So is any blank entry or one without a leading dot:
        // ".ifc" passes, "ifc" fails.
        if (toolArray.Any(tool => tool.Definition.SourceExtensions.Count == 0
            || tool.Definition.SourceExtensions.Any(extension =>
                string.IsNullOrWhiteSpace(extension) || !extension.StartsWith('.'))))
        {
            throw new ArgumentException(
                "Iedere viewertool declareert minimaal één geldige bronextensie.",
                nameof(tools));
        }

        // Grouping is ordinal, so "Ifc" and "ifc" count as different ids. The message names every
        // duplicated id.
        var duplicateIds = toolArray
            .GroupBy(tool => tool.Definition.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToArray();
        if (duplicateIds.Length > 0)
            throw new ArgumentException("Dubbele viewertool-id: " + string.Join(", ", duplicateIds), nameof(tools));
        // Wrapping the private array means callers of Tools cannot change the registered set.
        _tools = Array.AsReadOnly(toolArray);
    }

    public IReadOnlyList<IViewerAnalysisTool> Tools => _tools;

    public static ViewerToolRegistry CreateDefault(string? baseDirectory)
    {
        // The base directory is passed through unchanged and may be null.
        return new ViewerToolRegistry(new IViewerAnalysisTool[]
        {
            new IfcOpenShellModelCheckTool(baseDirectory)
        });
    }
}
