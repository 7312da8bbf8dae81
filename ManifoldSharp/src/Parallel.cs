namespace ManifoldSharp;

/// <summary>Cooperative cancellation handed through parallel maps.</summary>
public sealed class CancelToken
{
    public CancellationToken Token { get; }

    public CancelToken(CancellationToken token) { Token = token; }
}

/// <summary>Maps an index range sequentially below a size threshold and in parallel above it.</summary>
public static class Par
{
    public static T[] MaybeParMapCt<T>(int n, int threshold, CancelToken token, Func<int, T> f)
    {
        var result = new T[n];
        if (n < threshold)
        {
            for (int i = 0; i < n; i++)
            {
                token.Token.ThrowIfCancellationRequested();
                result[i] = f(i);
            }
            return result;
        }
        Parallel.For(0, n, new ParallelOptions { CancellationToken = token.Token }, i => result[i] = f(i));
        return result;
    }
}

/// <summary>Stable numeric ids of <see cref="Phase"/> for atomic storage.</summary>
public static class Phases
{
    public static uint Id(Phase phase) => (uint)phase;

    public static Phase? FromId(uint id) => Enum.IsDefined(typeof(Phase), id) ? (Phase)id : null;
}
