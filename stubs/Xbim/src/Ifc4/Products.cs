// Stand-in for the Xbim toolkit's IFC product entities, written for this project; not the toolkit's code.
// Attribute positions follow the IFC4 schema, which for the attributes read here equals IFC2X3.
using Xbim.Common;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.Entities
{
    public abstract partial class IfcProduct : PersistEntity, IIfcProduct
    {
        // IfcRoot: GlobalId, OwnerHistory, Name, Description; IfcObject: ObjectType;
        // IfcProduct: ObjectPlacement, Representation.
        public IfcLabel? Name => Label(2);
        public IIfcObjectPlacement? ObjectPlacement => Ent<IIfcObjectPlacement>(5);
        public IIfcProductRepresentation? Representation => Ent<IIfcProductRepresentation>(6);
    }

    public abstract partial class IfcElement : IfcProduct, IIfcElement
    {
        public IEnumerable<IIfcRelVoidsElement> HasOpenings
            => Inverse<IfcRelVoidsElement, IIfcRelVoidsElement>("HasOpenings", rel => [rel.RelatingBuildingElement]);
        public IEnumerable<IIfcRelProjectsElement> HasProjections
            => Inverse<IfcRelProjectsElement, IIfcRelProjectsElement>("HasProjections", rel => [rel.RelatingElement]);
    }

    public partial class IfcRelVoidsElement : PersistEntity, IIfcRelVoidsElement
    {
        /// <summary>
        /// In the Xbim toolkit this attribute is public and typed as an element; here it is
        /// internal and yields whatever entity position 4 refers to, which HasOpenings hands to the
        /// model's inverse lookup.
        /// </summary>
        internal IPersistEntity? RelatingBuildingElement => Ent<IPersistEntity>(4);
        public IIfcFeatureElementSubtraction RelatedOpeningElement => Ent<IIfcFeatureElementSubtraction>(5)!;
    }

    public partial class IfcRelProjectsElement : PersistEntity, IIfcRelProjectsElement
    {
        /// <summary>
        /// This is likewise internal and untyped, unlike the public, element-typed attribute in the
        /// Xbim toolkit; HasProjections passes it to the same inverse lookup.
        /// </summary>
        internal IPersistEntity? RelatingElement => Ent<IPersistEntity>(4);
    }

    public abstract partial class IfcSpatialElement : IfcProduct { }
    public partial class IfcSite : IfcSpatialElement, IIfcSite
    {
        // IfcSpatialStructureElement: LongName, CompositionType; IfcSite: RefLatitude, RefLongitude, RefElevation.
        public IfcCompoundPlaneAngleMeasure? RefLatitude => Angle(9);
        public IfcCompoundPlaneAngleMeasure? RefLongitude => Angle(10);
        /// <summary>
        /// This stub returns a plain nullable double, while the Xbim toolkit returns a nullable
        /// IfcLengthMeasure.
        /// </summary>
        public double? RefElevation => OptReal(11);

        IfcCompoundPlaneAngleMeasure? Angle(int index)
            => Unwrap(Raw(index)) is List<object?> parts
                ? new IfcCompoundPlaneAngleMeasure(parts.Select(part => Convert.ToInt64(Unwrap(part))))
                : null;
    }
    public partial class IfcBuilding : IfcSpatialElement { }
    public partial class IfcBuildingStorey : IfcSpatialElement { }
    public partial class IfcSpace : IfcSpatialElement { }
    public partial class IfcExternalSpatialElement : IfcSpatialElement { }
    public partial class IfcSpatialZone : IfcSpatialElement { }
    public partial class IfcFacility : IfcSpatialElement { }
    public partial class IfcFacilityPart : IfcSpatialElement { }
    public partial class IfcBridge : IfcFacility { }
    public partial class IfcBridgePart : IfcFacilityPart { }
    public partial class IfcRoad : IfcFacility { }
    public partial class IfcRoadPart : IfcFacilityPart { }
    public partial class IfcRailway : IfcFacility { }
    public partial class IfcRailwayPart : IfcFacilityPart { }
    public partial class IfcMarineFacility : IfcFacility { }
    public partial class IfcMarinePart : IfcFacilityPart { }

    public partial class IfcAnnotation : IfcProduct { }
    public partial class IfcGrid : IfcProduct { }
    public partial class IfcProxy : IfcProduct { }
    public partial class IfcDistributionPort : IfcProduct { }

    public abstract partial class IfcFeatureElementSubtraction : IfcElement, IIfcFeatureElementSubtraction { }
    public partial class IfcOpeningElement : IfcFeatureElementSubtraction { }
    public partial class IfcOpeningStandardCase : IfcOpeningElement { }
    public partial class IfcVoidingFeature : IfcFeatureElementSubtraction { }
    public partial class IfcEarthworksCut : IfcFeatureElementSubtraction { }
    public partial class IfcEdgeFeature : IfcFeatureElementSubtraction { }
    public partial class IfcChamferEdgeFeature : IfcEdgeFeature { }
    public partial class IfcRoundedEdgeFeature : IfcEdgeFeature { }
    public partial class IfcProjectionElement : IfcElement { }
    public partial class IfcSurfaceFeature : IfcElement { }

    // Building elements.
    public partial class IfcBeam : IfcElement { }
    public partial class IfcBeamStandardCase : IfcBeam { }
    public partial class IfcBuildingElementProxy : IfcElement { }
    public partial class IfcChimney : IfcElement { }
    public partial class IfcColumn : IfcElement { }
    public partial class IfcColumnStandardCase : IfcColumn { }
    public partial class IfcCovering : IfcElement { }
    public partial class IfcCurtainWall : IfcElement { }
    public partial class IfcDoor : IfcElement { }
    public partial class IfcDoorStandardCase : IfcDoor { }
    public partial class IfcFooting : IfcElement { }
    public partial class IfcMember : IfcElement { }
    public partial class IfcMemberStandardCase : IfcMember { }
    public partial class IfcPile : IfcElement { }
    public partial class IfcPlate : IfcElement { }
    public partial class IfcPlateStandardCase : IfcPlate { }
    public partial class IfcRailing : IfcElement { }
    public partial class IfcRamp : IfcElement { }
    public partial class IfcRampFlight : IfcElement { }
    public partial class IfcRoof : IfcElement { }
    public partial class IfcShadingDevice : IfcElement { }
    public partial class IfcSlab : IfcElement { }
    public partial class IfcSlabElementedCase : IfcSlab { }
    public partial class IfcSlabStandardCase : IfcSlab { }
    public partial class IfcStair : IfcElement { }
    public partial class IfcStairFlight : IfcElement { }
    public partial class IfcWall : IfcElement { }
    public partial class IfcWallElementedCase : IfcWall { }
    public partial class IfcWallStandardCase : IfcWall { }
    public partial class IfcWindow : IfcElement { }
    public partial class IfcWindowStandardCase : IfcWindow { }
    public partial class IfcBearing : IfcElement { }
    public partial class IfcCourse : IfcElement { }
    public partial class IfcKerb : IfcElement { }
    public partial class IfcPavement : IfcElement { }
    public partial class IfcRail : IfcElement { }
    public partial class IfcTrackElement : IfcElement { }
    public partial class IfcEarthworksElement : IfcElement { }
    public partial class IfcEarthworksFill : IfcEarthworksElement { }
    public partial class IfcReinforcedSoil : IfcEarthworksElement { }
    public partial class IfcDeepFoundation : IfcElement { }
    public partial class IfcCaissonFoundation : IfcDeepFoundation { }
    public partial class IfcSign : IfcElement { }
    public partial class IfcSignal : IfcElement { }

    // Other elements.
    public partial class IfcCivilElement : IfcElement { }
    public partial class IfcGeographicElement : IfcElement { }
    public partial class IfcTransportElement : IfcElement { }
    public partial class IfcVirtualElement : IfcElement { }
    public partial class IfcElementAssembly : IfcElement { }
    public partial class IfcFurnishingElement : IfcElement { }
    public partial class IfcFurniture : IfcFurnishingElement { }
    public partial class IfcSystemFurnitureElement : IfcFurnishingElement { }
    public partial class IfcEquipmentElement : IfcElement { }
    public partial class IfcElectricalElement : IfcElement { }
    public partial class IfcBuildingElementPart : IfcElement { }
    public partial class IfcBuildingElementComponent : IfcElement { }
    public partial class IfcDiscreteAccessory : IfcElement { }
    public partial class IfcFastener : IfcElement { }
    public partial class IfcMechanicalFastener : IfcElement { }
    public partial class IfcReinforcingBar : IfcElement { }
    public partial class IfcReinforcingMesh : IfcElement { }
    public partial class IfcTendon : IfcElement { }
    public partial class IfcTendonAnchor : IfcElement { }
    public partial class IfcVibrationIsolator : IfcElement { }

    // Distribution elements.
    public partial class IfcDistributionElement : IfcElement { }
    public partial class IfcDistributionControlElement : IfcDistributionElement { }
    public partial class IfcActuator : IfcDistributionControlElement { }
    public partial class IfcAlarm : IfcDistributionControlElement { }
    public partial class IfcController : IfcDistributionControlElement { }
    public partial class IfcFlowInstrument : IfcDistributionControlElement { }
    public partial class IfcProtectiveDeviceTrippingUnit : IfcDistributionControlElement { }
    public partial class IfcSensor : IfcDistributionControlElement { }
    public partial class IfcUnitaryControlElement : IfcDistributionControlElement { }
    public partial class IfcDistributionFlowElement : IfcDistributionElement { }
    public partial class IfcDistributionChamberElement : IfcDistributionFlowElement { }
    public partial class IfcEnergyConversionDevice : IfcDistributionFlowElement { }
    public partial class IfcAirToAirHeatRecovery : IfcEnergyConversionDevice { }
    public partial class IfcBoiler : IfcEnergyConversionDevice { }
    public partial class IfcBurner : IfcEnergyConversionDevice { }
    public partial class IfcChiller : IfcEnergyConversionDevice { }
    public partial class IfcCoil : IfcEnergyConversionDevice { }
    public partial class IfcCondenser : IfcEnergyConversionDevice { }
    public partial class IfcCooledBeam : IfcEnergyConversionDevice { }
    public partial class IfcCoolingTower : IfcEnergyConversionDevice { }
    public partial class IfcElectricGenerator : IfcEnergyConversionDevice { }
    public partial class IfcElectricMotor : IfcEnergyConversionDevice { }
    public partial class IfcEngine : IfcEnergyConversionDevice { }
    public partial class IfcEvaporativeCooler : IfcEnergyConversionDevice { }
    public partial class IfcEvaporator : IfcEnergyConversionDevice { }
    public partial class IfcHeatExchanger : IfcEnergyConversionDevice { }
    public partial class IfcHumidifier : IfcEnergyConversionDevice { }
    public partial class IfcMotorConnection : IfcEnergyConversionDevice { }
    public partial class IfcSolarDevice : IfcEnergyConversionDevice { }
    public partial class IfcTransformer : IfcEnergyConversionDevice { }
    public partial class IfcTubeBundle : IfcEnergyConversionDevice { }
    public partial class IfcUnitaryEquipment : IfcEnergyConversionDevice { }
    public partial class IfcFlowController : IfcDistributionFlowElement { }
    public partial class IfcAirTerminalBox : IfcFlowController { }
    public partial class IfcDamper : IfcFlowController { }
    public partial class IfcElectricDistributionBoard : IfcFlowController { }
    public partial class IfcElectricDistributionPoint : IfcFlowController { }
    public partial class IfcElectricTimeControl : IfcFlowController { }
    public partial class IfcFlowMeter : IfcFlowController { }
    public partial class IfcProtectiveDevice : IfcFlowController { }
    public partial class IfcSwitchingDevice : IfcFlowController { }
    public partial class IfcValve : IfcFlowController { }
    public partial class IfcFlowFitting : IfcDistributionFlowElement { }
    public partial class IfcCableCarrierFitting : IfcFlowFitting { }
    public partial class IfcCableFitting : IfcFlowFitting { }
    public partial class IfcDuctFitting : IfcFlowFitting { }
    public partial class IfcJunctionBox : IfcFlowFitting { }
    public partial class IfcPipeFitting : IfcFlowFitting { }
    public partial class IfcFlowMovingDevice : IfcDistributionFlowElement { }
    public partial class IfcCompressor : IfcFlowMovingDevice { }
    public partial class IfcFan : IfcFlowMovingDevice { }
    public partial class IfcPump : IfcFlowMovingDevice { }
    public partial class IfcFlowSegment : IfcDistributionFlowElement { }
    public partial class IfcCableCarrierSegment : IfcFlowSegment { }
    public partial class IfcCableSegment : IfcFlowSegment { }
    public partial class IfcDuctSegment : IfcFlowSegment { }
    public partial class IfcPipeSegment : IfcFlowSegment { }
    public partial class IfcFlowStorageDevice : IfcDistributionFlowElement { }
    public partial class IfcElectricFlowStorageDevice : IfcFlowStorageDevice { }
    public partial class IfcTank : IfcFlowStorageDevice { }
    public partial class IfcFlowTerminal : IfcDistributionFlowElement { }
    public partial class IfcAirTerminal : IfcFlowTerminal { }
    public partial class IfcAudioVisualAppliance : IfcFlowTerminal { }
    public partial class IfcCommunicationsAppliance : IfcFlowTerminal { }
    public partial class IfcElectricAppliance : IfcFlowTerminal { }
    public partial class IfcFireSuppressionTerminal : IfcFlowTerminal { }
    public partial class IfcLamp : IfcFlowTerminal { }
    public partial class IfcLightFixture : IfcFlowTerminal { }
    public partial class IfcMedicalDevice : IfcFlowTerminal { }
    public partial class IfcOutlet : IfcFlowTerminal { }
    public partial class IfcSanitaryTerminal : IfcFlowTerminal { }
    public partial class IfcSpaceHeater : IfcFlowTerminal { }
    public partial class IfcStackTerminal : IfcFlowTerminal { }
    public partial class IfcWasteTerminal : IfcFlowTerminal { }
    public partial class IfcFlowTreatmentDevice : IfcDistributionFlowElement { }
    public partial class IfcDuctSilencer : IfcFlowTreatmentDevice { }
    public partial class IfcFilter : IfcFlowTreatmentDevice { }
    public partial class IfcInterceptor : IfcFlowTreatmentDevice { }
}
