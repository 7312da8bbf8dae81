/*
 * Declares shared contracts: an interface for analysis tools that work on a viewer source, and
 * enums for update manifest states, parameter check operators and parameter check issue reasons.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LorviTix;

internal interface IViewerAnalysisTool
{
    ViewerToolDefinition Definition { get; }

    ViewerToolAvailability GetAvailability(ViewerToolSource source);

    /// <summary>
    /// Runs the tool on a source, taking a progress sink and a cancellation token.
    /// </summary>
    Task<ViewerToolResult> RunAsync(
        ViewerToolSource source,
        IProgress<ViewerToolProgress> progress,
        CancellationToken cancellationToken);
}

internal enum ViewerUpdateManifestState
{
    UpToDate,
    Available,
    Rejected
}

public enum ParameterCheckOperator
{
    NotEmpty,
    Missing,
    Empty,
    Equals,
    NotEquals,
    Contains,
    NumberRange
}

public enum ParameterCheckIssueReason
{
    Missing,
    Present,
    Empty,
    NotEmpty,
    Mismatch,
    ForbiddenValue,
    OutOfRange,
    InvalidNumber,
    Ambiguous,
    UnreadableProperties
}
