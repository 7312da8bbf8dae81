// Stands in for OpenTK.Mathematics (OpenTK 4) — written for this project, not the library's code.
// Only the members the viewer calls; OpenTK's row-vector convention (p * M) and row-major layout.
using System.Runtime.InteropServices;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Vector2
{
    public float X, Y;
}

[StructLayout(LayoutKind.Sequential)]
public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;

    public static readonly Vector3 Zero = new(0f, 0f, 0f);
    public static readonly Vector3 One = new(1f, 1f, 1f);
    public static readonly Vector3 UnitX = new(1f, 0f, 0f);
    public static readonly Vector3 UnitY = new(0f, 1f, 0f);
    public static readonly Vector3 UnitZ = new(0f, 0f, 1f);

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public Vector3(float value) { X = value; Y = value; Z = value; }

    public readonly float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly float LengthSquared => X * X + Y * Y + Z * Z;

    public static float Dot(Vector3 left, Vector3 right) => left.X * right.X + left.Y * right.Y + left.Z * right.Z;

    public static Vector3 Cross(Vector3 left, Vector3 right) => new(
        left.Y * right.Z - left.Z * right.Y,
        left.Z * right.X - left.X * right.Z,
        left.X * right.Y - left.Y * right.X);

    public static Vector3 Normalize(Vector3 vec) => vec * (1f / vec.Length);

    public static Vector3 ComponentMin(Vector3 a, Vector3 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));
    public static Vector3 ComponentMax(Vector3 a, Vector3 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator /(Vector3 vec, float scale) => new(vec.X / scale, vec.Y / scale, vec.Z / scale);
    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);

    public readonly bool Equals(Vector3 other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    public override readonly bool Equals(object? obj) => obj is Vector3 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
}

/// <summary>Row-major 4x4 matrix; 16 contiguous floats from M11 (OpenTK's Row0.X), uploaded with transpose=false.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Matrix4
{
    private float _m11, _m12, _m13, _m14, _m21, _m22, _m23, _m24, _m31, _m32, _m33, _m34, _m41, _m42, _m43, _m44;

    public static readonly Matrix4 Identity = new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

    /// <summary>
    /// Private here, while OpenTK's Matrix4 has public constructors. Outside code can therefore
    /// only get matrices from Identity, the Create methods, LookAt and multiplication.
    /// </summary>
    private Matrix4(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
        float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
    {
        _m11 = m11; _m12 = m12; _m13 = m13; _m14 = m14;
        _m21 = m21; _m22 = m22; _m23 = m23; _m24 = m24;
        _m31 = m31; _m32 = m32; _m33 = m33; _m34 = m34;
        _m41 = m41; _m42 = m42; _m43 = m43; _m44 = m44;
    }

    /// <summary>
    /// Get-only here, unlike OpenTK's M11 to M44, which also have setters.
    /// </summary>
    public readonly float M11 => _m11; public readonly float M12 => _m12; public readonly float M13 => _m13; public readonly float M14 => _m14;
    public readonly float M21 => _m21; public readonly float M22 => _m22; public readonly float M23 => _m23; public readonly float M24 => _m24;
    public readonly float M31 => _m31; public readonly float M32 => _m32; public readonly float M33 => _m33; public readonly float M34 => _m34;
    public readonly float M41 => _m41; public readonly float M42 => _m42; public readonly float M43 => _m43; public readonly float M44 => _m44;

    public static Matrix4 operator *(Matrix4 left, Matrix4 right)
    {
        float l11 = left._m11, l12 = left._m12, l13 = left._m13, l14 = left._m14;
        float l21 = left._m21, l22 = left._m22, l23 = left._m23, l24 = left._m24;
        float l31 = left._m31, l32 = left._m32, l33 = left._m33, l34 = left._m34;
        float l41 = left._m41, l42 = left._m42, l43 = left._m43, l44 = left._m44;
        float r11 = right._m11, r12 = right._m12, r13 = right._m13, r14 = right._m14;
        float r21 = right._m21, r22 = right._m22, r23 = right._m23, r24 = right._m24;
        float r31 = right._m31, r32 = right._m32, r33 = right._m33, r34 = right._m34;
        float r41 = right._m41, r42 = right._m42, r43 = right._m43, r44 = right._m44;
        return new Matrix4(
            l11 * r11 + l12 * r21 + l13 * r31 + l14 * r41, l11 * r12 + l12 * r22 + l13 * r32 + l14 * r42,
            l11 * r13 + l12 * r23 + l13 * r33 + l14 * r43, l11 * r14 + l12 * r24 + l13 * r34 + l14 * r44,
            l21 * r11 + l22 * r21 + l23 * r31 + l24 * r41, l21 * r12 + l22 * r22 + l23 * r32 + l24 * r42,
            l21 * r13 + l22 * r23 + l23 * r33 + l24 * r43, l21 * r14 + l22 * r24 + l23 * r34 + l24 * r44,
            l31 * r11 + l32 * r21 + l33 * r31 + l34 * r41, l31 * r12 + l32 * r22 + l33 * r32 + l34 * r42,
            l31 * r13 + l32 * r23 + l33 * r33 + l34 * r43, l31 * r14 + l32 * r24 + l33 * r34 + l34 * r44,
            l41 * r11 + l42 * r21 + l43 * r31 + l44 * r41, l41 * r12 + l42 * r22 + l43 * r32 + l44 * r42,
            l41 * r13 + l42 * r23 + l43 * r33 + l44 * r43, l41 * r14 + l42 * r24 + l43 * r34 + l44 * r44);
    }

    public static Matrix4 CreateOrthographic(float width, float height, float depthNear, float depthFar)
    {
        float left = -width / 2, right = width / 2, bottom = -height / 2, top = height / 2;
        float invRL = 1f / (right - left), invTB = 1f / (top - bottom), invFN = 1f / (depthFar - depthNear);
        return new Matrix4(
            2 * invRL, 0, 0, 0,
            0, 2 * invTB, 0, 0,
            0, 0, -2 * invFN, 0,
            -(right + left) * invRL, -(top + bottom) * invTB, -(depthFar + depthNear) * invFN, 1);
    }

    public static Matrix4 CreatePerspectiveFieldOfView(float fovy, float aspect, float depthNear, float depthFar)
    {
        if (fovy <= 0 || fovy > Math.PI) throw new ArgumentOutOfRangeException(nameof(fovy));
        if (aspect <= 0) throw new ArgumentOutOfRangeException(nameof(aspect));
        if (depthNear <= 0) throw new ArgumentOutOfRangeException(nameof(depthNear));
        if (depthFar <= 0) throw new ArgumentOutOfRangeException(nameof(depthFar));
        if (depthNear >= depthFar) throw new ArgumentOutOfRangeException(nameof(depthNear));
        float maxY = depthNear * MathF.Tan(0.5f * fovy), minY = -maxY;
        float minX = minY * aspect, maxX = maxY * aspect;
        float x = 2f * depthNear / (maxX - minX), y = 2f * depthNear / (maxY - minY);
        float a = (maxX + minX) / (maxX - minX), b = (maxY + minY) / (maxY - minY);
        float c = -(depthFar + depthNear) / (depthFar - depthNear);
        float d = -(2f * depthFar * depthNear) / (depthFar - depthNear);
        return new Matrix4(
            x, 0, 0, 0,
            0, y, 0, 0,
            a, b, c, -1,
            0, 0, d, 0);
    }

    public static Matrix4 CreateTranslation(Vector3 vector) => new(
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0,
        vector.X, vector.Y, vector.Z, 1);

    public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up)
    {
        var z = Vector3.Normalize(eye - target);
        var x = Vector3.Normalize(Vector3.Cross(up, z));
        var y = Vector3.Normalize(Vector3.Cross(z, x));
        return new Matrix4(
            x.X, y.X, z.X, 0,
            x.Y, y.Y, z.Y, 0,
            x.Z, y.Z, z.Z, 0,
            -Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1);
    }
}
