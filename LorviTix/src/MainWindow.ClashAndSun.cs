/*
 * Runs three panels of the main window: the clash check, the share popup and the sun and shadow
 * panel. A clash run reads model slots and option tags from combo boxes and awaits
 * native.CheckClashesAsync under a cancellation source kept in _clashCts. Its result is applied
 * only if that same source is still current and native.RuntimeGeneration has not changed since the
 * start. The list selection, previous/next and show-all handlers then share _clashResult,
 * _activeClashGroup and _activeClashHitIndex, and each one checks the generation again before
 * drawing. The sun code turns the day slider and hour into a sun direction in model axes and saves
 * them through a debounce timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WpfMessageBox = System.Windows.MessageBox;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Documents;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using Microsoft.Win32;
using System.Globalization;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xbim.Common.Configuration;
using Xbim.Ifc;
using Xbim.Ifc4;

namespace LorviTix;

public partial class MainWindow : Window
{
    private void RefreshClashAvailability()
    {
        // The early return lets this run before the XAML controls or the native viewer exist.
        if (native is null || clashModelA is null || clashModelB is null || btnTbClash is null)
        {
            return;
        }

        // A new runtime generation means the loaded models changed. A running check is cancelled,
        // and an earlier result is thrown away because its slots and element indices no longer
        // match.
        var generation = native.RuntimeGeneration;
        if (_clashCts is not null && _clashStartGeneration != generation)
        {
            _clashCts.Cancel();
        }
        if (_clashResult is not null && _clashResult.SessionGeneration != generation)
        {
            _clashResult = null;
            ResetClashFocusUi();
            clashResults.ItemsSource = null;
            btnShowAllClashes.Visibility = Visibility.Collapsed;
            native.ClearClashPreview();
        }
        var previousA = ClashSlot(clashModelA);
        var previousB = ClashSlot(clashModelB);
        var models = native.GetClashModels();
        // While this flag is set, ClashOptions_Changed returns at once, so refilling the lists
        // does not count as a user change that discards the result.
        _settingClashOptions = true;
        clashModelA.Items.Clear();
        clashModelB.Items.Clear();
        foreach (var model in models)
        {
            var label = $"{model.Name} ({model.PartCount:N0} delen)";
            var tooltip = model.HasSemantics
                ? $"{model.ElementCount:N0} IFC-elementen · {model.PartCount:N0} geometrische delen"
                : $"GALNETRA v2 · {model.PartCount:N0} geometrische delen · resultaatnamen zijn beperkt";
            clashModelA.Items.Add(new ComboBoxItem { Content = label, Tag = model.ModelSlot, ToolTip = tooltip });
            clashModelB.Items.Add(new ComboBoxItem { Content = label, Tag = model.ModelSlot, ToolTip = tooltip });
        }
        // The previous slot is kept if that model is still listed. Otherwise A falls back to the
        // first model and B to the second, so the default pair compares two different models. B
        // uses the first model only when just one exists.
        clashModelA.SelectedItem =
            clashModelA.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, previousA)) ??
            clashModelA.Items.Cast<object>().FirstOrDefault();
        clashModelB.SelectedItem =
            clashModelB.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, previousB)) ??
            (clashModelB.Items.Count > 1 ? clashModelB.Items[1] : clashModelB.Items.Cast<object>().FirstOrDefault());
        _settingClashOptions = false;

        var enabled = models.Count > 0;
        btnTbClash.IsEnabled = enabled;
        btnTbClash.ToolTip = enabled
            ? "Zoek mogelijke clashes tussen twee modellen"
            : NoModelTip;
        if (btnRunClash is not null)
        {
            // Run stays disabled while a check is active, because _clashCts is cleared only in
            // RunClash_Click's finally block.
            btnRunClash.IsEnabled = enabled && _clashCts is null;
        }
        if (!enabled && clashPanel?.Visibility == Visibility.Visible)
        {
            SetClashStatus("Geen native clashgeometrie beschikbaar.", error: true);
        }
    }

    /// <summary>
    /// The option value is stored as text in the selected item's Tag and parsed with the invariant
    /// culture, so a Tag of "0.02" gives 0.02f on any locale. If nothing is selected or the Tag
    /// does not parse, the fallback is used.
    /// </summary>
    private static float ClashComboValue(ComboBox combo, float fallback)
    {
        return combo.SelectedItem is ComboBoxItem item &&
               float.TryParse(item.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// An existing result no longer matches the new options, so it and its preview are dropped.
    /// Nothing happens while the lists are being filled, while a check runs, or when there is no
    /// result to drop.
    /// </summary>
    private void ClashOptions_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_settingClashOptions || _clashCts is not null || _clashResult is null)
        {
            return;
        }
        _clashResult = null;
        ResetClashFocusUi();
        clashResults.ItemsSource = null;
        btnShowAllClashes.Visibility = Visibility.Collapsed;
        native?.ClearClashPreview();
        SetClashStatus("Instellingen gewijzigd; start de clashverkenning opnieuw.");
    }

    private void SetClashBusy(bool busy)
    {
        clashModelA.IsEnabled = !busy;
        clashModelB.IsEnabled = !busy;
        clashTolerance.IsEnabled = !busy;
        clashGrouping.IsEnabled = !busy;
        // Run is only enabled again if the viewer still offers clash models.
        btnRunClash.IsEnabled = !busy && native.GetClashModels().Count > 0;
        btnCancelClash.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        btnCancelClash.IsEnabled = busy;
        clashProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A non-null _clashCts means a check is already running, which stops a second run from
    /// starting.
    /// </summary>
    private async void RunClash_Click(object sender, RoutedEventArgs e)
    {
        if (native is null || _clashCts is not null)
        {
            return;
        }
        var slotA = ClashSlot(clashModelA);
        var slotB = ClashSlot(clashModelB);
        if (slotA is null || slotB is null)
        {
            SetClashStatus("Kies eerst model A en model B.", error: true);
            return;
        }

        // When no option is selected, the defaults are 0.01 for the tolerance and 1.5 for the
        // grouping. The tolerance later shows up as MinimumOverlapMetres, so 0.01 is reported as
        // "10 mm".
        var options = new ClashCheckOptions(
            slotA.Value,
            slotB.Value,
            ClashComboValue(clashTolerance, 0.01f),
            ClashComboValue(clashGrouping, 1.5f),
            100000);
        // The source is also held in the local cts. The progress callback, the code after the
        // await and the handlers all compare against it, so a run that was replaced or cancelled
        // cannot overwrite the UI of a newer run.
        var cts = _clashCts = new CancellationTokenSource();
        _clashStartGeneration = native.RuntimeGeneration;
        _clashResult = null;
        ResetClashFocusUi();
        clashResults.ItemsSource = null;
        btnShowAllClashes.Visibility = Visibility.Collapsed;
        native.ClearClashPreview();
        SetClashBusy(true);
        clashProgress.Value = 0;
        SetClashStatus("Ruimtelijke clashindex opbouwen…");
        // This Progress is created on the UI thread, so its callbacks arrive there. The callback
        // cancels its own run if the model session changed mid-check.
        var progress = new Progress<ClashCheckProgress>(value =>
        {
            if (!ReferenceEquals(_clashCts, cts))
            {
                return;
            }
            if (_clashStartGeneration != native.RuntimeGeneration)
            {
                cts.Cancel();
                return;
            }
            // The fraction is clamped to 0..1. For example, 250 of 1000 parts gives 0.25, and a
            // TotalParts of zero or less gives 0 instead of dividing by zero.
            clashProgress.Value = value.TotalParts <= 0
                ? 0
                : Math.Clamp(value.ProcessedParts / (double)value.TotalParts, 0, 1);
            SetClashStatus($"{value.Stage} · {value.ProcessedParts:N0}/{value.TotalParts:N0} delen · {value.UniqueHits:N0} mogelijke clashes");
        });
        try
        {
            var result = await native.CheckClashesAsync(options, progress, cts.Token);
            if (!ReferenceEquals(_clashCts, cts))
            {
                return;
            }
            // The session may have changed during the await. The result then refers to old slots
            // and is not shown.
            if (result.SessionGeneration != native.RuntimeGeneration)
            {
                SetClashStatus("De modelsessie wijzigde tijdens de controle; de oude uitslag is niet toegepast.", error: true);
                return;
            }
            _clashResult = result;
            var involved = native.ShowClashResults(result);
            // The list holds at most the first 300 groups. The status below says so when more
            // groups exist.
            var rows = result.Groups.Take(300).Select(BuildClashRow).ToArray();
            clashResults.ItemsSource = rows;
            btnShowAllClashes.Visibility = result.UniqueHitCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            clashProgress.Value = 1;
            if (result.UniqueHitCount == 0)
            {
                SetClashStatus($"Geen mogelijke clashes boven {options.MinimumOverlapMetres * 1000:0} mm gevonden · {result.Duration.TotalSeconds:0.0} s.", success: true);
            }
            else
            {
                // A truncated result takes priority over the row limit in the message and also
                // turns the status into an error colour.
                var limited = result.Truncated ? " · limiet bereikt: verfijn modelkeuze of tolerantie" :
                              result.Groups.Count > rows.Length ? $" · eerste {rows.Length:N0} groepen getoond" : "";
                var invalid = result.InvalidParts > 0 ? $" · {result.InvalidParts:N0} ongeldige delen overgeslagen" : "";
                var overview = involved > 0 ? $" · {involved:N0} betrokken elementen in overzicht" : "";
                var overviewFrames = ClashOverviewFrameSummary();
                SetClashStatus(
                    $"{result.UniqueHitCount:N0} mogelijke clashes in {result.Groups.Count:N0} groepen · {result.Duration.TotalSeconds:0.0} s{overview}{overviewFrames}{limited}{invalid}. Kies een groep voor één concrete clash.",
                    error: result.Truncated);
            }
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_clashCts, cts))
            {
                SetClashStatus("Clashcheck geannuleerd; de vorige modelweergave is behouden.");
            }
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_clashCts, cts))
            {
                SetClashStatus("Clashcheck mislukt: " + ex.Message, error: true);
            }
        }
        finally
        {
            // Only the run that still owns _clashCts clears it and unlocks the controls. The
            // source is disposed in every case, including runs that were replaced.
            if (ReferenceEquals(_clashCts, cts))
            {
                _clashCts = null;
                SetClashBusy(false);
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// The group's first hit stands in for the whole row, so Hits must not be empty. Penetration is
    /// shown in whole millimetres: 0.0234 m becomes "23 mm".
    /// </summary>
    private ClashGroupRow BuildClashRow(ClashGroup group)
    {
        var first = group.Hits[0];
        var aName = ClashElementLabel(first.ModelASlot, first.ElementA);
        var bName = ClashElementLabel(first.ModelBSlot, first.ElementB);
        var label = group.Hits.Count == 1
            ? $"Clash {group.Number:N0}"
            : $"Groep {group.Number:N0} · {group.Hits.Count:N0} clashes";
        var detail = $"{ModelNameForSlot(first.ModelASlot)}: {aName} ↔ {ModelNameForSlot(first.ModelBSlot)}: {bName}";
        var metric = $"{Math.Round(first.PenetrationMetres * 1000):N0} mm";
        return new ClashGroupRow(group, label, detail, metric);
    }

    /// <summary>
    /// The label falls back from the element name, to its type, to a 1-based position. Local index
    /// 0 gives "element 1".
    /// </summary>
    private string ClashElementLabel(int slot, int local)
    {
        var summary = native?.GetElementSummary(slot, local);
        if (!string.IsNullOrWhiteSpace(summary?.Name))
        {
            return summary.Name;
        }
        return string.IsNullOrWhiteSpace(summary?.Type) ? $"element {local + 1:N0}" : summary.Type;
    }

    /// <summary>
    /// Every control is null-checked, so this can run before the window's controls exist, as it
    /// does from RefreshClashAvailability.
    /// </summary>
    private void ResetClashFocusUi()
    {
        _activeClashGroup = null;
        _activeClashHitIndex = 0;
        if (clashFocusBar is not null)
        {
            clashFocusBar.Visibility = Visibility.Collapsed;
        }
        if (clashFocusTitle is not null)
        {
            clashFocusTitle.Text = "";
        }
        if (clashFocusDetail is not null)
        {
            clashFocusDetail.Text = "";
        }
        if (btnPreviousClash is not null)
        {
            btnPreviousClash.IsEnabled = false;
        }
        if (btnNextClash is not null)
        {
            btnNextClash.IsEnabled = false;
        }
    }

    private void FocusActiveClash()
    {
        var group = _activeClashGroup;
        if (native is null || group is null || group.Hits.Count == 0)
        {
            return;
        }
        // The index is clamped so a stale value cannot step outside the current group. The
        // previous and next buttons are then enabled only where a neighbouring hit exists.
        _activeClashHitIndex = Math.Clamp(_activeClashHitIndex, 0, group.Hits.Count - 1);
        var hit = group.Hits[_activeClashHitIndex];
        var involved = native.ShowClashHit(hit);
        var number = _activeClashHitIndex + 1;
        var aName = ModelNameForSlot(hit.ModelASlot) + ": " + ClashElementLabel(hit.ModelASlot, hit.ElementA);
        var bName = ModelNameForSlot(hit.ModelBSlot) + ": " + ClashElementLabel(hit.ModelBSlot, hit.ElementB);
        clashFocusTitle.Text = $"Clash {number:N0} van {group.Hits.Count:N0} · groep {group.Number:N0}";
        clashFocusDetail.Text = $"{aName} ↔ {bName}";
        clashFocusBar.Visibility = Visibility.Visible;
        btnPreviousClash.IsEnabled = _activeClashHitIndex > 0;
        btnNextClash.IsEnabled = _activeClashHitIndex + 1 < group.Hits.Count;
        if (modeHint is not null)
        {
            modeHint.Text = $"Clash {number:N0}/{group.Hits.Count:N0} · {involved:N0} elementen · lichtblauw = indicatieve sparingszone (AABB)";
        }
        native.Focus();
    }

    /// <summary>
    /// This and NextClash_Click repeat the button's bounds check, so a click that arrives while the
    /// button is being disabled does nothing.
    /// </summary>
    private void PreviousClash_Click(object sender, RoutedEventArgs e)
    {
        if (_activeClashGroup is null || _activeClashHitIndex <= 0)
        {
            return;
        }
        _activeClashHitIndex--;
        FocusActiveClash();
    }

    private void NextClash_Click(object sender, RoutedEventArgs e)
    {
        if (_activeClashGroup is null || _activeClashHitIndex + 1 >= _activeClashGroup.Hits.Count)
        {
            return;
        }
        _activeClashHitIndex++;
        FocusActiveClash();
    }

    private void ClashResult_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (native is null || clashResults.SelectedItem is not ClashGroupRow row || _clashResult is null)
        {
            return;
        }
        // A result from an older session would point at the wrong elements. Clearing the selection
        // fires this handler again, and that second call returns early because SelectedItem is no
        // longer a row.
        if (_clashResult.SessionGeneration != native.RuntimeGeneration)
        {
            SetClashStatus("Deze clashuitslag hoort bij een vorige modelsessie. Voer de controle opnieuw uit.", error: true);
            ResetClashFocusUi();
            clashResults.SelectedItem = null;
            return;
        }
        _activeClashGroup = row.Group;
        // Picking a group always starts at its first hit.
        _activeClashHitIndex = 0;
        FocusActiveClash();
    }

    private void ShowAllClashes_Click(object sender, RoutedEventArgs e)
    {
        if (native is null || _clashResult is null)
        {
            return;
        }
        if (_clashResult.SessionGeneration != native.RuntimeGeneration)
        {
            SetClashStatus("Deze clashuitslag hoort bij een vorige modelsessie. Voer de controle opnieuw uit.", error: true);
            btnShowAllClashes.Visibility = Visibility.Collapsed;
            return;
        }
        // Focus state and the list selection are cleared first, so the viewer goes back to the
        // overview of all hits of the stored result.
        ResetClashFocusUi();
        clashResults.SelectedItem = null;
        var involved = native.ShowClashResults(_clashResult);
        if (modeHint is not null)
        {
            modeHint.Text = ClashOverviewHint(involved);
        }
        native.Focus();
    }

    private string ClashOverviewHint(int involved)
    {
        var diagnostics = native.GetClashSpatialDiagnostics();
        // The text reads "X van Y" only when fewer frames are shown than exist. Otherwise only the
        // shown count appears.
        var frameStats = diagnostics.OverviewFramesTotal > diagnostics.OverviewFramesShown
            ? $"{diagnostics.OverviewFramesShown:N0} van {diagnostics.OverviewFramesTotal:N0} lichtblauwe overlapkaders"
            : $"{diagnostics.OverviewFramesShown:N0} lichtblauwe overlapkaders";
        return $"Clashoverzicht · {involved:N0} betrokken elementen · {frameStats} · kies een groep voor één concrete clash";
    }

    private string ClashOverviewFrameSummary()
    {
        var diagnostics = native.GetClashSpatialDiagnostics();
        // This returns an empty string or a fragment starting with " · ", so it can be appended
        // straight into the status message in RunClash_Click.
        if (diagnostics.OverviewFramesShown <= 0)
        {
            return "";
        }
        return diagnostics.OverviewFramesTotal > diagnostics.OverviewFramesShown
            ? $" · {diagnostics.OverviewFramesShown:N0} van {diagnostics.OverviewFramesTotal:N0} overlapkaders getoond"
            : $" · {diagnostics.OverviewFramesShown:N0} overlapkaders getoond";
    }

    private void CancelClash_Click(object sender, RoutedEventArgs e)
    {
        if (_clashCts is null)
        {
            return;
        }
        // The status is set before the button is disabled because SetClashStatus re-enables the
        // cancel button while _clashCts is set. The run itself ends in RunClash_Click once the
        // token is observed.
        SetClashStatus("Clashcheck annuleren…");
        btnCancelClash.IsEnabled = false;
        _clashCts.Cancel();
    }

    private void SetClashStatus(string message, bool error = false, bool success = false)
    {
        if (clashStatus is null)
        {
            return;
        }
        clashStatus.Text = message;
        // Error wins over success when both flags are passed.
        clashStatus.Foreground = error ? Br("#a85a45") : success ? Br("#2f7757") : Br("#66798a");
        if (btnCancelClash is not null && _clashCts is not null)
        {
            btnCancelClash.IsEnabled = true;
        }
    }

    private void ConfigureSharePanel()
    {
        // The provider runs when the share panel asks for an export. It throws ShareException when
        // no native model is open, and otherwise hands the source paths and a viewer snapshot to
        // WebShareExporter on a worker thread.
        sharePanel.ExportProvider = async (IProgress<string> status, CancellationToken ct) =>
        {
            if (!NativeActive || native is null || _nativeSources.Count == 0)
            {
                throw new ShareException("Open eerst een model om te delen.");
            }
            // Snapshot op de UI-thread voordat Task.Run de viewer niet meer mag raken.
            var snapshot = native.CaptureWorkstand();
            var sources = NativeSaveSourcePaths();
            return await Task.Run(() => WebShareExporter.ExportNativeSession(
                sources, snapshot, status, 146800640L, ct), ct);
        };
        sharePanel.CloseRequested += (_, _) => sharePopup.IsOpen = false;
        // Closing the window cancels any export still pending in the share panel.
        Closing += (_, _) => sharePanel.CancelPending();
    }

    private void Tb_Share(object sender, RoutedEventArgs e)
    {
        sharePopup.IsOpen = !sharePopup.IsOpen;
    }

    private void SharePopup_Opened(object sender, EventArgs e)
    {
        // The button's Tag follows the popup state, including when the popup closes on its own,
        // not only through Tb_Share.
        btnTbShare.Tag = "on";
    }

    private void SharePopup_Closed(object sender, EventArgs e)
    {
        btnTbShare.Tag = null;
    }

    private void ToggleSunPanel()
    {
        if (sunPanel is null)
        {
            return;
        }
        var show = sunPanel.Visibility != Visibility.Visible;
        sunPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        RefreshLocationButtonState();
        // Sun settings are pushed to the viewer on the first show only while _sunControlsApplied
        // is false. Hiding the panel stops any running sun playback.
        if (show && !_sunControlsApplied)
        {
            ApplySunFromControls(true);
        }
        if (!show)
        {
            StopSunPlayback(true);
        }
        native?.Focus();
    }

    /// <summary>
    /// The zone is cached in a static field after the first lookup. The Windows id is tried first,
    /// then the IANA id; a missing or invalid zone moves on to the next id.
    /// </summary>
    private static TimeZoneInfo DutchTimeZone
    {
        get
        {
            if (_dutchTimeZone is not null)
            {
                return _dutchTimeZone;
            }

            foreach (var id in new[] { "W. Europe Standard Time", "Europe/Amsterdam" })
            {
                try
                {
                    return _dutchTimeZone = TimeZoneInfo.FindSystemTimeZoneById(id);
                }
                catch (TimeZoneNotFoundException)
                {
                }
                catch (InvalidTimeZoneException)
                {
                }
            }

            // The fallback zone is UTC+1 with one hour of summer time. Week 5 in the floating
            // rules means the last Sunday, so summer time runs from the last Sunday of March at
            // 02:00 to the last Sunday of October at 03:00.
            var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
                DateTime.MinValue.Date,
                DateTime.MaxValue.Date,
                TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(
                    new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(
                    new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday));
            return _dutchTimeZone = TimeZoneInfo.CreateCustomTimeZone(
                "BRIVATO NL", TimeSpan.FromHours(1), "Nederland", "Wintertijd", "Zomertijd",
                [rule]);
        }
    }

    private static int SunDaysInYear(int year) => DateTime.IsLeapYear(year) ? 366 : 365;

    private DateTime SunDateFromControls()
    {
        var maximum = SunDaysInYear(_sunYear);
        // The slider value is rounded and clamped to the days of _sunYear. A value of 366 in a
        // non-leap year becomes 365, which is 31 December.
        var day = Math.Clamp((int)Math.Round(sunDate.Value), 1, maximum);
        return new DateTime(_sunYear, 1, 1).AddDays(day - 1);
    }

    private void ConfigureSunUi()
    {
        // The timer is stopped at the start of each tick, so every burst of changes commits the
        // shadow and saves once.
        _sunShadowDebounce.Tick += (_, _) =>
        {
            _sunShadowDebounce.Stop();
            native.CommitSunShadow();
            var day = Math.Clamp((int)Math.Round(sunDate.Value), 1, SunDaysInYear(_sunYear));
            var date = new DateTime(_sunYear, 1, 1).AddDays(day - 1);
            // The day is saved as a day of a fixed non-leap year so it does not depend on
            // _sunYear. A leap-year day 60 (29 February) is saved as 28 February, day 59.
            _settings.SunDayOfYear = new DateTime(2025, date.Month, date.Month == 2 && date.Day == 29 ? 28 : date.Day).DayOfYear;
            _settings.SunHour = Math.Clamp(sunTime.Value, sunTime.Minimum, sunTime.Maximum);
            SaveSettings();
        };

        _sunAnimationTimer.Tick += (_, _) => AdvanceSunAnimation();
        // _sunUiReady stays false while the controls are filled in. Setting their values must not
        // count as user changes until _sunUiReady is set below.
        _sunUiReady = false;
        sunDate.Maximum = SunDaysInYear(_sunYear);
        // The default is 21 June of _sunYear. A saved day 1..365 is turned back into month and
        // day, so a saved day 60 (1 March) becomes day 61 in a leap year.
        var initialDay = new DateTime(_sunYear, 6, 21).DayOfYear;
        if (_settings.SunDayOfYear is >= 1 and <= 365)
        {
            var savedDate = new DateTime(2025, 1, 1).AddDays(_settings.SunDayOfYear - 1);
            initialDay = new DateTime(_sunYear, savedDate.Month, savedDate.Day).DayOfYear;
        }
        sunDate.Value = Math.Clamp(initialDay, 1, (int)sunDate.Maximum);
        // A saved hour of 0 or a non-finite value counts as unset and falls back to 14.
        var initialHour = _settings.SunHour > 0 && double.IsFinite(_settings.SunHour)
            ? _settings.SunHour
            : 14;
        sunTime.Value = Math.Clamp(initialHour, sunTime.Minimum, sunTime.Maximum);
        sunGroundCompassCheck.IsChecked = _settings.ShowGroundCompass;
        sunEnabledCheck.IsChecked = _settings.ShowSunShadow;
        sunControls.Visibility = _settings.ShowSunShadow ? Visibility.Visible : Visibility.Collapsed;
        SyncSunNorthControls();
        SyncSunLocationControls();
        _sunUiReady = true;
        // The values are applied once, now that _sunUiReady is true.
        ApplySunFromControls(true);
    }

    private static SunPosition CalculateSunPosition(
        DateTime date,
        double hour,
        double latitude,
        double longitude,
        double northDegrees)
    {
        // The rounded local minute only chooses the UTC offset, summer or winter time, for that
        // moment; 14.5 gives 870 minutes, which is 14:30.
        var minutes = (int)Math.Round(Math.Clamp(hour, 0, 23.999) * 60);
        var localMoment = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Unspecified)
            .AddMinutes(minutes);
        var timeZoneOffset = DutchTimeZone.GetUtcOffset(localMoment).TotalHours;
        // timeOffset is the UTC hour. For example, 14:00 in summer with an offset of 2 gives 12.
        var timeOffset = hour - timeZoneOffset;
        var day = date.DayOfYear;
        const double degreesToRadians = Math.PI / 180;
        var daysInYear = SunDaysInYear(date.Year);
        // gamma is the position in the year in radians. Day 172 at 12 UTC in a 365-day year gives
        // 2π/365·171.
        var gamma = 2 * Math.PI / daysInYear * (day - 1 + (timeOffset - 12) / 24);
        // This result is in minutes, as its use next to timeOffset * 60 in the hour angle shows.
        // The declination below is in radians and goes straight into Sin and Cos.
        var equationOfTime = 229.18 * (
            0.000075 +
            0.001868 * Math.Cos(gamma) -
            0.032077 * Math.Sin(gamma) -
            0.014615 * Math.Cos(2 * gamma) -
            0.040849 * Math.Sin(2 * gamma));
        var declination = 0.006918 -
                          0.399912 * Math.Cos(gamma) +
                          0.070257 * Math.Sin(gamma) -
                          0.006758 * Math.Cos(2 * gamma) +
                          0.000907 * Math.Sin(2 * gamma) -
                          0.002697 * Math.Cos(3 * gamma) +
                          0.00148 * Math.Sin(3 * gamma);
        // Solar minutes divided by 4 give degrees, which are then wrapped into -180..180. The -180
        // and +180 cancel, and the final -180 makes solar noon zero: 720 minutes with no
        // correction and longitude 0 gives 180, then 0. Morning is negative and afternoon
        // positive.
        var hourAngle = (((timeOffset * 60 + equationOfTime + 4 * longitude) / 4 - 180 + 180) % 360 + 360) % 360 - 180;
        hourAngle *= degreesToRadians;
        var latitudeRad = latitude * degreesToRadians;
        var sinAltitude = Math.Clamp(
            Math.Sin(latitudeRad) * Math.Sin(declination) +
            Math.Cos(latitudeRad) * Math.Cos(declination) * Math.Cos(hourAngle), -1, 1);
        var altitude = Math.Asin(sinAltitude);
        // Acos gives an azimuth from north between 0 and π. The 1e-9 keeps the divisor non-zero
        // when the sun is at the zenith. Afternoon angles are mirrored to the west half.
        var azimuth = Math.Acos(Math.Clamp(
            (Math.Sin(declination) - Math.Sin(latitudeRad) * sinAltitude) /
            (Math.Cos(latitudeRad) * Math.Cos(altitude) + 1e-9), -1, 1));
        if (hourAngle > 0)
        {
            azimuth = 2 * Math.PI - azimuth;
        }
        var horizontal = Math.Cos(altitude);
        var baseEast = Math.Sin(azimuth) * horizontal;
        var baseNorth = Math.Cos(azimuth) * horizontal;
        // The horizontal direction is rotated by northDegrees into model axes. The astronomic
        // azimuth stays unrotated, so the two azimuths are equal only when northDegrees is 0.
        var rotation = northDegrees * degreesToRadians;
        var cosine = Math.Cos(rotation);
        var sine = Math.Sin(rotation);
        var east = baseEast * cosine - baseNorth * sine;
        var north = baseEast * sine + baseNorth * cosine;
        var azimuthDegrees = (Math.Atan2(east, north) / degreesToRadians + 360) % 360;
        var astronomicAzimuth = (azimuth / degreesToRadians + 360) % 360;
        return new SunPosition(east, north, Math.Sin(altitude), altitude / degreesToRadians,
            astronomicAzimuth, azimuthDegrees, timeZoneOffset);
    }

    private static string SunCompassPoint(double azimuth)
    {
        // Adding 0.5 before the floor rounds to the nearest 45° sector: azimuth 100 gives 2.22 +
        // 0.5, which is index 2. The modulo wraps indices past the end of the table.
        return SunCompassPoints[(int)Math.Floor((azimuth / 45.0) + 0.5) % SunCompassPoints.Length];
    }

    /// <summary>
    /// The reference cases are computed at latitude 52.0, longitude 4.5 and north 0, and the method
    /// returns the largest altitude and azimuth errors.
    /// </summary>
    internal static (double MaximumAltitudeDifference, double MaximumAzimuthDifference)
        CheckSunReferenceCases()
    {
        var maximumAltitude = 0.0;
        var maximumAzimuth = 0.0;
        foreach (var (year, month, day, hour, expectedAltitude, expectedAzimuth) in SunReferenceCases)
        {
            var result = CalculateSunPosition(new DateTime(year, month, day), hour, 52.0, 4.5, 0);
            maximumAltitude = Math.Max(maximumAltitude, Math.Abs(result.Altitude - expectedAltitude));
            // The azimuth error goes the short way round the circle: 359 against 1 gives a delta
            // of 358, counted as 2.
            var delta = Math.Abs(result.Azimuth - expectedAzimuth) % 360;
            maximumAzimuth = Math.Max(maximumAzimuth, Math.Min(delta, 360 - delta));
        }
        return (maximumAltitude, maximumAzimuth);
    }
}
