/*
 * Builds a per-mesh index of measure-snap targets: for each mesh range of the model's index buffer
 * it computes triangle normals, counts how often each undirected edge is used, and keeps only
 * boundary, non-manifold and creased edges plus their distinct vertices. BuildData does the work
 * without changing the model and returns flat edge and vertex arrays with per-mesh first/count
 * ranges. Apply then stores these on the model and marks it prepared, and Build runs the two in
 * that order. EdgeTable and StampedSet are open-addressing hash tables reused across meshes by
 * bumping a generation stamp instead of clearing.
 */
namespace LorviTix;

internal static class MeasureSnapTopology
{
    /// <summary>
    /// On an already prepared model, BuildData returns the stored arrays, so this re-applies the
    /// same arrays and reports the originally recorded build time.
    /// </summary>
    public static Diagnostics Build(SubModel model, System.Threading.CancellationToken cancellationToken = default)
    {
        Data data = BuildData(model, cancellationToken);
        Apply(model, data);
        return data.Diagnostics;
    }

    // Pure function: reads model geometry, writes nothing.
    internal static Data BuildData(SubModel model, System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(model);
        // A prepared model short-circuits here, so it is never rebuilt even if Pos or Idx changed
        // since.
        if (model.MeasureSnapPrepared)
        {
            return new Data(
                model.MeasureSnapEdgeIdx,
                model.MeasureSnapVertexIdx,
                model.MeasureSnapEdgeFirst,
                model.MeasureSnapEdgeCount,
                model.MeasureSnapVertexFirst,
                model.MeasureSnapVertexCount,
                new Diagnostics(
                    model.Meshes.Count,
                    model.MeasureSnapEdgeIdx.Length,
                    model.MeasureSnapVertexIdx.Length,
                    model.MeasureSnapBuildMilliseconds));
        }

        if (model.Pos.Length == 0 || model.Idx.Length == 0 || model.Meshes.Count == 0)
        {
            throw new System.InvalidOperationException("Meet-snapindex vereist nog aanwezige rendergeometrie.");
        }

        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        EdgeTable edges = new();
        StampedSet vertices = new();
        // These capacities are only starting guesses, since UIntBuffer doubles when full.
        UIntBuffer allEdges = new(System.Math.Max(16, model.Idx.Length / 4));
        UIntBuffer allVertices = new(System.Math.Max(16, model.Idx.Length / 8));
        int[] edgeFirst = new int[model.Meshes.Count];
        int[] edgeCount = new int[model.Meshes.Count];
        int[] vertexFirst = new int[model.Meshes.Count];
        int[] vertexCount = new int[model.Meshes.Count];
        for (int meshIndex = 0; meshIndex < model.Meshes.Count; meshIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            MeshRange mesh = model.Meshes[meshIndex];
            // Clamping keeps bad ranges inside Idx, e.g. First = -3 gives first = 0, and a Count
            // reaching past the end is cut to Idx.Length.
            int first = System.Math.Clamp(mesh.First, 0, model.Idx.Length);
            int end = System.Math.Clamp(mesh.First + mesh.Count, first, model.Idx.Length);
            // A closed mesh of n triangles has about 1.5n edges, which is half of its 3n indices.
            edges.Reset(System.Math.Max(4, (end - first) / 2));
            // The i + 2 < end test drops a trailing partial triangle, e.g. a range of 7 indices
            // yields two triangles.
            for (int i = first; i + 2 < end; i += 3)
            {
                // Since i advances by 3, this fires roughly once every 32768 triangles rather than
                // on every iteration.
                if ((i & 0x7fff) == 0) cancellationToken.ThrowIfCancellationRequested();
                uint a = model.Idx[i], b = model.Idx[i + 1], c = model.Idx[i + 2];
                if (!TryNormal(model.Pos, a, b, c, out float nx, out float ny, out float nz)) continue;
                AddEdge(edges, a, b, nx, ny, nz);
                AddEdge(edges, b, c, nx, ny, nz);
                AddEdge(edges, c, a, nx, ny, nz);
            }
            edgeFirst[meshIndex] = allEdges.Count;
            // Vertices are deduplicated per mesh only, so a vertex shared by two meshes appears in
            // both meshes' ranges.
            vertices.Reset(edges.Count);
            vertexFirst[meshIndex] = allVertices.Count;
            for (int i = 0; i < edges.Count; i++)
            {
                ref readonly EdgeUse edge = ref edges.InOrder(i);
                // An edge shared by exactly two triangles that meet smoothly is interior and
                // dropped; one-sided edges, edges with more than two uses and creases are kept.
                if (edge.Uses == 2 && !edge.Hard) continue;
                // Edges are stored as consecutive index pairs in first-seen order, so EdgeCount
                // counts indices (twice the edge count).
                allEdges.Add(edge.A); allEdges.Add(edge.B);
                if (vertices.Add(edge.A)) allVertices.Add(edge.A);
                if (vertices.Add(edge.B)) allVertices.Add(edge.B);
            }
            edgeCount[meshIndex] = allEdges.Count - edgeFirst[meshIndex];
            vertexCount[meshIndex] = allVertices.Count - vertexFirst[meshIndex];
        }

        stopwatch.Stop();
        Diagnostics diagnostics = new(model.Meshes.Count, allEdges.Count, allVertices.Count, stopwatch.ElapsedMilliseconds);
        return new Data(allEdges.ToArray(), allVertices.ToArray(), edgeFirst, edgeCount, vertexFirst, vertexCount, diagnostics);
    }

    private static int NextPowerOfTwo(int value)
    {
        int result = 1;
        while (result < value) result <<= 1;
        return result;
    }

    // Applies a prepared Data to the model. No heavy computation.
    internal static void Apply(SubModel model, Data data)
    {
        // The arrays are stored by reference, so the model and the Data record share them
        // afterwards.
        System.ArgumentNullException.ThrowIfNull(model);
        System.ArgumentNullException.ThrowIfNull(data);
        model.MeasureSnapEdgeIdx = data.EdgeIndices;
        model.MeasureSnapVertexIdx = data.VertexIndices;
        model.MeasureSnapEdgeFirst = data.EdgeFirst;
        model.MeasureSnapEdgeCount = data.EdgeCount;
        model.MeasureSnapVertexFirst = data.VertexFirst;
        model.MeasureSnapVertexCount = data.VertexCount;
        model.MeasureSnapBuildMilliseconds = data.Diagnostics.BuildMilliseconds;
        model.MeasureSnapPrepared = true;
    }

    /// <summary>
    /// For mesh m, edge indices are EdgeIndices[EdgeFirst[m] .. EdgeFirst[m] + EdgeCount[m]) and
    /// vertices are indexed the same way through VertexFirst and VertexCount.
    /// </summary>
    internal sealed record Data(
        uint[] EdgeIndices,
        uint[] VertexIndices,
        int[] EdgeFirst,
        int[] EdgeCount,
        int[] VertexFirst,
        int[] VertexCount,
        Diagnostics Diagnostics);

    /// <summary>
    /// EdgeIndices and VertexIndices are totals across all meshes, counted in array entries.
    /// </summary>
    internal readonly record struct Diagnostics(int Meshes, int EdgeIndices, int VertexIndices, long BuildMilliseconds);

    /// <summary>
    /// Nx, Ny and Nz hold the normal of the first triangle that used the edge, and later triangles
    /// are compared only against it.
    /// </summary>
    private struct EdgeUse
    {
        public uint A;
        public uint B;
        public float Nx;
        public float Ny;
        public float Nz;
        public int Uses;
        public bool Hard;
    }

    private const double CreaseCosine = 0.9063077870366499; // cos 25°

    private static void AddEdge(EdgeTable edges, uint a, uint b, float nx, float ny, float nz)
    {
        // A collapsed edge with equal endpoints carries no length and is ignored.
        if (a == b) return;
        uint low = System.Math.Min(a, b), high = System.Math.Max(a, b);
        // Sorting the endpoints makes the key direction-free, e.g. (5, 2) and (2, 5) both give key
        // (2 << 32) | 5.
        ulong key = ((ulong)low << 32) | high;
        ref EdgeUse edge = ref edges.GetOrAdd(key, out bool exists);
        if (!exists) { edge = new EdgeUse { A = low, B = high, Nx = nx, Ny = ny, Nz = nz, Uses = 1 }; return; }
        edge.Uses++;
        // Taking the absolute dot product means that opposite winding on a flat surface still
        // counts as smooth and only a real fold marks the edge hard.
        if (System.Math.Abs(edge.Nx*nx + edge.Ny*ny + edge.Nz*nz) < CreaseCosine) edge.Hard = true;
        // A third use makes the edge non-manifold, and it is always kept.
        if (edge.Uses > 2) edge.Hard = true;
    }

    private static bool TryNormal(float[] positions, uint a, uint b, uint c, out float nx, out float ny, out float nz)
    {
        nx = ny = nz = 0f;
        // The multiplication is done in long so that large uint indices cannot overflow, and
        // out-of-range vertices skip the triangle.
        long ba = a*3L, bb = b*3L, bc = c*3L;
        if (ba+2 >= positions.Length || bb+2 >= positions.Length || bc+2 >= positions.Length) return false;
        int ia = (int)ba, ib = (int)bb, ic = (int)bc;
        double ex = positions[ib]-positions[ia], ey = positions[ib+1]-positions[ia+1], ez = positions[ib+2]-positions[ia+2];
        double fx = positions[ic]-positions[ia], fy = positions[ic+1]-positions[ia+1], fz = positions[ic+2]-positions[ia+2];
        // This is the cross product of (b − a) and (c − a), so the normal follows the winding
        // order.
        double x = ey*fz - ez*fy, y = ez*fx - ex*fz, z = ex*fy - ey*fx;
        double length = System.Math.Sqrt(x*x+y*y+z*z);
        // Zero-area, needle-thin or NaN-producing triangles return false and add no edges.
        if (!double.IsFinite(length) || length <= 1e-12) return false;
        nx = (float)(x/length); ny = (float)(y/length); nz = (float)(z/length);
        return true;
    }

    internal static System.Collections.Generic.IReadOnlyDictionary<string, object> ContractSelfTest()
    {
        static SubModel Model(float[] positions, uint[] indices)
        {
            SubModel result = new() { Pos = positions, Idx = indices, ElementCount = 1 };
            result.Meshes.Add(new MeshRange { First = 0, Count = indices.Length, InstFirst = 0, InstCount = 1 });
            return result;
        }
        // The unit square is split along diagonal 0–2 into two coplanar triangles, so the diagonal
        // is smooth and dropped, leaving 4 border edges (8 indices) over 4 vertices.
        SubModel flat = Model([0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0], [0, 1, 2, 0, 2, 3]);
        Diagnostics flatResult = Build(flat);
        // The triangles share edge 0–1 with normals (0,0,1) and (0,1,0), whose dot product is 0,
        // so the fold is hard and kept beside 4 border edges, giving 10 indices.
        SubModel folded = Model([0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1], [0, 1, 2, 1, 0, 3]);
        Diagnostics foldedResult = Build(folded);
        bool flatOk = flatResult.EdgeIndices == 8 && flatResult.VertexIndices == 4;
        bool foldedOk = foldedResult.EdgeIndices == 10 && foldedResult.VertexIndices == 4;
        return new System.Collections.Generic.Dictionary<string, object>
        {
            ["ok"] = flatOk && foldedOk,
            ["flatDiagonalRemoved"] = flatOk,
            ["hardFoldRetained"] = foldedOk,
            ["flatEdgeIndices"] = flatResult.EdgeIndices,
            ["foldedEdgeIndices"] = foldedResult.EdgeIndices
        };
    }

    /// <summary>
    /// Maps an edge key to its EdgeUse with linear probing and records the slots in insertion order
    /// so that output order is deterministic.
    /// </summary>
    private sealed class EdgeTable
    {
        private ulong[] _keys = new ulong[64];
        private EdgeUse[] _values = new EdgeUse[64];
        private int[] _stamps = new int[64];
        private int[] _order = new int[48];
        private int _generation = 1, _mask = 63;
        public int Count { get; private set; }

        public void Reset(int expected)
        {
            Count = 0;
            // Bumping the generation empties the table in O(1), and the stamps are cleared only
            // when the counter would wrap.
            if (++_generation == int.MaxValue) { System.Array.Clear(_stamps); _generation = 1; }
            // This sizes the table for a load of at most three quarters, e.g. 300 expected entries
            // give 401, which rounds up to 512.
            int capacity = NextPowerOfTwo(System.Math.Max(64, expected + expected / 3 + 1));
            if (capacity > _keys.Length) Allocate(capacity);
        }

        public ref EdgeUse InOrder(int index) => ref _values[_order[index]];

        public ref EdgeUse GetOrAdd(ulong key, out bool exists)
        {
            // The table grows before an insert would push it above three-quarters full, which
            // ensures that probing finds an empty slot.
            if (Count + 1 > (_keys.Length * 3 >> 2)) Grow();
            // The key is multiplied by a 64-bit constant and its upper bits are masked to pick the
            // starting slot.
            int slot = (int)((key * 11400714819323198485UL) >> 33) & _mask;
            while (_stamps[slot] == _generation)
            {
                if (_keys[slot] == key) { exists = true; return ref _values[slot]; }
                slot = (slot + 1) & _mask;
            }
            // A slot counts as occupied only when its stamp equals the current generation, and the
            // value is zeroed for the caller to fill in.
            _stamps[slot] = _generation; _keys[slot] = key; _values[slot] = default;
            if (Count == _order.Length) System.Array.Resize(ref _order, _order.Length * 2);
            _order[Count++] = slot; exists = false; return ref _values[slot];
        }

        private void Grow()
        {
            // Entries are reinserted in their old order, so InOrder still returns them in
            // first-seen order after the resize.
            ulong[] oldKeys = _keys; EdgeUse[] oldValues = _values; int[] oldOrder = _order; int count = Count;
            Allocate(_keys.Length * 2);
            for (int i = 0; i < count; i++) { int slot = oldOrder[i]; GetOrAdd(oldKeys[slot], out _) = oldValues[slot]; }
        }

        private void Allocate(int capacity)
        {
            _keys = new ulong[capacity]; _values = new EdgeUse[capacity]; _stamps = new int[capacity];
            _mask = capacity - 1; _generation = 1; Count = 0;
            if (_order.Length < (capacity * 3 >> 2)) _order = new int[(capacity * 3) >> 2];
        }
    }

    /// <summary>
    /// Works like EdgeTable for single vertex ids and only reports whether a key is new, with no
    /// ordering.
    /// </summary>
    private sealed class StampedSet
    {
        private uint[] _keys = new uint[64];
        private int[] _stamps = new int[64];
        private int _generation = 1, _mask = 63, _count;

        public void Reset(int expected)
        {
            _count = 0;
            if (++_generation == int.MaxValue) { System.Array.Clear(_stamps); _generation = 1; }
            // This reserves at least twice the expected keys, since each edge contributes up to
            // two vertices.
            int capacity = NextPowerOfTwo(System.Math.Max(64, expected * 2 + 1));
            if (capacity > _keys.Length) Allocate(capacity);
        }

        public bool Add(uint key)
        {
            if (_count + 1 > (_keys.Length * 3 >> 2)) Grow();
            int slot = (int)((key * 11400714819323198485UL) >> 33) & _mask;
            while (_stamps[slot] == _generation)
            {
                if (_keys[slot] == key) return false;
                slot = (slot + 1) & _mask;
            }
            _stamps[slot] = _generation; _keys[slot] = key; _count++; return true;
        }

        private void Grow()
        {
            uint[] keys = _keys; int[] stamps = _stamps; int generation = _generation;
            Allocate(_keys.Length * 2);
            // Only slots stamped with the old generation are live, and these are rehashed into the
            // new arrays.
            for (int i = 0; i < keys.Length; i++) if (stamps[i] == generation) Add(keys[i]);
        }

        private void Allocate(int capacity) { _keys = new uint[capacity]; _stamps = new int[capacity]; _mask = capacity - 1; _generation = 1; _count = 0; }
    }

    private sealed class UIntBuffer
    {
        private uint[] _items;
        public UIntBuffer(int capacity) => _items = new uint[capacity];
        public int Count { get; private set; }
        public void Add(uint value) { if (Count == _items.Length) System.Array.Resize(ref _items, _items.Length * 2); _items[Count++] = value; }
        /// <summary>
        /// Copies only the first Count items, so spare capacity is not returned.
        /// </summary>
        public uint[] ToArray() => System.MemoryExtensions.AsSpan(_items, 0, Count).ToArray();
    }
}
