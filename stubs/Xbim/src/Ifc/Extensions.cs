// Stand-in for the Xbim toolkit's placement helpers (Xbim.Ifc.Extensions), written for this project; not the toolkit's code.
using Xbim.Common.Geometry;
using Xbim.Ifc4.Entities;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc.Extensions
{
    public static class PlacementExtensions
    {
        /// <summary>
        /// The placement as a world matrix in model units: an IfcLocalPlacement is its relative
        /// placement followed by the chain of PlacementRelTo placements. Other placement kinds
        /// (IfcGridPlacement) read as the identity.
        /// </summary>
        public static XbimMatrix3D ToMatrix3D(this IIfcObjectPlacement placement)
        {
            var result = XbimMatrix3D.Identity;
            var seen = new HashSet<int>();
            for (var current = placement as IfcLocalPlacement; current is not null; current = current.PlacementRelTo as IfcLocalPlacement)
            {
                if (!seen.Add(current.EntityLabel))
                    throw new InvalidOperationException($"IfcLocalPlacement #{current.EntityLabel} is placed relative to itself.");
                result = XbimMatrix3D.Multiply(result, Matrix(current.RelativePlacement));
            }
            return result;
        }

        /// <summary>The placement's axes as rows and its location as offset.</summary>
        public static XbimMatrix3D ToMatrix3D(this IIfcAxis2Placement3D placement)
        {
            var p = (IfcAxis2Placement3D)placement;
            var z = Normalize(Vector(p.Axis) ?? (0, 0, 1));
            // IfcFirstProjAxis: without RefDirection the X axis is (1,0,0), or (0,1,0) when Z is (1,0,0);
            // the X axis is the reference direction made orthogonal to Z.
            var reference = Vector(p.RefDirection) ?? (z == (1, 0, 0) ? (0, 1, 0) : (1, 0, 0));
            double dot = reference.X * z.X + reference.Y * z.Y + reference.Z * z.Z;
            var x = (X: reference.X - dot * z.X, Y: reference.Y - dot * z.Y, Z: reference.Z - dot * z.Z);
            x = Normalize(x);
            var y = Cross(z, x);
            var o = p.Location;
            return new XbimMatrix3D(
                x.X, x.Y, x.Z, 0,
                y.X, y.Y, y.Z, 0,
                z.X, z.Y, z.Z, 0,
                o?.X ?? 0, o?.Y ?? 0, o?.Z ?? 0, 1);
        }

        static XbimMatrix3D Matrix(IIfcAxis2Placement? placement)
        {
            switch (placement)
            {
                case IIfcAxis2Placement3D p3:
                    return p3.ToMatrix3D();
                case IIfcAxis2Placement2D p2:
                {
                    var x = Vector(p2.RefDirection) is { } r ? Normalize((r.X, r.Y, 0)) : (1, 0, 0);
                    var o = p2.Location;
                    return new XbimMatrix3D(
                        x.X, x.Y, 0, 0,
                        -x.Y, x.X, 0, 0,
                        0, 0, 1, 0,
                        o?.X ?? 0, o?.Y ?? 0, 0, 1);
                }
                default:
                    return XbimMatrix3D.Identity;
            }
        }

        static (double X, double Y, double Z)? Vector(IIfcDirection? d) => d is null ? null : (d.X, d.Y, d.Z);

        static double Length((double X, double Y, double Z) v) => Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);

        static (double X, double Y, double Z) Normalize((double X, double Y, double Z) v)
        {
            double length = Length(v);
            return length > 0 ? (v.X / length, v.Y / length, v.Z / length) : v;
        }

        static (double X, double Y, double Z) Cross((double X, double Y, double Z) a, (double X, double Y, double Z) b)
            => (a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }
}
