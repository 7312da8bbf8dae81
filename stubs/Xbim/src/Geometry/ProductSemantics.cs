// Part of the Xbim stand-in, written for this project; not the toolkit's code. Stands in for the
// product semantics the converter reads besides geometry: IfcRoot.GlobalId, the spatial container
// (IfcRelContainedInSpatialStructure), the systems a product is assigned to (IfcRelAssignsToGroup →
// IfcSystem and its subtypes) and its property sets (IfcRelDefinesByProperties → IfcPropertySet →
// IfcPropertySingleValue). Attributes are read by position (IFC4, equal to IFC2X3 for these).
using Xbim.Common;
using Xbim.Ifc4.Entities;
using Xbim.IO.Step21;
using Xbim.ModelGeometry.Scene;

namespace Xbim.Ifc4.Interfaces
{
    public static class ProductSemantics
    {
        extension(IIfcProduct product)
        {
            /// <summary>IfcRoot.GlobalId.</summary>
            public string? GlobalId => product.Text(0);

            /// <summary>The spatial structure element that directly contains the product, or null.</summary>
            public IIfcProduct? IsContainedIn => Relations(product, "IfcRelContainedInSpatialStructure", 4)
                .Select(rel => rel.Ref(5)).OfType<IIfcProduct>().FirstOrDefault();

            /// <summary>Names of the systems (IfcSystem and subtypes) the product is assigned to.</summary>
            public IEnumerable<string> SystemNames => Relations(product, "IfcRelAssignsToGroup", 4)
                .Select(rel => rel.Ref(6))
                .Where(group => group is not null && group.Is("IfcSystem", "IfcDistributionSystem",
                    "IfcBuildingSystem", "IfcDistributionCircuit", "IfcElectricalCircuit"))
                .Select(group => group!.Text(2))
                .OfType<string>();

            /// <summary>Property sets with their single values: (set name, [(property name, value)]).</summary>
            public IEnumerable<(string Name, IReadOnlyList<(string Name, object? Value)> Properties)> PropertySets
                => Relations(product, "IfcRelDefinesByProperties", 4)
                    .Select(rel => rel.Ref(5))
                    .Where(set => set is not null && set.Is("IfcPropertySet"))
                    .Select(set => (set!.Text(2) ?? "", (IReadOnlyList<(string, object?)>)set!.Refs(4)
                        .Where(property => property.Is("IfcPropertySingleValue"))
                        .Select(property => (property.Text(0) ?? "", Plain(property.Value(2))))
                        .ToList()));
        }

        /// <summary>Enumeration values as text, booleans (.T./.F.) as bool; other values as read.</summary>
        static object? Plain(object? value) => value switch
        {
            StepEnum { Name: "T" } => true,
            StepEnum { Name: "F" } => false,
            StepEnum e => e.Name,
            _ => value
        };

        /// <summary>Relationship instances of one type whose list at <paramref name="index"/> holds the product.</summary>
        static IEnumerable<PersistEntity> Relations(IIfcProduct product, string type, int index)
            => product is PersistEntity entity
                ? entity.Model.Inverse<PersistEntity>("semantics:" + type, entity.EntityLabel,
                    rel => rel.Is(type) ? rel.Refs(index) : Enumerable.Empty<IPersistEntity?>())
                : Enumerable.Empty<PersistEntity>();
    }
}
