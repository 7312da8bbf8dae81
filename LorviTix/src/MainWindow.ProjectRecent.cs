/*
 * Builds the main window's local project list and the recent-files popup from `_settings`, and
 * opens a chosen project or recent file into the native model session. A project row click goes to
 * `OpenProjectAsync`, which compares the project's model paths with the current session, may ask
 * before replacing it, loads the files on disk, and records the project as active through
 * `ActivateProject`. The recent popup merges the settings file's recent list into memory, adds any
 * loaded source that is not listed yet, and rebuilds its rows; a recent row opens one file and
 * detaches the session from any project. Both open paths set `_loadingProjectSources` for the
 * duration of the load and reset it in a `finally`. `AddRecent`, the merge and the loaded-source
 * check each cut the recent list to 12 entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorviTix;

public partial class MainWindow
{
    private void RefreshProjectsUi()
    {
        // Returns without change while either panel is null, so callers need not check whether the
        // project view exists.
        if (projectRowsPanel is null || projectEmptyPanel is null) return;
        // A missing search box yields an empty query, and an empty query matches every project.
        var query = projectSearch?.Text.Trim() ?? "";
        // Matching is case-insensitive against the joined search text, and the newest `Updated`
        // value comes first; `ToList` fixes the result so the count below matches the rows built.
        var matching = _settings.Projects
            .Where(project => query.Length == 0
                || ProjectSearchText(project).Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(project => project.Updated)
            .ToList();

        // Rows are rebuilt from scratch on every refresh, so each row reflects the current active
        // project and timestamps.
        projectRowsPanel.Children.Clear();
        foreach (var project in matching) projectRowsPanel.Children.Add(CreateProjectRow(project));

        // Dutch plural: a count of 1 gives "1 project", and a count of 3 gives "3 projecten".
        projectCountText.Text = $"{matching.Count} project{(matching.Count == 1 ? "" : "en")}";
        projectEmptyPanel.Visibility = matching.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (matching.Count == 0)
        {
            // The empty panel separates having no projects at all from having projects that the
            // query filters out.
            var noneExist = _settings.Projects.Count == 0;
            projectEmptyTitle.Text = noneExist ? "Nog geen projecten" : "Geen projecten gevonden";
            projectEmptyText.Text = noneExist
                ? "Maak een lokaal project; de huidige modelsessie kan direct worden gekoppeld."
                : "Pas je zoekopdracht aan om andere lokale projecten te zien.";
        }
    }

    /// <summary>
    /// Joins name, context and the bare file names of the models with spaces. Directories in model
    /// paths are not searchable. A query containing a space can match across the boundary of two
    /// fields.
    /// </summary>
    private static string ProjectSearchText(LocalProject project) =>
        string.Join(" ", new[] { project.Name, project.Context }
            .Concat(project.ModelPaths.Select(Path.GetFileName)));

    /// <summary>
    /// Lays out five star-sized columns: the name column has weight 2.5, the next three have weight
    /// 1, and the last has 1.2. The `Tag` carries the project id so that `ProjectRow_Click` can
    /// look the project up again.
    /// </summary>
    private Button CreateProjectRow(LocalProject project)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.5, GridUnitType.Star) });
        for (var index = 0; index < 3; index++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

        var nameStack = new StackPanel();
        nameStack.Children.Add(new TextBlock
        {
            Text = project.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Foreground = (Brush)FindResource("ink"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        nameStack.Children.Add(new TextBlock
        {
            Text = project.Context,
            FontSize = 10,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = (Brush)FindResource("inkSoft"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Grid.SetColumn(nameStack, 0);
        grid.Children.Add(nameStack);

        AddProjectCell(grid, 1, project.ModelPaths.Count.ToString(),
            project.ModelPaths.Count == 1 ? "model" : "modellen");
        // These two cells show fixed values and do not depend on the project.
        AddProjectCell(grid, 2, "0", "lokaal");
        AddProjectCell(grid, 3, "—", "geen cloud");
        AddProjectCell(grid, 4, FormatLocalTime(project.Updated), "laatste wijziging");

        var button = new Button
        {
            Tag = project.Id,
            Content = grid,
            Style = (Style)FindResource("ProjectRowBtn")
        };
        // The active project row gets a light fill and a blue border so it stands out in the list.
        if (project.Id == _activeProjectId)
        {
            button.Background = new SolidColorBrush(Color.FromRgb(232, 238, 244));
            button.BorderBrush = (Brush)FindResource("blue");
        }
        button.Click += ProjectRow_Click;
        button.ToolTip = project.ModelPaths.Count == 0
            ? "Open dit lege lokale project"
            : "Open de modellen van dit project in de viewer";
        return button;
    }

    /// <summary>
    /// Places a bold value above a smaller grey detail line in the given column, with an 8-unit
    /// left gap from the previous column.
    /// </summary>
    private void AddProjectCell(Grid grid, int column, string value, string detail)
    {
        var stack = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        stack.Children.Add(new TextBlock
        {
            Text = value,
            FontWeight = FontWeights.SemiBold,
            FontSize = 11,
            Foreground = (Brush)FindResource("ink")
        });
        stack.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 9,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = (Brush)FindResource("inkSoft")
        });
        Grid.SetColumn(stack, column);
        grid.Children.Add(stack);
    }

    private async void ProjectRow_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the tag is not a string or the id no longer resolves to a project. The
        // bool result of the open is not used here.
        if (sender is Button { Tag: string id } && ProjectById(id) is { } project)
            await OpenProjectAsync(project, confirmReplacement: true);
    }

    /// <summary>
    /// Returns true only when the project ends up active. That happens for an empty project, or
    /// when at least one of its existing files is among the loaded sources afterwards. Every
    /// failure path leaves the active project unchanged.
    /// </summary>
    private async Task<bool> OpenProjectAsync(LocalProject project, bool confirmReplacement)
    {
        // Duplicate paths that differ only in case are removed first, so the length comparison in
        // `sameSession` is not inflated.
        var requested = project.ModelPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var existing = requested.Where(File.Exists).ToArray();
        var missing = requested.Where(path => !File.Exists(path)).ToArray();
        var current = CurrentSourcePaths().ToArray();
        // The session counts as the same when it holds exactly as many paths as exist on disk and
        // each current path is among them. For example, current {`a.ifc`} against existing
        // {`A.IFC`} matches, so no reload happens.
        var sameSession = current.Length == existing.Length
            && current.All(path => existing.Contains(path, StringComparer.OrdinalIgnoreCase));

        // The user is asked only when a different, non-empty session would be replaced and the
        // caller wants confirmation; the dialog defaults to No.
        if (!sameSession && current.Length > 0 && confirmReplacement)
        {
            var scope = requested.Length == 0 ? "een leeg project" : $"project ‘{project.Name}’";
            var replace = MessageBox.Show(
                $"De huidige modelsessie wordt vervangen door {scope}. Doorgaan?",
                "Project openen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (replace != MessageBoxResult.Yes) return false;
        }

        // The flag stays set across every early return below and is cleared in `finally`, even if
        // loading throws.
        _loadingProjectSources = true;
        try
        {
            // A project without models clears the session and still opens successfully.
            if (requested.Length == 0)
            {
                ClearNativeSession();
                ActivateProject(project);
                CloseProjects();
                SetSessionStatus($"Leeg project ‘{project.Name}’ geopend. Voeg een IFC- of GALNETRA-model toe.");
                return true;
            }

            // When none of the files exist, the current session is kept and the notice names the
            // missing files by file name only.
            if (existing.Length == 0)
            {
                SetProjectNotice("Geen projectmodel gevonden op deze computer. Ontbreekt: " +
                    string.Join(", ", missing.Select(Path.GetFileName)), error: true);
                return false;
            }

            // An unchanged session skips reloading. A false result from the loader is reported as
            // a load still being in progress.
            if (!sameSession && !await LoadNativeSourcesAsync(existing, true))
            {
                SetProjectNotice($"Project ‘{project.Name}’ is niet geopend: er wordt nog geladen.", error: true);
                return false;
            }
            // The open counts as failed unless at least one of the project's existing files is now
            // among the loaded sources.
            if (!_nativeSources.Any(source => existing.Contains(source.OriginalPath, StringComparer.OrdinalIgnoreCase)))
            {
                SetProjectNotice("Het project kon niet worden geopend; de huidige modelsessie is behouden.", error: true);
                return false;
            }

            ActivateProject(project);
            CloseProjects();
            // Missing files are skipped rather than failing the open. The note is empty when
            // nothing is missing, and otherwise is pluralised like the source count.
            var missingNote = missing.Length == 0 ? "" : $" {missing.Length} ontbrekende bron{(missing.Length == 1 ? "" : "nen")} is overgeslagen.";
            // Gathers warnings from all loaded sources, each prefixed with its display name, with
            // repeats removed. A leading space is added only when the text is non-empty, so the
            // status sentence joins cleanly.
            var identityWarnings = string.Join(" ",
                _nativeSources.Where(source => !string.IsNullOrWhiteSpace(source.IdentityWarning))
                    .Select(source => $"{source.DisplayName}: {source.IdentityWarning}")
                    .Distinct());
            if (identityWarnings.Length > 0) identityWarnings = " " + identityWarnings;
            var geometryWarnings = string.Join(" ",
                _nativeSources.Where(source => !string.IsNullOrWhiteSpace(source.GeometryWarning))
                    .Select(source => $"{source.DisplayName}: {source.GeometryWarning}")
                    .Distinct());
            if (geometryWarnings.Length > 0) geometryWarnings = " " + geometryWarnings;
            var displayNotes = string.Join(" ",
                _nativeSources.Where(source => !string.IsNullOrWhiteSpace(source.DisplayNote))
                    .Select(source => $"{source.DisplayName}: {source.DisplayNote}")
                    .Distinct());
            if (displayNotes.Length > 0) displayNotes = " " + displayNotes;
            // Only missing files mark the status as a warning. Identity warnings, geometry
            // warnings and display notes are appended without setting the flag.
            SetSessionStatus($"Project ‘{project.Name}’ geopend met {existing.Length} bron{(existing.Length == 1 ? "" : "nen")}.{missingNote}{identityWarnings}{geometryWarnings}{displayNotes}",
                warning: missing.Length > 0);
            return true;
        }
        finally
        {
            _loadingProjectSources = false;
        }
    }

    /// <summary>
    /// Stores the id both in the field and in the settings, and stamps `Updated` with the current
    /// Unix milliseconds so the project sorts to the top. A failed save leaves the project active
    /// and reports a warning status.
    /// </summary>
    private void ActivateProject(LocalProject project)
    {
        _activeProjectId = project.Id;
        _settings.ActiveProjectId = project.Id;
        project.Updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!TrySaveSettings(out var saveError))
            SetSessionStatus($"Project geopend, maar de lokale projectstatus kon niet worden bewaard: {saveError}",
                warning: true);
        RefreshProjectChrome();
    }

    private void ClearNativeSession()
    {
        // The sources are copied before the list is cleared so that cleanup still receives the
        // removed sources.
        var clearedSources = _nativeSources.ToArray();
        _nativeSources.Clear();
        _selectedModelSlot = null;
        ApplyNativeSession(true);
        QueueArtifactCleanup(clearedSources);
        UpdateNativeSaveName();
    }

    /// <summary>
    /// Copies the current session's paths into the active project when they differ. Does nothing
    /// when no project is active. `SequenceEqual` depends on order, so the same files in a
    /// different order also count as a change and are saved.
    /// </summary>
    private void SyncActiveProjectFromSession()
    {
        var project = ProjectById(_activeProjectId);
        if (project is null) return;
        var current = CurrentSourcePaths().ToArray();
        if (project.ModelPaths.SequenceEqual(current, StringComparer.OrdinalIgnoreCase)) return;
        project.ModelPaths = current.ToList();
        project.Updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!TrySaveSettings(out var saveError))
            SetSessionStatus($"Modelsessie gewijzigd, maar het lokale project kon niet worden bijgewerkt: {saveError}",
                warning: true);
        RefreshProjectChrome();
    }

    /// <summary>
    /// Text that is null or only whitespace hides the notice. Errors are shown in firebrick; other
    /// notices use the blue resource.
    /// </summary>
    private void SetProjectNotice(string text, bool error = false)
    {
        if (projectNotice is null) return;
        projectNotice.Text = text ?? "";
        projectNotice.Foreground = error ? Brushes.Firebrick : (Brush)FindResource("blue");
        projectNotice.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    #region Recent

    /// <summary>Klok op de ingebouwde knop: alleen de popup openen/sluiten.</summary>
    private void ToggleRecent_Click(object sender, RoutedEventArgs e)
    {
        recentPopup.IsOpen = !recentPopup.IsOpen;
    }

    private void RecentPopup_Opened(object sender, EventArgs e)
    {
        // The file is merged before the rows are built, so entries already written to the settings
        // file appear even if memory has not seen them.
        MergePersistedRecent();
        RefreshRecentUi();
    }

    /// <summary>
    /// Adds any loaded source missing from the list, then builds one row per entry, newest first. A
    /// file that no longer exists gets a red title and a hint that clicking it removes it from the
    /// list.
    /// </summary>
    private void RefreshRecentUi()
    {
        if (recentRowsPanel is null || recentEmptyPanel is null) return;
        EnsureLoadedSourcesAreRecent();
        recentRowsPanel.Children.Clear();
        foreach (var item in _settings.Recent.OrderByDescending(item => item.Time))
        {
            var exists = File.Exists(item.Path);
            var label = new TextBlock
            {
                Text = item.Name,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                Foreground = exists ? (Brush)FindResource("ink") : Brushes.Firebrick,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var detail = new TextBlock
            {
                Text = exists
                    ? $"{Path.GetFileName(item.Path)} · {FormatLocalTime(item.Time)}"
                    : "Bestand bestaat niet meer · klik om uit de lijst te verwijderen",
                Foreground = (Brush)FindResource("inkSoft"),
                FontSize = 9,
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var stack = new StackPanel();
            stack.Children.Add(label);
            stack.Children.Add(detail);
            var button = new Button
            {
                Tag = item.Id,
                Content = stack,
                Style = (Style)FindResource("ProjectRowBtn"),
                Padding = new Thickness(10, 8, 10, 8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ToolTip = item.Path
            };
            // The automation name is set to the item name so assistive tools announce it instead
            // of the row's stacked text.
            System.Windows.Automation.AutomationProperties.SetName(button, item.Name);
            button.Click += RecentRow_Click;
            recentRowsPanel.Children.Add(button);
        }
        // The empty panel, the clear button and the count badge all follow the list count; the
        // badge is blank when the list is empty.
        recentEmptyPanel.Visibility = _settings.Recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        btnClearRecent.Visibility = _settings.Recent.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        recentCountText.Text = _settings.Recent.Count == 0 ? "" : _settings.Recent.Count.ToString();
    }

    private async void RecentRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        // Entries that vanished from the list since the row was built are ignored.
        if (_settings.Recent.FirstOrDefault(candidate => candidate.Id == id) is not { } item) return;
        await OpenRecentItemAsync(item, confirmReplacement: true);
    }

    private async Task<bool> OpenRecentItemAsync(RecentItem item, bool confirmReplacement)
    {
        // The popup closes before any dialog or load begins.
        recentPopup.IsOpen = false;
        // A file that no longer exists is removed from the list and saved. The information box
        // appears only when `confirmReplacement` is set, and the call returns false.
        if (!File.Exists(item.Path))
        {
            _settings.Recent.Remove(item);
            if (!TrySaveSettings(out var removeError))
                MessageBox.Show($"Het ontbrekende bestand kon niet uit Recent worden verwijderd: {removeError}",
                    "Recent geopend", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshRecentUi();
            if (confirmReplacement)
                MessageBox.Show($"Dit bestand bestaat niet meer en is uit Recent verwijderd:\n{item.Path}",
                    "Recent geopend", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // The full path is used for every comparison with `OriginalPath` below, so relative or
        // differently written paths still match.
        var fullPath = Path.GetFullPath(item.Path);
        // When exactly this file is already the only loaded source and is not a preview, the
        // viewer only gets focus and the call reports success without reloading.
        if (_nativeSources.Count == 1 && !_nativeSources[0].IsPreview
                && string.Equals(_nativeSources[0].OriginalPath, fullPath, StringComparison.OrdinalIgnoreCase))
        {
            SetSessionStatus($"{item.Name} is al geopend.");
            native.Focus();
            return true;
        }

        // The user is asked whenever any source is loaded and the caller wants confirmation; the
        // dialog defaults to No.
        if (_nativeSources.Count > 0 && confirmReplacement
                && System.Windows.MessageBox.Show("De huidige modelsessie wordt vervangen door dit recente bestand. Doorgaan?",
                    "Recent openen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return false;

        _loadingProjectSources = true;
        bool started;
        // The flag is cleared in `finally`, so a throwing open does not leave it set.
        try { started = await OpenIntoNative(fullPath); }
        finally { _loadingProjectSources = false; }
        if (!started) return false;

        // Success requires the file to actually appear among the loaded sources. Only then is the
        // active project cleared and saved, detaching this session from any project.
        var loaded = _nativeSources.Any(source =>
            string.Equals(source.OriginalPath, fullPath, StringComparison.OrdinalIgnoreCase));
        if (loaded)
        {
            _activeProjectId = null;
            _settings.ActiveProjectId = null;
            SaveSettings();
            RefreshProjectChrome();
        }
        return loaded;
    }

    private void ClearRecent_Click(object sender, RoutedEventArgs e)
    {
        // An empty list returns without asking the user anything.
        if (_settings.Recent.Count == 0) return;
        var confirmed = MessageBox.Show(
            "De lijst Recent leegmaken? De modelbestanden zelf blijven bestaan.",
            "Recent geopend",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (confirmed != MessageBoxResult.Yes) return;
        // The list is cleared in memory even if saving fails; the failure is shown as a warning
        // and the rows are rebuilt anyway.
        _settings.Recent.Clear();
        if (!TrySaveSettings(out var saveError))
            MessageBox.Show($"Recent kon niet worden leeggemaakt: {saveError}", "Recent geopend",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        RefreshRecentUi();
    }

    /// <summary>
    /// Returns "—" for zero or negative values. A timestamp from today shows as "vandaag HH:mm";
    /// any other day shows as a date such as "05 mrt 2024" in the current culture, without the
    /// time.
    /// </summary>
    private static string FormatLocalTime(long unixMilliseconds)
    {
        if (unixMilliseconds <= 0) return "—";
        var local = DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).LocalDateTime;
        var time = local.ToString("HH:mm");
        if (local.Date == DateTime.Today) return $"vandaag {time}";
        return local.ToString("dd MMM yyyy");
    }

    /// <summary>
    /// Puts the path at the top of the list. Any older entry with the same path, compared by exact
    /// string ignoring case, is dropped first, and each insert gets a fresh id of "r" plus 10 hex
    /// characters.
    /// </summary>
    private void AddRecent(string path, string name)
    {
        _settings.Recent.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        _settings.Recent.Insert(0, new RecentItem
        {
            Id = "r" + Guid.NewGuid().ToString("N")[..10],
            Path = path,
            Name = name,
            Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        // Entries beyond the first 12 are dropped, which removes the oldest ones since new entries
        // go in at index 0.
        if (_settings.Recent.Count > 12) _settings.Recent = _settings.Recent.Take(12).ToList();
        // A failed save keeps the entry for this session only, and the failure is both traced and
        // shown as a warning status.
        if (!TrySaveSettings(out var saveError))
        {
            Trace.WriteLine($"[Recent] lokale lijst kon niet worden bewaard: {saveError}");
            SetSessionStatus($"Model geopend, maar Recent kon niet lokaal worden bewaard: {saveError}",
                warning: true);
        }
        RefreshRecentUi();
    }

    /// <summary>
    /// Returns true only when the merged list replaced the in-memory one. Any read, parse or path
    /// error is traced and returns false, leaving memory unchanged.
    /// </summary>
    private bool MergePersistedRecent()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return false;
            var persisted = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
            if (persisted?.Recent is not { Count: > 0 }) return false;

            var merged = new List<RecentItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Entries with blank paths are dropped. Because items are ordered newest first, the
            // newer of two duplicates survives. When times are equal, the stable sort keeps the
            // in-memory entry ahead of the persisted one.
            foreach (var item in _settings.Recent.Concat(persisted.Recent)
                         .Where(item => !string.IsNullOrWhiteSpace(item.Path))
                         .OrderByDescending(item => item.Time))
            {
                string key;
                // The key is the full path. If `GetFullPath` throws, the trimmed raw path is used,
                // so an invalid path is still deduplicated instead of aborting the merge.
                try { key = Path.GetFullPath(item.Path); }
                catch { key = item.Path.Trim(); }
                if (!seen.Add(key)) continue;
                merged.Add(item);
                if (merged.Count == 12) break;
            }

            // The lists count as different when their lengths differ or any position differs in
            // path or time. For example, the same two paths with one newer time on disk count as a
            // change.
            var changed = merged.Count != _settings.Recent.Count
                || merged.Where((item, index) => index < _settings.Recent.Count
                    && (!string.Equals(item.Path, _settings.Recent[index].Path, StringComparison.OrdinalIgnoreCase)
                        || item.Time != _settings.Recent[index].Time)).Any();
            if (changed) _settings.Recent = merged;
            return changed;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Recent] lokale lijst kon niet opnieuw worden gelezen: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Any loaded source missing from the list is added at the top. Each new entry takes `now` and
    /// then increments it, so the times stay distinct; later sources get larger times and therefore
    /// sort first.
    /// </summary>
    private void EnsureLoadedSourcesAreRecent()
    {
        if (_nativeSources.Count == 0) return;
        var changed = false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var source in _nativeSources)
        {
            if (_settings.Recent.Any(item => string.Equals(item.Path, source.OriginalPath, StringComparison.OrdinalIgnoreCase)))
                continue;
            _settings.Recent.Insert(0, new RecentItem
            {
                Id = "r" + Guid.NewGuid().ToString("N")[..10],
                Path = source.OriginalPath,
                Name = source.DisplayName,
                Time = now++
            });
            changed = true;
        }
        if (!changed) return;
        // The list is cut to 12 only when something was added; because new entries sit at the
        // front, the oldest entries are the ones dropped.
        if (_settings.Recent.Count > 12) _settings.Recent = _settings.Recent.Take(12).ToList();
        if (!TrySaveSettings(out var saveError))
        {
            Trace.WriteLine($"[Recent] herstel kon niet worden bewaard: {saveError}");
            SetSessionStatus($"Recent is hersteld voor deze sessie, maar kon niet lokaal worden bewaard: {saveError}",
                warning: true);
        }
    }

    private async void PushRecentToViewer()
    {
        try
        {
            // Only id, name and time go to the page; paths are not included.
            var items = _settings.Recent.Select(r => new { id = r.Id, name = r.Name, t = r.Time }).ToList();
            // Sets page globals and calls `recentRender` only if the page defines it. Any failure,
            // including a web view that is not ready, is swallowed so the window carries on.
            var js = "window.__isDesktopApp=true; window.__recentBestanden="
                + System.Text.Json.JsonSerializer.Serialize(items)
                + "; if(window.recentRender)window.recentRender();";
            await web.CoreWebView2.ExecuteScriptAsync(js);
        }
        catch { }
    }

    #endregion
}
