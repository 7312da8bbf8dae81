/*
 * Runs a scripted self-test of the parameter check and writes the outcome as JSON.
 * RunParameterTestAsync loads the given sources into the native viewer and runs the validator and
 * CSV exporter contract tests. It then scans with rules that should and should not match, exports
 * CSV reports under several cancellation scenarios and checks selection and runtime-resource
 * stability. It also fills the parameter-check panel with the mismatch result and saves viewport
 * and window screenshots. FindParameterSample supplies the one real parameter value that the
 * mismatch rules are built from. Results are folded into one pass flag plus per-check fields in
 * parameter.json, the temporary reports are deleted, and the application shuts down.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorviTix;

public partial class MainWindow
{
    /// <summary>
    /// Takes a spec of semicolon-separated sources, optionally followed by "|" and an output
    /// folder. For example, "a.ifc; b.ifc|D:\out" gives the sources a.ifc and b.ifc and the folder
    /// D:\out. Without "|", the whole spec is sources and the default temp folder is used. Because
    /// the split is on the last "|", only the final segment is treated as the folder.
    /// </summary>
    private async Task RunParameterTestAsync(string spec)
    {
        var separator = spec.LastIndexOf('|');
        var sourcePart = separator >= 0 ? spec[..separator] : spec;
        var outputDir = separator >= 0 ? spec[(separator + 1)..] : @"C:\temp\parameter-test";
        var sources = sourcePart.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // This runs outside the try block, so a failure here escapes the method instead of being
        // logged.
        Directory.CreateDirectory(outputDir);
        var reportPath = Path.Combine(outputDir, "parameter-report.csv");
        var canceledReportPath = Path.Combine(outputDir, "parameter-report-cancel.csv");
        var midCanceledReportPath = Path.Combine(outputDir, "parameter-report-midcancel.csv");
        var generationReportPath = Path.Combine(outputDir, "parameter-report-generation.csv");
        var log = new JsonObject { ["sources"] = string.Join(";", sources) };
        web.Visibility = Visibility.Hidden;
        native.Visibility = Visibility.Visible;
        try
        {
            // The loader's result is not used directly; the wait below blocks until the runtime
            // session holds as many models as the loaded sources declare in total.
            await LoadNativeSourcesAsync(sources, true);
            await WaitForRuntimeSessionAsync(_nativeSources.Sum(source => source.Models.Count), true);
            var models = native.GetSemanticModels();
            var scaleRequired = string.Equals(Environment.GetEnvironmentVariable("BRIVATO_PARAMETERTEST_REQUIRE_SCALE"), "1", StringComparison.Ordinal);
            var mixedRequired = string.Equals(Environment.GetEnvironmentVariable("BRIVATO_PARAMETERTEST_REQUIRE_MIXED"), "1", StringComparison.Ordinal);
            // A null sample means no semantic element has a parseable parameter, and the self-test
            // cannot build its mismatch rules, so it aborts into the error log.
            var sample = FindParameterSample(models);
            if (sample is null)
                throw new InvalidDataException("Geen v3-element met een parameter gevonden.");
            var contractTests = ParameterValidationEngine.ContractSelfTest();
            var contractOk = contractTests.All(test => test.Passed);
            var contractJson = new JsonArray();
            foreach (var test in contractTests)
                contractJson.Add(new JsonObject { ["name"] = test.Name, ["ok"] = test.Passed });
            var csvTests = ParameterCheckCsvExporter.ContractSelfTest();
            var csvContractOk = csvTests.All(test => test.Ok);
            var csvContractJson = new JsonArray();
            foreach (var test in csvTests)
                csvContractJson.Add(new JsonObject { ["name"] = test.Name, ["ok"] = test.Ok });
            var resourcesBefore = native.GetRuntimeSessionDiagnostics();
            var interactionBefore = native.GetInteractionDiagnostics();
            var progressSignals = 0;
            var sessionGenerationStable = false;
            // The pass condition demands zero violations and zero unknowns for this rule, so a
            // Missing check on a name no element carries must pass for every eligible element.
            var missingRule = new ParameterCheckRule(null, "", "", "__brivato_parameter_that_does_not_exist__", ParameterCheckOperator.Missing, "", "", "");
            // Progress reports are only counted for the log; the count does not affect the pass
            // flag.
            var progress = new Progress<ParameterCheckProgress>(_ => progressSignals++);
            // The stopwatch covers the call that starts the scan plus a 50 ms delay. If the scan
            // did its work before handing back a task, or kept the UI thread busy, the delay would
            // resume late and the 250 ms limit in the pass check would fail.
            var heartbeat = Stopwatch.StartNew();
            var fullScanTask = native.CheckParametersAsync(missingRule, 1000, progress);
            await Task.Delay(50);
            heartbeat.Stop();
            var fullScan = await fullScanTask;
            // Appending a suffix to the sample's own value guarantees at least the sample element
            // violates an Equals rule.
            var impossibleValue = sample.Value + "__brivato_mismatch__";
            var mismatchRule = new ParameterCheckRule(sample.ModelSlot, sample.Element.Category, sample.PropertySet, sample.Parameter, ParameterCheckOperator.Equals, impossibleValue, "", "");
            var mismatch = await native.CheckParametersAsync(mismatchRule, 1000);
            // Same parameter and value but with no model, category or set restriction, so it can
            // report findings across every model; this is what the hit-cap and scale checks
            // measure.
            var wideMismatchRule = new ParameterCheckRule(null, "", "", sample.Parameter, ParameterCheckOperator.Equals, impossibleValue, "", "");
            var wideMismatch = await native.CheckParametersAsync(wideMismatchRule, 1000);
            // Seeding the target with a 19-byte sentinel lets the checks below prove that the
            // export replaced the file.
            await File.WriteAllTextAsync(reportPath, "SENTINEL-OLD-REPORT", new System.Text.UTF8Encoding(false));
            var report = await native.ExportParameterCheckCsvAsync(wideMismatchRule, reportPath);
            // The reader skips a byte-order mark, so the first line read is the CSV header itself.
            using var headerReader = new StreamReader(reportPath, System.Text.Encoding.UTF8, true);
            var reportHeader = await headerReader.ReadLineAsync() ?? "";
            // The raw first three bytes are read separately because the text reader above would
            // hide the UTF-8 BOM.
            var bom = new byte[3];
            using (var bomStream = File.OpenRead(reportPath))
                await bomStream.ReadAsync(bom);
            var reportHasUtf8Bom = bom.SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF });
            using var tailStream = File.OpenRead(reportPath);
            // Only the last 8192 bytes, or the whole file if it is shorter, are searched for the
            // summary marker. That keeps the check cheap on very large reports.
            tailStream.Seek(-Math.Min(8192, tailStream.Length), SeekOrigin.End);
            using var tailReader = new StreamReader(tailStream, System.Text.Encoding.UTF8, false);
            var reportTail = await tailReader.ReadToEndAsync();
            var reportHasSummary = reportTail.Contains("\"Samenvatting\"", StringComparison.Ordinal);
            // The report must contain every violation and unknown, not just the hits the wide scan
            // retained in memory.
            var reportRowsExact = report.ExportedRows == wideMismatch.ViolationCount + wideMismatch.UnknownCount;
            // More than 20 bytes together with a quoted "Status" header cell cannot be the 19-byte
            // sentinel.
            var reportReplacedSentinel = report.FileBytes > 20 && reportHeader.Contains("\"Status\"", StringComparison.Ordinal);
            // The export runs with a token cancelled before the call, so it must throw and leave
            // this sentinel untouched.
            await File.WriteAllTextAsync(canceledReportPath, "SENTINEL-CANCEL-MUST-STAY", new System.Text.UTF8Encoding(false));
            var reportCancelObserved = false;
            using (var exportCancel = new CancellationTokenSource())
            {
                exportCancel.Cancel();
                try
                {
                    await native.ExportParameterCheckCsvAsync(wideMismatchRule, canceledReportPath, cancellationToken: exportCancel.Token);
                }
                catch (OperationCanceledException)
                {
                    reportCancelObserved = true;
                }
            }
            var canceledContent = await File.ReadAllTextAsync(canceledReportPath);
            var canceledTargetPreserved = string.Equals(canceledContent, "SENTINEL-CANCEL-MUST-STAY", StringComparison.Ordinal);
            // Outside scale mode these checks are not run, so they default to passing and do not
            // sink the pass flag.
            var midReportCancelObserved = !scaleRequired;
            var midCanceledTargetPreserved = !scaleRequired;
            if (scaleRequired)
            {
                await File.WriteAllTextAsync(midCanceledReportPath, "SENTINEL-MID-CANCEL-MUST-STAY", new System.Text.UTF8Encoding(false));
                using var midCancel = new CancellationTokenSource();
                var midProgress = new Progress<ParameterCheckProgress>(value =>
                {
                    // Cancels once at least 8192 elements have been scanned, so the export is
                    // stopped partway instead of before it starts.
                    if (value.ScannedElements >= 8192)
                        midCancel.Cancel();
                });
                try
                {
                    await native.ExportParameterCheckCsvAsync(wideMismatchRule, midCanceledReportPath, midProgress, midCancel.Token);
                }
                catch (OperationCanceledException)
                {
                    midReportCancelObserved = true;
                }
                var midContent = await File.ReadAllTextAsync(midCanceledReportPath);
                midCanceledTargetPreserved = string.Equals(midContent, "SENTINEL-MID-CANCEL-MUST-STAY", StringComparison.Ordinal);
            }
            // Any file in the output folder matching this pattern is treated as a leftover
            // temporary export file and fails the run.
            var csvTempsLeft = Directory.GetFiles(outputDir, ".*.tmp.csv").Length > 0;
            var firstHit = mismatch.Hits.FirstOrDefault();
            var selectionExact = false;
            if (firstHit is not null)
            {
                // The key from the first scoped hit is selected again; exactness requires exactly
                // one selected element and that element being this key.
                native.ReplaceSelection(new NativeViewer.ElementKey(firstHit.ModelSlot, firstHit.LocalIndex, firstHit.Guid));
                selectionExact = native.SelectionCount == 1 && native.IsElementSelected(new(firstHit.ModelSlot, firstHit.LocalIndex, firstHit.Guid));
            }
            var canceled = false;
            using (var cancel = new CancellationTokenSource())
            {
                // A scan started with an already-cancelled token must surface
                // OperationCanceledException.
                cancel.Cancel();
                try { await native.CheckParametersAsync(missingRule, 10, cancellationToken: cancel.Token); }
                catch (OperationCanceledException) { canceled = true; }
            }
            var resourcesAfter = native.GetRuntimeSessionDiagnostics();
            var interactionAfter = native.GetInteractionDiagnostics();
            // Scale checks only count as met on a model set of at least 700,000 elements.
            var scaleEligible = fullScan.TotalElements >= 700_000;
            var mixedV2V3 = models.Any(model => model.HasSemantics) && models.Any(model => !model.HasSemantics);
            var wideFindings = wideMismatch.ViolationCount + wideMismatch.UnknownCount;
            // Every scan here was given a limit of 1000. The cap is proven only when findings
            // exceed it, exactly 1000 hits were kept and the truncation flag is set.
            var wideHitCapProven = wideFindings > 1000 && wideMismatch.Hits.Count == 1000 && wideMismatch.HitsTruncated;
            // 64 MiB, that is 67,108,864 bytes, for the wide scan; the export below is allowed 256
            // MiB.
            var allocationBudgetMet = wideMismatch.AllocatedBytes < 64L * 1024 * 1024;
            var reportAllocationBudgetMet = report.Scan.AllocatedBytes < 256L * 1024 * 1024;
            // The session generation recorded by the first full scan must still be current,
            // meaning nothing reloaded the session during the scans and exports.
            sessionGenerationStable = fullScan.SessionGeneration == native.RuntimeGeneration;
            var resourcesStable = sessionGenerationStable
                && resourcesBefore.GpuResourceObjectCount == resourcesAfter.GpuResourceObjectCount
                && interactionBefore.DrawCalls == interactionAfter.DrawCalls;
            // Scale limits apply only when the scale switch is set, and the mixed-model condition
            // only when the mixed switch is set.
            var ok = contractOk && csvContractOk
                     && fullScan.ViolationCount == 0 && fullScan.UnknownCount == 0
                     && fullScan.EligibleElements > 0 && mismatch.ViolationCount > 0 && firstHit is not null
                     && selectionExact && heartbeat.ElapsedMilliseconds < 250
                     && fullScan.ElapsedMilliseconds < 10000
                     && canceled && resourcesStable && reportRowsExact && reportReplacedSentinel
                     && reportHasUtf8Bom && reportHasSummary && reportCancelObserved && canceledTargetPreserved
                     && midReportCancelObserved && midCanceledTargetPreserved && !csvTempsLeft
                     && (!scaleRequired || (scaleEligible && wideHitCapProven && allocationBudgetMet
                         && wideMismatch.ElapsedMilliseconds < 10000 && reportAllocationBudgetMet
                         && report.Scan.ElapsedMilliseconds < 15000))
                     && (!mixedRequired || mixedV2V3);
            // From here the UI panel is filled with the scoped mismatch rule and its result, so
            // the window screenshot shows a populated parameter check.
            OpenParameterCheck_Click(this, new RoutedEventArgs());
            // The flag is held true only while the model combo is set programmatically. First
            // throws if no item carries the sample's slot, which lands in the error log.
            _settingParameterScope = true;
            parameterModelCombo.SelectedItem = parameterModelCombo.Items.OfType<ComboBoxItem>().First(item => item.Tag is int slot && slot == sample.ModelSlot);
            _settingParameterScope = false;
            UpdateParameterCategories(models.Where(model => model.HasSemantics).ToArray());
            parameterCategoryCombo.SelectedItem = parameterCategoryCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => string.Equals(item.Tag?.ToString(), sample.Element.Category, StringComparison.OrdinalIgnoreCase))
                ?? parameterCategoryCombo.Items[0];
            parameterPsetText.Text = sample.PropertySet;
            parameterNameText.Text = sample.Parameter;
            parameterExpectedText.Text = impossibleValue;
            parameterOperatorCombo.SelectedIndex = 3;
            _parameterLastRule = mismatchRule;
            _parameterCheckResult = mismatch;
            _parameterVisibleCount = 250;
            parameterRuleExpander.IsExpanded = false;
            RenderParameterCheckResult();
            var viewportPath = Path.Combine(outputDir, "viewport.png");
            // The viewport capture is only requested here; the delay and explicit render give it
            // time to be produced before the window is rendered.
            native.RequestCapture(viewportPath);
            await Task.Delay(500);
            DoRender();
            var dpi = VisualTreeHelper.GetDpi(this);
            // Sized in device pixels. For example, a 1200-wide window at scale 1.5 gives 1800
            // pixels at 144 DPI. Math.Max keeps each side at least 1 when the window has no size
            // yet.
            var rendered = new RenderTargetBitmap((int)Math.Max(1, ActualWidth * dpi.DpiScaleX), (int)Math.Max(1, ActualHeight * dpi.DpiScaleY), 96.0 * dpi.DpiScaleX, 96.0 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            rendered.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rendered));
            using (var windowStream = File.Create(Path.Combine(outputDir, "window.png")))
                encoder.Save(windowStream);
            var generationCancelObserved = !scaleRequired;
            var generationTargetPreserved = !scaleRequired;
            var generationActuallyChanged = !scaleRequired;
            var generationTempClean = !scaleRequired;
            if (scaleRequired)
            {
                await File.WriteAllTextAsync(generationReportPath, "SENTINEL-GENERATION-MUST-STAY", new System.Text.UTF8Encoding(false));
                var generationBefore = native.RuntimeGeneration;
                var changeQueued = false;
                // Fires once, after 8192 scanned elements: it reapplies the native session and
                // renders, which should advance the runtime generation while the export is still
                // running.
                var generationProgress = new Progress<ParameterCheckProgress>(value =>
                {
                    if (changeQueued || value.ScannedElements < 8192)
                        return;
                    changeQueued = true;
                    ApplyNativeSession(false, false);
                    DoRender();
                });
                try
                {
                    // The real API must not receive an artificial token here; its
                    // final pre-replace generation check has to stop this export.
                    await native.ExportParameterCheckCsvAsync(wideMismatchRule, generationReportPath, generationProgress, CancellationToken.None);
                }
                catch (OperationCanceledException)
                {
                    generationCancelObserved = true;
                }
                DoRender();
                // Without a real generation change, an observed cancellation would not show that
                // the generation check caused it.
                generationActuallyChanged = native.RuntimeGeneration != generationBefore;
                generationTargetPreserved = string.Equals(await File.ReadAllTextAsync(generationReportPath), "SENTINEL-GENERATION-MUST-STAY", StringComparison.Ordinal);
                generationTempClean = Directory.GetFiles(outputDir, ".*.tmp.csv").Length == 0;
                // Folded in separately because the main pass flag was computed before this
                // scenario ran.
                ok &= generationCancelObserved && generationActuallyChanged && generationTargetPreserved && generationTempClean;
            }
            log["ok"] = ok;
            log["contractOk"] = contractOk;
            log["contract"] = contractJson;
            log["csvContractOk"] = csvContractOk;
            log["csvContract"] = csvContractJson;
            log["elements"] = fullScan.TotalElements;
            log["eligible"] = fullScan.EligibleElements;
            log["skippedV2Models"] = fullScan.SkippedV2Models;
            log["mixedV2V3"] = mixedV2V3;
            log["scaleRequired"] = scaleRequired;
            log["scaleEligible"] = scaleEligible;
            log["mixedRequired"] = mixedRequired;
            log["fullScanMs"] = fullScan.ElapsedMilliseconds;
            log["fullScanAllocatedBytes"] = fullScan.AllocatedBytes;
            log["heartbeatMs"] = heartbeat.ElapsedMilliseconds;
            log["progressSignals"] = progressSignals;
            log["missingRuleViolations"] = fullScan.ViolationCount;
            log["mismatchViolations"] = mismatch.ViolationCount;
            log["mismatchHitsRetained"] = mismatch.Hits.Count;
            log["wideMismatchMs"] = wideMismatch.ElapsedMilliseconds;
            log["wideMismatchAllocatedBytes"] = wideMismatch.AllocatedBytes;
            log["wideMismatchFindings"] = wideFindings;
            log["wideMismatchHitsRetained"] = wideMismatch.Hits.Count;
            log["wideHitCapProven"] = wideHitCapProven;
            log["allocationBudgetMet"] = allocationBudgetMet;
            log["reportRows"] = report.ExportedRows;
            log["reportRowsExact"] = reportRowsExact;
            log["reportMs"] = report.Scan.ElapsedMilliseconds;
            log["reportAllocatedBytes"] = report.Scan.AllocatedBytes;
            log["reportBytes"] = report.FileBytes;
            log["reportHasUtf8Bom"] = reportHasUtf8Bom;
            log["reportHasSummary"] = reportHasSummary;
            log["reportReplacedSentinel"] = reportReplacedSentinel;
            log["reportCancelObserved"] = reportCancelObserved;
            log["canceledTargetPreserved"] = canceledTargetPreserved;
            log["midReportCancelObserved"] = midReportCancelObserved;
            log["midCanceledTargetPreserved"] = midCanceledTargetPreserved;
            log["generationCancelObserved"] = generationCancelObserved;
            log["generationActuallyChanged"] = generationActuallyChanged;
            log["generationTargetPreserved"] = generationTargetPreserved;
            log["generationTempClean"] = generationTempClean;
            log["csvTempFilesLeft"] = csvTempsLeft;
            log["reportAllocationBudgetMet"] = reportAllocationBudgetMet;
            log["selectionExact"] = selectionExact;
            log["cancelObserved"] = canceled;
            // Logged separately here, while the pass flag only sees them combined in
            // resourcesStable.
            log["gpuResourcesStable"] = resourcesBefore.GpuResourceObjectCount == resourcesAfter.GpuResourceObjectCount;
            log["drawCallsStable"] = interactionBefore.DrawCalls == interactionAfter.DrawCalls;
            log["sessionGenerationStable"] = sessionGenerationStable;
            log["sample"] = $"{sample.PropertySet}.{sample.Parameter}";
        }
        catch (Exception ex)
        {
            // Any exception, including a missing sample or an unmatched model combo item, turns
            // the run into a failure with the full exception text logged.
            log["ok"] = false;
            log["error"] = ex.ToString();
        }
        // Report files are removed after both a passing and a failed run. Deletion errors are
        // swallowed so the log below is still written.
        try { if (File.Exists(reportPath)) File.Delete(reportPath); } catch { }
        try { if (File.Exists(canceledReportPath)) File.Delete(canceledReportPath); } catch { }
        try { if (File.Exists(midCanceledReportPath)) File.Delete(midCanceledReportPath); } catch { }
        try { if (File.Exists(generationReportPath)) File.Delete(generationReportPath); } catch { }
        var logPath = Path.Combine(outputDir, "parameter.json");
        // The log is written before shutdown, so its content is the only record of the run.
        await File.WriteAllTextAsync(logPath, log.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Walks semantic models in order and elements by local index, reading each element's
    /// properties JSON, which is expected to be an array of sets with a name under "n" and a
    /// parameter object under "p". It returns the first parameter found, so the sample is the
    /// earliest element that has any. String values are unquoted; other values keep their JSON
    /// text, so a number 3.5 yields "3.5". Elements without info, with blank JSON, or with JSON
    /// that fails to parse are skipped. Null means no model yielded a parameter.
    /// </summary>
    private ParameterSample? FindParameterSample(IReadOnlyList<SemanticModelSummary> models)
    {
        foreach (var model in models.Where(model => model.HasSemantics))
        {
            for (var local = 0; local < model.ElementCount; local++)
            {
                // The key is built with an empty GUID string; only the slot and local index
                // identify the element here.
                var key = new NativeViewer.ElementKey(model.ModelSlot, local, "");
                var info = native.GetElementInfo(key);
                if (info is null || string.IsNullOrWhiteSpace(info.PropsJson)) continue;
                try
                {
                    using var document = JsonDocument.Parse(info.PropsJson);
                    foreach (var property in document.RootElement.EnumerateArray())
                    {
                        // A set without a name still counts, with an empty set name.
                        var pset = property.TryGetProperty("n", out var name) ? name.GetString() ?? "" : "";
                        if (!property.TryGetProperty("p", out var parameters) || parameters.ValueKind != JsonValueKind.Object)
                            continue;
                        foreach (var parameter in parameters.EnumerateObject())
                        {
                            var value = parameter.Value.ValueKind == JsonValueKind.String
                                ? parameter.Value.GetString() ?? ""
                                : parameter.Value.ToString();
                            return new ParameterSample(model.ModelSlot, local, info, pset, parameter.Name, value);
                        }
                    }
                }
                catch (JsonException)
                {
                }
            }
        }
        return null;
    }
}
