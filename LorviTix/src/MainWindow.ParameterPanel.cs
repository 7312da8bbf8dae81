/*
 * Drives the parameter check panel: it fills the model scope and category lists from the loaded
 * semantic models, builds a ParameterCheckRule from the form, runs the check asynchronously with
 * progress and cancellation, and shows the hits in pages of 250. The token source in
 * _parameterCheckCts both blocks a second run and lets Cancel reach the current one. A finished
 * run stores its rule and result, and the list, the "more" button and CSV export work from those
 * stored values rather than from the form as it reads now. A result row selects its element only
 * while the runtime generation still matches the one recorded in the result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorviTix;

// The parameter-check panel: scope, rule fields, run/cancel, the paged result list and CSV export.
public partial class MainWindow
{
    // One row of the result list; the names are those the list's item template binds to.
    private sealed record ParameterResultRow(
        ParameterCheckHit Hit,
        string Title,
        string Description,
        string TypeLabel,
        Brush TypeForeground,
        Visibility TypeVisibility,
        Brush Background,
        Visibility AccentVisibility,
        string StatusSymbol,
        Brush StatusBackground,
        Brush StatusBorder,
        Brush StatusForeground,
        Visibility StatusVisibility);

    /// <summary>
    /// Only models with semantics are offered. The tip is null when at least one is available;
    /// otherwise it tells apart nothing loaded and nothing loaded with semantics.
    /// </summary>
    void RefreshParameterCheckAvailability(IReadOnlyList<SemanticModelSummary> models)
    {
        var semantic = models.Where(model => model.HasSemantics).ToArray();
        _parameterCheckAvailable = semantic.Length > 0;
        _parameterCheckAvailabilityTip = models.Count == 0 ? "Open eerst een IFC of GALNETRA"
            : semantic.Length == 0 ? "De geladen modellen hebben geen semantiek (GALNETRA v2)"
            : null;
        // The previous scope slot is read before the list is rebuilt, so the same model stays
        // selected when it is still loaded.
        var selectedSlot = (parameterModelCombo.SelectedItem as ComboBoxItem)?.Tag as int?;
        // The flag makes ParameterScope_Changed ignore the selection changes the rebuild causes;
        // categories are then updated once, below.
        _settingParameterScope = true;
        while (parameterModelCombo.Items.Count > 1) parameterModelCombo.Items.RemoveAt(1);
        foreach (var model in semantic)
            parameterModelCombo.Items.Add(new ComboBoxItem { Content = model.Name, Tag = model.ModelSlot });
        // The first entry is never removed and its tag is not a slot, so it is the fallback when
        // the old model is gone.
        parameterModelCombo.SelectedItem = parameterModelCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag is int slot && slot == selectedSlot) ?? parameterModelCombo.Items[0];
        _settingParameterScope = false;
        UpdateParameterCategories(ParameterScopeModels(semantic));
        RefreshCheckButtonState();
    }

    /// <summary>
    /// A selected entry with an int slot narrows the scope to that model; any other selection, the
    /// first entry included, keeps every semantic model.
    /// </summary>
    SemanticModelSummary[] ParameterScopeModels(IEnumerable<SemanticModelSummary> semantic) =>
        (parameterModelCombo.SelectedItem as ComboBoxItem)?.Tag is int slot
            ? [.. semantic.Where(model => model.ModelSlot == slot)]
            : [.. semantic];

    // The first entry checks every category; a typed category is kept when it is still offered.
    void UpdateParameterCategories(SemanticModelSummary[] models)
    {
        // A picked item contributes its tag; otherwise the text typed into the editable combo is
        // what gets matched again.
        var current = (parameterCategoryCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? parameterCategoryCombo.Text;
        parameterCategoryCombo.Items.Clear();
        parameterCategoryCombo.Items.Add(new ComboBoxItem { Content = "Alle Kategorien", Tag = "" });
        // Category names are merged over all storeys of the scoped models, deduplicated ignoring
        // case and sorted by the current culture, so "Wall" and "wall" appear once.
        foreach (var category in models.SelectMany(model => model.Storeys).SelectMany(storey => storey.Categories)
                     .Select(category => category.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                     .Order(StringComparer.CurrentCultureIgnoreCase))
            parameterCategoryCombo.Items.Add(new ComboBoxItem { Content = category, Tag = category });
        // Matching ignores case, and an empty current value matches the first entry's empty tag.
        parameterCategoryCombo.SelectedItem = parameterCategoryCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), current, StringComparison.OrdinalIgnoreCase))
            ?? parameterCategoryCombo.Items[0];
    }

    /// <summary>
    /// No selection, or a tag that doesn't parse as an operator, counts as NotEmpty.
    /// </summary>
    ParameterCheckOperator SelectedParameterOperator() =>
        Enum.TryParse<ParameterCheckOperator>((parameterOperatorCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString(), ignoreCase: true, out var value)
            ? value : ParameterCheckOperator.NotEmpty;

    /// <summary>
    /// The category falls back to the trimmed typed text when no item is selected, and the first
    /// entry's empty tag stands for all categories. Every text field is trimmed before the rule is
    /// validated.
    /// </summary>
    ParameterCheckRule CurrentParameterRule() => new(
        (parameterModelCombo.SelectedItem as ComboBoxItem)?.Tag as int?,
        (parameterCategoryCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? parameterCategoryCombo.Text.Trim(),
        parameterPsetText.Text.Trim(),
        parameterNameText.Text.Trim(),
        SelectedParameterOperator(),
        parameterExpectedText.Text.Trim(),
        parameterMinimumText.Text.Trim(),
        parameterMaximumText.Text.Trim());

    void UpdateParameterOperatorPanels()
    {
        var op = SelectedParameterOperator();
        // Equals, NotEquals and Contains need an expected value and NumberRange needs the range
        // fields and number hint; every other operator hides both panels.
        parameterExpectedPanel.Visibility = op is ParameterCheckOperator.Equals or ParameterCheckOperator.NotEquals or ParameterCheckOperator.Contains
            ? Visibility.Visible : Visibility.Collapsed;
        parameterRangePanel.Visibility = parameterNumberHint.Visibility =
            op == ParameterCheckOperator.NumberRange ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ParameterScope_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can fire while controls are still being created, so it returns until
        // the needed fields exist, and also during a rebuild of the scope list.
        if (_settingParameterScope || native is null || parameterCategoryCombo is null) return;
        UpdateParameterCategories(ParameterScopeModels(native.GetSemanticModels().Where(model => model.HasSemantics)));
    }

    private void ParameterOperator_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (parameterExpectedPanel is null) return;
        UpdateParameterOperatorPanels();
    }

    private async void RunParameterCheck_Click(object sender, RoutedEventArgs e)
    {
        // A run in progress leaves its token source in _parameterCheckCts, so further clicks are
        // ignored until it ends.
        if (native is null || _parameterCheckCts is not null) return;
        ParameterCheckRule rule;
        try
        {
            rule = CurrentParameterRule();
            // An invalid rule stops here with its message in the status text, before any UI state
            // is changed.
            ParameterValidationEngine.ValidateRule(rule);
        }
        catch (ArgumentException ex)
        {
            parameterStatus.Text = ex.Message;
            return;
        }
        using var cts = new CancellationTokenSource();
        _parameterCheckCts = cts;
        _parameterCheckStartGeneration = native.RuntimeGeneration;
        btnRunParameterCheck.IsEnabled = false;
        parameterProgress.Value = 0;
        parameterProgress.Visibility = Visibility.Visible;
        parameterStatus.Text = "Prüfung läuft …";
        var progress = new Progress<ParameterCheckProgress>(update =>
        {
            // Progress<T> reports on the UI thread; updates with no total are skipped so nothing
            // divides by zero. Example: 1500 of 6000 scanned shows 25.
            if (update.TotalElements > 0) parameterProgress.Value = 100.0 * update.ScannedElements / update.TotalElements;
        });
        try
        {
            // The stored rule and result are replaced only on success; a cancelled or failed run
            // leaves the previous result on screen.
            var result = await native.CheckParametersAsync(rule, 1000, progress, cts.Token);
            _parameterLastRule = rule;
            _parameterCheckResult = result;
            // Each new result starts again at one page of 250 rows.
            _parameterVisibleCount = 250;
            RenderParameterCheckResult();
        }
        catch (OperationCanceledException)
        {
            parameterStatus.Text = "Prüfung abgebrochen.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.IO.InvalidDataException)
        {
            parameterStatus.Text = "Prüfung fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            // The finally block clears the field before the using declaration disposes the token
            // source, so Cancel never reaches a disposed source.
            _parameterCheckCts = null;
            btnRunParameterCheck.IsEnabled = true;
            parameterProgress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Does nothing when no check is running.
    /// </summary>
    private void CancelParameterCheck_Click(object sender, RoutedEventArgs e) => _parameterCheckCts?.Cancel();

    void RenderParameterCheckResult()
    {
        var result = _parameterCheckResult;
        if (result is null) return;
        // Only the first _parameterVisibleCount hits become rows; each call rebuilds the whole
        // list.
        var shown = result.Hits.Take(_parameterVisibleCount).Select(ParameterResultRowOf).ToList();
        parameterResults.ItemsSource = shown;
        // The total counts every violation and unknown and can exceed the hits returned when the
        // result was truncated, e.g. "250 von 1.400 Ergebnissen (gekürzt)".
        var total = result.ViolationCount + result.UnknownCount;
        parameterResultCount.Text = $"{shown.Count:N0} von {total:N0} Ergebnissen" + (result.HitsTruncated ? " (gekürzt)" : "");
        // The button stays enabled while stored hits remain beyond the shown ones.
        btnMoreParameterResults.IsEnabled = result.Hits.Count > shown.Count;
        btnExportParameterResults.IsEnabled = _parameterLastRule is not null;
        parameterStatus.Text = $"{result.EligibleElements:N0} geprüft · {result.CompliantElements:N0} in Ordnung · "
            + $"{result.ViolationCount:N0} Abweichungen · {result.UnknownCount:N0} unbekannt";
    }

    static ParameterResultRow ParameterResultRowOf(ParameterCheckHit hit)
    {
        // Unknown hits get one colour and "?", violations another and "!"; the status border and
        // symbol share that colour.
        var color = hit.IsUnknown ? "#b7791f" : "#c2454a";
        return new ParameterResultRow(
            hit,
            string.IsNullOrWhiteSpace(hit.Name) ? hit.Guid : hit.Name,
            hit.Message,
            hit.Category,
            Br("#697789"),
            string.IsNullOrEmpty(hit.Category) ? Visibility.Collapsed : Visibility.Visible,
            Br("#ffffff"),
            Visibility.Collapsed,
            hit.IsUnknown ? "?" : "!",
            Br("#ffffff"),
            Br(color),
            Br(color),
            Visibility.Visible);
    }

    private void ParameterResult_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (parameterResults.SelectedItem is not ParameterResultRow row || native is null) return;
        // A result of an earlier session no longer points at the same elements.
        if (_parameterCheckResult?.SessionGeneration != native.RuntimeGeneration) return;
        _selectionFromParameterResult = true;
        // The key carries the hit's model slot, local index and guid.
        native.ReplaceSelection(new NativeViewer.ElementKey(row.Hit.ModelSlot, row.Hit.LocalIndex, row.Hit.Guid));
    }

    private void MoreParameterResults_Click(object sender, RoutedEventArgs e)
    {
        // Adds one page of 250 rows; the redraw recalculates the count text and the button.
        _parameterVisibleCount += 250;
        RenderParameterCheckResult();
    }

    private async void ExportParameterResults_Click(object sender, RoutedEventArgs e)
    {
        // Export needs a successful run and uses that run's rule, not the form's current fields.
        if (native is null || _parameterLastRule is null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "parameterpruefung.csv" };
        if (dialog.ShowDialog(this) != true) return;
        // Disabled while the file is written so a second export can't start; finally re-enables it
        // whatever the outcome.
        btnExportParameterResults.IsEnabled = false;
        try
        {
            var export = await native.ExportParameterCheckCsvAsync(_parameterLastRule, dialog.FileName);
            parameterStatus.Text = $"{export.ExportedRows:N0} Zeilen exportiert: {System.IO.Path.GetFileName(dialog.FileName)}";
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            parameterStatus.Text = "Export fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            btnExportParameterResults.IsEnabled = true;
        }
    }
}
