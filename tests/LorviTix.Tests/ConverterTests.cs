/*
 * Invokes the converter's command-line entry point in process by reflecting on the non-public
 * static Main of the assembly's Program type. Run redirects Console output and error for each call
 * and parses each stdout line starting with '{' as a JSON object. The tests cover conversion with
 * and without the own engine, progress phases, result reports, validation, merging, usage and
 * input errors, self-test and engine-check. Because Console redirection is process-wide, the class
 * sits in a collection with parallel runs disabled. Each instance works in its own temporary
 * directory, deleted on Dispose.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json.Nodes;
using LorviTix;
using Xunit;

namespace LorviTix.Tests;

/// <summary>
/// Tests in this collection run one at a time because Run swaps the process-wide Console.Out and
/// Console.Error.
/// </summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public sealed class ConsoleCollection { }

/// <summary>
/// Every ifc-to-galnetra command through the converter's own entry point (Program.Main), with
/// Console captured, on the model of <see cref="TestIfc"/>.
/// </summary>
[Collection("Console")]
public sealed class ConverterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own directory.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("h3-converter-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    const string Usage = "usage: ifc-to-galnetra";

    /// <summary>
    /// Returns the exit code, the JSON lines in stdout order, and the raw stderr and stdout.
    /// TrimEntries also strips a trailing '\r' from each line.
    /// </summary>
    static (int Exit, List<JsonObject> Lines, string Error, string Output) Run(params string[] args)
    {
        var main = typeof(NativeIfcService).Assembly.GetType("Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (stdout, stderr) = (Console.Out, Console.Error);
        var output = new StringWriter();
        var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // The argument array is wrapped in an object[] so Invoke passes it as Main's single
            // parameter, not as several arguments.
            int exit = (int)main.Invoke(null, new object[] { args })!;
            var lines = output.ToString().Split('\n', StringSplitOptions.TrimEntries)
                .Where(line => line.StartsWith('{')).Select(line => JsonNode.Parse(line)!.AsObject()).ToList();
            return (exit, lines, error.ToString(), output.ToString());
        }
        finally
        {
            // The original writers are restored even when Main throws, so later tests write to the
            // real console.
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>
    /// This member hides System.IO.Path, hence the fully qualified call.
    /// </summary>
    string Path(string name) => System.IO.Path.Combine(_dir, name);

    /// <summary>
    /// The index buffer holds three indices per triangle.
    /// </summary>
    static int Triangles(string galnetra) => BrivatoScene.Load(galnetra).Models[0].Idx.Length / 3;

    /// <summary>
    /// Percent values of one phase's progress lines, in output order.
    /// </summary>
    static List<int> Pct(List<JsonObject> lines, string phase)
        => lines.Where(line => (string?)line["progress"] == phase).Select(line => (int)line["pct"]!).ToList();

    [Fact]
    public void ConvertWritesAModelThatValidates_AndTheOwnEngineCutsTheOpening()
    {
        var ifc = TestIfc.Write(Path("model.ifc"));

        // This default conversion is the reference that later outputs are compared with.
        var (exit, lines, _, _) = Run(ifc, Path("xbim.galnetra"));
        Assert.Equal(0, exit);
        var phases = lines.Where(line => line.ContainsKey("progress")).Select(line => (string)line["progress"]!).Distinct().ToList();
        // Distinct keeps first appearance, so the assertion pins the phase order as well as the
        // phase set.
        Assert.Equal(new[] { "open", "geometry", "assembly", "write", "validate" }, phases);
        // Progress lines are {progress, pct, detail}, never go back, and fill open 1-9, geometry to
        // 78 (9-78 without the own engine), assembly 78-91, write 92 and validate 95-96.
        var progress = lines.Where(line => line.ContainsKey("progress")).ToList();
        // Each progress object must have exactly these keys, in this order.
        Assert.All(progress, line => Assert.Equal(new[] { "progress", "pct", "detail" }, line.Select(pair => pair.Key)));
        var pcts = progress.Select(line => (int)line["pct"]!).ToList();
        // Equality with the sorted list proves the percentages never decrease.
        Assert.Equal(pcts.Order(), pcts);
        Assert.Equal((1, 9, 78, 78, 91, 92, 96), (pcts[0], Pct(lines, "open").Max(), Pct(lines, "geometry").Max(),
            Pct(lines, "assembly").Min(), Pct(lines, "assembly").Max(), Pct(lines, "write").Single(), pcts[^1]));
        Assert.InRange(Pct(lines, "geometry").Min(), 10, 38);
        var result = lines[^1];
        Assert.True((bool)result["ok"]!);
        // bytesOut must equal the size of the written file.
        Assert.Equal(new FileInfo(Path("xbim.galnetra")).Length, (long)result["bytesOut"]!);
        Assert.Equal(2, (int)result["model0"]!["draws"]!);
        Assert.Equal(4, (int)result["model0"]!["brivatoVersion"]!);
        Assert.True((bool)result["model0"]!["productDrawContract"]!);
        // A factor of 0.001 turns source millimetres into metres.
        Assert.Equal(0.001, (double)result["model0"]!["sourceLengthToMetres"]!);
        Assert.Equal(52.09, (double)result["model0"]!["georeferencing"]!["Site"]!["RefLatitude"]!);
        Assert.Equal(155000, (double)result["model0"]!["georeferencing"]!["MapConversion"]!["Eastings"]!);
        // The stand-in engine meshes only mesh items: the extruded wall is skipped with a warning.
        Assert.Contains("IfcExtrudedAreaSolid #104 uit IfcWall #100", (string)result["warnings"]![0]!);
        // The engine report appears only when the own engine ran.
        Assert.False(result.ContainsKey("engine"));

        var validated = Run("--validate", Path("xbim.galnetra"));
        Assert.Equal(0, validated.Exit);
        // --validate reads the file back; its first line lists elements, products and classified
        // products per model.
        Assert.Equal(TestIfc.Products, (int)validated.Lines[0]["models"]![0]!["elements"]!);
        Assert.Equal(2, (int)validated.Lines[0]["models"]![0]!["products"]!);
        Assert.Equal(1, (int)validated.Lines[0]["models"]![0]!["classifiedProducts"]!);

        var own = Run(ifc, Path("own.galnetra"), "--own-engine");
        Assert.Equal(0, own.Exit);
        // The own phase fills 9 to 39, and geometry then starts no earlier than 40.
        Assert.Equal((9, 39), (Pct(own.Lines, "own").Min(), Pct(own.Lines, "own").Max()));
        Assert.InRange(Pct(own.Lines, "geometry").Min(), 40, 78);
        var engine = own.Lines[^1]["engine"]!;
        Assert.Equal(1, (int)engine["eigen"]!);
        // The wall box alone has 12 triangles; cut through by the opening it has more.
        Assert.True((int)engine["driehoeken"]! > 12);
        Assert.Equal(1, (int)engine["draws"]!);
        Assert.Equal(1, (int)engine["zonderXbimInstance"]!);
        // Three products carry draws, one more than the two of the default conversion.
        Assert.Equal(3, (int)own.Lines[^1]["model0"]!["products"]!);
        // Different triangle counts show the own engine changed the mesh.
        Assert.NotEqual(Triangles(Path("xbim.galnetra")), Triangles(Path("own.galnetra")));
        var validatedOwn = Run("--validate", Path("own.galnetra"));
        Assert.Equal(1, (int)validatedOwn.Lines[0]["engines"]![0]!["eigen"]!);

        // The same wall outline as a composite curve whose right and top edges are lines trimmed
        // against their direction (SenseAgreement false): each runs from Trim1 to Trim2, so the
        // body is the same.
        File.WriteAllText(Path("composite.ifc"), File.ReadAllText(ifc).Replace(
            "#105=IFCRECTANGLEPROFILEDEF(.AREA.,$,#107,5000.,200.);", """
            #105=IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#130);
            #130=IFCCOMPOSITECURVE((#131,#132,#133,#134),.F.);
            #131=IFCCOMPOSITECURVESEGMENT(.CONTINUOUS.,.T.,#135);
            #132=IFCCOMPOSITECURVESEGMENT(.CONTINUOUS.,.T.,#136);
            #133=IFCCOMPOSITECURVESEGMENT(.CONTINUOUS.,.T.,#137);
            #134=IFCCOMPOSITECURVESEGMENT(.CONTINUOUS.,.T.,#138);
            #135=IFCPOLYLINE((#150,#151));
            #136=IFCTRIMMEDCURVE(#139,(IFCPARAMETERVALUE(200.)),(IFCPARAMETERVALUE(0.)),.F.,.PARAMETER.);
            #137=IFCTRIMMEDCURVE(#140,(IFCPARAMETERVALUE(5000.)),(IFCPARAMETERVALUE(0.)),.F.,.PARAMETER.);
            #138=IFCPOLYLINE((#153,#150));
            #139=IFCLINE(#152,#141);
            #140=IFCLINE(#153,#142);
            #141=IFCVECTOR(#143,1.);
            #142=IFCVECTOR(#144,1.);
            #143=IFCDIRECTION((0.,-1.));
            #144=IFCDIRECTION((1.,0.));
            #150=IFCCARTESIANPOINT((0.,0.));
            #151=IFCCARTESIANPOINT((5000.,0.));
            #152=IFCCARTESIANPOINT((5000.,200.));
            #153=IFCCARTESIANPOINT((0.,200.));
            """));
        // Traced: the polyline runs (0,0) to (5000,0). Line #139 gives (5000,0) at 200 and
        // (5000,200) at 0. Line #140 gives (5000,200) at 5000 and (0,200) at 0. The polyline
        // closes back to (0,0). This is the 5000 x 200 rectangle, so the triangle counts must
        // match.
        Assert.Equal(0, Run(Path("composite.ifc"), Path("composite.galnetra"), "--own-engine").Exit);
        Assert.Equal(Triangles(Path("own.galnetra")), Triangles(Path("composite.galnetra")));

        // Preview wins over the own engine; a retry reports the reason without running it.
        var preview = Run(ifc, Path("preview.galnetra"), "--own-engine", "--preview-without-opening-cuts");
        Assert.Equal(0, preview.Exit);
        // With the preview flag there is no engine report, and the mesh equals the default
        // conversion's.
        Assert.False(preview.Lines[^1].ContainsKey("engine"));
        Assert.Equal(Triangles(Path("xbim.galnetra")), Triangles(Path("preview.galnetra")));
        // The retry flag takes a reason, here x, which the report echoes under mislukt with eigen
        // 0. Geometry starts in the default range again.
        var retry = Run(ifc, Path("retry.galnetra"), "--own-engine-retry", "x");
        Assert.Equal(0, retry.Exit);
        Assert.DoesNotContain(retry.Lines, line => (string?)line["progress"] == "own");
        Assert.InRange(Pct(retry.Lines, "geometry").Min(), 10, 38);
        Assert.Equal("x", (string)retry.Lines[^1]["engine"]!["mislukt"]!);
        Assert.Equal(0, (int)retry.Lines[^1]["engine"]!["eigen"]!);
    }

    [Fact]
    public void MergeKeepsBothModelsWithTheirProducts()
    {
        var ifc = TestIfc.Write(Path("model.ifc"));
        Assert.Equal(0, Run(ifc, Path("a.galnetra")).Exit);
        Assert.Equal(0, Run(ifc, Path("b.galnetra"), "--own-engine").Exit);

        // Outputs of both engines are merged as byte arrays and loaded from memory, one model per
        // input.
        var merged = BrivatoScene.LoadFromBytes(NativeIfcService.MergeGalnetra(
            new[] { File.ReadAllBytes(Path("a.galnetra")), File.ReadAllBytes(Path("b.galnetra")) }));
        Assert.Equal(2, merged.Models.Count);
        Assert.All(merged.Models, model => Assert.True(model.HasProductDrawContract));
        // Products with at least one draw: 2 from the default engine and 3 from the own engine, as
        // in the conversion test.
        Assert.Equal(new[] { 2, 3 }, merged.Models.Select(model => model.ProductDrawCounts.Count(count => count > 0)));
    }

    [Fact]
    public void UsageAndInputErrorsExitOne()
    {
        var ifc = TestIfc.Write(Path("model.ifc"));
        // Each set is a usage error: an unknown flag, a repeated flag, a retry without its reason,
        // and the own engine combined with a retry.
        foreach (var args in new[]
        {
            new[] { ifc, Path("a.galnetra"), "--fast" },
            new[] { ifc, Path("a.galnetra"), "--own-engine", "--own-engine" },
            new[] { ifc, Path("a.galnetra"), "--own-engine-retry" },
            new[] { ifc, Path("a.galnetra"), "--own-engine", "--own-engine-retry", "x" },
        })
        {
            var (exit, _, error, _) = Run(args);
            Assert.Equal(1, exit);
            Assert.StartsWith(Usage, error);
        }

        // A missing input is reported on stderr, not as a JSON result.
        var missing = Run(Path("missing.ifc"), Path("a.galnetra"));
        Assert.Equal(1, missing.Exit);
        Assert.StartsWith("input not found", missing.Error);

        // The entity breaks off inside its parameter list, so parsing fails.
        File.WriteAllText(Path("damaged.ifc"), "ISO-10303-21;\nHEADER;\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n#1=IFCWALL((;\n");
        var damaged = Run(Path("damaged.ifc"), Path("a.galnetra"));
        Assert.Equal(1, damaged.Exit);
        Assert.False((bool)damaged.Lines[^1]["ok"]!);
        Assert.Equal("IFC_INVALID_DATA", (string)damaged.Lines[^1]["errorCode"]!);
        // stderr opens with the marker, an id starting IFC-, and the code; the regex accepts LF or
        // CRLF.
        Assert.Matches(@"^BRIVATO_DIAGNOSTIC IFC-\S+ IFC_INVALID_DATA\r?\n", damaged.Error);
        // A failed conversion writes no output file.
        Assert.False(File.Exists(Path("a.galnetra")));

        using (var zip = ZipFile.Open(Path("two.ifczip"), ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(ifc, "a.ifc");
            zip.CreateEntryFromFile(ifc, "sub/b.ifc");
        }
        // Two IFC entries, one in a subfolder, are refused with IFCZIP_MULTIPLE, and nothing is
        // written.
        var twoEntries = Run(Path("two.ifczip"), Path("a.galnetra"));
        Assert.Equal(1, twoEntries.Exit);
        Assert.Equal("IFCZIP_MULTIPLE", (string)twoEntries.Lines[^1]["errorCode"]!);
        Assert.False(File.Exists(Path("a.galnetra")));
    }

    [Fact]
    public void ValidateSelfTestAndEngineCheck()
    {
        File.WriteAllText(Path("not.galnetra"), "geen model");
        // A file without the expected magic gives exit 1 and ok false.
        var rejected = Run("--validate", Path("not.galnetra"));
        Assert.Equal(1, rejected.Exit);
        Assert.False((bool)rejected.Lines[0]["ok"]!);
        Assert.Contains("magic ontbreekt", (string)rejected.Lines[0]["error"]!);

        var selftest = Run("--selftest");
        Assert.Equal(0, selftest.Exit);
        // Each listed flag must be true, and its name is the failure message.
        foreach (var check in new[] { "ok", "georeferenceMath", "windowTransparencyFallback", "ownGeometry" })
            Assert.True((bool)selftest.Lines[0][check]!, check);

        var ifc = TestIfc.Write(Path("model.ifc"));
        // The summary goes into a subdirectory the test never creates; exit 1 reflects the NIET OK
        // result.
        var check2 = Run("--engine-check", ifc, Path("check/engine.json"));
        Assert.Equal(1, check2.Exit);
        Assert.Contains("engine-check model.ifc: NIET OK; producten 6", check2.Output);
        var summary = JsonNode.Parse(File.ReadAllText(Path("check/engine.json")))!;
        // The summary's product count matches the count of the test model.
        Assert.Equal(TestIfc.Products, (int)summary["producten"]!);
        Assert.Equal(0, (int)summary["verloren"]!);
        Assert.Equal(1, (int)summary["eigen"]!);
        // The own engine's wall: 5 x 0.2 x 3 m less the 1 x 0.2 x 1.2 m the opening cuts out.
        Assert.Equal(2.76, (double)summary["hosts"]![0]!["eigenM3"]!, 3);
        // The stand-in gives the extruded wall no xbim shape, so the own engine adds it: not OK.
        Assert.Equal(1, (int)summary["erbij"]!);
        Assert.False((bool)summary["ok"]!);
    }
}
