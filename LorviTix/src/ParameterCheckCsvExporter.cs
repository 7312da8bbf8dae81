using System.Globalization;
using System.IO;
using System.Text;

namespace LorviTix;

/// <summary>
/// Writes every finding of a parameter check (violations and unknowns, not capped like the on-screen
/// list) to a UTF-8 CSV with BOM, ';'-separated and every field quoted, ending in a summary row.
/// Prepare writes a dot-prefixed ".*.tmp.csv" file beside the target; only Commit replaces the
/// target, so a cancelled or failed export leaves it untouched.
/// </summary>
internal static class ParameterCheckCsvExporter
{
    /// <summary>
    /// The column order here must match the field order of each finding row and the summary row
    /// written in Prepare.
    /// </summary>
    private static readonly string[] Header =
        ["Status", "Model", "Element", "GUID", "Naam", "Type", "Categorie", "Bouwlaag", "Reden", "Gevonden waarde", "Melding"];

    public static PreparedParameterCheckExport Prepare(
        long generation,
        ParameterModelSnapshot[] snapshots,
        ParameterCheckRule rule,
        string path,
        IProgress<ParameterCheckProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A token that is already cancelled throws before any file exists, so the self test's
        // cancelled export leaves no temporary file behind.
        cancellationToken.ThrowIfCancellationRequested();
        var target = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(target)!;
        // The file sits in the target's own directory so that Commit only renames it. The GUID
        // keeps parallel exports to the same target apart, and the ".*.tmp.csv" pattern is what
        // the self test searches for.
        var temp = Path.Combine(directory, $".{Path.GetFileNameWithoutExtension(target)}.{Guid.NewGuid():N}.tmp.csv");
        try
        {
            var rows = 0;
            ParameterCheckResult scan;
            // The writer is closed at the end of this block, before FileInfo reads the length at
            // return, so the reported size includes every flushed byte.
            using (var writer = new StreamWriter(temp, false, new UTF8Encoding(true)))
            {
                WriteRow(writer, Header);
                // maxHits 0: the sink receives every finding, so no hit list is kept in memory.
                scan = ParameterValidationEngine.Run(generation, snapshots, rule, 0, progress, cancellationToken, hit =>
                {
                    // Counts findings only; the header and summary rows are not included.
                    rows++;
                    WriteRow(writer,
                    [
                        hit.IsUnknown ? "Onbekend" : "Afwijking", hit.ModelName,
                        (hit.LocalIndex + 1).ToString(CultureInfo.InvariantCulture), hit.Guid, hit.Name, hit.Type,
                        hit.Category, hit.Storey, hit.Reason.ToString(), hit.ActualValue, hit.Message
                    ]);
                });
                WriteRow(writer,
                [
                    "Samenvatting", $"{scan.EligibleElements} gecontroleerd", $"{scan.CompliantElements} in orde",
                    $"{scan.ViolationCount} afwijkingen", $"{scan.UnknownCount} onbekend", $"{scan.SkippedV2Models} modellen zonder eigenschappen"
                ]);
            }
            return new PreparedParameterCheckExport(temp, target, new ParameterCheckExportResult(scan, rows, new FileInfo(temp).Length));
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }

    private static void WriteRow(TextWriter writer, IReadOnlyList<string> fields)
    {
        for (var i = 0; i < fields.Count; i++)
        {
            if (i > 0) writer.Write(';');
            writer.Write('"');
            // Every field is quoted, so ';' and line breaks need no escaping. Only quotes are
            // doubled: A;"B" becomes "A;""B""".
            writer.Write(fields[i].Replace("\"", "\"\""));
            writer.Write('"');
        }
        // Rows always end in CRLF, whatever the platform.
        writer.Write("\r\n");
    }

    /// <summary>Exports a one-element model: one row plus header and summary, quoting, and a cancelled export.</summary>
    internal static IReadOnlyList<(string Name, bool Ok)> ContractSelfTest()
    {
        var results = new List<(string Name, bool Ok)>();
        var directory = Path.Combine(Path.GetTempPath(), "brivato-csv-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var props = Encoding.UTF8.GetBytes("""[{"n":"Pset_Test","p":{"Code":"A;\"B\""}}]""");
            var names = Encoding.UTF8.GetBytes("guid-1Wand");
            var source = new SubModel
            {
                ElementCount = 1,
                Cats = ["Walls"],
                EMeta = [-1, 0, -1, 0, 6, 6, 4, 0, props.Length],
                EStr = names,
                EProps = props
            };
            var snapshots = new[] { new ParameterModelSnapshot(1, "model-1", source) };
            // The rule expects "C" but the property holds A;"B", so the single element is a
            // violation and gives exactly one row.
            var rule = new ParameterCheckRule(null, "", "Pset_Test", "Code", ParameterCheckOperator.Equals, "C", "", "");
            var target = Path.Combine(directory, "report.csv");
            File.WriteAllText(target, "OLD");
            using (var prepared = Prepare(1, snapshots, rule, target, null, CancellationToken.None))
            {
                results.Add(("target_untouched_before_commit", File.ReadAllText(target) == "OLD"));
                var exported = prepared.Commit(CancellationToken.None);
                var lines = File.ReadAllLines(target, Encoding.UTF8);
                // Three lines are expected: the header, the one finding and the summary.
                results.Add(("one_row_per_finding", exported.ExportedRows == 1 && lines.Length == 3 && lines[2].StartsWith("\"Samenvatting\"", StringComparison.Ordinal)));
                results.Add(("quotes_doubled", lines[1].Contains("\"A;\"\"B\"\"\"", StringComparison.Ordinal)));
                results.Add(("utf8_bom", File.ReadAllBytes(target).AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })));
            }
            var canceled = false;
            try { Prepare(1, snapshots, rule, target, null, new CancellationToken(true)).Dispose(); }
            catch (OperationCanceledException) { canceled = true; }
            results.Add(("cancel_leaves_no_temp", canceled && Directory.GetFiles(directory, ".*.tmp.csv").Length == 0));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
        return results;
    }
}

/// <summary>A written report waiting in its temporary file; disposing without Commit deletes it.</summary>
internal sealed class PreparedParameterCheckExport : IDisposable
{
    private readonly string _tempPath;
    private readonly string _targetPath;
    private readonly ParameterCheckExportResult _result;
    private bool _committed;

    internal PreparedParameterCheckExport(string tempPath, string targetPath, ParameterCheckExportResult result)
    {
        _tempPath = tempPath;
        _targetPath = targetPath;
        _result = result;
    }

    public ParameterCheckExportResult Commit(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Overwrites an existing target. After this the temporary file no longer exists, which is
        // why Dispose checks _committed.
        File.Move(_tempPath, _targetPath, true);
        _committed = true;
        return _result;
    }

    public void Dispose()
    {
        // Also runs when Commit threw on cancellation, so the temporary file is removed in that
        // case as well.
        if (!_committed) File.Delete(_tempPath);
    }
}
