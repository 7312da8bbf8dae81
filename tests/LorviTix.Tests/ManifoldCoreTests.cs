/*
 * Checks ProgressReporter, which reports a phase and a completed fraction through its callback on
 * each call, and the exact Orient3dI predicate, whose sign must stay right even for coordinates
 * far outside ordinary double ranges.
 */
using ManifoldSharp;
using ManifoldSharp.Linalg;
using ManifoldSharp.Robust.Exact;
using Xunit;

namespace LorviTix.Tests;

public class ManifoldCoreTests
{
    [Fact]
    public void ProgressReporterOpensAdvancesAndClosesEachPhaseInOrder()
    {
        var seen = new List<(Phase Phase, double? Fraction)>();
        var reporter = new ProgressReporter((p, f) => seen.Add((p, f)));
        // With a total of 4, BeginPhase reports 0, Advance(2) reports 2/4 = 0.5, Advance(1)
        // reports 3/4 = 0.75 and CompletePhase reports 1.0.
        reporter.BeginPhase(Phase.Winding, 4);
        reporter.Advance(2);
        reporter.Advance(1);
        reporter.CompletePhase();
        // A total of 0 gives no fraction, so every report in this phase carries null.
        reporter.BeginPhase(Phase.Assemble, 0);
        reporter.Advance(5);
        reporter.CompletePhase();

        Assert.Equal(new (Phase, double?)[]
        {
            (Phase.Winding, 0.0), (Phase.Winding, 0.5), (Phase.Winding, 0.75), (Phase.Winding, 1.0),
            (Phase.Assemble, null), (Phase.Assemble, null),
        }, seen);
        Assert.Contains("phase: Assemble", reporter.ToString());
    }

    [Fact]
    public void Orient3dGivesExactSignsAcrossItsTiers()
    {
        var a = new Vec3(0, 0, 0);
        var b = new Vec3(1, 0, 0);
        var c = new Vec3(0, 1, 0);
        Assert.Equal(Sign.Pos, IntPred.Orient3dI(a, b, c, new Vec3(0, 0, 1)));
        Assert.Equal(Sign.Neg, IntPred.Orient3dI(a, b, c, new Vec3(0, 0, -1)));
        Assert.Equal(Sign.Zero, IntPred.Orient3dI(a, b, c, new Vec3(0.3, 0.7, 0)));
        // Coordinates too wide for the narrow tiers go through the BigInteger fallback.
        Assert.Equal(Sign.Zero, IntPred.Orient3dI(a, new Vec3(1e300, 0, 0), new Vec3(0, 1e-300, 0), new Vec3(1e200, 1e-310, 0)));
        // The same wide triangle with a point just above its plane must still give Pos.
        Assert.Equal(Sign.Pos, IntPred.Orient3dI(a, new Vec3(1e300, 0, 0), new Vec3(0, 1e-300, 0), new Vec3(0, 0, 1e-20)));
    }
}
