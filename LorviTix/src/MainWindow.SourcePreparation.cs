/*
 * Prepares model files for the native viewer session and keeps the surrounding window state in
 * step. PrepareNativeSourceAsync takes an IFC, IFCZIP, GALNETRA or Brivato path and obtains an
 * artifact in one of three ways: a prefetched one, one converted through
 * LoadIfcArtifactForNativeAsync with progress reporting, or the file read in place. It then parses
 * the artifact off the UI thread, summarises warnings and engine use across the sub-models, and
 * packages runtime payloads into a NativeSessionSource. ApplyNativeSession pushes the payloads of
 * every source in _nativeSources to the native viewer, and artifacts flagged DeleteWhenSessionEnds
 * are removed through DeleteOwnedArtifact. Other methods show one status note with an optional
 * retry, derive display names from zip archives, hand a file to the web viewer, and create local
 * projects from the open source paths, rolling back if settings cannot be saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Xbim.Ifc;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// The cache path is normalised to end in exactly one separator, so a sibling folder that only
    /// shares a prefix does not match. For example, cache "C:\x\cache" does not contain
    /// "C:\x\cache2\m.galnetra". The comparison ignores case.
    /// </summary>
    static bool IsInModelCache(string path)
    {
        try
        {
            var cache = Path.GetFullPath(NativeIfcService.CacheDirectory)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(cache,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or PathTooLongException)
        {
            // A malformed or overlong path makes GetFullPath throw, and such a path is treated as
            // not cached instead of propagating the error.
            return false;
        }
    }

    /// <summary>
    /// index and total only feed the "model i/n" status prefix during conversion. reuseSlots pairs
    /// existing runtime slots with models by position. openingPreview tags model names and drops
    /// the workstand data from the result.
    /// </summary>
    async Task<NativeSessionSource> PrepareNativeSourceAsync(
        string path, int index, int total, IReadOnlyList<int>? reuseSlots,
        CancellationToken cancellationToken,
        ConverterProcessService.GalnetraArtifact? prefetchedArtifact = null,
        bool openingPreview = false,
        Action<ConverterProcessService.ProgressUpdate>? conversionProgress = null)
    {
        // Lower-casing makes the check case-insensitive, so ".IFC" is accepted, and any other
        // extension is rejected before any conversion or parsing starts.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".ifc" or ".ifczip" or ".galnetra" or ".brivato"))
            throw new NotSupportedException("Ondersteund: .ifc, .ifczip, .galnetra en .brivato.");

        // Declared outside the try so the catch block can see whichever artifact was obtained
        // before the failure.
        ConverterProcessService.GalnetraArtifact? artifact = null;
        try
        {
            // A prefetched artifact wins. Only IFC input goes through conversion. GALNETRA and Brivato
            // files are read in place and marked as not owned, so the catch block never deletes a
            // user's own file.
            artifact = prefetchedArtifact
                ?? await (extension == ".ifc" || extension == ".ifczip"
                    ? LoadIfcArtifactForNativeAsync(
                        path, index, total, OwnEngineForLoad(out _), cancellationToken,
                        conversionProgress)
                    : Task.FromResult(new ConverterProcessService.GalnetraArtifact(
                        Path.GetFullPath(path), ModelDisplayName(path), false)));
            // Only the parse step is timed here, so conversion time is not included in the "parse"
            // log entry.
            var parseWatch = Stopwatch.StartNew();
            // Parsing runs on the thread pool to keep the UI responsive. The token only prevents
            // the work from starting; a Load that is already running is not interrupted by it.
            var (scene, displayStem) = await Task.Run(
                () => (BrivatoScene.Load(artifact.GalnetraPath), ModelDisplayName(path)),
                cancellationToken);
            // Byte sizes are logged as MiB rounded to one decimal; for example, 5_242_880 bytes
            // becomes 5.0.
            LoadTimingLog.Append("parse", path, parseWatch.Elapsed.TotalMilliseconds, new
            {
                scene.LoadDiagnostics.Strategy,
                ContainerMb = Math.Round(scene.LoadDiagnostics.ContainerBytes / 1_048_576.0, 1),
                ExpandedMb = Math.Round(scene.LoadDiagnostics.ExpandedBytes / 1_048_576.0, 1),
                scene.Models.Count,
                OpeningPreview = openingPreview,
            });
            // An empty scene is an error, and the catch below still deletes an owned artifact
            // before rethrowing.
            if (scene.Models.Count == 0)
                throw new InvalidDataException("GALNETRA bevat geen modellen.");

            // The summaries cover all models, but they are only used if every model then passes
            // the geometry check below.
            var identityWarning = BuildIdentityWarning(scene.Models);
            var geometryWarning = BuildGeometryWarning(scene.Models);
            var displayNote = BuildDisplayNote(scene.Models);
            var (engineNote, engineDetail) = BuildEngineNote(scene.Models);
            var payloads = new List<RuntimeModelPayload>(scene.Models.Count);
            for (var modelIndex = 0; modelIndex < scene.Models.Count; modelIndex++)
            {
                var model = scene.Models[modelIndex];
                // A single model without positions, indices or meshes fails the whole source
                // instead of being skipped.
                if (model.Pos.Length == 0 || model.Idx.Length == 0 || model.Meshes.Count == 0)
                    throw new InvalidDataException($"Model {modelIndex + 1} bevat geen renderbare geometrie.");
                // A single model takes the file's display name. With several models, a blank model
                // name falls back to a 1-based label; for example, the third unnamed model of
                // "a.ifc" becomes "a.ifc - model 3".
                var name = scene.Models.Count == 1
                    ? displayStem
                    : (string.IsNullOrWhiteSpace(model.Name) ? $"{displayStem} - model {modelIndex + 1}" : model.Name);
                if (openingPreview)
                    name += " (voorvertoning, sparingen volgen)";
                // Slots are paired by model index. Models beyond the end of reuseSlots, or all
                // models when it is null, get a new payload from native.CreateRuntimePayload.
                payloads.Add(reuseSlots is not null && modelIndex < reuseSlots.Count
                    ? new RuntimeModelPayload(reuseSlots[modelIndex], name, model)
                    : native.CreateRuntimePayload(name, model));
            }

            // Each prepared source gets a fresh Guid, which QueueArtifactCleanup uses to recognise
            // duplicates.
            return new NativeSessionSource
            {
                Id = Guid.NewGuid(),
                OriginalPath = Path.GetFullPath(path),
                DisplayName = displayStem,
                Artifact = artifact,
                Models = payloads,
                Workstand = openingPreview ? null : scene.Workstand,
                WorkstandWarning = openingPreview ? null : scene.WorkstandWarning,
                IdentityWarning = identityWarning,
                GeometryWarning = geometryWarning,
                DisplayNote = displayNote,
                EngineNote = engineNote,
                EngineDetail = engineDetail,
                IsPreview = openingPreview,
            };
        }
        catch
        {
            // This runs on any failure, including cancellation, and also covers an owned
            // prefetched artifact. The bare throw keeps the original exception and stack trace.
            if (artifact?.DeleteWhenSessionEnds == true) DeleteOwnedArtifact(artifact);
            throw;
        }
    }

    /// <summary>
    /// Counts are summed over all models. Duplicate groups alone never produce a warning: the
    /// result is null only when both missing and duplicate product counts are zero. For example,
    /// models with 2 and 3 products lacking a GlobalId report 5.
    /// </summary>
    static string? BuildIdentityWarning(IEnumerable<SubModel> models)
    {
        var missing = 0;
        var duplicateGroups = 0;
        var duplicateProducts = 0;
        foreach (var model in models)
        {
            var diagnostics = model.IdentityDiagnostics;
            missing += diagnostics.MissingGuidProducts;
            duplicateGroups += diagnostics.DuplicateGuidValues;
            duplicateProducts += diagnostics.DuplicateGuidProducts;
        }
        return missing == 0 && duplicateProducts == 0
            ? null
            : $"Identiteitscontrole: {missing:N0} producten zonder GlobalId en {duplicateProducts:N0} producten in {duplicateGroups:N0} dubbele GlobalId-groepen. " +
              "Producten blijven afzonderlijk gekoppeld via hun IFC-bronlabel.";
    }

    static string? BuildGeometryWarning(IEnumerable<SubModel> models)
    {
        // Blank warnings are dropped and identical texts are collapsed by ordinal comparison, so
        // the same warning coming from several models counts once.
        var warnings = models
            .SelectMany(model => model.ConversionWarnings)
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (warnings.Length == 0) return null;
        // At most three warnings are listed. For example, five distinct warnings show the first
        // three followed by "; en 2 meer", and the noun switches to singular only when the count
        // is exactly 1.
        var sample = string.Join("; ", warnings.Take(3));
        if (warnings.Length > 3) sample += $"; en {warnings.Length - 3:N0} meer";
        return $"Model geopend met {warnings.Length:N0} overgeslagen " +
               $"{(warnings.Length == 1 ? "geometrieonderdeel" : "geometrieonderdelen")}: " +
               $"{sample}. Het bron-IFC is niet gewijzigd.";
    }

    /// <summary>
    /// De kopregel en de doorklikregel over welke engines dit model heeft gebruikt.
    /// </summary>
    static (string Label, string Detail) BuildEngineNote(IEnumerable<SubModel> models)
    {
        // Models whose Engine is not a GalnetraEngineInfo, including null, are ignored. With none
        // left, both strings are empty rather than null.
        var infos = models.Select(model => model.Engine).OfType<GalnetraEngineInfo>().ToArray();
        if (infos.Length == 0) return ("", "");
        var own = infos.Sum(engine => engine.Own);
        var xbim = infos.Sum(engine => engine.Xbim);
        // Reasons from all models are merged by exact text and their counts summed. They are then
        // ordered by count descending, and by text for ties. For example, A:2, B:5 and A:4 give A
        // (6) before B (5).
        var reasons = infos.SelectMany(engine => engine.Reasons)
            .GroupBy(item => item.Reason, StringComparer.Ordinal)
            .Select(group => (Reason: group.Key, Count: group.Sum(item => item.Count)))
            .OrderByDescending(item => item.Count)
            .ThenBy(item => item.Reason, StringComparer.Ordinal)
            .ToArray();
        // Only the first non-blank failure text is reported, even if several models carry one.
        var failure = infos.Select(engine => engine.Failure).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        // Eigen engine geweigerd voor het geopende deel: het model is via xBIM gelopen.
        if (failure is not null && own == 0)
            return ($"eigen engine niet gebruikt, alles via xBIM",
                "De eigen geometrie-engine kon dit model niet verwerken (" + failure
                + "); het hele model is met xBIM omgezet, zoals tot en met 0.5.124.");
        // The headline names only the most frequent reason, and only when xBIM handled at least
        // one element.
        var label = $"eigen engine {own:N0}, xBIM {xbim:N0}";
        if (xbim > 0 && reasons.Length > 0) label += " (" + reasons[0].Reason + ")";
        var detail = $"Eigen geometrie-engine: {own:N0} elementen met sparingen zelf gesneden, " +
                     $"{xbim:N0} door xBIM";
        if (reasons.Length > 0)
            detail += ". Door xBIM: " + string.Join("; ", reasons.Select(
                item => $"{item.Reason} ({item.Count:N0})"));
        // These part counts are appended only when nonzero, and the final detail string always
        // ends with a period.
        var withoutXbim = infos.Sum(engine => engine.PartsWithoutXbimInstance);
        var extraXbim = infos.Sum(engine => engine.ExtraXbimParts);
        if (withoutXbim > 0)
            detail += $". {withoutXbim:N0} vormdelen zonder xBIM-stijl (standaardkleur van het type)";
        if (extraXbim > 0)
            detail += $". {extraXbim:N0} vormdelen die alleen xBIM kende, ongesneden getekend";
        // A failure combined with a nonzero own count means only part of the models fell back to
        // xBIM.
        if (failure is not null)
            detail += ". Een deel van de modellen ging via xBIM: " + failure;
        return (label, detail + ".");
    }

    static string? BuildDisplayNote(IEnumerable<SubModel> models)
    {
        // Blank notes are dropped and duplicates removed ordinally. The rest are joined with
        // single spaces, or null is returned when none remain.
        var notes = models.SelectMany(model => model.DisplayNotes)
            .Where(note => !string.IsNullOrWhiteSpace(note))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return notes.Length == 0 ? null : string.Join(" ", notes);
    }

    /// <summary>
    /// Laadt of zet een IFC-bestand om naar een GALNETRA-artifact en toont de voortgang.
    /// </summary>
    Task<ConverterProcessService.GalnetraArtifact> LoadIfcArtifactForNativeAsync(
        string path, int index, int total, bool ownEngine,
        CancellationToken cancellationToken,
        Action<ConverterProcessService.ProgressUpdate>? batchProgress = null,
        ConverterProcessService.CacheProbe? cacheProbe = null)
    {
        // Progress<T> posts each callback to the synchronization context captured here, so the
        // controls below are updated on the thread that called this method. When batchProgress is
        // given, it receives every update and the window status is left untouched.
        var progress = new Progress<ConverterProcessService.ProgressUpdate>(p =>
        {
            if (batchProgress is not null)
            {
                batchProgress(p);
                return;
            }
            // The prefix appears only in multi-file loads; for example, index 0 with total 3 gives
            // "model 1/3: ".
            var prefix = total > 1 ? $"model {index + 1}/{total}: " : "";
            SetSessionStatus(prefix + p.Message, false);
            if (modeHint is not null)
                modeHint.Text = prefix + p.Message;
            // De rustige levende statuszin spreekt alleen over werkelijke omzetting.
            if (modelStatus is not null && !p.IsCacheHit)
                modelStatus.Text = $"Modelstatus: {prefix}{p.Percent}% - {p.Message}";
        });
        // The cacheProbe is passed straight through to the converter; this method adds only the
        // progress routing.
        return _converter.LoadOrConvertArtifactAsync(
            path, ownEngine, progress, cancellationToken, cacheProbe);
    }

    void ApplyNativeSession(bool resetFederationOrigin, bool carryUserMarksAcrossReset = false)
    {
        // The cached display names are cleared before the model set is replaced.
        _displayNames = null;
        // The payloads of all sources are flattened in source order and applied together, so the
        // viewer always receives the complete session rather than just the newest source.
        native.ApplyRuntimeModels(
            _nativeSources.SelectMany(s => s.Models).ToArray(),
            resetFederationOrigin,
            carryUserMarksAcrossReset);
        // Once any source is open, the open button switches to adding a model, and saving is
        // possible only while at least one source is open.
        if (btnOpenIfc is not null)
            btnOpenIfc.Content = _nativeSources.Count == 0
                ? "Open IFC-bestand"
                : "Model toevoegen";
        if (btnSave is not null)
            btnSave.IsEnabled = _nativeSources.Count > 0;
        RefreshViewerToolSources();
    }

    void UpdateNativeSaveName()
    {
        // A save name is only suggested when exactly one source is open and it was itself a GALNETRA or
        // Brivato file.
        _nativeSaveName = _nativeSources.Count == 1 &&
            (Path.GetExtension(_nativeSources[0].OriginalPath).Equals(".galnetra", StringComparison.OrdinalIgnoreCase) ||
             Path.GetExtension(_nativeSources[0].OriginalPath).Equals(".brivato", StringComparison.OrdinalIgnoreCase))
            ? CleanSavePart(_nativeSources[0].OriginalPath)
            : null;
    }

    /// <summary>
    /// Sources are compared by Id with a linear scan, so queueing the same source twice keeps a
    /// single entry.
    /// </summary>
    void QueueArtifactCleanup(IEnumerable<NativeSessionSource> sources)
    {
        foreach (var source in sources)
            if (_pendingArtifactCleanup.All(candidate => candidate.Id != source.Id))
                _pendingArtifactCleanup.Add(source);
    }

    void SetSessionStatus(
        string? message, bool error = false,
        IReadOnlyList<string>? retryPaths = null, bool warning = false)
    {
        // The note list holds at most one note: it is cleared on every call, and without a list
        // control nothing is recorded, including the retry paths.
        if (modelSessionList is null) return;
        modelSessionList.Children.Clear();
        // The retry paths are copied so later changes to the caller's list do not alter what a
        // retry loads. A null list means no retry button.
        _retryFailedPaths = retryPaths?.ToArray() ?? Array.Empty<string>();
        // A blank message hides the panel; the retry paths were already reset above.
        if (string.IsNullOrWhiteSpace(message))
        {
            modelSessionList.Visibility = Visibility.Collapsed;
            return;
        }
        modelSessionList.Visibility = Visibility.Visible;
        // When both flags are set, the error colours take precedence over the warning colours.
        var background = error ? "#fff3ec"
            : warning ? "#fff8e6" : "#eef4f8";
        var border = error ? "#d79a72"
            : warning ? "#d9b45f" : "#b8c8d6";
        var foreground = error ? "#8a442d"
            : warning ? "#72551c" : "#405568";
        var note = new Border
        {
            Background = Br(background), BorderBrush = Br(border),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 6, 7, 6),
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = message, TextWrapping = TextWrapping.Wrap,
            FontSize = 11, Foreground = Br(foreground)
        });
        if (_retryFailedPaths.Count > 0)
        {
            var retry = new Button
            {
                Content = "Opnieuw proberen",
                Margin = new Thickness(0, 6, 0, 0),
                Padding = new Thickness(7, 3, 7, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // The handler reads _retryFailedPaths when clicked, not when the button is created,
            // and retries with false as the second argument.
            retry.Click += async (_, __) =>
                await LoadNativeSourcesAsync(_retryFailedPaths, false);
            stack.Children.Add(retry);
        }
        note.Child = stack;
        modelSessionList.Children.Add(note);
    }

    /// <summary>
    /// This does nothing for artifacts that are not owned, such as user files read in place. Delete
    /// failures are only traced, so cleanup on an error path never replaces the original exception.
    /// </summary>
    static void DeleteOwnedArtifact(ConverterProcessService.GalnetraArtifact artifact)
    {
        if (!artifact.DeleteWhenSessionEnds) return;
        try
        {
            if (File.Exists(artifact.GalnetraPath)) File.Delete(artifact.GalnetraPath);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Tijdelijk GALNETRA-artifact kon niet worden verwijderd: {artifact.GalnetraPath}: {ex.Message}");
        }
    }

    static void CleanupOwnedArtifacts(IEnumerable<NativeSessionSource> sources)
    {
        // Artifacts shared by several sources are deduplicated by path, ignoring case, so each
        // file is deleted at most once.
        foreach (var artifact in sources.Select(s => s.Artifact).DistinctBy(a => a.GalnetraPath, StringComparer.OrdinalIgnoreCase))
            DeleteOwnedArtifact(artifact);
    }

    /// <summary>
    /// The path is recorded and added to the recent list before the script is injected into the web
    /// view.
    /// </summary>
    async void OpenFileInViewer(string path)
    {
        _currentOpenPath = path;
        var fileName = ModelDisplayName(path);
        AddRecent(path, fileName);
        PushRecentToViewer();
        // JSON serialisation turns the file name into a valid JavaScript string literal, including
        // quotes and backslashes.
        var nameJson = System.Text.Json.JsonSerializer.Serialize(fileName);
        // The script polls for window.openLokaalBestand up to 40 more times at 150 ms intervals,
        // about six seconds in total. Once found, it fetches the model as a blob and passes it on
        // as a File with the serialised name.
        var js = "(function(){var t=0;(function go(){" +
                 "if(window.openLokaalBestand){" +
                 "fetch('https://model.brivato.local/open?t='+Date.now())" +
                 ".then(function(r){return r.blob();})" +
                 ".then(function(b){window.openLokaalBestand(new File([b]," + nameJson + "));})" +
                 ".catch(function(e){console.error(e);});" +
                 "}else if(t++<40){setTimeout(go,150);}})();})();";
        // Script failures are swallowed because this is an async void method, where an escaped
        // exception would not return to any caller.
        try { await web.CoreWebView2.ExecuteScriptAsync(js); } catch { }
    }

    static (Stream Stream, string Name) OpenModelStream(string path)
    {
        // Zip input uses the first ".ifc" entry, otherwise the first entry of any kind, and throws
        // for an empty archive.
        if (Path.GetExtension(path).ToLowerInvariant() is ".ifczip" or ".zip")
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(path);
            var entry = archive.Entries.FirstOrDefault(en => en.FullName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
                ?? archive.Entries.FirstOrDefault()
                ?? throw new InvalidDataException("Geen bestand in het zip-archief.");
            // The entry is copied into memory and rewound so the archive can be disposed before
            // returning. The caller owns the returned stream.
            var ms = new MemoryStream();
            using var entryStream = entry.Open(); entryStream.CopyTo(ms); ms.Position = 0;
            return (ms, entry.Name);
        }
        // Non-zip files are read completely into memory as well.
        return (new MemoryStream(File.ReadAllBytes(path)), Path.GetFileName(path));
    }

    static string ModelDisplayName(string path)
    {
        // For zip input, the name of the first ".ifc" entry is shown. A missing entry or an
        // unreadable archive falls back to the archive's own file name without raising an error.
        if (Path.GetExtension(path).ToLowerInvariant() is ".ifczip" or ".zip")
        {
            try
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(path);
                var entry = archive.Entries.FirstOrDefault(en => en.FullName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase));
                if (entry is not null) return entry.Name;
            }
            catch { }
        }
        return Path.GetFileName(path);
    }

    LocalProject? ProjectById(string? id)
        => string.IsNullOrWhiteSpace(id) ? null : _settings.Projects.FirstOrDefault(project => project.Id == id);

    IReadOnlyList<string> CurrentSourcePaths()
        => _nativeSources.Select(source => source.OriginalPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    void RefreshProjectChrome()
    {
        var selected = ProjectById(_activeProjectId);
        // An active id whose project no longer exists is cleared both in memory and in the
        // settings object. It is not saved here.
        if (_activeProjectId is not null && selected is null)
        {
            _activeProjectId = null;
            _settings.ActiveProjectId = null;
        }
        // With no active project, the session is labelled "Sessie 1".
        if (sessionNameText is not null) sessionNameText.Text = selected?.Name ?? "Sessie 1";
        if (btnProjectHome is not null)
            btnProjectHome.ToolTip = selected is null
                ? "Lokale projecten openen"
                : "Projecten openen · actief: " + selected.Name;
    }

    void OpenProjects_Click(object sender, RoutedEventArgs e)
    {
        // Open popups are closed and any old notice is cleared before the project surface is shown
        // with the list refreshed.
        recentPopup.IsOpen = false;
        displayOptionsPopup.IsOpen = false;
        SetProjectNotice(null);
        RefreshProjectsUi();
        projectSurface.Visibility = Visibility.Visible;
        projectSearch.Focus();
    }

    void CloseProjects_Click(object sender, RoutedEventArgs e) => CloseProjects();

    void CloseProjects()
    {
        projectSurface.Visibility = Visibility.Collapsed;
        projectCreatePanel.Visibility = Visibility.Collapsed;
        native?.Focus();
    }

    void ShowNewProject_Click(object sender, RoutedEventArgs e)
    {
        projectCreatePanel.Visibility = Visibility.Visible;
        // The hint states how many sources will be linked, adding the plural suffix for any count
        // other than one.
        projectCreateSessionHint.Text = _nativeSources.Count == 0
            ? "Nog geen model open; het project start leeg en wordt bijgewerkt zodra je modellen opent."
            : $"De huidige sessie met {_nativeSources.Count} bron{(_nativeSources.Count == 1 ? "" : "nen")} wordt aan dit project gekoppeld.";
        projectNameText.Focus();
    }

    void CancelNewProject_Click(object sender, RoutedEventArgs e)
    {
        projectCreatePanel.Visibility = Visibility.Collapsed;
        projectNameText.Text = "";
        projectContextText.Text = "";
    }

    void CreateProject_Click(object sender, RoutedEventArgs e)
    {
        var name = projectNameText.Text.Trim();
        // The name is trimmed, so a name of only spaces is rejected too.
        if (name.Length == 0)
        {
            SetProjectNotice("Vul eerst een projectnaam in.", true);
            projectNameText.Focus();
            return;
        }

        // The previous active id is kept so a failed save can be rolled back.
        var previousId = _activeProjectId;
        // The Id is "p" followed by the first 12 hex characters of a dash-free Guid, 13 characters
        // in all. The model paths are a snapshot of the sources open right now.
        var project = new LocalProject
        {
            Id = "p" + Guid.NewGuid().ToString("N")[..12],
            Name = name,
            Context = string.IsNullOrWhiteSpace(projectContextText.Text) ? "Eigen project" : projectContextText.Text.Trim(),
            ModelPaths = CurrentSourcePaths().ToList(),
            Updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        // The new project goes first in the list and is made active before saving, so the saved
        // settings already include it.
        _settings.Projects.Insert(0, project);
        _activeProjectId = project.Id;
        _settings.ActiveProjectId = project.Id;
        // If saving fails, the insert and both active-id changes are undone, so memory matches
        // what was last stored.
        if (!TrySaveSettings(out var error))
        {
            _settings.Projects.Remove(project);
            _activeProjectId = previousId;
            _settings.ActiveProjectId = previousId;
            SetProjectNotice("Project niet bewaard: " + error, true);
            return;
        }

        projectCreatePanel.Visibility = Visibility.Collapsed;
        projectNameText.Text = "";
        projectContextText.Text = "";
        RefreshProjectChrome();
        RefreshProjectsUi();
        SetProjectNotice(project.ModelPaths.Count == 0
            ? $"Project ‘{project.Name}’ is lokaal gemaakt. Open een model in de viewer om de sessie te vullen."
            : $"Project ‘{project.Name}’ is lokaal gemaakt met {project.ModelPaths.Count} modelbron{(project.ModelPaths.Count == 1 ? "" : "nen")}.");
    }

    /// <summary>
    /// Every change to the search text rebuilds the project list.
    /// </summary>
    void ProjectSearch_Changed(object sender, TextChangedEventArgs e) => RefreshProjectsUi();
}
