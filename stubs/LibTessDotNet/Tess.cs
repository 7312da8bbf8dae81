// Stands in for LibTessDotNet (not served here) — written for this project, not the library's code.
// Only what the converter's own geometry engine calls: contours projected on XY (the engine always
// passes the normal (0,0,1)), the positive winding rule for simple contours (counter-clockwise
// outlines, clockwise holes, islands inside holes), triangles (polySize 3) by ear clipping with
// hole bridging, and the boundary contours of the filled region. It creates no vertices, so every
// output vertex keeps the Data of the input vertex it came from; the combine callback is never
// needed.
namespace LibTessDotNet;

public struct Vec3
{
    public float X, Y, Z;
}

public struct ContourVertex
{
    public Vec3 Position;
    public object Data;
}

public enum WindingRule { Positive }

public enum ElementType { Polygons, BoundaryContours }

public enum ContourOrientation { Original }

public delegate object CombineCallback(Vec3 position, object[] data, float[] weights);

public sealed class Tess
{
    private readonly List<ContourVertex> _input = new();
    private readonly List<int[]> _contours = new();

    public ContourVertex[] Vertices { get; private set; } = Array.Empty<ContourVertex>();
    public int VertexCount => Vertices.Length;
    /// <summary>Polygons: three vertex indices per triangle. BoundaryContours: start and count per contour.</summary>
    public int[] Elements { get; private set; } = Array.Empty<int>();
    public int ElementCount { get; private set; }

    public void AddContour(ContourVertex[] vertices, ContourOrientation orientation)
    {
        var indices = new int[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            indices[i] = _input.Count;
            _input.Add(vertices[i]);
        }
        _contours.Add(indices);
    }

    public void Tessellate(WindingRule windingRule, ElementType elementType, int polySize,
        CombineCallback? combineCallback, Vec3 normal)
    {
        var regions = Regions();
        if (elementType == ElementType.BoundaryContours)
        {
            var vertices = new List<ContourVertex>();
            var elements = new List<int>();
            foreach (var (outer, holes) in regions)
                foreach (var ring in holes.Prepend(outer))
                {
                    elements.Add(vertices.Count);
                    elements.Add(ring.Count);
                    vertices.AddRange(ring.Select(i => _input[i]));
                }
            Vertices = vertices.ToArray();
            Elements = elements.ToArray();
            ElementCount = elements.Count / 2;
            return;
        }

        var triangles = new List<int>();
        foreach (var (outer, holes) in regions)
            EarClip(Bridge(outer, holes), triangles);
        // Only the vertices that a triangle uses are kept, in input order.
        var map = new Dictionary<int, int>();
        foreach (int i in triangles.Order()) map.TryAdd(i, map.Count);
        Vertices = map.Keys.Select(i => _input[i]).ToArray();
        Elements = triangles.Select(i => map[i]).ToArray();
        ElementCount = triangles.Count / 3;
    }

    private double X(int i) => _input[i].Position.X;
    private double Y(int i) => _input[i].Position.Y;

    private double Cross(int a, int b, int c)
        => (X(b) - X(a)) * (Y(c) - Y(a)) - (Y(b) - Y(a)) * (X(c) - X(a));

    private bool Same(int a, int b) => X(a) == X(b) && Y(a) == Y(b);

    private double SignedArea(List<int> ring)
    {
        double sum = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            int a = ring[i], b = ring[(i + 1) % ring.Count];
            sum += X(a) * Y(b) - X(b) * Y(a);
        }
        return sum / 2;
    }

    /// <summary>Even-odd crossing test: 1 inside, -1 outside, 0 on the boundary.</summary>
    private int Inside(List<int> ring, double px, double py)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            double xi = X(ring[i]), yi = Y(ring[i]), xj = X(ring[j]), yj = Y(ring[j]);
            double cross = (xj - xi) * (py - yi) - (yj - yi) * (px - xi);
            if (cross == 0 && Math.Min(xi, xj) <= px && px <= Math.Max(xi, xj)
                && Math.Min(yi, yj) <= py && py <= Math.Max(yi, yj)) return 0;
            if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside ? 1 : -1;
    }

    /// <summary>
    /// The filled regions under the positive winding rule: every counter-clockwise contour with
    /// the clockwise contours that lie directly inside it. A clockwise contour outside every
    /// outline has winding -1 and fills nothing.
    /// </summary>
    private List<(List<int> Outer, List<List<int>> Holes)> Regions()
    {
        var rings = new List<(List<int> Ring, double Area)>();
        foreach (var contour in _contours)
        {
            var ring = new List<int>();
            foreach (int i in contour)
                if (ring.Count == 0 || !Same(ring[^1], i)) ring.Add(i);
            while (ring.Count > 1 && Same(ring[0], ring[^1])) ring.RemoveAt(ring.Count - 1);
            if (ring.Count < 3) continue;
            double area = SignedArea(ring);
            if (area != 0) rings.Add((ring, area));
        }
        var outers = rings.Where(r => r.Area > 0).OrderBy(r => r.Area).ToList();
        var regions = outers.Select(r => (Outer: r.Ring, Holes: new List<List<int>>())).ToList();
        foreach (var (hole, _) in rings.Where(r => r.Area < 0))
        {
            // The smallest outline that holds a point of the hole owns it.
            for (int k = 0; k < outers.Count; k++)
            {
                int side = 0;
                foreach (int i in hole)
                    if ((side = Inside(outers[k].Ring, X(i), Y(i))) != 0) break;
                if (side >= 0 && Math.Abs(SignedArea(hole)) <= outers[k].Area)
                {
                    regions[k].Holes.Add(hole);
                    break;
                }
            }
        }
        return regions;
    }

    private bool SegmentsCross(int a, int b, int c, int d)
    {
        // Segments that share an end point do not count as crossing.
        if (Same(a, c) || Same(a, d) || Same(b, c) || Same(b, d)) return false;
        double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        return (d1 == 0 && OnSegment(a, b, c)) || (d2 == 0 && OnSegment(a, b, d))
            || (d3 == 0 && OnSegment(c, d, a)) || (d4 == 0 && OnSegment(c, d, b));
    }

    private bool OnSegment(int a, int b, int p)
        => Math.Min(X(a), X(b)) <= X(p) && X(p) <= Math.Max(X(a), X(b))
        && Math.Min(Y(a), Y(b)) <= Y(p) && Y(p) <= Math.Max(Y(a), Y(b));

    /// <summary>Whether the direction from ring[at] to point p starts into the filled side (left of the ring).</summary>
    private bool LocallyInside(List<int> ring, int at, int p)
    {
        int prev = ring[(at - 1 + ring.Count) % ring.Count], a = ring[at], next = ring[(at + 1) % ring.Count];
        return Cross(prev, a, next) >= 0
            ? Cross(a, next, p) > 0 && Cross(a, prev, p) < 0
            : Cross(a, next, p) > 0 || Cross(a, prev, p) < 0;
    }

    /// <summary>Joins every hole to the outline by a pair of opposite bridge edges, giving one ring.</summary>
    private List<int> Bridge(List<int> outer, List<List<int>> holes)
    {
        var ring = new List<int>(outer);
        var pending = holes.OrderByDescending(hole => hole.Max(X)).ToList();
        while (pending.Count > 0)
        {
            var hole = pending[0];
            pending.RemoveAt(0);
            int bestHole = 0, bestRing = -1;
            double bestDistance = double.PositiveInfinity;
            for (int h = 0; h < hole.Count; h++)
            {
                for (int r = 0; r < ring.Count; r++)
                {
                    int a = hole[h], b = ring[r];
                    double distance = (X(a) - X(b)) * (X(a) - X(b)) + (Y(a) - Y(b)) * (Y(a) - Y(b));
                    if (distance >= bestDistance) continue;
                    if (!Same(a, b) && (!LocallyInside(ring, r, a) || !LocallyInside(hole, h, b))) continue;
                    if (Blocked(a, b, ring) || Blocked(a, b, hole) || pending.Any(other => Blocked(a, b, other))) continue;
                    (bestHole, bestRing, bestDistance) = (h, r, distance);
                }
            }
            // Without a clear bridge (rounding), the nearest outline vertex is used.
            if (bestRing < 0)
                bestRing = Enumerable.Range(0, ring.Count).MinBy(r =>
                    Math.Pow(X(ring[r]) - X(hole[0]), 2) + Math.Pow(Y(ring[r]) - Y(hole[0]), 2));
            // outline vertex, the whole hole from its bridge vertex back to it, the outline vertex again
            var spliced = new List<int>(hole.Count + 2);
            for (int k = 0; k <= hole.Count; k++) spliced.Add(hole[(bestHole + k) % hole.Count]);
            spliced.Add(ring[bestRing]);
            ring.InsertRange(bestRing + 1, spliced);
        }
        return ring;
    }

    private bool Blocked(int a, int b, List<int> ring)
    {
        for (int i = 0; i < ring.Count; i++)
            if (SegmentsCross(a, b, ring[i], ring[(i + 1) % ring.Count])) return true;
        return false;
    }

    private bool InTriangle(int a, int b, int c, int p)
        => Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

    private bool IsEar(List<int> ring, int at)
    {
        int n = ring.Count;
        int a = ring[(at - 1 + n) % n], b = ring[at], c = ring[(at + 1) % n];
        if (Cross(a, b, c) <= 0) return false;
        for (int k = 2; k < n - 1; k++)
        {
            int p = ring[(at + k) % n];
            if (Same(p, a) || Same(p, b) || Same(p, c)) continue;
            int pp = ring[(at + k - 1) % n], pn = ring[(at + k + 1) % n];
            // Only a reflex or straight vertex inside the candidate can make it overlap the rest.
            if (InTriangle(a, b, c, p) && Cross(pp, p, pn) <= 0) return false;
        }
        return true;
    }

    private void EarClip(List<int> ring, List<int> triangles)
    {
        int at = 0, misses = 0;
        while (ring.Count > 3)
        {
            at %= ring.Count;
            if (IsEar(ring, at))
            {
                int n = ring.Count;
                triangles.AddRange(new[] { ring[(at - 1 + n) % n], ring[at], ring[(at + 1) % n] });
                ring.RemoveAt(at);
                misses = 0;
                continue;
            }
            at++;
            if (++misses < ring.Count) continue;
            // No ear left (rounding or a degenerate ring): a vertex without area goes first,
            // otherwise the next convex corner is cut as it is.
            int n2 = ring.Count;
            int drop = Enumerable.Range(0, n2).FirstOrDefault(
                i => Cross(ring[(i - 1 + n2) % n2], ring[i], ring[(i + 1) % n2]) == 0, -1);
            if (drop >= 0) ring.RemoveAt(drop);
            else
            {
                int cut = Enumerable.Range(0, n2).FirstOrDefault(
                    i => Cross(ring[(i - 1 + n2) % n2], ring[i], ring[(i + 1) % n2]) > 0, 0);
                triangles.AddRange(new[] { ring[(cut - 1 + n2) % n2], ring[cut], ring[(cut + 1) % n2] });
                ring.RemoveAt(cut);
            }
            misses = 0;
        }
        if (ring.Count == 3 && Cross(ring[0], ring[1], ring[2]) > 0) triangles.AddRange(ring);
    }
}
