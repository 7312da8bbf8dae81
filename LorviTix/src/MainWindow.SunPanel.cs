/*
 * Drives the sun and shadow panel of the main window and fills the model tree.
 * ApplySunFromControls is the central step. It reads the time slider, the date and the stored
 * location and north angle, computes the sun position, writes the status labels and pushes the sun
 * direction and ground compass to the native view. Location and north come from the loaded models'
 * IFC geodata through ApplyModelGeoToSun, or from the text fields through the Commit methods,
 * which validate, store, resync the controls and then apply. Slider changes apply at once without
 * a shadow rebuild and restart a shared debounce timer, while playback advances the time slider
 * and commits shadows at most every 200 ms. PopulateModelPanelAsync loads model summaries
 * asynchronously and drops results that a newer call has superseded.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorviTix;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>Past de zonnestand uit het paneel toe op de 3D-weergave. Tijd en datum worden als Nederlandse kloktijd opgevat.</summary>
    private void ApplySunFromControls(bool rebuildShadow)
    {
        // Returns before the panel is initialised or while any needed control is missing, so early
        // events change nothing and _sunControlsApplied keeps its old value.
        if (!_sunUiReady || native is null || sunTime is null || sunDate is null)
        {
            return;
        }
        var enabled = sunEnabledCheck.IsChecked == true;
        var date = SunDateFromControls();
        // Slider hours are fractional. For example, 13.75 gives 825 minutes and shows as 13:45.
        // Rounding to whole minutes first means 13.999 becomes 840 minutes and shows as 14:00
        // rather than 13:60.
        var localHours = Math.Clamp(sunTime.Value, sunTime.Minimum, sunTime.Maximum);
        var totalMinutes = (int)Math.Round(localHours * 60.0);
        var hh = totalMinutes / 60;
        var mm = totalMinutes % 60;

        var sun = CalculateSunPosition(date, localHours, _sunLatitudeValue, _sunLongitudeValue, _sunNorthDegrees);
        // Summer time is shown only when the computed UTC offset is 2 hours, within 0.01. Any
        // other offset is labelled as winter time.
        var isDst = Math.Abs(sun.UtcOffsetHours - 2.0) < 0.01;
        sunTimeLabel.Text = $"{hh}:{mm:00} · {(isDst ? "zomertijd" : "wintertijd")}";
        sunDateLabel.Text = $"{date.Day} {SunMonthLabels[date.Month - 1]}";

        string info;
        // There are three cases: below the horizon, between 0 and SunShadowMinAltitude where there
        // is light but no shadow, and high enough to cast shadows.
        if (sun.Altitude < 0)
        {
            info = $"Zon onder de horizon (azimut {sun.Azimuth:0}°) · geen zonlicht of slagschaduw.";
        }
        else if (sun.Altitude < SunShadowMinAltitude)
        {
            info = $"Zon net boven de horizon ({sun.Altitude:0.0}°) · te laag voor slagschaduw.";
        }
        else
        {
            info = $"Zonhoogte {sun.Altitude:0}° · azimut {sun.Azimuth:0}° ({SunCompassPoint(sun.Azimuth)})";
        }
        // Als het model een lage detailkwaliteit heeft gekregen, worden schaduwen uitgeschakeld
        // tot de kwaliteit weer gelijk is aan de gewenste instelling.
        var diag = native.GetDisplaySettingsDiagnostics();
        // The extra hint appears only when the sun is enabled and high enough but the renderer
        // reports shadows as not desired. It blames automatic quality when the effective quality
        // differs from the user's choice.
        if (enabled && sun.Altitude >= SunShadowMinAltitude
            && !diag.ShadowsDesired)
        {
            info += diag.AutoQuality && diag.EffectiveQuality != diag.UserQuality
                ? " · Slagschaduw tijdelijk uit door automatische kwaliteitsverlaging."
                : " · Gebalanceerd of hoger voegt slagschaduw toe.";
        }

        // The solar-time note is added only when the longitude lies more than 10° from the
        // default.
        if (Math.Abs(_sunLongitudeValue - DefaultSunLongitude) > 10.0)
        {
            // Clock hours minus the UTC offset give UTC, and adding longitude/15 gives local solar
            // time. The double modulo keeps negative values inside 0..24, and the final % 1440
            // turns a rounded 24:00 into 0:00. Example: 12 h, offset 2, longitude 75 gives 12 − 2
            // + 5 = 15, so 900 minutes, shown as 15:00.
            var solar = (int)Math.Round(((localHours - sun.UtcOffsetHours
                + _sunLongitudeValue / 15.0) % 24.0 + 24.0) % 24.0 * 60.0) % 1440;
            info += $" · Tijd = Nederlandse kloktijd; ter plaatse ca. {solar / 60}:{solar % 60:00} zonnetijd.";
        }

        if (_sunLocationSourceText == "standaard" || _sunNorthSourceText == "standaard")
        {
            // Names whichever of location and north, or both, fell back to the default.
            var missing = _sunLocationSourceText == "standaard" && _sunNorthSourceText == "standaard"
                ? "locatie en ware noord"
                : _sunLocationSourceText == "standaard"
                    ? "locatie"
                    : "ware noord";
            info += $" · Let op: {missing} niet uit het model; standaardwaarde gebruikt.";
        }

        sunInfo.Text = info;
        // The ground compass is refreshed on every apply, whether or not the sun is enabled.
        native.SetGroundCompass(sunGroundCompassCheck.IsChecked == true, _sunNorthDegrees);
        // rebuildShadow is passed straight through. Callers that run during slider drags pass
        // false and leave the rebuild to the debounce timer.
        native.SetSunDirection(enabled, sun.East, sun.North, sun.Up, rebuildShadow);
        _sunControlsApplied = true;
    }

    /// <summary>Vaste datum aanklikken (21 dec, 20 maart, ...) of "Vandaag"; het jaar volgt het paneel.</summary>
    private void SunDatePreset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The Tag is either "today" or "month-day". Only a string Tag on a FrameworkElement is
        // accepted.
        if (sender is not System.Windows.FrameworkElement { Tag: string tag })
        {
            return;
        }
        DateTime date;
        if (tag == "today")
        {
            date = DateTime.Today;
        }
        else
        {
            // The parts are parsed with the invariant culture. For example, "3-20" gives 20 March
            // of _sunYear.
            var parts = tag.Split('-');
            date = new DateTime(_sunYear,
                int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
        }
        // Only "today" can change the year. Maximum must be raised first, because a range control
        // coerces Value to Maximum, so day 366 of a leap year would otherwise be cut off.
        if (date.Year != _sunYear)
        {
            _sunYear = date.Year;
            sunDate.Maximum = SunDaysInYear(_sunYear);
        }
        sunDate.Value = date.DayOfYear;
        native?.Focus();
    }

    /// <summary>Noordhoek in het paneel bijwerken.</summary>
    private void SyncSunNorthControls()
    {
        if (sunNorthAngle is null || sunNorthSide is null)
        {
            return;
        }
        // This flag tells SunNorthSide_Changed to ignore the selection change caused by setting
        // SelectedIndex below. The finally block resets it even if an assignment throws.
        _sunNorthUiSync = true;
        try
        {
            var magnitude = Math.Abs(_sunNorthDegrees);
            // The magnitude is shown with up to two decimals in the current culture, which may use
            // a comma. TryParseCoordinate accepts either separator.
            sunNorthAngle.Text = magnitude.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            // Positive counter-clockwise degrees select index 1 (west, per DescribeSunNorth). Zero
            // or negative selects index 0 (east).
            sunNorthSide.SelectedIndex = _sunNorthDegrees > 0 ? 1 : 0;
            sunNorthSource.Text = _sunNorthSourceText;
        }
        finally
        {
            _sunNorthUiSync = false;
        }
    }

    /// <summary>Locatie (breedte- en lengtegraad) in het paneel bijwerken.</summary>
    private void SyncSunLocationControls()
    {
        if (sunLatitude is null || sunLongitude is null)
        {
            return;
        }
        // Five decimals in the current culture. The commit path maps a comma back to a point.
        sunLatitude.Text = _sunLatitudeValue.ToString("0.#####", System.Globalization.CultureInfo.CurrentCulture);
        sunLongitude.Text = _sunLongitudeValue.ToString("0.#####", System.Globalization.CultureInfo.CurrentCulture);
        sunLocationSource.Text = _sunLocationSourceText;
        ShowSunInputError();
    }

    private void ShowSunInputError()
    {
        if (sunInputError is null)
        {
            return;
        }
        // A north error takes precedence over a location error, so only one message is shown. The
        // line collapses when both are null.
        var message = _sunNorthErrorText ?? _sunLocationErrorText;
        sunInputError.Text = message ?? "";
        sunInputError.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Noordhoek overnemen bij Enter of wegklikken. Geeft false terug bij een onzinwaarde.</summary>
    private bool CommitSunNorth()
    {
        // The field holds a magnitude from 0 to 180. On failure the previous angle stays in force
        // and is quoted in the message.
        if (!TryParseCoordinate(sunNorthAngle.Text, 0, 180, out var magnitude))
        {
            _sunNorthErrorText = "Ware noord niet geldig: gebruik 0 tot 180 graden. Nog in gebruik: "
                + DescribeSunNorth(_sunNorthDegrees) + ".";
            ShowSunInputError();
            return false;
        }
        var ccw = sunNorthSide.SelectedIndex == 1 ? magnitude : -magnitude;
        _sunNorthErrorText = null;
        // The display rounds to two decimals, so re-committing unchanged text differs by at most
        // 0.005. The 0.0051 threshold keeps that case from marking the source as manual.
        if (Math.Abs(ccw - _sunNorthDegrees) > 0.0051)
        {
            _sunNorthDegrees = ccw;
            _sunNorthSourceText = "handmatig";
        }
        // Resync and apply run even without a change, so the text is reformatted and the shadow is
        // rebuilt.
        SyncSunNorthControls();
        ShowSunInputError();
        ApplySunFromControls(true);
        return true;
    }

    private static string DescribeSunNorth(double ccwDegrees)
    {
        // Values that round to 0 at two decimals print as plain 0° without a side.
        if (Math.Abs(ccwDegrees) < 0.005)
        {
            return "0°";
        }
        return $"{Math.Abs(ccwDegrees):0.##}° {(ccwDegrees > 0 ? "west" : "oost")}";
    }

    /// <summary>Noord zetten, met herkomst erbij.</summary>
    private void SetSunNorth(double ccwDegrees, string sourceText)
    {
        // Altijd binnen -180..180.
        _sunNorthDegrees = ((ccwDegrees + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
        // Examples of the wrap above: 190 gives 370 % 360 = 10, and 10 − 180 = −170. −190 gives
        // −10, then 350 after the second modulo, and 350 − 180 = 170. Exactly 180 maps to −180.
        _sunNorthSourceText = sourceText;
        _sunNorthErrorText = null;
        SyncSunNorthControls();
        ShowSunInputError();
        // The sun is applied cheaply here. When the sun is enabled, the debounce timer is
        // restarted to schedule the shadow rebuild.
        ApplySunFromControls(false);
        if (sunEnabledCheck.IsChecked == true)
        {
            _sunShadowDebounce.Stop();
            _sunShadowDebounce.Start();
        }
    }

    /// <summary>
    /// Haalt locatie en ware noord automatisch uit het geladen model (IfcSite / IfcProject),
    /// en valt terug op Midden-Nederland met noord omhoog als het model ze niet bevat.
    /// </summary>
    private void ApplyModelGeoToSun()
    {
        // Needs both the native view and an initialised panel.
        if (native is null || !_sunUiReady)
        {
            return;
        }
        var models = native.GetModelGeo();
        // The signature is built from the loaded source paths, sorted case-insensitively.
        // Reloading the same set of files in any order returns early and keeps manual edits.
        var signature = string.Join("|", _nativeSources.Select(s => s.OriginalPath).OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
        if (signature == _sunGeoSignature)
        {
            return;
        }
        _sunGeoSignature = signature;
        // The signature is recorded even when no models return geodata, so the same set is not
        // checked again.
        if (models.Count == 0)
        {
            return;
        }

        // Eerste model met ingevulde IfcSite-locatie; verschillende modellen op verschillende
        // plekken is zeldzaam, dus geen gemiddelde maken.
        (string Model, double Lat, double Lon)? site = default;
        foreach (var (model, geo) in models)
        {
            var candidate = geo?.Site;
            // Both coordinates must be present. A site at exactly 0,0 (within 1e-6 on both axes)
            // counts as unset, and the search moves on to the next model.
            if (candidate?.RefLatitude is { } lat && candidate.RefLongitude is { } lon
                && (!(Math.Abs(lat) < 1e-6) || !(Math.Abs(lon) < 1e-6)))
            {
                site = (model, lat, lon);
                break;
            }
        }

        // Ware noord: het eerste model dat er een heeft. Onderlinge verschillen worden niet
        // gemiddeld maar gemeld.
        (string Model, double Degrees)? trueNorth = default;
        var allTrueNorths = new List<double>();
        foreach (var (model, geo) in models)
        {
            // Models without an IFC true north are skipped. The first one found is used, and later
            // values are only collected for the spread check.
            if (geo is null || !geo.HasIfcTrueNorth || geo.TrueNorthDeg is not { } dg)
            {
                continue;
            }
            if (trueNorth is null)
            {
                trueNorth = (model, dg);
            }
            else
            {
                allTrueNorths.Add(dg);
            }
        }

        if (site is { } siteValue)
        {
            _sunLatitudeValue = siteValue.Lat;
            _sunLongitudeValue = siteValue.Lon;
            // A site more than 400 km from the default location gets a "(!)" mark. The tooltip
            // shows the distance rounded to 10 km; for example, 1234 km shows as 1230.
            var far = GreatCircleKm(siteValue.Lat, siteValue.Lon, DefaultSunLatitude, DefaultSunLongitude) > 400;
            _sunLocationSourceText = far ? "uit IFC (!)" : "uit IFC";
            sunLocationSource.ToolTip = far
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "IfcSite van {0} ligt op {1:0.00}° N, {2:0.00}° O, ruim {3:0} km van " +
                    "Midden-Nederland. Vaak is dat een vergeten projectlocatie in Revit. Klopt " +
                    "het niet, vul dan zelf de locatie in.",
                    siteValue.Model, siteValue.Lat, siteValue.Lon,
                    Math.Round(GreatCircleKm(siteValue.Lat, siteValue.Lon, DefaultSunLatitude, DefaultSunLongitude) / 10d) * 10d)
                : "IfcSite van " + siteValue.Model;
        }
        else
        {
            _sunLatitudeValue = DefaultSunLatitude;
            _sunLongitudeValue = DefaultSunLongitude;
            _sunLocationSourceText = "standaard";
            sunLocationSource.ToolTip = "Het model bevat geen IfcSite-locatie; Midden-Nederland " +
                "gebruikt. Vul zelf in voor een exacte stand.";
        }
        // Values are replaced wholesale, so any pending location error no longer applies.
        _sunLocationErrorText = null;

        if (trueNorth is { } tn)
        {
            _sunNorthDegrees = tn.Degrees;
            // The angular difference is wrapped before comparing. Example: tn 359 and d 1 give (1
            // − 359 + 540) % 360 − 180 = 2, which exceeds 0.5 and is reported as a spread.
            var spread = allTrueNorths.Any(d => Math.Abs(((d - tn.Degrees + 540.0) % 360.0) - 180.0) > 0.5);
            _sunNorthSourceText = spread ? "uit IFC (!)" : "uit IFC";
            sunNorthSource.ToolTip = spread
                ? "Modellen geven verschillende ware noord; die van " + tn.Model + " wordt gebruikt."
                : "TrueNorth uit de modelcontext van " + tn.Model;
        }
        else
        {
            // Without true north, project north is treated as true north, which means 0 degrees.
            _sunNorthDegrees = 0.0;
            _sunNorthSourceText = "standaard";
            sunNorthSource.ToolTip = "Het model bevat geen ware noord (TrueNorth); projectnoord = ware noord aangenomen.";
        }
        _sunNorthErrorText = null;
        // The controls are synced before applying, so the panel text matches the values that drive
        // the sun. The shadow is rebuilt because location and north may both have changed.
        SyncSunNorthControls();
        SyncSunLocationControls();
        ApplySunFromControls(true);
    }

    /// <summary>
    /// Haversine distance on a sphere with a radius of 6371 km. Math.Min keeps rounding from
    /// pushing the Asin argument above 1. One degree of latitude gives about 111 km.
    /// </summary>
    private static double GreatCircleKm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Math.PI / 180.0;
        var dLon = (lon2 - lon1) * Math.PI / 180.0;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0)
            * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * 6371 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    private void SunNorth_Committed(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (!_sunUiReady)
        {
            return;
        }
        // Commits the north angle when the field loses keyboard focus.
        CommitSunNorth();
    }

    private void SunNorth_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }
        // Focus moves to the 3D view only on success, so an invalid entry stays in the field.
        // Enter is marked handled either way.
        if (CommitSunNorth())
        {
            native.Focus();
        }
        e.Handled = true;
    }

    private void SunNorthSide_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Skips selection changes caused by SyncSunNorthControls.
        if (!_sunUiReady || _sunNorthUiSync)
        {
            return;
        }
        CommitSunNorth();
    }

    private void Sun_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_sunUiReady)
        {
            return;
        }
        // Applies at once without a shadow rebuild. Stop followed by Start restarts the debounce
        // interval, so the rebuild waits until changes pause.
        ApplySunFromControls(false);
        if (sunEnabledCheck.IsChecked == true)
        {
            _sunShadowDebounce.Stop();
            _sunShadowDebounce.Start();
        }
    }

    private void SunEnabled_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_sunUiReady)
        {
            return;
        }
        var enabled = sunEnabledCheck.IsChecked == true;
        sunControls.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        // The choice is saved to the settings. Disabling ends playback without a final shadow and
        // cancels any pending debounced rebuild.
        _settings!.ShowSunShadow = enabled;
        SaveSettings();
        if (!enabled)
        {
            StopSunPlayback(commitShadow: false);
            _sunShadowDebounce.Stop();
        }
        // The shadow is rebuilt only when the sun is being switched on.
        ApplySunFromControls(enabled);
    }

    /// <summary>Grondkompas aan/uit: aparte overlay, werkt ook zonder slagschaduw.</summary>
    private void SunGroundCompass_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_sunUiReady)
        {
            return;
        }
        // The compass state is saved and sent to the view independently of whether the sun is
        // enabled.
        var enabled = sunGroundCompassCheck.IsChecked == true;
        _settings!.ShowGroundCompass = enabled;
        SaveSettings();
        native.SetGroundCompass(enabled, _sunNorthDegrees);
    }

    /// <summary>Punt of komma als decimaalteken, zoals in NL.</summary>
    private static bool TryParseCoordinate(string? text, double minimum, double maximum, out double value)
    {
        // A comma becomes a point before the invariant parse, so "52,1" reads as 52.1, while
        // "1.000,5" becomes "1.000.5" and fails. Null reads as empty and fails. The range check is
        // inclusive.
        return double.TryParse(
                   (text ?? "").Trim().Replace(',', '.'),
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out value)
               && double.IsFinite(value)
               && value >= minimum && value <= maximum;
    }

    /// <summary>Locatie overnemen bij Enter of wegklikken. Geeft false terug bij een onzinwaarde.</summary>
    private bool CommitSunLocation()
    {
        // Both fields must parse, and latitude is checked first. On failure neither stored value
        // changes and the current pair is quoted in the message.
        if (!TryParseCoordinate(sunLatitude.Text, -90, 90, out var latitude)
            || !TryParseCoordinate(sunLongitude.Text, -180, 180, out var longitude))
        {
            _sunLocationErrorText = "Locatie niet geldig: breedtegraad -90 tot 90, "
                + "lengtegraad -180 tot 180. Nog in gebruik: "
                + _sunLatitudeValue.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)
                + ", "
                + _sunLongitudeValue.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)
                + ".";
            ShowSunInputError();
            return false;
        }
        // The display shows five decimals, so unchanged text differs by at most 0.000005. The
        // 5.1e-6 threshold keeps that case from being marked as manual.
        if (Math.Abs(latitude - _sunLatitudeValue) > 5.1e-6
            || Math.Abs(longitude - _sunLongitudeValue) > 5.1e-6)
        {
            _sunLatitudeValue = latitude;
            _sunLongitudeValue = longitude;
            _sunLocationSourceText = "handmatig";
        }
        _sunLocationErrorText = null;
        SyncSunLocationControls();
        ApplySunFromControls(true);
        return true;
    }

    private void SunLocation_Changed(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (!_sunUiReady)
        {
            return;
        }
        CommitSunLocation();
    }

    private void SunLocation_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }
        if (CommitSunLocation())
        {
            native.Focus();
        }
        e.Handled = true;
    }

    private void SunPlay_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button toggles playback. Stopping commits the shadow of the time where playback
        // ended.
        if (_sunPlaying)
        {
            StopSunPlayback(commitShadow: true);
            return;
        }
        if (sunEnabledCheck.IsChecked != true)
        {
            sunEnabledCheck.IsChecked = true; // rebuilds de schaduw via SunEnabled_Changed
        }
        _sunPlaying = true;
        // The baselines are reset so the first tick does not count time that passed while paused.
        _sunAnimationLastTick = Environment.TickCount64;
        _sunAnimationLastShadowTick = _sunAnimationLastTick;
        sunPlayButton.Content = "⏸  Pauze";
        _sunAnimationTimer.Start();
    }

    private void AdvanceSunAnimation()
    {
        if (!_sunPlaying)
        {
            return;
        }
        var now = Environment.TickCount64;
        // 0,5 uur per seconde
        var elapsedSeconds = Math.Clamp((now - _sunAnimationLastTick) / 1000.0, 0, 0.25);
        _sunAnimationLastTick = now;
        var next = sunTime.Value + elapsedSeconds * 0.5;
        // Past the end of the slider, playback loops back to its start.
        if (next > sunTime.Maximum)
        {
            next = sunTime.Minimum;
        }
        sunTime.Value = next;
        // The shadow is committed at most once every 200 ms. The debounce timer is stopped so it
        // does not commit a second time for the same movement.
        if (now - _sunAnimationLastShadowTick >= 200)
        {
            _sunAnimationLastShadowTick = now;
            _sunShadowDebounce.Stop();
            native.CommitSunShadow();
        }
    }

    private void StopSunPlayback(bool commitShadow)
    {
        // Captured before clearing, so only a real playback run commits a final shadow.
        var wasPlaying = _sunPlaying;
        _sunPlaying = false;
        _sunAnimationTimer.Stop();
        if (sunPlayButton is not null)
        {
            sunPlayButton.Content = "▶  Speel een dag af";
        }
        // Schaduw van de eindstand vastleggen.
        if (commitShadow && wasPlaying && native is not null)
        {
            native.CommitSunShadow();
        }
    }

    private void CloseSun_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Closing commits the current shadow before the panel is hidden.
        StopSunPlayback(commitShadow: true);
        sunPanel.Visibility = Visibility.Collapsed;
        RefreshLocationButtonState();
        native.Focus();
    }

    /// <summary>
    /// Starts the asynchronous load and discards the task.
    /// </summary>
    private void PopulateModelPanel() => _ = PopulateModelPanelAsync();

    private async Task PopulateModelPanelAsync()
    {
        if (modelTree is null || modelPanel is null || native is null)
        {
            return;
        }

        // Cancels any running search and tree load. The new source is stored in the field so later
        // calls can tell which load is current.
        _semanticSearchCts?.Cancel();
        _semanticTreeCts?.Cancel();
        var cts = _semanticTreeCts = new CancellationTokenSource();
        IReadOnlyList<SemanticModelSummary> summaries;
        try
        {
            summaries = await native.GetSemanticModelsAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A newer call may have replaced the token source during the await. Stale results are then
        // dropped.
        if (!ReferenceEquals(_semanticTreeCts, cts))
        {
            return;
        }
        SynchronizeStoreyVisibilityGeneration();
        modelTree.Items.Clear();
        var models = new List<SemanticModelSummary>(summaries.Count);
        for (var i = 0; i < summaries.Count; i++)
        {
            var fallbackName = string.IsNullOrWhiteSpace(summaries[i].Name) ? $"Model {i + 1}" : summaries[i].Name;
            // Stored display names override the summary names only when their count matches and
            // the entry is not blank. Otherwise the summary name or "Model n" is used, with n
            // counted from 1 in summary order.
            var chosen = _displayNames is not null && _displayNames.Count == summaries.Count
                && !string.IsNullOrWhiteSpace(_displayNames[i]) ? _displayNames[i] : fallbackName;
            var renamed = summaries[i] with { Name = chosen };
            models.Add(renamed);
        }
        // Models are sorted by name, and ties are broken by slot so the order is stable.
        foreach (var model in models.OrderBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(candidate => candidate.ModelSlot))
        {
            var modelNode = new ModelTreeNode("model", model.ModelSlot, null, model, null, null, null);
            var modelItem = NewTreeItem(modelNode, $"{model.Name} ({model.ElementCount:N0})");
            if (model.HasSemantics)
            {
                // The disabled placeholder makes the node expandable. Storeys load when
                // ModelNode_Expanded fires.
                modelItem.Items.Add(new TreeViewItem { Header = "Verdiepingen laden...", IsEnabled = false });
                modelItem.Expanded += ModelNode_Expanded;
            }
            else
            {
                modelItem.Items.Add(new TreeViewItem
                { Header = "Semantiek ontbreekt (GALNETRA v2)", IsEnabled = false });
            }
            modelTree.Items.Add(modelItem);
        }

        _modelPanelModels = models;
        RenderLoadedModels();

        if (summaries.Count == 0)
        {
            modelTree.Items.Add(new TreeViewItem
            { Header = "Nog geen model geladen.", IsEnabled = false });
        }

        // A selection pointing at a slot that is no longer loaded is cleared.
        if (_selectedModelSlot is { } selectedSlot
            && summaries.All(m => m.ModelSlot != selectedSlot))
        {
            _selectedModelSlot = null;
        }

        if (btnOpenIfc is not null)
        {
            // The label and accessibility name switch between opening a first file and adding to
            // the session.
            btnOpenIfc.Content = summaries.Count == 0 ? "Open IFC-bestand" : "Model toevoegen";
            btnOpenIfc.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
                summaries.Count == 0 ? "IFC-bestand openen" : "Model aan sessie toevoegen");
        }
        if (btnSave is not null)
        {
            btnSave.IsEnabled = summaries.Count > 0;
        }
        if (modelTreeHint is not null)
        {
            modelTreeHint.Text = summaries.Count == 0
                ? "Laad een IFC of GALNETRA om te beginnen."
                : "Klap een model open. Rechtsklik op een rij voor tonen of verbergen.";
        }

        modelPanel.Visibility = Visibility.Visible;
        // Geen "Model laden..." achterlaten nu er iets staat.
        if (native.ModelCount > 0)
        {
            if (statusText is not null)
            {
                statusText.Visibility = Visibility.Collapsed;
            }
            if (modelStatus is not null)
            {
                modelStatus.Text = native.ModelCount == 1
                    ? "Modelstatus: 1 model geladen"
                    : $"Modelstatus: {native.ModelCount} modellen geladen";
            }
        }

        // The parameter check uses the renamed list, so it sees the same names as the tree.
        RefreshParameterCheckAvailability(models);
        RefreshClashAvailability();
    }
}
