/*
 * Runs real conversions through ConverterProcessService against the shared on-disk model cache.
 * The tests check progress reporting, cache probing and reuse, cancellation and failure reporting.
 * WriteSlabIfc writes a tiny IFC whose project name is a new GUID, so each run begins with a cache
 * miss. ForgetCache, called in finally blocks or at the end of a test, deletes the artifact and
 * its index entry. Recorder collects every progress update and can react to one, which the
 * cancellation test uses to stop a conversion midway.
 */
using System.Globalization;
using System.Text;
using LorviTix;
using Xunit;
using Artifact = LorviTix.ConverterProcessService.GalnetraArtifact;
using Update = LorviTix.ConverterProcessService.ProgressUpdate;

namespace LorviTix.Tests;

/// <summary>
/// Conversions through the converter process the build puts in converter/ beside the tests. The
/// model cache is the real one (ApplicationData/Brivato/viewer-cache); each source carries a new
/// GUID, so it always starts cold, and its cache files and index entries are removed afterwards.
/// </summary>
public class ConverterProcessTests
{
    /// <summary>
    /// The lock guards the list because reports may arrive on other threads. The callback runs
    /// after the update is stored and outside the lock.
    /// </summary>
    sealed class Recorder(Action<Update>? onReport = null) : IProgress<Update>
    {
        public List<Update> Updates { get; } = [];

        public void Report(Update value)
        {
            lock (Updates)
                Updates.Add(value);
            onReport?.Invoke(value);
        }
    }

    /// <summary>An IFC4 file in millimetres: one storey with a 4 x 3 x 0.2 m slab as IfcFacetedBrep.</summary>
    static string WriteSlabIfc(string directory)
    {
        // The GUID makes the content unique per call, keeping the cache cold. The closing quotes'
        // indentation is stripped from every line, and the blank last line ends the text with a
        // newline so the appended entities start on their own lines.
        var ifc = new StringBuilder($"""
            ISO-10303-21;
            HEADER;
            FILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');
            FILE_NAME('slab.ifc','2024-01-01T00:00:00',(''),(''),'','','');
            FILE_SCHEMA(('IFC4'));
            ENDSEC;
            DATA;
            #1=IFCPROJECT('0Prj00000000000000000$',$,'{Guid.NewGuid():N}',$,$,$,$,(#20),#10);
            #10=IFCUNITASSIGNMENT((#11,#12));
            #11=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
            #12=IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.);
            #20=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#21,$);
            #21=IFCAXIS2PLACEMENT3D(#22,$,$);
            #22=IFCCARTESIANPOINT((0.,0.,0.));
            #30=IFCSITE('0Sit00000000000000000$',$,'Site',$,$,#31,$,$,.ELEMENT.,$,$,$,$,$);
            #31=IFCLOCALPLACEMENT($,#21);
            #40=IFCBUILDING('0Bld00000000000000000$',$,'Building',$,$,#41,$,$,.ELEMENT.,$,$,$);
            #41=IFCLOCALPLACEMENT(#31,#21);
            #50=IFCBUILDINGSTOREY('0Sty00000000000000000$',$,'Level 0',$,$,#51,$,$,.ELEMENT.,0.);
            #51=IFCLOCALPLACEMENT(#41,#21);
            #60=IFCRELAGGREGATES('0Ag100000000000000000$',$,$,$,#1,(#30));
            #61=IFCRELAGGREGATES('0Ag200000000000000000$',$,$,$,#30,(#40));
            #62=IFCRELAGGREGATES('0Ag300000000000000000$',$,$,$,#40,(#50));
            #70=IFCSLAB('0Slb00000000000000000$',$,'Slab',$,$,#71,#72,$,.FLOOR.);
            #71=IFCLOCALPLACEMENT(#51,#21);
            #72=IFCPRODUCTDEFINITIONSHAPE($,$,(#73));
            #73=IFCSHAPEREPRESENTATION(#20,'Body','Brep',(#74));
            #74=IFCFACETEDBREP(#75);
            #75=IFCCLOSEDSHELL((#140,#141,#142,#143,#144,#145));
            #80=IFCRELCONTAINEDINSPATIALSTRUCTURE('0Rel00000000000000000$',$,$,$,(#70),#50);

            """);
        // Corners in millimetres, matching unit #11, give 4000 x 3000 x 200. Corner k becomes
        // entity #(100 + k).
        int[][] corners = [[0, 0, 0], [4000, 0, 0], [4000, 3000, 0], [0, 3000, 0],
            [0, 0, 200], [4000, 0, 200], [4000, 3000, 200], [0, 3000, 200]];
        // Bottom, top and four sides make the six faces that closed shell #75 lists as #140..#145.
        int[][] faces = [[0, 3, 2, 1], [4, 5, 6, 7], [0, 1, 5, 4], [1, 2, 6, 5], [2, 3, 7, 6], [3, 0, 4, 7]];
        // Invariant culture keeps the number formatting independent of the machine's culture.
        for (int i = 0; i < corners.Length; i++)
            ifc.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"#{100 + i}=IFCCARTESIANPOINT(({corners[i][0]}.,{corners[i][1]}.,{corners[i][2]}.));"));
        for (int i = 0; i < faces.Length; i++)
        {
            // Face 0 becomes #120=IFCPOLYLOOP((#100,#103,#102,#101)), bounded by #130 and wrapped
            // as #140.
            ifc.AppendLine($"#{120 + i}=IFCPOLYLOOP(({string.Join(",", faces[i].Select(k => "#" + (100 + k)))}));");
            ifc.AppendLine($"#{130 + i}=IFCFACEOUTERBOUND(#{120 + i},.T.);");
            ifc.AppendLine($"#{140 + i}=IFCFACE((#{130 + i}));");
        }
        // A literal "\n" is written here, unlike the platform newline that AppendLine adds.
        ifc.Append("ENDSEC;\nEND-ISO-10303-21;\n");
        string path = Path.Combine(directory, "slab.ifc");
        File.WriteAllText(path, ifc.ToString());
        return path;
    }

    /// <summary>
    /// Each call gets a fresh, GUID-named directory.
    /// </summary>
    static string NewDirectory()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "converter-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Deletes the artifact when one was produced, then the index entry keyed by source and engine
    /// choice.
    /// </summary>
    static void ForgetCache(string source, Artifact? artifact, bool ownEngine)
    {
        if (artifact is not null)
            File.Delete(artifact.GalnetraPath);
        IfcCacheKeyIndex.Remove(source, ownEngine);
    }

    [Fact]
    public async Task ConvertsInItsOwnProcessAndServesTheSecondCallFromTheCache()
    {
        // With the in-process diagnostic mode on, the converter process would not be exercised.
        Assert.False(ConverterProcessService.InProcessDiagnosticMode);
        string source = WriteSlabIfc(NewDirectory());
        var converter = new ConverterProcessService();
        var cachePaths = new List<string>();
        // Each engine choice runs the same sequence on its own cache entry and keeps the path for
        // the final comparison.
        foreach (bool ownEngine in new[] { false, true })
        {
            Artifact? artifact = null;
            try
            {
                var progress = new Recorder();
                artifact = await converter.LoadOrConvertArtifactAsync(source, ownEngine, progress, CancellationToken.None);
                // A cold conversion reports at least three updates. They start at open, never fall
                // in percent, end at write 100, and include no cache hit.
                Assert.True(progress.Updates.Count >= 3);
                Assert.Equal("open", progress.Updates[0].Phase);
                Assert.True(progress.Updates.Zip(progress.Updates.Skip(1)).All(pair => pair.First.Percent <= pair.Second.Percent));
                Assert.Equal(("write", 100), (progress.Updates[^1].Phase, progress.Updates[^1].Percent));
                Assert.DoesNotContain(progress.Updates, update => update.IsCacheHit);
                // The artifact outlives the session, so the test must remove it.
                Assert.False(artifact.DeleteWhenSessionEnds);
                var scene = BrivatoScene.Load(artifact.GalnetraPath);
                Assert.Contains(scene.Models, model => model.ElementCount > 0 && model.InstanceCount > 0);
                // Only the own-engine conversion carries the engine's report.
                Assert.Equal(ownEngine, scene.Models[0].Engine is not null);

                // The probe finds the entry through the key index. Passing it back returns the
                // same file with a single cache-hit update instead of converting again.
                var probe = await ConverterProcessService.ProbeCacheAsync(source, ownEngine);
                Assert.Equal(ConverterProcessService.CacheStatus.Hit, probe.Kind);
                Assert.True(probe.KeyFromIndex);
                var cached = new Recorder();
                var again = await converter.LoadOrConvertArtifactAsync(source, ownEngine, cached, CancellationToken.None, probe);
                Assert.Equal(artifact.GalnetraPath, again.GalnetraPath);
                Assert.True(Assert.Single(cached.Updates).IsCacheHit);
                cachePaths.Add(artifact.GalnetraPath);
            }
            finally
            {
                // Runs even after a failed assertion, so no entry for this source lingers.
                ForgetCache(source, artifact, ownEngine);
            }
        }
        // The own engine has a cache key of its own.
        Assert.NotEqual(cachePaths[0], cachePaths[1]);
    }

    [Fact]
    public async Task BatchPlannerPathConvertsTheMissWithItsProbeWithoutPreviewBelowFiftyOpenings()
    {
        string cold = WriteSlabIfc(NewDirectory());
        Artifact? converted = null;
        try
        {
            // A never-seen source probes invalid, and that same probe is reused for the conversion
            // below.
            var probe = await ConverterProcessService.ProbeCacheAsync(cold, false);
            Assert.False(probe.IsValid);
            // The batch planner (MainWindow.ConverterScheduling.cs) previews a miss only from 50 openings on,
            // counted ahead by the matcher task; the slab has none, so only its exact job runs.
            await ConverterProcessService.PrecountOpeningsAsync(cold, false, 0, CancellationToken.None);
            // With limit 50 the slab counts 0 openings; the precount above is awaited without
            // checking any result.
            Assert.Equal(0, ConverterProcessService.CountIfcOpenings(cold, 50, CancellationToken.None));
            // The exact job converts with the probe it was planned with and stores under its key.
            converted = await new ConverterProcessService().LoadOrConvertArtifactAsync(
                cold, false, new Recorder(), CancellationToken.None, probe);
            // Output lands exactly at the path the cold probe computed, and a fresh probe then
            // finds it valid.
            Assert.Equal(probe.CachePath, converted.GalnetraPath);
            Assert.True((await ConverterProcessService.ProbeCacheAsync(cold, false)).IsValid);
        }
        finally
        {
            ForgetCache(cold, converted, false);
        }
    }

    [Fact]
    public async Task CancelEndsTheConverterWithoutArtifactAndFailuresCarryTheConverterCode()
    {
        string directory = NewDirectory();
        string source = WriteSlabIfc(directory);
        var converter = new ConverterProcessService();
        // The directory may not exist yet. The snapshot lets the test spot any worker file the
        // cancelled run leaves behind.
        Directory.CreateDirectory(ConverterProcessService.WorkerDirectory);
        var workerFilesBefore = Directory.GetFiles(ConverterProcessService.WorkerDirectory).ToHashSet();
        using var cancellation = new CancellationTokenSource();
        // Cancelled at the converter's first progress line, while its process is running.
        var progress = new Recorder(_ => cancellation.Cancel());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            converter.LoadOrConvertArtifactAsync(source, false, progress, cancellation.Token));
        Assert.NotEmpty(progress.Updates);
        // Cancellation leaves no new worker file and no valid cache entry.
        Assert.Empty(Directory.GetFiles(ConverterProcessService.WorkerDirectory).Except(workerFilesBefore));
        Assert.False((await ConverterProcessService.ProbeCacheAsync(source, false)).IsValid);
        // Only on systems with /proc: each process's cmdline is searched for the source path, and
        // any that vanish or deny reading count as no match.
        if (Directory.Exists("/proc"))
        {
            // No process is left whose command line names this source.
            Assert.DoesNotContain(Directory.GetDirectories("/proc"), process =>
            {
                try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(source, StringComparison.Ordinal); }
                catch (Exception) { return false; }
            });
        }
        // No artifact was produced, so only the index entry goes.
        ForgetCache(source, null, false);

        string broken = Path.Combine(directory, "broken.ifc");
        // A header without valid content must fail inside the converter.
        File.WriteAllText(broken, "ISO-10303-21;\nHEADER;\nthis is no IFC\n");
        var failed = await Assert.ThrowsAsync<ConverterProcessService.ConversionFailedException>(() =>
            converter.LoadOrConvertArtifactAsync(broken, false, new Recorder(), CancellationToken.None));
        // The id locates the kept stderr log, which holds the marker line with id and code and is
        // deleted afterwards.
        Assert.Equal("IFC_INVALID_DATA", failed.ErrorCode);
        // The converter's stderr, with its BRIVATO_DIAGNOSTIC line, is kept under the diagnostic id.
        string log = File.ReadAllText(ConverterProcessService.DiagnosticLogPath(failed.DiagnosticId));
        Assert.Contains($"BRIVATO_DIAGNOSTIC {failed.DiagnosticId} {failed.ErrorCode}", log);
        File.Delete(ConverterProcessService.DiagnosticLogPath(failed.DiagnosticId));
        // A failed conversion leaves no valid cache entry either.
        Assert.False((await ConverterProcessService.ProbeCacheAsync(broken, false)).IsValid);
        ForgetCache(broken, null, false);
    }
}
