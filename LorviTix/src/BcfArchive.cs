/*
 * Reads a BCF ZIP archive from disk into a BcfImportResult that holds review issues plus a list of
 * Dutch warning messages. Load first checks file-level and archive-wide size limits. It then
 * builds a case-insensitive map of normalized entry names and reads the version from bcf.version.
 * After that it parses each markup.bcf entry through ParseIssue, which finds the topic's first
 * viewpoint and snapshot as entries in the same folder. A problem in a single topic becomes a
 * warning so the rest can still load; Load throws for problems with the file, the archive as a
 * whole or the version, or when no topic survives.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
namespace LorviTix;
public static class BcfArchive
{
    /// <summary>
    /// These limits are checked against the sizes declared in the ZIP headers: MaxArchiveBytes caps
    /// the compressed file on disk, and MaxExpandedBytes caps the sum of all entries' uncompressed
    /// lengths.
    /// </summary>
    private const long MaxArchiveBytes = 256L * 1024 * 1024;
    private const long MaxExpandedBytes = 512L * 1024 * 1024;
    private const int MaxEntries = 10_000;
    private const int MaxTopics = 5_000;
    /// <summary>
    /// Per-entry caps passed to ReadXml and ReadBytes; bcf.version is read under MaxMarkupBytes as
    /// well.
    /// </summary>
    private const long MaxMarkupBytes = 4L * 1024 * 1024;
    private const long MaxViewpointBytes = 12L * 1024 * 1024;
    private const long MaxSnapshotBytes = 25L * 1024 * 1024;
    public static BcfImportResult Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var file = new FileInfo(path);
        if (!file.Exists)
            throw new FileNotFoundException("Het BCF-bestand bestaat niet meer.", path);
        if (file.Length <= 0) throw new InvalidDataException("Het BCF-bestand is leeg.");
        if (file.Length > MaxArchiveBytes)
            throw new InvalidDataException("Het BCF-bestand is groter dan 256 MB.");
        try
        {
            using var archive = ZipFile.OpenRead(path);
            if (archive.Entries.Count > MaxEntries)
                throw new InvalidDataException($"Het BCF-bestand bevat meer dan {MaxEntries:N0} ZIP-items.");
            long expanded = 0;
            foreach (var entry in archive.Entries)
            {
                // Compares against the remaining budget instead of adding first, so the running
                // total cannot overflow long; for example, with 500 MB already counted, a 20 MB
                // entry fails because 20 > 512 - 500.
                if (entry.Length > MaxExpandedBytes - expanded)
                    throw new InvalidDataException("Het uitgepakte BCF-bestand is groter dan 512 MB.");
                expanded += entry.Length;
            }
            var warnings = new List<string>();
            var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                var logicalName = NormalizeEntryName(entry.FullName);
                // After normalization, directory entries end with '/' and are skipped; a name such
                // as "\a\markup.bcf" becomes "a/markup.bcf".
                if (logicalName.Length == 0 || logicalName.EndsWith('/')) continue;
                // The first entry under a name wins; because the map ignores case and names are
                // normalized, names that differ only in case or slash style also count as
                // duplicates.
                if (!entries.TryAdd(logicalName, entry))
                    warnings.Add("Dubbel ZIP-item overgeslagen: " + logicalName);
            }
            var version = ReadVersion(entries, warnings);
            // A missing bcf.version or VersionId yields "2.x", which is accepted, so only an
            // explicit version such as "2.0" or "4.0" is rejected here.
            if (!IsSupportedVersion(version))
                throw new NotSupportedException(
                    "BCF-versie " + version + " wordt nog niet ondersteund; gebruik BCF 2.1 of 3.x.");
            // Takes markup.bcf at the root or in any folder at any depth; sorting by FullName
            // makes topic order, and which duplicate GUID survives, independent of the order of
            // entries in the ZIP.
            var markups = entries
                .Where(pair => pair.Key.Equals("markup.bcf", StringComparison.OrdinalIgnoreCase)
                               || pair.Key.EndsWith("/markup.bcf", StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Value)
                .OrderBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (markups.Length == 0)
                throw new InvalidDataException("Geen BCF-onderwerpen gevonden: markup.bcf ontbreekt.");
            // Counts markup files rather than distinct topics, so duplicate GUIDs still count
            // toward the cap.
            if (markups.Length > MaxTopics)
                throw new InvalidDataException($"Het BCF-bestand bevat meer dan {MaxTopics:N0} onderwerpen.");
            var issues = new List<ReviewIssue>(markups.Length);
            var topicIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var markup in markups)
            {
                try
                {
                    var issue = ParseIssue(markup, entries, file.Name, warnings);
                    // The first topic with a given GUID, in sorted path order, is kept and later
                    // ones become warnings; the comparison ignores case.
                    if (!topicIds.Add(issue.Id))
                    {
                        warnings.Add("Dubbel topic-GUID overgeslagen: " + issue.Id);
                        continue;
                    }
                    issues.Add(issue);
                }
                catch (Exception exception) when (
                    exception is InvalidDataException or XmlException or FormatException)
                {
                    // Only these three exception types skip just this topic; any other exception
                    // type leaves the loop and reaches the outer handlers.
                    warnings.Add(NormalizeEntryName(markup.FullName) + " overgeslagen: " + exception.Message);
                }
            }
            // The message includes at most the first three warnings, which may be duplicate or
            // missing-part warnings rather than the failures that rejected the topics.
            if (issues.Count == 0)
                throw new InvalidDataException(
                    "Geen geldig BCF-onderwerp kon worden gelezen. " + string.Join("; ", warnings.Take(3)));
            return new BcfImportResult(version, issues, warnings);
        }
        catch (InvalidDataException)
        {
            // Rethrown unchanged; only the IO and access errors handled below are wrapped.
            throw;
        }
        catch (NotSupportedException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // IO and permission errors raised anywhere during the read are rewrapped as
            // InvalidDataException, with the original kept as the inner exception.
            throw new InvalidDataException("Het BCF-bestand kon niet als ZIP worden gelezen: " + exception.Message,
                exception);
        }
    }
    /// <summary>
    /// Returns the trimmed VersionId attribute from the root of bcf.version, matched by local name
    /// and ignoring case. When the entry or attribute is absent or blank, it returns the fallback
    /// "2.x" and adds a warning. A malformed bcf.version throws XmlException, which is not among
    /// the types Load catches, so it escapes Load unwrapped.
    /// </summary>
    private static string ReadVersion(
        IReadOnlyDictionary<string, ZipArchiveEntry> entries, List<string> warnings)
    {
        if (!entries.TryGetValue("bcf.version", out var entry))
        {
            warnings.Add("bcf.version ontbreekt; structuur wordt als BCF 2.x behandeld.");
            return "2.x";
        }
        var document = ReadXml(entry, MaxMarkupBytes);
        var version = document.Root?.Attributes()
            .FirstOrDefault(attribute => attribute.Name.LocalName.Equals(
                "VersionId", StringComparison.OrdinalIgnoreCase))?.Value;
        if (string.IsNullOrWhiteSpace(version))
        {
            warnings.Add("VersionId ontbreekt; structuur wordt als BCF 2.x behandeld.");
            return "2.x";
        }
        return version.Trim();
    }
    /// <summary>
    /// Accepts any version that begins with "2.1" (so "2.10" as well) or "3.", plus the internal
    /// fallback "2.x".
    /// </summary>
    private static bool IsSupportedVersion(string version) =>
        version.StartsWith("2.1", StringComparison.OrdinalIgnoreCase)
        || version.Equals("2.x", StringComparison.OrdinalIgnoreCase)
        || version.StartsWith("3.", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Builds one ReviewIssue from a markup entry. Unreadable markup, a missing Topic element or a
    /// ".." reference throws, and Load then skips the topic. Missing title, status, viewpoint or
    /// snapshot instead fall back to defaults or add warnings.
    /// </summary>
    private static ReviewIssue ParseIssue(ZipArchiveEntry markupEntry,
        IReadOnlyDictionary<string, ZipArchiveEntry> entries, string sourceFile, List<string> warnings)
    {
        var document = ReadXml(markupEntry, MaxMarkupBytes);
        // Elements are matched by local name ignoring case, so namespace prefixes and casing do
        // not matter; the first Topic anywhere in the document is used.
        var topic = Descendants(document, "Topic").FirstOrDefault()
                    ?? throw new InvalidDataException("Topic ontbreekt.");
        var id = Attribute(topic, "Guid");
        if (string.IsNullOrWhiteSpace(id))
        {
            // The fallback id combines the archive file name with the entry path, e.g.
            // "missing-guid:x.bcfzip:abc/markup.bcf", so importing the same file again yields the
            // same id.
            id = "missing-guid:" + sourceFile + ":" + NormalizeEntryName(markupEntry.FullName);
            warnings.Add("Topic zonder GUID heeft een stabiele padidentiteit gekregen: " + markupEntry.FullName);
        }
        var title = ChildText(topic, "Title");
        if (string.IsNullOrWhiteSpace(title)) title = "(zonder titel)";
        var rawStatus = Attribute(topic, "TopicStatus");
        // Any status containing one of the closed-like words in IsClosed maps to "Gesloten" and a
        // blank status maps to "Open"; anything else is kept trimmed, e.g. "In Progress".
        var status = IsClosed(rawStatus) ? "Gesloten" : string.IsNullOrWhiteSpace(rawStatus) ? "Open" : rawStatus.Trim();
        var description = ChildText(topic, "Description");
        var author = ChildText(topic, "CreationAuthor");
        var priority = ChildText(topic, "Priority");
        var created = ParseDate(ChildText(topic, "CreationDate"));
        // Counts only Comment elements that have a Guid attribute and an Author or Date child,
        // which excludes the inner text element that shares the name Comment; comments with
        // neither text nor author are dropped.
        var comments = Descendants(document, "Comment")
            .Where(element => Attribute(element, "Guid").Length > 0
                              && element.Elements().Any(child => IsName(child, "Author") || IsName(child, "Date")))
            .Select(element => new ReviewComment(
                Attribute(element, "Guid"),
                ChildText(element, "Author"),
                ParseDate(ChildText(element, "Date")),
                ChildText(element, "Comment")))
            .Where(comment => comment.Text.Length > 0 || comment.Author.Length > 0)
            .ToArray();
        var folder = EntryFolder(markupEntry.FullName);
        // A reference is any element with a leaf child named Viewpoint that holds text, so
        // references are found whatever the parent's name or nesting depth.
        var viewpointReferences = document.Descendants()
            .Where(element => ViewpointFileChild(element) is not null)
            .ToArray();
        var referencedViewpoint = viewpointReferences.FirstOrDefault();
        if (viewpointReferences.Length > 1)
            warnings.Add($"‘{title}’ bevat {viewpointReferences.Length} viewpoints; deze read-only ring opent alleen de eerste.");
        // The snapshot name is read from the same element as the viewpoint, so a snapshot listed
        // under another element is not picked up.
        var viewpointName = referencedViewpoint is null ? "" : ViewpointFileChild(referencedViewpoint)!.Value.Trim();
        var snapshotName = referencedViewpoint is null ? "" : ChildText(referencedViewpoint, "Snapshot");
        ReviewViewpoint? viewpoint = null;
        byte[]? snapshot = null;
        if (viewpointName.Length > 0)
        {
            // Names resolve relative to the markup's folder; a ".." segment throws
            // InvalidDataException outside the try below, so Load skips the whole topic.
            var viewpointEntryName = ResolveSiblingEntry(folder, viewpointName);
            if (entries.TryGetValue(viewpointEntryName, out var viewpointEntry))
            {
                try { viewpoint = ParseViewpoint(ReadXml(viewpointEntry, MaxViewpointBytes)); }
                catch (Exception exception) when (exception is InvalidDataException or XmlException or FormatException)
                {
                    warnings.Add("Viewpoint van ‘" + title + "’ overgeslagen: " + exception.Message);
                }
            }
            else warnings.Add("Viewpoint van ‘" + title + "’ ontbreekt: " + viewpointName);
        }
        if (snapshotName.Length > 0)
        {
            var snapshotEntryName = ResolveSiblingEntry(folder, snapshotName);
            if (entries.TryGetValue(snapshotEntryName, out var snapshotEntry))
            {
                // Unlike the viewpoint branch, only InvalidDataException is caught here, since
                // ReadBytes does no parsing.
                try { snapshot = ReadBytes(snapshotEntry, MaxSnapshotBytes, "Snapshot"); }
                catch (InvalidDataException exception)
                {
                    warnings.Add("Snapshot van ‘" + title + "’ overgeslagen: " + exception.Message);
                }
            }
            else warnings.Add("Snapshot van ‘" + title + "’ ontbreekt: " + snapshotName);
        }
        return new ReviewIssue
        {
            Id = id,
            Title = title,
            Description = description,
            Status = status,
            Priority = priority,
            Author = author,
            Created = created,
            Comments = comments,
            Viewpoint = viewpoint,
            Snapshot = snapshot,
            SourceFile = sourceFile
        };
    }
    /// <summary>
    /// Prefers a perspective camera and uses an orthogonal one only when no perspective camera
    /// exists. A camera missing any of its three vectors throws, and ParseIssue turns that into a
    /// skipped-viewpoint warning. FieldOfView and ViewToWorldScale become null when they are absent
    /// or unparsable.
    /// </summary>
    private static ReviewViewpoint ParseViewpoint(XDocument document)
    {
        var cameraElement = Descendants(document, "PerspectiveCamera").FirstOrDefault();
        var orthogonal = false;
        if (cameraElement is null)
        {
            cameraElement = Descendants(document, "OrthogonalCamera").FirstOrDefault();
            orthogonal = cameraElement is not null;
        }
        ReviewCamera? camera = null;
        if (cameraElement is not null)
        {
            var position = Vector(cameraElement, "CameraViewPoint");
            var direction = Vector(cameraElement, "CameraDirection");
            var up = Vector(cameraElement, "CameraUpVector");
            camera = new ReviewCamera(orthogonal, position, direction, up,
                Number(ChildText(cameraElement, "FieldOfView")),
                Number(ChildText(cameraElement, "ViewToWorldScale")));
        }
        // Collects IfcGuid values from Component elements under any Selection element,
        // deduplicated with case-sensitive comparison.
        var selection = Descendants(document, "Selection")
            .SelectMany(element => element.Descendants().Where(child => IsName(child, "Component")))
            .Select(element => Attribute(element, "IfcGuid"))
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var visibility = Descendants(document, "Visibility").FirstOrDefault();
        ReviewVisibility? reviewVisibility = null;
        if (visibility is not null)
        {
            var defaultVisibility = Attribute(visibility, "DefaultVisibility");
            // DefaultVisibility counts as true only for "true" in any case or for "1"; a missing
            // value or any other value means false.
            var defaultValue = defaultVisibility.Equals("true", StringComparison.OrdinalIgnoreCase)
                               || defaultVisibility == "1";
            // Every Component under the first Visibility element is taken as an exception,
            // whatever wrapper element it sits in.
            var exceptionGuids = visibility.Descendants()
                .Where(element => IsName(element, "Component"))
                .Select(element => Attribute(element, "IfcGuid"))
                .Where(value => value.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            reviewVisibility = new ReviewVisibility(defaultValue, exceptionGuids);
        }
        // A plane with a missing or non-numeric vector is dropped silently instead of failing the
        // viewpoint, and at most 32 valid planes are kept.
        var clippingPlanes = Descendants(document, "ClippingPlane")
            .Select(element =>
            {
                try { return new ReviewClippingPlane(Vector(element, "Location"), Vector(element, "Direction")); }
                catch (InvalidDataException) { return null; }
            })
            .Where(plane => plane is not null)
            .Take(32)
            .Cast<ReviewClippingPlane>()
            .ToArray();
        // Only whether a Coloring element exists is recorded; its colours are not read.
        var hasColoring = Descendants(document, "Coloring").Any();
        return new ReviewViewpoint(camera, selection, reviewVisibility, clippingPlanes, hasColoring);
    }
    /// <summary>
    /// Rejects empty or oversized entries by their declared length, then parses with DTDs
    /// prohibited and no resolver so external entities are not loaded; MaxCharactersInDocument also
    /// caps the parsed size in characters.
    /// </summary>
    private static XDocument ReadXml(ZipArchiveEntry entry, long maxBytes)
    {
        if (entry.Length <= 0) throw new InvalidDataException("XML-item is leeg.");
        if (entry.Length > maxBytes)
            throw new InvalidDataException($"XML-item is groter dan {maxBytes / 1024 / 1024} MB.");
        using var stream = entry.Open();
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = maxBytes,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader, LoadOptions.None);
    }
    private static byte[] ReadBytes(ZipArchiveEntry entry, long maxBytes, string label)
    {
        // An empty entry yields an empty array rather than an error, unlike ReadXml.
        if (entry.Length <= 0) return [];
        if (entry.Length > maxBytes)
            throw new InvalidDataException($"{label} is groter dan {maxBytes / 1024 / 1024} MB.");
        using var stream = entry.Open();
        // The initial capacity comes from the declared length, which the check above keeps at or
        // below maxBytes.
        using var memory = new MemoryStream((int)Math.Min(entry.Length, maxBytes));
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = stream.Read(buffer, 0, buffer.Length);
            if (read == 0) break;
            // The byte count is checked while reading, so an entry whose real data is longer than
            // its declared length still stops at maxBytes.
            if (memory.Length + read > maxBytes)
                throw new InvalidDataException(label + " overschrijdt de leeslimiet.");
            memory.Write(buffer, 0, read);
        }
        // A mismatch with the declared length in either direction is rejected, for example a
        // truncated stream.
        if (memory.Length != entry.Length) throw new InvalidDataException(label + " is onvolledig gelezen.");
        return memory.ToArray();
    }
    private static IEnumerable<XElement> Descendants(XContainer container, string name) =>
        container.Descendants().Where(element => IsName(element, name));
    /// <summary>
    /// Returns the first child named Viewpoint that has no child elements and non-blank text,
    /// meaning a file name rather than a structured element.
    /// </summary>
    private static XElement? ViewpointFileChild(XElement element) =>
        element.Elements().FirstOrDefault(child => IsName(child, "Viewpoint")
                                                   && !child.HasElements
                                                   && !string.IsNullOrWhiteSpace(child.Value));
    private static bool IsName(XElement element, string name) =>
        element.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase);
    private static string ChildText(XElement parent, string name) =>
        parent.Elements().FirstOrDefault(element => IsName(element, name))?.Value.Trim() ?? "";
    private static string Attribute(XElement element, string name) =>
        element.Attributes()
            .FirstOrDefault(attribute => attribute.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?.Value.Trim() ?? "";
    private static bool IsClosed(string value)
    {
        return value.Contains("closed", StringComparison.OrdinalIgnoreCase)
               || value.Contains("resolved", StringComparison.OrdinalIgnoreCase)
               || value.Contains("opgelost", StringComparison.OrdinalIgnoreCase)
               || value.Contains("gesloten", StringComparison.OrdinalIgnoreCase)
               || value.Contains("done", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns null for blank or unparsable dates, so a bad date never fails the topic.
    /// </summary>
    private static DateTimeOffset? ParseDate(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces, out var parsed) ? parsed : null;
    /// <summary>
    /// Rejects NaN and infinities as well as unparsable text; "1e3" parses as 1000.
    /// </summary>
    private static double? Number(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
        && double.IsFinite(parsed) ? parsed : null;
    /// <summary>
    /// Throws InvalidDataException when the child is absent or when any of X, Y or Z is missing or
    /// not a finite number.
    /// </summary>
    private static double[] Vector(XElement parent, string childName)
    {
        var vector = parent.Elements().FirstOrDefault(element => IsName(element, childName))
                     ?? throw new InvalidDataException(childName + " ontbreekt.");
        var x = Number(ChildText(vector, "X"));
        var y = Number(ChildText(vector, "Y"));
        var z = Number(ChildText(vector, "Z"));
        if (x is null || y is null || z is null)
            throw new InvalidDataException(childName + " bevat geen geldige XYZ-waarden.");
        return [x.Value, y.Value, z.Value];
    }
    /// <summary>
    /// Converts backslashes to slashes and drops leading slashes, so "\Topic\markup.bcf" becomes
    /// "Topic/markup.bcf"; null becomes an empty string.
    /// </summary>
    private static string NormalizeEntryName(string value) =>
        (value ?? "").Replace('\\', '/').TrimStart('/');
    /// <summary>
    /// Returns the folder with its trailing slash, e.g. "abc/markup.bcf" gives "abc/", or an empty
    /// string for an entry at the root.
    /// </summary>
    private static string EntryFolder(string value)
    {
        var normalized = NormalizeEntryName(value);
        var slash = normalized.LastIndexOf('/');
        return slash < 0 ? "" : normalized[..(slash + 1)];
    }
    private static string ResolveSiblingEntry(string folder, string relative)
    {
        var normalized = NormalizeEntryName(relative);
        // Rejects any ".." segment outright; other segments such as "." pass through unchanged.
        if (normalized.Split('/').Any(part => part == ".."))
            throw new InvalidDataException("BCF-referentie probeert buiten de topicmap te lezen.");
        return NormalizeEntryName(folder + normalized);
    }
}
