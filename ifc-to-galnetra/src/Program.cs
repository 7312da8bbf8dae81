/*
 * Runs an IFC conversion, or a check of a stored model, in its own process and reports to a host.
 * The host reads JSON lines on stdout and human text on stderr. Main picks a mode from the shape
 * of the arguments: self-test, engine check, validate, or the default conversion. The conversion
 * parses flags and initialises the xbim services before converting, because the progress callback
 * needs to know whether the own engine runs. It then writes the bytes through a temporary file,
 * loads the same bytes again for statistics and prints one result line. Failures are mapped by
 * NativeIfcDiagnostic to a product code and a client message.
 */
using System.Diagnostics;
using System.Text.Json;
using LorviTix;

/// <summary>
/// Headless IFC→GALNETRA-conversie als eigen .exe — een crash in de geometrie-engine
/// raakt dan alleen dit proces, niet de host. Gebruik:
///   ifc-to-galnetra &lt;input.ifc&gt; &lt;output.galnetra&gt;   → exit 0, GALNETRA-statistiek op stdout
///   ifc-to-galnetra --validate &lt;input.galnetra&gt;  → exit 0 = te laden, stats op stdout
///   ifc-to-galnetra --selftest                 → exit 0 als de contractwiskunde klopt
///   ifc-to-galnetra --engine-check &lt;input.ifc&gt; &lt;out.json&gt;
/// Fouten gaan als stacktrace naar stderr, een JSON-regel naar stdout + exit 1.
/// </summary>
internal class Program
{
    /// <summary>
    /// The special modes are matched on exact argument counts, so a mode word with the wrong count
    /// falls through to the conversion parser. For example, "--validate a b" ends up in the usage
    /// error because "b" is an unknown flag.
    /// </summary>
    static int Main(string[] args)
    {
        // Zelftest van de contractwiskunde.
        if (args.Length == 1 && string.Equals(args[0], "--selftest", StringComparison.Ordinal))
        {
            // All three self-tests run before they are combined, so the JSON reports each result
            // even when an earlier one fails.
            bool georef = NativeIfcService.GeoreferenceMathSelfTest();
            bool transparency = NativeIfcService.WindowTransparencyFallbackContractSelfTest();
            bool own = OwnGeometryEngine.SelfTest(out string ownDetail);
            bool ok = georef && transparency && own;
            Console.WriteLine(JsonSerializer.Serialize(
                new { ok, georeferenceMath = georef, windowTransparencyFallback = transparency, ownGeometry = own, ownGeometryDetail = ownDetail }));
            return ok ? 0 : 1;
        }
        if (args.Length == 3 && string.Equals(args[0], "--engine-check", StringComparison.Ordinal))
        {
            // The xbim services are initialised before EngineCheck.Run, just as the conversion
            // path does it; the validate path loads without this step.
            NativeIfcService.InitializeXbimServices();
            return EngineCheck.Run(args[1], args[2]);
        }
        if (args.Length == 2 && string.Equals(args[0], "--validate", StringComparison.Ordinal))
        {
            string inputGalnetra = args[1];
            // A missing file only writes to stderr, with no ok=false JSON line, unlike the catch
            // below.
            if (!File.Exists(inputGalnetra))
            {
                Console.Error.WriteLine($"input not found: {inputGalnetra}");
                return 1;
            }
            try
            {
                var scene = BrivatoScene.Load(inputGalnetra);
                string resultJson = JsonSerializer.Serialize(new
                {
                    ok = true,
                    modelCount = scene.Models.Count,
                    models = scene.Models.Select(ProductionReadyStats).ToArray(),
                });
                // Extra "engines"-key op het bestaande object, alleen als een model
                // engine-telemetrie bevat.
                if (scene.Models.Any(model => model.Engine != null))
                {
                    // The serialised anonymous object is parsed back into a mutable JsonObject,
                    // because an anonymous type cannot get an optional property.
                    var root = System.Text.Json.Nodes.JsonNode.Parse(resultJson)!.AsObject();
                    // One entry per model, in model order, with null for a model without
                    // telemetry, so index i matches models[i].
                    root["engines"] = new System.Text.Json.Nodes.JsonArray(scene.Models.Select(model =>
                    {
                        var e = model.Engine;
                        if (e is null) return null;
                        return new System.Text.Json.Nodes.JsonObject
                        {
                            ["eigen"] = e.Own,
                            ["xbim"] = e.Xbim,
                            ["redenen"] = new System.Text.Json.Nodes.JsonObject(e.Reasons.Select(reason =>
                                new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(reason.Reason, reason.Count))),
                            ["ms"] = e.Milliseconds,
                        };
                    }).ToArray());
                    resultJson = root.ToJsonString();
                }
                Console.WriteLine(resultJson);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"VALIDATE FAILED: {ex.Message}");
                Console.WriteLine(JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
                return 1;
            }
        }

        // Tokenparser: flags na input en output mogen in willekeurige volgorde staan.
        var flags = new List<string>();
        // args[0] and args[1] are input and output; only tokens from index 2 onward are flags.
        string? retryCode = null;
        // Fewer than two arguments leaves no input/output pair, so the loop is skipped and the
        // usage error follows.
        bool invalidRetrySyntax = args.Length < 2;
        for (int k = 2; k < args.Length && !invalidRetrySyntax; k++)
        {
            if (!string.Equals(args[k], "--own-engine-retry", StringComparison.Ordinal)) { flags.Add(args[k]); continue; }
            // A second --own-engine-retry, a missing value or a blank value makes the syntax
            // invalid.
            if (retryCode is not null || k + 1 >= args.Length || string.IsNullOrWhiteSpace(args[k + 1]))
            {
                invalidRetrySyntax = true;
                break;
            }
            // The pre-increment also skips the reason token, so it is never collected as a flag.
            retryCode = args[++k];
        }
        bool previewFlag = flags.Contains("--preview-without-opening-cuts", StringComparer.Ordinal);
        // A retry code implies the own engine, even without --own-engine.
        bool ownEngineReportFlag = flags.Contains("--own-engine", StringComparer.Ordinal) || retryCode is not null;
        // Preview heeft voorrang boven de eigen engine.
        bool ownEngineFlag = ownEngineReportFlag && !previewFlag;
        // ownEngineRuns is false when a retry code is present: the engine is asked for with a skip
        // reason. It only selects the progress band for the geometry phase.
        bool ownEngineRuns = ownEngineFlag && retryCode is null;
        // Rejects duplicate flags, unknown tokens and a retry combined with any other flag. For
        // example, "in out --own-engine-retry X --own-engine" gives retryCode X and flags
        // [--own-engine], and is refused.
        if (invalidRetrySyntax || flags.Count != flags.Distinct(StringComparer.Ordinal).Count()
            || flags.Any(flag => flag is not ("--preview-without-opening-cuts" or "--own-engine"))
            || (retryCode is not null && flags.Count > 0))
        {
            Console.Error.WriteLine("usage: ifc-to-galnetra <input.ifc|input.ifczip> <output.galnetra> [--preview-without-opening-cuts] [--own-engine] | <input> <output.galnetra> --own-engine-retry <reden> | --validate <input.galnetra> | --selftest | --engine-check <input.ifc> <out.json>");
            return 1;
        }
        string input = args[0];
        string output = args[1];
        if (!File.Exists(input))
        {
            Console.Error.WriteLine($"input not found: {input}");
            return 1;
        }

        // This sits outside the try, so an exception here does not produce the ok=false JSON line
        // or the diagnostic line.
        NativeIfcService.InitializeXbimServices();
        try
        {
            // sw covers the whole run, including writing and validating; the conversion's own
            // timings come from result.Timings.
            var sw = Stopwatch.StartNew();
            EmitProgress("open", 1, $"{Path.GetFileName(input)} voorbereiden");
            // The last emitted phase, percentage and detail let the callback drop repeated or
            // backward updates.
            string? emittedPhase = null, emittedDetail = null;
            int emittedPercent = -1;
            void EmitScaledProgress(NativeIfcService.ConversionProgress update)
            {
                // Maps each phase's 0..100 onto a band of the overall scale, using integer
                // division. Geometry at 50% becomes 39 + 1950/100 = 58 with the own engine and 9 +
                // 3450/100 = 43 without it. Assembly at 100% becomes 91, just below the write step
                // at 92. An unknown phase falls back to 1.
                int percent = update.Phase switch
                {
                    "open" => 1 + update.Percent * 8 / 100,
                    "own" => 9 + update.Percent * 30 / 100,
                    // Met de eigen engine vult die 9..39% en de geometrie 39..78%;
                    // zonder eigen engine vult de geometrie de hele band 9..78%.
                    "geometry" => ownEngineRuns
                        ? 39 + update.Percent * 39 / 100
                        : 9 + update.Percent * 69 / 100,
                    "assembly" => 78 + update.Percent * 13 / 100,
                    _ => 1,
                };
                // Within one phase, a lower scaled percentage is dropped, and so is the same
                // percentage with the same detail. A new phase is always emitted, even with a
                // lower number.
                if (string.Equals(emittedPhase, update.Phase, StringComparison.Ordinal)
                    && (percent < emittedPercent || (percent == emittedPercent && string.Equals(emittedDetail, update.Detail, StringComparison.Ordinal))))
                {
                    return;
                }
                emittedPhase = update.Phase;
                emittedPercent = percent;
                emittedDetail = update.Detail;
                // pct carries the scaled value, while the detail text keeps the phase's own
                // percentage.
                EmitProgress(update.Phase, percent, $"{update.Detail} ({update.Percent}%)");
            }

            // The preview flag turns off opening subtractions and, through ownEngineFlag, also
            // turns off the own engine.
            var result = NativeIfcService.ConvertToGalnetraWithDiagnostics(input, EmitScaledProgress, skipOpeningSubtractions: previewFlag, ownEngine: ownEngineFlag, ownEngineSkipReason: retryCode);
            byte[] bytes = result.Bytes;
            long convertMs = result.Timings.TotalMilliseconds;

            EmitProgress("write", 92, "BRIVATO-model naar schijf schrijven");
            var writeStopwatch = Stopwatch.StartNew();
            // Atomair: schrijf naar een tijdelijk bestand in dezelfde map, dan een
            // File.Move met overwrite, zodat een afgebroken export geen half
            // geschreven doelbestand achterlaat.
            string tempPath = output + ".write-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(tempPath, bytes);
                // After a successful move the temporary file no longer exists, so the finally
                // block only removes it when writing or moving failed.
                File.Move(tempPath, output, overwrite: true);
            }
            finally
            {
                // Errors during cleanup are swallowed so they do not replace the exception that is
                // already in flight.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
            long writeMs = writeStopwatch.ElapsedMilliseconds;

            // Terug-inlezen zoals de viewer het straks doet.
            EmitProgress("validate", 95, "Conversieresultaat controleren");
            var validateStopwatch = Stopwatch.StartNew();
            // Loads from the bytes in memory, not from the file on disk, so this checks the
            // conversion output and not the write.
            var scene = BrivatoScene.LoadFromBytes(bytes);
            // Expects at least one model; an empty scene throws here and ends in the catch path
            // with exit 1.
            var m0 = scene.Models[0];
            long validateMs = validateStopwatch.ElapsedMilliseconds;
            EmitProgress("validate", 96, $"{scene.Models.Count} model, {m0.ElementCount} producten, {m0.InstanceCount} draws");
            // Peak values are read after validation, so they include the load of the result.
            var (peakWs, peakPm) = CurrentPeakMemory();

            var resultJson = JsonSerializer.Serialize(new
            {
                ok = true,
                peakWs, peakPm,
                bytesOut = bytes.Length,
                convertMs,
                modelCount = scene.Models.Count,
                model0 = ProductionReadyStats(m0),
                note = NativeIfcService.LastNote,
                xbimThreads = result.XbimThreads,
                geometryWarnings = result.GeometryWarnings.Count,
                warnings = result.GeometryWarnings,
                timings = new
                {
                    openMs = result.Timings.OpenMilliseconds,
                    geometryMs = result.Timings.GeometryMilliseconds,
                    assemblyMs = result.Timings.AssemblyMilliseconds,
                    writeMs, validateMs, totalMs = sw.ElapsedMilliseconds,
                },
            });
            // The own-engine report is only added when the conversion returned one.
            var ownReport = result.OwnEngine;
            if (ownReport is not null)
            {
                // Extra "engine" in het bestaande JSON-object (zelfde truc als --validate).
                var mergedRoot = System.Text.Json.Nodes.JsonNode.Parse(resultJson)!.AsObject();
                mergedRoot["engine"] = ownReport.ToHeader();
                resultJson = mergedRoot.ToJsonString();
            }
            Console.WriteLine(resultJson);
            // Stdout is gepijpt naar de host: zonder flush kan het resultaat-JSON
            // bij de proces-exit verloren gaan.
            Console.Out.Flush();
            return 0;
        }
        catch (Exception ex)
        {
            // Correlatiecode voor deze fout.
            string errorCode = "IFC-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
            // productCode and clientMessage go to the host; the exception text itself only goes to
            // stderr.
            var (productCode, clientMessage) = NativeIfcDiagnostic(ex);
            // Eerste regel vóór de stacktrace: productcode voor de host
            // (structureel, geen berichttekst-parsing).
            Console.Error.WriteLine("BRIVATO_DIAGNOSTIC " + errorCode + " " + productCode);
            Console.Error.WriteLine(ex);
            var (fatalPeakWs, fatalPeakPm) = CurrentPeakMemory();
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                ok = false,
                errorCode = productCode,
                error = clientMessage,
                diag = errorCode,
                peakWs = fatalPeakWs, peakPm = fatalPeakPm,
            }));
            // Zelfde pipe-flush-les: stdout is gepijpt; zonder flush gaat deze
            // JSON-regel verloren bij de exit-1.
            Console.Out.Flush();
            return 1;
        }
    }

    /// <summary>
    /// Each progress update is its own JSON line on stdout, with pct already scaled to the overall
    /// band.
    /// </summary>
    static void EmitProgress(string phase, int pct, string? detail = null)
    {
        Console.WriteLine(JsonSerializer.Serialize(new { progress = phase, pct, detail }));
        // Stdout is gepijpt naar de host: zonder flush arriveren alle
        // voortgang-regels pas ná de conversie.
        Console.Out.Flush();
    }

    /// <summary>
    /// Returns -1 for both values when the process data cannot be read, so a memory query never
    /// breaks the output.
    /// </summary>
    static (long WorkingSet, long PagedMemory) CurrentPeakMemory()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // Refresh is called before the peak values are read.
            process.Refresh();
            return (process.PeakWorkingSet64, process.PeakPagedMemorySize64);
        }
        catch (Exception) { return (-1, -1); }
    }

    /// <summary>
    /// The order of checks matters. A zip import exception keeps its own code and message. After
    /// that the full ToString text, including inner exceptions, is searched case-insensitively for
    /// the halt phrase. Only then are the types checked, so an access error whose text contains
    /// that phrase is reported as a geometry failure.
    /// </summary>
    static (string ErrorCode, string Message) NativeIfcDiagnostic(Exception exception)
    {
        if (exception is NativeIfcService.IfcZipImportException import) return (import.ErrorCode, import.Message);
        string text = exception.ToString();
        if (text.Contains("Processing halted due to model error", StringComparison.OrdinalIgnoreCase))
            return ("IFC_GEOMETRY_FAILED", "De geometrie van dit IFC-model kon niet volledig worden opgebouwd.");
        if (exception is UnauthorizedAccessException) return ("IFC_ACCESS_DENIED", "Het IFC-bestand kan niet worden gelezen door ontbrekende bestandsrechten.");
        if (exception is InvalidDataException) return ("IFC_INVALID_DATA", "Het IFC-bestand is beschadigd of heeft een niet-ondersteunde inhoud.");
        return ("IFC_CONVERSION_FAILED", "De IFC-conversie is mislukt.");
    }

    /// <summary>
    /// From format version 4 onward, products counts entries with at least one draw; older models
    /// fall back to ElementCount. classifiedProducts ignores negative or out-of-range indices into
    /// SystemTypes, and translucentDraws counts every opacity below 255.
    /// </summary>
    static object ProductionReadyStats(SubModel model)
    {
        double maxInstanceDistance = MaxInstanceDistance(model.Inst, out int beyondOneKilometre);
        return new
        {
            brivatoVersion = model.FormatVersion,
            elements = model.ElementCount,
            draws = model.InstanceCount,
            products = model.FormatVersion >= 4 ? model.ProductDrawCounts.Count(drawCount => drawCount > 0) : model.ElementCount,
            productDrawContract = model.HasProductDrawContract,
            sourceLengthToMetres = model.SourceLengthToMetres,
            geometryScaleToMetres = model.GeometryScaleToMetres,
            missingGuidProducts = model.IdentityDiagnostics.MissingGuidProducts,
            duplicateGuidValues = model.IdentityDiagnostics.DuplicateGuidValues,
            duplicateGuidProducts = model.IdentityDiagnostics.DuplicateGuidProducts,
            systemTypes = model.SystemTypes.Length,
            classifiedProducts = model.ElementSystemTypes.Count(index => index >= 0 && index < model.SystemTypes.Length),
            conversionWarnings = model.ConversionWarnings.Length,
            warnings = model.ConversionWarnings,
            translucentDraws = model.DrawOpacity.Count(opacity => opacity < byte.MaxValue),
            displayNotes = model.DisplayNotes,
            posMax = MaxAbsoluteValue(model.Pos), maxInstanceDistance,
            instancesBeyondOneKilometre = beyondOneKilometre,
            georeferencing = model.Geo,
        };
    }

    /// <summary>
    /// Grootste absolute positiewaarde, zodat negatieve waarden ook op hun
    /// magnitude worden gecontroleerd.
    /// </summary>
    internal static double MaxAbsoluteValue(float[] values)
    {
        // Starts at 0, so an empty array gives 0. For example, [-5, 3] gives 5.
        double max = 0;
        foreach (float value in values) max = Math.Max(max, Math.Abs(value));
        return max;
    }

    /// <summary>
    /// Reads inst in blocks of 16 floats and takes offsets 3, 7 and 11 of each block as x, y, z. A
    /// trailing incomplete block is skipped: 20 floats give one block. A block with x=3, y=4, z=0
    /// gives 5. The counter goes up for each block whose length is greater than 1,000,000 in the
    /// units of inst.
    /// </summary>
    internal static double MaxInstanceDistance(float[] inst, out int beyondOneKilometre)
    {
        double max = 0;
        beyondOneKilometre = 0;
        for (int offset = 0; offset + 15 < inst.Length; offset += 16)
        {
            double x = inst[offset + 3], y = inst[offset + 7], z = inst[offset + 11];
            double distance = Math.Sqrt(x * x + y * y + z * z);
            max = Math.Max(max, distance);
            if (distance > 1_000_000) beyondOneKilometre++;
        }
        return max;
    }
}
