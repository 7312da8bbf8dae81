/*
 * Enums split over two namespaces; Sign's underlying values are Neg 0, Zero 1 and Pos 2.
 */
namespace ManifoldSharp.Robust {
  public enum TriTriIsectKind { None, Point, Segment, Coplanar }
}

namespace ManifoldSharp.Robust.Exact {
  public enum Sign { Neg, Zero, Pos }

  public enum TriLocKind { Inside, OnEdge, OnVertex, Outside }
}
