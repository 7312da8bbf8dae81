// Stand-in for the Xbim toolkit's IFC profile, unit, project and georeference entities, written for this
// project; not the toolkit's code. Attribute positions follow the IFC4 schema; where IFC2X3 has fewer
// attributes (IfcIShapeProfileDef) the missing ones read as absent.
using Xbim.Common;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;
using Xbim.IO.Step21;

namespace Xbim.Ifc4.Entities
{
    // Profiles: ProfileType, ProfileName, then (parameterised) Position.
    public abstract partial class IfcProfileDef : PersistEntity, IIfcProfileDef { }
    public abstract partial class IfcParameterizedProfileDef : IfcProfileDef, IIfcParameterizedProfileDef
    {
        public IIfcAxis2Placement2D? Position => Ent<IIfcAxis2Placement2D>(2);
    }
    public partial class IfcRectangleProfileDef : IfcParameterizedProfileDef, IIfcRectangleProfileDef
    {
        /// <summary>
        /// The Xbim toolkit types profile dimensions as measure structs such as
        /// IfcPositiveLengthMeasure; this stub returns plain doubles, and a missing required
        /// dimension reads as NaN through Real.
        /// </summary>
        public double XDim => Real(3);
        public double YDim => Real(4);
    }
    public partial class IfcRectangleHollowProfileDef : IfcRectangleProfileDef, IIfcRectangleHollowProfileDef
    {
        public double WallThickness => Real(5);
        public double? InnerFilletRadius => OptReal(6);
        public double? OuterFilletRadius => OptReal(7);
    }
    public partial class IfcRoundedRectangleProfileDef : IfcRectangleProfileDef, IIfcRoundedRectangleProfileDef
    {
        public double RoundingRadius => Real(5);
    }
    public partial class IfcCircleProfileDef : IfcParameterizedProfileDef, IIfcCircleProfileDef
    {
        public double Radius => Real(3);
    }
    public partial class IfcCircleHollowProfileDef : IfcCircleProfileDef, IIfcCircleHollowProfileDef
    {
        public double WallThickness => Real(4);
    }
    public partial class IfcArbitraryClosedProfileDef : IfcProfileDef, IIfcArbitraryClosedProfileDef
    {
        public IIfcCurve OuterCurve => Ent<IIfcCurve>(2)!;
    }
    public partial class IfcArbitraryProfileDefWithVoids : IfcArbitraryClosedProfileDef, IIfcArbitraryProfileDefWithVoids
    {
        public IItemSet<IIfcCurve> InnerCurves => Set<IIfcCurve>(3);
    }
    public partial class IfcAsymmetricIShapeProfileDef : IfcParameterizedProfileDef, IIfcAsymmetricIShapeProfileDef { }
    public partial class IfcIShapeProfileDef : IfcParameterizedProfileDef, IIfcIShapeProfileDef
    {
        public double OverallWidth => Real(3);
        public double OverallDepth => Real(4);
        public double WebThickness => Real(5);
        public double FlangeThickness => Real(6);
        public double? FilletRadius => OptReal(7);
        public double? FlangeEdgeRadius => OptReal(8);
        public double? FlangeSlope => OptReal(9);
    }
    public partial class IfcLShapeProfileDef : IfcParameterizedProfileDef, IIfcLShapeProfileDef
    {
        public double Depth => Real(3);
        public double? Width => OptReal(4);
        public double Thickness => Real(5);
        public double? FilletRadius => OptReal(6);
        public double? EdgeRadius => OptReal(7);
        public double? LegSlope => OptReal(8);
    }
    public partial class IfcTShapeProfileDef : IfcParameterizedProfileDef, IIfcTShapeProfileDef
    {
        public double Depth => Real(3);
        public double FlangeWidth => Real(4);
        public double WebThickness => Real(5);
        public double FlangeThickness => Real(6);
        public double? FilletRadius => OptReal(7);
        public double? FlangeEdgeRadius => OptReal(8);
        public double? WebEdgeRadius => OptReal(9);
        public double? WebSlope => OptReal(10);
        public double? FlangeSlope => OptReal(11);
    }
    public partial class IfcUShapeProfileDef : IfcParameterizedProfileDef, IIfcUShapeProfileDef
    {
        public double Depth => Real(3);
        public double FlangeWidth => Real(4);
        public double WebThickness => Real(5);
        public double FlangeThickness => Real(6);
        public double? FilletRadius => OptReal(7);
        public double? EdgeRadius => OptReal(8);
        public double? FlangeSlope => OptReal(9);
    }
    public partial class IfcZShapeProfileDef : IfcParameterizedProfileDef, IIfcZShapeProfileDef
    {
        public double Depth => Real(3);
        public double FlangeWidth => Real(4);
        public double WebThickness => Real(5);
        public double FlangeThickness => Real(6);
        public double? FilletRadius => OptReal(7);
        public double? EdgeRadius => OptReal(8);
    }
    public partial class IfcEllipseProfileDef : IfcParameterizedProfileDef, IIfcEllipseProfileDef
    {
        public double SemiAxis1 => Real(3);
        public double SemiAxis2 => Real(4);
    }
    public partial class IfcCShapeProfileDef : IfcParameterizedProfileDef { }
    public partial class IfcTrapeziumProfileDef : IfcParameterizedProfileDef { }
    public partial class IfcCraneRailAShapeProfileDef : IfcParameterizedProfileDef { }
    public partial class IfcCraneRailFShapeProfileDef : IfcParameterizedProfileDef { }
    public partial class IfcArbitraryOpenProfileDef : IfcProfileDef { }
    public partial class IfcCenterLineProfileDef : IfcArbitraryOpenProfileDef { }
    public partial class IfcCompositeProfileDef : IfcProfileDef { }
    public partial class IfcDerivedProfileDef : IfcProfileDef { }
    public partial class IfcMirroredProfileDef : IfcDerivedProfileDef { }

    // Project and units.
    public partial class IfcProject : PersistEntity, IIfcProject
    {
        // IfcContext: GlobalId, OwnerHistory, Name, Description, ObjectType, LongName, Phase,
        // RepresentationContexts, UnitsInContext.
        public IfcLabel? Name => Label(2);
        public IfcLabel? Phase => Label(6);
        /// <summary>
        /// This is internal in this stub, while the Xbim toolkit exposes UnitsInContext publicly on
        /// IfcProject.
        /// </summary>
        internal IfcUnitAssignment? UnitsInContext => Ent<IfcUnitAssignment>(8);
    }
    public partial class IfcUnitAssignment : PersistEntity
    {
        internal IEnumerable<IIfcUnit> Units => Set<IIfcUnit>(0);
    }
    public abstract partial class IfcNamedUnit : PersistEntity, IIfcNamedUnit
    {
        // Dimensions, UnitType.
        public IfcUnitEnum UnitType => Enum<IfcUnitEnum>(1) ?? IfcUnitEnum.USERDEFINED;
    }
    public partial class IfcSIUnit : IfcNamedUnit, IIfcSIUnit
    {
        public IfcSIPrefix? Prefix => Enum<IfcSIPrefix>(2);
        public IfcSIUnitName Name => Enum<IfcSIUnitName>(3) ?? throw new FormatException($"IfcSIUnit #{EntityLabel} has no valid Name.");
    }
    public partial class IfcConversionBasedUnit : IfcNamedUnit, IIfcConversionBasedUnit
    {
        public IIfcMeasureWithUnit ConversionFactor => Ent<IIfcMeasureWithUnit>(3)!;
    }
    public partial class IfcConversionBasedUnitWithOffset : IfcConversionBasedUnit { }
    public partial class IfcContextDependentUnit : IfcNamedUnit { }
    public partial class IfcMeasureWithUnit : PersistEntity, IIfcMeasureWithUnit
    {
        public IIfcValue ValueComponent => Raw(0) is StepTyped typed ? new ExpressValue(typed) : null!;
        public IIfcUnit UnitComponent => Ent<IIfcUnit>(1)!;
    }

    /// <summary>A typed value of an IfcValue select (IFCREAL(0.3048), IFCLENGTHMEASURE(1.) ...).</summary>
    internal sealed class ExpressValue : IIfcValue
    {
        /// <summary>
        /// In the Xbim toolkit, each IfcValue member is its own type, such as IfcReal or
        /// IfcLengthMeasure. This stub uses the one class for all of them. It keeps the STEP type
        /// name and the unwrapped value, and turns the enumerations T and F into booleans and any
        /// other enumeration into its name.
        /// </summary>
        internal ExpressValue(StepTyped typed)
        {
            TypeName = typed.TypeName;
            Value = PersistEntity.Unwrap(typed.Value) switch
            {
                StepEnum { Name: "T" } => true,
                StepEnum { Name: "F" } => false,
                StepEnum other => other.Name,
                var plain => plain
            };
        }
        internal string TypeName { get; }
        public object? Value { get; }
        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    // Georeference (IFC4).
    public partial class IfcMapConversion : PersistEntity, IIfcMapConversion
    {
        public IIfcCoordinateReferenceSystem TargetCRS => Ent<IIfcCoordinateReferenceSystem>(1)!;
        /// <summary>
        /// These are plain doubles here, where the Xbim toolkit uses IfcLengthMeasure for the three
        /// offsets and IfcReal for the axis and Scale values.
        /// </summary>
        public double Eastings => Real(2);
        public double Northings => Real(3);
        public double OrthogonalHeight => Real(4);
        public double? XAxisAbscissa => OptReal(5);
        public double? XAxisOrdinate => OptReal(6);
        public double? Scale => OptReal(7);
    }
    public partial class IfcProjectedCRS : PersistEntity, IIfcProjectedCRS
    {
        public IfcLabel Name => Label(0) ?? new IfcLabel("");
        public IfcLabel? GeodeticDatum => Label(2);
        public IIfcNamedUnit? MapUnit => Ent<IIfcNamedUnit>(6);
    }
}
