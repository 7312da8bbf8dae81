/*
 * Tracks progress through named phases and reports it as a fraction through a caller-supplied
 * callback, throttled to about a hundred reports per phase. BeginPhase must come first: it resets
 * the shared counter and the report threshold. Worker threads then call Advance, and CompletePhase
 * closes the phase. The static Progress helpers accept a null reporter and do nothing in that
 * case, and the parallel map advances the counter by one for each finished item.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ManifoldSharp;

public sealed class ProgressReporter
{
    private const ulong ReportsPerPhase = 100;

    private readonly Action<Phase, double?> callback;
    private uint phase;
    private ulong done;
    private ulong total;
    private ulong next;
    private ulong step;
    private bool callbackFaulted;
    private double lastEmitted;
    private readonly object callbackGate = new();

    public ProgressReporter(Action<Phase, double?> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        this.callback = callback;
        // next and step start at the maximum, so Advance never reports before the first
        // BeginPhase.
        this.phase = Phases.Id(Phase.NarrowPhase);
        this.done = 0;
        this.total = 0;
        this.next = ulong.MaxValue;
        this.step = ulong.MaxValue;
    }

    public void BeginPhase(Phase phase, ulong total)
    {
        // Example: a total of 250 gives a stride of 2, and a total of 50 gives 0, which is raised
        // to 1.
        ulong stride = Math.Max(total / ReportsPerPhase, 1UL);
        Volatile.Write(ref this.phase, Phases.Id(phase));
        Volatile.Write(ref this.total, total);
        Volatile.Write(ref done, 0UL);
        Volatile.Write(ref step, stride);
        // With a zero total the threshold can never be reached, so Advance stays silent and the
        // phase opens with a null fraction.
        Volatile.Write(ref next, total == 0 ? ulong.MaxValue : stride);
        Emit(phase, total != 0 ? 0.0 : null, opensPhase: true);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Advance(ulong n)
    {
        ulong completed = Interlocked.Add(ref done, n);
        // Fast path: most calls only bump the counter and return without locking.
        if (completed < Volatile.Read(in next)) return;
        ReportAt(completed);
    }

    public void CompletePhase()
    {
        ulong total = Volatile.Read(in this.total);
        Volatile.Write(ref next, ulong.MaxValue);
        Phase? p = Phases.FromId(Volatile.Read(in this.phase));
        if (p is not Phase phase) return;
        Emit(phase, total != 0 ? 1.0 : null, opensPhase: false);
    }

    public ulong PhaseTotal => Volatile.Read(in this.total);

    public void ReportUnits(double completedUnits)
    {
        ulong total = Volatile.Read(in this.total);
        Phase? p = Phases.FromId(Volatile.Read(in this.phase));
        if (total == 0 || p is not Phase phase) return;
        Emit(phase, Math.Clamp(completedUnits / total, 0.0, 1.0));
    }

    public override string ToString()
    {
        Phase? phase = Phases.FromId(Volatile.Read(in this.phase));
        ulong done = Volatile.Read(in this.done);
        ulong total = Volatile.Read(in this.total);
        return string.Create(CultureInfo.InvariantCulture, $"ProgressReporter {{ phase: {phase}, done: {done}, total: {total} }}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReportAt(ulong completed)
    {
        ulong s = Volatile.Read(in step);
        ulong after = completed + s;
        // If adding the stride wraps past the maximum, further reports are disabled instead of
        // firing on every call.
        Volatile.Write(ref next, after < completed ? ulong.MaxValue : after);
        ulong total = Volatile.Read(in this.total);
        Phase? p = Phases.FromId(Volatile.Read(in this.phase));
        if (p is not Phase phase) return;
        // Clamped because callers may advance past the declared total.
        double? fraction = total != 0 ? Math.Clamp((double)completed / (double)total, 0.0, 1.0) : null;
        Emit(phase, fraction);
    }

    private void Emit(Phase phase, double? fraction, bool opensPhase = false)
    {
        if (Volatile.Read(in callbackFaulted)) return;
        lock (callbackGate)
        {
            if (callbackFaulted) return;
            if (opensPhase)
            {
                // Opening a phase resets the high-water mark, so the new phase may start below the
                // previous one's last value.
                lastEmitted = fraction ?? 0.0;
            }
            else if (fraction is double f)
            {
                // Threads can reach this point out of order, so a smaller fraction is dropped to
                // keep reported progress non-decreasing.
                if (f < lastEmitted) return;
                lastEmitted = f;
            }

            try
            {
                callback(phase, fraction);
            }
            catch
            {
                // Once the callback throws, every later Emit returns without calling it, while
                // this exception still reaches the current caller.
                Volatile.Write(ref callbackFaulted, true);
                throw;
            }
        }
    }
}

public static class Progress
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void BeginPhase(ProgressReporter? progress, Phase phase, ulong total)
    {
        if (progress is not null)
        {
            progress.BeginPhase(phase, total);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CompletePhase(ProgressReporter? progress)
    {
        if (progress is not null)
        {
            progress.CompletePhase();
        }
    }

    public static T[] MaybeParMapCtProgress<T>(int n, int threshold, CancelToken token, ProgressReporter? progress, Func<int, T> f)
    {
        if (progress is null)
        {
            return Par.MaybeParMapCt(n, threshold, token, f);
        }

        return Par.MaybeParMapCt(n, threshold, token, i =>
        {
            T value = f(i);
            // Runs after f returns, so an item that throws is never counted.
            progress.Advance(1);
            return value;
        });
    }
}
