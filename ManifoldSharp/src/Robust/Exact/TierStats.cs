namespace ManifoldSharp.Robust.Exact;

/// <summary>Counts how often the exact predicates decide in the narrow 64-bit tier.</summary>
public static class TierStats
{
    private static long i64;

    public static void NoteI64() => Interlocked.Increment(ref i64);
}
