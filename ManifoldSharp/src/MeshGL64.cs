namespace ManifoldSharp;

/// <summary>
/// Why a mesh could not become a <see cref="Manifold"/>. Only NoError marks a usable result.
/// </summary>
public enum Error
{
    NoError,
    NonFiniteVertex,
    NotManifold,
    VertexOutOfBounds,
    PropertiesWrongLength,
    MissingPositionProperties,
}

/// <summary>
/// Flat mesh exchange format with 64-bit indices: NumProp doubles per vertex, of which the first
/// three are the position, and three vertex indices per triangle, counter-clockwise seen from
/// outside.
/// </summary>
public sealed class MeshGL64
{
    public int NumProp { get; set; } = 3;

    public List<double> VertProperties { get; } = new();

    public List<ulong> TriVerts { get; } = new();

    public int NumVert() => NumProp > 0 ? VertProperties.Count / NumProp : 0;

    public int NumTri() => TriVerts.Count / 3;

    public (double X, double Y, double Z) GetVertPos(int v)
    {
        int o = v * NumProp;
        return (VertProperties[o], VertProperties[o + 1], VertProperties[o + 2]);
    }

    public (ulong A, ulong B, ulong C) GetTriVerts(int t) => (TriVerts[t * 3], TriVerts[t * 3 + 1], TriVerts[t * 3 + 2]);

    /// <summary>
    /// Welds vertices with exactly equal positions: every triangle corner is pointed at the first
    /// vertex with that position. Vertices that are merely close stay apart (the robust conversion
    /// handles those). Returns whether any index changed.
    /// </summary>
    public bool Merge()
    {
        if (NumProp < 3) return false;
        int count = NumVert();
        var first = new Dictionary<(double, double, double), ulong>(count);
        var target = new ulong[count];
        for (int v = 0; v < count; v++)
        {
            var position = GetVertPos(v);
            target[v] = first.TryGetValue(position, out ulong id) ? id : first[position] = (ulong)v;
        }
        bool changed = false;
        for (int i = 0; i < TriVerts.Count; i++)
        {
            ulong v = TriVerts[i];
            // Out-of-range indices are left for the conversion to report.
            if (v >= (ulong)count || target[v] == v) continue;
            TriVerts[i] = target[v];
            changed = true;
        }
        return changed;
    }
}
