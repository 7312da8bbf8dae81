/*
 * Converts a saved desktop model session into one gzip-compressed package for the browser viewer.
 * ExportNativeSession first writes the session to a temporary file and then hands it to
 * ExportSessionFile. ExportSessionFile decompresses the file to a temporary copy if needed, reads
 * the JSON header and the offset where block data starts, loads the geometry, and runs a single
 * Conversion. Conversion plans each model (checks it, renumbers its elements, scales it to metres,
 * computes element bounds) and maps the saved view state into the frame of the first model. It
 * then writes a new JSON header and packs that header with the geometry blocks in the same order
 * the header's offsets describe. Messages about anything that changes or is dropped on the way are
 * collected and returned with the bytes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorviTix;

public static class WebShareExporter
{
    /// <summary>
    /// Written as "versie" at the top of the generated header.
    /// </summary>
    const int WebFormatVersion = 3;
    /// <summary>
    /// Eight bytes that open every raw container. The same value is checked when reading input and
    /// written when packing output.
    /// </summary>
    static ReadOnlySpan<byte> MagicBytes => "BRIVATO1"u8;
    /// <summary>
    /// Used only for the "N0" number format in messages, so counts get Dutch thousand separators.
    /// </summary>
    static readonly CultureInfo Dutch = CultureInfo.GetCultureInfo("nl-NL");
    /// <summary>
    /// Section planes tilted more than this from their axis are dropped. Planes tilted more than
    /// ExactTiltDegrees but no more than this are snapped straight with a message. Smaller tilts
    /// are snapped without a message.
    /// </summary>
    const double MaxTiltDegreesApprox = 15.0;
    const double ExactTiltDegrees = 0.5;
    /// <summary>
    /// Data is fed to the compressor in slices of this size, so cancellation and the package size
    /// limit are checked at least once per 4 MiB.
    /// </summary>
    const int CopyChunkBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Always removes its temporary session file in the finally block, whether conversion succeeds,
    /// throws or is cancelled.
    /// </summary>
    public static WebShareExportResult ExportNativeSession(
        IReadOnlyList<string> sourceGalnetraPaths,
        GalnetraWorkstand snapshot,
        IProgress<string>? status = null,
        long maxPackageBytes = long.MaxValue,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceGalnetraPaths);
        ArgumentNullException.ThrowIfNull(snapshot);
        // A GUID in "N" format gives a unique 32-character name, so concurrent exports never write
        // to the same temporary file.
        var sessionGalnetra = Path.Combine(TempDirectory(), Guid.NewGuid().ToString("N") + ".galnetra");
        try
        {
            status?.Report("Werkstand samenstellen…");
            NativeIfcService.WriteSessionGalnetra(sessionGalnetra, sourceGalnetraPaths, snapshot);
            // Checked between the session write and the conversion, so a cancel during the write
            // stops before the more costly packing step.
            cancellationToken.ThrowIfCancellationRequested();
            return ExportSessionFile(sessionGalnetra, status, maxPackageBytes, cancellationToken);
        }
        finally
        {
            TryDelete(sessionGalnetra);
        }
    }

    /// <summary>
    /// The input may be raw or gzip-compressed. Only a temporary file created by decompression is
    /// deleted afterwards; the caller's file is never touched.
    /// </summary>
    public static WebShareExportResult ExportSessionFile(
        string galnetraPath,
        IProgress<string>? status = null,
        long maxPackageBytes = long.MaxValue,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(galnetraPath);
        string? decompressedTemp = null;
        try
        {
            status?.Report("Model lezen…");
            // decompressedTemp is assigned inside EnsureRawContainer before decompression starts,
            // so the finally block also removes a half-written file.
            var rawPath = EnsureRawContainer(galnetraPath, out decompressedTemp);
            // basis is the byte position right after the 12-byte prefix and the header. Block
            // offsets stored in the header are relative to it.
            var (headerBytes, basis) = ReadHeaderBytes(rawPath);
            using var header = JsonDocument.Parse(headerBytes);

            // Geometry is loaded separately from the header. Run checks that both contain the same
            // number of models before pairing them by index.
            var scene = BrivatoScene.Load(rawPath);
            cancellationToken.ThrowIfCancellationRequested();
            // Each Conversion is used once. Its planning step changes the loaded arrays in place,
            // so running it twice on the same scene would scale the geometry twice.
            return new Conversion(scene, header.RootElement, rawPath, basis, status, maxPackageBytes, cancellationToken).Run();
        }
        finally
        {
            if (decompressedTemp is not null) TryDelete(decompressedTemp);
        }
    }

    /// <summary>
    /// Holds the state of one export. Run plans all models, maps the view state, builds the header
    /// and packs the container, in that order, because each step reads what the previous one filled
    /// in.
    /// </summary>
    sealed class Conversion
    {
        readonly BrivatoScene _scene;
        readonly JsonElement _root;
        readonly string _rawPath;
        readonly int _basis;
        readonly IProgress<string>? _status;
        readonly long _maxPackageBytes;
        readonly CancellationToken _ct;
        /// <summary>
        /// Messages about things that do not carry over or look different in the browser. Run
        /// returns them to the caller.
        /// </summary>
        readonly List<string> _losses = new();
        /// <summary>
        /// General remarks, plus one note for each optional block that is dropped as invalid.
        /// </summary>
        readonly List<string> _notes = new();
        readonly List<ModelPlan> _plans = new();
        /// <summary>
        /// Set from the first plan in Run before MapWorkstand runs. ToScene, MapSection and
        /// SceneWorldBox all convert world coordinates with these two values.
        /// </summary>
        double _worldScale = 1.0;
        double[] _sceneOrigin = new double[3];
        /// <summary>
        /// Incremented by WriteSemanticElement when an element's property JSON cannot be parsed.
        /// </summary>
        int _unreadableProps;

        public Conversion(BrivatoScene scene, JsonElement root, string rawPath, int basis, IProgress<string>? status, long maxPackageBytes, CancellationToken ct)
        {
            _scene = scene;
            _root = root;
            _rawPath = rawPath;
            _basis = basis;
            _status = status;
            // Zero or a negative limit means no size limit.
            _maxPackageBytes = maxPackageBytes <= 0 ? long.MaxValue : maxPackageBytes;
            _ct = ct;
        }

        public WebShareExportResult Run()
        {
            // A missing or non-array "modellen" is rejected, and so is a count that is zero or
            // differs from the loaded scene. Plans pair header entries and scene models by
            // position.
            if (!_root.TryGetProperty("modellen", out var headerModels) || headerModels.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("GALNETRA-kop bevat geen modellen-array.");
            var headers = headerModels.EnumerateArray().ToArray();
            if (headers.Length != _scene.Models.Count || headers.Length == 0)
                throw new InvalidDataException("GALNETRA-kop en geladen geometrie bevatten niet hetzelfde aantal modellen.");
            // Falls back to 1 when "versie" is missing, is not a number, or does not fit an int.
            var rootVersion = _root.TryGetProperty("versie", out var version) && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var parsedVersion)
                ? parsedVersion : 1;

            // Shared by all models, so no two models in one package get the same web name.
            var usedNames = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < headers.Length; index++)
            {
                _ct.ThrowIfCancellationRequested();
                _status?.Report(headers.Length == 1
                    ? "Omzetten voor de browser…"
                    : $"Omzetten voor de browser (model {index + 1} van {headers.Length})…");
                _plans.Add(PlanModel(_scene.Models[index], headers[index], rootVersion, index, usedNames));
            }

            // The first model defines the scene frame. The origin array is cloned so _sceneOrigin
            // never aliases a plan's own array.
            _worldScale = _plans[0].Scale;
            _sceneOrigin = (double[])_plans[0].WebOrigin.Clone();
            // Scales that differ by more than 1e-12 only add a message; later models keep their
            // own scale, and only view-state coordinates use the first model's.
            if (_plans.Any(plan => Math.Abs(plan.Scale - _worldScale) > 1e-12))
                _losses.Add("De modellen gebruiken verschillende lengte-eenheden. Camera, doorsnede en maten zijn omgerekend met de eenheid van het eerste model en kunnen in de browser verschoven liggen.");

            // Must run after planning, because resolving selections and hidden elements needs each
            // plan's NewIndex, web name and GUIDs.
            var sceneMapping = MapWorkstand();
            AddMaterialLosses();

            if (_unreadableProps > 0)
                _losses.Add($"De eigenschappen van {_unreadableProps.ToString("N0", Dutch)} element(en) konden niet worden omgezet; die elementen tonen in de browser alleen naam, type en GUID.");
            _notes.Add("Vertexnormalen (nrm) gaan niet mee; de webviewer rekent per vlak.");
            _notes.Add("Doorzichtigheid per draw (ialpha/alpha) gaat niet mee; de web maakt alleen IfcWindow doorzichtig.");
            _notes.Add("Verbindingen (verbonden) en deeldozen ontbreken bij desktopmodellen; de webclash valt terug op elementdozen.");
            _notes.Add("IFC-type-/materiaalnamen en hoeveelheden bestaan niet in GALNETRA v4 en ontbreken in de web; georeferentie (locatie, ware noord) gaat mee vanaf cache v12.");

            _status?.Report("Inpakken…");
            // The header is fully built before packing starts, because the container stores its
            // length ahead of it. Block offsets inside it follow the same order WriteContainer
            // writes the data.
            var header = BuildHeader(sceneMapping);
            var (bytes, uncompressed) = WriteContainer(header);
            var totalElements = _plans.Sum(plan => plan.WebElementCount);
            return new WebShareExportResult(bytes, _plans.Count, totalElements, uncompressed, _losses.AsReadOnly(), _notes.AsReadOnly());
        }

        /// <summary>
        /// Checks the model, chooses where element data comes from, and compacts element numbers.
        /// It also changes the model's arrays in place: positions and instance translations are
        /// scaled to metres, and each instance's element id is replaced by its new web index. Every
        /// instance uses 16 floats: a row-major 4×4 matrix with translation at offsets 3, 7 and 11,
        /// and the element id stored at offset 15.
        /// </summary>
        ModelPlan PlanModel(SubModel model, JsonElement header, int rootVersion, int index, HashSet<string> usedNames)
        {
            var webName = UniqueWebName(model.Name, index, usedNames);
            // Positions must come in xyz triples and instances in 16-float rows. Empty positions,
            // instances, indices or mesh lists make the model unusable and abort the whole export.
            if (model.Pos.Length == 0 || model.Pos.Length % 3 != 0 || model.Inst.Length == 0 ||
                model.Inst.Length % 16 != 0 || model.Idx.Length == 0 || model.Meshes.Count == 0)
                throw new InvalidDataException($"Model '{webName}' bevat geen volledige geometrie om te delen.");

            // Vertexnormalen gaan niet mee; de webviewer rekent zelf per vlak.
            model.Nrm = [];

            // Priority for element data: the model's own semantic data, then an "elements" array
            // in its header, and otherwise synthetic elements numbered from the highest element id
            // found in the instances.
            var hasSourceElements = header.TryGetProperty("elements", out var headerElements) &&
                                    headerElements.ValueKind == JsonValueKind.Array;
            var source = model.HasSemantics
                ? ElementSource.Semantic
                : hasSourceElements
                    ? ElementSource.WebElements
                    : ElementSource.Synthetic;
            var scale = GeometryScaleToMetres(header, rootVersion, model, source, webName);
            var instanceCount = model.Inst.Length / 16;
            // Synthetic models get one slot per id from 0 up to the highest valid id, so ids the
            // instances skip become gaps that the renumbering drops.
            int sourceCount = source switch
            {
                ElementSource.Semantic => model.ElementCount,
                ElementSource.WebElements => headerElements.GetArrayLength(),
                _ => MaxDrawId(model) + 1
            };
            var webGuids = source == ElementSource.WebElements ? ReadWebGuids(headerElements) : [];
            var plan = new ModelPlan(model, header, webName, scale, source, sourceCount, webGuids);

            // Counts how many instances reference each element. Only elements with at least one
            // instance get a web index, unless the source is WebElements.
            var used = new int[sourceCount];
            for (var instance = 0; instance < instanceCount; instance++)
            {
                var productId = model.Inst[instance * 16 + 15];
                var rounded = MathF.Round(productId);
                // Ids must be finite whole numbers within 1e-4 and inside the element range. For
                // example, 3.00002 counts as element 3, while 3.2, -1 or NaN aborts the export.
                if (!float.IsFinite(productId) || MathF.Abs(productId - rounded) > 1e-4f ||
                    rounded < 0 || rounded >= sourceCount)
                    throw new InvalidDataException($"Model '{webName}' bevat een draw met een ongeldige elementverwijzing.");
                used[(int)rounded]++;
            }

            var next = 0;
            // Web indices are given in ascending source order. For example, usage counts [2,0,1,0]
            // give NewIndex [0,-1,1,-1] and two web elements. WebElements keeps every entry,
            // because its header element array is copied unchanged and indices must stay aligned
            // with it.
            for (var i = 0; i < sourceCount; i++)
            {
                var included = source == ElementSource.WebElements || used[i] > 0;
                plan.NewIndex[i] = included ? next++ : -1;
            }
            plan.WebElementCount = next;

            // Positions are scaled only when the factor differs noticeably from 1. The factor is
            // cast to float once, so every coordinate is multiplied by the same value.
            if (Math.Abs(scale - 1.0) > 1e-15)
            {
                var factor = (float)scale;
                var pos = model.Pos;
                for (var i = 0; i < pos.Length; i++) pos[i] *= factor;
            }

            var inst = model.Inst;
            var translationScale = (float)scale;
            // Only the translation column needs scaling. The 3×3 linear part acts on positions
            // that were already scaled above.
            for (var instance = 0; instance < instanceCount; instance++)
            {
                var o = instance * 16;
                inst[o + 3] *= translationScale;
                inst[o + 7] *= translationScale;
                inst[o + 11] *= translationScale;
                // Every id here passed the range check above and refers to an element with at
                // least one instance, so NewIndex never yields -1 at this point.
                inst[o + 15] = plan.NewIndex[(int)MathF.Round(inst[o + 15])];
            }

            // Runs after scaling and renumbering, so the bounds are in metres and indexed by web
            // index, the same way WriteBounds reads them.
            ValidateMeshesAndComputeBounds(plan, instanceCount);

            // Optional extra blocks are copied only for models whose elements come from the
            // header, because only their header describes such blocks.
            if (source == ElementSource.WebElements)
            {
                foreach (var name in new[] { "verbonden", "deelBoxen", "deelIndex" })
                {
                    var block = ReadOptionalBlock(header, name);
                    if (block is not null && block.Length > 0) plan.ExtraBlocks.Add((name, block));
                }
            }

            if (model.ConversionWarnings.Length > 0)
                _losses.Add($"Model '{webName}' is bij het inlezen niet volledig omgezet " +
                            $"({model.ConversionWarnings.Length} onderdeel/onderdelen ontbreken); dat geldt ook in de browser.");
            return plan;
        }

        /// <summary>
        /// Checks every mesh range against the index and instance buffers. For models that are not
        /// WebElements, it also builds an axis-aligned box for each web element, stored as six
        /// floats: min x, y, z, then max x, y, z. Boxes start at +∞/−∞, so an element no mesh
        /// reaches stays non-finite, and WriteBounds then writes zeros for it.
        /// </summary>
        void ValidateMeshesAndComputeBounds(ModelPlan plan, int instanceCount)
        {
            var model = plan.Model;
            var vertexCount = model.Pos.Length / 3;
            var writeBounds = plan.Source != ElementSource.WebElements;
            var bounds = writeBounds ? new float[plan.WebElementCount * 6] : [];
            for (var i = 0; i < plan.WebElementCount && writeBounds; i++)
            {
                bounds[i * 6] = float.PositiveInfinity;
                bounds[i * 6 + 1] = float.PositiveInfinity;
                bounds[i * 6 + 2] = float.PositiveInfinity;
                bounds[i * 6 + 3] = float.NegativeInfinity;
                bounds[i * 6 + 4] = float.NegativeInfinity;
                bounds[i * 6 + 5] = float.NegativeInfinity;
            }

            var positions = model.Pos;
            var indices = model.Idx;
            var instances = model.Inst;
            foreach (var mesh in model.Meshes)
            {
                _ct.ThrowIfCancellationRequested();
                // The sums are done in long so a huge First plus Count cannot wrap around to a
                // small value and pass the check.
                if (mesh.First < 0 || mesh.Count <= 0 || (long)mesh.First + mesh.Count > indices.Length ||
                    mesh.InstFirst < 0 || mesh.InstCount <= 0 || (long)mesh.InstFirst + mesh.InstCount > instanceCount)
                    throw new InvalidDataException($"Model '{plan.WebName}' bevat een vormbereik buiten de geometrie.");

                // This mesh's local box covers only the vertices its index range references, not
                // the whole vertex buffer.
                var localMinX = float.PositiveInfinity;
                var localMinY = float.PositiveInfinity;
                var localMinZ = float.PositiveInfinity;
                var localMaxX = float.NegativeInfinity;
                var localMaxY = float.NegativeInfinity;
                var localMaxZ = float.NegativeInfinity;
                for (var cursor = mesh.First; cursor < mesh.First + mesh.Count; cursor++)
                {
                    var vertex = indices[cursor];
                    if (vertex >= vertexCount) throw new InvalidDataException($"Model '{plan.WebName}' bevat een index buiten de vertexbuffer.");
                    var o = (int)vertex * 3;
                    var x = positions[o]; var y = positions[o + 1]; var z = positions[o + 2];
                    if (x < localMinX) localMinX = x; if (x > localMaxX) localMaxX = x;
                    if (y < localMinY) localMinY = y; if (y > localMaxY) localMaxY = y;
                    if (z < localMinZ) localMinZ = z; if (z > localMaxZ) localMaxZ = z;
                }

                // WebElements models stop here. They still get the range and index checks, but no
                // boxes are computed for them.
                if (!writeBounds) continue;

                // The local box is reduced to a center and half-extents, so each instance can
                // transform it with one matrix row per axis.
                var cx = (localMinX + localMaxX) * 0.5f;
                var cy = (localMinY + localMaxY) * 0.5f;
                var cz = (localMinZ + localMaxZ) * 0.5f;
                var hx = (localMaxX - localMinX) * 0.5f;
                var hy = (localMaxY - localMinY) * 0.5f;
                var hz = (localMaxZ - localMinZ) * 0.5f;

                for (var row = mesh.InstFirst; row < mesh.InstFirst + mesh.InstCount; row++)
                {
                    var o = row * 16;
                    var drawValue = instances[o + 15];
                    if (!float.IsFinite(drawValue)) continue;
                    var draw = (int)MathF.Round(drawValue);
                    if (draw < 0 || draw >= plan.WebElementCount) continue;

                    // For each world axis, the row transforms the center, and the absolute row
                    // values times the half-extents give the new half-width. This conservatively
                    // covers the rotated box. For example, half-extents (1,2,0) with an x row of
                    // (0,-1,0) give an x half-width of 2.
                    for (var axis = 0; axis < 3; axis++)
                    {
                        var matrix = o + axis * 4;
                        var center = instances[matrix] * cx + instances[matrix + 1] * cy + instances[matrix + 2] * cz + instances[matrix + 3];
                        var radius = Math.Abs(instances[matrix]) * hx + Math.Abs(instances[matrix + 1]) * hy + Math.Abs(instances[matrix + 2]) * hz;
                        var minSlot = draw * 6 + axis;
                        var maxSlot = draw * 6 + 3 + axis;
                        if (center - radius < bounds[minSlot]) bounds[minSlot] = center - radius;
                        if (center + radius > bounds[maxSlot]) bounds[maxSlot] = center + radius;
                    }
                }
            }

            plan.Bounds = bounds;
        }

        /// <summary>
        /// The returned factor is the constant 0.001 for every model. PlanModel multiplies
        /// coordinates by it, so a coordinate of 2500 becomes 2.5. For format versions below 4
        /// without header elements, a message also names the unit recorded on the model.
        /// </summary>
        double GeometryScaleToMetres(JsonElement header, int rootVersion, SubModel model, ElementSource source, string name)
        {
            if (model.FormatVersion < 4 && source is not ElementSource.WebElements)
            {
                _losses.Add($"Van model '{name}' was de lengte-eenheid niet vastgelegd; aangenomen is " +
                            $"{(model.LegacyMillimetresPerUnit == 1.0 ? "millimeter" : "meter")} " +
                            "(op basis van de modelomvang). Klopt de maat in de browser niet, open dan de IFC opnieuw en deel daarna.");
            }

            return 0.001;
        }

        /// <summary>
        /// Skips non-finite, negative and too-large values, and values of 2^24 or more, above which
        /// a float cannot hold every integer exactly. PlanModel then rejects any skipped id as out
        /// of range. Throws if no id is usable.
        /// </summary>
        static int MaxDrawId(SubModel model)
        {
            var maximum = -1;
            for (var instance = 0; instance < model.Inst.Length / 16; instance++)
            {
                var value = model.Inst[instance * 16 + 15];
                if (!float.IsFinite(value) || value < 0 || value >= 0x0100_0000) continue;
                maximum = Math.Max(maximum, (int)MathF.Round(value));
            }
            if (maximum < 0) throw new InvalidDataException("Model bevat geen geldige elementverwijzingen.");
            return maximum;
        }

        /// <summary>
        /// One entry for each header element, in array order. An entry becomes an empty string when
        /// it is not an object or has no string "guid"; WebGuid then falls back to other
        /// identifiers.
        /// </summary>
        static string[] ReadWebGuids(JsonElement elements)
        {
            var guids = new string[elements.GetArrayLength()];
            var index = 0;
            foreach (var item in elements.EnumerateArray())
                guids[index++] = item.ValueKind == JsonValueKind.Object &&
                                 item.TryGetProperty("guid", out var guid) && guid.ValueKind == JsonValueKind.String
                    ? guid.GetString() ?? ""
                    : "";
            return guids;
        }

        /// <summary>
        /// Reads the block described by header.blok.&lt;name&gt;, with "o" as the offset and "l" as
        /// the length. Returns null silently when any part is missing or not an integer. When
        /// present but unusable, it adds a note. For example, basis 1012 with o 0 and l 400 reads
        /// file bytes 1012 through 1411.
        /// </summary>
        byte[]? ReadOptionalBlock(JsonElement header, string name)
        {
            if (!header.TryGetProperty("blok", out var blocks) || blocks.ValueKind != JsonValueKind.Object ||
                !blocks.TryGetProperty(name, out var block) || block.ValueKind != JsonValueKind.Object ||
                !block.TryGetProperty("o", out var offsetElement) || offsetElement.ValueKind != JsonValueKind.Number ||
                !offsetElement.TryGetInt64(out var offset) ||
                !block.TryGetProperty("l", out var lengthElement) || lengthElement.ValueKind != JsonValueKind.Number ||
                !lengthElement.TryGetInt64(out var length))
                return null;

            using var stream = new FileStream(_rawPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The length must be positive, a multiple of 4 (whole 32-bit words), small enough for
            // one array, and must end within the file after the basis.
            if (offset < 0 || length <= 0 || length % 4 != 0 || length > int.MaxValue || _basis + offset + length > stream.Length)
            {
                _notes.Add($"Blok '{name}' is ongeldig en is weggelaten.");
                return null;
            }
            var bytes = new byte[length];
            stream.Position = _basis + offset;
            stream.ReadExactly(bytes);
            return bytes;
        }

        static string UniqueWebName(string name, int index, HashSet<string> used)
        {
            var cleaned = (name ?? "").Trim();
            // Repeated extensions are stripped one at a time. For example, "Hal.ifc.brivato"
            // becomes "Hal".
            while (Regex.IsMatch(cleaned, @"\.(ifc|brivato)$", RegexOptions.IgnoreCase))
                cleaned = Regex.Replace(cleaned, @"\.(ifc|brivato)$", "", RegexOptions.IgnoreCase).Trim();
            // A name left empty after trimming becomes "Model" plus the one-based model index, for
            // example "Model 2".
            if (cleaned.Length == 0) cleaned = "Model " + (index + 1).ToString(CultureInfo.InvariantCulture);
            var candidate = cleaned;
            // HashSet.Add returns false for a name already taken, so a second "Hal" becomes "Hal
            // (2)" and a third "Hal (3)". The chosen name is recorded in the set by that same
            // call.
            for (var suffix = 2; !used.Add(candidate); suffix++) candidate = $"{cleaned} ({suffix})";
            return candidate;
        }

        /// <summary>
        /// Counts drawn semantic elements with an opacity value below 250 whose type does not
        /// contain "window". Models whose opacity array length differs from their element count are
        /// skipped entirely.
        /// </summary>
        void AddMaterialLosses()
        {
            var opaqueInBrowser = 0;
            foreach (var plan in _plans.Where(plan => plan.Source == ElementSource.Semantic))
            {
                var model = plan.Model;
                if (model.Opacity.Length != model.ElementCount) continue;
                for (var product = 0; product < model.ElementCount; product++)
                {
                    if (plan.NewIndex[product] < 0 || model.Opacity[product] >= 250) continue;
                    var type = model.Element(product)?.Type ?? "";
                    if (!type.Contains("window", StringComparison.OrdinalIgnoreCase)) opaqueInBrowser++;
                }
            }
            if (opaqueInBrowser > 0)
                _losses.Add($"{opaqueInBrowser.ToString("N0", Dutch)} doorzichtig(e) element(en), zoals glas in een vliesgevel, worden in de browser dicht getekend. Alleen ramen blijven doorzichtig.");
        }

        /// <summary>
        /// Converts the saved view state into scene terms for the browser. Plans are matched
        /// through their session model key; a key used twice keeps the last plan. Returns null when
        /// no view state exists, and then no "scene" object is written to the header at all.
        /// </summary>
        SceneMapping? MapWorkstand()
        {
            var snapshot = _scene.Workstand;
            if (snapshot is null)
            {
                if (!string.IsNullOrWhiteSpace(_scene.WorkstandWarning))
                    _losses.Add($"Camera, doorsnede en verborgen elementen gaan niet mee: {_scene.WorkstandWarning}.");
                return null;
            }

            if (!string.IsNullOrWhiteSpace(_scene.WorkstandWarning))
                _losses.Add($"Een deel van de werkstand ging niet mee: {_scene.WorkstandWarning}.");

            var mapping = new SceneMapping();
            var byKey = new Dictionary<string, ModelPlan>(StringComparer.Ordinal);
            foreach (var plan in _plans)
                if (!string.IsNullOrWhiteSpace(plan.Model.SessionModelKey)) byKey[plan.Model.SessionModelKey!] = plan;

            var camera = snapshot.Camera;
            // The camera is used only when the eye position and both angles are finite. Otherwise
            // the browser falls back to its own default view.
            if (camera is not null && camera.EyeWorld.Length >= 3 && camera.EyeWorld.Take(3).All(double.IsFinite) &&
                double.IsFinite(camera.Yaw) && double.IsFinite(camera.Pitch))
            {
                mapping.CameraPosition = ToScene(camera.EyeWorld);
                mapping.Yaw = camera.Yaw;
                mapping.Pitch = camera.Pitch;
                if (string.Equals(camera.Projection, "orthographic", StringComparison.OrdinalIgnoreCase))
                    _losses.Add("De orthografische weergave wordt in de browser een gewone perspectiefweergave.");
            }

            MapSection(snapshot.Section, mapping);

            // In the visibility bits, a set bit means visible. Element 10, for example, is bit 2
            // of byte 1 (bits are numbered from the least significant). Only cleared bits for
            // elements the plan knows become hidden keys.
            foreach (var modelState in snapshot.Models)
            {
                if (!byKey.TryGetValue(modelState.Key, out var plan)) continue;
                mapping.ModelVisible[plan] = modelState.ModelVisible;
                var bits = modelState.VisibilityBits;
                if (bits is not null)
                {
                    // Limited both by the plan's element count and by the number of bits present,
                    // so a short bit array hides nothing past its end.
                    var count = Math.Min(plan.SourceCount, bits.Length * 8);
                    for (var product = 0; product < count; product++)
                    {
                        if ((bits[product >> 3] & (1 << (product & 7))) != 0) continue;
                        var key = plan.WebKey(product);
                        // WebKey returns null for elements without drawn geometry. Hiding them
                        // would have no effect, so they are left out.
                        if (key is not null) mapping.Hidden.Add(key);
                    }
                }
            }

            if (snapshot.Selection is not null)
            {
                mapping.Selection = Resolve(snapshot.Selection, byKey);
                if (mapping.Selection is null)
                    _losses.Add("Het geselecteerde element heeft geen getekende geometrie en is in de browser niet geselecteerd.");
            }
            // De webselectie kent één actief element; meld het wanneer er meer geselecteerd zijn.
            var selectionCount = snapshot.SelectionSet?.Count ?? 0;
            // Only the count is reported here. The key sent to the browser is the single resolved
            // main selection above.
            if (selectionCount > 1)
                _losses.Add($"Je selectie bevat {selectionCount} elementen; in de browser is alleen het hoofdelement geselecteerd.");

            // A non-empty isolation set takes precedence. Without one, the single isolated element
            // is used if present.
            var isolationReferences = snapshot.IsolationSet is { Count: > 0 }
                ? snapshot.IsolationSet
                : snapshot.Isolation is null
                    ? new List<GalnetraElementReference>()
                    : [snapshot.Isolation];
            if (isolationReferences.Count > 0)
            {
                // References that cannot be resolved are dropped and duplicates removed. Isolation
                // is sent only if at least one key remains.
                var keys = isolationReferences
                    .Select(reference => Resolve(reference, byKey))
                    .Where(key => key is not null)
                    .Select(key => key!)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (keys.Count > 0) mapping.Isolation = keys;
                else _losses.Add("De isolatie ging niet mee: de geïsoleerde elementen hebben geen getekende geometrie.");
            }

            // Measurements with fewer than three coordinates or non-finite values are dropped
            // without a message.
            foreach (var measure in snapshot.Measurements ?? [])
            {
                if (measure.StartWorld.Length >= 3 && measure.EndWorld.Length >= 3 &&
                    measure.StartWorld.Take(3).All(double.IsFinite) && measure.EndWorld.Take(3).All(double.IsFinite))
                {
                    mapping.Measurements.Add((ToScene(measure.StartWorld), ToScene(measure.EndWorld), measure.Force3D));
                }
            }

            // Any colouring mode other than "material" adds a message. Known modes get a Dutch
            // label; unknown modes are shown as they are.
            if (snapshot.Color is not null && !string.Equals(snapshot.Color.Mode, "material", StringComparison.OrdinalIgnoreCase))
            {
                var label = snapshot.Color.Mode.ToLowerInvariant() switch
                {
                    "model" => "model",
                    "category" => "categorie",
                    "storey" => "verdieping",
                    "systemtype" => "systeemsoort",
                    _ => snapshot.Color.Mode
                };
                _losses.Add($"Inkleuren per {label} gaat niet mee; de browser toont de modelkleuren.");
            }

            return mapping;
        }

        /// <summary>
        /// Trusts the stored local index when it is in range and the reference either has no GUID
        /// or its GUID matches that element. Otherwise it searches by GUID. For example, index 5
        /// with GUID X, where element 5 now has GUID Y, falls back to the element whose GUID is X.
        /// Returns null when the model, the element or its geometry is missing.
        /// </summary>
        static string? Resolve(GalnetraElementReference reference, IReadOnlyDictionary<string, ModelPlan> byKey)
        {
            if (!byKey.TryGetValue(reference.ModelKey, out var plan)) return null;
            var productId = reference.LocalIndex;
            var hasExpectedGuid = productId >= 0 && productId < plan.SourceCount &&
                                  (string.IsNullOrEmpty(reference.Guid) ||
                                   string.Equals(plan.SourceGuid(productId), reference.Guid, StringComparison.Ordinal));
            if (!hasExpectedGuid) productId = plan.FindBySourceGuid(reference.Guid);
            return plan.WebKey(productId);
        }

        /// <summary>
        /// Turns the section state into one axis-aligned box in scene coordinates, clamped to the
        /// scene extents. Separate planes take precedence, then a single legacy plane, then a
        /// stored box. BoxOn and Box are set only when at least one face was actually applied.
        /// </summary>
        void MapSection(GalnetraSectionState? section, SceneMapping mapping)
        {
            if (section is null || !section.Active) return;
            var worldBox = SceneWorldBox();
            var box = (double[])worldBox.Clone();
            // Slot order is -x, +x, -y, +y, -z, +z. Slot / 2 gives the axis, and an even slot is
            // the minimum face of that axis.
            var names = new[] { "links", "rechts", "voor", "achter", "onder", "boven" };
            var planes = new List<(int Slot, double[] Point, double[] Normal)>();
            if (section.Planes is { Count: > 0 })
            {
                foreach (var plane in section.Planes)
                    if (plane.PointWorld.Length >= 3 && plane.Normal.Length >= 3)
                        planes.Add((plane.Slot, plane.PointWorld, plane.Normal));
            }
            else if (section.PlanePointWorld is { Length: >= 3 } point && section.PlaneNormal is { Length: >= 3 } normal)
            {
                planes.Add((SlotFromNormal(normal), point, normal));
            }

            var changed = false;
            if (planes.Count > 0)
            {
                foreach (var (slot, pointWorld, normalWorld) in planes)
                {
                    var labelName = slot is >= 0 and < 6 ? names[slot] : "onbekend";
                    var length = Math.Sqrt(normalWorld[0] * normalWorld[0] + normalWorld[1] * normalWorld[1] + normalWorld[2] * normalWorld[2]);
                    if (slot is < 0 or >= 6 || !double.IsFinite(length) || length < 1e-9 ||
                        !pointWorld.Take(3).All(double.IsFinite))
                    { _losses.Add($"Een doorsnedevlak ({labelName}) was ongeldig en gaat niet mee."); continue; }
                    var axis = slot / 2;
                    // A minimum face expects a normal pointing in the negative direction, so the
                    // sign flip makes a well-aligned plane give a cosine near 1. For example, a
                    // slot 0 normal of (-1, 0.1, 0) gives a cosine of about 0.995 and a tilt of
                    // about 5.7°, so the plane is snapped straight with a message.
                    var sign = slot % 2 == 0 ? -1.0 : 1.0;
                    var cosine = normalWorld[axis] / length * sign;
                    var tilt = Math.Acos(Math.Clamp(cosine, -1, 1)) * 180 / Math.PI;
                    // A cosine of zero or below means the normal faces away from the slot's
                    // direction, so the plane is dropped, whatever its tilt.
                    if (cosine <= 0 || tilt > MaxTiltDegreesApprox)
                    {
                        _losses.Add($"Het schuine doorsnedevlak ({labelName}, {tilt:0}°) gaat niet mee; de browser kent alleen rechte doorsneden.");
                        continue;
                    }
                    if (tilt > ExactTiltDegrees) _losses.Add($"Het schuine doorsnedevlak ({labelName}, {tilt:0}°) is in de browser recht gezet.");
                    // Only the coordinate along the slot's axis is kept, converted with the first
                    // model's scale and origin.
                    SetFace(box, worldBox, slot, pointWorld[axis] * _worldScale - _sceneOrigin[axis]);
                    changed = true;
                }
            }
            else if (section.BoxWorld.Length >= 6 && section.BoxWorld.Take(6).All(double.IsFinite))
            {
                // BoxWorld uses the same face order (x0, x1, y0, y1, z0, z1), so face / 2 picks
                // the origin component for each value.
                for (var face = 0; face < 6; face++)
                    SetFace(box, worldBox, face, section.BoxWorld[face] * _worldScale - _sceneOrigin[face / 2]);
                changed = true;
            }
            if (!changed) return;
            mapping.BoxOn = true;
            mapping.Box = box;
        }

        /// <summary>
        /// Writes one face of the section box after clamping it to the scene range on that axis.
        /// For example, with scene x range [0,10] and a box of x0=2, x1=4, setting x0 to 6 moves x1
        /// to 6 as well.
        /// </summary>
        static void SetFace(double[] box, double[] world, int face, double value)
        {
            var axis = face / 2;
            var sceneMin = world[axis * 2];
            var sceneMax = world[axis * 2 + 1];
            value = Math.Clamp(value, sceneMin, sceneMax);
            box[face] = value;
            // Houd de doos geldig: schuif het tegenoverliggende vlak van dezelfde as mee.
            if (box[axis * 2] > box[axis * 2 + 1])
            {
                if (face % 2 == 0) box[axis * 2 + 1] = box[axis * 2];
                else box[axis * 2] = box[axis * 2 + 1];
            }
        }

        /// <summary>
        /// Picks the axis with the largest absolute component; ties favour x, then y. The sign of
        /// that component then chooses the minimum or maximum face.
        /// </summary>
        static int SlotFromNormal(double[] normal)
        {
            var ax = Math.Abs(normal[0]);
            var ay = Math.Abs(normal[1]);
            var az = Math.Abs(normal[2]);
            if (ax >= ay && ax >= az) return normal[0] < 0 ? 0 : 1;
            if (ay >= az) return normal[1] < 0 ? 2 : 3;
            return normal[2] < 0 ? 4 : 5;
        }

        /// <summary>
        /// Union of all model bounding boxes in metres, relative to the scene origin. The layout is
        /// interleaved per axis (xmin, xmax, ymin, ...), which differs from the per-element bounds
        /// layout. Each model is shifted by the difference between its own web origin and the scene
        /// origin.
        /// </summary>
        double[] SceneWorldBox()
        {
            var box = new[] { double.MaxValue, double.MinValue, double.MaxValue, double.MinValue, double.MaxValue, double.MinValue };
            foreach (var plan in _plans)
                for (int axis = 0; axis < 3; axis++)
                {
                    var worldOffset = plan.WebOrigin[axis] - _sceneOrigin[axis];
                    box[axis * 2] = Math.Min(box[axis * 2], plan.Model.Min[axis] * plan.Scale + worldOffset);
                    box[axis * 2 + 1] = Math.Max(box[axis * 2 + 1], plan.Model.Max[axis] * plan.Scale + worldOffset);
                }
            return box;
        }

        /// <summary>
        /// For example, world (12000, 0, 3000) with scale 0.001 and scene origin (10, 0, 0) becomes
        /// (2, 0, 3).
        /// </summary>
        double[] ToScene(double[] world) =>
        [
            world[0] * _worldScale - _sceneOrigin[0],
            world[1] * _worldScale - _sceneOrigin[1],
            world[2] * _worldScale - _sceneOrigin[2],
        ];

        byte[] BuildHeader(SceneMapping? sceneMapping)
        {
            var headerBuffer = new ArrayBufferWriter<byte>(256 * 1024);
            var writerOptions = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var writer = new Utf8JsonWriter(headerBuffer, writerOptions))
            {
                writer.WriteStartObject();
                writer.WriteNumber("versie", WebFormatVersion);
                // ToString(3) gives major.minor.build of the running assembly, or "?" when it has
                // no version.
                writer.WriteString("herkomst", "BRIVATO Viewer desktop " + (typeof(WebShareExporter).Assembly.GetName().Version?.ToString(3) ?? "?"));
                writer.WriteStartArray("modellen");
                long blockOffset = 0;
                foreach (var plan in _plans)
                {
                    _ct.ThrowIfCancellationRequested();
                    WriteModel(writer, plan, sceneMapping, ref blockOffset);
                }
                writer.WriteEndArray();
                if (sceneMapping is not null) WriteScene(writer, sceneMapping);
                writer.WriteEndObject();
            }
            return headerBuffer.WrittenSpan.ToArray();
        }

        /// <summary>
        /// Writes one model entry: name, origin, bbox, geo, elements, meshes, visibility, and block
        /// references. The blocks are listed as pos, idx, inst, then the extra blocks.
        /// WriteContainer writes the data in exactly this order, so changing one without the other
        /// breaks every offset after it.
        /// </summary>
        void WriteModel(Utf8JsonWriter writer, ModelPlan plan, SceneMapping? sceneMapping, ref long offset)
        {
            var model = plan.Model;
            writer.WriteStartObject();
            writer.WriteString("naam", plan.WebName);
            writer.WriteStartArray("origin");
            foreach (var value in plan.WebOrigin) writer.WriteNumberValue(Finite(value));
            writer.WriteEndArray();
            writer.WriteStartObject("bbox");
            // The bbox comes from the model's stored min/max scaled to metres. PlanModel does not
            // change these fields when it scales the positions.
            WriteVector(writer, "min", model.Min, plan.Scale, false);
            WriteVector(writer, "max", model.Max, plan.Scale, false);
            writer.WriteEndObject();

            var header = plan.Header;
            if (header.TryGetProperty("geo", out var geo) && geo.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("geo");
                geo.WriteTo(writer);
            }
            else writer.WriteNull("geo");

            writer.WritePropertyName("elements");
            if (plan.Source == ElementSource.WebElements)
            {
                // Header elements are copied unchanged. That is why PlanModel kept every header
                // element and gave it its original index.
                header.GetProperty("elements").WriteTo(writer);
            }
            else
            {
                writer.WriteStartArray();
                // Walking source ids in ascending order writes elements in web index order,
                // because PlanModel gave out web indices in that same order.
                for (var productId = 0; productId < plan.SourceCount; productId++)
                {
                    var webIndex = plan.NewIndex[productId];
                    if (webIndex < 0) continue;
                    // The 0x0fff mask checks cancellation once every 4096 elements.
                    if ((webIndex & 0x0fff) == 0) _ct.ThrowIfCancellationRequested();
                    if (plan.Source == ElementSource.Semantic)
                        WriteSemanticElement(writer, plan, productId, webIndex);
                    else
                        WriteSyntheticElement(writer, plan, productId, webIndex);
                }
                writer.WriteEndArray();
            }

            writer.WriteStartArray("meshes");
            foreach (var mesh in model.Meshes)
            {
                writer.WriteStartObject();
                writer.WriteNumber("i", mesh.First);
                writer.WriteNumber("n", mesh.Count);
                writer.WriteNumber("f", mesh.InstFirst);
                writer.WriteNumber("c", mesh.InstCount);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            // A model counts as visible unless the view state explicitly hid it.
            var visible = sceneMapping is null ||
                          !sceneMapping.ModelVisible.TryGetValue(plan, out var modelVisible) || modelVisible;
            writer.WriteBoolean("zichtbaar", visible);
            writer.WriteStartObject("blok");
            WriteBlockRef(writer, "pos", (long)model.Pos.Length * sizeof(float), ref offset);
            WriteBlockRef(writer, "idx", (long)model.Idx.Length * sizeof(uint), ref offset);
            WriteBlockRef(writer, "inst", (long)model.Inst.Length * sizeof(float), ref offset);
            foreach (var (name, data) in plan.ExtraBlocks) WriteBlockRef(writer, name, data.Length, ref offset);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        /// <summary>
        /// Builds one browser element from semantic data: GUID, name, type, the storey and system
        /// type, and every property from the element's property-set JSON.
        /// </summary>
        void WriteSemanticElement(Utf8JsonWriter writer, ModelPlan plan, int productId, int webIndex)
        {
            var model = plan.Model;
            var element = model.Element(productId);
            // A blank type becomes "IfcProduct", and a blank name becomes the type.
            var type = string.IsNullOrWhiteSpace(element?.Type) ? "IfcProduct" : element.Type;
            var name = string.IsNullOrWhiteSpace(element?.Name) ? type : element.Name;
            var props = new List<KeyValuePair<string, string>>();
            var keys = new Dictionary<string, int>(StringComparer.Ordinal);
            // Empty values are skipped. A key that comes again replaces the earlier value but
            // keeps the key's first position in the output.
            void addProp(string key, string value)
            {
                if (string.IsNullOrEmpty(value)) return;
                if (keys.TryGetValue(key, out var existing)) props[existing] = new(key, value);
                else
                {
                    keys[key] = props.Count;
                    props.Add(new(key, value));
                }
            }

            // The element metadata holds nine ints per element; the third is the storey index.
            // Missing metadata or an out-of-range storey adds no storey properties.
            var storeyIndex = productId * 9 + 2 < model.EMeta.Length ? model.EMeta[productId * 9 + 2] : -1;
            if (storeyIndex >= 0 && storeyIndex < model.Storeys.Length)
            {
                var storey = model.Storeys[storeyIndex];
                addProp("Verdieping", storey.Name);
                // Storey elevations are scaled to metres and written with a decimal comma, for
                // example "3,2 m".
                var elevation = storey.Elevation * plan.Scale;
                if (double.IsFinite(elevation)) addProp("Verdiepingshoogte", MetresText(elevation) + " m");
            }
            var systeemSoort = model.SystemType(productId);
            addProp("Systeemsoort", systeemSoort);

            if (!string.IsNullOrEmpty(element?.PropsJson))
            {
                try
                {
                    // Property sets are objects with a name "n" and a property object "p". A set
                    // without a name is labelled "Eigenschappen". Values that are not strings are
                    // kept as their raw JSON text.
                    using var parsed = JsonDocument.Parse(element.PropsJson);
                    if (parsed.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var pset in parsed.RootElement.EnumerateArray())
                        {
                            if (pset.ValueKind != JsonValueKind.Object) continue;
                            var psetName = pset.TryGetProperty("n", out var nameElement) && nameElement.ValueKind == JsonValueKind.String
                                ? nameElement.GetString() ?? "Eigenschappen" : "Eigenschappen";
                            if (!pset.TryGetProperty("p", out var propertyValues) || propertyValues.ValueKind != JsonValueKind.Object) continue;
                            foreach (var property in propertyValues.EnumerateObject())
                            {
                                var value = property.Value.ValueKind == JsonValueKind.String
                                    ? property.Value.GetString() ?? ""
                                    : property.Value.GetRawText();
                                addProp(psetName + " · " + property.Name, value);
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                    _unreadableProps++;
                }
            }

            writer.WriteStartObject();
            writer.WriteString("guid", plan.WebGuid(productId));
            writer.WriteString("name", name);
            writer.WriteString("type", type);
            // "count" is always written as 0.
            writer.WriteNumber("count", 0);
            if (props.Count > 0)
            {
                writer.WriteStartObject("props");
                foreach (var property in props) writer.WriteString(property.Key, property.Value);
                writer.WriteEndObject();
            }
            if (systeemSoort.Length > 0) writer.WriteString("systeem", systeemSoort);
            WriteBounds(writer, plan, webIndex);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Placeholder for models without element data: a one-based name such as "Element 4", the
        /// generic type, and the element's box.
        /// </summary>
        static void WriteSyntheticElement(Utf8JsonWriter writer, ModelPlan plan, int productId, int webIndex)
        {
            writer.WriteStartObject();
            writer.WriteString("guid", plan.WebGuid(productId));
            writer.WriteString("name", "Element " + (productId + 1).ToString(CultureInfo.InvariantCulture));
            writer.WriteString("type", "IfcProduct");
            writer.WriteNumber("count", 0);
            WriteBounds(writer, plan, webIndex);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes the element's box rounded to millimetres. If the box is missing or any value is
        /// non-finite (an element no mesh reached), all six values are written as zeros.
        /// </summary>
        static void WriteBounds(Utf8JsonWriter writer, ModelPlan plan, int webIndex)
        {
            var offset = webIndex * 6;
            var valid = offset + 5 < plan.Bounds.Length &&
                        Enumerable.Range(offset, 6).All(i => float.IsFinite(plan.Bounds[i]));
            writer.WriteStartArray("lo");
            for (var i = 0; i < 3; i++) writer.WriteNumberValue(valid ? Math.Round(plan.Bounds[offset + i], 3) : 0);
            writer.WriteEndArray();
            writer.WriteStartArray("hi");
            for (var i = 0; i < 3; i++) writer.WriteNumberValue(valid ? Math.Round(plan.Bounds[offset + 3 + i], 3) : 0);
            writer.WriteEndArray();
        }

        /// <summary>
        /// Writes the "scene" object. "issues" is always an empty array. "selectie" and "isolatie"
        /// are written only when they were resolved.
        /// </summary>
        static void WriteScene(Utf8JsonWriter writer, SceneMapping scene)
        {
            writer.WriteStartObject("scene");
            if (scene.CameraPosition is not null)
            {
                writer.WriteStartObject("cam");
                writer.WriteStartArray("p");
                foreach (var value in scene.CameraPosition) writer.WriteNumberValue(Finite(value));
                writer.WriteEndArray();
                writer.WriteNumber("yaw", Finite(scene.Yaw));
                writer.WriteNumber("pitch", Finite(scene.Pitch));
                writer.WriteEndObject();
            }
            writer.WriteBoolean("boxOn", scene.BoxOn);
            if (scene.Box is not null)
            {
                writer.WriteStartObject("box");
                var names = new[] { "x0", "x1", "y0", "y1", "z0", "z1" };
                for (var i = 0; i < 6; i++) writer.WriteNumber(names[i], Finite(scene.Box[i]));
                writer.WriteEndObject();
            }
            else writer.WriteNull("box");
            writer.WriteStartArray("verborgen");
            foreach (var key in scene.Hidden) writer.WriteStringValue(key);
            writer.WriteEndArray();
            writer.WriteStartArray("maten");
            foreach (var measure in scene.Measurements)
            {
                writer.WriteStartObject();
                writer.WriteStartArray("a");
                foreach (var value in measure.A) writer.WriteNumberValue(Finite(value));
                writer.WriteEndArray();
                writer.WriteStartArray("b");
                foreach (var value in measure.B) writer.WriteNumberValue(Finite(value));
                writer.WriteEndArray();
                writer.WriteBoolean("force", measure.Force3D);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartArray("issues");
            writer.WriteEndArray();
            if (scene.Selection is not null) writer.WriteString("selectie", scene.Selection);
            if (scene.Isolation is not null)
            {
                writer.WriteStartArray("isolatie");
                foreach (var key in scene.Isolation) writer.WriteStringValue(key);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }

        (byte[] RawBytes, long UncompressedBytes) WriteContainer(byte[] header)
        {
            // Compresses the whole package in memory: the 12-byte prefix (magic, then the header
            // length as little-endian uint32), the header, then each model's pos, idx, inst and
            // extra blocks in header order. Returns the compressed bytes and the number of bytes
            // fed in before compression.
            using var output = new MemoryStream();
            long uncompressed = 0;
            // leaveOpen keeps the memory stream usable after the gzip stream is disposed, which
            // writes the final compressed bytes into it.
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
            {
                void bounded(ReadOnlySpan<byte> data)
                {
                    for (var cursor = 0; cursor < data.Length; cursor += CopyChunkBytes)
                    {
                        _ct.ThrowIfCancellationRequested();
                        var count = Math.Min(CopyChunkBytes, data.Length - cursor);
                        gzip.Write(data.Slice(cursor, count));
                        uncompressed += count;
                        // The output length only counts what the compressor has already pushed
                        // out. A package can still pass here and only go over the limit once its
                        // last bytes are written, which the check after disposal catches.
                        if (output.Length > _maxPackageBytes) throw new WebPackageTooLargeException(_maxPackageBytes);
                    }
                }
                var prefix = new byte[12];
                MagicBytes.CopyTo(prefix);
                BinaryPrimitives.WriteUInt32LittleEndian(prefix.AsSpan(8), (uint)header.Length);
                bounded(prefix);
                bounded(header);
                foreach (var plan in _plans)
                {
                    // The arrays are written as their raw in-memory bytes in the platform's byte
                    // order, without per-value conversion.
                    bounded(MemoryMarshal.AsBytes(plan.Model.Pos.AsSpan()));
                    bounded(MemoryMarshal.AsBytes(plan.Model.Idx.AsSpan()));
                    bounded(MemoryMarshal.AsBytes(plan.Model.Inst.AsSpan()));
                    foreach (var (_, data) in plan.ExtraBlocks) bounded(data);
                }
            }
            if (output.Length > _maxPackageBytes) throw new WebPackageTooLargeException(_maxPackageBytes);
            return (output.ToArray(), uncompressed);
        }

        /// <summary>
        /// Writes the current offset and the length, then advances the offset. For example, 3000
        /// position floats take offset 0 and length 12000, so the next block starts at 12000.
        /// </summary>
        static void WriteBlockRef(Utf8JsonWriter writer, string name, long length, ref long offset)
        {
            writer.WriteStartObject(name);
            writer.WriteNumber("o", offset);
            writer.WriteNumber("l", length);
            writer.WriteEndObject();
            offset += length;
        }

        /// <summary>
        /// Missing components become 0 before scaling. Non-finite results are written as 0.
        /// </summary>
        static void WriteVector(Utf8JsonWriter writer, string name, float[] values, double scale, bool round)
        {
            writer.WriteStartArray(name);
            for (var i = 0; i < 3; i++)
            {
                var value = (i < values.Length ? values[i] : 0) * scale;
                writer.WriteNumberValue(Finite(round ? Math.Round(value, 3) : value));
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// The per-model result of planning. PlanModel fills NewIndex and WebElementCount;
    /// ValidateMeshesAndComputeBounds fills Bounds. Mapping and header writing then read them.
    /// </summary>
    sealed class ModelPlan(
        SubModel model,
        JsonElement header,
        string webName,
        double scale,
        ElementSource source,
        int sourceCount,
        string[] webElementGuids)
    {
        /// <summary>
        /// The model origin converted to metres once, when the plan is created.
        /// </summary>
        readonly double[] _webOrigin =
        [
            model.Origin[0] * scale,
            model.Origin[1] * scale,
            model.Origin[2] * scale
        ];
        /// <summary>
        /// Built on first use by FindBySourceGuid and kept for later calls.
        /// </summary>
        Dictionary<string, int>? _bySourceGuid;
        public SubModel Model { get; } = model;
        public JsonElement Header { get; } = header;
        public string WebName { get; } = webName;
        public double Scale { get; } = scale;
        public ElementSource Source { get; } = source;
        public int SourceCount { get; } = sourceCount;
        /// <summary>
        /// One slot per source element: its web index, or -1 when the element has no drawn
        /// geometry.
        /// </summary>
        public int[] NewIndex { get; } = new int[sourceCount];
        public int WebElementCount { get; set; }
        public float[] Bounds { get; set; } = Array.Empty<float>();
        public double[] WebOrigin => _webOrigin;
        public string[] WebElementGuids { get; } = webElementGuids;
        public List<(string Name, byte[] Data)> ExtraBlocks { get; } = new();

        public string SourceGuid(int productId) => Source switch
        {
            ElementSource.Semantic => Model.ElementGuid(productId),
            ElementSource.WebElements => productId >= 0 && productId < WebElementGuids.Length ? WebElementGuids[productId] : "",
            _ => ""
        };

        /// <summary>
        /// Falls back to the model's entity label when it is positive, and otherwise to "p" plus
        /// the source id. For example, element 7 with no GUID and label 0 becomes "p7".
        /// </summary>
        public string WebGuid(int productId)
        {
            var guid = SourceGuid(productId);
            if (guid.Length > 0) return guid;
            var entity = Model.SourceEntityLabel(productId);
            return entity > 0 ? entity.ToString(CultureInfo.InvariantCulture) : "p" + productId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// When several elements share a GUID, TryAdd keeps the first one, so a lookup returns the
        /// lowest matching source id.
        /// </summary>
        public int FindBySourceGuid(string? guid)
        {
            if (string.IsNullOrEmpty(guid)) return -1;
            if (_bySourceGuid is null)
            {
                _bySourceGuid = new Dictionary<string, int>(SourceCount, StringComparer.Ordinal);
                for (var product = 0; product < SourceCount; product++)
                {
                    var productGuid = SourceGuid(product);
                    if (productGuid.Length > 0) _bySourceGuid.TryAdd(productGuid, product);
                }
            }
            return _bySourceGuid.TryGetValue(guid, out var local) ? local : -1;
        }

        /// <summary>
        /// A key of the form "WebName|guid", such as "Hal|p7". Null for ids out of range and for
        /// elements dropped from the package.
        /// </summary>
        public string? WebKey(int productId) =>
            productId < 0 || productId >= SourceCount || NewIndex[productId] < 0 ? null : WebName + "|" + WebGuid(productId);
    }

    /// <summary>
    /// View state translated into scene coordinates and element keys, ready for WriteScene.
    /// </summary>
    sealed class SceneMapping
    {
        public double[]? CameraPosition;
        public double Yaw;
        public double Pitch;
        public bool BoxOn;
        public double[]? Box;
        public string? Selection;
        public List<string>? Isolation;
        public readonly List<string> Hidden = new();
        public readonly List<(double[] A, double[] B, bool Force3D)> Measurements = new();
        public readonly Dictionary<ModelPlan, bool> ModelVisible = new();
    }

    enum ElementSource { Semantic, WebElements, Synthetic }

    /// <summary>
    /// Rounds to millimetres and writes a decimal comma. For example, 3.14159 becomes "3,142". A
    /// value such as -0.0002 rounds to negative zero and is set to 0, so "-0" is never written.
    /// </summary>
    static string MetresText(double metres)
    {
        var rounded = Math.Round(metres, 3);
        if (Math.Abs(rounded) < 0.5e-3) rounded = 0;
        return rounded.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
    }
    /// <summary>
    /// JSON numbers cannot represent NaN or infinity, so such values are written as 0.
    /// </summary>
    static double Finite(double value) => double.IsFinite(value) ? value : 0;
    static string TempDirectory()
    {
        // Creates the folder if it is missing. Both the session file and decompressed copies are
        // placed here.
        var path = Path.Combine(Path.GetTempPath(), "BRIVATO Viewer", "share");
        Directory.CreateDirectory(path);
        return path;
    }
    static void TryDelete(string path)
    {
        // Cleanup ignores IO and access errors, so a file that cannot be deleted never replaces
        // the exception that is already being thrown.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // Accept a raw file or a GZip file; a GZip file is decompressed to a temp file.
    static string EnsureRawContainer(string path, out string? tempPath)
    {
        tempPath = null;
        var magic = new byte[8];
        using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Twelve bytes is the smallest valid raw container: the magic plus the header length.
            if (source.Length < 12) throw new InvalidDataException("Dit is geen BRIVATO-modelbestand (bestand is te klein).");
            source.ReadExactly(magic);
        }
        if (MagicBytes.SequenceEqual(magic)) return path;
        // 0x1f 0x8b is the gzip signature. Anything that is neither a raw container nor gzip is
        // rejected.
        if (magic[0] != 0x1f || magic[1] != 0x8b)
            throw new InvalidDataException("Dit is geen BRIVATO-modelbestand (magic ontbreekt).");

        var temp = Path.Combine(TempDirectory(), Guid.NewGuid().ToString("N") + ".raw.galnetra");
        // Set before decompression starts, so the caller can still delete a partly written copy if
        // decompression fails.
        tempPath = temp;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1 << 20, FileOptions.SequentialScan);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        // CreateNew fails instead of overwriting if the file already exists; the GUID name makes a
        // clash unlikely.
        using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            1 << 20, FileOptions.SequentialScan);
        gzip.CopyTo(output, 1 << 20);
        return temp;
    }

    /// <summary>
    /// The header length must be positive and fit within the file. The returned basis is 12 plus
    /// that length, so a 1000-byte header puts the block data at byte 1012.
    /// </summary>
    static (byte[] Header, int Basis) ReadHeaderBytes(string rawPath)
    {
        using var file = new FileStream(rawPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var prefix = new byte[12];
        file.ReadExactly(prefix);
        if (!MagicBytes.SequenceEqual(prefix.AsSpan(0, 8)))
            throw new InvalidDataException("Dit is geen BRIVATO-modelbestand (magic ontbreekt).");
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(8));
        if (length <= 0 || 12L + length > file.Length)
            throw new InvalidDataException("Corrupt BRIVATO-modelbestand: kop-lengte is ongeldig.");
        var header = new byte[length];
        file.ReadExactly(header);
        return (header, 12 + length);
    }
}
