using System.Collections.Generic;

namespace LorviTix;

/// <summary>
/// Outcome of a Workstand restore: whether it was applied, a message, and any warnings.
/// </summary>
public sealed record GalnetraWorkstandRestoreResult(bool Applied, string Message, IReadOnlyList<string> Warnings);
