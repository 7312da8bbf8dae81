// Stand-in for the Xbim toolkit's IfcStore (Xbim.Ifc) and XbimDBAccess (Xbim.IO), written for this project;
// not the toolkit's code. The whole file is read into memory.
using Microsoft.Extensions.Logging;
using Xbim.Common;
using Xbim.Common.Configuration;
using Xbim.Common.Step21;
using Xbim.Ifc4.Entities;
using Xbim.Ifc4.Interfaces;
using Xbim.IO;
using Xbim.IO.Step21;

namespace Xbim.IO
{
    public enum XbimDBAccess
    {
        Read,
        ReadWrite,
        Exclusive
    }
}

namespace Xbim.Ifc
{
    /// <summary>An IFC model opened from an ISO 10303-21 (.ifc) file of schema IFC2X3 or IFC4.</summary>
    public sealed class IfcStore : IModel, IDisposable
    {
        readonly StepModel _model;

        IfcStore(StepModel model)
        {
            _model = model;
            ModelFactors = UnitFactors.Of(model);
        }

        /// <summary>
        /// Reads the file. Editor credentials and the database size threshold have no meaning for
        /// this in-memory reader; the access mode is accepted as given. A file that is no readable
        /// STEP file of a supported schema throws <see cref="InvalidDataException"/>.
        /// </summary>
        public static IfcStore Open(string path, object? editorDetails, double? ifcDatabaseSizeThreshHold,
            ReportProgressDelegate? progDelegate, XbimDBAccess accessMode)
        {
            var logger = XbimServices.Current.LoggerFactory?.CreateLogger<IfcStore>();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            StepModel model;
            try
            {
                model = StepModel.Read(stream, progDelegate, logger);
            }
            catch (Exception ex) when (ex is FormatException or NotSupportedException)
            {
                logger?.LogError("Unable to open {Path}: {Message}", path, ex.Message);
                throw new InvalidDataException($"Unable to open {Path.GetFileName(path)}: {ex.Message}", ex);
            }
            logger?.LogInformation("Opened {Path} ({Schema})", path, model.SchemaVersion);
            return new IfcStore(model);
        }

        public IStepFileHeader? Header => _model.Header;
        public XbimSchemaVersion SchemaVersion => _model.SchemaVersion;
        public IEntityCollection Instances => _model;
        public IModelFactors ModelFactors { get; }

        public ITransaction BeginTransaction(string name) => _model.BeginTransaction(name);

        public void Dispose() => _model.CurrentTransaction?.Dispose();
    }

    /// <summary>
    /// The length and plane angle units of the project's IfcUnitAssignment, as factors to metres
    /// and radians (SI prefixes and conversion-based units included). Without an assignment the
    /// units are metre and radian.
    /// </summary>
    sealed class UnitFactors : IModelFactors
    {
        public double LengthToMetresConversionFactor { get; private init; } = 1;
        public double AngleToRadiansConversionFactor { get; private init; } = 1;

        internal static UnitFactors Of(StepModel model)
        {
            var units = model.OfType<IfcProject>().OrderBy(project => project.EntityLabel).FirstOrDefault()?.UnitsInContext?.Units
                ?? Enumerable.Empty<IIfcUnit>();
            double? length = null, angle = null;
            foreach (var unit in units.OfType<IIfcNamedUnit>())
            {
                if (unit.UnitType == IfcUnitEnum.LENGTHUNIT) length ??= Factor(unit, 0);
                else if (unit.UnitType == IfcUnitEnum.PLANEANGLEUNIT) angle ??= Factor(unit, 0);
            }
            return new UnitFactors
            {
                LengthToMetresConversionFactor = length ?? 1,
                AngleToRadiansConversionFactor = angle ?? 1
            };
        }

        /// <summary>The unit in its SI base unit: prefix for SI units, value times base unit for conversions.</summary>
        static double? Factor(IIfcUnit? unit, int depth)
        {
            if (depth > 8) return null;
            switch (unit)
            {
                case IIfcSIUnit si:
                    return si.Prefix is { } prefix ? Prefix(prefix) : 1;
                case IIfcConversionBasedUnit conversion:
                    var value = conversion.ConversionFactor?.ValueComponent?.Value;
                    var baseFactor = Factor(conversion.ConversionFactor?.UnitComponent, depth + 1);
                    return value is IConvertible number && baseFactor is { } factor
                        ? number.ToDouble(System.Globalization.CultureInfo.InvariantCulture) * factor
                        : null;
                default:
                    return null;
            }
        }

        static double Prefix(IfcSIPrefix prefix) => prefix switch
        {
            IfcSIPrefix.EXA => 1e18,
            IfcSIPrefix.PETA => 1e15,
            IfcSIPrefix.TERA => 1e12,
            IfcSIPrefix.GIGA => 1e9,
            IfcSIPrefix.MEGA => 1e6,
            IfcSIPrefix.KILO => 1e3,
            IfcSIPrefix.HECTO => 1e2,
            IfcSIPrefix.DECA => 1e1,
            IfcSIPrefix.DECI => 1e-1,
            IfcSIPrefix.CENTI => 1e-2,
            IfcSIPrefix.MILLI => 1e-3,
            IfcSIPrefix.MICRO => 1e-6,
            IfcSIPrefix.NANO => 1e-9,
            IfcSIPrefix.PICO => 1e-12,
            IfcSIPrefix.FEMTO => 1e-15,
            _ => 1e-18
        };
    }
}
