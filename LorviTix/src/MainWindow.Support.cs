using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorviTix;

/// <summary>
/// Build channel of this viewer. A lab build (built with -p:BrivatoLab=true, which defines
/// BRIVATO_LAB) carries the analysis tools and says so in its title.
/// </summary>
internal static class ViewerBuild
{
#if BRIVATO_LAB
    internal static readonly bool IsLab = true;
#else
    internal static readonly bool IsLab = false;
#endif

    internal static readonly bool HasAnalysisTools = IsLab;

    internal static string DisplayMarker
    {
        get
        {
            var version = typeof(ViewerBuild).Assembly.GetName().Version?.ToString(3) ?? "?";
            return IsLab ? "Lab " + version : version;
        }
    }
}

/// <summary>Swap-chain frames the headless capture still holds; cleared after each grab.</summary>
internal static class HeadlessCaptureFrames
{
    internal static readonly byte[]?[] PendingSwapchain = new byte[]?[2];
}

/// <summary>Time budgets of the self-tests, stretched on slow CI machines by BRIVATO_CI_TIMESCALE.</summary>
internal static class CiTiming
{
    internal static int ScaleMs(int ms)
    {
        var scale = double.TryParse(Environment.GetEnvironmentVariable("BRIVATO_CI_TIMESCALE"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? Math.Max(1d, value) : 1d;
        return (int)Math.Min(int.MaxValue, ms * scale);
    }
}

/// <summary>Writes a captured BGRA frame as stem.png (and stem.json with its size when asked).</summary>
internal static class Screenshots
{
    internal static void WriteSnapshot(string stem, int width, int height, byte[] pixels, bool writeDiagnosticJson)
    {
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(stem + ".png")) encoder.Save(stream);
        if (writeDiagnosticJson)
            File.WriteAllText(stem + ".json", new JsonObject { ["width"] = width, ["height"] = height, ["bytes"] = pixels.Length }.ToJsonString());
    }
}

/// <summary>Session files (.galnetra with an embedded workstand) written through the converter's writer.</summary>
internal static class GalnetraModelStore
{
    internal static class XbimArtifactWriter
    {
        // The writer replaces the file only after a complete write; a rewritten file that then
        // fails to load is rolled back to the previous one.
        internal static Task<BrivatoScene> OverwriteSessionFileWithRollbackAsync(string path, GalnetraWorkstand workstand) =>
            Task.Run(() =>
            {
                var full = Path.GetFullPath(path);
                var backup = Path.Combine(Path.GetDirectoryName(full)!, $".{Path.GetFileName(full)}.{Guid.NewGuid():N}.bak");
                File.Copy(full, backup);
                try
                {
                    NativeIfcService.WriteSessionGalnetra(full, [full], workstand);
                    try
                    {
                        return BrivatoScene.Load(full);
                    }
                    catch
                    {
                        File.Copy(backup, full, overwrite: true);
                        throw;
                    }
                }
                finally
                {
                    File.Delete(backup);
                }
            });
    }
}
