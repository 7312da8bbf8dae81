// Stand-in for the Xbim toolkit's common model types (Xbim.Common), written for this project; not the toolkit's code.

namespace Xbim.Common
{
    /// <summary>Progress of a long operation: percent 0..100 and a free state object.</summary>
    public delegate void ReportProgressDelegate(int percentProgress, object? userState);

    /// <summary>An entity read from a STEP file.</summary>
    public interface IPersistEntity
    {
        /// <summary>The STEP instance name (#n).</summary>
        int EntityLabel { get; }
        ExpressType ExpressType { get; }
    }

    /// <summary>A defined-type value (IFCLABEL('x'), IFCREAL(1.) ...).</summary>
    public interface IExpressValueType
    {
        object? Value { get; }
    }

    public interface IModelFactors
    {
        double LengthToMetresConversionFactor { get; }
        double AngleToRadiansConversionFactor { get; }
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
    }

    public interface IEntityCollection : IEnumerable<IPersistEntity>
    {
        /// <summary>The entity with this label, or null.</summary>
        IPersistEntity? this[int label] { get; }
        IEnumerable<T> OfType<T>();
    }

    public interface IModel
    {
        IEntityCollection Instances { get; }
        IModelFactors ModelFactors { get; }
    }

    /// <summary>A list-valued attribute; Remove changes the model (inside a transaction).</summary>
    public interface IItemSet<T> : IReadOnlyList<T>
    {
        bool Remove(T item);
    }

    /// <summary>The EXPRESS entity type of an instance; Name is the IFC name (IfcWall).</summary>
    public sealed class ExpressType
    {
        internal ExpressType(string name, Type type) { Name = name; Type = type; }
        public string Name { get; }
        public Type Type { get; }
        public override string ToString() => Name;
    }
}

namespace Xbim.Common.Step21
{
    public enum XbimSchemaVersion
    {
        Ifc4,
        Ifc4x1,
        Ifc2X3,
        Ifc4x3,
        Unsupported
    }

    public interface IStepFileSchema
    {
        IList<string> Schemas { get; }
    }

    /// <summary>The HEADER section of a STEP file.</summary>
    public interface IStepFileHeader
    {
        IStepFileSchema FileSchema { get; }
    }
}
