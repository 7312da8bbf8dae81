/*
 * Remembers, for each source file's full path, a cache key that can be reused as long as the
 * file's length and last-write time are unchanged. Two independent indexes exist, chosen by the
 * ownEngine flag, each with its own JSON file and in-memory slot. TryGet, Put, Remove and the test
 * reset all serialise on the single Gate lock. Reads go through LoadLocked, which reuses the
 * loaded dictionary only while its salt still matches, and writes go through WriteLocked, which
 * writes a temp file before replacing the index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LorviTix;

/// <summary>
/// Herbruikbare CacheKey per exact bronbestand (pad + Length + LastWriteUtcTicks).
/// De index is salt-gebonden; de eigen engine heeft een eigen indexbestand (-own1).
/// </summary>
internal static partial class IfcCacheKeyIndex
{
    /// <summary>
    /// Both fields together identify one exact version of a file; a stored key is returned only
    /// when both equal the stamp passed to TryGet.
    /// </summary>
    internal readonly record struct SourceStamp(long Length, long LastWriteUtcTicks);

    // De salt in het bestand is de autoritatieve discriminator (mismatch -> index wordt
    // genegeerd). Version blijft alleen voor toekomstige formaatwijzigingen.
    private const int FileFormatVersion = 1;
    /// <summary>
    /// Upper bound per index file; Put evicts the entries with the oldest StoredUtcTicks beyond
    /// this count.
    /// </summary>
    private const int MaxEntries = 512;
    private static readonly object Gate = new();

    /// <summary>
    /// Per-engine state: the loaded dictionary, the salt it was loaded under, and whether the last
    /// disk read hit an I/O or access error.
    /// </summary>
    private sealed class Slot
    {
        public Dictionary<string, IndexEntry>? Entries;
        public string? Salt;
        public bool LastLoadTransientFailure;
    }

    /// <summary>
    /// SlotFor maps ownEngine false to slot 0 and true to slot 1.
    /// </summary>
    private static readonly Slot[] Slots = { new(), new() };

    private static Slot SlotFor(bool ownEngine) => Slots[ownEngine ? 1 : 0];

    internal static string IndexPathFor(bool ownEngine) =>
        Path.Combine(NativeIfcService.CacheDirectory, ownEngine ? "hash-index-own1.json" : "hash-index.json");

    internal static SourceStamp ReadStamp(string fullPath)
    {
        var info = new FileInfo(fullPath);
        // FileInfo can hold attribute values read earlier, so Refresh makes Exists, Length and the
        // write time current.
        info.Refresh();
        if (!info.Exists)
            throw new FileNotFoundException("Het bronbestand bestaat niet meer.", fullPath);

        return new SourceStamp(info.Length, info.LastWriteTimeUtc.Ticks);
    }

    internal static bool TryGet(string fullPath, SourceStamp stamp, bool ownEngine, out string cacheKey)
    {
        cacheKey = "";
        lock (Gate)
        {
            // Lookup ignores case because LoadLocked builds the dictionary with OrdinalIgnoreCase;
            // after a transient load failure the dictionary is empty and every lookup misses.
            if (!LoadLocked(ownEngine).TryGetValue(fullPath, out var e))
                return false;
            if (e.Length != stamp.Length || e.LastWriteUtcTicks != stamp.LastWriteUtcTicks)
                return false;
            cacheKey = e.Key;
            return true;
        }
    }

    internal static void Put(string fullPath, SourceStamp stamp, bool ownEngine, string cacheKey)
    {
        // Keys that IsCacheKey rejects are silently not stored.
        if (!NativeIfcService.IsCacheKey(cacheKey))
            return;
        lock (Gate)
        {
            try
            {
                var slot = SlotFor(ownEngine);
                // Dropping the cached dictionary forces a re-read, so entries on disk that differ
                // from the in-memory copy are kept when the file is rewritten.
                slot.Entries = null;
                var entries = LoadLocked(ownEngine);
                // Na een tijdelijk mislukte load is de schijfbasis onbetrouwbaar: niet overschrijven.
                if (slot.LastLoadTransientFailure)
                    return;
                entries[fullPath] = new IndexEntry
                {
                    Key = cacheKey,
                    Length = stamp.Length,
                    LastWriteUtcTicks = stamp.LastWriteUtcTicks,
                    StoredUtcTicks = DateTime.UtcNow.Ticks
                };
                // Example: 513 entries after the insert gives Take(1), removing the single entry
                // with the smallest StoredUtcTicks; ToArray collects the keys first so the
                // dictionary is not changed while being enumerated.
                if (entries.Count > MaxEntries)
                {
                    foreach (var stale in entries.OrderBy(static pair => pair.Value.StoredUtcTicks)
                                                  .Take(entries.Count - MaxEntries)
                                                  .Select(static pair => pair.Key)
                                                  .ToArray())
                        entries.Remove(stale);
                }
                // This dictionary is the cached slot instance, so if the write throws, memory
                // keeps the new entry while the file does not.
                WriteLocked(ownEngine, entries);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[IfcCacheKeyIndex] index niet bijgewerkt: " + ex.Message);
            }
        }
    }

    internal static void Remove(string fullPath, bool ownEngine)
    {
        lock (Gate)
        {
            try
            {
                SlotFor(ownEngine).Entries = null;
                var entries = LoadLocked(ownEngine);
                // After a transient load failure the dictionary is empty, so nothing is removed
                // and nothing is written.
                if (entries.Remove(fullPath))
                    WriteLocked(ownEngine, entries);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[IfcCacheKeyIndex] indexregel niet verwijderd: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Reset de in-memory spiegel zonder de schijfcache aan te raken; bedoeld voor tests.
    /// </summary>
    internal static void ResetMemoryForTests()
    {
        lock (Gate)
        {
            foreach (var slot in Slots)
            {
                slot.Entries = null;
                // LastLoadTransientFailure is left alone; every load that misses the cache sets it
                // again.
                slot.Salt = null;
            }
        }
    }

    private static Dictionary<string, IndexEntry> LoadLocked(bool ownEngine)
    {
        var slot = SlotFor(ownEngine);
        var salt = NativeIfcService.CacheKeySaltFor(ownEngine);
        // A cached dictionary loaded under a different salt is discarded and the file is read
        // afresh.
        if (slot.Entries is not null && string.Equals(slot.Salt, salt, StringComparison.Ordinal))
            return slot.Entries;

        var entries = new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var path = IndexPathFor(ownEngine);
            if (File.Exists(path))
            {
                var file = JsonSerializer.Deserialize<IndexFile>(File.ReadAllBytes(path));
                // A file with another version or salt yields an empty index, which the next
                // successful write replaces.
                if (file is not null && file.Version == FileFormatVersion
                                     && string.Equals(file.Salt, salt, StringComparison.Ordinal))
                {
                    foreach (var (source, entry) in file.Entries)
                    {
                        if (!string.IsNullOrWhiteSpace(source)
                            && entry is not null
                            && NativeIfcService.IsCacheKey(entry.Key)
                            && entry.Length >= 0)
                            entries[source] = entry;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Tijdelijk vergrendeld: niet als corrupt behandelen en niet als "leeg" cachen; status vastleggen zodat niet wordt overschreven.
            System.Diagnostics.Trace.WriteLine("[IfcCacheKeyIndex] index tijdelijk onleesbaar: " + ex.Message);
            // The empty result is neither cached nor paired with a salt, so the next call retries
            // the read, and Put sees the flag and skips writing.
            slot.LastLoadTransientFailure = true;
            return new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[IfcCacheKeyIndex] index genegeerd: " + ex.Message);
            // Drops any entries added before the failure (for example malformed JSON); this empty
            // result is cached, so the file is not re-read until Put or Remove clear the slot.
            entries.Clear();
        }

        slot.LastLoadTransientFailure = false;
        slot.Entries = entries;
        slot.Salt = salt;
        return entries;
    }

    private static void WriteLocked(bool ownEngine, Dictionary<string, IndexEntry> entries)
    {
        var path = IndexPathFor(ownEngine);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fresh GUID in the name keeps concurrent temp files apart, and the index itself is only
        // replaced after the full content has been written.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var file = new IndexFile
            {
                Version = FileFormatVersion,
                Salt = NativeIfcService.CacheKeySaltFor(ownEngine),
                Entries = new Dictionary<string, IndexEntry>(entries, StringComparer.OrdinalIgnoreCase)
            };
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(file));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful Move the temp file is gone; this only matters when writing or
                // moving failed, and that exception still reaches the caller's catch.
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch (Exception ex)
            {
                // .tmp blijft in de cachemap staan: zichtbaar melden.
                System.Diagnostics.Trace.WriteLine("[IfcCacheKeyIndex] tijdelijk indexbestand niet opgeruimd: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Both Version and Salt must match in LoadLocked before any entry is accepted.
    /// </summary>
    internal sealed class IndexFile
    {
        public int Version { get; set; }
        public string Salt { get; set; } = "";
        public Dictionary<string, IndexEntry> Entries { get; set; } = new();
    }

    internal sealed class IndexEntry
    {
        public string Key { get; set; } = "";
        public long Length { get; set; }
        public long LastWriteUtcTicks { get; set; }
        /// <summary>
        /// Used only to choose which entries Put evicts when MaxEntries is exceeded.
        /// </summary>
        public long StoredUtcTicks { get; set; }
    }
}
