/*
 * Drives two side panels of the main window: the display styling of section cuts and color modes,
 * and a library of saved parameter-check rules. Section and color-mode settings are pushed to the
 * native viewer first, and the WPF controls are then brought in line with what the viewer reports,
 * including a fallback to material colors when a mode is unavailable. Library rules live in
 * _parameterRules. Save, delete, import and export build a new list, write it to disk on a
 * background task, and only then replace _parameterRules, while _parameterLibraryBusy keeps the
 * buttons disabled. The _settingColorMode and _settingParameterLibrary flags are raised around
 * programmatic combo changes so they can be told apart from user choices.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using OpenTK.Mathematics;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends fill, color and hatch to the viewer, then updates the swatches, the custom-color row
    /// and the note to match. Any hatch setting other than "none" or "cross", including null, gives
    /// the diagonal hatch.
    /// </summary>
    private void ApplySectionStyle()
    {
        // Only the exact value "color" turns the fill on; any other value, including null, means
        // no fill.
        bool filled = _settings.SectionFill == "color";
        if (!TryParseSectionColor(_settings.SectionFillColor, out var color))
        {
            Trace.WriteLine($"[Doorsnede] onbekende snijvlakkleur '{_settings.SectionFillColor}', wit gebruikt");
            // The unusable value is replaced in the settings with white, so the swatch match below
            // and later calls see the same color the viewer got.
            _settings.SectionFillColor = "#FFFFFF";
            color = Vector3.One;
        }
        native.SetSectionStyle(
            filled ? NativeViewer.SectionFill.Color : NativeViewer.SectionFill.None,
            color,
            _settings.SectionHatch switch
            {
                "none" => NativeViewer.SectionHatch.None,
                "cross" => NativeViewer.SectionHatch.Cross,
                _ => NativeViewer.SectionHatch.Diagonal
            });

        // The three fill controls are shown only while a color fill is active.
        sectionColorSwatches.Visibility = filled ? Visibility.Visible : Visibility.Collapsed;
        sectionCustomColorRow.Visibility = filled ? Visibility.Visible : Visibility.Collapsed;
        sectionFillNote.Visibility = filled ? Visibility.Visible : Visibility.Collapsed;
        Brush selectedBorder = (Brush)FindResource("blue");
        Brush standardBorder = (Brush)FindResource("line");
        bool presetSelected = false;
        // A swatch counts as selected when its Tag equals the setting, ignoring case, so "#ffffff"
        // matches a Tag of "#FFFFFF". presetSelected ends true if any swatch matched.
        foreach (Button swatch in sectionColorSwatches.Children.OfType<Button>())
        {
            bool isSelected = string.Equals(
                swatch.Tag as string,
                _settings.SectionFillColor,
                StringComparison.OrdinalIgnoreCase);
            presetSelected |= isSelected;
            swatch.BorderBrush = isSelected ? selectedBorder : standardBorder;
        }
        // The custom preview appears only for a fill color that matches no preset swatch.
        sectionCustomColorPreview.Visibility =
            filled && !presetSelected ? Visibility.Visible : Visibility.Collapsed;
        // Turns the 0..1 components back into bytes. For example, a parsed 0x80 gives 128/255, and
        // 128/255 * 255 rounds back to 128.
        sectionCustomColorPreview.Background = new SolidColorBrush(
            Color.FromRgb(
                (byte)Math.Round(color.X * 255f),
                (byte)Math.Round(color.Y * 255f),
                (byte)Math.Round(color.Z * 255f)));
        sectionCustomColorPreview.BorderBrush = selectedBorder;
    }

    /// <summary>
    /// Accepts only the form "#RRGGBB": exactly seven characters starting with '#'. On failure it
    /// returns false and leaves color white. Example: "#FF8000" gives rgb 0xFF8000, which becomes
    /// (1, 128/255 ≈ 0.502, 0).
    /// </summary>
    private static bool TryParseSectionColor(string? hex, out Vector3 color)
    {
        color = Vector3.One;
        // The length check rejects short forms such as "#FFF" instead of expanding them, and it
        // runs before the parse so a null or empty string never reaches it.
        if (hex is null || hex.Length != 7 || hex[0] != '#' ||
            !int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
        {
            return false;
        }

        color = new Vector3(
            ((rgb >> 16) & 0xff) / 255f,
            ((rgb >> 8) & 0xff) / 255f,
            (rgb & 0xff) / 255f);
        return true;
    }

    /// <summary>
    /// Puts the combo back on index 0 under the _settingColorMode guard, sets the viewer to
    /// material colors, and then refreshes the panel so the note, the legend and the reset button
    /// follow.
    /// </summary>
    private void ResetColors_Click(object sender, RoutedEventArgs e)
    {
        if (native is null) return;
        _settingColorMode = true;
        colorModeCombo.SelectedIndex = 0;
        _settingColorMode = false;
        native.SetColorMode(NativeViewer.ColorMode.Material);
        RefreshColorModeUi();
    }

    /// <summary>
    /// Reads the mode from the selected item's Tag, parsed as an enum name without regard to case.
    /// It returns false when the combo is null, nothing is selected, or the Tag does not parse.
    /// </summary>
    private bool TryGetSelectedColorMode(out NativeViewer.ColorMode mode)
    {
        mode = NativeViewer.ColorMode.Material;
        return colorModeCombo?.SelectedItem is ComboBoxItem item &&
               Enum.TryParse(item.Tag?.ToString(), ignoreCase: true, out mode);
    }

    /// <summary>
    /// Enables only the modes the viewer can use and shows the viewer's current mode in the combo.
    /// Setting SelectedIndex = (int)mode means the combo items must follow the enum order, with
    /// Material at index 0. If the current mode has become unavailable, both the viewer and the
    /// combo fall back to Material before the note and the legend are built.
    /// </summary>
    private void RefreshColorModeUi()
    {
        if (native is null || colorModeCombo is null) return;
        bool semanticAvailable = native.SemanticColorModesAvailable;
        bool systemTypeAvailable = native.SystemTypeColorModeAvailable;
        colorModeCategoryItem.IsEnabled = semanticAvailable;
        colorModeStoreyItem.IsEnabled = semanticAvailable;
        colorModeSystemTypeItem.IsEnabled = systemTypeAvailable;
        var mode = native.CurrentColorMode;
        _settingColorMode = true;
        colorModeCombo.SelectedIndex = (int)mode;
        _settingColorMode = false;
        // && binds tighter than ||, so this reads as (no semantics and the mode is Category or
        // Storey) or (the mode is SystemType and system types are unavailable).
        if (!semanticAvailable &&
            (mode == NativeViewer.ColorMode.Category || mode == NativeViewer.ColorMode.Storey) ||
            mode == NativeViewer.ColorMode.SystemType && !systemTypeAvailable)
        {
            mode = NativeViewer.ColorMode.Material;
            native.SetColorMode(mode);
            _settingColorMode = true;
            colorModeCombo.SelectedIndex = 0;
            _settingColorMode = false;
        }
        // The first matching case wins: the SystemType note, then missing semantics, then missing
        // system types, then mixed models. Otherwise the general text is set.
        colorModeNote.Text = mode == NativeViewer.ColorMode.SystemType
            ? "Elementen zonder herkenbaar IFC-systeemtype behouden hun materiaalkleur."
            : !semanticAvailable
            ? "Categorie en verdieping zijn alleen beschikbaar voor semantische IFC-modellen."
            : !systemTypeAvailable
            ? "Systeemtype is beschikbaar als de bron-IFC een systeemindeling bevat."
            : native.HasNonSemanticModels
            ? "Modellen zonder semantiek behouden in deze modi hun materiaalkleur."
            : "Kleur per groep; de legenda toont de grootste groepen.";
        // The note is visible only in the first four cases above, so the general text is set but
        // stays hidden.
        colorModeNote.Visibility = mode == NativeViewer.ColorMode.SystemType ||
            !semanticAvailable || !systemTypeAvailable || native.HasNonSemanticModels
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Reset is only useful when a mode other than Material is active.
        btnResetColors.IsEnabled = mode != NativeViewer.ColorMode.Material;
        RenderColorLegend(mode);
        RefreshDisplayOptionsSummary();
    }

    /// <summary>
    /// Rebuilds the legend from scratch and hides it in Material mode or when the viewer returns no
    /// groups. It shows at most the first 8 entries, in the order GetColorLegend returns them, plus
    /// a count of the rest. For example, 11 entries give 8 rows and "+ 3 overige".
    /// </summary>
    private void RenderColorLegend(NativeViewer.ColorMode mode)
    {
        if (colorLegendPanel is null || colorLegendList is null || colorLegendSummary is null) return;
        colorLegendList.Children.Clear();
        if (mode == NativeViewer.ColorMode.Material)
        {
            colorLegendPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // native is not null-checked here. The caller in this file, RefreshColorModeUi, has
        // already returned when native is null.
        var entries = native.GetColorLegend();
        if (entries.Count == 0)
        {
            colorLegendPanel.Visibility = Visibility.Collapsed;
            return;
        }

        colorLegendPanel.Visibility = Visibility.Visible;
        // For example, "Per categorie · 12 groepen".
        colorLegendSummary.Text = $"{ColorModeLabel(mode)} · {entries.Count} groepen";
        foreach (var entry in entries.Take(8))
        {
            var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 3) };
            row.Children.Add(new Border
            {
                Width = 10d, Height = 10d, CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 2, 6, 0),
                Background = LegendBrush(entry.HexColor),
                ToolTip = entry.HexColor
            });
            row.Children.Add(new TextBlock
            {
                Text = $"{entry.Label} ({entry.ElementCount:N0})",
                Foreground = Br("#304356"), FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = $"{entry.Label}: {entry.ElementCount:N0} elementen"
            });
            colorLegendList.Children.Add(row);
        }
        if (entries.Count > 8)
            colorLegendList.Children.Add(new TextBlock
            {
                Text = $"+ {entries.Count - 8} overige",
                Foreground = Br("#6e7d8d"),
                FontSize = 11
            });
    }

    private static string ColorModeLabel(NativeViewer.ColorMode mode) => mode switch
    {
        NativeViewer.ColorMode.Model => "Per model",
        NativeViewer.ColorMode.Category => "Per categorie",
        NativeViewer.ColorMode.Storey => "Per verdieping",
        NativeViewer.ColorMode.SystemType => "Per systeemtype",
        _ => "Materiaal"
    };

    /// <summary>
    /// Uses a fixed grey if the legend's hex string throws FormatException, so one malformed color
    /// does not stop the whole legend from rendering.
    /// </summary>
    private static Brush LegendBrush(string hex)
    {
        try { return Br(hex); }
        catch (FormatException) { return Br("#7f93a6"); }
    }

    /// <summary>
    /// Opens only when the viewer has semantic models. Other tool panels and the properties panel
    /// are closed first because this panel takes over propertiesColumn at width 360, which
    /// CloseParameterCheck_Click sets back to 0.
    /// </summary>
    private void OpenParameterCheck_Click(object sender, RoutedEventArgs e)
    {
        if (native is null || !native.SemanticColorModesAvailable) return;
        CloseViewerTools(true);
        CloseProperties();
        parameterCheckPanel.Visibility = Visibility.Visible;
        propertiesColumn.Width = new GridLength(360);
        RefreshParameterCheckAvailability(native.GetSemanticModels());
        RefreshParameterRuleLibraryUi();
        RefreshCheckButtonState();
        parameterNameText.Focus();
    }

    /// <summary>
    /// On any exception the list becomes empty and the message is kept in
    /// _parameterLibraryLoadError. Saving then refuses to run and import switches to its recovery
    /// path, so an unreadable library file is not overwritten by a list that lost its rules.
    /// </summary>
    private void LoadParameterRuleLibrary()
    {
        try
        {
            _parameterRules = ParameterRuleLibrary.Load(_parameterRuleLibraryPath);
            _parameterLibraryLoadError = null;
        }
        catch (Exception ex)
        {
            _parameterRules = Array.Empty<SavedParameterRule>();
            _parameterLibraryLoadError = ex.Message;
        }
        RefreshParameterRuleLibraryUi();
    }

    /// <summary>
    /// Rebuilds the combo with the rules sorted by name (current culture, ignoring case) and
    /// reselects the rule named keepText. The rebuild runs under _settingParameterLibrary so
    /// ParameterLibrary_Changed does not apply a rule and overwrite the form fields. Passing ""
    /// selects nothing.
    /// </summary>
    private void RefreshParameterRuleLibraryUi(string? selectedName = null)
    {
        if (parameterLibraryCombo is null) return;
        // The text is captured before Items.Clear, so the typed name survives the rebuild when
        // selectedName is null.
        string keepText = selectedName ?? parameterLibraryCombo.Text;
        _settingParameterLibrary = true;
        parameterLibraryCombo.Items.Clear();
        foreach (var rule in _parameterRules.OrderBy(rule => rule.Name, StringComparer.CurrentCultureIgnoreCase))
            parameterLibraryCombo.Items.Add(new ComboBoxItem
            {
                Content = rule.Name,
                Tag = rule,
                ToolTip = RuleSummary(rule)
            });
        parameterLibraryCombo.SelectedItem = parameterLibraryCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag is SavedParameterRule saved &&
                                    string.Equals(saved.Name, keepText, StringComparison.OrdinalIgnoreCase));
        // A matched rule puts its stored name in the box, so typing "wanden" selects "Wanden" and
        // shows "Wanden". Without a match, the typed text is kept as it was.
        parameterLibraryCombo.Text = parameterLibraryCombo.SelectedItem is ComboBoxItem selectedItem
            ? ((SavedParameterRule)selectedItem.Tag!).Name
            : keepText;
        _settingParameterLibrary = false;
        RefreshParameterRuleButtons();
        // A status is written only for a load error or an empty library; otherwise the last status
        // message stays.
        if (!string.IsNullOrWhiteSpace(_parameterLibraryLoadError))
            SetParameterLibraryStatus(
                "Bibliotheek niet geladen: " + _parameterLibraryLoadError, error: true);
        else if (_parameterRules.Count == 0)
            SetParameterLibraryStatus("Nog geen eigen regels. Stel hieronder een regel op en bewaar die.");
    }

    /// <summary>
    /// Busy disables everything. Delete also needs SelectedSavedParameterRule, and export needs at
    /// least one rule.
    /// </summary>
    private void RefreshParameterRuleButtons()
    {
        // If any of these buttons is still null, nothing is changed.
        if (btnDeleteParameterRule is null || btnExportParameterRules is null ||
            btnSaveParameterRule is null || btnImportParameterRules is null) return;
        parameterLibraryCombo.IsEnabled = !_parameterLibraryBusy;
        btnSaveParameterRule.IsEnabled = !_parameterLibraryBusy;
        btnImportParameterRules.IsEnabled = !_parameterLibraryBusy;
        btnDeleteParameterRule.IsEnabled = !_parameterLibraryBusy &&
                                           SelectedSavedParameterRule() is not null;
        btnExportParameterRules.IsEnabled = !_parameterLibraryBusy && _parameterRules.Count > 0;
    }

    private void SetParameterLibraryBusy(bool busy)
    {
        _parameterLibraryBusy = busy;
        RefreshParameterRuleButtons();
    }

    /// <summary>
    /// Returns the selected rule only while the trimmed text still names it, ignoring case. After
    /// the user edits the text to another name it returns null, so delete acts only on the name
    /// that is shown.
    /// </summary>
    private SavedParameterRule? SelectedSavedParameterRule()
    {
        if (parameterLibraryCombo?.SelectedItem is ComboBoxItem item &&
            item.Tag is SavedParameterRule saved &&
            string.Equals(
                parameterLibraryCombo.Text.Trim(), saved.Name, StringComparison.OrdinalIgnoreCase))
            return saved;
        return null;
    }

    private void ParameterLibrary_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips programmatic selections made during a rebuild and any change before the window has
        // loaded.
        if (_settingParameterLibrary || !IsLoaded) return;
        if (parameterLibraryCombo.SelectedItem is ComboBoxItem item &&
            item.Tag is SavedParameterRule saved)
        {
            btnDeleteParameterRule.IsEnabled = true;
            btnExportParameterRules.IsEnabled = _parameterRules.Count > 0;
            ApplySavedParameterRule(saved);
        }
        else
        {
            // No saved rule is selected, so the button states are recomputed from scratch.
            RefreshParameterRuleButtons();
        }
    }

    /// <summary>
    /// Fills the check form from a saved rule. It first resets the model scope to the first item
    /// under _settingParameterScope and lists the categories of every semantic model, then selects
    /// the category, the text fields and the operator. The operator is matched by Tag against the
    /// enum name, with the first item as fallback. If an earlier check result is on screen, the
    /// status warns that it does not belong to this rule.
    /// </summary>
    private void ApplySavedParameterRule(SavedParameterRule saved)
    {
        if (native is null) return;
        _settingParameterScope = true;
        if (parameterModelCombo.Items.Count > 0) parameterModelCombo.SelectedIndex = 0;
        _settingParameterScope = false;
        // Categories come from all models with semantics, matching the scope reset just above, so
        // the saved category is found whichever model was chosen before.
        UpdateParameterCategories(native.GetSemanticModels().Where(model => model.HasSemantics).ToArray());
        SelectParameterCategory(saved.Category);
        parameterPsetText.Text = saved.PropertySet;
        parameterNameText.Text = saved.ParameterName;
        parameterExpectedText.Text = saved.ExpectedText;
        parameterMinimumText.Text = saved.Minimum;
        parameterMaximumText.Text = saved.Maximum;
        parameterOperatorCombo.SelectedItem = parameterOperatorCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(
                item.Tag?.ToString(), saved.Operator.ToString(), StringComparison.OrdinalIgnoreCase))
            ?? parameterOperatorCombo.Items[0];
        UpdateParameterOperatorPanels();
        string staleHint = _parameterCheckResult is null
            ? ""
            : " De zichtbare uitslag hoort nog bij de vorige controle.";
        SetParameterLibraryStatus(
            "Regel ‘" + saved.Name + "’ geladen." + staleHint, success: true);
    }

    /// <summary>
    /// Selects the category whose Tag matches, ignoring case. An unknown, non-blank category is
    /// added as an extra, labeled item so the saved rule keeps it; a later call finds that item by
    /// its Tag rather than adding another. A blank or unmatched-blank category selects the first
    /// item.
    /// </summary>
    private void SelectParameterCategory(string category)
    {
        ComboBoxItem? selected = parameterCategoryCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(candidate => string.Equals(
                candidate.Tag?.ToString(), category, StringComparison.OrdinalIgnoreCase));
        if (selected is null && !string.IsNullOrWhiteSpace(category))
        {
            selected = new ComboBoxItem
            {
                Content = category + " (niet in huidige modellen)",
                Tag = category,
                ToolTip = "Deze opgeslagen categorie komt niet voor in de huidige modelscope."
            };
            parameterCategoryCombo.Items.Add(selected);
        }
        parameterCategoryCombo.SelectedItem = selected ?? parameterCategoryCombo.Items[0];
    }

    /// <summary>
    /// Checks run in order: the library must have loaded, a name is required, and the form's rule
    /// must pass ValidateRule, whose exception lands in the catch below. A case-insensitive name
    /// clash asks before overwriting. The updated list is written on a background task and assigned
    /// to _parameterRules only after the write succeeds, so a failed write leaves the in-memory
    /// library unchanged.
    /// </summary>
    private async void SaveParameterRule_Click(object sender, RoutedEventArgs e)
    {
        // The guard stops a second click on this async void handler from starting a parallel
        // write.
        if (_parameterLibraryBusy) return;
        if (!string.IsNullOrWhiteSpace(_parameterLibraryLoadError))
        {
            SetParameterLibraryStatus(
                "De bestaande bibliotheek is onleesbaar. Importeer een geldig regelbestand om haar veilig te herstellen.",
                error: true);
            return;
        }
        string name = parameterLibraryCombo.Text.Trim();
        if (name.Length == 0)
        {
            SetParameterLibraryStatus("Typ eerst een herkenbare naam voor deze regel.", error: true);
            parameterLibraryCombo.Focus();
            return;
        }
        try
        {
            var rule = CurrentParameterRule();
            ParameterValidationEngine.ValidateRule(rule);
            var saved = SavedParameterRule.From(name, rule);
            bool replacing = _parameterRules.Any(rule =>
                string.Equals(rule.Name, name, StringComparison.OrdinalIgnoreCase));
            if (replacing && MessageBox.Show(this, "Regel ‘" + name + "’ overschrijven?",
                    "BRIVATO-regel bewaren", MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Upsert runs before the busy state is set, so an exception from it goes straight to
            // the catch without toggling the buttons.
            var updated = ParameterRuleLibrary.Upsert(_parameterRules, saved);
            SetParameterLibraryBusy(true);
            SetParameterLibraryStatus("Regel ‘" + name + "’ bewaren…");
            try
            {
                await Task.Run(() => ParameterRuleLibrary.Save(
                    _parameterRuleLibraryPath, updated));
                _parameterRules = updated;
                _parameterLibraryLoadError = null;
                RefreshParameterRuleLibraryUi(name);
                SetParameterLibraryStatus("Regel ‘" + name + "’ bewaard.", success: true);
            }
            finally { SetParameterLibraryBusy(false); }
        }
        catch (Exception ex)
        {
            SetParameterLibraryStatus(
                "Regel niet bewaard: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Deletes the rule named in the combo, after confirmation, by writing a list without it and
    /// assigning that list only after the write. The text is cleared and the combo rebuilt with ""
    /// so no rule stays selected.
    /// </summary>
    private async void DeleteParameterRule_Click(object sender, RoutedEventArgs e)
    {
        if (_parameterLibraryBusy) return;
        SavedParameterRule? selected = SelectedSavedParameterRule();
        if (selected is null)
        {
            SetParameterLibraryStatus(
                "Kies eerst een opgeslagen regel om te verwijderen.", error: true);
            return;
        }
        if (MessageBox.Show(this, "Regel ‘" + selected.Name + "’ verwijderen?",
                "BRIVATO-regel verwijderen", MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            var updated = ParameterRuleLibrary.Remove(_parameterRules, selected.Name);
            SetParameterLibraryBusy(true);
            SetParameterLibraryStatus("Regel ‘" + selected.Name + "’ verwijderen…");
            try
            {
                await Task.Run(() => ParameterRuleLibrary.Save(
                    _parameterRuleLibraryPath, updated));
                _parameterRules = updated;
                parameterLibraryCombo.Text = "";
                RefreshParameterRuleLibraryUi("");
                SetParameterLibraryStatus("Regel ‘" + selected.Name + "’ verwijderd.", success: true);
            }
            finally { SetParameterLibraryBusy(false); }
        }
        catch (Exception ex)
        {
            SetParameterLibraryStatus("Regel niet verwijderd: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Reads the chosen file on a background task. An empty file leaves the library untouched. If
    /// the own library failed to load, the user must agree to replace it; a recovery copy is made
    /// first and the import is merged into an empty list. Busy is set inside the try so the finally
    /// clears it on every path, including the early returns.
    /// </summary>
    private async void ImportParameterRules_Click(object sender, RoutedEventArgs e)
    {
        if (_parameterLibraryBusy) return;
        var dialog = new OpenFileDialog
        {
            Title = "BRIVATO-regels importeren",
            Filter = "BRIVATO-regels (*.bmrules.json)|*.bmrules.json|JSON-bestanden (*.json)|*.json|Alle bestanden (*.*)|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            SetParameterLibraryBusy(true);
            SetParameterLibraryStatus("Regels uit " + Path.GetFileName(dialog.FileName) + " lezen…");
            IReadOnlyList<SavedParameterRule> imported = await Task.Run(() =>
                ParameterRuleLibrary.Load(dialog.FileName));
            if (imported.Count == 0)
            {
                SetParameterLibraryStatus(
                    "Het gekozen bestand bevat geen regels; de bibliotheek is niet gewijzigd.");
                return;
            }
            // Recovery applies only while the last load of the own library failed.
            bool recover = !string.IsNullOrWhiteSpace(_parameterLibraryLoadError);
            if (recover && MessageBox.Show(this,
                "De huidige regelbibliotheek is onleesbaar. Vervangen door het geïmporteerde bestand? BRIVATO bewaart eerst automatisch een herstelkopie.",
                "Regelbibliotheek herstellen", MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            string recoveryPath = recover
                ? await Task.Run(() => ParameterRuleLibrary.CreateRecoveryCopy(
                    _parameterRuleLibraryPath))
                : "";
            // In recovery the unreadable library contributes nothing, so the imported rules make
            // up the whole new list.
            var current = recover ? Array.Empty<SavedParameterRule>() : _parameterRules;
            var merged = ParameterRuleLibrary.Merge(current, imported);
            await Task.Run(() => ParameterRuleLibrary.Save(
                _parameterRuleLibraryPath, merged.Rules));
            _parameterRules = merged.Rules;
            _parameterLibraryLoadError = null;
            // Merge appends the newly added rules at the end of Rules, so Count - Added is the
            // index of the first new one. Example: 5 existing rules and 3 added give 8 rules, so
            // the first new one is at index 5. When Added is 0 there is no new rule to select, so
            // the current text of the combo is kept.
            string? firstAdded = merged.Added > 0
                ? merged.Rules[merged.Rules.Count - merged.Added].Name
                : null;
            RefreshParameterRuleLibraryUi(firstAdded);
            // Renamed counts imported rules that Merge renamed because of a name clash; the note
            // is left out when it is 0.
            string renameNote = merged.Renamed == 0
                ? "" : $" · {merged.Renamed:N0} gelijknamige regel(s) veilig hernoemd";
            string recoveryNote = string.IsNullOrWhiteSpace(recoveryPath)
                ? ""
                : " · herstelkopie: " + Path.GetFileName(recoveryPath);
            SetParameterLibraryStatus(
                $"{merged.Added:N0} regel(s) geïmporteerd{renameNote}{recoveryNote}.",
                success: true);
        }
        catch (Exception ex)
        {
            SetParameterLibraryStatus(
                "Import mislukt; de bibliotheek is niet gewijzigd: " + ex.Message, error: true);
        }
        finally { SetParameterLibraryBusy(false); }
    }

    /// <summary>
    /// Writes the current list to a file the user picks, on a background task. The suggested file
    /// name includes the current date in yyyy-MM-dd form, and the library itself is not changed.
    /// </summary>
    private async void ExportParameterRules_Click(object sender, RoutedEventArgs e)
    {
        if (_parameterLibraryBusy) return;
        if (_parameterRules.Count == 0)
        {
            SetParameterLibraryStatus(
                "Er zijn nog geen opgeslagen regels om te exporteren.", error: true);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "BRIVATO-regels exporteren",
            FileName = $"BRIVATO-regels - {DateTime.Now:yyyy-MM-dd}.bmrules.json",
            Filter = "BRIVATO-regels (*.bmrules.json)|*.bmrules.json|JSON-bestanden (*.json)|*.json",
            DefaultExt = ".bmrules.json",
            AddExtension = true
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            SetParameterLibraryBusy(true);
            SetParameterLibraryStatus("Regels naar " + Path.GetFileName(dialog.FileName) + " schrijven…");
            await Task.Run(() => ParameterRuleLibrary.Save(dialog.FileName, _parameterRules));
            SetParameterLibraryStatus(
                $"{_parameterRules.Count:N0} regel(s) geëxporteerd naar {Path.GetFileName(dialog.FileName)}.",
                success: true);
        }
        catch (Exception ex)
        {
            SetParameterLibraryStatus("Export mislukt: " + ex.Message, error: true);
        }
        finally { SetParameterLibraryBusy(false); }
    }

    /// <summary>
    /// error takes precedence over success; with neither flag set the text is neutral grey. The
    /// call does nothing if the status control is null.
    /// </summary>
    private void SetParameterLibraryStatus(
        string message, bool error = false, bool success = false)
    {
        if (parameterLibraryStatus is null) return;
        parameterLibraryStatus.Text = message;
        parameterLibraryStatus.Foreground = error ? Br("#a85a45")
            : success ? Br("#2f7757") : Br("#66798a");
    }

    /// <summary>
    /// Joins the non-blank parts with " · ". For example, category "IfcWall", an empty property
    /// set, name "FireRating" and Equals give "IfcWall · FireRating · Is gelijk aan".
    /// </summary>
    private static string RuleSummary(SavedParameterRule rule) =>
        string.Join(" · ", new[] { rule.Category, rule.PropertySet,
            rule.ParameterName, OperatorLabel(rule.Operator) }
            .Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Any operator not listed here is shown by its enum name.
    /// </summary>
    private static string OperatorLabel(ParameterCheckOperator value) => value switch
    {
        ParameterCheckOperator.NotEmpty => "Is ingevuld",
        ParameterCheckOperator.Missing => "Ontbreekt",
        ParameterCheckOperator.Empty => "Is leeg",
        ParameterCheckOperator.Equals => "Is gelijk aan",
        ParameterCheckOperator.NotEquals => "Is niet gelijk aan",
        ParameterCheckOperator.Contains => "Bevat",
        ParameterCheckOperator.NumberRange => "Ligt in getalbereik",
        _ => value.ToString()
    };

    /// <summary>
    /// Cancels a running check if there is one, hides the panel, collapses its column back to 0 and
    /// returns focus to the viewer.
    /// </summary>
    private void CloseParameterCheck_Click(object sender, RoutedEventArgs e)
    {
        _parameterCheckCts?.Cancel();
        parameterCheckPanel.Visibility = Visibility.Collapsed;
        propertiesColumn.Width = new GridLength(0);
        RefreshCheckButtonState();
        native?.Focus();
    }
}
