/*
 * Converts IFC models to a binary galnetra layout in-process through xbim, caches the results
 * gzipped under a SHA-256 content key, merges several galnetra files into one federation, writes
 * session files that carry the renderer state, and reads georeference metadata. LoadOrConvert
 * computes the cache key with TryGetCachePath, which uses ComputeCacheKey and CachePathForKey. On
 * a miss it runs ConvertToGalnetraWithDiagnostics, which holds ConvLock around
 * ConvertToGalnetraCore, and then writes the cache through a temporary file and a rename. Every
 * galnetra file handled here has the same layout: eight magic bytes, a four-byte header length at
 * offset 8, a UTF-8 JSON header whose "modellen" entries carry "blok" descriptors with offset "o"
 * and length "l", and then the body those offsets point into. Shared static state is the xbim
 * service provider that EnsureXbim builds once, ConvLock, LastNote and the counter of cache-key
 * computations.
 */
using System.Data;
using System.Globalization;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xbim.Common;
using Xbim.Common.Configuration;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.GeometryResource;

namespace LorviTix;

// In-proces IFC->GALNETRA: xbim leest het IFC met de managed MemoryModel (geen xbim.server/IfcGeomServer).
public static partial class NativeIfcService
{
    /// <summary>
    /// Name of the environment variable that ResolveIfcZipTempPath reads. Its value is only
    /// honoured when it resolves inside the temp folder and names an "ifczip-*.ifc" file.
    /// </summary>
    internal const string IfcZipTempPathEnvironmentVariable = "BRIVATO_IFCZIP_TEMP_PATH";
    /// <summary>
    /// 4 × 1024³ = 4,294,967,296 bytes. It is checked against the declared entry length before
    /// extraction and again against the bytes actually copied, because the two are not guaranteed
    /// to agree.
    /// </summary>
    internal const long MaxIfcZipEntryBytes = 4L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Reported through the optional progress callback of ConvertToGalnetraWithDiagnostics, with a
    /// phase name, a percentage, detail text and the elapsed milliseconds.
    /// </summary>
    public sealed record ConversionProgress(
        string Phase,
        int Percent,
        string Detail,
        long ElapsedMilliseconds);
    /// <summary>
    /// Per-phase durations of one conversion, in milliseconds.
    /// </summary>
    public sealed record ConversionTimings(
        long OpenMilliseconds,
        long GeometryMilliseconds,
        long AssemblyMilliseconds,
        long TotalMilliseconds);
    /// <summary>
    /// Bytes holds the uncompressed conversion output. LoadOrConvert gzips it only when it writes
    /// the cache, and ConvertToGalnetra hands it back as is.
    /// </summary>
    public sealed record ConversionResult(
        byte[] Bytes,
        ConversionTimings Timings,
        int XbimThreads,
        IReadOnlyList<string> GeometryWarnings)
    {
        /// <summary>
        /// Init-only and null unless a creator sets it, so the record can be built without an
        /// engine report.
        /// </summary>
        internal OwnGeometryEngine.Report?  OwnEngine { get; init; }
    }
    /// <summary>
    /// Extracts the IFC type name and the entity label from xbim error text of the form "General
    /// Error Creating IfcSomeType, #123". Because of the literal "Ifc" prefix in the type group,
    /// labels without a type are not matched.
    /// </summary>
    private static readonly Regex ExplicitGeometryFailure = new(
        @"General Error Creating\s+(?<type>Ifc[A-Za-z0-9_]+),\s*#(?<label>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Part of the cache-key salt. Raising it changes every key, so existing cache files are no
    /// longer found and models are converted again.
    /// </summary>
    private const int CacheFormatVersion = 12;
    /// <summary>
    /// Upper limit on the total number of distinct geometry labels that
    /// TrySkipExplicitFailedGeometry may remove, counting everything already in its skippedLabels
    /// set.
    /// </summary>
    private const int MaxSkippedGeometryItems = 8;
    /// <summary>
    /// Invariant culture, so label parsing and number formatting do not depend on the user's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    /// <summary>
    /// The lookup ignores case, so "IFCSPACE" and "IfcSpace" match alike.
    /// </summary>
    private static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
    { "IfcSpace","IfcOpeningElement","IfcOpeningStandardCase","IfcGrid","IfcAnnotation" };
    /// <summary>
    /// Set to true only inside InitLock, after the provider is installed. A true value read without
    /// the lock is the fast path of EnsureXbim.
    /// </summary>
    private static bool _xbimReady;
    private static readonly object InitLock = new();
    // Conversies lopen één voor één.
    private static readonly object ConvLock = new();
    /// <summary>
    /// Created once by EnsureXbim with single-line console output at Warning level and above. It is
    /// handed to xbim and kept for the life of the process.
    /// </summary>
    private static ILoggerFactory? _loggerFactory;
    /// <summary>
    /// Registered with XbimServices.Current, so later IfcStore.Open calls resolve their services
    /// from it.
    /// </summary>
    private static IServiceProvider? _xbimServiceProvider;
    /// <summary>
    /// Computed once on first use: the format version plus the xbim assembly version, or "?" when
    /// none is available. This gives a salt such as "BMTv12;xbim&lt;version&gt;;", so a change to
    /// either value changes all cache keys.
    /// </summary>
    private static readonly Lazy<string> CacheKeySaltValue = new(() =>
    {
        var geometryVersion = typeof(IfcStore).Assembly.GetName().Version?.ToString() ?? "?";
        return $"BMTv{CacheFormatVersion};xbim{geometryVersion};";
    });

    /// <summary>
    /// Appended to the salt for own-engine keys, so the same IFC file hashes to different keys for
    /// own-engine output and for xbim-only output.
    /// </summary>
    internal const string OwnEngineCacheKeyTag = "own1;";

    /// <summary>
    /// ownEngine false yields the base salt; true yields the base salt followed by "own1;".
    /// </summary>
    internal static string CacheKeySaltFor(bool ownEngine)
        => ownEngine ? CacheKeySaltValue.Value + OwnEngineCacheKeyTag : CacheKeySaltValue.Value;

    /// <summary>
    /// Incremented by every ComputeCacheKey call, including calls that later fail on I/O.
    /// </summary>
    private static long _cacheKeyComputations;

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read even on 32-bit processes.
    /// </summary>
    internal static long CacheKeyComputationCount => Interlocked.Read(ref _cacheKeyComputations);

    /// <summary>
    /// Double-checked initialisation: the check inside the lock stops two threads that both saw
    /// false from building two providers. _xbimReady is assigned last, so it only reads true after
    /// the provider has been installed.
    /// </summary>
    private static void EnsureXbim()
    {
        if (_xbimReady) return;
        lock (InitLock)
        {
            if (_xbimReady) return;
            _loggerFactory = LoggerFactory.Create(builder =>
            {
                builder.AddSimpleConsole(options => options.SingleLine = true);
                builder.SetMinimumLevel(LogLevel.Warning);
            });
            var services = new ServiceCollection();
            // Configures xbim to use the in-memory model implementation and the logger factory
            // created above.
            services.AddXbimToolkit(configure => configure.AddMemoryModel().AddLoggerFactory(_loggerFactory));
            _xbimServiceProvider = services.BuildServiceProvider();
            // Makes this provider the global one that xbim uses for every later model open in the
            // process.
            XbimServices.Current.UseExternalServiceProvider(_xbimServiceProvider);
            _xbimReady = true;
        }
    }

    /// <summary>
    /// Lets callers warm xbim up before their first conversion. Repeated calls return at once.
    /// </summary>
    internal static void InitializeXbimServices() => EnsureXbim();

    /// <summary>
    /// A cache hit returns the cached file's bytes unchanged, and those are gzipped. A miss returns
    /// the uncompressed conversion output. Callers therefore receive either form, which
    /// MergeGalnetra handles by checking for the magic and gunzipping otherwise.
    /// </summary>
    public static byte[] LoadOrConvert(string ifcPath)
    {
        // Same folder as CacheDirectory. It is only used to create the directory before writing.
        var dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Brivato", "viewer-cache");
        string? cache = null;
        try
        {
            // TryGetCachePath hashes the whole IFC file and returns null instead of throwing when
            // the key cannot be computed. A null here also disables the write-back further down.
            cache = TryGetCachePath(ifcPath);
            if (cache is not null && File.Exists(cache))
                return File.ReadAllBytes(cache);
        }
        catch (Exception ex)
        {
            // Cachefouten mogen de viewer nooit blokkeren - dan gewoon opnieuw converteren.
            Note($"cache-lezen overgeslagen ({ex.GetType().Name}: {ex.Message})");
            // Clearing cache after a read failure also skips writing a new cache file for this
            // conversion.
            cache = null;
        }

        // Conversion exceptions are not caught here; they reach the caller and nothing is cached.
        var raw = ConvertToGalnetra(ifcPath);
        if (cache is not null)
        {
            try
            {
                Directory.CreateDirectory(dir);
                var gz = Gzip(raw);
                // The temporary name sits next to the target, so the following move stays within
                // one folder and readers never see a half-written cache file. The GUID keeps
                // concurrent writers from sharing a temporary file.
                var tmp = cache + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(tmp, gz);
                // If the move fails, the temporary file is deleted and the error is dropped. The
                // outer catch only logs failures from the directory, compression and write steps.
                try { File.Move(tmp, cache, overwrite: true); }
                catch { try { File.Delete(tmp); } catch { } }
            }
            catch (Exception ex)
            {
                Note($"cache-schrijven mislukt ({ex.GetType().Name}: {ex.Message})");
            }
        }
        return raw;
    }
    /// <summary>
    /// Returns the gzipped cache file contents. It returns false, with an empty array, on a miss or
    /// on any exception, including a failure to hash the IFC file.
    /// </summary>
    internal static bool TryReadCachedGalnetra(string ifcPath, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        try
        {
            var cache = TryGetCachePath(ifcPath);
            if (cache is null || !File.Exists(cache)) return false;
            bytes = File.ReadAllBytes(cache); return true;
        }
        catch (Exception ex)
        {
            Note($"cache-lezen overgeslagen ({ex.GetType().Name}: {ex.Message})");
            return false;
        }
    }
    /// <summary>
    /// Only checks for existence. The file can still disappear before the caller opens it.
    /// </summary>
    internal static bool TryGetCachedGalnetraPath(string ifcPath, out string cachePath)
    {
        cachePath = string.Empty;
        try
        {
            var cache = TryGetCachePath(ifcPath);
            if (cache is null || !File.Exists(cache)) return false;
            cachePath = cache;
            return true;
        }
        catch (Exception ex)
        {
            Note($"cachepad overgeslagen ({ex.GetType().Name}: {ex.Message})");
            return false;
        }
    }
    /// <summary>
    /// Throws when the key cannot be computed, because TryGetCachePath reports that case as null.
    /// </summary>
    internal static void WriteCachedGalnetraAtomic(string ifcPath, byte[] rawBytes)
    {
        var cache = TryGetCachePath(ifcPath) ??
            throw new InvalidOperationException("Cachepad kon niet worden bepaald.");
        WriteCachedGalnetraToPathAtomic(cache, rawBytes);
    }
    /// <summary>
    /// Used when the caller already has a key; CachePathForKey throws unless it is 64 lowercase hex
    /// characters.
    /// </summary>
    internal static string WriteCachedGalnetraForKeyAtomic(string cacheKey, byte[] rawBytes)
    {
        var cache = CachePathForKey(cacheKey);
        WriteCachedGalnetraToPathAtomic(cache, rawBytes);
        return cache;
    }
    /// <summary>
    /// Exceptions from writing or moving reach the caller. The finally block only removes a
    /// leftover temporary file, because after a successful move the file no longer exists under its
    /// temporary name.
    /// </summary>
    private static void WriteCachedGalnetraToPathAtomic(string cachePath, byte[] rawBytes)
    {
        // The path comes from CachePathForKey, so it always has a parent directory and the
        // null-forgiving operator holds.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cachePath)!);
        var temporaryPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The cache holds gzipped data. TryReadCachedGalnetra returns those bytes unchanged.
            File.WriteAllBytes(temporaryPath, Gzip(rawBytes));
            File.Move(temporaryPath, cachePath, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }

    /// <summary>
    /// Streaming variant for output that is already on disk, so a large raw file is never loaded
    /// into memory.
    /// </summary>
    internal static string WriteCachedGalnetraFileAtomic(string ifcPath, string rawGalnetraPath)
    {
        var cache = TryGetCachePath(ifcPath) ??
            throw new InvalidOperationException("Cachepad kon niet worden bepaald.");
        return WriteCachedGalnetraFileToPathAtomic(cache, rawGalnetraPath);
    }

    internal static string WriteCachedGalnetraFileForKeyAtomic(string cacheKey, string rawGalnetraPath)
        => WriteCachedGalnetraFileToPathAtomic(CachePathForKey(cacheKey), rawGalnetraPath);

    /// <summary>
    /// CreateNew means a temporary name that already exists makes the call fail instead of
    /// overwriting it. The using blocks close the gzip stream, which writes the gzip trailer,
    /// before the move runs.
    /// </summary>
    private static string WriteCachedGalnetraFileToPathAtomic(string cachePath, string rawGalnetraPath)
    {
        // A blank source path is rejected before any directory or temporary file is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(rawGalnetraPath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cachePath)!);
        var temporaryPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var source = new FileStream(rawGalnetraPath, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            using (var target = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
            using (var gzip = new GZipStream(target, CompressionLevel.Fastest, leaveOpen: false))
                source.CopyTo(gzip, 1024 * 1024);
            // The rename replaces an older cache file for the same key in one step.
            File.Move(temporaryPath, cachePath, overwrite: true);
            return cachePath;
        }
        finally
        {
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }
    /// <summary>
    /// Each input may be raw or gzipped. For each model, the listed segments are copied into one
    /// shared body and every "o" is rewritten to a running cursor, while "l" stays the same. For
    /// example, if model A has pos l=120 and idx l=60, they get o=0 and o=120, and model B's pos
    /// then starts at o=180.
    /// </summary>
    public static byte[] MergeGalnetra(IReadOnlyList<byte[]> inputs)
    {
        // Federatie in-proces samenvoegen: per model de offsets in de gezamenlijke body verschuiven.
        if (inputs is null || inputs.Count == 0) throw new ArgumentException("Geen modellen om samen te voegen.", nameof(inputs));
        // A single input is returned as is, without unpacking or validation, so the result can
        // still be gzipped.
        if (inputs.Count == 1) return inputs[0];

        var outModels = new List<JsonNode>();
        var body = new List<byte[]>();
        int cursor = 0;
        foreach (var input in inputs)
        {
            // Anything without the magic is assumed to be gzip. Gunzip throws when it is not, and
            // a gzip stream that unpacks to something else fails the magic check on the next line.
            var raw = HasMagic(input) ? input : Gunzip(input);
            if (!HasMagic(raw)) throw new InvalidDataException("Een van de bestanden is geen BRIVATO-model (magic ontbreekt).");
            // BitConverter reads in machine byte order, and the header length sits at offset 8,
            // directly after the magic.
            int headerLength = BitConverter.ToInt32(raw, 8);
            var headerJson = Encoding.UTF8.GetString(raw, 12, headerLength);
            // Block offsets in the header are relative to the first byte after the JSON header.
            int bodyBase = 12 + headerLength;
            var header = JsonNode.Parse(headerJson) ?? throw new InvalidDataException("Lege .galnetra-kop.");
            var models = header["modellen"]?.AsArray() ?? throw new InvalidDataException("Geen modellen in de kop.");
            foreach (var mNode in models)
            {
                if (mNode is null) continue;
                // Reparsing makes a detached deep copy. A JsonNode can belong to only one parent,
                // so the original, which is still inside the source array, could not be added to
                // the new array.
                var m = JsonNode.Parse(mNode.ToJsonString())!;
                var b = m["blok"] ?? throw new InvalidDataException("Model in .galnetra mist een geometrie-blok ('blok').");
                // These segments are carried over, the format-4 blocks (plabel, pdraw, ialpha)
                // included, in this fixed order. pos, idx and inst are required; the others are
                // skipped when absent.
                foreach (var seg in new[] { "pos", "nrm", "idx", "inst", "emeta", "estr", "eprops", "esystem", "alpha", "plabel", "pdraw", "ialpha" })
                {
                    var blk = b[seg];
                    if (blk is null)
                    {
                        // pos, idx and inst are required; an optional segment that is absent is
                        // skipped and gets no body space.
                        if (seg == "pos" || seg == "idx" || seg == "inst")
                            throw new InvalidDataException($"Model-blok in .galnetra mist '{seg}'.");
                        continue;
                    }
                    if (blk["o"] is null || blk["l"] is null)
                        throw new InvalidDataException($"Blok '{seg}' in .galnetra mist offset/lengte (o/l).");

                    // The casts throw if o or l is not an integer-convertible JSON number.
                    int off = (int)blk["o"]!;
                    int len = (int)blk["l"]!;
                    // Rejects descriptors whose range does not lie entirely inside this input's
                    // unpacked bytes, before any copy happens.
                    if (off < 0 || len < 0 || bodyBase + off + len > raw.Length)
                        throw new InvalidDataException($"Blok '{seg}' in .galnetra verwijst buiten het bestand.");

                    var chunk = new byte[len];
                    Buffer.BlockCopy(raw, bodyBase + off, chunk, 0, len);
                    // Only the offset changes. The chunk is added to body in the same order as the
                    // cursor advances, so the rewritten offsets match the final layout.
                    blk["o"] = cursor;
                    body.Add(chunk);
                    cursor += len;
                }
                outModels.Add(m);
            }
        }

        // The merged header always declares version 3 and holds the copied model descriptors in
        // input order.
        var merged = new JsonObject { ["versie"] = 3, ["modellen"] = new JsonArray(outModels.ToArray()) };
        var headerBytes = Encoding.UTF8.GetBytes(merged.ToJsonString());
        // The capacity equals the final size: 12 bytes of prefix, the header and the sum of all
        // chunk lengths.
        using var ms = new MemoryStream(12 + headerBytes.Length + cursor);
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            // The eight ASCII bytes "BRIVATO1" are written before the length field, but HasMagic
            // and the readers only check the first eight bytes and read the length at offset 8.
            w.Write(Encoding.ASCII.GetBytes("BRIVATO1"));
            // BinaryWriter writes the uint in little-endian order into the four bytes at offset 8.
            w.Write((uint)headerBytes.Length);
            w.Write(headerBytes);
            // The chunks are written in exactly the order their offsets were assigned.
            foreach (var c in body) w.Write(c);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Builds a session file by streaming block bytes from the source files instead of loading
    /// them. Models from all inputs, in input order and skipping null entries, are paired by
    /// position with snapshot.Models. Each model receives its snapshot key as "sessionModelKey",
    /// and a rebuilt "werkstand" object joins the header. Visibility bitsets become extra inline
    /// blocks after the geometry.
    /// </summary>
    public static void WriteSessionGalnetra(string outputPath, IReadOnlyList<string> inputPaths,
        GalnetraWorkstand snapshot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(inputPaths);
        ArgumentNullException.ThrowIfNull(snapshot);
        // An empty input list and any snapshot version other than 1 are rejected before any file
        // work.
        if (inputPaths.Count == 0) throw new ArgumentException("Geen modelbronnen om op te slaan.", nameof(inputPaths));
        if (snapshot.Version != 1)
            throw new ArgumentException("Alleen werkstand v1 kan worden geschreven.",
                nameof(snapshot));

        var fullOutput = Path.GetFullPath(outputPath);
        // With several inputs none may be the output, compared case-insensitively on full paths. A
        // single input may be the output, because all of its reads finish before the final rename.
        if (inputPaths.Count > 1 && inputPaths.Any(input =>
            string.Equals(Path.GetFullPath(input), fullOutput, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Kies voor een federatie een nieuw .galnetra-bestand; een actief bronbestand kan niet veilig worden overschreven.");
        }

        var directory = Path.GetDirectoryName(fullOutput)
            ?? throw new InvalidOperationException("Doelmap ontbreekt.");
        Directory.CreateDirectory(directory);
        // The leading dot and the GUID give a unique temporary file in the target folder, so the
        // final move is a rename within one folder.
        var temporaryPath = Path.Combine(directory,
            $".{Path.GetFileName(fullOutput)}.{Guid.NewGuid():N}.tmp");
        // Tracked outside the try so that the finally block can delete any unpacked temporary
        // copies even when a later input fails.
        var rawInputs = new List<SessionRawInput>(inputPaths.Count);
        try
        {
            // Gzipped inputs are unpacked to temporary raw files here. Raw inputs are used in
            // place.
            foreach (var input in inputPaths) rawInputs.Add(PrepareRawSessionInput(input));
            var mergedModels = new List<JsonNode>();
            var blocks = new List<SessionBlock>();
            long bodySize = 0;
            int modelIndex = 0;
            int? preservedVersion = null;
            foreach (var raw in rawInputs)
            {
                using var stream = new FileStream(raw.Path, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 1_048_576, FileOptions.SequentialScan);
                var header = new byte[12];
                stream.ReadExactly(header);
                if (!HasMagic(header)) throw new InvalidDataException($"'{Path.GetFileName(raw.Path)}' is geen BRIVATO-model.");
                // The length is read explicitly as little-endian from offset 8.
                var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8, 4));
                // At least 2 bytes, the size of "{}", at most 256 MiB, and the header must fit
                // inside the file.
                if (length < 2 || 12L + length > stream.Length || length > 256 * 1024 * 1024)
                    throw new InvalidDataException("GALNETRA-koplengte verwijst buiten het bronbestand.");
                var headerJson = new byte[length];
                stream.ReadExactly(headerJson);
                var bodyStart = 12 + length;
                var root = JsonNode.Parse(headerJson) as JsonObject
                    ?? throw new InvalidDataException("GALNETRA-kop is geen JSON-object.");
                var rawModels = root["modellen"] as JsonArray
                    ?? throw new InvalidDataException("GALNETRA-kop bevat geen modellen-array.");
                // A missing or non-integer "versie" counts as 2.
                int sourceVersion = root["versie"] is JsonValue v && v.TryGetValue<int>(out var parsedVersion)
                    ? parsedVersion : 2;
                // Keeps the highest source version of 4 or above, and otherwise 3. For example,
                // inputs with versions 2 and 5 give 5, and inputs with versions 2 and 3 give 3.
                preservedVersion = Math.Max(preservedVersion ?? 3,
                    sourceVersion >= 4 ? sourceVersion : 3);

                foreach (var modelNode in rawModels)
                {
                    if (modelNode is null) continue;
                    // Checked before each model, so extra source models are reported before the
                    // snapshot list is indexed out of range.
                    if (modelIndex >= snapshot.Models.Count)
                        throw new InvalidDataException("Rendererwerkstand bevat minder modellen dan de GALNETRA-bronnen.");

                    // A detached deep copy, so its descriptors can be edited and it can be added
                    // to a new array.
                    var model = JsonNode.Parse(modelNode.ToJsonString()) as JsonObject
                        ?? throw new InvalidDataException("Ongeldige modelkop in GALNETRA.");
                    var body = model["blok"] as JsonObject
                        ?? throw new InvalidDataException("Model in GALNETRA mist geometrieblok 'blok'.");

                    // Unlike MergeGalnetra, this carries every segment whose descriptor has
                    // integer "o" and "l", whatever its name. Segments without them are left
                    // untouched and get no body space.
                    foreach (var segment in body.ToArray())
                    {
                        if (segment.Value is not JsonObject descriptor ||
                            !TryNodeInt(descriptor["o"], out var localOffset) ||
                            !TryNodeInt(descriptor["l"], out var blockLength))
                        {
                            continue;
                        }

                        // Long arithmetic keeps the bounds check itself from overflowing on large
                        // offsets.
                        if (localOffset < 0 || blockLength < 0 || bodyStart + (long)localOffset + blockLength > stream.Length)
                            throw new InvalidDataException($"Blok '{segment.Key}' verwijst buiten het bronbestand.");
                        // The combined body must fit in int, because offsets are written back as
                        // int.
                        if (bodySize + blockLength > int.MaxValue)
                            throw new InvalidDataException("Deze federatie overschrijdt de huidige GALNETRA-bloklimiet van 2 GB.");

                        // The new offset in the combined body. The matching SessionBlock is queued
                        // so the bytes are copied later in this same order.
                        descriptor["o"] = checked((int)bodySize);
                        blocks.Add(new SessionBlock(raw.Path, bodyStart + (long)localOffset, blockLength));
                        bodySize += blockLength;
                    }

                    // The i-th non-null model across all inputs takes the key of
                    // snapshot.Models[i].
                    var persistentKey = snapshot.Models[modelIndex].Key;
                    if (string.IsNullOrWhiteSpace(persistentKey))
                        throw new InvalidDataException("Werkstandmodel mist een persistente sleutel.");
                    model["sessionModelKey"] = persistentKey;
                    mergedModels.Add(model);
                    modelIndex++;
                }
            }
            // The counts must match exactly, and the keys must be unique under ordinal comparison,
            // so that each model maps to exactly one snapshot entry.
            if (modelIndex != snapshot.Models.Count)
                throw new InvalidDataException("Rendererwerkstand en GALNETRA-bronnen bevatten niet hetzelfde aantal modellen.");
            if (snapshot.Models.Select(model => model.Key).Distinct(StringComparer.Ordinal).Count() != snapshot.Models.Count)
                throw new InvalidDataException("Persistente werkstandmodelsleutels zijn niet uniek.");
            var snapshotModels = new List<GalnetraModelState>(snapshot.Models.Count);
            foreach (var model in snapshot.Models)
            {
                var value = new GalnetraModelState
                {
                    Key = model.Key,
                    ElementCount = model.ElementCount,
                    GuidDigest = model.GuidDigest,
                    ModelVisible = model.ModelVisible
                };
                if (model.VisibilityBits is { } bits)
                {
                    // One bit per element, rounded up; 10 elements need (10 + 7) / 8 = 2 bytes.
                    var expectedLength = checked((model.ElementCount + 7) / 8);
                    if (bits.Length != expectedLength)
                        throw new InvalidDataException($"Zichtbaarheid voor model '{model.Key}' heeft een ongeldige lengte.");
                    // Same 2 GB body limit as the geometry blocks, because the bitset offset is
                    // also stored as int.
                    if (bodySize + bits.Length > int.MaxValue)
                        throw new InvalidDataException("Deze federatie overschrijdt de huidige GALNETRA-bloklimiet van 2 GB.");
                    value.VisibilityBlock = new GalnetraBlockReference
                    {
                        Offset = checked((int)bodySize),
                        Length = bits.Length,
                        Encoding = "bitset-lsb0"
                    };
                    // An inline block; the writer takes InlineData before it ever looks at
                    // SourcePath.
                    blocks.Add(new SessionBlock(SourcePath: null!, SourceOffset: 0, bits.Length, bits));
                    bodySize += bits.Length;
                }
                snapshotModels.Add(value);
            }
            // The header version is at least 3. The werkstand is rebuilt from the snapshot with
            // version 1 and the coordinate unit fixed to "mm". Only the colour mode is copied, and
            // the element and measurement lists are copied into new objects.
            var document = new JsonObject
            {
                ["versie"] = Math.Max(3, preservedVersion ?? 3),
                ["modellen"] = new JsonArray(mergedModels.ToArray()),
                ["werkstand"] = JsonSerializer.SerializeToNode(new GalnetraWorkstand
                {
                    Version = 1,
                    CoordinateUnit = "mm",
                    Camera = snapshot.Camera,
                    Color = snapshot.Color is null ? null : new GalnetraColorState { Mode = snapshot.Color.Mode },
                    Section = snapshot.Section,
                    Models = snapshotModels,
                    Selection = snapshot.Selection,
                    SelectionSet = snapshot.SelectionSet?.Select(element => new GalnetraElementReference
                    {
                        ModelKey = element.ModelKey,
                        LocalIndex = element.LocalIndex,
                        Guid = element.Guid
                    }).ToList(),
                    Isolation = snapshot.Isolation,
                    IsolationSet = snapshot.IsolationSet?.Select(element => new GalnetraElementReference
                    {
                        ModelKey = element.ModelKey,
                        LocalIndex = element.LocalIndex,
                        Guid = element.Guid
                    }).ToList(),
                    Measurements = snapshot.Measurements?.Select(measure => new GalnetraMeasurementState
                    {
                        StartWorld = measure.StartWorld.ToArray(),
                        EndWorld = measure.EndWorld.ToArray(),
                        Force3D = measure.Force3D
                    }).ToList()
                })!
            };
            // The header is complete only here, after every offset has been assigned, which is why
            // the header length can be written before the body.
            var headerBytes = Encoding.UTF8.GetBytes(document.ToJsonString());
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1_048_576, FileOptions.SequentialScan))
            {
                // Same prefix layout as MergeGalnetra: the magic, then the header length as a
                // little-endian int32 at offset 8, then the header.
                output.Write(Encoding.ASCII.GetBytes("BRIVATO1"));
                Span<byte> headerLength = stackalloc byte[sizeof(int)];
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(headerLength, headerBytes.Length);
                output.Write(headerLength);
                output.Write(headerBytes);
                // A rented array can be larger than requested. Math.Min with the remaining count
                // keeps each read within the block.
                var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1_048_576);
                try
                {
                    foreach (var block in blocks)
                    {
                        if (block.InlineData is { } inlineData)
                        {
                            output.Write(inlineData);
                            continue;
                        }
                        // Each block reopens its source file and seeks to the block's absolute
                        // offset, which is the body start plus the local offset.
                        using var source = new FileStream(block.SourcePath, FileMode.Open, FileAccess.Read,
                            FileShare.Read, 1_048_576, FileOptions.SequentialScan);
                        source.Position = block.SourceOffset;
                        var remaining = block.Length;
                        while (remaining > 0)
                        {
                            var read = source.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                            // A source that is shorter than its header promised makes the save
                            // fail instead of writing a short block.
                            if (read <= 0) throw new EndOfStreamException("GALNETRA-bronblok eindigde voortijdig.");
                            output.Write(buffer, 0, read);
                            remaining -= read;
                        }
                    }
                }
                finally
                {
                    System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                }
                // Flushes the data to disk before the rename, so the renamed file is not left
                // without its contents.
                output.Flush(flushToDisk: true);
            }
            // Replaces any existing output in one step. A failure before this point leaves the
            // previous output as it was.
            File.Move(temporaryPath, fullOutput, overwrite: true);
        }
        finally
        {
            // The cleanup runs on success and on failure: it removes the temporary output and
            // every unpacked input copy marked DeleteAfterUse.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
            foreach (var raw in rawInputs)
                if (raw.DeleteAfterUse) { try { File.Delete(raw.Path); } catch { } }
        }
    }

    /// <summary>
    /// DeleteAfterUse is true only for temporary raw copies that PrepareRawSessionInput unpacked
    /// from gzip.
    /// </summary>
    private sealed record SessionRawInput(string Path, bool DeleteAfterUse);
    /// <summary>
    /// Either a byte range of SourcePath or, when InlineData is set, those bytes written directly.
    /// </summary>
    private sealed record SessionBlock(
        string SourcePath, long SourceOffset, int Length, byte[]? InlineData = null);

    /// <summary>
    /// A file that starts with the magic is used in place. Anything else, including a file shorter
    /// than eight bytes, is treated as gzip, unpacked into the session-save temp folder and checked
    /// for the magic.
    /// </summary>
    private static SessionRawInput PrepareRawSessionInput(string inputPath)
    {
        var fullInput = Path.GetFullPath(inputPath);
        using (var probe = new FileStream(fullInput, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var magic = new byte[8];
            // A single Read may return fewer than eight bytes. That case falls through to the gzip
            // path instead of being rejected.
            if (probe.Read(magic, 0, magic.Length) == magic.Length && HasMagic(magic))
                return new SessionRawInput(fullInput, false);
        }

        var workDirectory = Path.Combine(Path.GetTempPath(), "BRIVATO Viewer", "session-save");
        Directory.CreateDirectory(workDirectory);
        var rawPath = Path.Combine(workDirectory, Guid.NewGuid().ToString("N") + ".galnetra");
        try
        {
            using (var input = new FileStream(fullInput, FileMode.Open, FileAccess.Read, FileShare.Read,
                       1_048_576, FileOptions.SequentialScan))
            using (var decompressor = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new FileStream(rawPath, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 1_048_576, FileOptions.SequentialScan))
                decompressor.CopyTo(output, 1_048_576);
            using var verified = new FileStream(rawPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var magic = new byte[8];
            verified.ReadExactly(magic);
            if (!HasMagic(magic)) throw new InvalidDataException("Uitgepakte bron mist BRIVATO-magic.");
            return new SessionRawInput(rawPath, true);
        }
        catch
        {
            // A failed unpack or check removes the partial copy and rethrows the original
            // exception.
            try { if (File.Exists(rawPath)) File.Delete(rawPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Accepts JSON numbers that read as int, or as long within int range. Objects, arrays, null
    /// and other values give false with value 0.
    /// </summary>
    private static bool TryNodeInt(JsonNode? node, out int value)
    {
        value = 0;
        if (node is not JsonValue number) return false;
        if (number.TryGetValue<int>(out value)) return true;
        if (number.TryGetValue<long>(out var wide) && wide >= int.MinValue && wide <= int.MaxValue)
        {
            value = (int)wide;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Compares the first eight bytes as ASCII; arrays shorter than eight bytes give false.
    /// </summary>
    private static bool HasMagic(byte[] b) => b.Length >= 8 && Encoding.ASCII.GetString(b,0,8)=="BRIVATO1";
    /// <summary>
    /// Unpacks a whole gzip buffer in memory. Data that is not gzip makes GZipStream throw
    /// InvalidDataException.
    /// </summary>
    private static byte[] Gunzip(byte[] gz){
        using var ms = new MemoryStream(gz);
        using var gs = new GZipStream(ms, CompressionMode.Decompress);
        using var o = new MemoryStream();
        gs.CopyTo(o);
        return o.ToArray();
    }
    /// <summary>
    /// leaveOpen keeps the memory stream usable after the gzip stream is disposed, and disposing it
    /// first writes the gzip trailer before ToArray.
    /// </summary>
    private static byte[] Gzip(byte[] raw){
        using var ms = new MemoryStream();
        using (var gs = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            gs.Write(raw, 0, raw.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// Uses default options and keeps only the bytes, discarding the timings and warnings.
    /// </summary>
    public static byte[] ConvertToGalnetra(string ifcPath) => ConvertToGalnetraWithDiagnostics(ifcPath).Bytes;

    /// <summary>
    /// ConvLock serialises every conversion in the process. A second caller blocks until the first
    /// finishes, and progress callbacks run while the lock is held.
    /// </summary>
    public static ConversionResult ConvertToGalnetraWithDiagnostics(
        string ifcPath,
        Action<ConversionProgress>? progress = null,
        bool skipOpeningSubtractions = false,
        bool ownEngine = false,
        string? ownEngineSkipReason = null)
    {
        lock (ConvLock)
        {
            return ConvertToGalnetraCore(
                ifcPath,
                progress,
                skipOpeningSubtractions,
                ownEngine,
                ownEngineSkipReason);
        }
    }

    /// <summary>
    /// Reads exception.ToString(), which includes inner exceptions, for "General Error Creating"
    /// labels, keeps one match per label and drops labels already skipped. Nothing is changed
    /// unless every failure checks out: the label exists, is a geometric representation item, has
    /// the exact runtime type name and has at least one parent representation. Then one transaction
    /// removes each item from its parents, and the labels are recorded with a warning each. True
    /// means items were removed.
    /// </summary>
    private static bool TrySkipExplicitFailedGeometry(
        IfcStore model, Exception exception, HashSet<int> skippedLabels, List<string> warnings)
    {
        var failures = ExplicitGeometryFailure.Matches(exception.ToString())
            .Cast<Match>().Where(match => match.Success)
            .GroupBy(match => int.Parse(match.Groups["label"].Value, Ci))
            .Select(group => group.First())
            .Where(match => !skippedLabels.Contains(int.Parse(match.Groups["label"].Value, Ci)))
            .ToArray();
        // Returns false when there is nothing new or the cap would be exceeded; for example, 6
        // already skipped plus 3 new is 9 > 8.
        if (failures.Length == 0 || skippedLabels.Count + failures.Length > MaxSkippedGeometryItems)
            return false;

        // Veiligheid eerst: ál het werk valideren, pas dan één atomaire transactie committen.
        var removals = new List<(IIfcGeometricRepresentationItem Item,
            IIfcRepresentation[] Parents, string Type)>();
        foreach (var failure in failures)
        {
            var label = int.Parse(failure.Groups["label"].Value, Ci);
            if (model.Instances[label] is not IIfcGeometricRepresentationItem item)
                return false;
            var type = failure.Groups["type"].Value;
            // The type check ensures that the label still points at the entity named in the error
            // text.
            if (!string.Equals(item.GetType().Name, type, StringComparison.Ordinal))
                return false;
            // Scans all representations, because one item can be shared by several of them; it has
            // to be removed from each.
            var parents = model.Instances.OfType<IIfcRepresentation>()
                .Where(r => r.Items.Any(candidate => candidate.EntityLabel == label))
                .ToArray();
            if (parents.Length == 0)
                return false;
            removals.Add((item, parents, type));
        }

        // If a Remove returns false, the method returns before Commit, so the removals are never
        // committed.
        using var removalTransaction = model.BeginTransaction("BRIVATO viewer: ongeldige rendergeometrie overslaan");
        foreach (var removal in removals)
            foreach (var representation in removal.Parents)
                if (!representation.Items.Remove(removal.Item))
                    return false;
        removalTransaction.Commit();
        // Runs only after a successful commit, so the skipped labels and warnings describe
        // removals that actually happened.
        foreach (var removal in removals)
        {
            var itemLabel = removal.Item.EntityLabel;
            skippedLabels.Add(itemLabel);
            // The owner is the first product whose representations include any of the parents;
            // otherwise the warning names the first parent representation.
            var product = model.Instances.OfType<IIfcProduct>().FirstOrDefault(product =>
                product.Representation?.Representations.Any(productRepresentation =>
                    removal.Parents.Any(parent => parent.EntityLabel == productRepresentation.EntityLabel)) == true);
            var owner = product is null
                ? $"representation #{removal.Parents[0].EntityLabel}"
                : $"{product.GetType().Name} #{product.EntityLabel}{FormatIfcName(product.Name?.ToString())}";
            warnings.Add($"{removal.Type} #{itemLabel} uit {owner} is niet gerenderd");
        }
        return true;
    }

    /// <summary>
    /// Splitting with a null separator splits on whitespace, so runs of spaces, tabs and newlines
    /// become single spaces. Names longer than 96 characters become the first 93 plus "...". The
    /// result starts with a space and is quoted, ready to append.
    /// </summary>
    private static string FormatIfcName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var normalized = string.Join(" ", name.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length > 96) normalized = normalized[..93] + "...";
        return $" '{normalized}'";
    }

    /// <summary>
    /// Each section sits in its own try, so one unreadable part yields null for that field and a
    /// warning while the rest is still filled. Angles and lengths that are not finite become null.
    /// lengthUnitToMetres is passed in, not read here.
    /// </summary>
    private static JsonObject ReadGeoreference(IfcStore model, double sourceLengthToMetres)
    {
        var warnings = new JsonArray();
        void Fail(string section, Exception ex) {
            var warning = $"{section} niet leesbaar ({ex.GetType().Name}: {ex.Message})";
            warnings.Add(warning); Note($"georeferentie: {warning}"); }
        string? schema = null;
        try {
            schema =
                model.Header?.FileSchema?.Schemas?.FirstOrDefault(
                    name => !string.IsNullOrWhiteSpace(name))?.Trim();
            // Falls back to the schema enum in upper case when the file header names no schema.
            if (string.IsNullOrEmpty(schema))
                schema = model.SchemaVersion.ToString().ToUpperInvariant();
        } catch (Exception ex) { Fail("schema", ex); }
        JsonObject? site = null;
        try {
        // Taking the lowest entity label makes the choice the same on every run when a file has
        // several sites; the same rule applies to the project, map conversion and CRS.
        var siteEntity = model.Instances.OfType<IIfcSite>().OrderBy(item => item.EntityLabel).FirstOrDefault();
        if (siteEntity is not null)
        {
            site = new JsonObject
            {
                ["name"] = GeoText(siteEntity.Name),
                ["refLatitude"] = SiteAngle(siteEntity.RefLatitude, "RefLatitude", 90),
                ["refLongitude"] = SiteAngle(siteEntity.RefLongitude, "RefLongitude", 180),
                ["refElevation"] = siteEntity.RefElevation is { } elevation ? GeoFinite(elevation) : null
            };
        }
        } catch (Exception ex) { Fail("IfcSite", ex); }
        // Latitude is limited to ±90 and longitude to ±180. An out-of-range value is still
        // returned, with a warning added.
        double?
            SiteAngle(Xbim.Ifc4.MeasureResource.IfcCompoundPlaneAngleMeasure? measure,
                string field, double limit)
        {
            if (!measure.HasValue) return null;
            try
            {
                var degrees = CompoundAngleDegrees(measure.Value.ToArray());
                if (degrees is { } value && Math.Abs(value) > limit)
                {
                    var warning =
                        $"IfcSite.{field} = {value.ToString("R", Ci)}° ligt buiten ±{limit.ToString(Ci)}°";
                    warnings.Add(warning);
                    Note($"georeferentie: {warning}");
                }
                return degrees;
            }
            catch (Exception ex)
            {
                Fail($"IfcSite.{field}", ex);
                return null;
            }
        }
        JsonObject? project = null;
        try {
        var projectEntity = model.Instances.OfType<IIfcProject>()
            .OrderBy(item => item.EntityLabel).FirstOrDefault();
        if (projectEntity is not null)
        {
            project = new JsonObject
            {
                ["name"] = GeoText(projectEntity.Name),
                ["phase"] = GeoText(projectEntity.Phase)
            };
        }
        } catch (Exception ex) { Fail("IfcProject", ex); }
        JsonObject? mapConversion = null;
        IIfcProjectedCRS? projectedCrs = null;
        // These two sections are skipped for IFC2X3, where map conversion and projected CRS
        // entities do not exist.
        if (model.SchemaVersion != Xbim.Common.Step21.XbimSchemaVersion.Ifc2X3) try {
        var map = model.Instances.OfType<IIfcMapConversion>().OrderBy(item => item.EntityLabel).FirstOrDefault();
        if (map is not null)
        {
            mapConversion = new JsonObject
            {
                ["eastings"] = GeoFinite(map.Eastings),
                ["northings"] = GeoFinite(map.Northings),
                ["orthogonalHeight"] = GeoFinite(map.OrthogonalHeight),
                ["xAxisAbscissa"] = map.XAxisAbscissa is { } x ? GeoFinite(x) : null,
                ["xAxisOrdinate"] = map.XAxisOrdinate is { } y ? GeoFinite(y) : null,
                ["scale"] = map.Scale is { } scale ? GeoFinite(scale) : null
            };
            // A TargetCRS that is not a projected CRS leaves this null, so the CRS section falls
            // back to the first projected CRS in the model.
            projectedCrs = map.TargetCRS as IIfcProjectedCRS;
        }
        } catch (Exception ex) { Fail("IfcMapConversion", ex); }
        JsonObject? crs = null;
        if (model.SchemaVersion != Xbim.Common.Step21.XbimSchemaVersion.Ifc2X3) try {
        var projected = projectedCrs
            ?? model.Instances.OfType<IIfcProjectedCRS>().OrderBy(item => item.EntityLabel).FirstOrDefault();
        if (projected is not null)
        {
            crs = new JsonObject
            {
                ["name"] = GeoText(projected.Name),
                ["geodeticDatum"] = GeoText(projected.GeodeticDatum),
                ["mapUnitToMetres"] = LengthUnitToMetres(projected.MapUnit)
            };
        }
        } catch (Exception ex) { Fail("IfcProjectedCRS", ex); }
        double trueNorth = 0;
        var trueNorthSource = "default";
        double? contextWorldRotation = null;
        try {
        // Subcontexts are excluded. Contexts of type "Model" come first, then 3D contexts, then
        // lower labels. If any Model context exists, only those are candidates.
        var contexts = model.Instances.OfType<IIfcGeometricRepresentationContext>()
            .Where(context => context is not IIfcGeometricRepresentationSubContext)
            .OrderBy(context => IsModelContext(context) ? 0 : 1)
            .ThenBy(context => (long)context.CoordinateSpaceDimension == 3 ? 0 : 1)
            .ThenBy(context => context.EntityLabel)
            .ToList();
        var candidates = contexts.Any(IsModelContext)
            ? contexts.Where(IsModelContext).ToList() : contexts;
        IIfcGeometricRepresentationContext? selected = null;
        // The first candidate with a usable TrueNorth direction sets the angle. If none has one,
        // the angle stays 0 with source "default", but the first candidate still supplies the WCS
        // rotation.
        foreach (var candidate in candidates)
        {
            if (!TryDirectionXY(candidate.TrueNorth, out var northX, out var northY)) continue;
            trueNorth = TrueNorthDegrees(northX, northY);
            trueNorthSource = "ifc";
            selected = candidate;
            break;
        }
        selected ??= candidates.FirstOrDefault();
        if (selected is not null)
            contextWorldRotation = WcsRotationDegrees(selected.WorldCoordinateSystem);
        } catch (Exception ex) { trueNorth = 0; trueNorthSource = "default"; Fail("TrueNorth", ex); }

        return new JsonObject {
            ["schema"] = schema, ["site"] = site, ["project"] = project,
            ["mapConversion"] = mapConversion, ["crs"] = crs,
            ["trueNorthDeg"] = trueNorth, ["trueNorthSource"] = trueNorthSource,
            ["lengthUnitToMetres"] = GeoFinite(sourceLengthToMetres), ["wcsRotationDeg"] = contextWorldRotation,
            ["warnings"] = warnings };
    }
    /// <summary>
    /// Trims the context type and compares it case-insensitively, so " model" counts as a Model
    /// context.
    /// </summary>
    private static bool IsModelContext(IIfcGeometricRepresentationContext context)
        => string.Equals(context.ContextType?.ToString()?.Trim(), "Model", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only X and Y are used, and they are not normalised. A null direction, a non-finite length,
    /// or a direction with almost no horizontal part such as (0,0,1) gives false.
    /// </summary>
    private static bool TryDirectionXY(IIfcDirection? direction, out double x, out double y)
    {
        x = y = 0;
        if (direction is null) return false;
        x = direction.X; y = direction.Y;
        var length = Math.Sqrt(x * x + y * y);
        return double.IsFinite(length) && length > 1e-12;
    }
    /// <summary>
    /// atan2(-x, y) in degrees, then normalised: (0,1) gives 0, (-1,0) gives 90, (1,0) gives -90,
    /// and (-0.5, √3/2) gives 30.
    /// </summary>
    internal static double TrueNorthDegrees(double northX, double northY)
        => NormalizeDegrees(Math.Atan2(-northX, northY) * 180 / Math.PI);

    /// <summary>
    /// The angle of the placement's RefDirection from +X in the XY plane; (1,1) gives 45. A missing
    /// or vertical RefDirection gives 0.
    /// </summary>
    private static double WcsRotationDegrees(IIfcAxis2Placement worldCoordinateSystem)
    {
        var direction = worldCoordinateSystem is IIfcAxis2Placement3D p3
            ? p3.RefDirection
            : (worldCoordinateSystem as IIfcAxis2Placement2D)?.RefDirection;
        if (!TryDirectionXY(direction, out var dx, out var dy)) return 0;
        return NormalizeDegrees(Math.Atan2(dy, dx) * 180 / Math.PI);
    }

    /// <summary>
    /// The % operator keeps the sign, rounding to 9 decimals hides float noise, and the result
    /// lands in (-180, 180]. 540 gives 180, -180 gives 180, and -0.0 becomes +0.0 through the final
    /// comparison.
    /// </summary>
    private static double NormalizeDegrees(double degrees)
    {
        var wrapped = Math.Round(degrees % 360, 9, MidpointRounding.AwayFromZero);
        if (wrapped <= -180) wrapped += 360;
        else if (wrapped > 180) wrapped -= 360;
        return wrapped == 0 ? 0 : wrapped;
    }

    /// <summary>
    /// The sign comes from the first non-zero part, and all parts add by absolute value: degrees,
    /// minutes/60, seconds/3600, and millionths of a second/3.6e9. For example, [4,18,0,360000]
    /// gives 4 + 0.3 + 0.0001 = 4.3001, and [-4,30,0] and [0,-30,0] give -4.5 and -0.5. The result
    /// is rounded to 8 decimals.
    /// </summary>
    internal static double? CompoundAngleDegrees(IReadOnlyList<long> parts)
    {
        if (parts is null || parts.Count == 0) return null;
        double sign = 1;
        foreach (var part in parts) if (part != 0) { sign = part < 0 ? -1 : 1; break; }
        double absolute = Math.Abs((double)parts[0])
            + (parts.Count > 1 ? Math.Abs((double)parts[1]) / 60 : 0)
            + (parts.Count > 2 ? Math.Abs((double)parts[2]) / 3600 : 0)
            + (parts.Count > 3 ? Math.Abs((double)parts[3]) / 3_600_000_000 : 0);
        var value = Math.Round(sign * absolute, 8, MidpointRounding.AwayFromZero);
        return double.IsFinite(value) ? value : null;
    }

    /// <summary>
    /// An SI metre with a listed prefix maps to its factor, with no prefix giving 1 and other
    /// prefixes null. A conversion-based length unit multiplies its numeric factor by its SI base
    /// unit in metres; for example, 0.3048 × 1 gives 0.3048. Any other unit gives null.
    /// </summary>
    private static double? LengthUnitToMetres(IIfcNamedUnit? unit)
    {
        switch (unit)
        {
            case IIfcSIUnit { UnitType: Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, Name: IfcSIUnitName.METRE } si:
                return si.Prefix switch
                {
                    IfcSIPrefix.KILO => 1000d,
                    IfcSIPrefix.HECTO => 100d,
                    IfcSIPrefix.DECA => 10d,
                    IfcSIPrefix.DECI => 0.1d,
                    IfcSIPrefix.CENTI => 0.01d,
                    IfcSIPrefix.MILLI => 0.001d,
                    IfcSIPrefix.MICRO => 0.000001d,
                    null => 1d,
                    _ => null
                };
            case IIfcConversionBasedUnit { UnitType: Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT } conversionUnit:
                var rawFactor = conversionUnit.ConversionFactor?.ValueComponent?.Value;
                var baseFactor = conversionUnit.ConversionFactor?.UnitComponent is IIfcSIUnit baseUnit
                    ? LengthUnitToMetres(baseUnit) : null;
                return rawFactor is IConvertible factor && baseFactor is { } metres
                    ? GeoFinite(factor.ToDouble(Ci) * metres) : null;
        }
        return null;
    }

    /// <summary>
    /// Keeps NaN and infinities out of the JSON by turning them into null.
    /// </summary>
    private static double? GeoFinite(double value) => double.IsFinite(value) ? value : null;
    /// <summary>
    /// Trims the text; null, empty or whitespace-only values become null.
    /// </summary>
    private static string? GeoText(object? value)
    {
        var text = value?.ToString()?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Checks the angle helpers against fixed cases, each within 1e-9. It also checks that
    /// NormalizeDegrees(-0.0) returns +0.0 bit for bit.
    /// </summary>
    internal static bool GeoreferenceMathSelfTest()
    {
        static bool Near(double? actual, double expected) => actual is { } value && Math.Abs(value - expected) < 1e-9;

        return
            Near(CompoundAngleDegrees([52, 5, 24, 0]), 52.09) &&
            Near(CompoundAngleDegrees([4, 18, 0, 360_000]), 4.3001) &&
            Near(CompoundAngleDegrees([-4, -30, 0]), -4.5) &&
            Near(CompoundAngleDegrees([-4, 30, 0]), -4.5) &&
            Near(CompoundAngleDegrees([0, -30, 0]), -0.5) &&
            CompoundAngleDegrees([]) is null &&
            Near(TrueNorthDegrees(0, 1), 0) &&
            Near(TrueNorthDegrees(-1, 0), 90) &&
            Near(TrueNorthDegrees(1, 0), -90) &&
            Near(TrueNorthDegrees(0, -1), 180) &&
            Near(TrueNorthDegrees(-0.5, Math.Sqrt(3) / 2), 30) &&
            Near(NormalizeDegrees(-180), 180) &&
            Near(NormalizeDegrees(540), 180) &&
            BitConverter.DoubleToInt64Bits(NormalizeDegrees(-0.0)) == 0;
    }

    /// <summary>
    /// Products counts the distinct products changed; Draws counts the draws whose opacity was
    /// capped.
    /// </summary>
    internal readonly record struct WindowTransparencyFallbackResult(int Products, int Draws);

    /// <summary>
    /// Two passes. The first validates every product id and marks window products that have any
    /// draw with opacity below 250. The second caps at 71 every draw of a window product with no
    /// such draw. A window with at least one draw below 250 keeps all its values. Mismatched
    /// lengths or an id outside productIsWindow throw before anything is changed.
    /// </summary>
    internal static WindowTransparencyFallbackResult ApplyOpaqueWindowTransparencyFallback(
        IReadOnlyList<int> drawProductIds, IList<byte> drawOpacity, IReadOnlyList<bool> productIsWindow)
    {
        if (drawProductIds.Count != drawOpacity.Count)
            throw new InvalidDataException("Interne raamtransparantie-tabellen hebben niet dezelfde lengte.");
        var productHasTransparentDraw = new bool[productIsWindow.Count];
        for (var draw = 0; draw < drawProductIds.Count; draw++)
        {
            var productId = drawProductIds[draw];
            if (productId < 0 || productId >= productIsWindow.Count)
                throw new InvalidDataException("Raamtransparantie verwijst naar een onbekend ProductId.");
            if (productIsWindow[productId] && drawOpacity[draw] < 250)
                productHasTransparentDraw[productId] = true;
        }
        var normalized = new bool[productIsWindow.Count];
        int normalizedDraws = 0;
        for (var draw = 0; draw < drawProductIds.Count; draw++)
        {
            var productId = drawProductIds[draw];
            if (!productIsWindow[productId] || productHasTransparentDraw[productId]) continue;
            // Math.Min means an opacity already below 71 is never raised.
            drawOpacity[draw] = Math.Min(drawOpacity[draw], (byte)71);
            normalized[productId] = true;
            normalizedDraws++;
        }
        return new WindowTransparencyFallbackResult(normalized.Count(value => value), normalizedDraws);
    }

    /// <summary>
    /// Product 0 is a window with draws 255 and 255, so both become 71. Product 1 is a window but
    /// already has a draw of 38, so it is left as is. Product 2 is not a window. The expected
    /// result is therefore (1 product, 2 draws).
    /// </summary>
    internal static bool WindowTransparencyFallbackContractSelfTest()
    {
        int[] productIds = [0, 0, 1, 1, 2];
        var opacity = new byte[] { 255, 255, 255, 38, 255 };
        bool[] isWindow = [true, true, false];
        var result = ApplyOpaqueWindowTransparencyFallback(productIds, opacity, isWindow);
        return result == new WindowTransparencyFallbackResult(1, 2) &&
            opacity.SequenceEqual(new byte[] { 71, 71, 255, 38, 255 });
    }

    /// <summary>
    /// An IOException that carries a code such as "IFCZIP_EMPTY" or "IFCZIP_CORRUPT" next to its
    /// message.
    /// </summary>
    internal sealed class IfcZipImportException : IOException
    {
        internal IfcZipImportException(string errorCode, string message, Exception? innerException = null)
            : base(message, innerException) => ErrorCode = errorCode;

        internal string ErrorCode { get; }
    }

    /// <summary>
    /// Paths ending in .ifczip or .zip must contain exactly one non-empty .ifc entry within the
    /// limit. It is extracted to a temporary file, and the path goes out through tempIfc. Progress
    /// runs from 0 while checking, 1–15 while extracting and 15–100 while xbim opens the file.
    /// InvalidDataException from the archive becomes IFCZIP_CORRUPT; other exceptions pass through.
    /// Any other path is opened directly.
    /// </summary>
    private static IfcStore OpenModelWithZipFallback(string path, ref string? tempIfc,
        Xbim.Common.ReportProgressDelegate? progressDelegate = null)
    {
        // Een beschadigd of ongeldig IFCZIP-pakket levert een leesbare IfcZipImportException op
        // in plaats van een verwarrend xbim-foutbericht.
        if (path.EndsWith(".ifczip", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            progressDelegate?.Invoke(0, "IFCZIP controleren");
            try
            {
                using var source = ZipFile.OpenRead(path);

                // Entries with an empty Name are directory entries and are excluded. .ifc files in
                // subfolders count, so the check covers the whole archive.
                var ifcEntries = source.Entries
                    .Where(static entry => !string.IsNullOrEmpty(entry.Name) &&
                                           entry.FullName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (ifcEntries.Length == 0)
                {
                    throw new IfcZipImportException(
                        "IFCZIP_EMPTY",
                        "Dit IFCZIP-archief bevat geen IFC-bestand.");
                }
                if (ifcEntries.Length != 1)
                {
                    throw new IfcZipImportException(
                        "IFCZIP_MULTIPLE",
                        $"Dit IFCZIP-archief moet exact één IFC-bestand bevatten; gevonden: {ifcEntries.Length}.");
                }
                var entry = ifcEntries[0];
                if (entry.Length <= 0)
                {
                    throw new IfcZipImportException(
                        "IFCZIP_EMPTY_ENTRY",
                        "Het IFC-bestand in dit IFCZIP-archief is leeg.");
                }
                if (entry.Length > MaxIfcZipEntryBytes)
                {
                    throw new IfcZipImportException(
                        "IFCZIP_TOO_LARGE",
                        "Het uitgepakte IFC-bestand is groter dan de veilige limiet van 4 GB.");
                }
                // tempIfc is assigned before extraction, so the caller receives the path even if
                // the copy or the open fails afterwards.
                tempIfc = ResolveIfcZipTempPath();
                Directory.CreateDirectory(Path.GetDirectoryName(tempIfc)!);
                using (var input = entry.Open())
                using (var output = new FileStream(
                    tempIfc,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    1024 * 1024))
                {
                    var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1024 * 1024);
                    try
                    {
                        long copied = 0;
                        int read;
                        var lastPercent = -1;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            copied += read;
                            if (copied > MaxIfcZipEntryBytes)
                            {
                                throw new IfcZipImportException(
                                    "IFCZIP_TOO_LARGE",
                                    "Het uitgepakte IFC-bestand is groter dan de veilige limiet van 4 GB.");
                            }

                            // 1%-15% is het uitpakken vóór IfcStore.Open.
                            var percent = 1 + (int)Math.Min(14, copied * 14 / Math.Max(1, entry.Length));
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                progressDelegate?.Invoke(percent, "IFCZIP uitpakken");
                            }
                        }
                    }
                    finally
                    {
                        System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                    }
                }
                Note($"IFCZIP uitgepakt: {entry.Name}");
                // Maps xbim's 0–100 onto 15–100; 50 becomes 15 + 50·85/100 = 57.
                Xbim.Common.ReportProgressDelegate? openProgress = progressDelegate is null ? null
                    : (percent, state) => progressDelegate(15 + Math.Clamp(percent, 0, 100) * 85 / 100, state);
                return IfcStore.Open(tempIfc, null, null, openProgress, Xbim.IO.XbimDBAccess.Read);
            }
            catch (IfcZipImportException)
            {
                throw;
            }
            catch (InvalidDataException ex)
            {
                throw new IfcZipImportException(
                    "IFCZIP_CORRUPT",
                    "Dit IFCZIP-archief is beschadigd of kan niet worden gelezen.",
                    ex);
            }
        }
        return IfcStore.Open(path, null, null, progressDelegate, Xbim.IO.XbimDBAccess.Read);
    }

    /// <summary>
    /// The override is accepted only if its full path lies inside the temp root. A relative path
    /// that starts with "..\" or is rooted, as with another drive, is rejected. The file name must
    /// also start with "ifczip-" and end in ".ifc". Otherwise a fresh GUID-named file under
    /// BrivatoViewer/converter is used.
    /// </summary>
    private static string ResolveIfcZipTempPath()
    {
        // Standaard %TEMP%/BrivatoViewer/converter; optioneel BRIVATO_IFCZIP_TEMP_PATH binnen de tijdelijke map.
        var tempRoot = Path.GetFullPath(Path.GetTempPath());
        var overridePath = Environment.GetEnvironmentVariable(IfcZipTempPathEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            var candidate = Path.GetFullPath(overridePath);
            var relative = Path.GetRelativePath(tempRoot, candidate);
            var name = Path.GetFileName(candidate);
            if (!relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) &&
                !Path.IsPathRooted(relative) &&
                name.StartsWith("ifczip-", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetExtension(name), ".ifc", StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }
        return Path.Combine(
            Path.Combine(tempRoot, "BrivatoViewer", "converter"),
            "ifczip-" + Guid.NewGuid().ToString("N") + ".ifc");
    }

    /// <summary>
    /// Always uses the xbim-only key, with ownEngine false. Any failure to hash is logged and
    /// reported as null.
    /// </summary>
    private static string? TryGetCachePath(string ifcPath)
    {
        try
        {
            return CachePathForKey(ComputeCacheKey(ifcPath, false));
        }
        catch (Exception ex)
        {
            Note($"cache-sleutel overgeslagen ({ex.GetType().Name}: {ex.Message})");
            return null;
        }
    }

    /// <summary>
    /// Only a valid key is accepted, so the result is always a file directly inside CacheDirectory.
    /// </summary>
    internal static string CachePathForKey(string cacheKey)
    {
        if (!IsCacheKey(cacheKey)) throw new ArgumentException("Ongeldige cachesleutel.", nameof(cacheKey));
        return Path.Combine(CacheDirectory, cacheKey + ".galnetra");
    }

    /// <summary>
    /// Same folder that LoadOrConvert and Note build inline.
    /// </summary>
    internal static string CacheDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Brivato", "viewer-cache");

    /// <summary>
    /// Exactly 64 lowercase hex characters, which is the shape ComputeCacheKey produces; upper-case
    /// hex is rejected.
    /// </summary>
    internal static bool IsCacheKey(string? value)
        => value is { Length: 64 } && value.All(ch =>
            (ch is >= '0' and <= '9') || (ch is >= 'a' and <= 'f'));

    /// <summary>
    /// Hashes the salt and then the file contents in 1 MiB chunks, checking for cancellation before
    /// each chunk is added. The same contents at another path give the same key, and changing any
    /// byte gives a new one. The result is lowercased to match IsCacheKey.
    /// </summary>
    internal static string ComputeCacheKey(string ifcPath,
        bool ownEngine,
        System.Threading.CancellationToken cancellationToken = default)
    {
        Interlocked.Increment(ref _cacheKeyComputations);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Salt-samenstelling ongewijzigd als geen eigen-motormodel is gekozen (sleutels blijven
        // stabiel); gekozen maakt de sleutel self-describing (eigen stuk != strikt-xbim stuk).
        digest.AppendData(Encoding.ASCII.GetBytes(CacheKeySaltFor(ownEngine)));
        using var stream = new FileStream(
            ifcPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, FileOptions.SequentialScan);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            digest.AppendData(buffer, 0, read);
        }
        return Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Stores the message in LastNote, traces it and appends it with a local timestamp to cache.log
    /// in the cache folder.
    /// </summary>
    private static void Note(string msg)
    {
        LastNote = msg;
        Trace.WriteLine("[NativeIfcService] " + msg);
        // Ook naar cache.log in de cachemap; falen stil - loggen mag de conversie nooit breken.
        try
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Brivato", "viewer-cache");
            Directory.CreateDirectory(dir);
            File.AppendAllText(System.IO.Path.Combine(dir, "cache.log"),
                DateTime.Now.ToString("s", Ci) + "  " + msg + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Shared by all callers and holds only the most recent message from any thread.
    /// </summary>
    public static string? LastNote { get; private set; }
    /// <summary>
    /// Applies the full matrix to a point, translation included, and returns the components as
    /// doubles.
    /// </summary>
    private static (double x, double y, double z) TransformPoint(XbimMatrix3D m, double x, double y, double z)
    { var p = m.Transform(new XbimPoint3D(x, y, z)); return (p.X, p.Y, p.Z); }

    /// <summary>
    /// BlockCopy keeps the machine's byte order, which is little-endian on common platforms.
    /// </summary>
    private static byte[] FloatsToBytes(List<float> f)
    {
        var bytes = new byte[f.Count * sizeof(float)];
        Buffer.BlockCopy(f.ToArray(), 0, bytes, 0, bytes.Length);
        return bytes;
    }
    private static byte[] UintsToBytes(List<uint> u)
    {
        var bytes = new byte[u.Count * sizeof(uint)];
        Buffer.BlockCopy(u.ToArray(), 0, bytes, 0, bytes.Length);
        return bytes;
    }
    /// <summary>
    /// Unlike the float and uint helpers, this writes each value big-endian, high byte first;
    /// 0x1234 becomes 0x12, 0x34.
    /// </summary>
    private static byte[] PackedNormalsToBytes(List<ushort> values)
    {
        var bytes = new byte[values.Count * sizeof(ushort)];
        for (var index = 0; index < values.Count; index++)
        {
            bytes[index * 2] = (byte)(values[index] >> 8);
            bytes[index * 2 + 1] = (byte)(values[index] & 0xFF);
        }
        return bytes;
    }
    /// <summary>
    /// RGB components from 0 to 1 per IFC type name, with a default for any other type. Each call
    /// creates a new array, so callers may change it.
    /// </summary>
    private static float[] ColorFor(string type) => type switch {
        "IfcSpace"=>new[]{0.28f,0.68f,0.78f}, "IfcWall" or "IfcWallStandardCase"=>new[]{0.80f,0.78f,0.74f},
        "IfcSlab"=>new[]{0.62f,0.62f,0.64f}, "IfcRoof"=>new[]{0.45f,0.30f,0.25f},
        "IfcWindow"=>new[]{0.55f,0.75f,0.90f}, "IfcDoor"=>new[]{0.60f,0.42f,0.28f},
        "IfcBeam" or "IfcColumn" or "IfcMember"=>new[]{0.50f,0.55f,0.62f},
        "IfcStair" or "IfcStairFlight" or "IfcRailing"=>new[]{0.55f,0.55f,0.58f},
        "IfcCovering"=>new[]{0.85f,0.85f,0.85f}, "IfcPlate"=>new[]{0.6f,0.6f,0.65f},
        "IfcFurnishingElement" or "IfcFurniture"=>new[]{0.70f,0.60f,0.45f},
        _=>new[]{0.72f,0.74f,0.78f} };

    /// <summary>
    /// Removes a leading "Ifc", then a trailing "StandardCase", then a trailing "Type" when
    /// something remains: "IfcWallStandardCase" and "IfcWallType" both become "Wall". "IfcType"
    /// stays "Type", and "Ifc" alone returns the original name.
    /// </summary>
    internal static string TrimIfcTypeName(string typeName)
    {
        var name = typeName.StartsWith("Ifc", StringComparison.Ordinal) ? typeName[3..] : typeName;
        if (name.EndsWith("StandardCase", StringComparison.Ordinal))
            name = name[..(name.Length - "StandardCase".Length)];
        if (name.EndsWith("Type", StringComparison.Ordinal) && name.Length > 4)
            name = name[..(name.Length - 4)];
        return name.Length != 0 ? name : typeName;
    }

    /// <summary>
    /// Keeps the text after the last underscore and trims it. Trailing digits are removed only when
    /// whitespace comes before them: "X_Supply Air 2" becomes "Supply Air", while "Pipe12" is
    /// unchanged. An empty result falls back to the original name.
    /// </summary>
    internal static string TrimSystemName(string systemName)
    {
        var name = systemName;
        var underscore = name.LastIndexOf('_');
        if (underscore >= 0) name = name[(underscore + 1)..];
        name = name.Trim();
        var end = name.Length;
        while (end > 0 && char.IsDigit(name[end - 1])) end--;
        if (end < name.Length && end > 0 && char.IsWhiteSpace(name[end - 1]))
        {
            var trimmedEnd = end;
            while (trimmedEnd > 0 && char.IsWhiteSpace(name[trimmedEnd - 1])) trimmedEnd--;
            name = name[..trimmedEnd].Trim();
        }
        return name.Length != 0 ? name : systemName;
    }

    // IfcSpace-opaciteit wordt begrensd op 72.
    internal static (float[] color, byte opacity) ApplyOpaqueMaterialDefaults((float[] color, byte opacity) material,
        string typeName)
        => string.Equals(typeName, "IfcSpace", StringComparison.Ordinal)
            ? (material.color, Math.Min(material.opacity, (byte)72)) : material;
}
