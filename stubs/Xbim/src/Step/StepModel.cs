// Stand-in for the Xbim toolkit's in-memory entity store, written for this project; not the toolkit's code.
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.Ifc4.Entities;

namespace Xbim.IO.Step21
{
    /// <summary>All instances of one STEP file, with header, inverse indices and undoable edits.</summary>
    internal sealed class StepModel : IEntityCollection
    {
        readonly Dictionary<int, PersistEntity> _entities = new();
        readonly ConcurrentDictionary<string, Dictionary<int, List<PersistEntity>>> _inverses = new();
        internal StepHeader Header { get; } = new();
        internal XbimSchemaVersion SchemaVersion { get; private set; } = XbimSchemaVersion.Unsupported;
        internal StepTransaction? CurrentTransaction { get; set; }

        internal static StepModel Read(Stream stream, ReportProgressDelegate? progress, ILogger? logger)
        {
            var model = new StepModel();
            var unknown = new Dictionary<string, int>();
            new StepParser(stream, progress).Parse(
                (name, args) => model.Header.Add(name, args),
                (label, type, args) =>
                {
                    var entity = EntityFactory.Create(type);
                    if (entity is StepEntity generic)
                    {
                        generic.StepName = type;
                        unknown[type] = unknown.GetValueOrDefault(type) + 1;
                    }
                    entity.Init(model, label, args);
                    if (!model._entities.TryAdd(label, entity))
                        throw new FormatException($"STEP instance #{label} is defined twice.");
                });
            model.SchemaVersion = model.Header.SchemaVersion();
            if (model.SchemaVersion == XbimSchemaVersion.Unsupported)
                throw new NotSupportedException(
                    $"IFC schema '{string.Join(",", model.Header.FileSchema.Schemas)}' is not supported (IFC2X3 and IFC4 are).");
            if (logger is not null && unknown.Count > 0 && logger.IsEnabled(LogLevel.Debug))
                foreach (var (type, count) in unknown.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    logger.LogDebug("{Count} instances of {Type} read as untyped entities", count, type);
            return model;
        }

        public IPersistEntity? this[int label] => _entities.TryGetValue(label, out var entity) ? entity : null;

        internal PersistEntity? Get(int label) => _entities.TryGetValue(label, out var entity) ? entity : null;

        public IEnumerable<T> OfType<T>() => _entities.Values.OfType<T>();

        public IEnumerator<IPersistEntity> GetEnumerator() => _entities.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The entities of type <typeparamref name="TRel"/> that point at <paramref name="label"/>
        /// through <paramref name="targets"/>; the index is built once per key.
        /// </summary>
        internal IEnumerable<TRel> Inverse<TRel>(string key, int label, Func<TRel, IEnumerable<IPersistEntity?>> targets)
            where TRel : PersistEntity
        {
            var index = _inverses.GetOrAdd(key, _ =>
            {
                var built = new Dictionary<int, List<PersistEntity>>();
                foreach (var rel in _entities.Values.OfType<TRel>())
                    foreach (var target in targets(rel))
                        if (target is not null)
                        {
                            if (!built.TryGetValue(target.EntityLabel, out var list))
                                built[target.EntityLabel] = list = new List<PersistEntity>();
                            if (!list.Contains(rel)) list.Add(rel);
                        }
                return built;
            });
            return index.TryGetValue(label, out var found) ? found.Cast<TRel>() : Enumerable.Empty<TRel>();
        }

        internal StepTransaction BeginTransaction(string name)
        {
            if (CurrentTransaction is not null)
                throw new InvalidOperationException($"A transaction is already running ('{CurrentTransaction.Name}').");
            return CurrentTransaction = new StepTransaction(this, name);
        }
    }

    /// <summary>Edits between BeginTransaction and Commit; disposing without Commit undoes them.</summary>
    internal sealed class StepTransaction : ITransaction
    {
        readonly StepModel _model;
        readonly List<Action> _undo = new();
        bool _closed;

        internal StepTransaction(StepModel model, string name) { _model = model; Name = name; }

        internal string Name { get; }

        internal void OnUndo(Action undo) => _undo.Add(undo);

        public void Commit()
        {
            if (_closed) throw new InvalidOperationException("The transaction is already closed.");
            _undo.Clear();
            Close();
        }

        public void Dispose()
        {
            if (_closed) return;
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            _undo.Clear();
            Close();
        }

        void Close()
        {
            _closed = true;
            if (_model.CurrentTransaction == this) _model.CurrentTransaction = null;
        }
    }

    /// <summary>The HEADER section: FILE_DESCRIPTION, FILE_NAME and FILE_SCHEMA.</summary>
    internal sealed class StepHeader : IStepFileHeader, IStepFileSchema
    {
        public IStepFileSchema FileSchema => this;
        public IList<string> Schemas { get; } = new List<string>();

        internal void Add(string name, List<object?> args)
        {
            // Only FILE_SCHEMA is kept in this stub, and FILE_DESCRIPTION and FILE_NAME entries
            // are dropped. Xbim's IStepFileHeader also exposes FileDescription and FileName.
            if (name != "FILE_SCHEMA" || args.Count == 0 || args[0] is not List<object?> schemas) return;
            foreach (var schema in schemas)
                if (schema is string text) Schemas.Add(text);
        }

        internal XbimSchemaVersion SchemaVersion()
        {
            foreach (var schema in Schemas)
            {
                var name = schema.Trim().ToUpperInvariant();
                if (name.StartsWith("IFC2X3", StringComparison.Ordinal)) return XbimSchemaVersion.Ifc2X3;
                if (name.StartsWith("IFC4X1", StringComparison.Ordinal)) return XbimSchemaVersion.Ifc4x1;
                if (name.StartsWith("IFC4X3", StringComparison.Ordinal)) return XbimSchemaVersion.Ifc4x3;
                if (name.StartsWith("IFC4", StringComparison.Ordinal)) return XbimSchemaVersion.Ifc4;
            }
            return XbimSchemaVersion.Unsupported;
        }
    }

    /// <summary>Creates the entity class named after the STEP type (IFCWALL → IfcWall), or a <see cref="StepEntity"/>.</summary>
    internal static class EntityFactory
    {
        static readonly Dictionary<string, Func<PersistEntity>> Constructors = typeof(PersistEntity).Assembly.GetTypes()
            .Where(type => type.IsSubclassOf(typeof(PersistEntity)) && !type.IsAbstract && type != typeof(StepEntity))
            .ToDictionary(
                type => type.Name.ToUpperInvariant(),
                type => Expression.Lambda<Func<PersistEntity>>(Expression.New(type)).Compile(),
                StringComparer.Ordinal);

        internal static PersistEntity Create(string stepName)
            => Constructors.TryGetValue(stepName, out var create) ? create() : new StepEntity();
    }
}
