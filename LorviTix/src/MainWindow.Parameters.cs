/*
 * Runs an end-to-end check of the parameter rule library inside the live window and writes the
 * outcome as indented JSON, then shuts the application down. It runs the library's contract checks
 * and loads the given models into the native viewer. It saves one rule built from a real element
 * parameter and applies that rule through the library combo, measuring whether the viewer's render
 * state and selection stay untouched. It also checks that an export leaves out any "modelSlot"
 * text and times a 500-rule refresh of the UI. It finishes by saving a screenshot.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LorviTix;

public partial class MainWindow
{
    /// <summary>
    /// The spec is "source;source|outputRoot"; the split uses the last '|', so "a.ifc;b.ifc|D:\out"
    /// gives two sources and root "D:\out", and a spec without '|' writes under the fixed temp
    /// folder.
    /// </summary>
    private async Task RunParameterRuleLibrarySmokeAsync(string spec)
    {
        var separator = spec.LastIndexOf('|');
        var sources = (separator < 0 ? spec : spec[..separator])
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var root = separator < 0
            ? @"C:\temp\rule-library-test"
            : spec[(separator + 1)..];
        Directory.CreateDirectory(root);
        var contractRoot = Path.Combine(root, "contract");
        var result = new JsonObject
        {
            ["libraryPath"] = _parameterRuleLibraryPath,
            ["sources"] = string.Join(";", sources)
        };
        // The native viewer must be the visible surface, because the later steps select elements
        // in it and capture its state.
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;

        try
        {
            // The contract checks run before any model is loaded, so their results land in the
            // report even when the model steps throw.
            var contract = await Task.Run(() => ParameterRuleLibrary.RunContractCheckInternal(contractRoot));
            var contractItems = new JsonArray();
            foreach (var check in contract)
                contractItems.Add(new JsonObject { ["name"] = check.Name, ["ok"] = check.Ok, ["detail"] = check.Detail });
            var contractOk = contract.All(check => check.Ok);

            if (sources.Length == 0) throw new InvalidDataException("Geef een GALNETRA-v3-model mee voor de UI-smoke.");
            await LoadNativeSourcesAsync(sources, true);

            // Waits until the runtime session holds as many models as all loaded sources contain
            // together, so the sample search sees every model.
            await WaitForRuntimeSessionAsync(_nativeSources.Sum(s => s.Models.Count), true);
            var models = native.GetSemanticModels();
            var sample = FindParameterSample(models) ?? throw new InvalidDataException("Geen v3-element met een parameter gevonden.");
            var ruleExpectation = new SavedParameterRule
            {
                Name = "Testregel buitenzijde",
                Category = sample.Element.Category,
                PropertySet = sample.PropertySet,
                ParameterName = sample.Parameter,
                Operator = ParameterCheckOperator.NotEmpty
            };

            // Overwrites the configured library file with just this rule and reloads it, so the
            // combo lookup below finds exactly one entry for the sample's category; Single throws
            // on zero or several matches.
            await Task.Run(() => ParameterRuleLibrary.Export(_parameterRuleLibraryPath, [ruleExpectation]));
            LoadParameterRuleLibrary();

            // The key joins slot, local index and GUID so the element can be reselected and later
            // checked with IsElementSelected.
            var key = new NativeViewer.ElementKey(sample.ModelSlot, sample.LocalIndex, sample.Element.Guid);
            native.ReplaceSelection(key);
            OpenParameterCheck_Click(this, new RoutedEventArgs());
            // Snapshots taken here are the baseline; applying a library rule is expected to change
            // only the editor, not the renderer.
            var beforeParameterWorkstand = native.CaptureWorkstand();
            var beforeParameterDiagnostics = native.GetRuntimeSessionDiagnostics();
            var beforeParameterInteractions = native.GetInteractionDiagnostics();
            var beforeParameterSelectionCount = native.SelectionCount;
            var beforeParameterRuntimeGeneration = native.RuntimeGeneration;

            // Placeholder text makes the editor check meaningful: it only passes if picking the
            // library entry really rewrites these fields.
            parameterPsetText.Text = "wordt vervangen";
            parameterNameText.Text = "wordt vervangen";
            // Clearing the selection first makes the following assignment a real change, even if
            // that item was already selected.
            parameterLibraryCombo.SelectedIndex = -1;
            parameterLibraryCombo.SelectedItem = parameterLibraryCombo.Items
                .OfType<ComboBoxItem>()
                .Single(item => string.Equals(item.Tag?.ToString(), ruleExpectation.Category, StringComparison.OrdinalIgnoreCase));
            // Yields at Background priority so the selection handler and pending layout run before
            // the after-state is captured.
            await Dispatcher.Yield(DispatcherPriority.Background);
            var afterParameterWorkstand = native.CaptureWorkstand();
            var afterParameterDiagnostics = native.GetRuntimeSessionDiagnostics();
            var afterParameterInteractions = native.GetInteractionDiagnostics();
            // The editor counts as restored only if the model scope is back at index 0 and
            // category, property set, parameter name and operator all equal the saved rule.
            var editorReset = parameterModelCombo.SelectedIndex == 0
                && string.Equals(
                    (parameterCategoryCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
                    ruleExpectation.Category,
                    StringComparison.OrdinalIgnoreCase)
                && parameterPsetText.Text == ruleExpectation.PropertySet
                && parameterNameText.Text == ruleExpectation.ParameterName
                && SelectedParameterOperator() == ruleExpectation.Operator;
            var rendererStateStable = WorkstandsEquivalent(beforeParameterWorkstand, afterParameterWorkstand, beforeParameterWorkstand.Models.Count, false)
                && beforeParameterRuntimeGeneration == native.RuntimeGeneration
                && beforeParameterSelectionCount == native.SelectionCount
                && native.IsElementSelected(key)
                && beforeParameterDiagnostics.GpuResourceObjectCount == afterParameterDiagnostics.GpuResourceObjectCount
                && beforeParameterInteractions.DrawCalls == afterParameterInteractions.DrawCalls;
            // Either a live cancellation source or a stored result means a scan ran; applying a
            // rule must not start one.
            var scanStarted = _parameterCheckCts is not null || _parameterCheckResult is not null;

            var exported = Path.Combine(root, "BRIVATO-regels.bmrules.json");
            await Task.Run(() => ParameterRuleLibrary.Export(exported, [ruleExpectation]));
            // A case-insensitive text search of the whole export catches a model slot written
            // under any key or value.
            var exportContainsModelSlot = (await File.ReadAllTextAsync(exported, Encoding.UTF8)).Contains("modelSlot", StringComparison.OrdinalIgnoreCase);
            // Builds 500 synthetic rules off the UI thread so that only the UI refresh falls
            // inside the timer.
            var largeRules = await Task.Run<IReadOnlyList<SavedParameterRule>>(() => Enumerable.Range(0, 500)
                .Select(i => new SavedParameterRule
                {
                    Category = $"Category {i}",
                    PropertySet = "Identity Data",
                    ParameterName = i == 137 ? "Name" : $"Parameter {i}",
                    Operator = ParameterCheckOperator.NotEmpty,
                    Limit = i.ToString()
                })
                .ToArray());
            var scaleTimer = Stopwatch.StartNew();
            _parameterRules = largeRules;
            RefreshParameterRuleLibraryUi("");
            scaleTimer.Stop();
            // The refresh passes only if the combo shows all 500 rules and took under 250 ms.
            var scaleUiOk = parameterLibraryCombo.Items.Count == 500 && scaleTimer.ElapsedMilliseconds < 250;

            // Puts back the single saved rule and selects it by name, which the final check needs
            // to find the delete and export buttons enabled.
            _parameterRules = [ruleExpectation];
            RefreshParameterRuleLibraryUi(ruleExpectation.Name);

            var dpiScale = VisualTreeHelper.GetDpi(this);
            // The pixel size is the window size times the DPI scale, so a 1200-unit-wide window at
            // scale 1.5 gives 1800 pixels at 144 DPI; Math.Max keeps both sizes at least 1 for a
            // window with no size yet.
            var bitmap = new RenderTargetBitmap(
                Math.Max(1, (int)(ActualWidth * dpiScale.DpiScaleX)),
                Math.Max(1, (int)(ActualHeight * dpiScale.DpiScaleY)),
                96 * dpiScale.DpiScaleX,
                96 * dpiScale.DpiScaleY,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.Combine(root, "rule-library.png"))) encoder.Save(stream);

            // The overall verdict requires every individual check, including that the scan did not
            // start and the export held no model slot.
            var ok = contractOk
                && editorReset
                && rendererStateStable
                && !scanStarted
                && !exportContainsModelSlot
                && scaleUiOk
                && _parameterRules.Count == 1
                && btnDeleteParameterRule.IsEnabled
                && btnExportParameterRules.IsEnabled;
            result["ok"] = ok;
            result["contractOk"] = contractOk;
            result["contract"] = contractItems;
            result["editorRestored"] = editorReset;
            result["modelScopeResetToAll"] = parameterModelCombo.SelectedIndex == 0;
            result["rendererStateStable"] = rendererStateStable;
            result["scanStarted"] = scanStarted;
            result["runtimeGenerationStable"] = beforeParameterRuntimeGeneration == native.RuntimeGeneration;
            result["selectionStable"] = beforeParameterSelectionCount == native.SelectionCount && native.IsElementSelected(key);
            result["gpuResourcesStable"] = beforeParameterDiagnostics.GpuResourceObjectCount == afterParameterDiagnostics.GpuResourceObjectCount;
            result["drawCallsStable"] = beforeParameterInteractions.DrawCalls == afterParameterInteractions.DrawCalls;
            result["noRuntimeModelSlotPersisted"] = !exportContainsModelSlot;
            result["scaleUiOk"] = scaleUiOk;
            result["scaleUiMilliseconds"] = scaleTimer.ElapsedMilliseconds;
            result["scaleUiRules"] = largeRules.Count;
            result["ruleCount"] = _parameterRules.Count;
            result["sample"] = $"{sample.PropertySet}.{sample.Parameter}";
        }
        catch (Exception ex)
        {
            // Any failure, including a missing sample or source, still yields a report with the
            // full exception text.
            result["ok"] = false;
            result["error"] = ex.ToString();
        }

        // The report is written whether the run passed or threw.
        var path = Path.Combine(root, "rule-library.json");
        await File.WriteAllTextAsync(path, result.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The process always exits after the report, since this path exists only to produce its
        // files.
        Application.Current.Shutdown();
    }
}
