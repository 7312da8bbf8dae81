/*
 * Internal structs holding only int fields, and a delegate that takes its item by ref so a
 * callback can change a struct in place.
 */
using ManifoldSharp.Robust.Exact;

namespace ManifoldSharp;

internal struct BaryIndices { public int Tri, Start4, End4; }
internal struct QHEdge { public int EndVert, PairedHalfedge; }
internal struct FaceData { public int FaceIndex, EnteredFromHalfedge; }
internal delegate void RefAction<T>(ref T item);
