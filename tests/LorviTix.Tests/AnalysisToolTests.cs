/*
 * Runs the IfcOpenShell model-check tool end to end. The test writes a small IFC4 model to a
 * temporary folder, lets python3 find the ifcopenshell package under stubs through PYTHONPATH,
 * then checks the tool's metrics, outcome, single finding and progress reports. It then parses the
 * same result's raw JSON under another run id, which must fail. Two bad inputs must also be
 * refused with different exception types: a file without the STEP opening, and IFC text saved as
 * .txt. PYTHONPATH is set first because the tool's process inherits the environment of this one.
 */
using System.IO;
using System.Runtime.CompilerServices;
using LorviTix;
using Xunit;

namespace LorviTix.Tests;

public class AnalysisToolTests
{
    /// <summary>
    /// The entities metric counts twelve instances: #1 to #4, #6, #10 to #14, #20 and #21. Site,
    /// wall and door are the three products, because IfcProject is not an IfcProduct in IFC4. Only
    /// the wall reaches geometry, through #20, #21 and the face set #14. The face set's two index
    /// triples give the two triangles, so site and door are the two without representation.
    /// </summary>
    const string Ifc = """
        ISO-10303-21;
        HEADER;
        FILE_DESCRIPTION((''),'2;1');
        FILE_NAME('wand.ifc','',(''),(''),'','','');
        FILE_SCHEMA(('IFC4'));
        ENDSEC;
        DATA;
        #1=IFCPROJECT('0YvctVUKr0kugbFTf53O9L',$,'Project',$,$,$,$,(#6),$);
        #2=IFCSITE('1YvctVUKr0kugbFTf53O9L',$,'Site',$,$,#10,$,$,.ELEMENT.,$,$,$,$,$);
        #3=IFCWALL('2YvctVUKr0kugbFTf53O9L',$,'Wand',$,$,#10,#20,$,.STANDARD.);
        #4=IFCDOOR('3YvctVUKr0kugbFTf53O9L',$,'Deur',$,$,#10,$,$,$,$,$,$,$);
        #6=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#11,$);
        #10=IFCLOCALPLACEMENT($,#11);
        #11=IFCAXIS2PLACEMENT3D(#12,$,$);
        #12=IFCCARTESIANPOINT((0.,0.,0.));
        #13=IFCCARTESIANPOINTLIST3D(((0.,0.,0.),(4.,0.,0.),(4.,0.2,3.)));
        #14=IFCTRIANGULATEDFACESET(#13,$,.T.,((1,2,3),(1,3,2)),$);
        #20=IFCPRODUCTDEFINITIONSHAPE($,$,(#21));
        #21=IFCSHAPEREPRESENTATION(#6,'Body','Tessellation',(#14));
        ENDSEC;
        END-ISO-10303-21;
        """;

    [Fact]
    public async Task ModelCheckRunsTheSidecarAndRefusesForeignRunsAndNonIfcInput()
    {
        UseIfcOpenShellStandIn();
        var dir = Directory.CreateTempSubdirectory("lorvitix-tool-").FullName;
        var tool = new IfcOpenShellModelCheckTool(AppContext.BaseDirectory);
        Assert.False(tool.GetAvailability(null!).CanRun);

        var path = Path.Combine(dir, "wand.ifc");
        File.WriteAllText(path, Ifc);
        var source = new ViewerToolSource(Guid.NewGuid(), "wand.ifc", path, 2, 1);
        var percents = new List<double>();
        var result = await tool.RunAsync(source, new SyncProgress(p => percents.Add(p.Percent)), CancellationToken.None);

        // Single throws when a key is missing or appears twice, so each lookup also checks that
        // the metric is reported exactly once.
        string Metric(string key) => result.Metrics.Single(metric => metric.Key == key).Value;
        Assert.Equal("IFC4", Metric("schema"));
        Assert.Equal("12", Metric("entities"));
        Assert.Equal("3", Metric("products"));
        Assert.Equal("2", Metric("withoutRepresentation"));
        Assert.Equal("2", Metric("triangles"));
        Assert.Equal("2 / 3", Metric("viewerComparison"));
        // 64 characters is the length of a SHA-256 digest written in hex.
        Assert.Equal(64, result.SourceSha256.Length);
        Assert.Equal("warning", result.Outcome);
        Assert.Equal("element-without-representation", Assert.Single(result.Findings).Code);
        // This only requires that 100 was reported at some point, not the order or number of
        // reports.
        Assert.Contains(100, percents);

        // Re-parsing this run's own JSON under a different run id must throw, so a result cannot
        // be matched to a run that did not produce it.
        Assert.Throws<InvalidDataException>(() => IfcOpenShellModelCheckTool.ParseResult(result.RawJson, "wrong-run", source));

        var broken = Path.Combine(dir, "broken.ifc");
        File.WriteAllText(broken, "NOT-AN-IFC");
        // Progress is null here, so the test only passes if the refusal comes before any progress
        // report; a NullReferenceException would not match the expected type.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() =>
            tool.RunAsync(new ViewerToolSource(Guid.NewGuid(), "broken.ifc", broken, null, null), null!, CancellationToken.None));
        Assert.Contains("ISO-10303-21", refused.Message);
        var text = Path.Combine(dir, "wand.txt");
        File.WriteAllText(text, Ifc);
        // Valid IFC content under a .txt name must still be refused, and with
        // InvalidOperationException rather than the InvalidDataException used for bad content.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            tool.RunAsync(new ViewerToolSource(Guid.NewGuid(), "wand.txt", text, null, null), null!, CancellationToken.None));
    }

    /// <summary>
    /// Each report reaches the list at once on the reporting thread. Progress&lt;T&gt; would
    /// instead post reports to a captured context, so the list could still be growing after the
    /// await.
    /// </summary>
    sealed class SyncProgress(Action<ViewerToolProgress> report) : IProgress<ViewerToolProgress>
    {
        public void Report(ViewerToolProgress value) => report(value);
    }

    // The sidecar imports ifcopenshell; python3 finds the stand-in in stubs/ifcopenshell through PYTHONPATH,
    // which the tool's process inherits.
    static void UseIfcOpenShellStandIn([CallerFilePath] string here = "")
    {
        // The compiler fills in this test file's path. Going two folders up reaches the folder
        // that holds stubs, so the result does not depend on the working directory the tests run
        // from.
        var standIn = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "ifcopenshell"));
        var current = Environment.GetEnvironmentVariable("PYTHONPATH");
        // The package folder is added only when missing, so repeated calls do not grow PYTHONPATH.
        // Any existing value is kept after it, joined with the platform's path separator.
        if (current?.Contains(standIn) != true)
            Environment.SetEnvironmentVariable("PYTHONPATH", string.IsNullOrEmpty(current) ? standIn : standIn + Path.PathSeparator + current);
    }
}
