/*
 * Tests the web-share path end to end. A fixture project is exported to a gzip web package, which
 * is then parsed back on its own and checked for container, geometry and scene against the source
 * scene. Encryption and link round trips are then tested, and optionally a real upload as well.
 * RunAsync drives everything, and RunOffline must run first because it writes web_v3.brivato to
 * the output folder that RunUploadAsync reads back. Every outcome is added as a Check to one
 * shared list, and run metadata goes into one shared JsonObject that RunAsync writes as
 * share_selftest.json in its finally block.
 */
namespace LorviTix;

using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Testmodus voor de deelfunctie: maakt het webpakket van een project-fixture, leest het terug,
/// vergelijkt het met de bron en (met BRIVATO_SHARETEST_UPLOAD_BASE) doet een echte upload
/// met een echte link en leest die terug. Resultaat: share_selftest.json + .brivato + link.txt in outDir.
/// </summary>
public static class ShareSelfTest
{
    public const string EnvironmentVariable = "BRIVATO_SHARETEST";
    /// <summary>
    /// When this holds a non-blank base address, RunAsync also does the real upload round trip
    /// after the offline checks.
    /// </summary>
    public const string UploadEnvironmentVariable = "BRIVATO_SHARETEST_UPLOAD_BASE";
    public const string ResultFileName = "share_selftest.json";

    /// <summary>
    /// Contains non-ASCII letters so that the NFC check in RunOffline has a composed form that
    /// actually changes when decomposed; it is also written out to share_pw.password.txt.
    /// </summary>
    public const string TestPassword = "Brivato-test-2026 éü";

    /// <summary>spec is "pad_naar_fixture.ifc.galnetra|uitvoermap" of alleen het pad; de map is dan brivato_sharetest in de tijdelijke map.</summary>
    public static async Task<bool> RunAsync(string spec, CancellationToken cancellationToken = default)
    {
        // The last pipe splits the spec, so "a.galnetra|out" gives fixture "a.galnetra" and outDir
        // "out"; without a pipe the whole spec is the fixture.
        var pipe = spec.LastIndexOf('|');
        var fixture = (pipe >= 0 ? spec[..pipe] : spec).Trim();
        var outDir = pipe >= 0 ? spec[(pipe + 1)..].Trim() : Path.Combine(Path.GetTempPath(), "brivato_sharetest");

        var checks = new List<Check>();
        var log = new JsonObject
        {
            ["test"] = "share",
            ["fixture"] = fixture,
            ["outDir"] = outDir,
            ["viewerVersion"] = typeof(ShareSelfTest).Assembly.GetName().Version?.ToString() ?? "?",
            ["buildTimestampUtc"] = BuildTimestampUtc(),
            ["runTimestampUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        };

        var passed = false;
        try
        {
            Directory.CreateDirectory(outDir);
            // The synchronous offline work runs on the thread pool; the token can only stop it
            // before it starts.
            await Task.Run(() => RunOffline(fixture, outDir, log, checks), cancellationToken);

            var uploadBase = Environment.GetEnvironmentVariable(UploadEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(uploadBase))
                await RunUploadAsync(uploadBase, outDir, log, checks, cancellationToken);
            else
                log["upload"] = "overgeslagen (BRIVATO_SHARETEST_UPLOAD_BASE niet gezet)";

            // An empty check list counts as a failure, so a run that recorded nothing never
            // passes.
            passed = checks.Count > 0 && checks.All(check => check.Ok);
        }
        catch (Exception exception)
        {
            checks.Add(new Check("exception", false, $"{exception.GetType().Name}: {exception.Message}"));
            log["exception"] = exception.ToString();
        }
        finally
        {
            log["passed"] = passed;
            log["failed"] = checks.Count(check => !check.Ok);
            log["checks"] = new JsonArray(checks.Select(check => (JsonNode)new JsonObject
            {
                ["name"] = check.Name,
                ["ok"] = check.Ok,
                ["detail"] = check.Detail,
            }).ToArray());
            // The report is written even after a failure; only an IOException here is swallowed,
            // and it forces a false result because no report exists.
            try
            {
                Directory.CreateDirectory(outDir);
                var resultPath = Path.Combine(outDir, ResultFileName);
                // Indented JSON written as UTF-8 without a byte order mark.
                var resultJson = log.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(resultPath, resultJson, new UTF8Encoding(false));
            }
            catch (IOException) { passed = false; }
        }
        return passed;
    }

    /// <summary>Webpakket vanuit het project, terug lezen, alles vergelijken met de bron, en het versleutelen testen.</summary>
    private static void RunOffline(string fixture, string outDir, JsonObject log, List<Check> checks)
    {
        if (!File.Exists(fixture))
            throw new FileNotFoundException("Fixture bestaat niet.", fixture);

        var stopwatch = Stopwatch.StartNew();
        // The timing covers only this first export; the later size-guard export is not timed.
        var export = WebShareExporter.ExportSessionFile(fixture, null);
        stopwatch.Stop();
        var package = export.Package;
        // Saved to disk so that RunUploadAsync can upload exactly these bytes.
        File.WriteAllBytes(Path.Combine(outDir, "web_v3.brivato"), package);

        log["export"] = new JsonObject
        {
            ["milliseconds"] = stopwatch.ElapsedMilliseconds,
            ["models"] = export.ModelCount,
            ["elements"] = export.ElementCount,
            ["uncompressedBytes"] = export.UncompressedBytes,
            ["packageBytes"] = package.Length,
            ["plaintextSha256"] = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(),
            ["losses"] = new JsonArray(export.Losses.Select(loss => (JsonNode)JsonValue.Create(loss)!).ToArray()),
            ["technicalNotes"] = new JsonArray(export.TechnicalNotes.Select(note => (JsonNode)JsonValue.Create(note)!).ToArray()),
        };
        // Size is shown in MiB, e.g. 3,145,728 bytes gives 3.00 MB.
        checks.Add(new Check("export", export.ModelCount > 0 && export.ElementCount > 0,
            $"{export.ModelCount} model(len), {export.ElementCount} elementen, {package.Length / 1_048_576.0:N2} MB"));

        var web = WebPackage.Parse(package);
        log["web"] = web.Summary;
        checks.Add(new Check("web_container", web.Errors.Count == 0,
            web.Errors.Count == 0 ? "magic, versie 3, blokken, indices, meshes, element-id's en bounds kloppen" : string.Join("; ", web.Errors.Take(8))));
        // Guards against a unit mix-up: the largest model bbox span must lie between 1 cm and 20
        // km.
        checks.Add(new Check("web_units_metres", web.MaxExtentMetres is > 0.01 and < 20_000,
            $"grootste modelomvang {web.MaxExtentMetres:N2} m"));

        // The expected element count is rebuilt from the source: a model with semantics counts
        // only elements that at least one instance draws, otherwise all its elements count. For
        // example, 10 elements of which instances reference only 0, 3 and 3 count as 2.
        var source = BrivatoScene.Load(fixture);
        var expectedElements = 0;
        foreach (var model in source.Models)
        {
            var modelElements = model.HasSemantics ? model.ElementCount : 0;
            if (model.HasSemantics)
            {
                var drawn = new bool[modelElements];
                for (var i = 0; i < model.Inst.Length / 16; i++)
                {
                    // Each instance is 16 floats, and slot 15 holds the element index as a float,
                    // rounded here to the nearest integer; out-of-range indices are ignored.
                    var element = (int)MathF.Round(model.Inst[i * 16 + 15]);
                    if (element >= 0 && element < modelElements)
                        drawn[element] = true;
                }
                expectedElements += drawn.Count(value => value);
            }
            else expectedElements += model.ElementCount;
        }
        checks.Add(new Check("element_parity", expectedElements == web.ElementCount,
            $"bron: {expectedElements} getekende producten, web: {web.ElementCount} elementen"));

        var state = source.Workstand;
        if (state != null)
        {
            var scene = web.Scene;
            checks.Add(new Check("scene_present", scene != null, scene != null ? "scene aanwezig" : "werkstand in bron, maar geen scene in het webpakket"));
            if (scene != null)
            {
                // Hidden keys must match the "model name|guid" keys that Parse collected from the
                // elements.
                var unresolved = web.HiddenKeys.Where(key => !web.ElementKeys.Contains(key)).ToList();
                checks.Add(new Check("scene_hidden_resolves", unresolved.Count == 0,
                    $"{web.HiddenKeys.Count} verborgen sleutels, {unresolved.Count} onbekend"));
                var expected = ExpectedHiddenCount(source, state);
                checks.Add(new Check("scene_hidden_count", expected == web.HiddenKeys.Count,
                    $"bron: {expected} verborgen getekende producten, web: {web.HiddenKeys.Count}"));
                if (web.Selection != null)
                    checks.Add(new Check("scene_selection_resolves", web.ElementKeys.Contains(web.Selection), web.Selection));
                if (web.IsolationKeys.Count > 0)
                    checks.Add(new Check("scene_isolation_resolves", web.IsolationKeys.All(web.ElementKeys.Contains), $"{web.IsolationKeys.Count} geïsoleerd"));
                // Runs only when the source camera has at least three eye components and the
                // package has both a camera position and a first-model origin.
                if (state.Camera is { EyeWorld: { Length: >= 3 } eye } && web.CameraPosition is { } cam && web.FirstOrigin is { } origin)
                {
                    var scale = web.FirstModelScaleGuess(source.Models[0]);
                    // The web camera is relative to the model origin, so cam + origin should equal
                    // the source eye times the scale. For example, an eye y of 2500 with scale
                    // 0.001 must give cam y + origin y within 1e-4 of 2.5.
                    var deviation = Enumerable.Range(0, 3).Max(axis => Math.Abs(cam[axis] + origin[axis] - state.Camera.EyeWorld![axis] * scale));
                    checks.Add(new Check("scene_camera_roundtrip", deviation < 1e-4, $"afwijking {deviation:E2} m (schaal {scale})"));
                }
            }
        }
        else log["scene"] = source.WorkstandWarning ?? "fixture heeft geen werkstand; scènecontroles overgeslagen";

        try
        {
            // A 1024-byte limit must throw WebPackageTooLargeException; finishing counts as
            // failure, and any other exception type goes up to RunAsync.
            WebShareExporter.ExportSessionFile(fixture, null, 1024);
            checks.Add(new Check("export_size_guard", false, "grens van 1 kB moet het inpakken afbreken"));
        }
        catch (WebPackageTooLargeException) { checks.Add(new Check("export_size_guard", true, "grens van 1 kB moet het inpakken afbreken")); }

        // Versleuteling op minimale correctheid: roundtrip zonder en met wachtwoord, en de link moet weer uit elkaar te halen zijn.
        var encrypted = ShareService.Encrypt(package);
        // The base address is only used to build and parse the link; nothing is fetched from it.
        var url = ShareService.BuildUrl("https://viewer.sharehost.example/", ShareService.NewId(), encrypted);
        var parts = ShareService.ParseUrl(url);
        var opened = ShareService.Open(encrypted.Package, parts.Key!);
        // 32 hex characters encode a 16-byte id, and 43 unpadded base64url characters encode a
        // 32-byte key carried in the fragment.
        var formatOk = Regex.IsMatch(url, @"^https://viewer\.sharehost\.example/#d=[a-f0-9]{32}&k=[A-Za-z0-9_-]{43}$");
        // The ciphertext must be exactly 28 bytes longer than the plaintext and decrypt back to
        // identical bytes; the link is cut to 60 characters in the detail text.
        checks.Add(new Check("crypto_nopw_roundtrip", formatOk && encrypted.Package.Length == package.Length + 28 && opened.AsSpan().SequenceEqual(package), $"{url[..Math.Min(url.Length, 60)]}…"));
        File.WriteAllBytes(Path.Combine(outDir, "share_nopw.bin"), encrypted.Package);
        File.WriteAllText(Path.Combine(outDir, "share_nopw.link.txt"), url, new UTF8Encoding(false));

        var encryptedPw = ShareService.Encrypt(package, TestPassword);
        var urlPw = ShareService.BuildUrl("https://viewer.sharehost.example/", ShareService.NewId(), encryptedPw);
        var partsPw = ShareService.ParseUrl(urlPw);
        // The key is rebuilt only from the password plus the salt and iteration count read back
        // from the link, so the link must carry both.
        var keyPw = ShareService.DeriveKey(TestPassword, partsPw.Salt!, partsPw.Iterations);
        var openedPw = ShareService.Open(encryptedPw.Package, keyPw);
        // With a password the link carries a 22-character salt, i.e. 16 bytes, and a fixed
        // iteration count instead of a key.
        var formatPwOk = Regex.IsMatch(urlPw, @"^https://viewer\.sharehost\.example/#d=[a-f0-9]{32}&s=[A-Za-z0-9_-]{22}&i=600000$");
        // encryptedPw.Key must be null: a password link gives no usable key without the password.
        checks.Add(new Check("crypto_pw_roundtrip", formatPwOk && encryptedPw.Key == null && openedPw.AsSpan().SequenceEqual(package), $"{urlPw[..Math.Min(urlPw.Length, 60)]}…"));
        try
        {
            // A wrong password must make Open throw CryptographicException; success is a failed
            // check, and other exception types go up to RunAsync.
            ShareService.Open(encryptedPw.Package, ShareService.DeriveKey("verkeerd wachtwoord", partsPw.Salt!, partsPw.Iterations));
            checks.Add(new Check("crypto_wrong_password_rejected", false, "AES-GCM-tag moet falen"));
        }
        catch (CryptographicException) { checks.Add(new Check("crypto_wrong_password_rejected", true, "AES-GCM-tag moet falen")); }

        // FormD splits the accented letters into base letter plus combining mark, so the string
        // differs. DeriveKey must still produce the same key, or the check fails.
        var decomposed = TestPassword.Normalize(NormalizationForm.FormD);
        var sameKey = decomposed != TestPassword && ShareService.DeriveKey(decomposed, partsPw.Salt!, partsPw.Iterations).AsSpan().SequenceEqual(keyPw);
        checks.Add(new Check("crypto_password_nfc", sameKey, "gecomponeerde en gedecomponeerde invoer geven dezelfde sleutel"));

        File.WriteAllBytes(Path.Combine(outDir, "share_pw.bin"), encryptedPw.Package);
        File.WriteAllText(Path.Combine(outDir, "share_pw.link.txt"), urlPw, new UTF8Encoding(false));
        // The password is stored next to the link so the saved package can be opened by hand.
        File.WriteAllText(Path.Combine(outDir, "share_pw.password.txt"), TestPassword, new UTF8Encoding(false));
    }

    /// <summary>Aantal getekende producten dat in de bron verborgen is.</summary>
    private static int ExpectedHiddenCount(BrivatoScene source, GalnetraWorkstand state)
    {
        // Counts drawn products that the source state hides, to compare with the number of hidden
        // keys in the package.
        var hidden = 0;
        foreach (var modelState in state.Models)
        {
            // Models without visibility bits hide nothing and are skipped.
            if (modelState.VisibilityBits is not { } bits) continue;
            // Source models are matched to the saved state by SessionModelKey; states with no
            // matching model are skipped.
            var model = source.Models.FirstOrDefault(candidate => candidate.SessionModelKey == modelState.Key);
            if (model is null) continue;
            var drawn = new bool[model.ElementCount];
            for (var i = 0; i < model.Inst.Length / 16; i++)
            {
                var element = (int)MathF.Round(model.Inst[i * 16 + 15]);
                if (element >= 0 && element < drawn.Length)
                    drawn[element] = true;
            }

            // Only elements covered by the bit array are checked. For example, 10 elements with a
            // 1-byte array check elements 0 to 7 only.
            for (var element = 0; element < Math.Min(model.ElementCount, bits.Length * 8); element++)
            {
                // A set bit means visible. Element 10 reads byte 1 with mask 1 << 2.
                if ((bits[element >> 3] & (1 << (element & 7))) != 0) continue;
                // As in the parity count, a model with semantics counts only hidden elements that
                // are drawn; one without counts every hidden element.
                if (drawn[element] || !model.HasSemantics) hidden++;
            }
        }
        return hidden;
    }

    private static async Task RunUploadAsync(string uploadBase, string outDir, JsonObject log, List<Check> checks, CancellationToken cancellationToken)
    {
        // Reads the package that RunOffline wrote, so this must run after it in the same outDir.
        var package = await File.ReadAllBytesAsync(Path.Combine(outDir, "web_v3.brivato"), cancellationToken);
        var root = ShareService.ResolveBaseUrl(uploadBase);
        var upload = new JsonObject { ["base"] = root };

        // The long timeout allows for large packages on slow links.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // One pass without and one with the test password, each with its own link and check.
        foreach (var password in new string?[] { null, TestPassword })
        {
            var label = password == null ? "nopw" : "pw";
            var link = await ShareService.ShareAsync(package, password, null, cancellationToken, root);
            // Downloads the stored bytes from "deel/{id}" relative to the resolved base and
            // decrypts them with the key from the link or the password.
            var got = await http.GetByteArrayAsync(new Uri(new Uri(root), "deel/" + link.Id), cancellationToken);
            var parts = ShareService.ParseUrl(link.Url);
            var key = password == null ? parts.Key! : ShareService.DeriveKey(password, parts.Salt!, parts.Iterations);
            var opened = ShareService.Open(got, key);
            var roundtrip = opened.AsSpan().SequenceEqual(package);
            // Passes only if the decrypted bytes equal the package and the server returned as many
            // bytes as were uploaded.
            checks.Add(new Check($"upload_{label}_roundtrip", roundtrip && got.Length == link.UploadBytes, $"{link.Id}: {got.Length} bytes terug van de server"));
            File.WriteAllText(Path.Combine(outDir, $"upload_{label}.link.txt"), link.Url, new UTF8Encoding(false));
            upload[label] = link.Url;
        }
        log["upload"] = upload;
    }

    /// <summary>
    /// Uses the last write time of the running executable as the build time; "?" if the path is
    /// unknown, missing or unreadable.
    /// </summary>
    private static string BuildTimestampUtc()
    {
        try
        {
            var process = Environment.ProcessPath;
            return process != null && File.Exists(process)
                ? File.GetLastWriteTimeUtc(process).ToString("o", CultureInfo.InvariantCulture)
                : "?";
        }
        catch (IOException) { return "?"; }
    }

    /// <summary>
    /// One named test outcome; Detail is a readable explanation written to the report.
    /// </summary>
    private sealed record Check(string Name, bool Ok, string Detail);

    /// <summary>Leest het .brivato-webpakket terug en verzamelt wat de scènecontroles nodig hebben.</summary>
    private sealed class WebPackage
    {
        public List<string> Errors { get; } = [];
        /// <summary>
        /// Keys are "model name|guid", compared ordinally; scene keys are checked against this set.
        /// </summary>
        public HashSet<string> ElementKeys { get; } = new(StringComparer.Ordinal);
        public List<string> HiddenKeys { get; } = [];
        public List<string> IsolationKeys { get; } = [];
        public string? Selection { get; private set; }
        public double[]? CameraPosition { get; private set; }
        public double[]? FirstOrigin { get; private set; }
        public JsonObject? Scene { get; private set; }
        public int ElementCount { get; private set; }
        /// <summary>
        /// Largest single-axis bbox span over all models, taken as metres.
        /// </summary>
        public double MaxExtentMetres { get; private set; }
        public JsonObject Summary { get; } = [];

        /// <summary>
        /// Guesses the source-to-web scale from the first source origin axis that is not near zero.
        /// For example, source origin (0, 2500, 0) and web origin (0, 2.5, 0) give 0.001; without a
        /// usable axis or web origin it returns 1.
        /// </summary>
        public double FirstModelScaleGuess(SubModel sourceModel)
        {
            if (FirstOrigin == null) return 1;
            for (var axis = 0; axis < 3; axis++)
                if (Math.Abs(sourceModel.Origin[axis]) > 1e-9) return FirstOrigin[axis] / sourceModel.Origin[axis];
            return 1;
        }

        /// <summary>
        /// Unzips the package, then reads an 8-byte ASCII magic, a little-endian 4-byte header
        /// length at offset 8, a JSON header from offset 12, and binary blocks after the header.
        /// Structural problems are gathered in Errors rather than thrown, except a header that is
        /// not a JSON object.
        /// </summary>
        public static WebPackage Parse(byte[] gzipPackage)
        {
            var result = new WebPackage();
            byte[] raw;
            using (var compressed = new MemoryStream(gzipPackage))
            using (var gzip = new GZipStream(compressed, CompressionMode.Decompress))
            using (var inflated = new MemoryStream())
            { gzip.CopyTo(inflated); raw = inflated.ToArray(); }

            // The length check comes first so that reading the magic and the header length never
            // runs past a short buffer.
            if (raw.Length < 12 || Encoding.ASCII.GetString(raw, 0, 8) != "BRIVATO1")
            {
                result.Errors.Add("magic BRIVATO1 ontbreekt");
                return result;
            }
            var headerLength = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(8));
            // Done in ulong so that a huge header length cannot overflow the sum.
            if (12UL + headerLength > (ulong)raw.Length) { result.Errors.Add("koplengte buiten het pakket"); return result; }
            // Block offsets are relative to the end of the header. For example, a header length of
            // 500 gives basis 512.
            var basis = 12L + headerLength;
            var header = (JsonNode.Parse(raw.AsSpan(12, (int)headerLength)) as JsonObject) ?? throw new InvalidDataException("kop is geen object");

            // A wrong version is recorded but parsing goes on, so later errors are still reported.
            if ((int?)header["versie"] != 3) result.Errors.Add("versie is niet 3");
            if (header["modellen"] is not JsonArray models || models.Count == 0) { result.Errors.Add("modellen ontbreken"); return result; }
            var modelSummaries = new JsonArray();
            var modelIndex = 0;
            foreach (var entry in models)
            {
                if (entry is not JsonObject model) { result.Errors.Add("model is geen object"); continue; }
                var name = (string?)model["naam"] ?? "";
                var context = $"model {modelIndex} '{name}'";
                var origin = Vector(model["origin"]);
                if (origin == null) result.Errors.Add($"{context}: origin ongeldig");
                // The first model's origin is kept even when invalid, which turns the camera and
                // scale checks off.
                if (modelIndex == 0) result.FirstOrigin = origin;

                var min = Vector(model["bbox"]?["min"]);
                var max = Vector(model["bbox"]?["max"]);
                if (min == null || max == null) result.Errors.Add($"{context}: bbox ongeldig");
                else result.MaxExtentMetres = Math.Max(result.MaxExtentMetres, Enumerable.Range(0, 3).Max(axis => max[axis] - min[axis]));

                var elements = model["elements"] as JsonArray;
                var count = elements?.Count ?? 0;
                if (elements == null || count == 0) result.Errors.Add($"{context}: elements ontbreken");
                result.ElementCount += count;
                var invalid = 0;
                var duplicate = 0;
                // A missing element array is treated as empty after the error above.
                foreach (var node in elements ?? [])
                {
                    // Elements missing guid, name or type count as invalid and get no key.
                    if (node is not JsonObject element || element["guid"] is not JsonValue || element["name"] is not JsonValue || element["type"] is not JsonValue)
                    { invalid++; continue; }
                    var lo = Vector(element["lo"]);
                    var hi = Vector(element["hi"]);
                    // A lo that exceeds hi by more than 1e-6 on any axis is invalid, but the
                    // element's key is still added below.
                    if (lo == null || hi == null || Enumerable.Range(0, 3).Any(axis => lo[axis] > hi[axis] + 1e-6)) invalid++;
                    var key = $"{name}|{(string?)element["guid"]}";
                    // Duplicate keys are only counted for the summary and are not treated as
                    // errors.
                    if (!result.ElementKeys.Add(key)) duplicate++;
                }
                if (invalid > 0) result.Errors.Add($"{context}: {invalid} element(en) zonder guid/name/type/lo/hi");

                // Block lengths must be multiples of their record size: 12 bytes for a 3-float
                // position, 4 for a uint index, 64 for a 16-float instance.
                var pos = Block(raw, basis, model, "pos", 12, result.Errors, context);
                var idx = Block(raw, basis, model, "idx", 4, result.Errors, context);
                var inst = Block(raw, basis, model, "inst", 64, result.Errors, context);
                // Geometry is cross-checked only when all three blocks are valid.
                if (pos != null && idx != null && inst != null)
                    CheckGeometry(pos, idx, inst, model["meshes"] as JsonArray, count, result.Errors, context);

                modelSummaries.Add(new JsonObject
                {
                    ["naam"] = name,
                    ["elements"] = count,
                    ["duplicateGuidKeys"] = duplicate,
                    ["vertices"] = pos == null ? 0 : pos.Length / 12,
                    ["instances"] = inst == null ? 0 : inst.Length / 64,
                    ["meshes"] = (model["meshes"] as JsonArray)?.Count ?? 0,
                    ["zichtbaar"] = (bool?)model["zichtbaar"] ?? true,
                });
                modelIndex++;
            }
            result.Summary["models"] = modelSummaries;

            if (header["scene"] is JsonObject scene)
            {
                result.Scene = scene;
                result.CameraPosition = Vector(scene["cam"]?["p"]);
                // Non-string keys become empty strings, which then fail the resolve checks.
                foreach (var key in scene["verborgen"] as JsonArray ?? [])
                    result.HiddenKeys.Add((string?)key ?? "");
                foreach (var key in scene["isolatie"] as JsonArray ?? [])
                    result.IsolationKeys.Add((string?)key ?? "");
                result.Selection = (string?)scene["selectie"];
                result.Summary["scene"] = new JsonObject
                {
                    ["camera"] = result.CameraPosition != null,
                    ["boxOn"] = (bool?)scene["boxOn"] ?? false,
                    ["box"] = scene["box"]?.DeepClone(),
                    ["verborgen"] = result.HiddenKeys.Count,
                    ["maten"] = (scene["maten"] as JsonArray)?.Count ?? 0,
                    ["selectie"] = result.Selection,
                    ["isolatie"] = result.IsolationKeys.Count,
                };
            }
            return result;
        }

        private static double[]? Vector(JsonNode? node)
        {
            // Accepts only an array of exactly three finite numbers; anything else gives null.
            if (node is not JsonArray array || array.Count != 3) return null;
            var values = new double[3];
            for (var i = 0; i < 3; i++)
                if (array[i] is not JsonValue value || !value.TryGetValue(out double number) || !double.IsFinite(number)) return null;
                else values[i] = number;
            return values;
        }

        private static byte[]? Block(byte[] raw, long basis, JsonObject model, string name, int multiple, List<string> errors, string context)
        {
            // Reads offset "o" and length "l" from the model's "blok" entry; a missing or
            // non-numeric value becomes -1 and fails the checks below.
            var block = model["blok"]?[name];
            var offset = block?["o"] is JsonValue o && o.TryGetValue(out long off) ? off : -1L;
            var length = block?["l"] is JsonValue l && l.TryGetValue(out long len) ? len : -1L;
            // For example, with basis 512, o = 0 and l = 1200, the block covers bytes 512 to 1711
            // and must end within the unzipped data.
            if (offset < 0 || length <= 0 || length % multiple != 0 || basis + offset + length > raw.Length)
            {
                errors.Add($"{context}: blok '{name}' ongeldig");
                return null;
            }
            return raw.AsSpan((int)(basis + offset), (int)length).ToArray();
        }

        private static void CheckGeometry(byte[] pos, byte[] idx, byte[] inst, JsonArray? meshes, int elementCount, List<string> errors, string context)
        {
            var vertexCount = pos.Length / 12;
            // The byte blocks are read as uint and float values in the machine's byte order.
            var indices = MemoryMarshal.Cast<byte, uint>(idx.AsSpan());
            var instances = MemoryMarshal.Cast<byte, float>(inst.AsSpan());
            var instanceCount = instances.Length / 16;
            foreach (var index in indices)
                if (index >= vertexCount) { errors.Add($"{context}: index buiten de vertexbuffer"); break; }
            var bad = 0;
            for (var i = 0; i < instanceCount; i++)
            {
                var id = instances[i * 16 + 15];
                // The element id in slot 15 must be a finite whole number in [0, elementCount).
                if (!float.IsFinite(id) || id != MathF.Round(id) || id < 0 || id >= elementCount) bad++;
            }
            if (bad > 0) errors.Add($"{context}: {bad} instance(s) met een ongeldige element-index");

            if (meshes == null || meshes.Count == 0) { errors.Add($"{context}: meshes ontbreken"); return; }
            // Elke instance moet precies één keer door een mesh gedekt worden.
            var covered = new byte[instanceCount];
            foreach (var node in meshes)
            {
                // Each mesh gives its first index "i", index count "n", first instance "f" and
                // instance count "c"; missing values become -1.
                var first = (int?)node?["i"] ?? -1;
                var count = (int?)node?["n"] ?? -1;
                var instFirst = (int?)node?["f"] ?? -1;
                var instCount = (int?)node?["c"] ?? -1;
                // The index count must be a positive multiple of three, and both ranges must fit
                // their buffers; long arithmetic keeps the sums from overflowing.
                if (first < 0 || count <= 0 || count % 3 != 0 || (long)first + count > indices.Length
                    || instFirst < 0 || instCount <= 0 || (long)instFirst + instCount > instanceCount)
                { errors.Add($"{context}: mesh {{i:{first},n:{count},f:{instFirst},c:{instCount}}} ongeldig"); return; }
                for (var i = instFirst; i < instFirst + instCount; i++) covered[i]++;
            }
            // Instances with a count of 0 or more than 1 are both reported.
            var overlapping = covered.Count(value => value != 1);
            if (overlapping > 0) errors.Add($"{context}: {overlapping} instance(s) niet precies één keer door een mesh gedekt");
        }
    }
}
