/*
 * Times load steps and records each as one JSON line holding the timestamp, step, file name, size
 * in MB, elapsed ms and optional details. Each entry is kept in a bounded in-memory list and also
 * appended to a per-user JSONL file. Callers read CurrentSequence before work, then call Since
 * with that value to get only newer entries. Gate guards the list, the counter and the file.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace LorviTix;

internal static class LoadTimingLog
{
    /// <summary>
    /// Once the log passes 2 MiB it is renamed to ".1", replacing any earlier backup.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Oldest entries are trimmed, but sequence numbers keep rising, so Since still works.
    /// </summary>
    private const int MaxRecentEntries = 512;
    private static readonly object Gate = new();
    private static readonly List<Entry> RecentEntries = [];
    private static long _sequence;

    internal static string LogPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Brivato",
            "viewer-logs",
            "load-timings.jsonl");

    internal static long CurrentSequence
    {
        get
        {
            lock (Gate)
                return _sequence;
        }
    }

    internal static Entry[] Since(long sequence)
    {
        lock (Gate)
            return RecentEntries.Where(entry => entry.Sequence > sequence).ToArray();
    }

    internal static void Append(string step, string? sourcePath, double elapsedMs, object? details = null)
    {
        try
        {
            // -1 means unknown size and serializes as a null mb; 1,572,864 bytes gives 1.5.
            var bytes = -1L;
            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                try { bytes = new FileInfo(sourcePath).Length; } catch { }
            }

            var file = string.IsNullOrWhiteSpace(sourcePath) ? null : Path.GetFileName(sourcePath);
            var json = JsonSerializer.Serialize(new
            {
                at = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"),
                step,
                file,
                mb = bytes < 0 ? (double?)null : Math.Round(bytes / 1_048_576.0, 1),
                ms = Math.Round(elapsedMs, 1),
                details
            });
            lock (Gate)
            {
                // Pre-increment makes the first entry 1, so Since(0) returns every retained entry.
                RecentEntries.Add(new Entry(++_sequence, step, file, Math.Round(elapsedMs, 1), json));
                if (RecentEntries.Count > MaxRecentEntries)
                    RecentEntries.RemoveRange(0, RecentEntries.Count - MaxRecentEntries);

                var path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Size is checked before appending, so the file can end slightly above MaxBytes.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, json + Environment.NewLine);
            }
        }
        catch (Exception exception)
        {
            // Logging never throws to callers; failures only reach trace output.
            Trace.WriteLine("[LoadTimingLog] laadtijd niet gelogd: " + exception.Message);
        }
    }

    internal sealed record Entry(long Sequence, string Step, string? File, double Milliseconds, string Json)
    {
        internal JsonElement? Detail(string name)
        {
            try
            {
                using var document = JsonDocument.Parse(Json);
                if (document.RootElement.TryGetProperty("details", out var details)
                    && details.ValueKind == JsonValueKind.Object
                    && details.TryGetProperty(name, out var value))
                {
                    // Clone is needed because the parsed document is disposed on return.
                    return value.Clone();
                }
            }
            catch (JsonException)
            {
            }
            return null;
        }
    }
}
