/*
 * Immutable value-equality records that describe elements and carry an engine run's counts, reason
 * tallies and timing.
 */
using System.Collections.Generic;

namespace LorviTix
{
    public sealed record ElementInfo(string Type, string Category, string Storey, string Guid, string Name, string PropsJson);
    /// <summary>
    /// If omitted, Failure defaults to null and both part counters default to zero.
    /// </summary>
    public sealed record GalnetraEngineInfo(int Own, int Xbim, IReadOnlyList<(string Reason, int Count)> Reasons, long Milliseconds, string? Failure = null, int PartsWithoutXbimInstance = 0, int ExtraXbimParts = 0);
}
