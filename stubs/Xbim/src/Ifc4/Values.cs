// Stand-in for the Xbim toolkit's IFC defined value types (Xbim.Ifc4.MeasureResource, Xbim.Ifc4.GeometryResource),
// written for this project from the converter's calls; not the toolkit's code.
using System.Collections;
using Xbim.Common;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc4.MeasureResource
{
    /// <summary>IfcLabel / IfcIdentifier / IfcText: a string value.</summary>
    public readonly struct IfcLabel : IExpressValueType
    {
        readonly string? _value;
        public IfcLabel(string value) => _value = value;
        public object Value => _value ?? "";
        public override string ToString() => _value ?? "";
        public static implicit operator string(IfcLabel label) => label.ToString();
        public static implicit operator IfcLabel(string value) => new(value);
    }

    /// <summary>Degrees, minutes, seconds and millionths of a second, as in IfcSite.RefLatitude.</summary>
    public readonly struct IfcCompoundPlaneAngleMeasure : IExpressValueType, IEnumerable<long>
    {
        readonly long[]? _parts;
        public IfcCompoundPlaneAngleMeasure(IEnumerable<long> parts) => _parts = parts.ToArray();
        public object Value => _parts ?? Array.Empty<long>();
        public IEnumerator<long> GetEnumerator() => ((IEnumerable<long>)(_parts ?? Array.Empty<long>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => string.Join(", ", _parts ?? Array.Empty<long>());
    }

    /// <summary>A trimming parameter (IFCPARAMETERVALUE(x)).</summary>
    public readonly struct IfcParameterValue : IExpressValueType, IIfcTrimmingSelect
    {
        readonly double _value;
        public IfcParameterValue(double value) => _value = value;
        public object Value => _value;
        public static explicit operator double(IfcParameterValue value) => value._value;
        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Xbim.Ifc4.GeometryResource
{
    /// <summary>A straight segment of an IfcIndexedPolyCurve: 1-based point indices.</summary>
    public readonly struct IfcLineIndex : IExpressValueType, IIfcSegmentIndexSelect
    {
        readonly long[]? _indices;
        public IfcLineIndex(IEnumerable<long> indices) => _indices = indices.ToArray();
        public object Value => _indices ?? Array.Empty<long>();
    }

    /// <summary>A three-point arc segment of an IfcIndexedPolyCurve: 1-based point indices.</summary>
    public readonly struct IfcArcIndex : IExpressValueType, IIfcSegmentIndexSelect
    {
        readonly long[]? _indices;
        public IfcArcIndex(IEnumerable<long> indices) => _indices = indices.ToArray();
        public object Value => _indices ?? Array.Empty<long>();
    }
}
