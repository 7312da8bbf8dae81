// Stands in for the xbim geometry engine (Xbim.Geometry: Xbim3DModelContext, shape instances and
// their triangulation), written for this project; not the toolkit's code. A plain stand-in, not a
// rebuilt engine: it meshes only representation items that already are meshes - IfcTriangulatedFaceSet,
// IfcPolygonalFaceSet and IfcFacetedBrep, also behind an IfcMappedItem - placed by their product's
// placement and the mapping. Every other item of a body representation fails with the engine's
// "General Error Creating IfcX, #N" message. It has no boolean kernel: openings are never subtracted
// (the converter's own engine cuts them). Colours come from the items' IfcStyledItem surface styles.
using LibTessDotNet;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc.Extensions;
using Xbim.Ifc4.Interfaces;

namespace Xbim.ModelGeometry.Scene
{
    /// <summary>A surface colour, components 0..1; Alpha 1 is opaque.</summary>
    public readonly record struct XbimColour(float Red, float Green, float Blue, float Alpha);

    /// <summary>
    /// A unit normal in two bytes: U the longitude around Y (atan2(x, z)) and V the latitude from +Y
    /// (acos(y)), both in steps of 1/252 of their range.
    /// </summary>
    public readonly struct XbimPackedNormal
    {
        const double PackSize = 252;

        public XbimPackedNormal(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (!(length > 0)) { U = 0; V = 0; return; }
            x /= length; y /= length; z /= length;
            double latitude = Math.Acos(Math.Clamp(y, -1, 1));
            double longitude = Math.Atan2(x, z);
            if (longitude < 0) longitude += 2 * Math.PI;
            U = (byte)((int)Math.Round(longitude / (2 * Math.PI) * PackSize) % (int)PackSize);
            V = (byte)Math.Round(latitude / Math.PI * PackSize);
        }

        public byte U { get; }
        public byte V { get; }

        /// <summary>U in the high byte, V in the low byte.</summary>
        public ushort ToUnit16() => (ushort)(U << 8 | V);
    }

    /// <summary>The triangles of one representation item in its own coordinates (model units).</summary>
    public sealed class XbimShapeGeometry
    {
        public required int ShapeLabel { get; init; }
        public required IReadOnlyList<XbimPoint3D> Vertices { get; init; }
        public required IReadOnlyList<XbimPackedNormal> Normals { get; init; }
        /// <summary>Three vertex indices per triangle, counter-clockwise seen from outside.</summary>
        public required IReadOnlyList<int> Indices { get; init; }
    }

    /// <summary>One meshed representation item of one product, placed in world coordinates (model units).</summary>
    public sealed class XbimShapeInstance
    {
        public required int IfcProductLabel { get; init; }
        /// <summary>The representation item the geometry comes from (inside a mapped item: the mapped item's own item).</summary>
        public required int RepresentationItemLabel { get; init; }
        public required XbimMatrix3D Transformation { get; init; }
        public required XbimShapeGeometry Geometry { get; init; }
        public XbimColour? Colour { get; init; }
    }

    public sealed class XbimGeometryException : Exception
    {
        public XbimGeometryException(string message) : base(message) { }
    }

    public sealed class Xbim3DModelContext
    {
        readonly IModel _model;
        Dictionary<int, XbimColour>? _styles;

        public Xbim3DModelContext(IModel model) => _model = model;

        /// <summary>The stand-in meshes on one thread.</summary>
        public int MaxThreads => 1;

        /// <summary>IFC type names of products that are not meshed (compared case-insensitively).</summary>
        public IReadOnlySet<string> ExcludedTypes { get; init; } = new HashSet<string>();

        /// <summary>
        /// Meshes the body representations (identifier Body or Facetation) of every product that is
        /// not excluded, in label order. Items it cannot mesh are collected and reported together in
        /// one <see cref="XbimGeometryException"/>, one "General Error Creating IfcX, #N" line each.
        /// <paramref name="subtractOpenings"/> is accepted as the engine's option; this stand-in never
        /// subtracts openings.
        /// </summary>
        public IReadOnlyList<XbimShapeInstance> CreateContext(bool subtractOpenings = true, ReportProgressDelegate? progress = null)
        {
            var products = _model.Instances.OfType<IIfcProduct>()
                .Where(product => !ExcludedTypes.Any(type => product.Is(type)))
                .OrderBy(product => product.EntityLabel)
                .ToList();
            var instances = new List<XbimShapeInstance>();
            var shapes = new Dictionary<int, XbimShapeGeometry?>();
            var failures = new List<string>();
            for (int index = 0; index < products.Count; index++)
            {
                var product = products[index];
                var placement = product.ObjectPlacement?.ToMatrix3D() ?? XbimMatrix3D.Identity;
                var bodies = product.Representation?.Representations.Where(IsBody) ?? Enumerable.Empty<IIfcRepresentation>();
                foreach (var item in bodies.SelectMany(representation => representation.Items))
                    AddItem(product.EntityLabel, item, placement, instances, shapes, failures, 0);
                progress?.Invoke(100 * (index + 1) / products.Count, "Geometrie");
            }
            if (failures.Count > 0)
                throw new XbimGeometryException(string.Join(Environment.NewLine, failures.Distinct()));
            return instances;
        }

        /// <summary>The surface colour styled onto a representation item, if any.</summary>
        public XbimColour? SurfaceColour(int itemLabel)
            => Styles().TryGetValue(itemLabel, out var colour) ? colour : null;

        static bool IsBody(IIfcRepresentation representation)
            => representation.RepresentationIdentifier?.ToString().ToLowerInvariant() is "body" or "facetation";

        void AddItem(int productLabel, IIfcRepresentationItem item, XbimMatrix3D transform,
            List<XbimShapeInstance> instances, Dictionary<int, XbimShapeGeometry?> shapes, List<string> failures, int depth)
        {
            if (item.Is("IfcMappedItem") && depth < 8)
            {
                var source = item.Ref(0);
                var origin = source?.Ref(0) is IIfcAxis2Placement3D axes ? axes.ToMatrix3D() : XbimMatrix3D.Identity;
                var mapped = XbimMatrix3D.Multiply(XbimMatrix3D.Multiply(origin, Operator(item.Ref(1))), transform);
                if (source?.Ref(1) is IIfcRepresentation representation)
                    foreach (var inner in representation.Items)
                        AddItem(productLabel, inner, mapped, instances, shapes, failures, depth + 1);
                return;
            }
            if (!shapes.TryGetValue(item.EntityLabel, out var shape))
            {
                try { shape = Mesh(item); }
                catch (Exception) { shape = null; }
                shapes[item.EntityLabel] = shape;
            }
            if (shape is null)
            {
                failures.Add($"General Error Creating {item.ExpressType.Name}, #{item.EntityLabel}");
                return;
            }
            if (shape.Indices.Count == 0) return;
            instances.Add(new XbimShapeInstance
            {
                IfcProductLabel = productLabel,
                RepresentationItemLabel = item.EntityLabel,
                Transformation = transform,
                Geometry = shape,
                Colour = SurfaceColour(item.EntityLabel),
            });
        }

        /// <summary>IfcCartesianTransformationOperator3D(nonUniform) as a matrix; null is the identity.</summary>
        static XbimMatrix3D Operator(IPersistEntity? op)
        {
            if (op is null) return XbimMatrix3D.Identity;
            static (double X, double Y, double Z)? Dir(IPersistEntity? d) => d is IIfcDirection v ? Unit((v.X, v.Y, v.Z)) : null;
            var z = Dir(op.Ref(4)) ?? (0, 0, 1);
            var reference = Dir(op.Ref(0)) ?? (Math.Abs(z.X) > 0.9 ? (0, 1, 0) : (1, 0, 0));
            double dot = reference.X * z.X + reference.Y * z.Y + reference.Z * z.Z;
            var x = Unit((reference.X - dot * z.X, reference.Y - dot * z.Y, reference.Z - dot * z.Z));
            var y = (X: z.Y * x.Z - z.Z * x.Y, Y: z.Z * x.X - z.X * x.Z, Z: z.X * x.Y - z.Y * x.X);
            double scale = op.Number(3) ?? 1;
            double scale2 = op.Is("IfcCartesianTransformationOperator3DnonUniform") ? op.Number(5) ?? scale : scale;
            double scale3 = op.Is("IfcCartesianTransformationOperator3DnonUniform") ? op.Number(6) ?? scale : scale;
            var o = op.Ref(2) as IIfcCartesianPoint;
            return new XbimMatrix3D(
                x.X * scale, x.Y * scale, x.Z * scale, 0,
                y.X * scale2, y.Y * scale2, y.Z * scale2, 0,
                z.X * scale3, z.Y * scale3, z.Z * scale3, 0,
                o?.X ?? 0, o?.Y ?? 0, o?.Z ?? 0, 1);
        }

        static (double X, double Y, double Z) Unit((double X, double Y, double Z) v)
        {
            double length = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            return length > 0 ? (v.X / length, v.Y / length, v.Z / length) : (0, 0, 1);
        }

        /// <summary>The item's triangles, or null when this stand-in cannot mesh it.</summary>
        static XbimShapeGeometry? Mesh(IIfcRepresentationItem item)
        {
            var mesh = new MeshBuilder();
            if (item.Is("IfcTriangulatedFaceSet", "IfcTriangulatedIrregularNetwork"))
            {
                var points = Points(item.Ref(0), item.Rows(4));
                foreach (var triangle in item.Rows(3))
                    mesh.AddFace(new List<XbimPoint3D[]> { triangle.Select(i => points[(int)i - 1]).ToArray() }, 0);
            }
            else if (item.Is("IfcPolygonalFaceSet"))
            {
                var points = Points(item.Ref(0), item.Rows(3));
                foreach (var face in item.Refs(2))
                {
                    var loops = new List<XbimPoint3D[]> { face.Rows(0).Select(i => points[(int)i[0] - 1]).ToArray() };
                    if (face.Is("IfcIndexedPolygonalFaceWithVoids"))
                        loops.AddRange(face.Rows(1).Select(inner => inner.Select(i => points[(int)i - 1]).ToArray()));
                    mesh.AddFace(loops, 0);
                }
            }
            else if (item is IIfcFacetedBrep brep)
            {
                var shells = new List<IPersistEntity> { brep.Outer };
                if (item is IIfcFacetedBrepWithVoids) shells.AddRange(item.Refs(1));
                foreach (var face in shells.SelectMany(shell => shell.Refs(0)).OfType<IIfcFace>())
                {
                    var loops = new List<XbimPoint3D[]>();
                    int outer = -1;
                    foreach (var bound in face.Bounds)
                    {
                        if (bound.Bound is not IIfcPolyLoop loop) return null;
                        var polygon = loop.Polygon.Select(p => new XbimPoint3D(p.X, p.Y, p.Z)).ToArray();
                        if (!bound.Orientation) Array.Reverse(polygon);
                        if (bound is IIfcFaceOuterBound) outer = loops.Count;
                        loops.Add(polygon);
                    }
                    if (loops.Count > 0) mesh.AddFace(loops, outer);
                }
            }
            else return null;
            return mesh.ToGeometry(item.EntityLabel);
        }

        /// <summary>Coordinates of an IfcCartesianPointList3D, through PnIndex when given (both 1-based).</summary>
        static XbimPoint3D[] Points(IPersistEntity? list, List<double[]> pnIndex)
        {
            var rows = list?.Rows(0) ?? new List<double[]>();
            var points = rows.Select(r => new XbimPoint3D(r[0], r.Length > 1 ? r[1] : 0, r.Length > 2 ? r[2] : 0)).ToArray();
            return pnIndex.Count == 0 ? points : pnIndex.Select(i => points[(int)i[0] - 1]).ToArray();
        }

        Dictionary<int, XbimColour> Styles()
        {
            if (_styles is not null) return _styles;
            var styles = new Dictionary<int, XbimColour>();
            foreach (var styled in _model.Instances.Where(entity => entity.Is("IfcStyledItem")).OrderBy(entity => entity.EntityLabel))
            {
                if (styled.Ref(0) is not { } item || styles.ContainsKey(item.EntityLabel)) continue;
                // IFC4 lists surface styles directly; IFC2X3 wraps them in IfcPresentationStyleAssignment.
                var surfaceStyles = styled.Refs(1).SelectMany(style => style.Is("IfcPresentationStyleAssignment") ? style.Refs(0) : new[] { style })
                    .Where(style => style.Is("IfcSurfaceStyle"));
                foreach (var shading in surfaceStyles.SelectMany(style => style.Refs(2)))
                {
                    if (!shading.Is("IfcSurfaceStyleShading", "IfcSurfaceStyleRendering") || shading.Ref(0) is not { } rgb) continue;
                    float transparency = (float)(shading.Number(1) ?? 0);
                    styles[item.EntityLabel] = new XbimColour((float)(rgb.Number(1) ?? 0), (float)(rgb.Number(2) ?? 0),
                        (float)(rgb.Number(3) ?? 0), 1 - Math.Clamp(transparency, 0, 1));
                    break;
                }
            }
            return _styles = styles;
        }

        /// <summary>Planar faces in, flat-shaded triangles out: every face keeps its own vertices and normal.</summary>
        sealed class MeshBuilder
        {
            readonly List<XbimPoint3D> _vertices = new();
            readonly List<XbimPackedNormal> _normals = new();
            readonly List<int> _indices = new();

            /// <summary>A face: its outer loop (index <paramref name="outer"/>, or the largest when -1) and holes.</summary>
            public void AddFace(List<XbimPoint3D[]> loops, int outer)
            {
                if (outer < 0) outer = Enumerable.Range(0, loops.Count).MaxBy(i => Length(Newell(loops[i])));
                var n = Newell(loops[outer]);
                double length = Length(n);
                if (!(length > 0) || !double.IsFinite(length)) return;
                n = (n.X / length, n.Y / length, n.Z / length);
                var normal = new XbimPackedNormal(n.X, n.Y, n.Z);
                if (loops.Count == 1 && loops[0].Length == 3)
                {
                    foreach (var p in loops[0]) { _indices.Add(_vertices.Count); _vertices.Add(p); _normals.Add(normal); }
                    return;
                }
                // Project onto the face plane: u ⟂ n, v = n × u, so that the outer loop runs counter-clockwise.
                var u = Math.Abs(n.X) < 0.9 ? Unit((0, -n.Z, n.Y)) : Unit((n.Z, 0, -n.X));
                var v = (X: n.Y * u.Z - n.Z * u.Y, Y: n.Z * u.X - n.X * u.Z, Z: n.X * u.Y - n.Y * u.X);
                var tess = new Tess();
                var all = new List<XbimPoint3D>();
                for (int i = 0; i < loops.Count; i++)
                {
                    var loop = loops[i];
                    // Holes must run against the outer loop for the positive winding rule.
                    bool reverse = i != outer && Dot(Newell(loop), n) > 0;
                    var contour = new ContourVertex[loop.Length];
                    for (int j = 0; j < loop.Length; j++)
                    {
                        var p = loop[reverse ? loop.Length - 1 - j : j];
                        contour[j] = new ContourVertex
                        {
                            Position = new Vec3 { X = (float)(p.X * u.X + p.Y * u.Y + p.Z * u.Z), Y = (float)(p.X * v.X + p.Y * v.Y + p.Z * v.Z) },
                            Data = all.Count,
                        };
                        all.Add(p);
                    }
                    tess.AddContour(contour, ContourOrientation.Original);
                }
                tess.Tessellate(LibTessDotNet.WindingRule.Positive, ElementType.Polygons, 3, null, new Vec3 { Z = 1 });
                int start = _vertices.Count;
                _vertices.AddRange(all);
                _normals.AddRange(Enumerable.Repeat(normal, all.Count));
                for (int k = 0; k < tess.ElementCount * 3; k++)
                    _indices.Add(start + (int)tess.Vertices[tess.Elements[k]].Data);
            }

            public XbimShapeGeometry ToGeometry(int label) => new()
            {
                ShapeLabel = label,
                Vertices = _vertices,
                Normals = _normals,
                Indices = _indices,
            };

            static (double X, double Y, double Z) Newell(XbimPoint3D[] loop)
            {
                double x = 0, y = 0, z = 0;
                for (int i = 0; i < loop.Length; i++)
                {
                    var a = loop[i];
                    var b = loop[(i + 1) % loop.Length];
                    x += (a.Y - b.Y) * (a.Z + b.Z);
                    y += (a.Z - b.Z) * (a.X + b.X);
                    z += (a.X - b.X) * (a.Y + b.Y);
                }
                return (x, y, z);
            }

            static double Length((double X, double Y, double Z) v) => Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            static double Dot((double X, double Y, double Z) a, (double X, double Y, double Z) b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
    }
}
