/*
 * Runs a scripted end-to-end check of the main window's recent-model popup, project creation,
 * project search, project reopening and saved settings, then writes a screenshot and a JSON
 * summary to an output folder and shuts the application down. Settings are reset first, so the
 * counts checked later do not depend on earlier state. Each step drives the window's own handlers
 * and then reads back controls or the settings file into a boolean, and "ok" holds only when every
 * boolean holds. Any exception is recorded as "error" with ok false, and the summary is still
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LorviTix
{
    public partial class MainWindow : Window
    {
        private async Task RunProjectShellTestAsync(string spec)
        {
            // The spec is split at its last '|', so "a.ifc|D:\out" gives model "a.ifc" and output
            // "D:\out"; with no '|' the whole spec is the model path and the default folder is
            // used.
            var separator = spec.LastIndexOf('|');
            var modelPath = separator >= 0 ? spec[..separator] : spec;
            var outputDir = separator >= 0 ? spec[(separator + 1)..] : @"C:\temp\project-shell";
            // The folder is created before the try block so the summary can still be written when
            // a later step throws.
            Directory.CreateDirectory(outputDir);
            var log = new Dictionary<string, object?>();
            try
            {
                if (!File.Exists(modelPath))
                    throw new FileNotFoundException("Shelltestmodel ontbreekt.", modelPath);

                // Fresh default settings are saved straight away, so the later checks for one
                // project and one recent entry count only what this run adds.
                _settings = new AppSettings();
                _activeProjectId = null;
                if (!TrySaveSettings(out var saveError)) throw new IOException(saveError);
                RefreshProjectChrome();
                StartNativeShell();

                // This path names a recent entry whose file the test itself never creates, so
                // opening it should fail.
                var missingPath = Path.Combine(outputDir, "verdwenen-model.ifc");
                AddRecent(modelPath, "Recent testmodel");
                AddRecent(missingPath, "Verdwenen testmodel");
                RefreshRecentUi();
                recentPopup.IsOpen = true;
                // Awaiting an empty dispatcher call at Loaded priority lets the opened popup build
                // and lay out its rows before they are counted.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                var recentPopupWorks = recentPopup.IsOpen
                    && recentRowsPanel.Children.Count == 2
                    && recentEmptyPanel.Visibility == Visibility.Collapsed;
                recentPopup.IsOpen = false;
                var validRecent = _settings.Recent.First(item => string.Equals(item.Path, modelPath, StringComparison.OrdinalIgnoreCase));
                var recentLoaded = await OpenRecentItemAsync(validRecent, false);
                var missingRecent = _settings.Recent.First(item => string.Equals(item.Path, missingPath, StringComparison.OrdinalIgnoreCase));
                var missingLoaded = await OpenRecentItemAsync(missingRecent, false);
                // The entry counts as removed only if opening it failed and no recent item with
                // that path remains, compared case-insensitively.
                var missingRemoved = !missingLoaded
                    && _settings.Recent.All(item => !string.Equals(item.Path, missingPath, StringComparison.OrdinalIgnoreCase));

                OpenProjects_Click(this, new RoutedEventArgs());
                projectNameText.Text = "Shelltest project";
                projectContextText.Text = "Rotterdam · lokaal";
                CreateProject_Click(this, new RoutedEventArgs());
                // Single throws unless exactly one project exists, and that exception ends up in
                // the catch block as the recorded error.
                var project = _settings.Projects.Single();
                // The new project must hold just the model opened earlier, compared by full path,
                // and the session title must show the project name.
                var projectCreated = project.Name == "Shelltest project"
                    && project.ModelPaths.Count == 1
                    && string.Equals(project.ModelPaths[0], Path.GetFullPath(modelPath), StringComparison.OrdinalIgnoreCase)
                    && sessionNameText.Text == project.Name;

                projectSearch.Text = "bestaat beslist niet";
                // Background priority lets the search filter rebuild the rows before they are
                // read.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                var noResultsVisible = projectRowsPanel.Children.Count == 0
                    && projectEmptyPanel.Visibility == Visibility.Visible
                    && projectEmptyTitle.Text == "Geen projecten gevonden";
                projectSearch.Text = "Rotterdam";
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                var searchFindsProject = projectRowsPanel.Children.Count == 1
                    && projectEmptyPanel.Visibility == Visibility.Collapsed;
                projectSearch.Text = "";
                var projectReopened = await OpenProjectAsync(project, false);

                OpenProjects_Click(this, new RoutedEventArgs());
                // The delay gives the projects surface time to appear before layout and capture;
                // the size is clamped to at least 1 pixel because RenderTargetBitmap needs
                // positive dimensions.
                await Task.Delay(350);
                UpdateLayout();
                var screenshotPath = Path.Combine(outputDir, "projects.png");
                var width = Math.Max(1, (int)Math.Round(ActualWidth));
                var height = Math.Max(1, (int)Math.Round(ActualHeight));
                var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(this);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(screenshotPath))
                    encoder.Save(stream);

                var escapeClosed = HandleEscape() && projectSurface.Visibility == Visibility.Collapsed;
                // The settings are read back from disk, and a null result becomes empty settings,
                // so the checks fail instead of throwing.
                var persisted = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
                // Exactly one recent entry is expected because the missing model's entry was
                // removed.
                var persistenceWorks = persisted.Projects.Count == 1
                    && persisted.Recent.Count == 1
                    && persisted.ActiveProjectId == project.Id;
                // Passes only when the default settings path does not lie under the application's
                // base directory.
                var settingsOutsideInstall = !Path.GetFullPath(DefaultSettingsPath).StartsWith(
                    Path.GetFullPath(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase);
                // Each brand mark needs geometry whose bounds have a positive width and height.
                var brandMarksReady = mainBrandMark.Data?.Bounds is { Width: > 0, Height: > 0 }
                    && projectBrandMark.Data?.Bounds is { Width: > 0, Height: > 0 };
                var brandTypographyCrisp = TextOptions.GetTextFormattingMode(viewerBrandName) == TextFormattingMode.Display
                    && TextOptions.GetTextFormattingMode(projectBrandName) == TextFormattingMode.Display
                    && TextOptions.GetTextRenderingMode(viewerBrandName) == TextRenderingMode.ClearType
                    && TextOptions.GetTextRenderingMode(projectBrandName) == TextRenderingMode.ClearType;
                var ok = recentPopupWorks && recentLoaded && missingRemoved && projectCreated
                    && noResultsVisible && searchFindsProject && projectReopened
                    && escapeClosed && persistenceWorks && settingsOutsideInstall
                    && brandMarksReady && brandTypographyCrisp && File.Exists(screenshotPath);

                log["ok"] = ok;
                log["recentPopupWorks"] = recentPopupWorks;
                log["recentLoadedRealModel"] = recentLoaded;
                log["missingRecentRemoved"] = missingRemoved;
                log["projectCreatedWithCurrentSession"] = projectCreated;
                log["searchFindsProject"] = searchFindsProject;
                log["noResultsVisible"] = noResultsVisible;
                log["projectReopened"] = projectReopened;
                log["escapeClosesProjects"] = escapeClosed;
                log["persistenceWorks"] = persistenceWorks;
                log["settingsOutsideInstall"] = settingsOutsideInstall;
                log["brandMarksReady"] = brandMarksReady;
                log["brandTypographyCrisp"] = brandTypographyCrisp;
                log["screenshot"] = screenshotPath;
                log["settingsPath"] = SettingsPath;
            }
            catch (Exception ex)
            {
                log["ok"] = false;
                log["error"] = ex.ToString();
            }
            // The summary is written on both the success path and the failure path.
            var summaryPath = Path.Combine(outputDir, "project-shell.json");
            var json = JsonSerializer.Serialize(log, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(summaryPath, json);
            // The application shuts down whatever the outcome, and only after the summary file has
            // been written.
            Application.Current.Shutdown();
        }
    }
}
