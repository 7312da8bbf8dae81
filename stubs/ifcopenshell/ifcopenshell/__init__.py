# Stand-in for IfcOpenShell (the Python package "ifcopenshell"), which can't be had here; written
# for this project, not IfcOpenShell's code. It holds only what tools/ifcopenshell/ifcos_model_check.py
# calls: open(), version, file.schema, iterating a file, file.by_type(), entity.is_a() and reading
# attributes by name. It reads the DATA section of an ISO 10303-21 (STEP) file; inheritance is known
# for the IfcProduct tree only, attribute names for the few entities the model check reads.
import builtins
import re

version = "0.0-stand-in"

# Parent -> children of the IfcProduct tree (IFC2X3 and IFC4), enough for by_type("IfcProduct").
_CHILDREN = {
    "IfcProduct": "IfcAnnotation IfcElement IfcGrid IfcPort IfcProxy IfcSpatialElement IfcStructuralActivity IfcStructuralItem",
    "IfcElement": "IfcBuildingElement IfcCivilElement IfcDistributionElement IfcElementAssembly IfcElementComponent "
                  "IfcEquipmentElement IfcFeatureElement IfcFurnishingElement IfcGeographicElement IfcTransportElement IfcVirtualElement",
    "IfcBuildingElement": "IfcBeam IfcBuildingElementComponent IfcBuildingElementProxy IfcChimney IfcColumn IfcCovering "
                          "IfcCurtainWall IfcDoor IfcFooting IfcMember IfcPile IfcPlate IfcRailing IfcRamp IfcRampFlight "
                          "IfcRoof IfcShadingDevice IfcSlab IfcStair IfcStairFlight IfcWall IfcWindow",
    "IfcBeam": "IfcBeamStandardCase", "IfcColumn": "IfcColumnStandardCase", "IfcDoor": "IfcDoorStandardCase",
    "IfcMember": "IfcMemberStandardCase", "IfcPlate": "IfcPlateStandardCase", "IfcWindow": "IfcWindowStandardCase",
    "IfcSlab": "IfcSlabStandardCase IfcSlabElementedCase", "IfcWall": "IfcWallStandardCase IfcWallElementedCase",
    "IfcElementComponent": "IfcBuildingElementPart IfcDiscreteAccessory IfcFastener IfcMechanicalFastener "
                           "IfcReinforcingElement IfcVibrationIsolator",
    "IfcReinforcingElement": "IfcReinforcingBar IfcReinforcingMesh IfcTendon IfcTendonAnchor IfcTendonConduit",
    "IfcDistributionElement": "IfcDistributionControlElement IfcDistributionFlowElement",
    "IfcDistributionControlElement": "IfcActuator IfcAlarm IfcController IfcFlowInstrument "
                                     "IfcProtectiveDeviceTrippingUnit IfcSensor IfcUnitaryControlElement",
    "IfcDistributionFlowElement": "IfcDistributionChamberElement IfcEnergyConversionDevice IfcFlowController IfcFlowFitting "
                                  "IfcFlowMovingDevice IfcFlowSegment IfcFlowStorageDevice IfcFlowTerminal IfcFlowTreatmentDevice",
    "IfcEnergyConversionDevice": "IfcAirToAirHeatRecovery IfcBoiler IfcBurner IfcChiller IfcCoil IfcCondenser IfcCooledBeam "
                                 "IfcCoolingTower IfcElectricGenerator IfcElectricMotor IfcEngine IfcEvaporativeCooler "
                                 "IfcEvaporator IfcHeatExchanger IfcHumidifier IfcMotorConnection IfcSolarDevice "
                                 "IfcTransformer IfcTubeBundle IfcUnitaryEquipment",
    "IfcFlowController": "IfcAirTerminalBox IfcDamper IfcElectricDistributionBoard IfcElectricTimeControl IfcFlowMeter "
                         "IfcProtectiveDevice IfcSwitchingDevice IfcValve",
    "IfcFlowFitting": "IfcCableCarrierFitting IfcCableFitting IfcDuctFitting IfcJunctionBox IfcPipeFitting",
    "IfcFlowMovingDevice": "IfcCompressor IfcFan IfcPump",
    "IfcFlowSegment": "IfcCableCarrierSegment IfcCableSegment IfcDuctSegment IfcPipeSegment",
    "IfcFlowStorageDevice": "IfcElectricFlowStorageDevice IfcTank",
    "IfcFlowTerminal": "IfcAirTerminal IfcAudioVisualAppliance IfcCommunicationsAppliance IfcElectricAppliance "
                       "IfcFireSuppressionTerminal IfcLamp IfcLightFixture IfcMedicalDevice IfcOutlet IfcSanitaryTerminal "
                       "IfcSpaceHeater IfcStackTerminal IfcWasteTerminal",
    "IfcFlowTreatmentDevice": "IfcDuctSilencer IfcFilter IfcInterceptor",
    "IfcFeatureElement": "IfcFeatureElementAddition IfcFeatureElementSubtraction IfcSurfaceFeature",
    "IfcFeatureElementAddition": "IfcProjectionElement",
    "IfcFeatureElementSubtraction": "IfcOpeningElement IfcVoidingFeature IfcEdgeFeature",
    "IfcOpeningElement": "IfcOpeningStandardCase",
    "IfcFurnishingElement": "IfcFurniture IfcSystemFurnitureElement",
    "IfcSpatialElement": "IfcExternalSpatialStructureElement IfcSpatialStructureElement IfcSpatialZone",
    "IfcExternalSpatialStructureElement": "IfcExternalSpatialElement",
    "IfcSpatialStructureElement": "IfcBuilding IfcBuildingStorey IfcSite IfcSpace",
    "IfcPort": "IfcDistributionPort",
    "IfcStructuralActivity": "IfcStructuralAction IfcStructuralReaction",
    "IfcStructuralAction": "IfcStructuralCurveAction IfcStructuralPointAction IfcStructuralSurfaceAction",
    "IfcStructuralCurveAction": "IfcStructuralLinearAction", "IfcStructuralSurfaceAction": "IfcStructuralPlanarAction",
    "IfcStructuralReaction": "IfcStructuralCurveReaction IfcStructuralPointReaction IfcStructuralSurfaceReaction",
    "IfcStructuralItem": "IfcStructuralConnection IfcStructuralMember",
    "IfcStructuralConnection": "IfcStructuralCurveConnection IfcStructuralPointConnection IfcStructuralSurfaceConnection",
    "IfcStructuralMember": "IfcStructuralCurveMember IfcStructuralSurfaceMember",
    "IfcStructuralCurveMember": "IfcStructuralCurveMemberVarying",
    "IfcStructuralSurfaceMember": "IfcStructuralSurfaceMemberVarying",
}
_PARENT = {child.upper(): parent.upper() for parent, children in _CHILDREN.items() for child in children.split()}
_NAMES = {name.upper(): name for name in list(_CHILDREN) + [c for cs in _CHILDREN.values() for c in cs.split()]}

# Attribute names by position, for the entities the model check reads.
_PRODUCT_ATTRIBUTES = ("GlobalId", "OwnerHistory", "Name", "Description", "ObjectType", "ObjectPlacement", "Representation")
_ATTRIBUTES = {
    "IFCPRODUCTDEFINITIONSHAPE": ("Name", "Description", "Representations"),
    "IFCSHAPEREPRESENTATION": ("ContextOfItems", "RepresentationIdentifier", "RepresentationType", "Items"),
    "IFCTRIANGULATEDFACESET": ("Coordinates", "Normals", "Closed", "CoordIndex"),
    "IFCCARTESIANPOINTLIST3D": ("CoordList",),
    "IFCCARTESIANPOINT": ("Coordinates",),
}

_RECORD = re.compile(r"#(\d+)\s*=\s*([A-Za-z0-9_]+)\s*\((.*)\)\s*$", re.S)
_PIECE = re.compile(r"'(?:[^']|'')*'|/\*.*?\*/|[^';/]+|[;/]", re.S)
_TOKEN = re.compile(r"'(?:[^']|'')*'|\"[^\"]*\"|#\d+|\.[A-Za-z0-9_]+\.|[-+]?\d[0-9.eE+-]*|[A-Za-z0-9_]+|[()$*]")


def open(path):
    return file(path)


class file:
    def __init__(self, path):
        with builtins.open(path, "r", encoding="latin-1") as stream:
            text = stream.read()
        if not text.lstrip().startswith("ISO-10303-21;"):
            raise ValueError("Unable to parse IFC SPF header: not an ISO-10303-21 file")
        schema = re.search(r"FILE_SCHEMA\s*\(\s*\(\s*'([^']*)'", text)
        data = re.search(r"\bDATA\s*;(.*?)\bENDSEC\s*;", text, re.S)
        if schema is None or data is None:
            raise ValueError("Unable to parse IFC SPF file: no FILE_SCHEMA or DATA section")
        self.schema = schema.group(1).upper()
        self._entities = {}
        for record in _split_records(data.group(1)):
            match = _RECORD.match(record)
            if match:
                id = int(match.group(1))
                self._entities[id] = entity_instance(self, id, match.group(2).upper(), match.group(3))

    def __iter__(self):
        return iter(list(self._entities.values()))

    def by_type(self, type):
        return [entity for entity in self._entities.values() if entity.is_a(type)]


class entity_instance:
    def __init__(self, file, id, type, raw):
        self._file, self._id, self._type, self._raw, self._values = file, id, type, raw, None

    def id(self):
        return self._id

    def is_a(self, type=None):
        if type is None:
            return _NAMES.get(self._type, self._type)
        wanted, current = type.upper(), self._type
        while current is not None:
            if current == wanted:
                return True
            current = _PARENT.get(current)
        return False

    def __getitem__(self, index):
        if self._values is None:
            self._values = _parse("(" + self._raw + ")", self._file)
        return self._values[index]

    def __getattr__(self, name):
        if name.startswith("_"):
            raise AttributeError(name)
        names = _PRODUCT_ATTRIBUTES if self.is_a("IfcProduct") else _ATTRIBUTES.get(self._type, ())
        if name not in names:
            raise AttributeError(f"entity instance of type '{self.is_a()}' has no attribute '{name}'")
        return self[names.index(name)]

    def __repr__(self):
        return f"#{self._id}={self.is_a()}({self._raw})"


def _split_records(text):
    # Splits on ';' outside quoted strings; comments are dropped.
    records, parts = [], []
    for piece in _PIECE.findall(text):
        if piece == ";":
            records.append("".join(parts).strip())
            parts = []
        elif not piece.startswith("/*"):
            parts.append(piece)
    return records


def _parse(raw, owner):
    tokens, position = _TOKEN.findall(raw), 0

    def value():
        nonlocal position
        token = tokens[position]
        position += 1
        if token == "(":
            items = []
            while tokens[position] != ")":
                items.append(value())
            position += 1
            return tuple(items)
        if token in ("$", "*"):
            return None
        if token[0] == "#":
            return owner._entities.get(int(token[1:]))
        if token[0] == "'":
            return token[1:-1].replace("''", "'")
        if token[0] == ".":
            return {"T": True, "F": False}.get(token[1:-1].upper(), token[1:-1])
        if token[0].isalpha():
            # A typed value such as IFCLABEL('x') stands for its single value.
            return value()[0]
        return float(token) if any(ch in token for ch in ".eE") else int(token)

    return value()
