/*
 * Tests three pieces of main-window logic against real files and injected delegates: settings JSON
 * that falls back to defaults, a bounded newest-first index of cached models, and an update check
 * that turns a fetched manifest into an offer or null. Each test instance gets its own temporary
 * folder, created when the field initialises and deleted in Dispose. xUnit builds the class anew
 * for every fact, so no two tests share files.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using LorviTix;
using Xunit;

namespace LorviTix.Tests;

public class MainWindowLogicTests : IDisposable
{
    /// <summary>
    /// Created once per test instance, so tests never see each other's settings or cache files.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("mw-logic-").FullName;

    /// <summary>
    /// The recursive delete also removes the recent-model cache files that the index writes under
    /// this folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Type argument for ViewerSettingsFile.Load; its initialisers are the values the test expects
    /// back when no usable file exists.
    /// </summary>
    public sealed class Settings
    {
        public bool AskedDefault { get; set; }
        public double SidebarWidth { get; set; } = 300d;
        public List<string> Recent { get; set; } = new();
    }

    [Fact]
    public void SettingsRoundTripAndFallbacks()
    {
        var path = Path.Combine(_dir, "sub", "viewer-settings.json");
        // Neither the file nor its sub folder exists yet, so Load returns a fresh Settings and the
        // width is the initialiser's 300.
        Assert.Equal(300d, ViewerSettingsFile.Load<Settings>(path).SidebarWidth);

        var settings = new Settings { AskedDefault = true, SidebarWidth = 450, Recent = { "a.ifc" } };
        // The out error is passed as the assertion message, so a failed save reports its reason.
        Assert.True(ViewerSettingsFile.TrySave(path, settings, out var error), error);
        var loaded = ViewerSettingsFile.Load<Settings>(path);
        Assert.True(loaded.AskedDefault);
        Assert.Equal(450, loaded.SidebarWidth);
        Assert.Equal(["a.ifc"], loaded.Recent);
        // A successful save leaves no .tmp file beside the target.
        Assert.False(File.Exists(path + ".tmp"));

        // A damaged file gives the defaults; a folder in the way makes the save fail with a reason.
        File.WriteAllText(path, "{ kapot");
        Assert.Equal(300d, ViewerSettingsFile.Load<Settings>(path).SidebarWidth);
        Directory.CreateDirectory(Path.Combine(_dir, "blocked.json"));
        Assert.False(ViewerSettingsFile.TrySave(Path.Combine(_dir, "blocked.json"), settings, out error));
        Assert.NotEmpty(error);
        // The default settings location does not lie inside this test's temporary folder.
        Assert.DoesNotContain(_dir, ViewerSettingsFile.DefaultPath);
    }

    [Fact]
    public void RecentIndexKeepsNewestFirstAndMarksMissingModels()
    {
        var recent = Path.Combine(_dir, "recent");
        // MaxEntries + 1 models, one more than the index keeps, so remembering them all in order
        // pushes models[0] out.
        var models = Enumerable.Range(0, RecentModelIndex.MaxEntries + 1)
            .Select(i => Path.Combine(_dir, $"m{i}.ifc")).ToArray();
        foreach (var model in models)
        {
            File.WriteAllText(model, "x");
            RecentModelIndex.Remember(recent, model, Path.GetFileName(model), [1, 2, 3], null, false);
        }
        // Remembering models[5] again moves it to the front and replaces its cached IFC bytes with
        // [4], which is checked below.
        RecentModelIndex.Remember(recent, models[5], "m5.ifc", [4], [5], false);

        var entries = RecentModelIndex.Read(recent);
        Assert.Equal(RecentModelIndex.MaxEntries, entries.Count);
        Assert.Equal(models[5], RecentModelIndex.JsonString(entries[0], "originalPath"));
        Assert.Equal([4], File.ReadAllBytes(RecentModelIndex.JsonString(entries[0], "cachedIfcPath")!));
        Assert.True(File.Exists(RecentModelIndex.JsonString(entries[0], "cachedXktPath")));
        // The oldest model fell off the list together with its cached copy.
        Assert.DoesNotContain(entries, entry => RecentModelIndex.JsonString(entry, "originalPath") == models[0]);
        Assert.Equal(RecentModelIndex.MaxEntries, Directory.GetFiles(recent, "*.galnetra").Length);

        File.Delete(models[5]);
        // The source file is gone, so Refresh keeps the entry at index 0 and gives it a
        // missingReason.
        RecentModelIndex.Refresh(recent, models[5]);
        var refreshed = RecentModelIndex.Read(recent)[0];
        Assert.Equal("bestand ontbreekt", RecentModelIndex.JsonString(refreshed, "missingReason"));
        // JsonString gives null when the property holds a number rather than a string.
        Assert.Null(RecentModelIndex.JsonString(new JsonObject { ["originalPath"] = 3 }, "originalPath"));
    }

    [Fact]
    public async Task UpdateCheckReportsARefusedUpdateAndSurvivesBadManifests()
    {
        var current = new Version(2, 4, 0);
        // A fetch that fails with HttpRequestException yields null instead of throwing.
        Assert.Null(await ViewerUpdateCheck.FindOfferAsync(
            _ => Task.FromException<string>(new HttpRequestException("offline")), current));
        // A number where a string belongs must not escape the startup check as an exception.
        Assert.Null(await ViewerUpdateCheck.FindOfferAsync(_ => Task.FromResult("{\"version\":2}"), current));
        // A newer update without a trusted download is refused, and the user is told why.
        string? refusal = null;
        // The manifest offers 2.5.0, which is newer than 2.4.0 but has no download URL, so the
        // optional callback receives the refusal reason.
        Assert.Null(await ViewerUpdateCheck.FindOfferAsync(_ => Task.FromResult("{\"version\":\"2.5.0\"}"), current, reason => refusal = reason));
        Assert.Equal("nieuwere update heeft geen vertrouwde HTTPS-download-URL", refusal);
    }
}
