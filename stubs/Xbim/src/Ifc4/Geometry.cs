// Stand-in for the Xbim toolkit's IFC geometry and representation entities, written for this project; not
// the toolkit's code. Attribute positions follow the IFC4 schema (equal to IFC2X3 for those read here).
using Xbim.Common;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;
using Xbim.IO.Step21;

namespace Xbim.Ifc4.Entities
{
    // Placements and representations.
    public partial class IfcLocalPlacement : PersistEntity, IIfcObjectPlacement
    {
        /// <summary>
        /// These are internal here and the class does not implement IIfcLocalPlacement, so only
        /// code in this assembly can read them, unlike Xbim, which exposes PlacementRelTo and
        /// RelativePlacement publicly.
        /// </summary>
        internal IIfcObjectPlacement? PlacementRelTo => Ent<IIfcObjectPlacement>(0);
        internal IIfcAxis2Placement? RelativePlacement => Ent<IIfcAxis2Placement>(1);
    }
    public partial class IfcGridPlacement : PersistEntity, IIfcObjectPlacement { }

    public partial class IfcProductRepresentation : PersistEntity, IIfcProductRepresentation
    {
        public IItemSet<IIfcRepresentation> Representations => Set<IIfcRepresentation>(2);
    }
    public partial class IfcProductDefinitionShape : IfcProductRepresentation { }
    public partial class IfcMaterialDefinitionRepresentation : IfcProductRepresentation { }

    public partial class IfcRepresentation : PersistEntity, IIfcRepresentation
    {
        public IfcLabel? RepresentationIdentifier => Label(1);
        public IfcLabel? RepresentationType => Label(2);
        public IItemSet<IIfcRepresentationItem> Items => Set<IIfcRepresentationItem>(3);
    }
    public partial class IfcShapeRepresentation : IfcRepresentation { }
    public partial class IfcTopologyRepresentation : IfcRepresentation { }
    public partial class IfcStyledRepresentation : IfcRepresentation { }

    public partial class IfcGeometricRepresentationContext : PersistEntity, IIfcGeometricRepresentationContext
    {
        public IfcLabel? ContextType => Label(1);
        /// <summary>
        /// This is a plain long here, where Xbim gives an IfcDimensionCount.
        /// </summary>
        public long CoordinateSpaceDimension => (long)(OptReal(2) ?? 0);
        public IIfcDirection? TrueNorth => Ent<IIfcDirection>(5);
        public IIfcAxis2Placement WorldCoordinateSystem => Ent<IIfcAxis2Placement>(4)!;
    }
    public partial class IfcGeometricRepresentationSubContext : IfcGeometricRepresentationContext, IIfcGeometricRepresentationSubContext { }

    // Points, directions, placements.
    public abstract partial class IfcRepresentationItem : PersistEntity, IIfcRepresentationItem { }
    public abstract partial class IfcGeometricRepresentationItem : IfcRepresentationItem, IIfcGeometricRepresentationItem { }

    public partial class IfcCartesianPoint : IfcGeometricRepresentationItem, IIfcCartesianPoint
    {
        public double X => Coordinate(0);
        public double Y => Coordinate(1);
        public double Z => Coordinate(2);

        double Coordinate(int axis)
            => Raw(0) is List<object?> coordinates && axis < coordinates.Count ? Number(Unwrap(coordinates[axis])) ?? double.NaN : 0;
    }
    public partial class IfcDirection : IfcGeometricRepresentationItem, IIfcDirection
    {
        public double X => Ratio(0);
        public double Y => Ratio(1);
        public double Z => Ratio(2);

        double Ratio(int axis)
            => Raw(0) is List<object?> ratios && axis < ratios.Count ? Number(Unwrap(ratios[axis])) ?? double.NaN : 0;
    }
    public partial class IfcVector : IfcGeometricRepresentationItem, IIfcVector
    {
        public IIfcDirection Orientation => Ent<IIfcDirection>(0)!;
        public double Magnitude => Real(1);
    }
    public partial class IfcAxis1Placement : IfcGeometricRepresentationItem { }
    public partial class IfcAxis2Placement2D : IfcGeometricRepresentationItem, IIfcAxis2Placement2D
    {
        public IIfcCartesianPoint Location => Ent<IIfcCartesianPoint>(0)!;
        public IIfcDirection? RefDirection => Ent<IIfcDirection>(1);
    }
    public partial class IfcAxis2Placement3D : IfcGeometricRepresentationItem, IIfcAxis2Placement3D
    {
        /// <summary>
        /// Location and Axis are internal here and may be null, unlike Xbim, where both are public
        /// and are also reachable through IIfcAxis2Placement3D.
        /// </summary>
        internal IIfcCartesianPoint? Location => Ent<IIfcCartesianPoint>(0);
        internal IIfcDirection? Axis => Ent<IIfcDirection>(1);
        public IIfcDirection? RefDirection => Ent<IIfcDirection>(2);
    }

    // Solids.
    public partial class IfcExtrudedAreaSolid : IfcGeometricRepresentationItem, IIfcExtrudedAreaSolid
    {
        public IIfcProfileDef SweptArea => Ent<IIfcProfileDef>(0)!;
        public IIfcAxis2Placement3D? Position => Ent<IIfcAxis2Placement3D>(1);
        public IIfcDirection ExtrudedDirection => Ent<IIfcDirection>(2)!;
        /// <summary>
        /// Depth is a plain double here, where Xbim types it as IfcPositiveLengthMeasure; Magnitude
        /// and Radius are likewise doubles in place of Xbim's measure structs.
        /// </summary>
        public double Depth => Real(3);
    }
    public partial class IfcExtrudedAreaSolidTapered : IfcExtrudedAreaSolid, IIfcExtrudedAreaSolidTapered { }
    public partial class IfcFacetedBrep : IfcGeometricRepresentationItem, IIfcFacetedBrep
    {
        public IIfcClosedShell Outer => Ent<IIfcClosedShell>(0)!;
    }
    public partial class IfcFacetedBrepWithVoids : IfcFacetedBrep, IIfcFacetedBrepWithVoids { }

    // Topology.
    public abstract partial class IfcTopologicalRepresentationItem : IfcRepresentationItem { }
    public partial class IfcConnectedFaceSet : IfcTopologicalRepresentationItem
    {
        public IItemSet<IIfcFace> CfsFaces => Set<IIfcFace>(0);
    }
    public partial class IfcClosedShell : IfcConnectedFaceSet, IIfcClosedShell { }
    public partial class IfcOpenShell : IfcConnectedFaceSet { }
    public partial class IfcFace : IfcTopologicalRepresentationItem, IIfcFace
    {
        public IItemSet<IIfcFaceBound> Bounds => Set<IIfcFaceBound>(0);
    }
    public partial class IfcFaceSurface : IfcFace { }
    public partial class IfcAdvancedFace : IfcFaceSurface { }
    public partial class IfcFaceBound : IfcTopologicalRepresentationItem, IIfcFaceBound
    {
        public IIfcLoop Bound => Ent<IIfcLoop>(0)!;
        /// <summary>
        /// This is a plain bool here, where Xbim gives an IfcBoolean; SameSense and SenseAgreement
        /// are the same.
        /// </summary>
        public bool Orientation => Bool(1);
    }
    public partial class IfcFaceOuterBound : IfcFaceBound, IIfcFaceOuterBound { }
    public partial class IfcPolyLoop : IfcTopologicalRepresentationItem, IIfcPolyLoop
    {
        public IItemSet<IIfcCartesianPoint> Polygon => Set<IIfcCartesianPoint>(0);
    }
    public partial class IfcEdgeLoop : IfcTopologicalRepresentationItem, IIfcLoop { }
    public partial class IfcVertexLoop : IfcTopologicalRepresentationItem, IIfcLoop { }

    // Curves.
    public abstract partial class IfcCurve : IfcGeometricRepresentationItem, IIfcCurve { }
    public partial class IfcPolyline : IfcCurve, IIfcPolyline
    {
        public IItemSet<IIfcCartesianPoint> Points => Set<IIfcCartesianPoint>(0);
    }
    public abstract partial class IfcCartesianPointList : IfcGeometricRepresentationItem, IIfcCartesianPointList
    {
        /// <summary>CoordList: a list of coordinate rows.</summary>
        internal IEnumerable<IReadOnlyList<double>> Rows
            => (Raw(0) as List<object?> ?? new List<object?>())
                .Select(row => (IReadOnlyList<double>)((row as List<object?>) ?? new List<object?>())
                    .Select(value => Number(Unwrap(value)) ?? double.NaN).ToArray());
    }
    public partial class IfcCartesianPointList2D : IfcCartesianPointList, IIfcCartesianPointList2D
    {
        /// <summary>
        /// Unlike Xbim, where CoordList is a nested item set of IfcLengthMeasure values, each row
        /// here is a double array built from the raw attribute, and any value that is not a number
        /// reads as NaN.
        /// </summary>
        public IEnumerable<IReadOnlyList<double>> CoordList => Rows;
    }
    public partial class IfcCartesianPointList3D : IfcCartesianPointList { }
    public partial class IfcIndexedPolyCurve : IfcCurve, IIfcIndexedPolyCurve
    {
        public IIfcCartesianPointList Points => Ent<IIfcCartesianPointList>(0)!;
        /// <summary>
        /// An omitted Segments attribute gives null here, unlike Xbim, whose optional item set is
        /// never null and shows the omission through its Initialized flag.
        /// </summary>
        public IItemSet<IIfcSegmentIndexSelect>? Segments
            => Raw(1) is List<object?> ? Set<IIfcSegmentIndexSelect>(1, Segment) : null;

        static object? Segment(object? value)
        {
            if (value is not StepTyped { Value: List<object?> indices } typed) return null;
            var numbers = indices.Select(index => Convert.ToInt64(Unwrap(index)));
            return typed.TypeName switch
            {
                "IFCLINEINDEX" => new IfcLineIndex(numbers),
                "IFCARCINDEX" => new IfcArcIndex(numbers),
                _ => null
            };
        }
    }
    public partial class IfcCompositeCurve : IfcCurve, IIfcCompositeCurve
    {
        public IItemSet<IIfcCompositeCurveSegment> Segments => Set<IIfcCompositeCurveSegment>(0);
    }
    public partial class IfcCompositeCurveOnSurface : IfcCompositeCurve { }
    public partial class IfcOuterBoundaryCurve : IfcCompositeCurve { }
    public partial class IfcBoundaryCurve : IfcCompositeCurve { }
    public partial class IfcCompositeCurveSegment : IfcGeometricRepresentationItem, IIfcCompositeCurveSegment
    {
        public bool SameSense => Bool(1);
        public IIfcCurve ParentCurve => Ent<IIfcCurve>(2)!;
    }
    public partial class IfcReparametrisedCompositeCurveSegment : IfcCompositeCurveSegment { }
    public partial class IfcTrimmedCurve : IfcCurve, IIfcTrimmedCurve
    {
        public IIfcCurve BasisCurve => Ent<IIfcCurve>(0)!;
        public IItemSet<IIfcTrimmingSelect> Trim1 => Set<IIfcTrimmingSelect>(1, Trim);
        public IItemSet<IIfcTrimmingSelect> Trim2 => Set<IIfcTrimmingSelect>(2, Trim);
        public bool SenseAgreement => Bool(3);
        public IfcTrimmingPreference MasterRepresentation => Enum<IfcTrimmingPreference>(4) ?? IfcTrimmingPreference.UNSPECIFIED;

        static object? Trim(object? value)
            => value is StepTyped { TypeName: "IFCPARAMETERVALUE" } typed && Number(Unwrap(typed)) is { } parameter
                ? new IfcParameterValue(parameter)
                : null;
    }
    public partial class IfcLine : IfcCurve, IIfcLine
    {
        public IIfcCartesianPoint Pnt => Ent<IIfcCartesianPoint>(0)!;
        public IIfcVector Dir => Ent<IIfcVector>(1)!;
    }
    public abstract partial class IfcConic : IfcCurve { }
    public partial class IfcCircle : IfcConic, IIfcCircle
    {
        public IIfcAxis2Placement Position => Ent<IIfcAxis2Placement>(0)!;
        public double Radius => Real(1);
    }
    public partial class IfcEllipse : IfcConic { }
    public partial class IfcBSplineCurveWithKnots : IfcCurve { }
    public partial class IfcRationalBSplineCurveWithKnots : IfcBSplineCurveWithKnots { }
    public partial class IfcBezierCurve : IfcCurve { }
    public partial class IfcRationalBezierCurve : IfcBezierCurve { }
    public partial class IfcOffsetCurve2D : IfcCurve { }
    public partial class IfcOffsetCurve3D : IfcCurve { }
    public partial class IfcPcurve : IfcCurve { }
    public partial class IfcSurfaceCurve : IfcCurve { }
    public partial class IfcIntersectionCurve : IfcSurfaceCurve { }
    public partial class IfcSeamCurve : IfcSurfaceCurve { }

    // Other geometric items, known by name (they carry no attributes read here).
    public partial class IfcRevolvedAreaSolid : IfcGeometricRepresentationItem { }
    public partial class IfcRevolvedAreaSolidTapered : IfcRevolvedAreaSolid { }
    public partial class IfcSurfaceCurveSweptAreaSolid : IfcGeometricRepresentationItem { }
    public partial class IfcFixedReferenceSweptAreaSolid : IfcGeometricRepresentationItem { }
    public partial class IfcSweptDiskSolid : IfcGeometricRepresentationItem { }
    public partial class IfcSweptDiskSolidPolygonal : IfcSweptDiskSolid { }
    public partial class IfcBooleanResult : IfcGeometricRepresentationItem { }
    public partial class IfcBooleanClippingResult : IfcBooleanResult { }
    public partial class IfcAdvancedBrep : IfcGeometricRepresentationItem { }
    public partial class IfcAdvancedBrepWithVoids : IfcAdvancedBrep { }
    public partial class IfcTriangulatedFaceSet : IfcGeometricRepresentationItem { }
    public partial class IfcTriangulatedIrregularNetwork : IfcTriangulatedFaceSet { }
    public partial class IfcPolygonalFaceSet : IfcGeometricRepresentationItem { }
    public partial class IfcIndexedPolygonalFace : IfcGeometricRepresentationItem { }
    public partial class IfcIndexedPolygonalFaceWithVoids : IfcIndexedPolygonalFace { }
    public partial class IfcShellBasedSurfaceModel : IfcGeometricRepresentationItem { }
    public partial class IfcFaceBasedSurfaceModel : IfcGeometricRepresentationItem { }
    public partial class IfcBlock : IfcGeometricRepresentationItem { }
    public partial class IfcRectangularPyramid : IfcGeometricRepresentationItem { }
    public partial class IfcRightCircularCone : IfcGeometricRepresentationItem { }
    public partial class IfcRightCircularCylinder : IfcGeometricRepresentationItem { }
    public partial class IfcSphere : IfcGeometricRepresentationItem { }
    public partial class IfcCsgSolid : IfcGeometricRepresentationItem { }
    public partial class IfcBoundingBox : IfcGeometricRepresentationItem { }
    public partial class IfcHalfSpaceSolid : IfcGeometricRepresentationItem { }
    public partial class IfcPolygonalBoundedHalfSpace : IfcHalfSpaceSolid { }
    public partial class IfcBoxedHalfSpace : IfcHalfSpaceSolid { }
    public partial class IfcGeometricSet : IfcGeometricRepresentationItem { }
    public partial class IfcGeometricCurveSet : IfcGeometricSet { }
    public partial class IfcSectionedSpine : IfcGeometricRepresentationItem { }
    public partial class IfcAnnotationFillArea : IfcGeometricRepresentationItem { }
    public partial class IfcTextLiteral : IfcGeometricRepresentationItem { }
    public partial class IfcTextLiteralWithExtent : IfcTextLiteral { }
    public partial class IfcPlane : IfcGeometricRepresentationItem { }
    public partial class IfcCylindricalSurface : IfcGeometricRepresentationItem { }
    public partial class IfcSurfaceOfLinearExtrusion : IfcGeometricRepresentationItem { }
    public partial class IfcSurfaceOfRevolution : IfcGeometricRepresentationItem { }
    public partial class IfcCurveBoundedPlane : IfcGeometricRepresentationItem { }
    public partial class IfcRectangularTrimmedSurface : IfcGeometricRepresentationItem { }
    public partial class IfcBSplineSurfaceWithKnots : IfcGeometricRepresentationItem { }
    public partial class IfcRationalBSplineSurfaceWithKnots : IfcBSplineSurfaceWithKnots { }
    public partial class IfcCartesianTransformationOperator2D : IfcGeometricRepresentationItem { }
    public partial class IfcCartesianTransformationOperator2DnonUniform : IfcCartesianTransformationOperator2D { }
    public partial class IfcCartesianTransformationOperator3D : IfcGeometricRepresentationItem { }
    public partial class IfcCartesianTransformationOperator3DnonUniform : IfcCartesianTransformationOperator3D { }
    public partial class IfcMappedItem : IfcRepresentationItem { }
    public partial class IfcStyledItem : IfcRepresentationItem { }
}
