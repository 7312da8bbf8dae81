using ManifoldSharp.Linalg;

namespace ManifoldSharp;

/// <summary>
/// A closed, consistently oriented triangle mesh, or the <see cref="Error"/> that kept a mesh from
/// becoming one. Booleans never throw on bad input: an operand's error carries into the result.
/// </summary>
public sealed class Manifold
{
    /// <summary>Plane thickness of the booleans, relative to the largest coordinate.</summary>
    private const double PlaneEpsilon = 1e-10;

    /// <summary>Weld distance of output vertices, relative to the largest coordinate.</summary>
    private const double WeldTolerance = 1e-9;

    private readonly double[] pos;
    private readonly int[] tri;
    private readonly Error status;

    private Manifold(double[] pos, int[] tri, Error status)
    {
        this.pos = pos;
        this.tri = tri;
        this.status = status;
    }

    private static Manifold Invalid(Error status) => new(Array.Empty<double>(), Array.Empty<int>(), status);

    /// <summary>
    /// Takes the mesh as it is indexed: every edge must be used exactly twice, once in each
    /// direction. Call <see cref="MeshGL64.Merge"/> first for a soup with separate face vertices.
    /// </summary>
    public static Manifold FromMeshGL64(MeshGL64 mesh) => FromMesh(mesh, robust: false);

    /// <summary>
    /// Like <see cref="FromMeshGL64"/>, but first welds near-coincident vertices, splits edges at
    /// vertices lying on them and drops collapsed triangles.
    /// </summary>
    public static Manifold FromMeshGL64Robust(MeshGL64 mesh) => FromMesh(mesh, robust: true);

    private static Manifold FromMesh(MeshGL64 mesh, bool robust)
    {
        if (mesh.NumProp < 3) return Invalid(Error.MissingPositionProperties);
        if (mesh.VertProperties.Count % mesh.NumProp != 0 || mesh.TriVerts.Count % 3 != 0) return Invalid(Error.PropertiesWrongLength);
        int vertCount = mesh.NumVert();
        var pos = new double[vertCount * 3];
        for (int v = 0; v < vertCount; v++)
        {
            var (x, y, z) = mesh.GetVertPos(v);
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)) return Invalid(Error.NonFiniteVertex);
            (pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]) = (x, y, z);
        }
        var tri = new int[mesh.TriVerts.Count];
        for (int i = 0; i < tri.Length; i++)
        {
            if (mesh.TriVerts[i] >= (ulong)vertCount) return Invalid(Error.VertexOutOfBounds);
            tri[i] = (int)mesh.TriVerts[i];
        }
        if (robust)
        {
            var polys = new List<Poly>(tri.Length / 3);
            for (int t = 0; t < tri.Length; t += 3)
                polys.Add(new Poly(new[] { At(pos, tri[t]), At(pos, tri[t + 1]), At(pos, tri[t + 2]) }, default));
            (pos, tri) = MeshCleaner.Clean(polys, Scale(pos) * WeldTolerance);
        }
        if (!IsManifold(tri)) return Invalid(Error.NotManifold);
        // Unused vertices are dropped, keeping the order of first use.
        var map = new Dictionary<int, int>();
        var used = new List<double>();
        for (int i = 0; i < tri.Length; i++)
        {
            if (!map.TryGetValue(tri[i], out int to))
            {
                map[tri[i]] = to = map.Count;
                used.AddRange(pos.AsSpan(tri[i] * 3, 3).ToArray());
            }
            tri[i] = to;
        }
        return new Manifold(used.ToArray(), tri, Error.NoError);
    }

    /// <summary>Every directed edge occurs once and its reverse once; no triangle repeats a corner.</summary>
    private static bool IsManifold(int[] tri)
    {
        var edges = new HashSet<long>(tri.Length);
        for (int t = 0; t < tri.Length; t += 3)
        {
            for (int j = 0; j < 3; j++)
            {
                int a = tri[t + j], b = tri[t + (j + 1) % 3];
                if (a == b || !edges.Add((long)a << 32 | (uint)b)) return false;
            }
        }
        foreach (long e in edges)
        {
            if (!edges.Contains(((e & 0xffff_ffffL) << 32) | (e >> 32))) return false;
        }
        return true;
    }

    public Error Status() => status;

    public bool IsEmpty() => tri.Length == 0;

    public double Volume()
    {
        if (tri.Length == 0) return 0;
        // Tetrahedra are taken from the first vertex rather than the origin, which keeps far-off
        // coordinates from cancelling.
        Vec3 origin = At(pos, 0);
        double sum = 0;
        for (int t = 0; t < tri.Length; t += 3)
        {
            Vec3 a = At(pos, tri[t]) - origin, b = At(pos, tri[t + 1]) - origin, c = At(pos, tri[t + 2]) - origin;
            sum += VecOps.Dot(a, VecOps.Cross(b, c));
        }
        return sum / 6;
    }

    public double SurfaceArea()
    {
        double sum = 0;
        for (int t = 0; t < tri.Length; t += 3)
        {
            Vec3 a = At(pos, tri[t]);
            sum += VecOps.Length(VecOps.Cross(At(pos, tri[t + 1]) - a, At(pos, tri[t + 2]) - a));
        }
        return sum / 2;
    }

    /// <summary>
    /// Combines all manifolds with <paramref name="op"/>; a difference takes all the others from
    /// the first. Both engines run the same plane-splitting boolean.
    /// </summary>
    public static Manifold BatchBooleanWithEngine(List<Manifold> manifolds, OpType op, BooleanEngine engine)
    {
        if (manifolds.Count == 0) return Invalid(Error.NoError);
        if (op == OpType.Subtract)
        {
            var result = manifolds[0];
            for (int i = 1; i < manifolds.Count; i++) result = Boolean(result, manifolds[i], op);
            return result;
        }
        // Union and intersection do not depend on order, so they are taken pairwise in rounds:
        // operands stay alike in size instead of one growing result meeting every small one.
        var round = manifolds;
        while (round.Count > 1)
        {
            var next = new List<Manifold>((round.Count + 1) / 2);
            for (int i = 0; i + 1 < round.Count; i += 2) next.Add(Boolean(round[i], round[i + 1], op));
            if (round.Count % 2 == 1) next.Add(round[^1]);
            round = next;
        }
        return round[0];
    }

    public Manifold DifferenceWithEngine(Manifold other, BooleanEngine engine) => Boolean(this, other, OpType.Subtract);

    /// <summary>The mesh with positions only (NumProp 3); no normal channel is written.</summary>
    public MeshGL64 GetMeshGL64(int normalIdx)
    {
        var mesh = new MeshGL64 { NumProp = 3 };
        mesh.VertProperties.AddRange(pos);
        foreach (int v in tri) mesh.TriVerts.Add((ulong)v);
        return mesh;
    }

    private static Manifold Boolean(Manifold a, Manifold b, OpType op)
    {
        if (a.status != Error.NoError) return a;
        if (b.status != Error.NoError) return b;
        double scale = Math.Max(Scale(a.pos), Scale(b.pos));
        if (a.IsEmpty() || b.IsEmpty() || Apart(a.pos, b.pos, scale * WeldTolerance))
        {
            return op switch
            {
                OpType.Add => Concat(a, b),
                OpType.Subtract => a,
                _ => Invalid(Error.NoError),
            };
        }
        var polys = Bsp.Boolean(a.Polys(), b.Polys(), op, scale * PlaneEpsilon);
        var (pos, tri) = MeshCleaner.Clean(polys, scale * WeldTolerance);
        return new Manifold(pos, tri, Error.NoError);
    }

    private List<Poly> Polys()
    {
        var polys = new List<Poly>(tri.Length / 3);
        for (int t = 0; t < tri.Length; t += 3)
        {
            Vec3 a = At(pos, tri[t]), b = At(pos, tri[t + 1]), c = At(pos, tri[t + 2]);
            var n = VecOps.Cross(b - a, c - a);
            double length = VecOps.Length(n);
            // A flat triangle bounds nothing and has no plane to split by.
            if (!(length > 0)) continue;
            n *= 1 / length;
            polys.Add(new Poly(new[] { a, b, c }, new Plane(n, VecOps.Dot(n, a))));
        }
        return polys;
    }

    private static Manifold Concat(Manifold a, Manifold b)
    {
        int offset = a.pos.Length / 3;
        return new Manifold(a.pos.Concat(b.pos).ToArray(), a.tri.Concat(b.tri.Select(v => v + offset)).ToArray(), Error.NoError);
    }

    private static bool Apart(double[] a, double[] b, double gap)
    {
        for (int axis = 0; axis < 3; axis++)
        {
            var (aMin, aMax) = Range(a, axis);
            var (bMin, bMax) = Range(b, axis);
            if (aMin > bMax + gap || bMin > aMax + gap) return true;
        }
        return false;
    }

    private static (double Min, double Max) Range(double[] pos, int axis)
    {
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        for (int i = axis; i < pos.Length; i += 3)
        {
            min = Math.Min(min, pos[i]);
            max = Math.Max(max, pos[i]);
        }
        return (min, max);
    }

    /// <summary>The largest absolute coordinate, at least 1e-300 so tolerances never vanish.</summary>
    private static double Scale(double[] pos)
    {
        double scale = 1e-300;
        foreach (double c in pos) scale = Math.Max(scale, Math.Abs(c));
        return scale;
    }

    private static Vec3 At(double[] pos, int v) => new(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);
}
