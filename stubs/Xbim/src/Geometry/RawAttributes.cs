// Part of the geometry stand-in (see Xbim3DModelContext.cs), written for this project; not the toolkit's code.
// Reads attributes by their position in the IFC schema from any instance, typed or not, so that the
// stand-in does not depend on which entity classes the model reader declares.
using Xbim.Common;
using Xbim.Ifc4.Entities;
using Xbim.IO.Step21;

namespace Xbim.ModelGeometry.Scene
{
    internal static class RawAttributes
    {
        internal static bool Is(this IPersistEntity entity, params string[] names)
            => names.Any(name => string.Equals(entity.ExpressType.Name, name, StringComparison.OrdinalIgnoreCase));

        internal static PersistEntity? Ref(this IPersistEntity entity, int index)
            => entity is PersistEntity e && e.Raw(index) is StepRef reference ? e.Model.Get(reference.Label) : null;

        internal static IEnumerable<PersistEntity> Refs(this IPersistEntity entity, int index)
            => entity is PersistEntity e && e.Raw(index) is List<object?> list
                ? list.OfType<StepRef>().Select(reference => e.Model.Get(reference.Label)).OfType<PersistEntity>()
                : Enumerable.Empty<PersistEntity>();

        internal static double? Number(this IPersistEntity entity, int index)
            => entity is PersistEntity e ? e.OptReal(index) : null;

        internal static string? Text(this IPersistEntity entity, int index)
            => entity is PersistEntity e ? PersistEntity.Unwrap(e.Raw(index)) as string : null;

        internal static object? Value(this IPersistEntity entity, int index)
            => entity is PersistEntity e ? PersistEntity.Unwrap(e.Raw(index)) : null;

        /// <summary>A list of numbers, or of lists of numbers (one level deep), as doubles.</summary>
        internal static List<double[]> Rows(this IPersistEntity entity, int index)
            => (entity.Value(index) as List<object?> ?? new List<object?>())
                .Select(row => row is List<object?> values
                    ? values.Select(value => PersistEntity.Number(PersistEntity.Unwrap(value)) ?? double.NaN).ToArray()
                    : new[] { PersistEntity.Number(PersistEntity.Unwrap(row)) ?? double.NaN })
                .ToList();
    }
}
