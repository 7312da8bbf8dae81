using ManifoldSharp;
using Xunit;

namespace LorviTix.Tests;

public class ManifoldBooleanTests
{
    // Corner indices of the six outward, counter-clockwise faces; bit 0 is x, bit 1 y, bit 2 z.
    static readonly int[][] Faces =
    {
        new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 },
        new[] { 2, 6, 7, 3 }, new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 },
    };

    /// <summary>A box as the converter builds it: separate vertices per face, then welded.</summary>
    static MeshGL64 BoxMesh(double x0, double y0, double z0, double x1, double y1, double z1, bool merge = true)
    {
        var mesh = new MeshGL64 { NumProp = 3 };
        foreach (var face in Faces)
        {
            ulong first = (ulong)mesh.NumVert();
            foreach (int c in face) mesh.VertProperties.AddRange(new[] { (c & 1) == 0 ? x0 : x1, (c & 2) == 0 ? y0 : y1, (c & 4) == 0 ? z0 : z1 });
            foreach (ulong v in new ulong[] { 0, 1, 2, 0, 2, 3 }) mesh.TriVerts.Add(first + v);
        }
        if (merge) mesh.Merge();
        return mesh;
    }

    static Manifold Box(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var box = Manifold.FromMeshGL64(BoxMesh(x0, y0, z0, x1, y1, z1));
        Assert.Equal(Error.NoError, box.Status());
        return box;
    }

    /// <summary>Closed the way the converter checks it: every edge, taken on exactly equal positions, matched by its reverse.</summary>
    static bool Closed(Manifold m)
    {
        var mesh = m.GetMeshGL64(-1);
        var ids = new Dictionary<(double, double, double), int>();
        var edges = new Dictionary<(int, int), int>();
        for (int t = 0; t < mesh.NumTri(); t++)
        {
            var (a, b, c) = mesh.GetTriVerts(t);
            var w = new[] { a, b, c }.Select(v => mesh.GetVertPos((int)v)).Select(p => ids.TryGetValue(p, out int id) ? id : ids[p] = ids.Count).ToArray();
            for (int j = 0; j < 3; j++)
            {
                if (w[j] != w[(j + 1) % 3]) edges[(w[j], w[(j + 1) % 3])] = edges.GetValueOrDefault((w[j], w[(j + 1) % 3])) + 1;
            }
        }
        return mesh.NumTri() > 0 && edges.All(e => edges.GetValueOrDefault((e.Key.Item2, e.Key.Item1)) == e.Value);
    }

    [Fact]
    public void OpeningCutOutOfWallGivesExpectedVolumeAreaAndClosedMesh()
    {
        var wall = Box(0, 0, 0, 1000, 200, 1000);
        var cut = wall.DifferenceWithEngine(Box(400, -50, 200, 600, 250, 800), BooleanEngine.Robust);
        Assert.Equal(Error.NoError, cut.Status());
        Assert.Equal(200e6 - 200 * 200 * 600, cut.Volume(), 1e-3);
        // Six faces, less the two holes, plus the four sides of the tunnel.
        Assert.Equal(2 * (1000 * 200 + 1000 * 1000 + 200 * 1000) - 2 * 200 * 600 + 1600 * 200, cut.SurfaceArea(), 1e-3);
        Assert.True(Closed(cut));

        // A cutter that only touches a face, or lies apart, leaves the wall as it was.
        foreach (var apart in new[] { Box(1000, 0, 0, 1200, 200, 200), Box(2000, 0, 0, 2200, 200, 200) })
        {
            var same = wall.DifferenceWithEngine(apart, BooleanEngine.Robust);
            Assert.Equal(200e6, same.Volume(), 1e-3);
            Assert.Equal(wall.SurfaceArea(), same.SurfaceArea(), 1e-3);
            Assert.True(Closed(same));
        }
    }

    [Fact]
    public void OverlappingOpeningsAreUnitedBeforeTheCut()
    {
        var wall = Box(0, 0, 0, 1000, 200, 1000);
        var hits = new List<Manifold> { Box(100, -10, 100, 400, 210, 400), Box(300, -10, 300, 600, 210, 600), Box(800, -10, 100, 900, 210, 200) };
        var union = Manifold.BatchBooleanWithEngine(hits, OpType.Add, BooleanEngine.Robust);
        Assert.Equal(Error.NoError, union.Status());
        // Two 300 × 300 squares sharing 100 × 100, and a separate 100 × 100, all 220 deep.
        Assert.Equal((2 * 300 * 300 - 100 * 100 + 100 * 100) * 220.0, union.Volume(), 1e-3);
        Assert.True(Closed(union));
        var cut = wall.DifferenceWithEngine(union, BooleanEngine.Robust);
        Assert.Equal(200e6 - (2 * 300 * 300) * 200.0, cut.Volume(), 1e-3);
        Assert.True(Closed(cut));
    }

    [Fact]
    public void OpenOrUnweldedMeshesAreReportedAndTheRobustConversionWeldsNearPoints()
    {
        var open = BoxMesh(0, 0, 0, 10, 10, 10);
        open.TriVerts.RemoveRange(0, 3);
        Assert.NotEqual(Error.NoError, Manifold.FromMeshGL64(open).Status());
        Assert.NotEqual(Error.NoError, Manifold.FromMeshGL64Robust(open).Status());
        Assert.True(Manifold.FromMeshGL64(open).IsEmpty());

        var badIndex = BoxMesh(0, 0, 0, 10, 10, 10);
        badIndex.TriVerts[0] = 99;
        Assert.Equal(Error.VertexOutOfBounds, Manifold.FromMeshGL64(badIndex).Status());

        // Separate face vertices that differ in the last bits only: the plain conversion sees an
        // open mesh, the robust one welds them.
        var jittered = BoxMesh(0, 0, 0, 10, 10, 10, merge: false);
        for (int i = 0; i < jittered.VertProperties.Count; i += 5) jittered.VertProperties[i] = Math.BitIncrement(jittered.VertProperties[i]);
        jittered.Merge();
        Assert.Equal(Error.NotManifold, Manifold.FromMeshGL64(jittered).Status());
        var robust = Manifold.FromMeshGL64Robust(jittered);
        Assert.Equal(Error.NoError, robust.Status());
        Assert.Equal(1000, robust.Volume(), 1e-9);
    }
}
