namespace ManifoldSharp.Linalg;

/// <summary>Double-precision 3-vector; IntPred reads its components directly.</summary>
public struct Vec3
{
    public double X, Y, Z;

    public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
}

/// <summary>Row-major 3×3 matrix (the factors of an SVDSet).</summary>
public struct Mat3
{
    public Vec3 Row0, Row1, Row2;
}
