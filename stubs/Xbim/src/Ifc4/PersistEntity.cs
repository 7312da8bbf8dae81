// Stand-in for the Xbim toolkit's entity base class and list attributes, written for this project; not the toolkit's code.
using System.Collections;
using System.Collections.Concurrent;
using Xbim.Common;
using Xbim.Ifc4.MeasureResource;
using Xbim.IO.Step21;

namespace Xbim.Ifc4.Entities
{
    /// <summary>
    /// One STEP instance. Attributes stay as parsed and are read by their position in the IFC
    /// schema when a property is asked for.
    /// </summary>
    public abstract partial class PersistEntity : IPersistEntity
    {
        static readonly ConcurrentDictionary<Type, ExpressType> Types = new();

        internal StepModel Model = null!;
        internal List<object?> Args = null!;

        public int EntityLabel { get; private set; }

        public virtual ExpressType ExpressType => Types.GetOrAdd(GetType(), type => new ExpressType(type.Name, type));

        internal void Init(StepModel model, int label, List<object?> args)
        {
            Model = model;
            EntityLabel = label;
            Args = args;
        }

        public override string ToString() => $"#{EntityLabel}={ExpressType.Name}";

        /// <summary>The raw value at a position, with derived (*) read as absent.</summary>
        internal object? Raw(int index)
        {
            var value = index < Args.Count ? Args[index] : null;
            return value is StepDerived ? null : value;
        }

        internal static object? Unwrap(object? value) => value is StepTyped typed ? Unwrap(typed.Value) : value;

        internal T? Ent<T>(int index) where T : class
            => Raw(index) is StepRef reference ? Model.Get(reference.Label) as T : null;

        internal double? OptReal(int index) => Number(Unwrap(Raw(index)));

        /// <summary>A required number; a missing one reads as NaN so that callers reject it.</summary>
        internal double Real(int index) => OptReal(index) ?? double.NaN;

        internal static double? Number(object? value) => value switch
        {
            double d => d,
            long l => l,
            _ => null
        };

        internal IfcLabel? Label(int index) => Unwrap(Raw(index)) is string text ? (IfcLabel?)new IfcLabel(text) : null;

        internal bool Bool(int index) => Unwrap(Raw(index)) is StepEnum { Name: "T" or "TRUE" };

        internal TEnum? Enum<TEnum>(int index) where TEnum : struct, System.Enum
            => Unwrap(Raw(index)) is StepEnum e && System.Enum.TryParse<TEnum>(e.Name, true, out var parsed) ? parsed : null;

        internal IItemSet<T> Set<T>(int index) where T : class => Set<T>(index, value => value);

        /// <summary>A list attribute; <paramref name="convert"/> turns non-reference members into values.</summary>
        internal IItemSet<T> Set<T>(int index, Func<object?, object?> convert) where T : class
            => new ItemSet<T>(this, Raw(index) as List<object?> ?? new List<object?>(), convert);

        internal IEnumerable<T> Inverse<TRel, T>(string key, Func<TRel, IEnumerable<IPersistEntity?>> targets)
            where TRel : PersistEntity
            => Model.Inverse(key, EntityLabel, targets).Cast<T>();
    }

    /// <summary>An instance of a type this stand-in has no class for; ExpressType.Name is the STEP name.</summary>
    public sealed class StepEntity : PersistEntity
    {
        internal string StepName = "";
        ExpressType? _type;
        public override ExpressType ExpressType => _type ??= new ExpressType(StepName, typeof(StepEntity));
    }

    /// <summary>
    /// A list attribute over the parsed list itself, so that Remove changes the model. Members are
    /// entity references (#n) or values turned into objects by the converter.
    /// </summary>
    internal sealed class ItemSet<T> : IItemSet<T> where T : class
    {
        readonly PersistEntity _owner;
        readonly List<object?> _raw;
        readonly Func<object?, object?> _convert;
        T[]? _items;

        internal ItemSet(PersistEntity owner, List<object?> raw, Func<object?, object?> convert)
        {
            _owner = owner;
            _raw = raw;
            _convert = convert;
        }

        T? Resolve(object? raw) => raw is StepRef reference ? _owner.Model.Get(reference.Label) as T : _convert(raw) as T;

        T[] Items => _items ??= _raw.Select(Resolve).Where(item => item is not null).ToArray()!;

        public T this[int index] => Items[index];
        public int Count => Items.Length;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Remove(T item)
        {
            var transaction = _owner.Model.CurrentTransaction
                ?? throw new InvalidOperationException("The model can only be changed inside a transaction.");
            for (int i = 0; i < _raw.Count; i++)
            {
                if (!ReferenceEquals(Resolve(_raw[i]), item) && !Equals(Resolve(_raw[i]), item)) continue;
                var removed = _raw[i];
                int position = i;
                _raw.RemoveAt(i);
                transaction.OnUndo(() => _raw.Insert(position, removed));
                _items = null;
                return true;
            }
            return false;
        }
    }
}
