/*
 * Public enums and plain data structs shared across the library's API: engine, operation,
 * property, phase and winding-rule choices, plus ray-hit and matrix-triple records.
 */
using ManifoldSharp.Linalg;

namespace ManifoldSharp;

public enum BooleanEngine {
  Exact, Robust, Auto,
}

public enum OpType { Add, Subtract, Intersect }

public enum Property { SurfaceArea, Volume }

/// <summary>
/// Backed by uint; with no explicit values, members run 0 through 10 in declared order, NarrowPhase
/// being 0.
/// </summary>
public enum Phase : uint {
  NarrowPhase,
  SelfIntersections,
  CandidatePoints,
  Registries,
  Arrangements,
  Cells,
  Winding,
  Assemble,
  ExactBoolean,
  Minkowski,
  CoplanarOverlaps,
}

public enum WindingRule {
  Positive,
  Nonzero,
}

public struct RayHit {
  public ulong FaceId;
  public double Distance;
  public Vec3 Position;
  public Vec3 Normal;
}

public struct SVDSet {
  public Mat3 U, S, V;
}
