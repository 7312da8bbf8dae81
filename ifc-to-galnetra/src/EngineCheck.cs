/*
 * Compares two conversions of the same IFC file, one plain and one with the own geometry engine,
 * product by product, then writes a JSON verdict and prints a console line; the return value is 0
 * when every check passes and 1 otherwise. Run drives everything: it converts twice, loads the
 * first model of each output, and requires identical product label tables so that index i means
 * the same product in both. Measure turns each model into per-product volume, area, bounding box,
 * colours and draw list, and World supplies the transformed vertices that Measure, Obj and
 * OpenEdges share. Products outside the engine's host set must stay unchanged, while hosts are
 * judged against the baseline's volume and placement.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorviTix;

/// <summary>One-off diagnostic for the optional geometry engine: converts a model with
/// and without it, reads both products tables, and reports whether the engine removed
/// any geometry that was not meant to be removed and whether it altered geometry that
/// did not need it.</summary>
static class EngineCheck
{
    /// <summary>
    /// Writes the JSON summary to outputPath, creating its directory if needed, and returns 0 for
    /// OK or 1 for not OK. It throws when the engine run yields no report or when the two product
    /// tables differ.
    /// </summary>
    internal static int Run(string ifcPath, string outputPath)
    {
        // Started before both conversions, so checkMs covers the conversions as well as the
        // comparison.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // The baseline run is the plain conversion. Its geometry is referred to as xBIM throughout
        // the comparison below.
        var baseline = NativeIfcService.ConvertToGalnetraWithDiagnostics(ifcPath);
        var withEngine = NativeIfcService.ConvertToGalnetraWithDiagnostics(ifcPath, progress: null, ownEngine: true);
        var report = withEngine.OwnEngine
            ?? throw new InvalidOperationException("De conversie met de engine leverde geen engine-rapport.");

        // Only the first model of each scene is compared.
        var before = BrivatoScene.LoadFromBytes(baseline.Bytes).Models[0];
        var after = BrivatoScene.LoadFromBytes(withEngine.Bytes).Models[0];
        // Every later step indexes both models with the same entity index, so the label order must
        // match exactly and not merely hold the same set.
        if (!before.SourceEntityLabels.AsSpan().SequenceEqual(after.SourceEntityLabels))
            throw new InvalidDataException("De producttabellen met en zonder engine verschillen.");

        var geometryBefore = Measure(before);
        var geometryAfter = Measure(after);
        var positions = new Dictionary<int, int>();
        // Maps a source label to its index. It is used for host results, fallbacks and the OBJ
        // dump; a host label that is missing here makes the indexer throw.
        for (int i = 0; i < before.SourceEntityLabels.Length; i++) positions[before.SourceEntityLabels[i]] = i;
        double lengthToMetres = before.SourceLengthToMetres;
        // Volumes scale with the cube of length, so a factor of 0.001 becomes 1e-9.
        double volumeToCubicMetres = lengthToMetres * lengthToMetres * lengthToMetres;

        var lost = new JsonArray();
        int lostCount = 0, added = 0, changedCount = 0, rounding = 0;
        double maxRelative = 0;
        var changed = new JsonArray();
        for (int entity = 0; entity < before.ElementCount; entity++)
        {
            // A product counts as present when it has at least one draw. Losing all draws counts
            // as lost even for hosts, because the host skip only comes after this check.
            bool hadBefore = before.ProductDrawCounts[entity] > 0;
            bool hasAfter = after.ProductDrawCounts[entity] > 0;
            if (hadBefore && !hasAfter)
            {
                lostCount++;
                // Only the first 50 lost products are described, but lostCount still counts all of
                // them.
                if (lost.Count < 50) lost.Add(Describe(before, entity));
            }
            if (!hadBefore && hasAfter) added++;

            // Hosts are supposed to change; everything else has no business changing.
            if (report.Hosts.ContainsKey(before.SourceEntityLabels[entity])) continue;
            // These deltas are taken in the model's own units, before any scaling to cubic metres.
            double volumeDelta = Math.Abs(geometryBefore[entity].Volume - geometryAfter[entity].Volume);
            double areaDelta = Math.Abs(geometryBefore[entity].Area - geometryAfter[entity].Area);
            bool topologySame = geometryBefore[entity].Draws == geometryAfter[entity].Draws
                && geometryBefore[entity].Triangles == geometryAfter[entity].Triangles;
            // A product is identical only when its draw count and triangle count match and both
            // deltas stay within 1e-9 relative plus 1e-6 absolute. For a volume of 1e9 the
            // allowance is about 1.000001.
            bool identical = topologySame && volumeDelta <= 1e-9 * Math.Abs(geometryBefore[entity].Volume) + 1e-6
                && areaDelta <= 1e-9 * geometryBefore[entity].Area + 1e-6;
            // This is the rounding band: the same topology, with deltas up to 1e-6 relative plus
            // 1e-6 absolute. For a volume of 1e9 that allows about 1000. Such products are counted
            // as rounding noise and are never reported as changed.
            if (!identical && (topologySame
                && volumeDelta <= 1e-6 * Math.Abs(geometryBefore[entity].Volume) + 1e-6
                && areaDelta <= 1e-6 * geometryBefore[entity].Area + 1e-6))
            {
                rounding++;
                // A zero base volume is skipped so that maxRelative never divides by zero.
                if (geometryBefore[entity].Volume != 0)
                    maxRelative = Math.Max(maxRelative, volumeDelta / Math.Abs(geometryBefore[entity].Volume));
                continue;
            }
            if (identical) continue;
            // Anything outside both bands counts as changed. Only the first 20 are described.
            changedCount++;
            if (changed.Count < 20)
            {
                var item = Describe(before, entity);
                item["drawsUit"] = geometryBefore[entity].Draws;
                item["drawsAan"] = geometryAfter[entity].Draws;
                // The values are scaled by 1e-9 into the cubic-metre figures that the keys name,
                // then rounded to 9 decimals by Round.
                item["m3Uit"] = Round(geometryBefore[entity].Volume * 1e-9);
                item["m3Aan"] = Round(geometryAfter[entity].Volume * 1e-9);
                changed.Add(item);
            }
        }

        // The viewer's xBIM works on 32-bit world coordinates; far from the origin its grid
        // step grows beyond a millimetre and its verdict becomes informative only.
        double coordinateSpan = before.Origin.Select(Math.Abs).Max();
        // The exponent 23 matches the 23 stored fraction bits of a 32-bit float, so the step is
        // 2^(floor(log2 span) − 23). A span of 100000 gives 2^(16−23), about 0.0078. A span of
        // 20,000,000 gives 2^(24−23) = 2, which marks the grid as coarse. A span below 1 gives a
        // step of 0.
        double gridStepMm = coordinateSpan < 1 ? 0 : Math.Pow(2, Math.Floor(Math.Log2(coordinateSpan)) - 23);
        bool coarseXbimGrid = gridStepMm > 1.0;
        // Placement tolerance is 2 or twice the grid step, whichever is larger. In the 20,000,000
        // example that is 4.
        double placementTolerance = Math.Max(2, 2 * gridStepMm);

        int wrongPlaced = 0;
        double overallMaxDelta = 0;
        var wrongPlacedExamples = new JsonArray();
        var verdictCounts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var hosts = new JsonArray();
        int sameColor = 0, differentColor = 0, volumeMismatchCount = 0;

        // Hosts are processed in label order, so the JSON host list is stable between runs.
        foreach (var result in report.Hosts.Values.OrderBy(h => h.Label))
        {
            int entity = positions[result.Label];
            // The engine run supplies the own volume and the baseline supplies the xBIM volume.
            // Both are scaled by 1e-9 into the same units as the engine report's volumes.
            double ownVolume = geometryAfter[entity].Volume * 1e-9;
            double xbimVolume = geometryBefore[entity].Volume * 1e-9;
            double uncutVolume = result.UncutVolume * volumeToCubicMetres;
            double resultVolume = result.ResultVolume * volumeToCubicMetres;
            double cutArea = result.CutterArea * lengthToMetres * lengthToMetres;
            // Both figures carry quantization of the cutter and the geometry, and the
            // silhouettes are not exactly congruent in curved or bevelled cases — that is
            // leverage error, not lost material. Allow 0.05% of volume or the silhouette
            // band (cut area times the xBIM grid step) before calling it a deviation.
            double xbimTolerance = Math.Max(0.0005 * Math.Abs(xbimVolume), 3e-05 * cutArea);
            bool matches = Math.Abs(ownVolume - xbimVolume) <= xbimTolerance;
            // The open-edge count is only computed when xBIM drew the product. It decides whether
            // a mismatch is blamed on an unclosed xBIM mesh.
            int xbimOpenEdges = geometryBefore[entity].Draws > 0 ? OpenEdges(before, geometryBefore[entity]) : 0;

            string verdict;
            // The first condition that holds picks the verdict, so the order matters. A missing
            // xBIM shape wins first. Next comes an xBIM volume above the uncut volume times
            // MaxVolumeGrowth. Then an xBIM volume within 0.05% of uncut while the own volume is
            // more than 0.1% below uncut. Then an open xBIM mesh, which only counts when the
            // volumes do not match.
            if (geometryBefore[entity].Draws == 0) verdict = "xBIM gaf geen vorm";
            else if (xbimVolume > uncutVolume * OwnGeometryEngine.MaxVolumeGrowth) verdict = "xBIM groter dan de ongesneden vorm (xBIM ongeldig)";
            else if (Math.Abs(xbimVolume - uncutVolume) <= 0.0005 * uncutVolume && ownVolume < uncutVolume * 0.999) verdict = "xBIM sneed niets";
            else if (!matches && xbimOpenEdges > 0) verdict = "xBIM-net niet gesloten";
            else if (matches) verdict = "gelijk";
            else verdict = "verschilt";
            // GetValueOrDefault returns 0 for a verdict not seen yet, so the first one stores 1.
            verdictCounts[verdict] = verdictCounts.GetValueOrDefault(verdict) + 1;

            // Colours are compared as sets of colour and opacity tuples, ignoring order and draw
            // count. A host with no xBIM draws counts as the same colour.
            bool color = geometryBefore[entity].Draws == 0 || geometryBefore[entity].Colors.SetEquals(geometryAfter[entity].Colors);
            if (color) sameColor++; else differentColor++;
            // The emitted own volume is compared with the volume the engine itself reported. This
            // is relative when that volume is non-zero and absolute when it is zero. It counts as
            // a mismatch only when both the relative and the absolute gaps are exceeded.
            double volumeMismatch = resultVolume == 0 ? Math.Abs(ownVolume)
                : Math.Abs(ownVolume - resultVolume) / Math.Abs(resultVolume);
            if (volumeMismatch > 1e-5 && Math.Abs(ownVolume - resultVolume) > 1e-9) volumeMismatchCount++;

            // Placement: the union of our triangles must sit where xBIM put the same
            // product. Box centres and extents are compared because a mirrored or
            // offset copy keeps a matching volume while being wrong.
            double placementError = 0;
            if (geometryBefore[entity].Draws > 0 && geometryAfter[entity].Draws > 0)
            {
                var xbim = geometryBefore[entity];
                var own = geometryAfter[entity];
                // The error is the largest of six gaps: the three box-centre offsets and the three
                // extent differences. All are in world units, which the keys report as
                // millimetres.
                placementError = new[]
                {
                    Math.Abs((xbim.MinX + xbim.MaxX) / 2 - (own.MinX + own.MaxX) / 2),
                    Math.Abs((xbim.MinY + xbim.MaxY) / 2 - (own.MinY + own.MaxY) / 2),
                    Math.Abs((xbim.MinZ + xbim.MaxZ) / 2 - (own.MinZ + own.MaxZ) / 2),
                    Math.Abs((xbim.MaxX - xbim.MinX) - (own.MaxX - own.MinX)),
                    Math.Abs((xbim.MaxY - xbim.MinY) - (own.MaxY - own.MinY)),
                    Math.Abs((xbim.MaxZ - xbim.MinZ) - (own.MaxZ - own.MinZ)),
                }.Max();
                // overallMaxDelta covers every host drawn in both runs, including hosts that stay
                // within tolerance.
                overallMaxDelta = Math.Max(overallMaxDelta, placementError);
                if (placementError > placementTolerance)
                {
                    wrongPlaced++;
                    if (wrongPlacedExamples.Count < 20)
                    {
                        var item = Describe(before, entity);
                        item["afwijkingMm"] = Math.Round(placementError, 2);
                        item["oordeel"] = verdict;
                        wrongPlacedExamples.Add(item);
                    }
                }
            }

            // A detailed record is written for every host, whatever its verdict.
            var resultJson = Describe(before, entity);
            resultJson["plaatsingAfwijkingMm"] = Math.Round(placementError, 3);
            resultJson["oordeel"] = verdict;
            resultJson["sparingen"] = result.Openings;
            resultJson["vormdelen"] = result.Parts.Length;
            resultJson["leegGesneden"] = result.EmptyParts;
            resultJson["eigenM3"] = Round(ownVolume);
            resultJson["xbimM3"] = Round(xbimVolume);
            resultJson["ongesnedenM3"] = Round(uncutVolume);
            // Percentages are null when their base is zero, which avoids division by zero in the
            // JSON.
            resultJson["verschilPct"] = xbimVolume == 0 ? null : Math.Round(100 * (ownVolume - xbimVolume) / Math.Abs(xbimVolume), 4);
            resultJson["toleratieM3"] = Round(xbimTolerance);
            resultJson["snijvlakM2"] = Math.Round(cutArea, 4);
            resultJson["oppervlakVerschilPct"] = geometryBefore[entity].Area == 0 ? null : Math.Round(100 * (geometryAfter[entity].Area - geometryBefore[entity].Area) / geometryBefore[entity].Area, 3);
            resultJson["emissieAfwijking"] = volumeMismatch;
            resultJson["kleurGelijk"] = color;
            resultJson["driehoekenEigen"] = geometryAfter[entity].Triangles;
            resultJson["driehoekenXbim"] = geometryBefore[entity].Triangles;
            resultJson["xbimOpenRanden"] = xbimOpenEdges;
            resultJson["ms"] = Math.Round(result.Milliseconds, 1);
            resultJson["hash"] = result.MeshHash;
            hosts.Add(resultJson);
        }

        var fallbacks = new JsonArray();
        // Fallbacks are sorted by label. A label that is not in the product table still gets an
        // entry holding only the label.
        foreach (var (label, reason) in report.Fallbacks.OrderBy(pair => pair.Key))
        {
            var item = positions.TryGetValue(label, out var entity) ? Describe(before, entity) : new JsonObject { ["label"] = label };
            item["reden"] = reason;
            if (report.FallbackDetails.TryGetValue(label, out var detail))
                item["detail"] = detail.Split('\n')[0].Trim();
            fallbacks.Add(item);
        }

        // This is zero when no host reached the "verschilt" verdict.
        int diverged = verdictCounts.GetValueOrDefault("verschilt");
        // The viewer's xBIM is a second implementation on a coarser grid and cannot be the referee.
        var ok = lostCount == 0 && (diverged == 0 || coarseXbimGrid) && changedCount == 0 && volumeMismatchCount == 0
            && differentColor == 0 && wrongPlaced == 0
            && report.RunFailure == null && report.ExtraXbimParts == 0 && report.PartsWithoutXbimInstance == 0;

        var summary = new JsonObject
        {
            ["file"] = Path.GetFileName(ifcPath),
            ["ok"] = ok,
            ["producten"] = before.ElementCount,
            ["verloren"] = lostCount,
            ["verlorenProducten"] = lost,
            ["erbij"] = added,
            ["andereProductenVeranderd"] = changedCount,
            ["andereRekenruis"] = rounding,
            ["andereRekenruisMaxRelatief"] = maxRelative,
            ["xbimRasterMm"] = Math.Round(gridStepMm, 3),
            ["oordeelTegenViewerXbim"] = coarseXbimGrid
                ? $"alleen informatief: de viewer-xBIM rekent hier op een raster van {gridStepMm:0.###} mm (32-bit wereldcoördinaten); precieze scheidsrechter = probe met adjustWcs"
                : "bindend",
            ["andereVeranderdVoorbeelden"] = changed,
            ["plaatsingToleratieMm"] = Math.Round(placementTolerance, 3),
            ["plaatsingMaxAfwijkingMm"] = Math.Round(overallMaxDelta, 3),
            ["verkeerdGeplaatst"] = wrongPlaced,
            ["verkeerdGeplaatstVoorbeelden"] = wrongPlacedExamples,
            ["engineMislukt"] = report.RunFailure,
            ["zonderXbimInstance"] = report.PartsWithoutXbimInstance,
            ["extraXbimVormdelen"] = report.ExtraXbimParts,
            ["hostsMetSparingen"] = report.HostsWithOpenings,
            ["eigen"] = report.Hosts.Count,
            ["xbim"] = report.Fallbacks.Count,
            ["oordelen"] = new JsonObject(verdictCounts.Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value))),
            ["kleurGelijk"] = sameColor,
            ["kleurVerschilt"] = differentColor,
            ["emissieAfwijkend"] = volumeMismatchCount,
            ["uit"] = Stats(baseline, before),
            ["aan"] = Stats(withEngine, after),
            ["engine"] = report.ToHeader(),
            ["hosts"] = hosts,
            ["terugval"] = fallbacks,
            ["checkMs"] = timer.ElapsedMilliseconds,
        };
        // Resolving the full path first gives a directory even for a bare file name. The OBJ dump
        // below uses the same directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(outputPath))!;
        Directory.CreateDirectory(directory);
        File.WriteAllText(outputPath, summary.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        // Optional per-product OBJ dump for visually judging the hosts we cut ourselves.
        if (Environment.GetEnvironmentVariable("ENGINE_CHECK_OBJ") is { Length: > 0 } idList)
        {
            // Entries may be spaced or left empty. Entries that are not integers, or labels not in
            // the table, are skipped without error.
            foreach (var idText in idList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!int.TryParse(idText, out int label) || !positions.TryGetValue(label, out var entity)) continue;
                // Vertices are written relative to each product's reference point, not in world
                // coordinates. The paired files therefore line up only to the extent the two
                // reference points coincide.
                File.WriteAllText(Path.Combine(directory, $"xbim-{label}.obj"), Obj(before, geometryBefore[entity]));
                File.WriteAllText(Path.Combine(directory, $"eigen-{label}.obj"), Obj(after, geometryAfter[entity]));
            }
        }

        string kinds = string.Join(", ", verdictCounts.Select(pair => $"{pair.Key} {pair.Value}"));
        // The invariant culture keeps decimal points in the console line whatever the machine
        // locale.
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"engine-check {Path.GetFileName(ifcPath)}: {(ok ? "OK" : "NIET OK")}; producten {before.ElementCount}, verloren {lostCount}, " +
            $"andere veranderd {changedCount} (rekenruis {rounding}); eigen {report.Hosts.Count} ({kinds}{(coarseXbimGrid ? $"; oordeel informatief, xBIM-raster {gridStepMm:0.###} mm" : "")}), xBIM {report.Fallbacks.Count}; " +
            $"plaatsing max {overallMaxDelta:0.###} mm (tolerantie {placementTolerance:0.#}, fout {wrongPlaced})" +
            $"{(report.RunFailure != null ? "; ENGINE-RUN MISLUKT: " + report.RunFailure : "")}; " +
            $"kleur gelijk {sameColor}/{sameColor + differentColor}; tijd uit {baseline.Timings.TotalMilliseconds / 1000:F1} s, " +
            $"aan {withEngine.Timings.TotalMilliseconds / 1000:F1} s (engine {report.TotalMilliseconds / 1000:F1} s, {report.Threads} draden)"));
        // The exit status reflects the same ok flag that was written to the JSON.
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Size and timing figures for one conversion, placed under "uit" or "aan" in the summary.
    /// </summary>
    static JsonObject Stats(NativeIfcService.ConversionResult conversion, SubModel model)
    {
        // Triangles are counted per mesh times its instance count, in long arithmetic so large
        // instanced models cannot overflow int.
        long triangles = model.Meshes.Sum(m => (long)(m.Count / 3) * m.InstCount);
        using var zipped = new MemoryStream();
        // The using block closes the gzip stream before Length is read, which flushes all
        // compressed bytes; leaveOpen keeps the MemoryStream readable afterwards.
        using (var gzip = new GZipStream(zipped, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(conversion.Bytes, 0, conversion.Bytes.Length);
        return new JsonObject
        {
            ["totaalMs"] = conversion.Timings.TotalMilliseconds,
            ["openMs"] = conversion.Timings.OpenMilliseconds,
            ["geometrieMs"] = conversion.Timings.GeometryMilliseconds,
            ["samenstellenMs"] = conversion.Timings.AssemblyMilliseconds,
            ["bytes"] = conversion.Bytes.Length,
            ["gzipBytes"] = zipped.Length,
            ["draws"] = model.InstanceCount,
            ["vertices"] = model.Pos.Length / 3,
            ["driehoeken"] = triangles,
        };
    }

    /// <summary>
    /// Returns label, type and name for one product index. A null element yields empty strings
    /// instead of null fields.
    /// </summary>
    static JsonObject Describe(SubModel model, int productId)
    {
        var element = model.Element(productId);
        return new JsonObject
        {
            ["label"] = model.SourceEntityLabels[productId],
            ["type"] = element?.Type ?? "",
            ["naam"] = element?.Name ?? "",
        };
    }

    /// <summary>
    /// Nine decimals keep cubic-metre values readable in the JSON while preserving differences down
    /// to 1e-9.
    /// </summary>
    static double Round(double value) => Math.Round(value, 9);

    /// <summary>
    /// Per-product totals built by Measure and read back by Run, Obj and OpenEdges.
    /// </summary>
    sealed class ProductGeometry
    {
        public double Volume, Area;
        public int Draws;
        public long Triangles;
        /// <summary>
        /// Each entry is one draw's three colour floats plus its opacity byte, so repeated colours
        /// collapse into one entry.
        /// </summary>
        public readonly HashSet<(float, float, float, byte)> Colors = [];

        // Translation of the product's first draw; positions are taken relative to it so
        // volume and area are computed close to zero.
        public bool HasReference;
        public double RefX, RefY, RefZ;

        /// <summary>
        /// Each drawn mesh range with its draw index, kept so Obj and OpenEdges can re-transform
        /// the exact triangles that were measured.
        /// </summary>
        public readonly List<(MeshRange range, int drawId)> DrawRefs = [];

        // Bounding box of the product in world coordinates.
        public double MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue;
        /// <summary>
        /// The start values are the extremes, so the first vertex always overwrites them. A product
        /// with no draws keeps them, which is why the box is only read when Draws &gt; 0.
        /// </summary>
        public double MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue;
    }

    // Signed volume, area and bounding box of every product element.
    static ProductGeometry[] Measure(SubModel model)
    {
        // There is one entry per element, so products without draws still get zeroed totals.
        var totals = new ProductGeometry[model.ElementCount];
        for (int i = 0; i < totals.Length; i++) totals[i] = new ProductGeometry();
        foreach (var mesh in model.Meshes)
        {
            for (int d = mesh.InstFirst; d < mesh.InstFirst + mesh.InstCount; d++)
            {
                // Each draw owns 16 floats in Inst. The translation sits at offsets 3, 7 and 11,
                // the colour at 12–14, and the product index at 15.
                int b = d * 16;
                // The product index is stored as a float and rounded before use. A value outside
                // the element range aborts the check.
                int product = (int)MathF.Round(model.Inst[b + 15]);
                if (product < 0 || product >= totals.Length) throw new InvalidDataException("Draw verwijst naar een onbekend product.");
                var total = totals[product];
                double refX = model.Inst[b + 3], refY = model.Inst[b + 7], refZ = model.Inst[b + 11];
                // The first draw of a product fixes its reference point. Later draws are measured
                // relative to the same point so their contributions add up consistently.
                if (!total.HasReference)
                {
                    total.HasReference = true;
                    total.RefX = refX;
                    total.RefY = refY;
                    total.RefZ = refZ;
                }
                // The t + 2 bound drops a trailing partial triangle if Count is not a multiple of
                // 3.
                for (int t = mesh.First; t + 2 < mesh.First + mesh.Count; t += 3)
                {
                    var p = World(model, b, model.Idx[t], total);
                    var q = World(model, b, model.Idx[t + 1], total);
                    var r = World(model, b, model.Idx[t + 2], total);
                    foreach (var vertex in new[] { p, q, r })
                    {
                        // The reference and the model origin are added back here, so the box is in
                        // world coordinates while volume and area stay near zero.
                        double x = vertex.X + total.RefX + model.Origin[0];
                        double y = vertex.Y + total.RefY + model.Origin[1];
                        double z = vertex.Z + total.RefZ + model.Origin[2];
                        if (x < total.MinX) total.MinX = x;
                        if (x > total.MaxX) total.MaxX = x;
                        if (y < total.MinY) total.MinY = y;
                        if (y > total.MaxY) total.MaxY = y;
                        if (z < total.MinZ) total.MinZ = z;
                        if (z > total.MaxZ) total.MaxZ = z;
                    }
                    var cross1 = Cross(q, r);
                    // This is the signed tetrahedron volume p·(q×r)/6 against the reference point.
                    // Over a closed, consistently wound mesh these sum to the enclosed volume;
                    // reversed winding makes it negative, which is why comparisons use Math.Abs.
                    total.Volume += (p.X * cross1.X + p.Y * cross1.Y + p.Z * cross1.Z) / 6;
                    var cross2 = Cross((q.X - p.X, q.Y - p.Y, q.Z - p.Z), (r.X - p.X, r.Y - p.Y, r.Z - p.Z));
                    // The triangle area is half the length of the cross product of two edges.
                    // Unlike volume, it is always non-negative.
                    total.Area += Math.Sqrt(cross2.X * cross2.X + cross2.Y * cross2.Y + cross2.Z * cross2.Z) / 2;
                }
                total.Draws++;
                // Triangles are counted per draw, so an instanced mesh adds its count once for
                // each instance.
                total.Triangles += mesh.Count / 3;
                // Draws beyond the DrawOpacity table count as fully opaque (255).
                var opacity = d < model.DrawOpacity.Length ? model.DrawOpacity[d] : (byte)255;
                total.Colors.Add((model.Inst[b + 12], model.Inst[b + 13], model.Inst[b + 14], opacity));
                total.DrawRefs.Add((mesh, d));
            }
        }
        return totals;
    }

    // Position of a welded vertex for a draw at 16-float instance offset b, relative to the
    // product's reference point. This is the render transform (column-major mat3x4 rotation
    // plus translation) minus the reference.
    static (double X, double Y, double Z) World(SubModel model, int b, uint vertex, ProductGeometry total)
    {
        double lx = model.Pos[vertex * 3], ly = model.Pos[vertex * 3 + 1], lz = model.Pos[vertex * 3 + 2];
        var i = model.Inst;
        // The x row uses floats b..b+3, y uses b+4..b+7 and z uses b+8..b+11. Subtracting the
        // reference after the transform keeps the result small for Measure's volume sums and
        // OpenEdges' welding keys.
        return (i[b] * lx + i[b + 1] * ly + i[b + 2] * lz + i[b + 3] - total.RefX,
                i[b + 4] * lx + i[b + 5] * ly + i[b + 6] * lz + i[b + 7] - total.RefY,
                i[b + 8] * lx + i[b + 9] * ly + i[b + 10] * lz + i[b + 11] - total.RefZ);
    }

    /// <summary>
    /// Builds a Wavefront OBJ text with one vertex block and one face block per draw.
    /// </summary>
    static string Obj(SubModel model, ProductGeometry total)
    {
        var text = new System.Text.StringBuilder();
        // OBJ vertex indices start at 1 and run on through the whole file. The offset therefore
        // grows by each draw's vertex count.
        int offset = 1;
        foreach (var (mesh, d) in total.DrawRefs)
        {
            int b = d * 16;
            // Indices are deduplicated only within one draw. The same mesh drawn twice emits its
            // vertices twice, once for each transform.
            var remap = new Dictionary<uint, int>();
            for (int t = mesh.First; t < mesh.First + mesh.Count; t++)
            {
                var index = model.Idx[t];
                if (!remap.ContainsKey(index))
                {
                    remap[index] = offset + remap.Count;
                    var vertex = World(model, b, index, total);
                    // The "R" format round-trips the doubles, so the dumped coordinates match the
                    // measured ones exactly.
                    text.Append(string.Create(CultureInfo.InvariantCulture, $"v {vertex.X:R} {vertex.Y:R} {vertex.Z:R}\n"));
                }
            }
            for (int t = mesh.First; t + 2 < mesh.First + mesh.Count; t += 3)
                text.Append(string.Create(CultureInfo.InvariantCulture, $"f {remap[model.Idx[t]]} {remap[model.Idx[t + 1]]} {remap[model.Idx[t + 2]]}\n"));
            offset += remap.Count;
        }
        return text.ToString();
    }

    /// <summary>
    /// Standard 3D cross product, used for both the volume and the area terms.
    /// </summary>
    static (double X, double Y, double Z) Cross((double X, double Y, double Z) a, (double X, double Y, double Z) b)
        => (a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    // Directed edges whose reverse does not appear equally often. Vertices are welded by
    // position because parts repeat a shared corner in slightly different places.
    static int OpenEdges(SubModel model, ProductGeometry total)
    {
        // Welding keys are coordinates rounded to hundredths of a unit. Vertices closer than that
        // usually share an id, across draws as well.
        var ids = new Dictionary<(long X, long Y, long Z), int>();
        var edges = new Dictionary<(int, int), int>();
        foreach (var (mesh, d) in total.DrawRefs)
        {
            int b = d * 16;
            int Id(uint vertex)
            {
                var v = World(model, b, vertex, total);
                var key = ((long)Math.Round(v.X * 100), (long)Math.Round(v.Y * 100), (long)Math.Round(v.Z * 100));
                // A new key gets the next sequential id.
                return ids.TryGetValue(key, out int id) ? id : ids[key] = ids.Count;
            }
            for (int t = mesh.First; t + 2 < mesh.First + mesh.Count; t += 3)
            {
                int p = Id(model.Idx[t]), q = Id(model.Idx[t + 1]), r = Id(model.Idx[t + 2]);
                foreach (var edge in new[] { (p, q), (q, r), (r, p) })
                    if (edge.Item1 != edge.Item2) edges[edge] = edges.GetValueOrDefault(edge) + 1;
            }
        }
        // In a closed, consistently wound mesh every edge a→b is matched by b→a equally often,
        // which gives 0. Each unmatched direction is counted separately, so one hole edge with no
        // reverse counts 1.
        return edges.Count(pair => !edges.TryGetValue((pair.Key.Item2, pair.Key.Item1), out int back) || back != pair.Value);
    }

}
