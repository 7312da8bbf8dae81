/*
 * Decodes a .brivato container into a scene of one or more sub-models placed in one shared
 * coordinate space. The container is the 8-byte magic, a little-endian int32 header length, a
 * UTF-8 JSON header, and then a binary data area. Load and LoadFromBytes tell plain input from
 * gzip input. Gzip is expanded under a size cap into a delete-on-close temporary file, and both
 * paths end in LoadCore, which reads through a small random-access data source. LoadCore parses
 * the header and, for each model, pulls binary blocks by offset and length relative to the end of
 * the header; it then derives element counts, glass flags and opacity, checks the v4 product/draw
 * contract, rescales older geometry to millimetres and grows a scene bounding box relative to the
 * first model's origin. An optional saved workstand is then checked against the decoded models,
 * and its problems become a warning rather than a load failure.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorviTix;

/// Gedecodeerde .brivato-scène (schema v2-v4): één of meer modellen in een gedeelde ruimte.
/// Oudere v2/v3-geometrie wordt waar nodig naar de millimeterschaal van de viewer geschaald.
/// v3 voegt per-element metadata toe; v4 voegt bronlabels, draw-aantallen per product en
/// opacity per draw toe, met een verplichte millimeter-geometrieschaal.
public sealed class BrivatoScene
{
    /// <summary>
    /// Models are kept in header order; the first one's origin becomes SceneOrigin, and every later
    /// model is placed relative to it.
    /// </summary>
    public readonly List<SubModel> Models = new();
    /// <summary>
    /// Copied from the first model's origin in LoadCore, after any legacy scaling; it stays all
    /// zero when the header lists no models.
    /// </summary>
    public double[] SceneOrigin = new double[3];   // float64: wereldruimte kan meters ver weg liggen
    /// <summary>
    /// Starts inverted so that the first Math.Min/Math.Max in LoadCore replaces it; with zero
    /// models Min and Max keep these extremes.
    /// </summary>
    public float[] Min = { float.MaxValue, float.MaxValue, float.MaxValue };
    public float[] Max = { float.MinValue, float.MinValue, float.MinValue };

    /// Optionele opgeslagen werkstand.
    public GalnetraWorkstand? Workstand { get; private set; }

    /// Hoe de container is geladen (strategie en groottes).
    public GalnetraLoadDiagnostics LoadDiagnostics { get; private set; } =
        new GalnetraLoadDiagnostics("Unknown", 0, 0);

    /// <summary>
    /// Null when the workstand was absent or read without problems; otherwise a message from
    /// ReadWorkstand, set both when the whole workstand was rejected and when only some models'
    /// visibility blocks failed.
    /// </summary>
    public string? WorkstandWarning { get; private set; }

    /// <summary>
    /// The header length is checked against this limit (256 MiB, or 268,435,456 bytes) before the
    /// header buffer is allocated.
    /// </summary>
    private const int MaxHeaderBytes = 256 * 1024 * 1024;
    /// <summary>
    /// One cap, int.MaxValue bytes, applies to plain files, to gzip output as it is written, to
    /// visibility bitset sizes and to block extents in GeometryDataEnd.
    /// </summary>
    private const long MaxExpandedContainerBytes = int.MaxValue;

    /// <summary>
    /// The u8 literal yields a span over static data, so comparing against the magic allocates
    /// nothing.
    /// </summary>
    private static ReadOnlySpan<byte> MagicBytes => "BRIVATO1"u8;

    /// Leest een .brivato bestand van schijf. Zowel plain als gzip-gecomprimeerd
    /// worden herkend.
    public static BrivatoScene Load(string path)
    {
        // The file is opened read-only with shared read access, a 1 MiB buffer and a
        // sequential-scan hint; it is disposed when Load returns, after LoadCore has copied every
        // block it needs into arrays.
        using var input = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, options: FileOptions.SequentialScan);
        // The on-disk length is passed as containerBytes, and it ends up only in LoadDiagnostics.
        return LoadFromStream(input, input.Length);
    }

    /// Decodeert een in-memory container inclusief het gzip-/uitpakgedrag.
    public static BrivatoScene LoadFromBytes(byte[] raw)
    {
        // Plain bytes are read in place with no copy; ByteArrayDataSource keeps a reference to
        // this array for the duration of LoadCore.
        ArgumentNullException.ThrowIfNull(raw);
        // Plaintext wordt direct uit de array gelezen; gzip wordt eerst naar een tijdelijk bestand uitgepakt.
        if (HasMagic(raw))
            return LoadCore(
                new ByteArrayDataSource(raw), "ByteArray", raw.Length, raw.Length);
        // Unlike LoadFromStream, there is no explicit gzip-signature check here: any bytes without
        // the magic are handed straight to the decompressor.
        using var memory = new MemoryStream(raw, writable: false);
        return LoadCompressed(memory, raw.Length);
    }

    private static BrivatoScene LoadFromStream(Stream input, long containerBytes)
    {
        // Eight bytes are enough to test for the full magic, and the first two of them for the
        // gzip signature.
        Span<byte> prefix = stackalloc byte[8];
        // The stream's Length and Position are used directly, so it must be seekable.
        if (input.Length < prefix.Length)
            throw new InvalidDataException(
                "Dit is geen BRIVATO-modelbestand (bestand is te klein).");
        // Rewinding both before and after the probe matters because GZipStream reads from the
        // current position; the plain path reads by absolute offset anyway.
        input.Position = 0;
        input.ReadExactly(prefix);
        input.Position = 0;
        if (HasMagic(prefix))
        {
            // Plain files above the cap are rejected before any block is read, using the same
            // limit that the gzip path applies to its expanded output.
            if (input.Length > MaxExpandedContainerBytes)
                throw ExpandedSizeException(input.Length);
            // The plain path never loads the whole file into memory; each block is fetched by
            // seeking in the open file stream.
            return LoadCore(
                new StreamDataSource(input), "FileStream", containerBytes, input.Length);
        }
        // Geen magic: alleen een gzip-header (1f 8b) wordt nog geaccepteerd.
        if (prefix[0] != 0x1f || prefix[1] != 0x8b)
            throw new InvalidDataException(
                "Dit is geen BRIVATO-modelbestand (magic ontbreekt).");
        // Only input that starts with the gzip signature reaches this point; anything else has
        // already thrown.
        return LoadCompressed(input, containerBytes);
    }

    /// <summary>
    /// The compressed size goes into diagnostics as containerBytes, and the size of the expanded
    /// temporary file goes in as expandedBytes.
    /// </summary>
    private static BrivatoScene LoadCompressed(Stream input, long containerBytes)
    {
        // DeleteOnClose ruimt het tijdelijke bestand ook bij exceptions op, zonder dat de
        // GZipStream-uitvoer volledig in RAM wordt gekopieerd.
        string tempPath = Path.Combine(
            Path.GetTempPath(), $"brivato-viewer-{Guid.NewGuid():N}.galnetra");
        using FileStream expanded = new(
            tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
            bufferSize: 1024 * 1024, options: FileOptions.DeleteOnClose);
        // leaveOpen lets the caller's using block own the input stream; disposing the GZipStream
        // here ends decompression before LoadCore starts reading.
        using (GZipStream gzip = new(input, CompressionMode.Decompress, leaveOpen: true))
            CopyBounded(gzip, expanded);              // uitgepakte grootte begrensd
        // Flush pushes the FileStream buffer to disk so that Length and later reads see every
        // byte; the position is reset so that it starts at offset 0.
        expanded.Flush();
        expanded.Position = 0;
        // LoadCore runs while the temporary file is still open; the file is removed when the using
        // scope ends, which is after LoadCore has returned or thrown.
        return LoadCore(new StreamDataSource(expanded), "GzipTempFile", containerBytes, expanded.Length);
    }

    /// <summary>
    /// Copies in 1 MiB chunks and throws as soon as the running total passes
    /// MaxExpandedContainerBytes, so a small archive that expands hugely is stopped partway.
    /// </summary>
    private static void CopyBounded(Stream source, Stream destination)
    {
        // Kopieert met een vaste buffer en breekt af zodra de uitgepakte grootte de
        // veilige productgrens overschrijdt.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        // The total is a long, and the addition below is checked, so the running size cannot wrap
        // around without notice.
        long total = 0;
        try
        {
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The limit is tested before the write, so the chunk that pushes the total past
                // 2,147,483,647 bytes is discarded rather than written.
                total = checked(total + read);
                if (total > MaxExpandedContainerBytes)
                    throw ExpandedSizeException(total);
                destination.Write(buffer, 0, read);
            }
        }
        finally
        {
            // The pooled buffer is given back even when the size exception or a read failure
            // leaves the loop early.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Sizes are shown in MB (bytes divided by 1,048,576, with thousands grouping and no decimals),
    /// so the cap prints as 2,048 MB.
    /// </summary>
    private static InvalidDataException ExpandedSizeException(long bytes) =>
        new($"BRIVATO-modelbestand is uitgepakt {bytes / 1_048_576.0:N0} MB. " +
            $"De veilige productgrens is {MaxExpandedContainerBytes / 1_048_576.0:N0} MB; " +
            "splits de federatie of heropen de bron-IFC's afzonderlijk.");

    /// <summary>
    /// The shared decoder for every entry point; strategy, containerBytes and expandedBytes are
    /// used only to build LoadDiagnostics.
    /// </summary>
    private static BrivatoScene LoadCore(
        IGalnetraDataSource data, string strategy, long containerBytes, long expandedBytes)
    {
        // Twelve bytes cover the 8-byte magic plus the 4-byte header length.
        Span<byte> header = stackalloc byte[12];
        if (data.Length < header.Length)
            throw new InvalidDataException(
                "Dit is geen BRIVATO-modelbestand (bestand is te klein).");
        data.ReadExactly(0, header);
        if (!HasMagic(header))
            throw new InvalidDataException(
                "Dit is geen BRIVATO-modelbestand (magic ontbreekt).");

        // Example: bytes 00 10 00 00 at offsets 8 to 11 give 4096, so the JSON occupies bytes 12
        // to 4107 and basis becomes 4108.
        int jsonLen = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        // 12L forces long arithmetic, so a header length near int.MaxValue cannot overflow the
        // bounds test.
        if (jsonLen < 0 || jsonLen > MaxHeaderBytes || 12L + jsonLen > data.Length)
            throw new InvalidDataException(
                "Corrupt BRIVATO-modelbestand: kop-lengte is ongeldig of onredelijk groot.");
        var jsonBuf = new byte[jsonLen];
        data.ReadExactly(12, jsonBuf);                // kop buiten het datablok
        string json = Encoding.UTF8.GetString(jsonBuf);
        // Every block offset "o" in the header counts from this position, not from the start of
        // the file.
        int basis = 12 + jsonLen;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing "versie" counts as version 1 and is rejected just below; a non-integer value
        // makes GetInt32 throw.
        int version = root.TryGetProperty("versie", out var vProp) ? vProp.GetInt32() : 1;
        if (version < 2)
            throw new NotSupportedException("Alleen .brivato versie 2+ (meerdere modellen) wordt hier gelezen.");
        // Alleen versies 2 t/m 4 worden gelezen; nieuwere versies zouden met v4-aannames
        // worden geïnterpreteerd.
        if (version > 4)
            throw new NotSupportedException(
                $"BRIVATO-modelversie {version} is nieuwer dan deze viewer ondersteunt.");
        // The scene is created only after the version checks, so a rejected file never produces
        // partial diagnostics.
        var scene = new BrivatoScene
        {
            LoadDiagnostics = new GalnetraLoadDiagnostics(strategy, containerBytes, expandedBytes)
        };

        // GetProperty throws when "modellen" is missing, and EnumerateArray throws when it is not
        // an array; a valid but empty array yields a scene with no models.
        var modellen = root.GetProperty("modellen");
        bool first = true;
        foreach (var m in modellen.EnumerateArray())
        {
            // A units block that is present but not in the v4 millimetre form is an error; it is
            // never quietly treated as legacy geometry.
            if (m.TryGetProperty("units", out _) && !HasV4Units(m))
                throw new InvalidDataException(
                    $"Model ‘{Str(m, "naam")}’ heeft een ongeldig eenhedenblok (verwacht: geometrie in millimeters).");
            // With valid v4 units the model counts as v4 (version is at most 4 here, so Math.Max
            // gives 4); without them it counts as 3 at most, so a model in a v4 file that has no
            // units block is decoded and scaled as legacy v3.
            int modelVersion = HasV4Units(m) ? Math.Max(4, version) : Math.Min(version, 3);
            var sm = new SubModel
            {
                // Per-model v4-metadata is authoritatief; het outer hoofdversienummer
                // mag de metadata niet ongedaan maken bij mengversies.
                FormatVersion = modelVersion,
                Name = Str(m, "naam"),
                SessionModelKey = Str(m, "sessionModelKey"),
                Origin = VecD(m, "origin")
            };
            // The bounding box is in model-local units; without it, Min and Max keep whatever
            // SubModel starts with.
            if (m.TryGetProperty("bbox", out var b) && b.ValueKind == JsonValueKind.Object)
            { sm.Min = Vec3(b, "min"); sm.Max = Vec3(b, "max"); }

            if (m.TryGetProperty("blok", out var bk) && bk.ValueKind == JsonValueKind.Object)
            {
                // Normals are read after positions because their expected size depends on the
                // vertex count, Pos.Length / 3.
                sm.Pos = ReadFloats(data, basis, bk, "pos");
                sm.Nrm = ReadNormals(data, basis, bk, sm.Pos.Length / 3);
                // Inst is read as raw floats; the legacy scaling and the v4 checks both treat it
                // as 16-float records.
                sm.Idx = ReadUints(data, basis, bk, "idx");
                sm.Inst = ReadFloats(data, basis, bk, "inst");
            }
            if (m.TryGetProperty("meshes", out var ms) && ms.ValueKind == JsonValueKind.Array)
                foreach (var e in ms.EnumerateArray())
                {
                    // Header keys: i is the first index, n the index count, f the first instance
                    // and c the instance count; a missing key gives 0.
                    var r = new MeshRange
                    {
                        First = Int(e, "i"), Count = Int(e, "n"),
                        InstFirst = Int(e, "f"), InstCount = Int(e, "c")
                    };
                    // A range with no indices or no instances is dropped here, so it never reaches
                    // the range checks in ValidateProductDrawContract.
                    if (r.Count > 0 && r.InstCount > 0)        // alleen volledige, dispatchbare batches
                        sm.Meshes.Add(r);
                }

            sm.Types = ReadStrings(m, "types");
            sm.Cats = ReadStrings(m, "cats");
            // Storey names and elevations come back as tuples, and the optional world Z values
            // come back in a parallel array with the same length.
            sm.Storeys = ReadStoreys(m, "storeys", out sm.StoreyWorldElevations);
            sm.SystemTypes = ReadStrings(m, "systemTypes");
            sm.ConversionWarnings = ReadStrings(m, "conversionWarnings");
            // An empty or whitespace warning makes the whole load fail, and so does an empty
            // display note below.
            if (sm.ConversionWarnings.Any(string.IsNullOrWhiteSpace))
                throw new InvalidDataException("GALNETRA-conversiewaarschuwing is leeg of ongeldig.");
            sm.DisplayNotes = ReadStrings(m, "displayNotes");
            if (sm.DisplayNotes.Any(string.IsNullOrWhiteSpace))
                throw new InvalidDataException("GALNETRA-weergavenotitie is leeg of ongeldig.");
            // Geo and engine data are optional and never throw on bad values; a field that fails
            // its checks becomes null.
            sm.Geo = ReadGeo(m);
            sm.Engine = ReadEngine(m);
            // The blok object is looked up again here; the metadata blocks come from the same
            // object as the geometry blocks.
            if (m.TryGetProperty("blok", out var blokElt) &&
                blokElt.ValueKind == JsonValueKind.Object)
            {
                // v3 per-element metadata: emeta (int32 X 9 per element), estr (utf-8),
                // eprops (utf-8 JSON-array per element).
                sm.EMeta = ReadInts(data, basis, blokElt, "emeta");
                sm.EStr = ReadRaw(data, basis, blokElt, "estr");
                sm.EProps = ReadRaw(data, basis, blokElt, "eprops");
                // esystem is read only when it is an object; otherwise ElementSystemTypes keeps
                // the value SubModel started with.
                if (blokElt.TryGetProperty("esystem", out var esystem) &&
                    esystem.ValueKind == JsonValueKind.Object)
                    sm.ElementSystemTypes = ReadInts(data, basis, blokElt, "esystem");
                // plabel and pdraw are read only for v4 models; a v3 model ignores them even when
                // they are present.
                if (modelVersion >= 4)
                {
                    sm.SourceEntityLabels = ReadInts(data, basis, blokElt, "plabel");
                    sm.ProductDrawCounts = ReadInts(data, basis, blokElt, "pdraw");
                }
            }
            // The element count comes from the binary emeta table first, then from a JSON elements
            // list, and otherwise from the instance count.
            if (sm.EMeta.Length >= 9)           // eigenlijke 9x int32 per-element-tabellengte
            {
                // Example: an emeta block of 108 bytes gives 27 ints, so 3 elements; 28 ints would
                // throw here.
                if (sm.EMeta.Length % 9 != 0)
                    throw new InvalidDataException(
                        "GALNETRA-productmetadata heeft geen volledige 9×int32-records.");
                sm.ElementCount = sm.EMeta.Length / 9;
                sm.Glass = new bool[sm.ElementCount];
                for (int element = 0; element < sm.ElementCount; element++)
                {
                    // A type index outside Types gives an empty name, so that element is not
                    // marked as glass.
                    int typeIndex = sm.EMeta[element * 9];
                    string type = (typeIndex >= 0 && typeIndex < sm.Types.Length)
                        ? sm.Types[typeIndex] : "";
                    // Glass here is a name heuristic: any type containing "window", in any letter
                    // case, is flagged; a valid alpha block later overrides it.
                    sm.Glass[element] = type.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            else if (m.TryGetProperty("elements", out var meElts) && meElts.ValueKind == JsonValueKind.Array)
            {
                // The JSON list gives both the count and, through each entry's "type" string, the
                // same window heuristic as the binary path.
                sm.ElementCount = meElts.GetArrayLength();
                sm.Glass = new bool[sm.ElementCount];
                int ei = 0;
                foreach (var e in meElts.EnumerateArray())
                {
                    if (ei >= sm.ElementCount) break;
                    string typeName = e.TryGetProperty("type", out var ty)
                        && ty.ValueKind == JsonValueKind.String ? ty.GetString() ?? "" : "";
                    sm.Glass[ei] = typeName.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0;
                    ei++;
                }
            }
            else
                sm.ElementCount = sm.InstanceCount;    // geen metadata: val terug op 1 element per instantie
            // System types are checked only when either table is present: there must be one index
            // per element, names must be non-empty and unique ignoring case, and every index must
            // be -1 or fall inside the table.
            if (sm.SystemTypes.Length > 0 || sm.ElementSystemTypes.Length > 0)
            {
                if (sm.ElementSystemTypes.Length != sm.ElementCount)
                    throw new InvalidDataException(
                        "GALNETRA-systeemtype-index is niet parallel aan de producttabel.");
                if (sm.SystemTypes.Any(string.IsNullOrWhiteSpace) ||
                    sm.SystemTypes.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                    sm.SystemTypes.Length)
                    throw new InvalidDataException(
                        "GALNETRA-systeemtype-tabel bevat lege of dubbele namen.");
                // Example: with 3 system type names, the indices -1, 0, 1 and 2 pass, and 3 or -2
                // throws.
                if (sm.ElementSystemTypes.Any(index => index < -1 || index >= sm.SystemTypes.Length))
                    throw new InvalidDataException(
                        "GALNETRA-systeemtype-index verwijst buiten de lookup-tabel.");
            }
            if (m.TryGetProperty("blok", out var optBlok) &&
                optBlok.ValueKind == JsonValueKind.Object)
            {
                // The alpha block is optional for v2/v3 and required for v4, and its length must
                // equal ElementCount.
                sm.Opacity = ReadOpacity(
                    data, basis, optBlok, "alpha", sm.ElementCount, modelVersion >= 4);
                // ialpha holds one opacity byte per draw record, so its length must equal
                // InstanceCount.
                if (modelVersion >= 4)
                    sm.DrawOpacity = ReadOpacity(
                        data, basis, optBlok, "ialpha", sm.InstanceCount, required: true);
            }
            else if (modelVersion >= 4)
            {
                // A v4 model with no blok object fails here, before the v4 units checks below.
                throw new InvalidDataException(
                    "GALNETRA v4 mist de verplichte product/draw-blokken.");
            }
            // Glass is reallocated when no table produced it or when its length disagrees with
            // ElementCount, which leaves every element non-glass.
            if (sm.Glass.Length != sm.ElementCount)
                sm.Glass = new bool[sm.ElementCount];
            // A valid alpha block decides glass on its own: a value below 250 means glass, so 200
            // is glass and 250 is not.
            if (sm.Opacity.Length == sm.ElementCount)
            {
                // Een geldig alpha-blok bepaalt welke elementen als glas gelden.
                for (int element = 0; element < sm.ElementCount; element++)
                    sm.Glass[element] = sm.Opacity[element] < 250;
            }
            else
            {
                // Without usable alpha, opacity is built from the glass flags, so after this
                // branch Opacity always has exactly ElementCount entries.
                sm.Opacity = new byte[sm.ElementCount];
                // Legacy-fallback: glas krijgt opacity 71 (≈28%), de rest is opaak.
                for (int element = 0; element < sm.ElementCount; element++)
                    sm.Opacity[element] = sm.Glass[element] ? (byte)71 : (byte)255;
            }
            // v4 needs both unit factors: the source factor must be finite and positive, and the
            // geometry factor must equal 0.001 within 1e-12; TryGetDouble writes each one straight
            // into the SubModel field.
            if (modelVersion >= 4)
            {
                if (!m.TryGetProperty("units", out var units) ||
                    units.ValueKind != JsonValueKind.Object ||
                    !units.TryGetProperty("sourceLengthToMetres", out var sourceFactor) ||
                    !sourceFactor.TryGetDouble(out sm.SourceLengthToMetres) ||
                    !units.TryGetProperty("geometryScaleToMetres", out var geometryFactor) ||
                    !geometryFactor.TryGetDouble(out sm.GeometryScaleToMetres) ||
                    !double.IsFinite(sm.SourceLengthToMetres) || sm.SourceLengthToMetres <= 0 ||
                    !double.IsFinite(sm.GeometryScaleToMetres) ||
                    Math.Abs(sm.GeometryScaleToMetres - 0.001)
                        > 1e-12)
                    throw new InvalidDataException(
                        "GALNETRA v4 mist een geldige bron- of millimeter-geometrieschaal.");
                // The contract check runs only after Opacity is filled, because it compares the
                // length of Opacity against ElementCount.
                ValidateProductDrawContract(sm);
            }
            // Both identity results come from element metadata, which the legacy scaling below
            // does not touch.
            sm.IdentityDiagnostics = ComputeIdentityDiagnostics(sm);
            sm.GuidDigest = ComputeGuidDigest(sm);
            if (modelVersion < 4)
            {
                // For v2/v3 only, the scale is estimated and the geometry multiplied in place,
                // before the offset and bounds are worked out, so the scene ends up in
                // millimetres.
                sm.LegacyMillimetresPerUnit = LegacyMillimetresPerUnit(m, sm);
                if (sm.LegacyMillimetresPerUnit != 1) ScaleLegacyGeometry(sm, sm.LegacyMillimetresPerUnit);
            }

            // Clone gives SceneOrigin its own array, separate from the first model's Origin.
            if (first) { scene.SceneOrigin = (double[])sm.Origin.Clone(); first = false; }
            // localPos + (ownOrigin - sceneOrigin) = localPos + (world - scene).
            for (int i = 0; i < 3; i++)
                sm.Offset[i] = (float)(sm.Origin[i] - scene.SceneOrigin[i]);

            // Example: with a first origin of (1000, 0, 0) and a second of (1500, 0, 0), the
            // offset is 500 on x, so a second-model Max.x of 200 widens the scene to 700.
            for (int i = 0; i < 3; i++)
            {
                scene.Min[i] = Math.Min(scene.Min[i], sm.Min[i] + sm.Offset[i]);
                scene.Max[i] = Math.Max(scene.Max[i], sm.Max[i] + sm.Offset[i]);
            }
            scene.Models.Add(sm);
        }
        // The workstand is decoded only after every model is built, because it is matched against
        // their keys, element counts and GUID digests.
        if (root.TryGetProperty("werkstand", out var workstand))
        {
            var result = ReadWorkstand(workstand, root, scene.Models, data, basis);
            scene.Workstand = result.Item1;
            scene.WorkstandWarning = result.Item2;
            // Only the first model's legacy scale is applied to the workstand, and coordinates
            // already marked "mm" are left unchanged.
            double scale = scene.Models.Count > 0 ? scene.Models[0].LegacyMillimetresPerUnit : 1;
            if (scene.Workstand is not null && scale != 1 &&
                !string.Equals(scene.Workstand.CoordinateUnit, "mm", StringComparison.Ordinal))
                ScaleLegacyWorkstand(scene.Workstand, scale);
        }
        return scene;
    }

    /// <summary>
    /// Only the first eight bytes are compared, so longer inputs such as the 12-byte header also
    /// match.
    /// </summary>
    private static bool HasMagic(ReadOnlySpan<byte> bytes)
        => bytes.Length >= MagicBytes.Length
           && bytes[..MagicBytes.Length].SequenceEqual(MagicBytes);

    /// <summary>
    /// The offset and length are in bytes from basis, and the length must be a multiple of 4. The
    /// bytes are copied straight into the float array, so they are read in the host's byte order.
    /// Example: o=0 and l=36 give 9 floats, which is 3 vertices.
    /// </summary>
    private static float[] ReadFloats(IGalnetraDataSource data, int basis, JsonElement blok, string naam)
    {
        if (!blok.TryGetProperty(naam, out var n)) return Array.Empty<float>();
        int offset = n.GetProperty("o").GetInt32();
        int length = n.GetProperty("l").GetInt32();
        // Casting basis to long keeps basis + offset + length from overflowing int before it is
        // compared with the data length.
        if (offset < 0 || length < 0 || length % 4 != 0 || (long)basis + offset + length > data.Length)
            throw new InvalidDataException($"Blok '{naam}' verwijst buiten het bestand (corrupt .galnetra).");
        var floats = new float[length / 4];
        data.ReadExactly(basis + (long)offset, MemoryMarshal.AsBytes<float>(floats.AsSpan()));
        return floats;
    }

    /// <summary>
    /// The same layout and checks as ReadFloats, but the values are read as unsigned 32-bit
    /// indices.
    /// </summary>
    private static uint[] ReadUints(IGalnetraDataSource data, int basis, JsonElement blok, string naam)
    {
        if (!blok.TryGetProperty(naam, out var n)) return Array.Empty<uint>();
        int offset = n.GetProperty("o").GetInt32();
        int length = n.GetProperty("l").GetInt32();
        if (offset < 0 || length < 0 || length % 4 != 0 || (long)basis + offset + length > data.Length)
            throw new InvalidDataException($"Blok '{naam}' verwijst buiten het bestand (corrupt .galnetra).");
        var indices = new uint[length / 4];
        data.ReadExactly(basis + (long)offset, MemoryMarshal.AsBytes<uint>(indices.AsSpan()));
        return indices;
    }

    /// <summary>
    /// The same layout as ReadFloats, read as signed ints; it is used for emeta, esystem, plabel
    /// and pdraw.
    /// </summary>
    private static int[] ReadInts(IGalnetraDataSource data, int basis, JsonElement blok, string naam)
    {
        if (!blok.TryGetProperty(naam, out var n)) return Array.Empty<int>();
        int offset = n.GetProperty("o").GetInt32();
        int length = n.GetProperty("l").GetInt32();
        if (offset < 0 || length < 0 || length % 4 != 0 || (long)basis + offset + length > data.Length)
            throw new InvalidDataException($"Blok '{naam}' verwijst buiten het bestand (corrupt .galnetra).");
        var values = new int[length / 4];
        data.ReadExactly(basis + (long)offset, MemoryMarshal.AsBytes<int>(values.AsSpan()));
        return values;
    }

    /// <summary>
    /// Raw byte blocks have no multiple-of-4 rule; any non-negative length that fits in the data
    /// area is accepted.
    /// </summary>
    private static byte[] ReadRaw(IGalnetraDataSource data, int basis, JsonElement blok, string naam)
    {
        if (!blok.TryGetProperty(naam, out var n)) return Array.Empty<byte>();
        int offset = n.GetProperty("o").GetInt32();
        int length = n.GetProperty("l").GetInt32();
        if (offset < 0 || length < 0 || (long)basis + offset + length > data.Length)
            throw new InvalidDataException($"Blok '{naam}' verwijst buiten het bestand (corrupt .galnetra).");
        var raw = new byte[length];
        data.ReadExactly(basis + (long)offset, raw);
        return raw;
    }

    /// <summary>
    /// An absent or invalid block gives an empty array when it is optional and throws when it is
    /// required; an expectedCount of zero or less counts as absent, so such a required block throws
    /// too.
    /// </summary>
    private static byte[] ReadOpacity(
        IGalnetraDataSource data, int basis, JsonElement blok, string blockName,
        int expectedCount, bool required)
    {
        if (expectedCount <= 0 || !blok.TryGetProperty(blockName, out var n)
            || n.ValueKind != JsonValueKind.Object)
        {
            if (required)
                throw new InvalidDataException($"GALNETRA v4 mist blok '{blockName}'.");
            return Array.Empty<byte>();
        }
        // Each item takes one byte, so the byte length must equal expectedCount; a missing
        // encoding is accepted, but one that is present must be exactly "u8-opacity".
        if (!n.TryGetProperty("o", out var o) || !o.TryGetInt32(out int offset)
            || !n.TryGetProperty("l", out var l) || !l.TryGetInt32(out int length)
            || length != expectedCount
            || (n.TryGetProperty("encoding", out var encoding) &&
                (encoding.ValueKind != JsonValueKind.String ||
                 !string.Equals(encoding.GetString(), "u8-opacity", StringComparison.Ordinal)))
            || offset < 0 || (long)basis + offset + length > data.Length)
        {
            // v2/v3 zijn precies de scene waarvoor het alpha-blok optioneel is; corrupt v4 niet.
            if (required)
                throw new InvalidDataException(
                    $"GALNETRA v4-blok '{blockName}' heeft een ongeldige lengte, encoding of offset.");
            return Array.Empty<byte>();
        }
        var opacity = new byte[length];
        data.ReadExactly(basis + (long)offset, opacity);
        return opacity;
    }

    /// <summary>
    /// Normals use two bytes per vertex, and any mismatch returns an empty array instead of
    /// throwing, so normals are optional in every version; for example, 100 vertices need exactly
    /// 200 bytes with encoding "xbim-u8x2".
    /// </summary>
    private static byte[] ReadNormals(IGalnetraDataSource data, int basis, JsonElement block, int vertexCount)
    {
        if (vertexCount <= 0 || !block.TryGetProperty("nrm", out var normals) ||
            normals.ValueKind != JsonValueKind.Object)
            return Array.Empty<byte>();
        if (!normals.TryGetProperty("o", out var offsetElement) || !offsetElement.TryGetInt32(out int offset) ||
            !normals.TryGetProperty("l", out var lengthElement) || !lengthElement.TryGetInt32(out int length) ||
            !normals.TryGetProperty("encoding", out var encoding) ||
            encoding.ValueKind != JsonValueKind.String ||
            !string.Equals(encoding.GetString(), "xbim-u8x2", StringComparison.Ordinal))
            return Array.Empty<byte>();
        // checked makes an impossible vertex count throw OverflowException rather than wrap.
        int expected = checked(vertexCount * 2);
        if (offset < 0 || length != expected || (long)basis + offset + length > data.Length)
            return Array.Empty<byte>();
        var value = new byte[length];
        data.ReadExactly(basis + (long)offset, value);
        return value;
    }

    /// <summary>
    /// Only a numeric geometryScaleToMetres of 0.001 counts as v4 units; any other scale or value
    /// kind returns false.
    /// </summary>
    private static bool HasV4Units(JsonElement model)
        => model.TryGetProperty("units", out var units) &&
           units.ValueKind == JsonValueKind.Object &&
           units.TryGetProperty("geometryScaleToMetres", out var factor) &&
           factor.ValueKind == JsonValueKind.Number &&
           factor.TryGetDouble(out double value) &&
           Math.Abs(value - 0.001) < 1e-12;

    /// <summary>
    /// Estimates millimetres per stored unit for v2/v3 models: 1000 means the model is in metres,
    /// and 1 means it is already in millimetres.
    /// </summary>
    private static double LegacyMillimetresPerUnit(JsonElement model, SubModel sm)
    {
        // Modellen met een JSON-elementenlijst zijn altijd in meters opgeslagen.
        if (model.TryGetProperty("elements", out var elements) &&
            elements.ValueKind == JsonValueKind.Array)
            return 1000d;
        // The extent is the largest absolute bounding-box coordinate on any axis. Example: a Max
        // of (45.2, 30, 12) gives 45.2, which is below 2000, so the result is 1000; an extent of
        // 15000, or of 0 when there is no box, gives 1.
        float extent = 0f;
        for (int axis = 0; axis < 3; axis++)
            extent = Math.Max(extent, Math.Max(Math.Abs(sm.Min[axis]), Math.Abs(sm.Max[axis])));
        // Een kleine lokale omvang (onder 2000 eenheden) wijst op meters; anders millimeters.
        return extent > 0f && extent < 2000f
            ? 1000d
            : 1d;
    }

    /// <summary>
    /// Scales the model in place: every position, the origin, the bounding box and the storey
    /// elevations.
    /// </summary>
    private static void ScaleLegacyGeometry(SubModel sm, double millimetresPerUnit)
    {
        float scale = (float)millimetresPerUnit;
        for (int i = 0; i < sm.Pos.Length; i++) sm.Pos[i] *= scale;
        // Only slots 3, 7 and 11 of each 16-float record are multiplied, and the rest are left
        // alone, including slot 15, which v4 reads as a ProductId; a partial record at the end is
        // skipped.
        for (int record = 0; record + 15 < sm.Inst.Length; record += 16)
        {
            sm.Inst[record + 3] *= scale;
            sm.Inst[record + 7] *= scale;
            sm.Inst[record + 11] *= scale;
        }
        for (int axis = 0; axis < 3; axis++)
        {
            sm.Origin[axis] *= millimetresPerUnit;
            sm.Min[axis] *= scale;
            sm.Max[axis] *= scale;
        }
        // The tuples are immutable, so each storey is rebuilt; NaN world elevations are skipped
        // and stay NaN.
        for (int i = 0; i < sm.Storeys.Length; i++)
            sm.Storeys[i] = (sm.Storeys[i].Item1,
                sm.Storeys[i].Item2 * millimetresPerUnit);
        for (int i = 0; i < sm.StoreyWorldElevations.Length; i++)
            if (double.IsFinite(sm.StoreyWorldElevations[i]))
                sm.StoreyWorldElevations[i] *= millimetresPerUnit;
    }

    /// <summary>
    /// Multiplies the camera points, the reference distance, the section box and plane points, and
    /// the measurement endpoints; null parts are skipped, and ScaleLegacyCoordinates ignores null
    /// arrays.
    /// </summary>
    private static void ScaleLegacyWorkstand(GalnetraWorkstand workstand, double millimetresPerUnit)
    {
        var camera = workstand.Camera;
        if (camera is not null)
        {
            ScaleLegacyCoordinates(camera.EyeWorld, millimetresPerUnit);
            ScaleLegacyCoordinates(camera.ReferenceWorld, millimetresPerUnit);
            camera.ReferenceDistance *= millimetresPerUnit;
        }

        var section = workstand.Section;
        if (section is not null)
        {
            ScaleLegacyCoordinates(section.BoxWorld, millimetresPerUnit);
            ScaleLegacyCoordinates(section.PlanePointWorld, millimetresPerUnit);
            if (section.Planes is not null)
                foreach (var plane in section.Planes)
                    ScaleLegacyCoordinates(plane.PointWorld, millimetresPerUnit);
        }

        if (workstand.Measurements is not null)
            foreach (var measurement in workstand.Measurements)
            {
                ScaleLegacyCoordinates(measurement.StartWorld, millimetresPerUnit);
                ScaleLegacyCoordinates(measurement.EndWorld, millimetresPerUnit);
            }
    }

    /// <summary>
    /// Never throws: any error becomes a (null, message) pair. A failure in one model's visibility
    /// block keeps the workstand but clears that model's bits and records a warning.
    /// </summary>
    private static (GalnetraWorkstand?, string?) ReadWorkstand(
        JsonElement element, JsonElement root, IReadOnlyList<SubModel> sceneModels,
        IGalnetraDataSource data, int basis)
    {
        try
        {
            // The reference limit is the total element count across all models, capped at
            // 1,000,000; for example, three models of 400,000 elements give 1,000,000.
            int maximumReferences = (int)Math.Min(sceneModels.Sum(model => (long)Math.Max(0, model.ElementCount)), 1_000_000);
            // These size checks run on the raw JSON before deserializing, so oversized arrays are
            // turned away without being materialised.
            foreach (string property in new[] { "selectionSet", "isolationSet" })
            {
                if (element.TryGetProperty(property, out var values) &&
                    values.ValueKind != JsonValueKind.Null)
                {
                    if (values.ValueKind != JsonValueKind.Array)
                        return (null, $"werkstandveld '{property}' is geen lijst");
                    if (values.GetArrayLength() > maximumReferences)
                        return (null, $"werkstandveld '{property}' bevat onredelijk veel elementreferenties");
                }
            }
            if (element.TryGetProperty("measurements", out var measurements) &&
                measurements.ValueKind != JsonValueKind.Null)
            {
                if (measurements.ValueKind != JsonValueKind.Array)
                    return (null, "werkstandveld 'measurements' is geen lijst");
                // At most 250 measurements are accepted; more than that rejects the whole
                // workstand.
                if (measurements.GetArrayLength() > 250)
                    return (null, $"werkstand bevat meer dan {250} maatvoeringen");
            }

            // The element's raw text is serialized again and deserialized into the typed workstand
            // model.
            var workstand = JsonSerializer.Deserialize<GalnetraWorkstand>(element.GetRawText());
            if (workstand == null) return (null, "opgeslagen werkstand is leeg");
            // Only workstand version 1 is accepted.
            if (workstand.Version != 1)
                return (null, $"werkstandversie {workstand.Version} wordt niet ondersteund");
            if (workstand.Models.Count > 10_000)
                return (null, "werkstand bevat onredelijk veel modelreferenties");
            // Keys must match one to one: the same count, non-empty and unique by ordinal
            // comparison, and the same sorted set as the scene's SessionModelKeys, while the order
            // in the workstand may differ.
            if (workstand.Models.Count != sceneModels.Count)
                return (null, "werkstand en geometrie bevatten niet hetzelfde aantal modellen");
            if (workstand.Models.Any(model => string.IsNullOrWhiteSpace(model.Key)) ||
                workstand.Models.Select(model => model.Key).Distinct(StringComparer.Ordinal).Count() !=
                    workstand.Models.Count)
                return (null, "werkstand bevat ontbrekende of dubbele modelsleutels");
            string[] sceneKeys = sceneModels.Select(model => model.SessionModelKey).ToArray();
            if (sceneKeys.Any(string.IsNullOrWhiteSpace) ||
                !sceneKeys.OrderBy(key => key, StringComparer.Ordinal).SequenceEqual(
                    workstand.Models.Select(model => model.Key)
                        .OrderBy(key => key, StringComparer.Ordinal),
                    StringComparer.Ordinal))
                return (null, "werkstandmodelsleutels horen niet bij deze geometrie");

            // Zichtbaarheidsblokken moeten na alle geometrieblokken liggen.
            int workstandStart = GeometryDataEnd(root);

            var modelsByKey = sceneModels.ToDictionary(model => model.SessionModelKey, StringComparer.Ordinal);
            var warnings = new List<string>();
            foreach (var modelState in workstand.Models)
            {
                // A model without a visibility block keeps whatever state it was deserialized
                // with, and no bits are read for it.
                var block = modelState.VisibilityBlock;
                if (block is null) continue;
                // The inner try confines a failure to this model, so the other models' visibility
                // bits still load.
                try
                {
                    var model = modelsByKey[modelState.Key];
                    if (modelState.ElementCount != model.ElementCount)
                        throw new InvalidDataException(
                            "elementaantal hoort niet bij dit model");
                    // When the model has semantics, the stored digest must equal the one just
                    // computed, so that each bit lines up with the same element order.
                    if (model.HasSemantics)
                    {
                        if (string.IsNullOrWhiteSpace(modelState.GuidDigest) ||
                            !string.Equals(
                                modelState.GuidDigest, model.GuidDigest, StringComparison.Ordinal))
                            throw new InvalidDataException(
                                "GUID-digest hoort niet bij deze elementvolgorde");
                    }
                    if (!string.Equals(
                            block.Encoding, "bitset-lsb0",
                            StringComparison.Ordinal))
                        throw new InvalidDataException(
                            $"onbekende zichtbaarheidsencoding '{block.Encoding}'");
                    // One bit per element, rounded up: 10 elements need (10 + 7) / 8 = 2 bytes,
                    // and a negative count gives -1, which is rejected.
                    long expectedLength = modelState.ElementCount < 0
                        ? -1 : (modelState.ElementCount + 7L) / 8L;
                    // Een te grote bitset zou via de Int32-lengte overlopen naar een
                    // vermeend geldige blokgrootte; controleer de grootte daarom expliciet.
                    if (expectedLength < 0 ||
                        expectedLength > MaxExpandedContainerBytes ||
                        block.Length != (int)expectedLength)
                        throw new InvalidDataException(
                            "zichtbaarheidsblok heeft niet één bit per element");
                    // The block may not start before the end of the furthest block declared under
                    // any model's blok, measured from basis.
                    if (block.Offset < workstandStart)
                        throw new InvalidDataException(
                            "zichtbaarheidsblok overlapt de modelgeometrie");
                    if (block.Offset < 0 || block.Length < 0 ||
                        (long)basis + block.Offset + block.Length > data.Length)
                        throw new InvalidDataException(
                            "zichtbaarheidsblok verwijst buiten het bestand");
                    // The bits are copied into a fresh array on the model state, so they do not
                    // depend on the data source after loading.
                    modelState.VisibilityBits = new byte[block.Length];
                    data.ReadExactly(basis + (long)block.Offset, modelState.VisibilityBits);
                }
                catch (Exception error)
                {
                    modelState.VisibilityBits = null;
                    modelState.ReadWarning = error.Message;
                    warnings.Add($"model '{modelState.Key}': {error.Message}");
                }
            }
            // When any model failed, the per-model messages are joined with "; " into a single
            // warning.
            return (workstand, warnings.Count == 0 ? null : string.Join("; ", warnings));
        }
        catch (Exception error)
        {
            return (null, "opgeslagen werkstand kon niet worden gelezen: " + error.Message);
        }
    }

    /// <summary>
    /// Returns the largest offset + length over every object entry with o and l under each model's
    /// blok, including metadata blocks such as alpha and emeta. It returns 0 when there is no model
    /// array. A bad extent throws, and the caller's outer catch turns that into a rejected
    /// workstand.
    /// </summary>
    private static int GeometryDataEnd(JsonElement root)
    {
        long end = 0;
        if (!root.TryGetProperty("modellen", out var models) ||
            models.ValueKind != JsonValueKind.Array)
            return 0;
        foreach (var model in models.EnumerateArray())
        {
            if (!model.TryGetProperty("blok", out var blok) ||
                blok.ValueKind != JsonValueKind.Object)
                continue;
            foreach (var block in blok.EnumerateObject())
            {
                if (block.Value.ValueKind != JsonValueKind.Object ||
                    !block.Value.TryGetProperty("o", out var offsetElement) ||
                    !block.Value.TryGetProperty("l", out var lengthElement) ||
                    !offsetElement.TryGetInt64(out long offset) ||
                    !lengthElement.TryGetInt64(out long length))
                    continue;
                if (offset < 0 || length < 0 || offset + length > MaxExpandedContainerBytes)
                    throw new InvalidDataException(
                        $"Blok '{block.Name}' heeft een ongeldige offset/lengte.");
                end = Math.Max(end, offset + length);
            }
        }
        // The check above keeps end within int.MaxValue, so this cast cannot overflow.
        return (int)end;
    }

    /// <summary>
    /// Checks the v4 link between products and draws: the table lengths, the labels, the index
    /// bounds, mesh ranges that cover each draw once, and the per-draw ProductIds and their counts.
    /// </summary>
    private static void ValidateProductDrawContract(SubModel model)
    {
        // ProductId's moeten exact in de bestaande Int32-pickbuffer passen.
        if (model.ElementCount <= 0 || model.ElementCount > 16_777_216)
            throw new InvalidDataException(
                "GALNETRA v4 heeft een ongeldig aantal producten voor exacte ProductId-picking.");
        if (model.Pos.Length == 0 || model.Pos.Length % 3 != 0 ||
            model.Idx.Length == 0 || model.Inst.Length == 0 || model.Inst.Length % 16 != 0)
            throw new InvalidDataException(
                "GALNETRA v4 bevat onvolledige geometry- of draw-records.");
        if (model.SourceEntityLabels.Length != model.ElementCount ||
            model.ProductDrawCounts.Length != model.ElementCount ||
            model.DrawOpacity.Length != model.InstanceCount ||
            model.Opacity.Length != model.ElementCount)
            throw new InvalidDataException(
                "GALNETRA v4 product- en draw-tabellen hebben niet dezelfde contractlengtes.");

        // previousLabel starts at 0, so labels must be positive and strictly increasing: 5, 9, 12
        // pass, and 5, 5 fails.
        int previousLabel = 0;
        for (int product = 0; product < model.ElementCount; product++)
        {
            int label = model.SourceEntityLabels[product];
            if (label <= previousLabel)
                throw new InvalidDataException(
                    "GALNETRA v4 bronlabels zijn niet positief, uniek en oplopend per ProductId.");
            if (model.ProductDrawCounts[product] < 0)
                throw new InvalidDataException(
                    "GALNETRA v4 bevat een negatief draw-aantal voor een product.");
            previousLabel = label;
        }

        int vertexCount = model.VertexCount;
        // Every index must address an existing vertex; comparing as uint also turns any negative
        // value into a failure.
        for (int index = 0; index < model.Idx.Length; index++)
        {
            if (model.Idx[index] >= (uint)vertexCount)
                throw new InvalidDataException(
                    "GALNETRA v4 bevat een geometry-index buiten de vertexbuffer.");
        }

        // One marker per draw record; every draw must end up covered by exactly one mesh range.
        var owners = new byte[model.InstanceCount];
        foreach (var mesh in model.Meshes)
        {
            // The count must be a multiple of 3, meaning whole triangles, and the sums are widened
            // to long so they cannot overflow.
            if (mesh.First < 0 || mesh.Count <= 0 || mesh.Count % 3 != 0 ||
                mesh.InstFirst < 0 || mesh.InstCount <= 0 ||
                (long)mesh.First + mesh.Count > model.Idx.Length ||
                (long)mesh.InstFirst + mesh.InstCount > model.InstanceCount)
                throw new InvalidDataException(
                    "GALNETRA v4 bevat een meshbereik buiten de geometry- of drawbuffer.");
            for (int draw = mesh.InstFirst; draw < mesh.InstFirst + mesh.InstCount; draw++)
            {
                if (owners[draw] != 0)
                    throw new InvalidDataException(
                        "GALNETRA v4 wijst een draw aan meer dan een meshbereik toe.");
                owners[draw] = 1;
            }
        }
        if (owners.Any(value => value != 1))
            throw new InvalidDataException(
                "GALNETRA v4 bevat een draw zonder exact een meshbereik.");

        // Tallies how many draws each ProductId has, as read from slot 15 of each 16-float record.
        var observed = new int[model.ElementCount];
        for (int draw = 0; draw < model.InstanceCount; draw++)
        {
            // The value must be finite, within 0.0001 of an integer and inside [0, ElementCount):
            // 3.00002 counts as product 3, while 3.2 or -1 throws.
            float raw = model.Inst[draw * 16 + 15];
            float value = MathF.Round(raw);
            if (!float.IsFinite(raw) || MathF.Abs(raw - value) > 0.0001f ||
                value < 0f || value >= model.ElementCount)
                throw new InvalidDataException(
                    "GALNETRA v4 draw verwijst naar een ongeldige of niet-exacte ProductId.");
            observed[(int)value]++;
        }
        // Each product's observed draws must equal its pdraw entry, and the entries must add up to
        // InstanceCount; for example, pdraw [2, 1] with record ids 0, 0, 1 passes.
        long drawSum = 0;
        for (int product = 0; product < model.ElementCount; product++)
        {
            drawSum += model.ProductDrawCounts[product];
            if (observed[product] != model.ProductDrawCounts[product])
                throw new InvalidDataException(
                    "GALNETRA v4 ProductId->draw-aantallen komen niet overeen met de drawbuffer.");
        }
        if (drawSum != model.InstanceCount)
            throw new InvalidDataException(
                "GALNETRA v4 product-drawsom komt niet overeen met het aantal draw-records.");
    }

    /// <summary>
    /// For v4 models, counts elements with an empty GUID and elements that share a GUID. Example:
    /// GUIDs A, B, A, A, "" give 1 missing, 1 duplicate group and 3 duplicate members.
    /// </summary>
    private static ProductIdentityDiagnostics ComputeIdentityDiagnostics(SubModel model)
    {
        if (model.FormatVersion < 4 || model.ElementCount <= 0)
            return ProductIdentityDiagnostics.Empty;
        int missing = 0;
        int duplicateGroups = 0;
        int duplicateMembers = 0;
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int index = 0; index < model.ElementCount; index++)
        {
            string guid = model.ElementGuid(index);
            if (string.IsNullOrEmpty(guid))
            {
                missing++;
                continue;
            }
            if (!counts.TryGetValue(guid, out int existing))
            {
                counts.Add(guid, 1);
                continue;
            }
            // When a GUID is seen for the second time, a new group begins and both the earlier and
            // the current element are counted; each later repeat adds one more.
            if (existing == 1)
            {
                duplicateGroups++;
                duplicateMembers += 2;
            }
            else
                duplicateMembers++;
            counts[guid] = existing + 1;
        }
        return new ProductIdentityDiagnostics(
            model.ElementCount, missing, duplicateGroups, duplicateMembers);
    }

    /// <summary>
    /// SHA-256 over each element's EStr slice, with each slice preceded by its length as a 4-byte
    /// little-endian int, so ["ab", "c"] and ["a", "bc"] hash differently. An invalid slice is
    /// hashed as empty. The result is hex text, or "" when there are no semantics.
    /// </summary>
    private static string ComputeGuidDigest(SubModel model)
    {
        if (!model.HasSemantics || model.ElementCount <= 0) return "";
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> length = stackalloc byte[4];
        for (int element = 0; element < model.ElementCount; element++)
        {
            int metaOffset = element * 9;
            // metaOffset + 4 < Length makes sure slots 3 and 4 exist before they are read.
            int offset = metaOffset + 4 < model.EMeta.Length
                ? model.EMeta[metaOffset + 3] : -1;
            int count = metaOffset + 4 < model.EMeta.Length
                ? model.EMeta[metaOffset + 4] : 0;
            // An out-of-range slice still adds its zero-length prefix, so element positions keep
            // counting toward the digest.
            if (offset < 0 || count < 0 || (long)offset + count > model.EStr.Length)
            {
                offset = 0;
                count = 0;
            }
            BinaryPrimitives.WriteInt32LittleEndian(length, count);
            hash.AppendData(length);
            if (count > 0) hash.AppendData(model.EStr.AsSpan(offset, count));
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Every field is optional, and a missing or wrongly typed value becomes null; latitude is
    /// limited to ±90, longitude to ±180 and true north to [-180, 180], and empty warnings are
    /// dropped.
    /// </summary>
    private static GeoInfo? ReadGeo(JsonElement model)
    {
        if (!model.TryGetProperty("geo", out var geo) ||
            geo.ValueKind != JsonValueKind.Object) return null;
        var site = OptObject(geo, "site") is { } s
            ? new GeoSiteInfo(OptString(s, "name"), OptLatLon(s, "refLatitude", 90),
                OptLatLon(s, "refLongitude", 180), OptNumber(s, "refElevation"))
            : null;
        var project = OptObject(geo, "project") is { } p
            ? new GeoProjectInfo(OptString(p, "name"), OptString(p, "phase"))
            : null;
        var mapConversion = OptObject(geo, "mapConversion") is { } mc
            ? new GeoMapConversionInfo(OptNumber(mc, "eastings"), OptNumber(mc, "northings"),
                OptNumber(mc, "orthogonalHeight"), OptNumber(mc, "xAxisAbscissa"),
                OptNumber(mc, "xAxisOrdinate"), OptNumber(mc, "scale"))
            : null;
        var crs = OptObject(geo, "crs") is { } c
            ? new GeoCrsInfo(OptString(c, "name"), OptString(c, "geodeticDatum"),
                OptPositive(c, "mapUnitToMetres"))
            : null;
        double? north = OptNumber(geo, "trueNorthDeg");
        if (north is < -180 or > 180) north = null;
        var warnings = ReadStrings(geo, "warnings").Where(text => !string.IsNullOrWhiteSpace(text)).ToArray();
        return new GeoInfo(
            OptString(geo, "schema"), site, project, mapConversion, crs, north,
            OptString(geo, "trueNorthSource"), OptPositive(geo, "lengthUnitToMetres"),
            OptNumber(geo, "wcsRotationDeg"), warnings);
    }

    /// <summary>
    /// Returns null unless both eigen and xbim are non-negative integers. Reasons keep only
    /// positive counts, sorted by count descending and then by name, and a missing or negative ms
    /// becomes 0.
    /// </summary>
    private static GalnetraEngineInfo? ReadEngine(JsonElement model)
    {
        if (!model.TryGetProperty("engine", out var engine) ||
            engine.ValueKind != JsonValueKind.Object) return null;
        if (!ReadCount(engine, "eigen", out int eigen) ||
            !ReadCount(engine, "xbim", out int xbim)) return null;
        var reasons = new List<(string, int)>();
        if (engine.TryGetProperty("redenen", out var reasonObject) &&
            reasonObject.ValueKind == JsonValueKind.Object)
            foreach (var reason in reasonObject.EnumerateObject())
                if (!string.IsNullOrWhiteSpace(reason.Name) &&
                    reason.Value.ValueKind == JsonValueKind.Number &&
                    reason.Value.TryGetInt32(out int count) && count > 0)
                    reasons.Add((reason.Name, count));
        long ms = engine.TryGetProperty("ms", out var msValue) &&
                  msValue.ValueKind == JsonValueKind.Number && msValue.TryGetInt64(out long value) &&
                  value >= 0 ? value : 0;
        string? failure = engine.TryGetProperty("mislukt", out var failureValue) &&
                          failureValue.ValueKind == JsonValueKind.String &&
                          !string.IsNullOrWhiteSpace(failureValue.GetString())
            ? failureValue.GetString() : null;
        ReadCount(engine, "zonderXbimInstance", out int without);
        ReadCount(engine, "extraXbimVormdelen", out int extra);
        return new GalnetraEngineInfo(eigen, xbim,
            reasons.OrderByDescending(item => item.Item2).ThenBy(item => item.Item1,
                StringComparer.Ordinal).ToArray(),
            ms, failure, without, extra);
    }

    /// <summary>
    /// Returns the child only when it is a JSON object, so callers can pattern-match it into a
    /// non-null element.
    /// </summary>
    private static JsonElement? OptObject(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;
    private static string? OptString(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    private static double? OptNumber(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number &&
           v.TryGetDouble(out double value) && double.IsFinite(value) ? value : null;
    /// <summary>
    /// A null result fails the &gt; 0 pattern, so both a missing value and a non-positive one
    /// become null.
    /// </summary>
    private static double? OptPositive(JsonElement e, string k)
        => OptNumber(e, k) is > 0 and var value ? value : null;
    /// <summary>
    /// A value whose absolute size is above the limit is discarded; for example, a latitude of 91
    /// becomes null.
    /// </summary>
    private static double? OptLatLon(JsonElement e, string k, double limit)
        => OptNumber(e, k) is var value && value is not null &&
           Math.Abs(value.Value) <= limit ? value : null;

    /// <summary>
    /// Entries that are not strings become "" instead of being skipped, so positions in the array
    /// stay aligned with any indices that refer to them.
    /// </summary>
    private static string[] ReadStrings(JsonElement m, string key)
    {
        if (!m.TryGetProperty(key, out var n) || n.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        var list = new string[n.GetArrayLength()];
        int i = 0;
        foreach (var s in n.EnumerateArray()) list[i++] = s.ValueKind == JsonValueKind.String ? s.GetString() ?? "" : "";
        return list;
    }

    /// Leest een array van bouwlaag-objecten (n: naam, e: elevatie, z: optionele wereld-Z)
    /// als (naam, elevatie); ontbrekende wereld-Z-waarden worden NaN.
    private static (string, double)[] ReadStoreys(JsonElement m, string key, out double[] worldElevations)
    {
        if (!m.TryGetProperty(key, out var n) || n.ValueKind != JsonValueKind.Array)
        {
            worldElevations = Array.Empty<double>();
            return Array.Empty<(string, double)>();
        }
        var list = new (string, double)[n.GetArrayLength()];
        int i = 0;
        // Every entry starts as NaN, so a storey without "z" can be told apart from a storey at
        // world Z 0.
        worldElevations = Enumerable.Repeat(double.NaN, list.Length).ToArray();
        foreach (var e in n.EnumerateArray())
        {
            string name = e.TryGetProperty("n", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() ?? "" : "";
            // A missing or non-numeric elevation becomes 0.
            double level = e.TryGetProperty("e", out var ev) && ev.ValueKind == JsonValueKind.Number ? ev.GetDouble() : 0;
            double worldZ = e.TryGetProperty("z", out var zv) && zv.ValueKind == JsonValueKind.Number ? zv.GetDouble() : double.NaN;
            list[i++] = (name, level);
            worldElevations[i - 1] = worldZ;
        }
        return list;
    }

    private static string Str(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A number that is not a whole int32 makes GetInt32 throw, which fails the whole load.
    /// </summary>
    private static int Int(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// Extra components are ignored and missing ones stay 0; a non-numeric component makes
    /// GetDouble throw.
    /// </summary>
    private static float[] Vec3(JsonElement e, string k)
    {
        var r = new float[3];
        if (e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array)
        { int i = 0; foreach (var c in v.EnumerateArray()) { if (i < 3) r[i++] = (float)c.GetDouble(); } }
        return r;
    }

    private static double[] VecD(JsonElement e, string k)
    {
        var r = new double[3];
        if (e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array)
        { int i = 0; foreach (var c in v.EnumerateArray()) { if (i < 3) r[i++] = c.GetDouble(); } }
        return r;
    }

    /// <summary>
    /// Multiplies in place and ignores a null array; used for every workstand coordinate array.
    /// </summary>
    internal static void ScaleLegacyCoordinates(double[]? values, double factor)
    {
        if (values is null) return;
        for (int i = 0; i < values.Length; i++) values[i] *= factor;
    }

    /// <summary>
    /// count is set to 0 first so that a missing key leaves a defined value; the result is true
    /// only for a non-negative int32.
    /// </summary>
    internal static bool ReadCount(JsonElement e, string key, out int count)
    {
        count = 0;
        return e.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt32(out count) && count >= 0;
    }

    /// <summary>
    /// Every read is by absolute offset, so callers never depend on the current position of a
    /// shared stream.
    /// </summary>
    private interface IGalnetraDataSource
    {
        long Length { get; }
        void ReadExactly(long offset, Span<byte> destination);
    }

    private sealed class ByteArrayDataSource : IGalnetraDataSource
    {
        private readonly byte[] bytes;

        public ByteArrayDataSource(byte[] data)
        {
            this.bytes = data;
        }

        public long Length => bytes.Length;

        public void ReadExactly(long offset, Span<byte> destination)
        {
            // Written as offset > Length - destination.Length so the bounds test cannot overflow,
            // as offset + destination.Length could.
            if (offset < 0 || offset > (long)bytes.Length - destination.Length)
                throw new EndOfStreamException("GALNETRA-blok eindigt buiten de container.");
            bytes.AsSpan(checked((int)offset), destination.Length).CopyTo(destination);
        }
    }

    private sealed class StreamDataSource : IGalnetraDataSource
    {
        private readonly Stream stream;

        public StreamDataSource(Stream stream)
        {
            this.stream = stream;
        }

        public long Length => stream.Length;

        /// <summary>
        /// Each call seeks to the offset and then reads exactly the span length, so LoadCore's
        /// reads can come in any order.
        /// </summary>
        public void ReadExactly(long offset, Span<byte> destination)
        {
            if (!stream.CanSeek)
                throw new InvalidOperationException("De GALNETRA-bron moet seekable zijn.");
            // The same overflow-free bounds test as the array source, measured against the
            // stream's current length.
            if (offset < 0 || offset > stream.Length - destination.Length)
                throw new EndOfStreamException("GALNETRA-blok eindigt buiten de container.");
            stream.Position = offset;
            stream.ReadExactly(destination);
        }
    }
}
