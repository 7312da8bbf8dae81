/*
 * Exercises sharing end to end. A generated IFC storey is converted to a galnetra model and saved
 * with a workstand as a session file. ShareSelfTest then runs on that file, writes a JSON report
 * of named checks, and uploads to a LoopbackShareServer whose address it reads from an environment
 * variable. A second test calls ShareService.ShareAsync directly against that server, showing that
 * an HTTP refusal and a connection failure both surface as ShareException. The environment
 * variable is process-wide state, so the self-test clears it in a finally block.
 */
using System.Text.Json.Nodes;
using LorviTix;
using ShareServer;
using Xunit;

namespace LorviTix.Tests;

public class ShareTests
{
    /// <summary>A storey with 24 walls of different lengths as triangulated boxes, in millimetres; big enough for the self-test's 1 kB size guard.</summary>
    static string Ifc()
    {
        // Header, project, millimetre unit assignment, representation contexts and the
        // project–site–building–storey aggregation; the walls and their containment are appended
        // after this text.
        var text = new System.Text.StringBuilder("""
            ISO-10303-21;
            HEADER;
            FILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');
            FILE_NAME('share.ifc','2026-01-01T00:00:00',(''),(''),'','','');
            FILE_SCHEMA(('IFC4'));
            ENDSEC;
            DATA;
            #1=IFCPROJECT('0YvctVUKr0kugbFTf53O9L',$,'Share',$,$,$,$,(#20),#10);
            #10=IFCUNITASSIGNMENT((#11,#12,#13));
            #11=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
            #12=IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.);
            #13=IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.);
            #20=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#22,$);
            #21=IFCCARTESIANPOINT((0.,0.,0.));
            #22=IFCAXIS2PLACEMENT3D(#21,$,$);
            #23=IFCGEOMETRICREPRESENTATIONSUBCONTEXT('Body','Model',*,*,*,*,#20,$,.MODEL_VIEW.,$);
            #30=IFCSITE('1YvctVUKr0kugbFTf53O9L',$,'Site',$,$,#31,$,$,.ELEMENT.,$,$,$,$,$);
            #31=IFCLOCALPLACEMENT($,#22);
            #40=IFCBUILDING('2YvctVUKr0kugbFTf53O9L',$,'Building',$,$,#41,$,$,.ELEMENT.,$,$,$);
            #41=IFCLOCALPLACEMENT(#31,#22);
            #50=IFCBUILDINGSTOREY('3YvctVUKr0kugbFTf53O9L',$,'EG',$,$,#51,$,$,.ELEMENT.,0.);
            #51=IFCLOCALPLACEMENT(#41,#22);
            #60=IFCRELAGGREGATES('4YvctVUKr0kugbFTf53O9L',$,$,$,#1,(#30));
            #61=IFCRELAGGREGATES('5YvctVUKr0kugbFTf53O9L',$,$,$,#30,(#40));
            #62=IFCRELAGGREGATES('6YvctVUKr0kugbFTf53O9L',$,$,$,#40,(#50));

            """);
        var walls = new List<string>();
        for (var i = 0; i < 24; i++)
        {
            var id = 100 + i * 10;
            // Walls lie on a 6 × 4 grid spaced 5000 in x and 4000 in y, and each is 137 longer
            // than the one before; for example i = 7 gives x = 5000, y = 4000, length 1959.
            var (x, y, length) = (i % 6 * 5000, i / 6 * 4000, 1000 + 137 * i);
            // The eight corners are ordered by z, then dy, then dx, so 1-based point 1 is the low
            // near-left corner and point 8 the high far-right; the triangle indices written below
            // depend on this order.
            var points = string.Join(",", from z in new[] { 0, 3000 } from dy in new[] { 0, 200 } from dx in new[] { 0, length }
                                          select $"({x + dx}.,{y + dy}.,{z}.)");
            // Ids step by 10 per wall, so id to id + 4 hold the wall, its product shape,
            // representation, face set and point list; the two-digit index keeps each GlobalId
            // distinct.
            text.AppendLine($"#{id}=IFCWALL('W{i:D2}vctVUKr0kugbFTf53O9',$,'Wand {i}',$,$,#51,#{id + 1},$,.STANDARD.);");
            text.AppendLine($"#{id + 1}=IFCPRODUCTDEFINITIONSHAPE($,$,(#{id + 2}));");
            text.AppendLine($"#{id + 2}=IFCSHAPEREPRESENTATION(#23,'Body','Tessellation',(#{id + 3}));");
            // Twelve triangles, two per box face, with 1-based indices into the point list.
            text.AppendLine($"#{id + 3}=IFCTRIANGULATEDFACESET(#{id + 4},$,.T.,((1,3,2),(2,3,4),(5,6,7),(6,8,7),(1,2,5),(2,6,5),(3,7,4),(4,7,8),(1,5,3),(3,5,7),(2,4,6),(4,8,6)),$);");
            text.AppendLine($"#{id + 4}=IFCCARTESIANPOINTLIST3D(({points}));");
            walls.Add($"#{id}");
        }
        // A single containment relation places all 24 walls in storey #50.
        text.AppendLine($"#99=IFCRELCONTAINEDINSPATIALSTRUCTURE('9YvctVUKr0kugbFTf53O9L',$,$,$,({string.Join(",", walls)}),#50);");
        return text.Append("ENDSEC;\nEND-ISO-10303-21;\n").ToString();
    }

    /// <summary>Converts the IFC and saves it as a session with a workstand (one drawn element hidden), the way the share export does.</summary>
    static string MakeSession(string folder)
    {
        var ifc = Path.Combine(folder, "share.ifc");
        File.WriteAllText(ifc, Ifc());
        var converted = ifc + ".galnetra";
        File.WriteAllBytes(converted, NativeIfcService.ConvertToGalnetraWithDiagnostics(ifc).Bytes);
        var model = BrivatoScene.Load(converted).Models[0];
        // One visibility bit per element, rounded up to whole bytes, all set to visible before one
        // is cleared.
        var bits = new byte[(model.ElementCount + 7) / 8];
        Array.Fill(bits, (byte)0xFF);
        // hidden / 8 picks the byte and hidden % 8 the bit, least significant first; for example
        // element 13 clears bit 5 of byte 1.
        var hidden = (int)model.Inst[15]; // the element the first draw shows
        bits[hidden / 8] &= (byte)~(1 << (hidden % 8));
        var session = Path.Combine(folder, "session.ifc.galnetra");
        // The workstand adds a camera and the state of the single model, keyed m1, with its
        // element count and GUID digest.
        NativeIfcService.WriteSessionGalnetra(session, [converted], new GalnetraWorkstand
        {
            Version = 1,
            Camera = new GalnetraCameraState { EyeWorld = [6000, -8000, 5000], ReferenceWorld = [2000, 1500, 1500], ReferenceDistance = 10000 },
            Models = [new GalnetraModelState { Key = "m1", ElementCount = model.ElementCount, GuidDigest = model.GuidDigest, ModelVisible = true, VisibilityBits = bits }],
        });
        return session;
    }

    [Fact]
    public async Task ShareSelfTestPassesOfflineAndUploadChecksAgainstTheStandInServer()
    {
        var folder = Directory.CreateTempSubdirectory("share-test").FullName;
        var session = MakeSession(folder);
        using var server = LoopbackShareServer.Start();
        // The self-test reads its upload base from this variable, which points its upload checks
        // at the loopback server.
        Environment.SetEnvironmentVariable(ShareSelfTest.UploadEnvironmentVariable, server.BaseUrl);
        try
        {
            var outDir = Path.Combine(folder, "out");
            // The session path and the output folder are packed into one string, separated by a
            // pipe.
            var passed = await ShareSelfTest.RunAsync($"{session}|{outDir}");
            var report = JsonNode.Parse(File.ReadAllText(Path.Combine(outDir, ShareSelfTest.ResultFileName)))!;
            var checks = report["checks"]!.AsArray().Select(check => (string)check!["name"]!).ToList();
            // The whole check list is the failure message, so a failing check shows up by name.
            Assert.True(passed, report["checks"]!.ToJsonString());
            foreach (var name in new[] { "export", "web_container", "element_parity", "scene_hidden_count", "export_size_guard", "crypto_nopw_roundtrip",
                         "crypto_pw_roundtrip", "crypto_wrong_password_rejected", "crypto_password_nfc", "upload_nopw_roundtrip", "upload_pw_roundtrip" })
                Assert.Contains(name, checks);
        }
        finally
        {
            // Cleared even when the test fails, so later tests in the same process do not inherit
            // the loopback address.
            Environment.SetEnvironmentVariable(ShareSelfTest.UploadEnvironmentVariable, null);
        }
    }

    [Fact]
    public async Task ShareAsyncTurnsRefusedAndFailedUploadsIntoShareException()
    {
        var package = new byte[] { 1, 2, 3 };
        using var server = LoopbackShareServer.Start();
        // The stand-in only stores under /deel/{id}; a base one folder deeper gets 404.
        var refused = await Assert.ThrowsAsync<ShareException>(() => ShareService.ShareAsync(package, null, null, default, server.BaseUrl + "andere/"));
        // The server's 404 status appears in the exception message.
        Assert.Contains("404", refused.Message);
        var closedBase = server.BaseUrl;
        // Once the server is disposed, nothing listens at its address, so the next call fails at
        // the connection and keeps the HttpRequestException as InnerException.
        server.Dispose();
        var failed = await Assert.ThrowsAsync<ShareException>(() => ShareService.ShareAsync(package, null, null, default, closedBase));
        Assert.IsType<HttpRequestException>(failed.InnerException);
        // ResolveBaseUrl rejects an ftp scheme with ShareException.
        Assert.Throws<ShareException>(() => ShareService.ResolveBaseUrl("ftp://127.0.0.1/"));
    }
}
