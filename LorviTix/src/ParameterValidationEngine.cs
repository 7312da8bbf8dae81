/*
 * Evaluates one parameter rule against the elements of a set of model snapshots and counts
 * compliant, violating and undeterminable elements. Run compiles the rule once and then walks each
 * element in scope. For each one it checks the category and parses that element's JSON property
 * slice with a forward-only UTF-8 reader. Every occurrence of the named parameter is folded into a
 * MatchAccumulator, which Evaluate turns into an Outcome. Values are compared as UTF-8 bytes with
 * ASCII or invariant per-rune case folding, and occurrences that disagree after folding make the
 * element unknown instead of choosing one. Failing or unknown elements become hits, streamed to an
 * optional sink and kept in a capped list; ContractSelfTest drives the same parse-and-evaluate
 * path over fixed samples.
 */
using System.Diagnostics;
using System.Text.Json;

namespace LorviTix;

/// <summary>
/// Read-only evaluation engine for compiled parameter-check rules.
///
/// The engine never writes models, only evaluates compiled rules against one immutable metadata snapshot.
/// </summary>
internal static partial class ParameterValidationEngine
{
    /// <summary>
    /// Compiles the rule and drops the result, so its only effect is that Compile's argument
    /// exceptions surface before any scan starts.
    /// </summary>
    internal static void ValidateRule(ParameterCheckRule rule)
    {
        Compile(rule);
    }

    /// <summary>
    /// Scans every scoped model once and returns counters, timing, allocation and up to maxHits hit
    /// rows. Progress is reported on a throttle and once at the end. Cancellation is checked per
    /// model and every 512 elements and surfaces as an exception. When hitSink is given, every
    /// failing or unknown element is streamed to it regardless of maxHits.
    /// </summary>
    internal static ParameterCheckResult Run(
        long generation,
        IReadOnlyList<ParameterModelSnapshot> snapshots,
        ParameterCheckRule rule,
        int maxHits,
        IProgress<ParameterCheckProgress>? progress,
        CancellationToken cancellationToken,
        Action<ParameterCheckHit>? hitSink = null)
    {
        var compiled = Compile(rule);
        // A null ModelSlot keeps every snapshot; otherwise only snapshots in that exact slot are
        // scanned.
        var scopedModels = snapshots.Where(model => !rule.ModelSlot.HasValue || model.Slot == rule.ModelSlot.Value).ToArray();
        // Negative element counts are clamped to zero so they cannot shrink the total used for
        // progress.
        var totalElements = scopedModels.Sum(model => Math.Max(0, model.Source.ElementCount));
        var scanned = 0;
        var eligible = 0;
        var violations = 0;
        var unknown = 0;
        var skippedElements = 0;
        var elementsWithProperties = 0;
        var missingSemanticsModels = new List<string>();
        // Initial capacity is capped at 256 so a large maxHits does not preallocate, and a
        // negative maxHits gives capacity 0.
        var hits = new List<ParameterCheckHit>(Math.Min(Math.Max(0, maxHits), 256));
        // Counts bytes allocated on the calling thread only, so work done on other threads is not
        // included in the reported figure.
        var bytesBefore = GC.GetAllocatedBytesForCurrentThread();
        var clock = Stopwatch.StartNew();

        void Report()
        {
            progress?.Report(new ParameterCheckProgress(scanned, totalElements, eligible, violations, unknown));
        }

        // Builds one hit row, filling element details from the model's semantic data when present.
        // Without semantics, the name falls back to a 1-based label, e.g. local 0 becomes "Element
        // 1".
        void AddHit(ParameterModelSnapshot model, SubModel source, int local, ParameterCheckIssueReason reason, string actual, string message, bool isUnknown)
        {
            // Without a sink, a full list means the row would be discarded, so building it is
            // skipped; with a sink, rows keep flowing past the cap.
            if (hitSink is null && hits.Count >= maxHits)
                return;

            var semantic = source.Semantic(model.Slot, local);
            var hit = new ParameterCheckHit(
                model.Name,
                model.Slot,
                local,
                semantic?.Guid ?? "",
                semantic?.Name ?? $"Element {local + 1:N0}",
                semantic?.Type ?? "",
                semantic?.Category ?? "",
                semantic?.Storey ?? "",
                reason,
                actual,
                message,
                isUnknown);

            hitSink?.Invoke(hit);

            // The list keeps only rows that carry a Guid, and only up to maxHits, while the sink
            // has already received every row.
            if (hits.Count < maxHits && !string.IsNullOrWhiteSpace(hit.Guid))
                hits.Add(hit);
        }

        foreach (var model in scopedModels)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = model.Source;
            // A model without semantic data is counted as scanned and skipped in full, so progress
            // still reaches totalElements and the result can list it by name.
            if (!source.HasSemantics)
            {
                missingSemanticsModels.Add(model.Name);
                skippedElements += Math.Max(0, source.ElementCount);
                scanned += Math.Max(0, source.ElementCount);
                Report();
                continue;
            }

            for (int local = 0; local < source.ElementCount; local++)
            {
                // True at local 0, 512, 1024 and so on, which keeps the cancellation check off the
                // per-element cost.
                if ((local & 511) == 0)
                    cancellationToken.ThrowIfCancellationRequested();

                scanned++;
                if (!CategoryMatches(source, local, compiled.Category))
                {
                    // The progress throttle uses the running scanned count across all models, so a
                    // report fires at 8192, 16384 and so on, whichever model is being scanned.
                    if ((scanned & 8191) == 0) Report();
                    continue;
                }

                eligible++;
                // The actual text is captured during this parse only when streaming to a sink.
                // Without a sink, CaptureActual reparses the slice later, and only for elements
                // whose hit will still be kept.
                if (!TryEvaluateSlice(source, local, compiled, hitSink != null, out var match))
                {
                    // An unreadable slice still counts as eligible, and it is counted as unknown,
                    // not as a violation.
                    unknown++;
                    AddHit(model, source, local, ParameterCheckIssueReason.UnreadableProperties, "", "Eigenschappen zijn niet leesbaar.", true);
                    if ((scanned & 8191) == 0) Report();
                    continue;
                }

                // Counts elements where the parameter occurred at least once, including
                // occurrences whose value is null or empty.
                if (match.Occurrences > 0)
                    elementsWithProperties++;

                var outcome = Evaluate(compiled, match);
                if (outcome.IsUnknown)
                {
                    unknown++;
                    // Once the list is full and there is no sink, the element is still counted but
                    // no actual text is captured and no row is built.
                    if (hits.Count < maxHits || hitSink != null)
                    {
                        var actual = hitSink == null ? CaptureActual(source, local, compiled) : (match.FirstActual ?? "");
                        AddHit(model, source, local, outcome.Reason, actual, IssueMessage(compiled, outcome.Reason, actual), true);
                    }
                }
                else if (!outcome.Passed)
                {
                    violations++;
                    if (hits.Count < maxHits || hitSink != null)
                    {
                        // With no occurrence there is no value to show, so the reparse is skipped
                        // and the actual text stays empty.
                        var actual = match.Occurrences == 0
                            ? ""
                            : (hitSink == null ? CaptureActual(source, local, compiled) : (match.FirstActual ?? ""));
                        AddHit(model, source, local, outcome.Reason, actual, IssueMessage(compiled, outcome.Reason, actual), false);
                    }
                }

                if ((scanned & 8191) == 0)
                    Report();
            }
        }

        clock.Stop();
        Report();
        // Every eligible element ends up in exactly one of compliant, violation or unknown, so
        // compliant is what remains; the clamp keeps it from going negative.
        var compliant = Math.Max(0, eligible - violations - unknown);
        var allocated = Math.Max(0L, GC.GetAllocatedBytesForCurrentThread() - bytesBefore);
        // hits.Count counts unique element rows, not total issue occurrences. Mark the result truncated
        // when any detected rule issue exceeds display capacity.
        return new ParameterCheckResult(
            generation,
            totalElements,
            scanned,
            eligible,
            compliant,
            violations,
            unknown,
            elementsWithProperties,
            missingSemanticsModels.Count,
            skippedElements,
            missingSemanticsModels.AsReadOnly(),
            hits.AsReadOnly(),
            violations + unknown > hits.Count,
            clock.ElapsedMilliseconds,
            allocated);
    }

    /// <summary>
    /// A null string is treated as empty, which has no digits and so fails. Trim here removes
    /// Unicode whitespace before the bytes are checked.
    /// </summary>
    internal static bool TryParsePlainNumber(string? text, out double value)
    {
        return TryParsePlainNumber(System.Text.Encoding.UTF8.GetBytes((text ?? "").Trim()), out value);
    }

    /// <summary>
    /// A plain number is an optional sign, digits and at most one decimal point or comma: "1,25"
    /// and "2.5" parse, "15 mm", "1.000,5" and "1e3" do not.
    /// </summary>
    internal static bool TryParsePlainNumber(ReadOnlySpan<byte> utf8, out double value)
    {
        // The value stays 0 whenever the method returns false.
        value = 0;
        utf8 = TrimAscii(utf8);
        // Only ASCII bytes are accepted, so one char per byte is enough. Up to 256 bytes use the
        // stack; longer input uses a heap buffer.
        Span<char> text = utf8.Length <= 256 ? stackalloc char[utf8.Length] : new char[utf8.Length];
        bool digits = false, separator = false;
        for (int i = 0; i < utf8.Length; i++)
        {
            byte b = utf8[i];
            // Trace of "+1,5": the '+' at index 0 is allowed, '1' sets digits, and the first ','
            // becomes '.', so "+1.5" parses to 1.5. In "1.000,5" the second separator falls
            // through to the sign check and fails.
            if (b is >= (byte)'0' and <= (byte)'9') digits = true;
            else if (b is (byte)'.' or (byte)',' && !separator) { separator = true; b = (byte)'.'; }
            else if (b is not ((byte)'-' or (byte)'+') || i != 0) return false;
            text[i] = (char)b;
        }
        // Requiring a digit rejects "-" or "." on their own. Invariant culture is used because any
        // separator has already been rewritten to '.'.
        return digits && double.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Runs fixed contract cases through TryEvaluateSlice and Evaluate and returns each case name
    /// paired with whether the observed outcome matched the expectation.
    /// </summary>
    internal static IReadOnlyList<(string Name, bool Passed)> ContractSelfTest()
    {
        var results = new List<(string Name, bool Passed)>();
        // Each case builds a one-element model whose whole property buffer is the given JSON, then
        // compiles and evaluates the rule against element 0.
        void Check(string name, string json, ParameterCheckRule rule, bool passed, bool unknown, ParameterCheckIssueReason reason)
        {
            var propsBytes = System.Text.Encoding.UTF8.GetBytes(json);
            // EMeta holds nine ints per element. This path reads slot 1 as the category index (0,
            // "Walls") and slots 7 and 8 as the offset and length of the property slice.
            var source = new SubModel
            {
                ElementCount = 1,
                Cats = ["Walls"],
                EMeta = [-1, 0, -1, 0, 0, 0, 0, 0, propsBytes.Length],
                EProps = propsBytes
            };
            var compiled = Compile(rule);
            var evaluated = TryEvaluateSlice(source, 0, compiled, false, out var match);
            // A failed parse is mapped to the same unknown outcome Run records for unreadable
            // properties.
            var outcome = evaluated ? Evaluate(compiled, match) : new Outcome(false, true, ParameterCheckIssueReason.UnreadableProperties);
            // A case passes when readability matches, when Passed and IsUnknown match, and, for an
            // expected failure, when the reason matches as well. The reason is ignored when a pass
            // is expected.
            results.Add((name, evaluated == (reason != ParameterCheckIssueReason.UnreadableProperties)
                && outcome.Passed == passed
                && outcome.IsUnknown == unknown
                && (passed || outcome.Reason == reason)));
        }

        const string properties = """
        [{"n":"Pset_Test","p":{"Code":"ABC-12","Flag":"False","Zero":"0","Empty":"","Comma":"1,25","Dot":"2.5","Unit":"15 mm","Café":"RÉSUMÉ","FireRatingSuffix":"60"}}]
        """;
        // The strings "False" and "0" are non-empty text, so NotEmpty passes on both.
        Check("false_is_filled", properties, new ParameterCheckRule(null, "", "Pset_Test", "Flag", ParameterCheckOperator.NotEmpty, "", "", ""), true, false, ParameterCheckIssueReason.Missing);
        Check("zero_is_filled", properties, new ParameterCheckRule(null, "", "Pset_Test", "Zero", ParameterCheckOperator.NotEmpty, "", "", ""), true, false, ParameterCheckIssueReason.Missing);
        Check("missing_is_not_filled", properties, new ParameterCheckRule(null, "", "Pset_Test", "Missing", ParameterCheckOperator.NotEmpty, "", "", ""), false, false, ParameterCheckIssueReason.Missing);
        Check("empty_is_empty", properties, new ParameterCheckRule(null, "", "Pset_Test", "Empty", ParameterCheckOperator.Empty, "", "", ""), true, false, ParameterCheckIssueReason.Missing);
        // "FireRating" must not match the key "FireRatingSuffix": parameter names are compared
        // whole, not as prefixes.
        Check("exact_key_no_substring", properties, new ParameterCheckRule(null, "", "Pset_Test", "FireRating", ParameterCheckOperator.NotEmpty, "", "", ""), false, false, ParameterCheckIssueReason.Missing);
        Check("equals_case_insensitive", properties, new ParameterCheckRule(null, "", "Pset_Test", "Code", ParameterCheckOperator.Equals, "abc-12", "", ""), true, false, ParameterCheckIssueReason.Missing);
        Check("contains", properties, new ParameterCheckRule(null, "", "Pset_Test", "Code", ParameterCheckOperator.Contains, "C-1", "", ""), true, false, ParameterCheckIssueReason.Missing);
        // The parameter name "CAFÉ" matches the key "Café" through per-rune invariant
        // upper-casing, and "résumé" is found inside "RÉSUMÉ" the same way.
        Check("unicode_case_insensitive", properties, new ParameterCheckRule(null, "", "Pset_Test", "CAFÉ", ParameterCheckOperator.Contains, "résumé", "", ""), true, false, ParameterCheckIssueReason.Missing);
        Check("not_equals_forbidden", properties, new ParameterCheckRule(null, "", "Pset_Test", "Code", ParameterCheckOperator.NotEquals, "ABC-12", "", ""), false, false, ParameterCheckIssueReason.ForbiddenValue);
        Check("numeric_comma", properties, new ParameterCheckRule(null, "", "Pset_Test", "Comma", ParameterCheckOperator.NumberRange, "", "1.2", "1.3"), true, false, ParameterCheckIssueReason.Missing);
        Check("numeric_dot_boundary", properties, new ParameterCheckRule(null, "", "Pset_Test", "Dot", ParameterCheckOperator.NumberRange, "", "2.5", "2.5"), true, false, ParameterCheckIssueReason.Missing);
        // "15 mm" is not a plain number, so the range check cannot judge it and reports unknown
        // instead of out of range.
        Check("unit_is_unknown", properties, new ParameterCheckRule(null, "", "Pset_Test", "Unit", ParameterCheckOperator.NumberRange, "", "10", "20"), false, true, ParameterCheckIssueReason.InvalidNumber);
        // With an empty property set both sets are eligible, and their "A" and "B" values
        // disagree, so the outcome is ambiguous.
        Check("duplicate_psets_are_ambiguous", """
        [{"n":"Pset_A","p":{"Code":"A"}},{"n":"Pset_B","p":{"Code":"B"}}]
        """, new ParameterCheckRule(null, "", "", "Code", ParameterCheckOperator.NotEmpty, "", "", ""), false, true, ParameterCheckIssueReason.Ambiguous);
        Check("exact_pset_disambiguates", """
        [{"n":"Pset_A","p":{"Code":"A"}},{"n":"Pset_B","p":{"Code":"B"}}]
        """, new ParameterCheckRule(null, "", "Pset_A", "Code", ParameterCheckOperator.Equals, "A", "", ""), true, false, ParameterCheckIssueReason.Missing);
        // Both values fold to the same upper-case runes, so their fingerprints and rune counts
        // agree and no ambiguity is raised.
        Check("unicode_case_duplicates_agree", """
        [{"n":"Pset_A","p":{"Code":"résumé"}},{"n":"Pset_B","p":{"Code":"RÉSUMÉ"}}]
        """, new ParameterCheckRule(null, "", "", "Code", ParameterCheckOperator.Equals, "résumé", "", ""), true, false, ParameterCheckIssueReason.Missing);
        // "[{" ends inside an object, so the reader fails and the slice is reported unreadable.
        Check("malformed_json_is_unknown", "[{", new ParameterCheckRule(null, "", "Pset_Test", "Code", ParameterCheckOperator.NotEmpty, "", "", ""), false, true, ParameterCheckIssueReason.UnreadableProperties);
        return results;
    }

    /// <summary>
    /// Trims and validates the rule, then pre-encodes its names and expected text to UTF-8.
    /// Per-element comparisons can then work on bytes without allocating strings. Invalid input
    /// throws ArgumentException with a user-facing message.
    /// </summary>
    private static CompiledRule Compile(ParameterCheckRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Null text fields become empty strings. An empty category later means every category and
        // an empty property set means every set.
        var category = (rule.Category ?? "").Trim();
        var propertySet = (rule.PropertySet ?? "").Trim();
        var parameter = (rule.ParameterName ?? "").Trim();
        var expected = (rule.ExpectedText ?? "").Trim();

        if (parameter.Length == 0)
            throw new ArgumentException("Vul een exacte parameternaam in.", nameof(rule));
        // Name fields are limited to 256 characters and the expected text to 2048. This bounds the
        // per-element comparison cost.
        if (parameter.Length > 256 || propertySet.Length > 256 || category.Length > 256)
            throw new ArgumentException("Categorie, hoofdstuk en parameternaam mogen maximaal 256 tekens bevatten.", nameof(rule));
        if (expected.Length > 2048)
            throw new ArgumentException("De verwachte waarde is te lang.", nameof(rule));

        double minimum = 0, maximum = 0;
        // Bounds are parsed only for NumberRange; every other operator leaves both bounds at 0.
        if (rule.Operator == ParameterCheckOperator.NumberRange)
        {
            if (!TryParsePlainNumber(rule.Minimum, out minimum) || !TryParsePlainNumber(rule.Maximum, out maximum))
                throw new ArgumentException("Gebruik voor het bereik kale getallen zonder eenheid of duizendtalscheiding.", nameof(rule));
            // The finiteness check matters because a digit string too large for a double can still
            // parse, as infinity. Equal bounds are allowed, e.g. 2.5 to 2.5.
            if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || minimum > maximum)
                throw new ArgumentException("Het minimale getal moet kleiner dan of gelijk aan het maximale getal zijn.", nameof(rule));
        }
        // The comparing operators need a non-empty expected value. NotEmpty, Empty, Missing and
        // NumberRange do not.
        if (rule.Operator is ParameterCheckOperator.Equals or ParameterCheckOperator.NotEquals or ParameterCheckOperator.Contains
            && expected.Length == 0)
            throw new ArgumentException("Vul de te vergelijken waarde in.", nameof(rule));

        return new CompiledRule
        {
            Source = rule,
            Category = category,
            PropertySet = propertySet,
            ParameterName = parameter,
            PropertySetUtf8 = System.Text.Encoding.UTF8.GetBytes(propertySet),
            ParameterUtf8 = System.Text.Encoding.UTF8.GetBytes(parameter),
            Expected = expected,
            ExpectedUtf8 = System.Text.Encoding.UTF8.GetBytes(expected),
            Minimum = minimum,
            Maximum = maximum
        };
    }

    /// <summary>
    /// An empty rule category admits every element. Otherwise the element's category index must be
    /// in range of Cats, and the name must match with ordinal case-insensitive comparison.
    /// </summary>
    private static bool CategoryMatches(SubModel source, int local, string category)
    {
        if (category.Length == 0)
            return true;
        // Element metadata is laid out in rows of nine ints, so element n starts at n * 9.
        int meta = local * 9;
        int categoryIndex = meta + 1 < source.EMeta.Length ? source.EMeta[meta + 1] : -1;
        return categoryIndex >= 0 && categoryIndex < source.Cats.Length
            && string.Equals(source.Cats[categoryIndex], category, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false when the slice cannot be located or is not the expected JSON shape, which the
    /// caller records as unreadable. A true result means the accumulator holds every occurrence of
    /// the parameter in the slice.
    /// </summary>
    private static bool TryEvaluateSlice(SubModel source, int local, CompiledRule rule, bool captureActual, out MatchAccumulator match)
    {
        match = new MatchAccumulator { CaptureActual = captureActual };
        int meta = local * 9;
        // A negative index, or metadata too short for the element's full row, is unreadable.
        if (local < 0 || meta + 8 >= source.EMeta.Length) return false;
        int offset = source.EMeta[meta + 7];
        int length = source.EMeta[meta + 8];
        // The sum is taken as long so that a large offset plus length cannot overflow int and slip
        // past the bounds check.
        if (offset < 0 || length < 0 || (long)offset + length > source.EProps.Length) return false;
        // An empty slice is readable and simply has no occurrences, so it evaluates as a missing
        // parameter.
        if (length == 0) return true;

        try
        {
            var reader = new Utf8JsonReader(source.EProps.AsSpan(offset, length));
            // The slice must be a top-level array of property-set objects.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartArray) return false;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray) return true;
                if (reader.TokenType != JsonTokenType.StartObject) return false;
                if (!ReadPropertySet(ref reader, rule, ref match)) return false;
            }
            // Running out of tokens before the closing bracket means the slice was truncated.
            return false;
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as unreadable instead of being thrown to the scan loop.
            return false;
        }
    }

    /// <summary>
    /// Reads one property-set object. Key "n" holds the set's name and key "p" holds its
    /// properties; other keys are passed over, with nested containers skipped. When no set is named
    /// in the rule, every set is eligible and "p" may come before "n". When a set is named, a "p"
    /// before any "n" is unreadable, because its eligibility is not yet known.
    /// </summary>
    private static bool ReadPropertySet(ref Utf8JsonReader reader, CompiledRule rule, ref MatchAccumulator match)
    {
        bool nameFound = rule.AnyPropertySet;
        bool nameEligible = rule.AnyPropertySet;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) return true;
            if (reader.TokenType != JsonTokenType.PropertyName) return false;
            bool isName = reader.ValueTextEquals("n"u8);
            bool isProps = reader.ValueTextEquals("p"u8);
            if (!reader.Read()) return false;
            if (isName)
            {
                if (reader.TokenType != JsonTokenType.String) return false;
                nameFound = true;
                // A later "n" key in the same object replaces the earlier eligibility decision.
                nameEligible = rule.AnyPropertySet || TokenEquals(ref reader, rule.PropertySet, rule.PropertySetUtf8);
            }
            else if (isProps)
            {
                if (!nameFound || reader.TokenType != JsonTokenType.StartObject) return false;
                if (!ReadProperties(ref reader, rule, nameEligible, ref match)) return false;
            }
            else if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                reader.Skip();
        }
        return false;
    }

    /// <summary>
    /// Walks one properties object. Every key equal to the parameter name, in an eligible set, adds
    /// an occurrence. Values of other keys are consumed without inspection.
    /// </summary>
    private static bool ReadProperties(ref Utf8JsonReader reader, CompiledRule rule, bool propertySetMatches, ref MatchAccumulator match)
    {
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) return true;
            if (reader.TokenType != JsonTokenType.PropertyName) return false;
            // The name comparison runs only for an eligible set and matches the whole name,
            // ignoring case.
            bool isRequiredProperty = propertySetMatches
                && TokenEquals(ref reader, rule.ParameterName, rule.ParameterUtf8);
            if (!reader.Read()) return false;
            if (isRequiredProperty)
                AddValue(ref reader, rule, ref match);
            // AddValue leaves a container value unread, so it is skipped here. A scalar value was
            // already consumed by the Read above.
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                reader.Skip();
        }
        return false;
    }

    /// <summary>
    /// Records one occurrence and routes its value by token type. JSON null counts as an empty
    /// value, and an array or object makes the result ambiguous. Escaped strings are decoded first;
    /// other scalars use their raw bytes.
    /// </summary>
    private static void AddValue(ref Utf8JsonReader reader, CompiledRule rule, ref MatchAccumulator match)
    {
        match.Occurrences++;
        if (reader.TokenType == JsonTokenType.Null)
        {
            // An explicit null counts as present but empty. NotEmpty therefore fails with Empty,
            // and Missing fails with Present.
            AddNormalizedValue(ReadOnlySpan<byte>.Empty, true, rule, ref match);
            if (match.CaptureActual && match.FirstActual is null) match.FirstActual = "(null)";
            return;
        }
        if (reader.TokenType is not (JsonTokenType.String or JsonTokenType.Number or JsonTokenType.True or JsonTokenType.False))
        {
            // Arrays/objects cannot be treated as numbers or scalar parameter equality.
            match.Ambiguous = true;
            return;
        }

        if (reader.HasValueSequence || reader.ValueIsEscaped)
        {
            // Rare escaped/multi-segment JSON strings cannot be borrowed directly. Materialize only this
            // transient value; no property snapshot or auxiliary collection is created.
            var escaped = reader.GetString() ?? "";
            // Emptiness here uses IsNullOrWhiteSpace on the decoded string, which covers Unicode
            // whitespace. The raw path below only trims ASCII whitespace.
            AddNormalizedValue(System.Text.Encoding.UTF8.GetBytes(escaped), string.IsNullOrWhiteSpace(escaped), rule, ref match);
            if (match.CaptureActual && match.FirstActual is null) match.FirstActual = escaped;
            return;
        }

        // For numbers and booleans the raw token text is used, e.g. true becomes "true" and 60
        // becomes "60". String values come without their quotes.
        var value = TrimAscii(reader.ValueSpan);
        AddNormalizedValue(value, value.Length == 0, rule, ref match);
        if (match.CaptureActual && match.FirstActual is null)
            match.FirstActual = System.Text.Encoding.UTF8.GetString(value);
    }

    /// <summary>
    /// Merges one value into the accumulator: emptiness flags, an agreement check against the first
    /// value, and comparison and number results for non-empty values.
    /// </summary>
    private static void AddNormalizedValue(ReadOnlySpan<byte> value, bool isEmpty, CompiledRule rule, ref MatchAccumulator match)
    {
        match.AnyEmpty |= isEmpty;
        match.AnyNonEmpty |= !isEmpty;

        // Full valid values are compared, not a bounded prefix. Unicode case folding operated below never
        // expands the 2KB UTF-8 expected value maximum into an unbounded temporary string.
        ulong fingerprint = Fingerprint(value, out int runeCount);
        // The first value's hash and rune count become the reference, and any later value that
        // differs in either marks the match ambiguous. This includes one empty and one filled
        // occurrence. Agreement is judged by hash and rune count, not by comparing bytes.
        if (!match.HasFingerprint)
        {
            match.HasFingerprint = true;
            match.FirstFingerprint = fingerprint;
            match.FirstFingerprintLength = runeCount;
        }
        else if (match.FirstFingerprint != fingerprint || match.FirstFingerprintLength != runeCount)
        {
            match.Ambiguous = true;
        }

        // Empty values skip equality and number checks. A range rule whose values are all empty
        // therefore has no number and is reported as an invalid number.
        if (isEmpty) return;

        // Equality and containment are computed for every operator; Evaluate reads only the flags
        // its operator needs.
        match.AnyEquals |= Utf8EqualsIgnoreCase(value, rule.ExpectedUtf8);
        match.AnyContains |= Utf8ContainsIgnoreCase(value, rule.ExpectedUtf8);

        if (rule.Source.Operator == ParameterCheckOperator.NumberRange)
        {
            if (TryParsePlainNumber(value, out var number))
            {
                match.AnyNumber = true;
                // Both bounds are inclusive, so 2.5 lies within 2.5 to 2.5.
                match.AnyNumberInRange |= number >= rule.Minimum && number <= rule.Maximum;
            }
            else
            {
                match.AnyInvalidNumber = true;
            }
        }
    }

    /// <summary>
    /// Maps the accumulated flags to pass, fail or unknown for the rule's operator. Passing
    /// outcomes carry Missing only as a filler reason.
    /// </summary>
    private static Outcome Evaluate(CompiledRule rule, MatchAccumulator match)
    {
        // A second disagreeing value is never selected silently.
        if (match.Ambiguous)
            return new Outcome(false, true, ParameterCheckIssueReason.Ambiguous);

        var hasValues = match.Occurrences > 0;
        // NotEquals passes when the parameter is absent. For NumberRange, one unparseable value
        // makes the result unknown even if another value is in range. An unrecognised operator
        // yields unknown with the unreadable reason.
        return rule.Source.Operator switch
        {
            ParameterCheckOperator.NotEmpty => !hasValues ? new Outcome(false, false, ParameterCheckIssueReason.Missing)
                : match.AnyNonEmpty ? new Outcome(true, false, ParameterCheckIssueReason.Missing)
                : new Outcome(false, false, ParameterCheckIssueReason.Empty),
            ParameterCheckOperator.Missing => !hasValues ? new Outcome(true, false, ParameterCheckIssueReason.Missing)
                : new Outcome(false, false, ParameterCheckIssueReason.Present),
            ParameterCheckOperator.Empty => !hasValues ? new Outcome(false, false, ParameterCheckIssueReason.Missing)
                : match.AnyEmpty && !match.AnyNonEmpty ? new Outcome(true, false, ParameterCheckIssueReason.Missing)
                : new Outcome(false, false, ParameterCheckIssueReason.NotEmpty),
            ParameterCheckOperator.Equals => !hasValues ? new Outcome(false, false, ParameterCheckIssueReason.Missing)
                : match.AnyEquals ? new Outcome(true, false, ParameterCheckIssueReason.Missing)
                : new Outcome(false, false, ParameterCheckIssueReason.Mismatch),
            ParameterCheckOperator.NotEquals => !hasValues || !match.AnyEquals ? new Outcome(true, false, ParameterCheckIssueReason.Missing)
                : new Outcome(false, false, ParameterCheckIssueReason.ForbiddenValue),
            ParameterCheckOperator.Contains => !hasValues ? new Outcome(false, false, ParameterCheckIssueReason.Missing)
                : match.AnyContains ? new Outcome(true, false, ParameterCheckIssueReason.Missing)
                : new Outcome(false, false, ParameterCheckIssueReason.Mismatch),
            ParameterCheckOperator.NumberRange => !hasValues ? new Outcome(false, false, ParameterCheckIssueReason.Missing)
                : match.AnyInvalidNumber || !match.AnyNumber ? new Outcome(false, true, ParameterCheckIssueReason.InvalidNumber)
                : match.AnyNumberInRange ? new Outcome(true, false, ParameterCheckIssueReason.Missing)
                : new Outcome(false, false, ParameterCheckIssueReason.OutOfRange),
            _ => new Outcome(false, true, ParameterCheckIssueReason.UnreadableProperties)
        };
    }

    /// <summary>
    /// Parses the slice a second time with capture enabled and returns the first occurrence's text,
    /// or "" if the reparse fails or finds nothing.
    /// </summary>
    private static string CaptureActual(SubModel source, int local, CompiledRule rule)
    {
        return TryEvaluateSlice(source, local, rule, true, out var match) ? (match.FirstActual ?? "") : "";
    }

    /// <summary>
    /// Builds the Dutch message shown with a hit. Range bounds are printed with at most three
    /// decimals, using the current culture.
    /// </summary>
    private static string IssueMessage(CompiledRule rule, ParameterCheckIssueReason reason, string actual)
    {
        return reason switch
        {
            ParameterCheckIssueReason.Missing => "Parameter ontbreekt.",
            ParameterCheckIssueReason.Present => string.IsNullOrEmpty(actual) ? "Parameter is aanwezig." : $"Parameter is aanwezig: {actual}",
            ParameterCheckIssueReason.Empty => "Waarde is leeg.",
            ParameterCheckIssueReason.NotEmpty => $"Waarde hoort leeg te zijn; gevonden: {actual}",
            ParameterCheckIssueReason.Mismatch => rule.Source.Operator == ParameterCheckOperator.Contains
                ? $"Waarde bevat ‘{rule.Expected}’ niet; gevonden: {actual}"
                : $"Verwacht ‘{rule.Expected}’; gevonden: {actual}",
            ParameterCheckIssueReason.ForbiddenValue => $"Niet toegestane waarde: {actual}",
            ParameterCheckIssueReason.OutOfRange => $"Buiten bereik {rule.Minimum:0.###}–{rule.Maximum:0.###}: {actual}",
            ParameterCheckIssueReason.InvalidNumber => $"Niet als kaal getal beoordeelbaar: {actual}",
            ParameterCheckIssueReason.Ambiguous => $"Meerdere verschillende waarden gevonden: {actual}",
            _ => "Eigenschappen zijn niet leesbaar."
        };
    }

    /// <summary>
    /// Unescaped single-segment tokens are compared as bytes. Escaped or multi-segment tokens are
    /// decoded to a string and compared ordinally ignoring case.
    /// </summary>
    private static bool TokenEquals(ref Utf8JsonReader reader, string expected, byte[] expectedUtf8)
    {
        if (!reader.HasValueSequence && !reader.ValueIsEscaped)
        {
            return Utf8EqualsIgnoreCase(reader.ValueSpan, expectedUtf8);
        }
        return string.Equals(reader.GetString(), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips only space, tab, CR and LF from both ends; other whitespace, such as a non-breaking
    /// space, is kept.
    /// </summary>
    private static ReadOnlySpan<byte> TrimAscii(ReadOnlySpan<byte> value)
    {
        int start = 0, end = value.Length;
        while (start < end && value[start] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n') start++;
        while (end > start && value[end - 1] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n') end--;
        return value[start..end];
    }

    /// <summary>
    /// Pure ASCII input is compared byte by byte after folding A–Z to lower case; any byte of 128
    /// or above switches to the per-rune comparison.
    /// </summary>
    private static bool Utf8EqualsIgnoreCase(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        left = TrimAscii(left); right = TrimAscii(right);
        if (HasNonAscii(left) || HasNonAscii(right)) return Utf8RuneEqualsIgnoreCase(left, right);
        // With ASCII only, one byte is one character, so different byte lengths can never be
        // equal.
        if (left.Length != right.Length) return false;
        for (int i = 0; i < left.Length; i++)
            if (FoldAscii(left[i]) != FoldAscii(right[i])) return false;
        return true;
    }

    /// <summary>
    /// Substring search ignoring case, trying every start position in turn. An empty needle always
    /// matches.
    /// </summary>
    private static bool Utf8ContainsIgnoreCase(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle)
    {
        haystack = TrimAscii(haystack); needle = TrimAscii(needle);
        if (HasNonAscii(haystack) || HasNonAscii(needle)) return Utf8RuneContainsIgnoreCase(haystack, needle);
        if (needle.Length == 0) return true;
        if (needle.Length > haystack.Length) return false;
        for (int start = 0; start <= haystack.Length - needle.Length; start++)
        {
            int i = 0;
            while (i < needle.Length && FoldAscii(haystack[start + i]) == FoldAscii(needle[i])) i++;
            if (i == needle.Length) return true;
        }
        return false;
    }

    private static bool HasNonAscii(ReadOnlySpan<byte> value)
    {
        foreach (var b in value) if (b >= 128) return true;
        return false;
    }

    /// <summary>
    /// Maps A–Z to a–z and leaves every other byte unchanged.
    /// </summary>
    private static byte FoldAscii(byte value) => value is >= (byte)'A' and <= (byte)'Z' ? (byte)(value + 32) : value;

    /// <summary>
    /// Compares rune by rune using invariant upper case, and any invalid UTF-8 makes the comparison
    /// false. Both sides must run out together, so "ab" against "abc" is false.
    /// </summary>
    private static bool Utf8RuneEqualsIgnoreCase(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        int leftOffset = 0, rightOffset = 0;
        while (leftOffset < left.Length && rightOffset < right.Length)
        {
            if (System.Text.Rune.DecodeFromUtf8(left[leftOffset..], out var a, out var aUsed) != System.Buffers.OperationStatus.Done
                || System.Text.Rune.DecodeFromUtf8(right[rightOffset..], out var b, out var bUsed) != System.Buffers.OperationStatus.Done
                || System.Text.Rune.ToUpperInvariant(a) != System.Text.Rune.ToUpperInvariant(b)) return false;
            leftOffset += aUsed; rightOffset += bUsed;
        }
        return leftOffset == left.Length && rightOffset == right.Length;
    }

    /// <summary>
    /// Tries a match at each rune boundary of the haystack and gives up with false at the first
    /// byte that does not decode.
    /// </summary>
    private static bool Utf8RuneContainsIgnoreCase(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle)
    {
        if (needle.Length == 0) return true;
        for (int offset = 0; offset < haystack.Length;)
        {
            if (Utf8RuneStartsWithIgnoreCase(haystack[offset..], needle)) return true;
            if (System.Text.Rune.DecodeFromUtf8(haystack[offset..], out _, out int used) != System.Buffers.OperationStatus.Done) return false;
            offset += used;
        }
        return false;
    }

    /// <summary>
    /// Succeeds once every rune of the needle has matched. A haystack that runs out first, or
    /// invalid UTF-8 on either side, fails.
    /// </summary>
    private static bool Utf8RuneStartsWithIgnoreCase(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle)
    {
        int hay = 0, key = 0;
        while (key < needle.Length)
        {
            if (hay >= haystack.Length ||
                System.Text.Rune.DecodeFromUtf8(haystack[hay..], out var a, out int hayUsed) != System.Buffers.OperationStatus.Done ||
                System.Text.Rune.DecodeFromUtf8(needle[key..], out var b, out int keyUsed) != System.Buffers.OperationStatus.Done) return false;
            if (System.Text.Rune.ToUpperInvariant(a) != System.Text.Rune.ToUpperInvariant(b)) return false;
            hay += hayUsed; key += keyUsed;
        }
        return true;
    }

    /// <summary>
    /// FNV-1a over case-folded runes, so "résumé" and "RÉSUMÉ" hash alike. Each valid rune is
    /// upper-cased and fed as four bytes, low byte first. A byte that does not decode is hashed on
    /// its own and counted as one rune.
    /// </summary>
    private static ulong Fingerprint(ReadOnlySpan<byte> value, out int runeCount)
    {
        ulong hash = 14695981039346656037;
        value = TrimAscii(value); runeCount = 0;
        int offset = 0;
        while (offset < value.Length)
        {
            if (System.Text.Rune.DecodeFromUtf8(value[offset..], out var rune, out int used) != System.Buffers.OperationStatus.Done)
            { hash ^= value[offset++]; hash *= 1099511628211UL; runeCount++; continue; }
            uint normalized = (uint)System.Text.Rune.ToUpperInvariant(rune).Value;
            for (int shift = 0; shift < 32; shift += 8)
            { hash ^= (byte)(normalized >> shift); hash *= 1099511628211UL; }
            offset += used; runeCount++;
        }
        return hash;
    }

    /// <summary>
    /// Holds the rule's trimmed text fields and their UTF-8 encodings, built once by Compile and
    /// reused for every element.
    /// </summary>
    private sealed class CompiledRule
    {
        public required ParameterCheckRule Source { get; init; }
        public required string Category { get; init; }
        public required string PropertySet { get; init; }
        public required string ParameterName { get; init; }
        public required byte[] PropertySetUtf8 { get; init; }
        public required byte[] ParameterUtf8 { get; init; }
        public required string Expected { get; init; }
        public required byte[] ExpectedUtf8 { get; init; }
        public double Minimum { get; init; }
        public double Maximum { get; init; }
        /// <summary>
        /// An empty property set lets the parameter match in any set.
        /// </summary>
        public bool AnyPropertySet => PropertySet.Length == 0;
    }

    /// <summary>
    /// Passed and IsUnknown are never both true; Reason only matters when Passed is false.
    /// </summary>
    private readonly record struct Outcome(bool Passed, bool IsUnknown, ParameterCheckIssueReason Reason);

    /// <summary>
    /// Mutable struct passed by ref through the JSON readers, so all occurrences in one slice
    /// accumulate without heap allocation.
    /// </summary>
    private struct MatchAccumulator
    {
        public bool CaptureActual;
        /// <summary>
        /// Counts every matching key, including null, empty and container values.
        /// </summary>
        public int Occurrences;
        public bool AnyEmpty, AnyNonEmpty, AnyEquals, AnyContains;
        public bool AnyNumber, AnyNumberInRange, AnyInvalidNumber;
        public bool Ambiguous;
        public bool HasFingerprint;
        public ulong FirstFingerprint;
        public int FirstFingerprintLength;
        /// <summary>
        /// Set only when CaptureActual is on: the first occurrence's trimmed text, or "(null)" for
        /// JSON null.
        /// </summary>
        public string? FirstActual;
    }
}
