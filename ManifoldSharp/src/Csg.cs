using ManifoldSharp.Linalg;

namespace ManifoldSharp;

internal static class VecOps
{
    extension(Vec3)
    {
        public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
        public static Vec3 operator *(Vec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    }

    public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vec3 Cross(Vec3 a, Vec3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static double Length(Vec3 a) => Math.Sqrt(Dot(a, a));

    public static double Get(Vec3 a, int axis) => axis == 0 ? a.X : axis == 1 ? a.Y : a.Z;
}

/// <summary>Oriented plane n·p = W with a unit normal.</summary>
internal readonly record struct Plane(Vec3 N, double W)
{
    public Plane Flipped() => new(-N, -W);

    public double Distance(Vec3 p) => VecOps.Dot(N, p) - W;
}

/// <summary>Convex planar polygon; fragments keep the plane of the triangle they came from.</summary>
internal sealed class Poly
{
    public Vec3[] Verts;
    public Plane Plane;

    public Poly(Vec3[] verts, Plane plane) { Verts = verts; Plane = plane; }

    public void Flip()
    {
        Array.Reverse(Verts);
        Plane = Plane.Flipped();
    }
}

/// <summary>
/// Plane-splitting boolean on a BSP tree of each operand (the classic clip-to scheme), with
/// explicit stacks so that long convex chains cannot overflow the call stack.
/// </summary>
internal sealed class Bsp
{
    private const int Coplanar = 0, Front = 1, Back = 2, Spanning = 3;

    private sealed class Node
    {
        public Plane Plane;
        public bool HasPlane;
        public List<Poly> Polys = new();
        public int Front = -1, Back = -1;
    }

    private readonly List<Node> nodes = new() { new Node() };
    private readonly double eps;

    private Bsp(List<Poly> polys, double eps)
    {
        this.eps = eps;
        Build(polys);
    }

    /// <summary>
    /// Union, difference or intersection of two closed polygon sets. Points within
    /// <paramref name="eps"/> of a plane count as on it.
    /// </summary>
    public static List<Poly> Boolean(List<Poly> polysA, List<Poly> polysB, OpType op, double eps)
    {
        var a = new Bsp(polysA, eps);
        var b = new Bsp(polysB, eps);
        switch (op)
        {
            case OpType.Add:
                a.ClipTo(b);
                b.ClipTo(a);
                // Clipping the inverted B removes its faces that coincide with A's, so a shared
                // face is kept once.
                b.Invert();
                b.ClipTo(a);
                b.Invert();
                a.Build(b.AllPolys());
                return a.AllPolys();
            case OpType.Subtract:
                a.Invert();
                a.ClipTo(b);
                b.ClipTo(a);
                b.Invert();
                b.ClipTo(a);
                b.Invert();
                a.Build(b.AllPolys());
                a.Invert();
                return a.AllPolys();
            default:
                a.Invert();
                b.ClipTo(a);
                b.Invert();
                a.ClipTo(b);
                b.ClipTo(a);
                a.Build(b.AllPolys());
                a.Invert();
                return a.AllPolys();
        }
    }

    private void Build(List<Poly> polys)
    {
        var stack = new Stack<(int Node, List<Poly> Polys)>();
        stack.Push((0, polys));
        while (stack.Count > 0)
        {
            var (index, list) = stack.Pop();
            if (list.Count == 0) continue;
            var node = nodes[index];
            if (!node.HasPlane)
            {
                node.Plane = list[0].Plane;
                node.HasPlane = true;
            }
            var front = new List<Poly>();
            var back = new List<Poly>();
            foreach (var p in list) Split(node.Plane, p, node.Polys, node.Polys, front, back);
            if (front.Count > 0)
            {
                if (node.Front < 0) { node.Front = nodes.Count; nodes.Add(new Node()); }
                stack.Push((node.Front, front));
            }
            if (back.Count > 0)
            {
                if (node.Back < 0) { node.Back = nodes.Count; nodes.Add(new Node()); }
                stack.Push((node.Back, back));
            }
        }
    }

    /// <summary>Swaps solid and empty space.</summary>
    private void Invert()
    {
        foreach (var node in nodes)
        {
            foreach (var p in node.Polys) p.Flip();
            node.Plane = node.Plane.Flipped();
            (node.Front, node.Back) = (node.Back, node.Front);
        }
    }

    /// <summary>The parts of <paramref name="polys"/> outside the solid this tree bounds.</summary>
    private List<Poly> Clip(List<Poly> polys)
    {
        var result = new List<Poly>();
        if (!nodes[0].HasPlane)
        {
            result.AddRange(polys);
            return result;
        }
        var stack = new Stack<(int Node, List<Poly> Polys)>();
        stack.Push((0, polys));
        while (stack.Count > 0)
        {
            var (index, list) = stack.Pop();
            var node = nodes[index];
            var front = new List<Poly>();
            var back = new List<Poly>();
            foreach (var p in list) Split(node.Plane, p, front, back, front, back);
            if (node.Front >= 0) stack.Push((node.Front, front));
            else result.AddRange(front);
            // Behind a leaf plane is inside: those parts are dropped.
            if (node.Back >= 0) stack.Push((node.Back, back));
        }
        return result;
    }

    private void ClipTo(Bsp other)
    {
        foreach (var node in nodes) node.Polys = other.Clip(node.Polys);
    }

    private List<Poly> AllPolys()
    {
        var all = new List<Poly>();
        foreach (var node in nodes) all.AddRange(node.Polys);
        return all;
    }

    private void Split(Plane plane, Poly poly, List<Poly> coplanarFront, List<Poly> coplanarBack, List<Poly> front, List<Poly> back)
    {
        var verts = poly.Verts;
        var types = new int[verts.Length];
        int polyType = Coplanar;
        for (int i = 0; i < verts.Length; i++)
        {
            double t = plane.Distance(verts[i]);
            types[i] = t < -eps ? Back : t > eps ? Front : Coplanar;
            polyType |= types[i];
        }
        switch (polyType)
        {
            case Coplanar:
                (VecOps.Dot(plane.N, poly.Plane.N) > 0 ? coplanarFront : coplanarBack).Add(poly);
                return;
            case Front:
                front.Add(poly);
                return;
            case Back:
                back.Add(poly);
                return;
        }
        var f = new List<Vec3>(verts.Length + 1);
        var b = new List<Vec3>(verts.Length + 1);
        for (int i = 0; i < verts.Length; i++)
        {
            int j = (i + 1) % verts.Length;
            int ti = types[i], tj = types[j];
            Vec3 vi = verts[i], vj = verts[j];
            if (ti != Back) f.Add(vi);
            if (ti != Front) b.Add(vi);
            if ((ti | tj) == Spanning)
            {
                double t = (plane.W - VecOps.Dot(plane.N, vi)) / VecOps.Dot(plane.N, vj - vi);
                var v = vi + (vj - vi) * t;
                f.Add(v);
                b.Add(v);
            }
        }
        if (f.Count >= 3) front.Add(new Poly(f.ToArray(), poly.Plane));
        if (b.Count >= 3) back.Add(new Poly(b.ToArray(), poly.Plane));
    }
}

/// <summary>
/// Turns a polygon soup that bounds a solid into an indexed triangle mesh that is closed on
/// exactly equal positions: near-coincident points are welded, every edge is split at the
/// vertices lying on it (no T-junctions), and each polygon is fanned into triangles.
/// </summary>
internal static class MeshCleaner
{
    public static (double[] Pos, int[] Tri) Clean(List<Poly> polys, double tol)
    {
        var points = new List<Vec3>();
        var cells = new Dictionary<(long, long, long), List<int>>();
        int Weld(Vec3 p)
        {
            long cx = (long)Math.Floor(p.X / tol), cy = (long)Math.Floor(p.Y / tol), cz = (long)Math.Floor(p.Z / tol);
            for (long x = cx - 1; x <= cx + 1; x++)
                for (long y = cy - 1; y <= cy + 1; y++)
                    for (long z = cz - 1; z <= cz + 1; z++)
                    {
                        if (!cells.TryGetValue((x, y, z), out var list)) continue;
                        foreach (int i in list)
                        {
                            var d = points[i] - p;
                            if (VecOps.Dot(d, d) <= tol * tol) return i;
                        }
                    }
            if (!cells.TryGetValue((cx, cy, cz), out var own)) cells[(cx, cy, cz)] = own = new List<int>();
            own.Add(points.Count);
            points.Add(p);
            return points.Count - 1;
        }

        var loops = new List<List<int>>(polys.Count);
        foreach (var poly in polys)
        {
            var loop = new List<int>(poly.Verts.Length);
            foreach (var v in poly.Verts)
            {
                int w = Weld(v);
                if (loop.Count == 0 || loop[^1] != w) loop.Add(w);
            }
            while (loop.Count > 1 && loop[^1] == loop[0]) loop.RemoveAt(loop.Count - 1);
            // A loop of one or two points bounds nothing: its edges cancel each other.
            if (loop.Count >= 3) loops.Add(loop);
        }

        var onEdge = new EdgeSplitter(points, tol);
        var tris = new List<int>();
        foreach (var loop in loops)
        {
            var full = new List<int>(loop.Count);
            for (int i = 0; i < loop.Count; i++)
            {
                full.Add(loop[i]);
                full.AddRange(onEdge.Between(loop[i], loop[(i + 1) % loop.Count]));
            }
            Fan(full, points, tris);
        }

        // Only vertices that a triangle uses are kept, in order of first use.
        var map = new int[points.Count];
        Array.Fill(map, -1);
        var pos = new List<double>();
        var tri = new int[tris.Count];
        for (int i = 0; i < tris.Count; i++)
        {
            int v = tris[i];
            if (map[v] < 0)
            {
                map[v] = pos.Count / 3;
                pos.Add(points[v].X);
                pos.Add(points[v].Y);
                pos.Add(points[v].Z);
            }
            tri[i] = map[v];
        }
        return (pos.ToArray(), tri);
    }

    /// <summary>
    /// Triangulates a weakly convex loop as a fan. The apex is a corner whose neighbours are
    /// corners too, so no fan triangle is flat; without one, a new centre point is the apex.
    /// Any fan gives back the loop's own edges, so the mesh stays closed either way.
    /// </summary>
    private static void Fan(List<int> loop, List<Vec3> points, List<int> tris)
    {
        int n = loop.Count;
        if (n == 3)
        {
            Emit(tris, loop[0], loop[1], loop[2]);
            return;
        }
        // Newell normal about the first point, so that far-off coordinates do not cancel.
        var origin = points[loop[0]];
        var normal = new Vec3();
        var centre = new Vec3();
        for (int i = 0; i < n; i++)
        {
            Vec3 a = points[loop[i]] - origin, b = points[loop[(i + 1) % n]] - origin;
            normal += VecOps.Cross(a, b);
            centre += a;
        }
        double area = VecOps.Length(normal);
        var sine = new double[n];
        for (int i = 0; i < n; i++)
        {
            Vec3 p = points[loop[(i + n - 1) % n]], c = points[loop[i]], q = points[loop[(i + 1) % n]];
            Vec3 e1 = c - p, e2 = q - c;
            double lengths = VecOps.Length(e1) * VecOps.Length(e2) * area;
            sine[i] = lengths > 0 ? VecOps.Dot(VecOps.Cross(e1, e2), normal) / lengths : 0;
        }
        int apex = -1;
        double best = 1e-9;
        for (int i = 0; i < n; i++)
        {
            double worst = Math.Min(sine[i], Math.Min(sine[(i + n - 1) % n], sine[(i + 1) % n]));
            if (worst > best) { best = worst; apex = i; }
        }
        if (apex >= 0 || !(area > 0))
        {
            apex = Math.Max(apex, 0);
            for (int i = 1; i + 1 < n; i++) Emit(tris, loop[apex], loop[(apex + i) % n], loop[(apex + i + 1) % n]);
            return;
        }
        int mid = points.Count;
        points.Add(origin + centre * (1.0 / n));
        for (int i = 0; i < n; i++) Emit(tris, mid, loop[i], loop[(i + 1) % n]);
    }

    private static void Emit(List<int> tris, int a, int b, int c)
    {
        // A triangle with a repeated corner only adds an edge and its reverse: leaving it out keeps
        // the mesh closed.
        if (a == b || b == c || c == a) return;
        tris.Add(a);
        tris.Add(b);
        tris.Add(c);
    }

    /// <summary>Finds the welded points that lie inside an edge, using the points sorted per axis.</summary>
    private sealed class EdgeSplitter
    {
        private readonly List<Vec3> points;
        private readonly double tol;
        private readonly int[][] order = new int[3][];
        private readonly double[][] keys = new double[3][];

        public EdgeSplitter(List<Vec3> points, double tol)
        {
            this.points = points;
            this.tol = tol;
            for (int axis = 0; axis < 3; axis++)
            {
                order[axis] = Enumerable.Range(0, points.Count).ToArray();
                keys[axis] = points.Select(p => VecOps.Get(p, axis)).ToArray();
                Array.Sort(keys[axis], order[axis]);
            }
        }

        /// <summary>The points strictly inside edge u→v, ordered from u to v.</summary>
        public List<int> Between(int u, int v)
        {
            // Both directions of an edge are worked out from the lower index, so they always find
            // the same points.
            int a = Math.Min(u, v), b = Math.Max(u, v);
            Vec3 pa = points[a], d = points[b] - pa;
            double length2 = VecOps.Dot(d, d);
            double length = Math.Sqrt(length2);
            int bestAxis = 0, bestLo = 0, bestHi = 0;
            for (int axis = 0; axis < 3; axis++)
            {
                double c0 = VecOps.Get(pa, axis), c1 = VecOps.Get(points[b], axis);
                int lo = LowerBound(keys[axis], Math.Min(c0, c1) - tol);
                int hi = LowerBound(keys[axis], Math.BitIncrement(Math.Max(c0, c1) + tol));
                if (axis == 0 || hi - lo < bestHi - bestLo) (bestAxis, bestLo, bestHi) = (axis, lo, hi);
            }
            var found = new List<(double T, int V)>();
            for (int k = bestLo; k < bestHi; k++)
            {
                int w = order[bestAxis][k];
                if (w == a || w == b) continue;
                var r = points[w] - pa;
                double t = VecOps.Dot(r, d) / length2;
                if (t * length <= tol || (1 - t) * length <= tol) continue;
                var off = r - d * t;
                if (VecOps.Dot(off, off) <= tol * tol) found.Add((t, w));
            }
            found.Sort((x, y) => x.T.CompareTo(y.T));
            var result = found.Select(x => x.V).ToList();
            if (u != a) result.Reverse();
            return result;
        }

        private static int LowerBound(double[] sorted, double value)
        {
            int lo = 0, hi = sorted.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >>> 1;
                if (sorted[mid] < value) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }
    }
}
