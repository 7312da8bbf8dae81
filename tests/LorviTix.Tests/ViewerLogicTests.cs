/*
 * Runs xUnit facts against the viewer's non-UI logic: loading and rejecting BCF archives, parsing
 * update manifests and checking installer hashes, building cap and measure-snap topology from a
 * unit cube, and the IFC cache-key index. Fixtures go to uniquely named temp files, and each test
 * deletes them in a finally block, so a failed assertion still cleans up. The cube positions and
 * indices are shared static data, and Cube wraps them in a single-mesh SubModel so the topology
 * tests can pass in the whole index list, a reversed one or a truncated one.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace LorviTix.Tests;

public class ViewerLogicTests
{
    /// <summary>
    /// Puts a fresh GUID in N format (32 hex digits, no hyphens) into the name, so tests never
    /// share a file; the file itself is not created here.
    /// </summary>
    private static string TempFile(string extension) =>
        Path.Combine(Path.GetTempPath(), "lorvitix-viewer-" + Guid.NewGuid().ToString("N") + extension);

    private static void Add(ZipArchive zip, string name, string text)
    {
        // UTF8Encoding(false) writes no byte-order mark, so each entry starts directly with its
        // XML. Disposing the writer closes the entry stream, which Create mode requires before the
        // next entry can be created.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>
    /// Builds a two-topic archive: t1 has a comment, a viewpoint file and a snapshot, while t2 has
    /// only a topic. nestedViewpoint picks either the flat Viewpoints element carrying a Guid or
    /// the form with a ViewPoint child, so one fixture covers both layouts.
    /// </summary>
    private static string WriteBcf(string version, bool nestedViewpoint)
    {
        var path = TempFile(".bcfzip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Add(zip, "bcf.version", $"<Version VersionId=\"{version}\"/>");
        var viewpointRef = nestedViewpoint
            ? "<Viewpoints><ViewPoint Guid=\"v1\"><Viewpoint>viewpoint.bcfv</Viewpoint><Snapshot>snapshot.png</Snapshot></ViewPoint></Viewpoints>"
            : "<Viewpoints Guid=\"v1\"><Viewpoint>viewpoint.bcfv</Viewpoint><Snapshot>snapshot.png</Snapshot></Viewpoints>";
        Add(zip, "t1/markup.bcf",
            "<Markup><Topic Guid=\"t-1\" TopicStatus=\"Open\"><Title>Wall clash</Title><CreationAuthor>ann</CreationAuthor>" +
            "<CreationDate>2024-05-01T10:00:00Z</CreationDate></Topic>" +
            "<Comment Guid=\"c1\"><Date>2024-05-02T10:00:00Z</Date><Author>bob</Author><Comment>Move it</Comment></Comment>" +
            viewpointRef + "</Markup>");
        // The expected viewpoint has two selected components, default visibility false with one
        // exception, a perspective camera at (1, 2, 3) with a 60 degree field of view, and one
        // clipping plane.
        Add(zip, "t1/viewpoint.bcfv",
            "<VisualizationInfo><Components><Selection><Component IfcGuid=\"G1\"/><Component IfcGuid=\"G2\"/></Selection>" +
            "<Visibility DefaultVisibility=\"false\"><Exceptions><Component IfcGuid=\"G3\"/></Exceptions></Visibility></Components>" +
            "<PerspectiveCamera><CameraViewPoint><X>1</X><Y>2</Y><Z>3</Z></CameraViewPoint>" +
            "<CameraDirection><X>0</X><Y>1</Y><Z>0</Z></CameraDirection><CameraUpVector><X>0</X><Y>0</Y><Z>1</Z></CameraUpVector>" +
            "<FieldOfView>60</FieldOfView></PerspectiveCamera>" +
            "<ClippingPlanes><ClippingPlane><Location><X>0</X><Y>0</Y><Z>1</Z></Location><Direction><X>0</X><Y>0</Y><Z>1</Z></Direction></ClippingPlane></ClippingPlanes>" +
            "</VisualizationInfo>");
        // Four raw bytes are enough for the snapshot, because the test checks only its length.
        using (var png = zip.CreateEntry("t1/snapshot.png").Open()) png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        Add(zip, "t2/markup.bcf", "<Markup><Topic Guid=\"t-2\" TopicStatus=\"Resolved\"><Title>Door</Title></Topic></Markup>");
        return path;
    }

    [Fact]
    public void BcfArchiveLoadsBcf21And30TopicsWithViewpointAndComponents()
    {
        // Each pass pairs a version string with a viewpoint layout: 2.1 goes with the flat form
        // and 3.0 with the nested one.
        foreach (var (version, nested) in new[] { ("2.1", false), ("3.0", true) })
        {
            var path = WriteBcf(version, nested);
            try
            {
                var result = BcfArchive.Load(path);
                Assert.Equal(version, result.Version);
                Assert.Equal(new[] { "t-1", "t-2" }, result.Issues.Select(issue => issue.Id));
                var first = result.Issues[0];
                Assert.Equal("Wall clash", first.Title);
                Assert.Equal("Open", first.Status);
                // The loader must turn the Resolved status into this label rather than pass it
                // through unchanged.
                Assert.Equal("Gesloten", result.Issues[1].Status);
                Assert.Equal("Move it", Assert.Single(first.Comments).Text);
                // The null-forgiving operators rely on t1 referencing both a snapshot and a
                // viewpoint.
                Assert.Equal(4, first.Snapshot!.Length);
                var viewpoint = first.Viewpoint!;
                Assert.Equal(new[] { "G1", "G2" }, viewpoint.SelectionGuids);
                Assert.False(viewpoint.Visibility.DefaultVisible);
                Assert.Equal(new[] { "G3" }, viewpoint.Visibility.ExceptionGuids);
                Assert.False(viewpoint.Camera.Orthographic);
                // The camera position must come back as exactly 1, 2, 3, so the file's coordinates
                // are read as metres with no scaling.
                Assert.Equal(new[] { 1.0, 2.0, 3.0 }, viewpoint.Camera.PositionMetres);
                Assert.Equal(60, viewpoint.Camera.FieldOfViewDegrees);
                Assert.Single(viewpoint.ClippingPlanes);
                // t2 has no Viewpoints element, so its Viewpoint must be null.
                Assert.Null(result.Issues[1].Viewpoint);
            }
            finally { File.Delete(path); }
        }
    }

    [Fact]
    public void BcfArchiveRejectsNonZipOversizedAndUnsupportedArchives()
    {
        var notZip = TempFile(".bcfzip");
        var tooMany = TempFile(".bcfzip");
        var bcf4 = TempFile(".bcfzip");
        try
        {
            File.WriteAllText(notZip, "this is not a zip archive");
            Assert.Throws<InvalidDataException>(() => BcfArchive.Load(notZip));

            // The loop runs from 0 through 10,000 inclusive and creates 10,001 empty entries,
            // which must trip the loader's entry-count check.
            using (var zip = ZipFile.Open(tooMany, ZipArchiveMode.Create))
                for (int i = 0; i <= 10_000; i++) zip.CreateEntry("e" + i);
            var limit = Assert.Throws<InvalidDataException>(() => BcfArchive.Load(tooMany));
            Assert.Contains("ZIP-items", limit.Message);

            // An archive that holds only a 4.0 version file must fail as unsupported
            // (NotSupportedException), not as invalid data.
            using (var zip = ZipFile.Open(bcf4, ZipArchiveMode.Create)) Add(zip, "bcf.version", "<Version VersionId=\"4.0\"/>");
            Assert.Throws<NotSupportedException>(() => BcfArchive.Load(bcf4));
        }
        finally { File.Delete(notZip); File.Delete(tooMany); File.Delete(bcf4); }
    }

    [Fact]
    public void UpdateManifestOffersOnlyNewerTrustedHashedInstallers()
    {
        var current = new Version(2, 4);
        var sha = new string('a', 64);
        const string url = "https://viewer.brivato.example/download/BRIVATO-Viewer-Setup-2.5.0.exe";
        // The doubled braces in the interpolated string produce literal JSON braces around the
        // three fields.
        string Manifest(string version, string installerUrl, string hash) =>
            $"{{\"version\":\"{version}\",\"installerUrl\":\"{installerUrl}\",\"sha256\":\"{hash}\"}}";

        var offer = ViewerUpdateSecurity.ParseManifest(Manifest("2.5.0", url, sha), current);
        Assert.Equal(ViewerUpdateManifestState.Available, offer.State);
        Assert.Equal(new Version(2, 5, 0), offer.Offer!.Version);
        // The offered hash comes back upper-cased.
        Assert.Equal(sha.ToUpperInvariant(), offer.Offer.Sha256);

        // A version equal to the running one yields UpToDate and no offer. A plain System.Version
        // comparison would rank 2.4 below 2.4.0, because the unset build component is -1.
        var older = ViewerUpdateSecurity.ParseManifest(Manifest("2.4.0", url, sha), current);
        Assert.Equal(ViewerUpdateManifestState.UpToDate, older.State);
        Assert.Null(older.Offer);

        // A hash that is not 64 hex characters is rejected, and the user must be notified.
        var badHash = ViewerUpdateSecurity.ParseManifest(Manifest("2.5.0", url, "xyz"), current);
        Assert.Equal(ViewerUpdateManifestState.Rejected, badHash.State);
        Assert.True(badHash.NotifyUser);

        // Each of these URLs must be rejected: plain http, another host, an added query string,
        // and a file name whose version does not match the manifest's 2.5.0.
        foreach (var untrusted in new[] { "http://viewer.brivato.example/download/BRIVATO-Viewer-Setup-2.5.0.exe",
                     "https://evil.example/download/BRIVATO-Viewer-Setup-2.5.0.exe", url + "?x=1",
                     "https://viewer.brivato.example/download/BRIVATO-Viewer-Setup-9.9.9.exe" })
            Assert.Equal(ViewerUpdateManifestState.Rejected, ViewerUpdateSecurity.ParseManifest(Manifest("2.5.0", untrusted, sha), current).State);

        // A manifest without installerUrl and sha256 is rejected, and so is text that is not JSON,
        // rather than either one throwing.
        Assert.Equal(ViewerUpdateManifestState.Rejected, ViewerUpdateSecurity.ParseManifest("{\"version\":\"2.5\"}", current).State);
        Assert.Equal(ViewerUpdateManifestState.Rejected, ViewerUpdateSecurity.ParseManifest("not json", current).State);
    }

    [Fact]
    public void DownloadedInstallerWithAnotherHashIsRefusedBeforeTheSignatureCheck()
    {
        var path = TempFile(".exe");
        try
        {
            // The real SHA-256 of these bytes cannot be 64 zeros, so verification must throw
            // CryptographicException.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("installer"));
            var offer = new ViewerUpdateOffer(new Version(2, 5, 0),
                new Uri("https://viewer.brivato.example/download/BRIVATO-Viewer-Setup-2.5.0.exe"), new string('0', 64));
            Assert.Throws<CryptographicException>(() => ViewerUpdateSecurity.VerifyDownloadedInstaller(path, offer));
        }
        finally { File.Delete(path); }
    }

    // Unit cube, counter-clockwise seen from outside, two triangles per face.
    private static readonly float[] CubePositions = [0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0, 0, 0, 1, 1, 0, 1, 1, 1, 1, 0, 1, 1];
    /// <summary>
    /// Vertex i sits at CubePositions[3i..3i+2]; for example, vertex 6 is (1, 1, 1). Each face adds
    /// one diagonal (0-2 on the z=0 face), and every edge is shared by exactly two triangles.
    /// </summary>
    private static readonly uint[] CubeIndices =
        [0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5];

    /// <summary>
    /// Makes one mesh with one instance that spans the whole index array, so truncated lists get a
    /// matching Count.
    /// </summary>
    private static SubModel Cube(uint[] indices)
    {
        var model = new SubModel { Pos = CubePositions, Idx = indices, ElementCount = 1 };
        model.Meshes.Add(new MeshRange { First = 0, Count = indices.Length, InstFirst = 0, InstCount = 1 });
        return model;
    }

    [Fact]
    public void CapTopologyClassifiesClosedReversedAndCutOpenBoxes()
    {
        var closed = CapTopology.Build(Cube(CubeIndices));
        Assert.Equal(CapTopology.Outward, closed.MeshFlags[0]);
        Assert.All(closed.VertexFlags, flag => Assert.Equal(CapTopology.Outward, flag));
        // A closed outward box counts as one mesh, eligible, with no inward meshes.
        Assert.Equal((1, 1, 0), (closed.Meshes, closed.EligibleMeshes, closed.InwardMeshes));

        // Swapping the second and third index of every triangle flips its winding (0,2,1 becomes
        // 0,1,2), which turns the closed cube inside out.
        var reversed = CubeIndices.Chunk(3).SelectMany(t => new[] { t[0], t[2], t[1] }).ToArray();
        var inward = CapTopology.Build(Cube(reversed));
        Assert.Equal(CapTopology.Inward, inward.MeshFlags[0]);
        Assert.Equal(1, inward.InwardMeshes);

        // Dropping the first six indices removes both z=0 triangles, so the box is open at the
        // bottom and no draw qualifies.
        var open = CapTopology.Build(Cube(CubeIndices[6..]));
        Assert.Equal(CapTopology.NotEligible, open.MeshFlags[0]);
        Assert.Equal(0, open.EligibleDraws);
    }

    [Fact]
    public void MeasureSnapKeepsCubeCreasesAndCornersAndDropsFaceDiagonals()
    {
        // The self-test returns a dictionary of objects, so the value is compared with
        // Assert.Equal rather than Assert.True.
        Assert.Equal(true, MeasureSnapTopology.ContractSelfTest()["ok"]);

        var data = MeasureSnapTopology.BuildData(Cube(CubeIndices));
        // 24 indices form 12 edge pairs, and they must touch all 8 corners.
        Assert.Equal(24, data.EdgeIndices.Length);
        Assert.Equal(8, data.VertexIndices.Distinct().Count());
        // Ordering each pair as (min, max) makes an edge listed in either direction collapse to
        // one set entry.
        var edges = data.EdgeIndices.Chunk(2).Select(e => (Math.Min(e[0], e[1]), Math.Max(e[0], e[1]))).ToHashSet();
        Assert.Equal(12, edges.Count);
        // Every kept edge runs along one axis: the six face diagonals are gone.
        Assert.All(edges, e => Assert.Equal(1, Enumerable.Range(0, 3)
            .Count(axis => CubePositions[e.Item1 * 3 + axis] != CubePositions[e.Item2 * 3 + axis])));
    }

    [Fact]
    public void CacheKeyIndexFindsTheKeyUntilTheFileChanges()
    {
        var path = TempFile(".ifc");
        try
        {
            File.WriteAllText(path, "ISO-10303-21;");
            var key = new string('c', 64);
            // The key is stored under the file's current stamp with the flag false.
            IfcCacheKeyIndex.Put(path, IfcCacheKeyIndex.ReadStamp(path), false, key);
            // In-memory state is reset between Put and TryGet, so the lookup cannot depend on that
            // state.
            IfcCacheKeyIndex.ResetMemoryForTests();
            Assert.True(IfcCacheKeyIndex.TryGet(path, IfcCacheKeyIndex.ReadStamp(path), false, out var found));
            Assert.Equal(key, found);
            // The same file and stamp with the flag true must miss, so the flag is part of the
            // lookup.
            Assert.False(IfcCacheKeyIndex.TryGet(path, IfcCacheKeyIndex.ReadStamp(path), true, out _));

            // Appending changes the file, so a freshly read stamp no longer matches the stored
            // entry.
            File.AppendAllText(path, "changed");
            Assert.False(IfcCacheKeyIndex.TryGet(path, IfcCacheKeyIndex.ReadStamp(path), false, out _));
        }
        finally
        {
            // Removes the stored entry so it does not outlive the deleted temp file.
            IfcCacheKeyIndex.Remove(path, false);
            File.Delete(path);
        }
    }
}
