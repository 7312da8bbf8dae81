/*
 * Exercises the clash engine, the parameter validator, the JSON rule library and a staged CSV
 * export. Small builders supply the input: Boxes packs six floats per element, Semantic lays out
 * strings and property JSON in the element-table layout, and Snapshots pairs one model that has
 * tables with one that has none. Each test ends by running the component's own contract self-test.
 */
using System.Text;
using Xunit;

namespace LorviTix.Tests;

public class ClashParameterTests
{
    // Clash boxes are in millimetres as the viewer holds them; the options go through the same
    // metres-to-millimetres step as NativeViewer.CheckClashesAsync.
    private static ClashCheckResult Clash(ClashModelSpatialData a, ClashModelSpatialData b, float toleranceMetres, float groupMetres, int maxPairs = 100000) =>
        ClashDetectionEngine.Run(1, a, b,
            new ClashCheckOptions(a.ModelSlot, b.ModelSlot, toleranceMetres * 1000f, groupMetres > 0 ? groupMetres * 1000f : groupMetres, maxPairs),
            null, CancellationToken.None);

    /// <summary>
    /// Six floats per box, read by the tests as min X, Y, Z then max X, Y, Z. The element count is
    /// length / 6 and the ids are 0..count-1, so twelve floats give elements 0 and 1.
    /// </summary>
    private static ClashModelSpatialData Boxes(int slot, params float[] boxes) =>
        new(slot, $"model-{slot}", boxes.Length / 6, true, boxes, Enumerable.Range(0, boxes.Length / 6).ToArray());

    [Fact]
    public void ClashCheck_FindsOnlyOverlaps_WithToleranceGroupingAndLimit()
    {
        // A0 and B0 overlap by 50 mm on X; A1 and B1 are 100 mm apart.
        var a = Boxes(1, 0, 0, 0, 1000, 1000, 1000, 5000, 0, 0, 6000, 1000, 1000);
        // B0 spans 950..2000 and enters A0 (0..1000) by 50 mm. B1 starts at 6100, 100 mm past A1's
        // end at 6000, so it never touches A1.
        var b = Boxes(2, 950, 0, 0, 2000, 1000, 1000, 6100, 0, 0, 7000, 1000, 1000);
        // At 0.01 m the tolerance is 10 mm, below the 50 mm overlap, so one group holding one hit
        // is expected; the nested Assert.Single fails on zero hits or on several.
        var hit = Assert.Single(Assert.Single(Clash(a, b, 0.01f, 1.5f).Groups).Hits);
        Assert.Equal((1, 0, 2, 0), (hit.ModelASlot, hit.ElementA, hit.ModelBSlot, hit.ElementB));
        // The overlap is the intersection of the two boxes: X from 950 to 1000, with Y and Z
        // sharing the full 0..1000.
        Assert.Equal(new ClashBounds(950, 0, 0, 1000, 1000, 1000), hit.Overlap);
        // At 60 mm the tolerance exceeds the 50 mm penetration, so the pair no longer counts.
        Assert.Equal(0, Clash(a, b, 0.06f, 1.5f).UniqueHitCount);

        // Two clashes 5 m apart: two groups at 1.5 m, one group at 10 m.
        var c = Boxes(3, 900, 0, 0, 1100, 1000, 1000, 5900, 0, 0, 6100, 1000, 1000);
        // C0 (900..1100) hits A0 and C1 (5900..6100) hits A1, each 100 mm deep. Their overlap
        // boxes lie about 5000 mm apart, which is more than 1500 mm and less than 10000 mm.
        Assert.Equal(2, Clash(a, c, 0.01f, 1.5f).Groups.Count);
        Assert.Single(Clash(a, c, 0.01f, 10f).Groups);
        // Two clashes of the same element A0 share a group even at distance 0; -1 turns grouping off.
        var d = Boxes(4, 900, 0, 0, 1100, 1000, 1000, 0, 900, 0, 1000, 1100, 1000);
        // D0 overlaps A0 on X and D1 overlaps A0 on Y, so both hits involve A0.
        Assert.Single(Clash(a, d, 0.01f, 0f).Groups);
        // Non-positive distances skip the scaling in Clash, so the engine receives -1 itself.
        Assert.Equal(2, Clash(a, d, 0.01f, -1f).Groups.Count);

        // A cap of one pair, against two real clashes, flags truncation and keeps a single hit.
        var capped = Clash(a, c, 0.01f, 1.5f, maxPairs: 1);
        Assert.True(capped.Truncated);
        Assert.Equal(1, capped.UniqueHitCount);
        // A negative tolerance fails as an argument error.
        Assert.Throws<ArgumentOutOfRangeException>(() => Clash(a, c, -0.01f, 1.5f));
        Assert.Equal(true, ClashDetectionEngine.ContractSelfTest()["ok"]);
    }

    // Element tables as BrivatoScene reads them: nine ints per element (type, category, storey,
    // GUID and name offset/length in EStr, property JSON offset/length in EProps).
    private static SubModel Semantic(params (string Category, string Props)[] elements)
    {
        // Categories are distinct in first-seen order, so the Walls index is 0 and the Doors index
        // is 1.
        var cats = elements.Select(element => element.Category).Distinct().ToArray();
        var meta = new List<int>();
        var strings = new List<byte>();
        var props = new List<byte>();
        for (var i = 0; i < elements.Length; i++)
        {
            var guid = Encoding.UTF8.GetBytes($"guid-{i}");
            var name = Encoding.UTF8.GetBytes($"Element {i}");
            var json = Encoding.UTF8.GetBytes(elements[i].Props);
            // For element 1 this gives GUID offset 15 length 6 and name offset 21 length 9,
            // because element 0 wrote "guid-0" (6 bytes) and "Element 0" (9 bytes) first. Type and
            // storey stay -1.
            meta.AddRange([-1, Array.IndexOf(cats, elements[i].Category), -1, strings.Count, guid.Length, strings.Count + guid.Length, name.Length, props.Count, json.Length]);
            strings.AddRange(guid);
            strings.AddRange(name);
            props.AddRange(json);
        }
        // ElementCount matches the number of nine-int rows.
        return new SubModel { Cats = cats, EMeta = [.. meta], EStr = [.. strings], EProps = [.. props], ElementCount = elements.Length };
    }

    /// <summary>
    /// Model 1 holds local indices 0..6. Six of them are Walls: 0 with FireRating 60, 1 with it
    /// empty, 2 without it, 3 with cut-off JSON, 4 with "EI 90", and 6 with an empty property
    /// string. Element 5 is a door, outside every rule. Model 2 has only a count.
    /// </summary>
    private static ParameterModelSnapshot[] Snapshots() =>
    [
        new(1, "Model A", Semantic(
            ("Walls", """[{"n":"Pset_WallCommon","p":{"FireRating":"60"}}]"""),
            ("Walls", """[{"n":"Pset_WallCommon","p":{"FireRating":""}}]"""),
            ("Walls", """[{"n":"Pset_WallCommon","p":{"IsExternal":"True"}}]"""),
            ("Walls", "[{"),
            ("Walls", """[{"n":"Pset_WallCommon","p":{"FireRating":"EI 90"}}]"""),
            ("Doors", """[{"n":"Pset_DoorCommon","p":{"FireRating":"30"}}]"""),
            ("Walls", ""))),
        new(2, "Model v2", new SubModel { ElementCount = 3 })
    ];

    /// <summary>
    /// Every rule targets Walls, Pset_WallCommon and FireRating with no model slot; only the
    /// operator and its operands vary.
    /// </summary>
    private static ParameterCheckRule Rule(ParameterCheckOperator op, string expected = "", string min = "", string max = "") =>
        new(null, "Walls", "Pset_WallCommon", "FireRating", op, expected, min, max);

    [Fact]
    public void ParameterCheck_CountsViolationsAndUnknowns_ForEachOperator()
    {
        var snapshots = Snapshots();
        var result = ParameterValidationEngine.Run(9, snapshots, Rule(ParameterCheckOperator.NotEmpty), 1000, null, CancellationToken.None);
        // Traced: 7 + 3 elements in total; 6 eligible Walls; violations at 1 (empty) and at 2 and
        // 6 (missing); 3 unknown; 0 and 4 compliant; the table-less model counted as skipped.
        Assert.Equal((10, 6, 3, 1, 2, 1), (result.TotalElements, result.EligibleElements, result.ViolationCount, result.UnknownCount, result.CompliantElements, result.SkippedV2Models));
        // Hits come in local-index order, and element 6, with an empty property string, reads as
        // Missing, not unreadable.
        Assert.Equal(
            [(1, ParameterCheckIssueReason.Empty), (2, ParameterCheckIssueReason.Missing), (3, ParameterCheckIssueReason.UnreadableProperties), (6, ParameterCheckIssueReason.Missing)],
            result.Hits.Select(hit => (hit.LocalIndex, hit.Reason)));
        Assert.Equal("guid-1", result.Hits[0].Guid);
        // A cap of 2 keeps the first two of the four findings.
        var capped = ParameterValidationEngine.Run(9, snapshots, Rule(ParameterCheckOperator.NotEmpty), 2, null, CancellationToken.None);
        Assert.True(capped.HitsTruncated);
        Assert.Equal(2, capped.Hits.Count);

        // An empty value counts as present; a range needs plain numbers, so "" and "EI 90" are unknown.
        foreach (var (rule, violations, unknown) in new[]
        {
            (Rule(ParameterCheckOperator.Missing), 3, 1),
            (Rule(ParameterCheckOperator.Empty), 4, 1),
            (Rule(ParameterCheckOperator.Equals, "60"), 4, 1),
            (Rule(ParameterCheckOperator.NotEquals, "60"), 1, 1),
            (Rule(ParameterCheckOperator.Contains, "ei"), 4, 1),
            (Rule(ParameterCheckOperator.NumberRange, "", "30", "90,5"), 2, 3),
        })
        {
            // Traced over elements 0, 1, 2, 3, 4 and 6. Missing flags the three holding FireRating
            // (0, 1, 4). Empty flags 0, 2, 4, 6. Equals 60 flags 1, 2, 4, 6. NotEquals 60 flags
            // only 0. Contains "ei" flags 0, 1, 2, 6, so "EI 90" matches regardless of case. The
            // range flags the absent 2 and 6 and leaves 1, 3, 4 unknown.
            var checkedRule = ParameterValidationEngine.Run(9, snapshots, rule, 1000, null, CancellationToken.None);
            // The operator name is the failure message.
            Assert.True((violations, unknown) == (checkedRule.ViolationCount, checkedRule.UnknownCount), rule.Operator.ToString());
        }
        // A minimum above the maximum (90 over 30) is rejected.
        Assert.Throws<ArgumentException>(() => ParameterValidationEngine.Run(9, snapshots, Rule(ParameterCheckOperator.NumberRange, "", "90", "30"), 10, null, CancellationToken.None));
        Assert.All(ParameterValidationEngine.ContractSelfTest(), test => Assert.True(test.Passed, test.Name));
    }

    [Fact]
    public void RuleLibrary_SavesReloadsMergesAndKeepsDamagedFile()
    {
        var directory = Directory.CreateTempSubdirectory("brivato-rules").FullName;
        var path = Path.Combine(directory, "library.bmrules.json");
        // The rule carries model slot 7, yet it must round-trip equal and the file must not
        // mention modelSlot in any casing, so the saved form holds no slot.
        var rule = SavedParameterRule.From("Brand", Rule(ParameterCheckOperator.NumberRange, "", "30", "90") with { ModelSlot = 7 });
        ParameterRuleLibrary.Save(path, ParameterRuleLibrary.Upsert([], rule));
        Assert.Equal([rule], ParameterRuleLibrary.Load(path));
        Assert.DoesNotContain("modelSlot", File.ReadAllText(path), StringComparison.OrdinalIgnoreCase);

        // The same rule is skipped, a changed rule of the same name is renamed, a new one is added.
        var merged = ParameterRuleLibrary.Merge(ParameterRuleLibrary.Load(path),
            [rule, rule with { Maximum = "120" }, rule with { Name = "Dikte", ParameterName = "Width" }]);
        // The identical rule is skipped; the changed one gets the next free suffix; the new one is
        // added. Added therefore counts both the renamed rule and the new rule.
        Assert.Equal((2, 1), (merged.Added, merged.Renamed));
        Assert.Equal(["Brand", "Brand (2)", "Dikte"], merged.Rules.Select(saved => saved.Name));
        ParameterRuleLibrary.Save(path, merged.Rules);
        Assert.Equal(merged.Rules, ParameterRuleLibrary.Load(path));
        // Names match case-insensitively: "brand (2)" removes "Brand (2)".
        Assert.Equal(["Brand", "Dikte"], ParameterRuleLibrary.Remove(merged.Rules, "brand (2)").Select(saved => saved.Name));

        // Cut-off JSON makes Load throw, not return an empty library.
        File.WriteAllText(path, """{"version":1,"rules":[{""");
        Assert.Throws<InvalidDataException>(() => ParameterRuleLibrary.Load(path));
        // The copy lands at another path with identical text, and the damaged file stays.
        var copy = ParameterRuleLibrary.CreateRecoveryCopy(path);
        Assert.NotEqual(path, copy);
        Assert.Equal(File.ReadAllText(path), File.ReadAllText(copy));
        Assert.All(ParameterRuleLibrary.RunContractCheckInternal(Path.Combine(directory, "contract")), check => Assert.True(check.Ok, check.Name + ": " + check.Detail));
        Directory.Delete(directory, true);
    }

    [Fact]
    public void CsvExport_WritesOneRowPerFinding_AndReplacesTargetOnlyOnCommit()
    {
        var directory = Directory.CreateTempSubdirectory("brivato-csv").FullName;
        var target = Path.Combine(directory, "report.csv");
        // Existing content shows whether Prepare touches the target.
        File.WriteAllText(target, "OLD");
        var rule = Rule(ParameterCheckOperator.NotEmpty);
        ParameterCheckExportResult exported;
        // Prepare scans and stages the output while the target still reads OLD; only Commit
        // replaces it.
        using (var prepared = ParameterCheckCsvExporter.Prepare(3, Snapshots(), rule, target, null, CancellationToken.None))
        {
            Assert.Equal("OLD", File.ReadAllText(target));
            exported = prepared.Commit(CancellationToken.None);
        }
        var lines = File.ReadAllLines(target);
        // The three violations plus the one unknown of the NotEmpty rule.
        Assert.Equal(4, exported.ExportedRows);
        Assert.Equal(exported.Scan.ViolationCount + exported.Scan.UnknownCount, exported.ExportedRows);
        // The two extra lines are the header row and a closing summary row.
        Assert.Equal(exported.ExportedRows + 2, lines.Length);
        Assert.StartsWith("\"Status\";", lines[0]);
        // Fields are quoted and separated by semicolons. Local index 1 is written as 2, so the
        // number is one-based; the GUID follows it.
        Assert.StartsWith("\"Afwijking\";\"Model A\";\"2\";\"guid-1\"", lines[1]);
        Assert.StartsWith("\"Samenvatting\"", lines[^1]);
        // FileBytes is the committed file's size.
        Assert.Equal(new FileInfo(target).Length, exported.FileBytes);

        // Disposed without Commit: the target stays and no temporary file is left.
        ParameterCheckCsvExporter.Prepare(3, Snapshots(), rule, Path.Combine(directory, "other.csv"), null, CancellationToken.None).Dispose();
        // other.csv was never created and no staging file survived Dispose.
        Assert.Equal(["report.csv"], Directory.GetFiles(directory).Select(Path.GetFileName));
        Assert.All(ParameterCheckCsvExporter.ContractSelfTest(), test => Assert.True(test.Ok, test.Name));
        Directory.Delete(directory, true);
    }
}
