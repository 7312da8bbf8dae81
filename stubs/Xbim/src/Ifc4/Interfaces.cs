// Stand-in for the Xbim toolkit's IFC4 interfaces (Xbim.Ifc4.Interfaces), written for this project from the
// converter's calls; not the toolkit's code. Only the members the converter reads are declared. The
// interfaces are partial so that the geometry stand-in (src/Geometry) can declare what it reads.
using Xbim.Common;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.Interfaces
{
    public enum IfcUnitEnum
    {
        ABSORBEDDOSEUNIT, AMOUNTOFSUBSTANCEUNIT, AREAUNIT, DOSEEQUIVALENTUNIT, ELECTRICCAPACITANCEUNIT,
        ELECTRICCHARGEUNIT, ELECTRICCONDUCTANCEUNIT, ELECTRICCURRENTUNIT, ELECTRICRESISTANCEUNIT,
        ELECTRICVOLTAGEUNIT, ENERGYUNIT, FORCEUNIT, FREQUENCYUNIT, ILLUMINANCEUNIT, INDUCTANCEUNIT,
        LENGTHUNIT, LUMINOUSFLUXUNIT, LUMINOUSINTENSITYUNIT, MAGNETICFLUXDENSITYUNIT, MAGNETICFLUXUNIT,
        MASSUNIT, PLANEANGLEUNIT, POWERUNIT, PRESSUREUNIT, RADIOACTIVITYUNIT, SOLIDANGLEUNIT,
        THERMODYNAMICTEMPERATUREUNIT, TIMEUNIT, VOLUMEUNIT, USERDEFINED
    }

    public enum IfcSIUnitName
    {
        AMPERE, BECQUEREL, CANDELA, COULOMB, CUBIC_METRE, DEGREE_CELSIUS, FARAD, GRAM, GRAY, HENRY, HERTZ,
        JOULE, KELVIN, LUMEN, LUX, METRE, MOLE, NEWTON, OHM, PASCAL, RADIAN, SECOND, SIEMENS, SIEVERT,
        SQUARE_METRE, STERADIAN, TESLA, VOLT, WATT, WEBER
    }

    public enum IfcSIPrefix { EXA, PETA, TERA, GIGA, MEGA, KILO, HECTO, DECA, DECI, CENTI, MILLI, MICRO, NANO, PICO, FEMTO, ATTO }

    public enum IfcTrimmingPreference { CARTESIAN, PARAMETER, UNSPECIFIED }

    // Selects.
    public partial interface IIfcValue : IExpressValueType { }
    public partial interface IIfcUnit : IPersistEntity { }
    public partial interface IIfcAxis2Placement : IPersistEntity { }
    public partial interface IIfcTrimmingSelect { }
    public partial interface IIfcSegmentIndexSelect { }

    // Products and relations.
    public partial interface IIfcProduct : IPersistEntity
    {
        IfcLabel? Name { get; }
        IIfcObjectPlacement? ObjectPlacement { get; }
        IIfcProductRepresentation? Representation { get; }
    }
    public partial interface IIfcElement : IIfcProduct
    {
        IEnumerable<IIfcRelVoidsElement> HasOpenings { get; }
        IEnumerable<IIfcRelProjectsElement> HasProjections { get; }
    }
    public partial interface IIfcFeatureElementSubtraction : IIfcElement { }
    public partial interface IIfcRelVoidsElement : IPersistEntity
    {
        IIfcFeatureElementSubtraction RelatedOpeningElement { get; }
    }
    public partial interface IIfcRelProjectsElement : IPersistEntity { }
    public partial interface IIfcSite : IIfcProduct
    {
        IfcCompoundPlaneAngleMeasure? RefLatitude { get; }
        IfcCompoundPlaneAngleMeasure? RefLongitude { get; }
        /// <summary>
        /// This is a plain double here, where Xbim gives an IfcLengthMeasure.
        /// </summary>
        double? RefElevation { get; }
    }
    public partial interface IIfcProject : IPersistEntity
    {
        IfcLabel? Name { get; }
        IfcLabel? Phase { get; }
    }
    public partial interface IIfcObjectPlacement : IPersistEntity { }
    public partial interface IIfcProductRepresentation : IPersistEntity
    {
        IItemSet<IIfcRepresentation> Representations { get; }
    }
    public partial interface IIfcRepresentation : IPersistEntity
    {
        IfcLabel? RepresentationIdentifier { get; }
        IfcLabel? RepresentationType { get; }
        IItemSet<IIfcRepresentationItem> Items { get; }
    }

    // Georeference and units.
    public partial interface IIfcCoordinateReferenceSystem : IPersistEntity { }
    public partial interface IIfcProjectedCRS : IIfcCoordinateReferenceSystem
    {
        IfcLabel Name { get; }
        IfcLabel? GeodeticDatum { get; }
        IIfcNamedUnit? MapUnit { get; }
    }
    public partial interface IIfcMapConversion : IPersistEntity
    {
        /// <summary>
        /// All six values are plain doubles here, where Xbim types Eastings, Northings and
        /// OrthogonalHeight as IfcLengthMeasure and the three optional values as IfcReal.
        /// </summary>
        double Eastings { get; }
        double Northings { get; }
        double OrthogonalHeight { get; }
        double? XAxisAbscissa { get; }
        double? XAxisOrdinate { get; }
        double? Scale { get; }
        IIfcCoordinateReferenceSystem TargetCRS { get; }
    }
    public partial interface IIfcNamedUnit : IIfcUnit
    {
        IfcUnitEnum UnitType { get; }
    }
    public partial interface IIfcSIUnit : IIfcNamedUnit
    {
        IfcSIUnitName Name { get; }
        IfcSIPrefix? Prefix { get; }
    }
    public partial interface IIfcConversionBasedUnit : IIfcNamedUnit
    {
        IIfcMeasureWithUnit ConversionFactor { get; }
    }
    public partial interface IIfcMeasureWithUnit : IPersistEntity
    {
        IIfcValue ValueComponent { get; }
        IIfcUnit UnitComponent { get; }
    }
    public partial interface IIfcGeometricRepresentationContext : IPersistEntity
    {
        IfcLabel? ContextType { get; }
        long CoordinateSpaceDimension { get; }
        IIfcDirection? TrueNorth { get; }
        IIfcAxis2Placement WorldCoordinateSystem { get; }
    }
    public partial interface IIfcGeometricRepresentationSubContext : IIfcGeometricRepresentationContext { }

    // Geometry.
    public partial interface IIfcRepresentationItem : IPersistEntity { }
    public partial interface IIfcGeometricRepresentationItem : IIfcRepresentationItem { }
    public partial interface IIfcCartesianPoint : IIfcGeometricRepresentationItem, IIfcTrimmingSelect
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
    }
    public partial interface IIfcDirection : IIfcGeometricRepresentationItem
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
    }
    public partial interface IIfcVector : IIfcGeometricRepresentationItem
    {
        IIfcDirection Orientation { get; }
        double Magnitude { get; }
    }
    public partial interface IIfcAxis2Placement2D : IIfcGeometricRepresentationItem, IIfcAxis2Placement
    {
        IIfcCartesianPoint Location { get; }
        IIfcDirection? RefDirection { get; }
    }
    public partial interface IIfcAxis2Placement3D : IIfcGeometricRepresentationItem, IIfcAxis2Placement
    {
        /// <summary>
        /// Xbim's interface also carries Location and Axis, which in this stub exist only as
        /// internal members of IfcAxis2Placement3D.
        /// </summary>
        IIfcDirection? RefDirection { get; }
    }
    public partial interface IIfcExtrudedAreaSolid : IIfcGeometricRepresentationItem
    {
        IIfcProfileDef SweptArea { get; }
        IIfcAxis2Placement3D? Position { get; }
        IIfcDirection ExtrudedDirection { get; }
        double Depth { get; }
    }
    public partial interface IIfcExtrudedAreaSolidTapered : IIfcExtrudedAreaSolid { }
    public partial interface IIfcFacetedBrep : IIfcGeometricRepresentationItem
    {
        IIfcClosedShell Outer { get; }
    }
    public partial interface IIfcFacetedBrepWithVoids : IIfcFacetedBrep { }
    public partial interface IIfcClosedShell : IIfcRepresentationItem
    {
        IItemSet<IIfcFace> CfsFaces { get; }
    }
    public partial interface IIfcFace : IIfcRepresentationItem
    {
        IItemSet<IIfcFaceBound> Bounds { get; }
    }
    public partial interface IIfcFaceBound : IIfcRepresentationItem
    {
        IIfcLoop Bound { get; }
        /// <summary>
        /// This is a bool here, where Xbim's interface gives an IfcBoolean.
        /// </summary>
        bool Orientation { get; }
    }
    public partial interface IIfcFaceOuterBound : IIfcFaceBound { }
    public partial interface IIfcLoop : IIfcRepresentationItem { }
    public partial interface IIfcPolyLoop : IIfcLoop
    {
        IItemSet<IIfcCartesianPoint> Polygon { get; }
    }

    // Profiles.
    public partial interface IIfcProfileDef : IPersistEntity { }
    public partial interface IIfcParameterizedProfileDef : IIfcProfileDef
    {
        IIfcAxis2Placement2D? Position { get; }
    }
    public partial interface IIfcRectangleProfileDef : IIfcParameterizedProfileDef
    {
        /// <summary>
        /// The profile dimensions are plain doubles here, where Xbim types them as
        /// IfcPositiveLengthMeasure, IfcNonNegativeLengthMeasure or IfcPlaneAngleMeasure structs.
        /// </summary>
        double XDim { get; }
        double YDim { get; }
    }
    public partial interface IIfcRectangleHollowProfileDef : IIfcRectangleProfileDef
    {
        double WallThickness { get; }
        double? InnerFilletRadius { get; }
        double? OuterFilletRadius { get; }
    }
    public partial interface IIfcRoundedRectangleProfileDef : IIfcRectangleProfileDef
    {
        double RoundingRadius { get; }
    }
    public partial interface IIfcCircleProfileDef : IIfcParameterizedProfileDef
    {
        double Radius { get; }
    }
    public partial interface IIfcCircleHollowProfileDef : IIfcCircleProfileDef
    {
        double WallThickness { get; }
    }
    public partial interface IIfcArbitraryClosedProfileDef : IIfcProfileDef
    {
        IIfcCurve OuterCurve { get; }
    }
    public partial interface IIfcArbitraryProfileDefWithVoids : IIfcArbitraryClosedProfileDef
    {
        IItemSet<IIfcCurve> InnerCurves { get; }
    }
    public partial interface IIfcAsymmetricIShapeProfileDef : IIfcParameterizedProfileDef { }
    public partial interface IIfcIShapeProfileDef : IIfcParameterizedProfileDef
    {
        double OverallWidth { get; }
        double OverallDepth { get; }
        double WebThickness { get; }
        double FlangeThickness { get; }
        double? FilletRadius { get; }
        double? FlangeEdgeRadius { get; }
        double? FlangeSlope { get; }
    }
    public partial interface IIfcLShapeProfileDef : IIfcParameterizedProfileDef
    {
        double Depth { get; }
        double? Width { get; }
        double Thickness { get; }
        double? FilletRadius { get; }
        double? EdgeRadius { get; }
        double? LegSlope { get; }
    }
    public partial interface IIfcTShapeProfileDef : IIfcParameterizedProfileDef
    {
        double Depth { get; }
        double FlangeWidth { get; }
        double WebThickness { get; }
        double FlangeThickness { get; }
        double? FilletRadius { get; }
        double? FlangeEdgeRadius { get; }
        double? WebEdgeRadius { get; }
        double? WebSlope { get; }
        double? FlangeSlope { get; }
    }
    public partial interface IIfcUShapeProfileDef : IIfcParameterizedProfileDef
    {
        double Depth { get; }
        double FlangeWidth { get; }
        double WebThickness { get; }
        double FlangeThickness { get; }
        double? FilletRadius { get; }
        double? EdgeRadius { get; }
        double? FlangeSlope { get; }
    }
    public partial interface IIfcZShapeProfileDef : IIfcParameterizedProfileDef
    {
        double Depth { get; }
        double FlangeWidth { get; }
        double WebThickness { get; }
        double FlangeThickness { get; }
        double? FilletRadius { get; }
        double? EdgeRadius { get; }
    }
    public partial interface IIfcEllipseProfileDef : IIfcParameterizedProfileDef
    {
        double SemiAxis1 { get; }
        double SemiAxis2 { get; }
    }

    // Curves.
    public partial interface IIfcCurve : IIfcGeometricRepresentationItem { }
    public partial interface IIfcPolyline : IIfcCurve
    {
        IItemSet<IIfcCartesianPoint> Points { get; }
    }
    public partial interface IIfcCartesianPointList : IIfcGeometricRepresentationItem { }
    public partial interface IIfcCartesianPointList2D : IIfcCartesianPointList
    {
        IEnumerable<IReadOnlyList<double>> CoordList { get; }
    }
    public partial interface IIfcIndexedPolyCurve : IIfcCurve
    {
        IIfcCartesianPointList Points { get; }
        /// <summary>
        /// This is a nullable item set here, where Xbim's interface declares an optional item set
        /// that is not null when the attribute is omitted.
        /// </summary>
        IItemSet<IIfcSegmentIndexSelect>? Segments { get; }
    }
    public partial interface IIfcCompositeCurve : IIfcCurve
    {
        IItemSet<IIfcCompositeCurveSegment> Segments { get; }
    }
    public partial interface IIfcCompositeCurveSegment : IIfcGeometricRepresentationItem
    {
        IIfcCurve ParentCurve { get; }
        bool SameSense { get; }
    }
    public partial interface IIfcTrimmedCurve : IIfcCurve
    {
        IIfcCurve BasisCurve { get; }
        IItemSet<IIfcTrimmingSelect> Trim1 { get; }
        IItemSet<IIfcTrimmingSelect> Trim2 { get; }
        bool SenseAgreement { get; }
        IfcTrimmingPreference MasterRepresentation { get; }
    }
    public partial interface IIfcLine : IIfcCurve
    {
        IIfcCartesianPoint Pnt { get; }
        IIfcVector Dir { get; }
    }
    public partial interface IIfcCircle : IIfcCurve
    {
        IIfcAxis2Placement Position { get; }
        double Radius { get; }
    }
}
