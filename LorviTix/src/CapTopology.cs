using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace LorviTix;

/// <summary>
/// Detects, from mesh topology alone, whether each mesh is a closed, consistently oriented solid
/// and which way it faces.
///
/// Vertices are welded on a scaled integer grid, every undirected edge must be used equally in
/// both directions unless its imbalance cancels across T-junctions (at most 4000 defective edges
/// per mesh), and the orientation follows from the sign of the summed signed volume.
/// </summary>
internal static class CapTopology
{
    internal const byte NotEligible = 0;
    internal const byte Outward = 1;
    internal const byte Inward = 2;

    private const int MaxDefectEdges = 4000;
    private const double OnEdgeToleranceMm = 0.02;

    internal sealed record Result(
        byte[] VertexFlags,
        byte[] MeshFlags,
        int Meshes,
        int EligibleMeshes,
        int InwardMeshes,
        long Draws,
        long EligibleDraws,
        long BuildMilliseconds);

    /// <summary>
    /// Flags are indexed by vertex and by mesh position in model.Meshes; a skipped mesh keeps
    /// NotEligible (0) in both.
    /// </summary>
    internal static Result Build(SubModel model, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var pos = model.Pos;
        var idx = model.Idx;
        int vertexCount = pos.Length / 3;
        var vertexFlags = new byte[vertexCount];
        var meshFlags = new byte[model.Meshes.Count];
        int meshIdx = -1;
        bool[] touched = new bool[vertexCount];
        var weld = new Dictionary<(long, long, long), int>();
        var edges = new Dictionary<long, long>();
        int meshes = 0;
        int eligibleMeshes = 0;
        int inwardMeshes = 0;
        long draws = 0;
        long eligibleDraws = 0;

        foreach (var mesh in model.Meshes)
        {
            meshIdx++;
            cancellationToken.ThrowIfCancellationRequested();
            // A mesh with zero or negative InstCount still counts as one draw.
            long instances = Math.Max(1, mesh.InstCount);
            draws += instances;
            int first = mesh.First;
            // Trailing indices that do not form a whole triangle are ignored.
            int countMultipleOfThree = mesh.Count - mesh.Count % 3;
            // The long cast keeps first + count from overflowing int before the bounds check.
            if (countMultipleOfThree < 12 || first < 0 || (long)first + countMultipleOfThree > idx.Length)
            {
                // Fewer than four triangles cannot enclose a volume; skip the range bounds/edge scan.
                meshes++;
                continue;
            }
            meshes++;
            // weld and edges are shared scratch, so Classify must clear them before each mesh.
            byte orientation = Classify(pos, idx, first, countMultipleOfThree, vertexCount, weld, edges);
            meshFlags[meshIdx] = orientation;
            if (orientation != NotEligible)
            {
                eligibleMeshes++;
                eligibleDraws += instances;
                if (orientation == Inward)
                {
                    inwardMeshes++;
                }
            }
            for (int i = first; i < first + countMultipleOfThree; i++)
            {
                uint vertex = idx[i];
                // Out-of-range indices are skipped here; Classify has already rejected such a
                // mesh, so its flag is NotEligible anyway.
                if (vertex >= (uint)vertexCount)
                {
                    continue;
                }
                if (!touched[vertex])
                {
                    // The first mesh using a vertex sets its flag; a later mesh that disagrees
                    // makes the vertex not eligible.
                    touched[vertex] = true;
                    vertexFlags[vertex] = orientation;
                }
                else if (vertexFlags[vertex] != orientation)
                {
                    vertexFlags[vertex] = NotEligible;
                }
            }
        }
        return new Result(vertexFlags, meshFlags, meshes, eligibleMeshes, inwardMeshes, draws, eligibleDraws, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Returns OUTWARD, INWARD, or NOT_ELIGIBLE for one mesh: every undirected edge is used
    /// equally in both directions, at most MaxDefectEdges defective edges, defects cancel
    /// across T-junctions, and the triangle-sum orientation is definite.
    /// weld and edges are caller-owned scratch reused across meshes (cleared here).
    /// </summary>
    private static byte Classify(
        float[] pos, uint[] idx, int first, int count, int vertexCount,
        Dictionary<(long, long, long), int> weld, Dictionary<long, long> edges)
    {
        weld.Clear();
        edges.Clear();
        // Accumulate a genuine Σ(p0×p1)·p2 signed volume plus the magnitudes the degeneracy
        // relative tolerance needs; no keep-one-sign clamping.
        double volume6 = 0;
        double maxScale = 0;
        int validTriangles = 0;
        Span<int> corners = stackalloc int[3];
        // The first vertex becomes the local origin for the volume sum; an invalid one rejects the
        // mesh before any position is read.
        uint first0 = idx[first];
        if (first0 >= (uint)vertexCount)
        {
            return NotEligible;
        }
        double ox = pos[first0 * 3];
        double oy = pos[first0 * 3 + 1];
        double oz = pos[first0 * 3 + 2];
        for (int i = first; i < first + count; i += 3)
        {
            uint I0 = idx[i];
            uint I1 = idx[i + 1];
            uint I2 = idx[i + 2];
            if (I0 >= (uint)vertexCount || I1 >= (uint)vertexCount || I2 >= (uint)vertexCount)
            {
                return NotEligible;
            }
            corners[0] = Weld(pos, I0, weld);
            corners[1] = Weld(pos, I1, weld);
            corners[2] = Weld(pos, I2, weld);
            // Triangles that collapse after welding add no edges and no volume.
            if (corners[0] == corners[1] || corners[1] == corners[2] || corners[0] == corners[2])
            {
                continue;
            }
            validTriangles++;
            for (int corner = 0; corner < 3; corner++)
            {
                int start = corners[corner];
                int end = corners[(corner + 1) % 3];
                // The smaller id goes in the high 32 bits, so both directions of an edge share one
                // key; ids are welded-vertex counts and fit in 32 bits.
                long key = ((long)Math.Min(start, end) << 32) | (long)Math.Max(start, end);
                // Low half counts every use of the edge, high half the uses running from the smaller index.
                long increment = 1L + (start < end ? 1L << 32 : 0L);
                edges[key] = (edges.TryGetValue(key, out long existing) ? existing : 0) + increment;
            }
            // Shift all triangle coordinates to the mesh's first vertex before subtracting so the
            // signed volume does not cancel for a model placed far from the origin.
            double px = pos[I0 * 3] - ox;
            double py = pos[I0 * 3 + 1] - oy;
            double pz = pos[I0 * 3 + 2] - oz;
            double qx = pos[I1 * 3] - ox;
            double qy = pos[I1 * 3 + 1] - oy;
            double qz = pos[I1 * 3 + 2] - oz;
            double rx = pos[I2 * 3] - ox;
            double ry = pos[I2 * 3 + 1] - oy;
            double rz = pos[I2 * 3 + 2] - oz;
            volume6 += px * (qy * rz - qz * ry)
                       - py * (qx * rz - qz * rx)
                       + pz * (qx * ry - qy * rx);
            maxScale = Math.Max(maxScale, Math.Max(Math.Abs(px), Math.Max(Math.Abs(py), Math.Abs(pz))));
        }
        if (validTriangles < 4 || edges.Count == 0)
        {
            return NotEligible;
        }
        List<(int A, int B, int Net)>? defects = null;
        foreach (var (edgeKey, useCounts) in edges)
        {
            long A = edgeKey >> 32;
            long B = edgeKey & 0xffffffffL;
            // Net is forward uses minus backward uses, i.e. high*2 - low. Example: 3 uses with 2
            // forward gives 2*2-3 = 1.
            int net = (int)((useCounts >> 32) * 2 - (useCounts & 0xffffffffL));
            if (net != 0)
            {
                defects ??= new List<(int A, int B, int Net)>();
                // Once 4000 defects are collected, the next one rejects the mesh. This caps the
                // quadratic T-junction check.
                if (defects.Count >= MaxDefectEdges)
                {
                    return NotEligible;
                }
                defects.Add(((int)A, (int)B, net));
            }
        }
        if (defects != null && !DefectsCancelAcrossTJunctions(defects, weld))
        {
            return NotEligible;
        }
        // Scale only for the degeneracy test; the comparison itself stays unclamped.
        double volumeScale = Math.Max(maxScale, 1.0);
        // The tolerance grows with the cube of the extent. Example: an extent of 10 gives a
        // threshold of 1e-6, and anything below 1 uses 1e-9.
        if (Math.Abs(volume6) < 1e-9 * volumeScale * volumeScale * volumeScale)
        {
            return NotEligible;
        }
        // A positive sum means counter-clockwise winding as seen from outside, so the normals face
        // out.
        return volume6 > 0 ? Outward : Inward;
    }

    /// <summary>
    /// A defective edge may end at a T-junction instead of being welded. Each defective edge is
    /// split at the other defect endpoints lying on its segment, and its net is added to each
    /// piece; the defects cancel only if every piece ends with a net of zero.
    /// </summary>
    private static bool DefectsCancelAcrossTJunctions(
        List<(int A, int B, int Net)> defects,
        Dictionary<(long, long, long), int> weld)
    {
        var points = new Dictionary<int, (double X, double Y, double Z)>();
        foreach (var (key, value) in weld)
        {
            // Keys were scaled by 100 for welding; recover the original coordinates.
            points[value] = (key.Item1 / 100.0, key.Item2 / 100.0, key.Item3 / 100.0);
        }
        var all = new HashSet<int>();
        foreach (var defect in defects)
        {
            all.Add(defect.A);
            all.Add(defect.B);
        }
        // Sorted by X so each defective edge scans only points inside its own X span.
        var sortedList = all.OrderBy(v => points[v].X).ToArray();
        var sortedX = sortedList.Select(v => points[v].X).ToArray();
        var pieces = new Dictionary<long, int>();
        // This is the square of OnEdgeToleranceMm (0.02² = 0.0004).
        const double onEdgeToleranceSq = OnEdgeToleranceMm * OnEdgeToleranceMm;
        foreach (var defect in defects)
        {
            var pa = points[defect.A];
            var pb = points[defect.B];
            double dx = pb.X - pa.X;
            double dy = pb.Y - pa.Y;
            double dz = pb.Z - pa.Z;
            double lenSq = dx * dx + dy * dy + dz * dz;
            if (lenSq <= 0)
            {
                return false;
            }
            double lo = Math.Min(pa.X, pb.X) - OnEdgeToleranceMm;
            double hi = Math.Max(pa.X, pb.X) + OnEdgeToleranceMm;
            var interior = new List<(double Param, int V)>();
            // The X window is widened by the tolerance so points just outside the edge's span are
            // still tested.
            for (int i = LowerBound(sortedX, lo); i < sortedList.Length && sortedX[i] <= hi; i++)
            {
                int v = sortedList[i];
                if (v == defect.A || v == defect.B)
                {
                    continue;
                }
                var pc = points[v];
                double param = ((pc.X - pa.X) * dx + (pc.Y - pa.Y) * dy + (pc.Z - pa.Z) * dz) / lenSq;
                // Only strictly interior projections split the edge; the edge's own endpoints are
                // excluded.
                if (param <= 0 || param >= 1)
                {
                    continue;
                }
                double ex = pa.X + dx * param - pc.X;
                double ey = pa.Y + dy * param - pc.Y;
                double ez = pa.Z + dz * param - pc.Z;
                // Actual distance, not just x span: a point off the edge by more than
                // OnEdgeToleranceMm is not a T-junction on it.
                if (ex * ex + ey * ey + ez * ez <= onEdgeToleranceSq)
                {
                    interior.Add((param, v));
                }
            }
            // Ordering by parameter turns the edge into consecutive pieces from A to B.
            interior.Sort((x, y) => x.Param.CompareTo(y.Param));
            int current = defect.A;
            foreach (var (_, intermediate) in interior)
            {
                AddPiece(pieces, current, intermediate, defect.Net);
                current = intermediate;
            }
            AddPiece(pieces, current, defect.B, defect.Net);
        }
        foreach (int piece in pieces.Values)
        {
            if (piece != 0)
            {
                return false;
            }
        }
        return true;
    }

    private static void AddPiece(Dictionary<long, int> pieces, int from, int to, int net)
    {
        long a = Math.Min(from, to);
        long b = Math.Max(from, to);
        long key = (a << 32) | b;
        // The net is stored from the smaller id's side, so opposite defects on a shared piece
        // cancel.
        int part = from < to ? net : -net;
        pieces[key] = (pieces.TryGetValue(key, out int existing) ? existing : 0) + part;
    }

    private static int LowerBound(double[] sorted, double value)
    {
        int lo = 0;
        int hi = sorted.Length;
        while (lo < hi)
        {
            // No overflow, since the lengths are array sizes.
            int mid = (lo + hi) >> 1;
            if (sorted[mid] < value)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        // Returns the first index whose value is at least value, or the length if there is none.
        return lo;
    }

    /// <summary>
    /// Identical vertices share an entry; vertices that round to the same key at a scale of
    /// 100 units per coordinate unit also join.
    /// </summary>
    private static int Weld(float[] pos, uint vertex, Dictionary<(long, long, long), int> weld)
    {
        // The long multiply avoids uint overflow for large vertex indices.
        long i = vertex * 3L;
        var key = (
            (long)Math.Round(pos[i] * 100.0),
            (long)Math.Round(pos[i + 1] * 100.0),
            (long)Math.Round(pos[i + 2] * 100.0));
        if (!weld.TryGetValue(key, out int id))
        {
            // Ids are dense, starting at 0, in first-seen order within the current mesh.
            id = weld.Count;
            weld[key] = id;
        }
        return id;
    }
}
