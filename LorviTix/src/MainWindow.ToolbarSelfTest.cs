/*
 * Self-test runs for the main window, each started from a spec or output folder, driving the real
 * UI and writing a JSON verdict before shutting the application down. The toolbar test lays out
 * the window at a fixed size, checks buttons, groups, icons, menus, click behaviour and keyboard
 * shortcuts, and saves screenshots. The recent-files test registers one model in the recent index,
 * reads the record back and then puts the earlier index back. The render test loads a model into
 * the native viewer and polls on a dispatcher timer until it can capture a frame, starting staged
 * regressions while it waits.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using OpenTK.Mathematics;
using Window = System.Windows.Window;
using ShellTask = System.Threading.Tasks.Task;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using FileDialog = Microsoft.Win32.OpenFileDialog;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using DragDrop = System.Windows.DragDrop;
using FrameworkElement = System.Windows.FrameworkElement;
using FontFamily = System.Windows.Media.FontFamily;
using WinControls = System.Windows.Controls;
namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fixes the window at 1360×860 so the layout limits below are measured at a known width. Every
    /// check is computed first and then written into toolbar.json under its own key. Any exception,
    /// such as a failed cast when a button's content is not the expected StackPanel, makes the run
    /// record ok=false with the error text. The JSON is written and the application shuts down in
    /// both cases.
    /// </summary>
    private async ShellTask RunToolbarTestAsync(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var log = new JsonObject();
        try
        {
            WindowState = System.Windows.WindowState.Normal;
            Width = 1360;
            Height = 860;
            // Waits for a Render-priority dispatcher pass, then a short delay and a final
            // UpdateLayout, so that ActualWidth, ActualHeight and screen positions read below
            // reflect the new size.
            await Dispatcher.InvokeAsync(UpdateLayout, System.Windows.Threading.DispatcherPriority.Render);
            await ShellTask.Delay(120);
            UpdateLayout();
            var buttons = new List<WinControls.Button>();
            CollectToolbarButtons(topToolbarButtons, buttons);
            // Sorts by on-screen X rather than tree order, so the order check follows what the
            // user sees. Two buttons swapped visually fail the check even if the markup order is
            // right.
            var ordered = buttons.OrderBy(button => button.PointToScreen(new Point(0, 0)).X).ToArray();
            var expectedLabels = new[]
            {
                "Doorsnede", "Meten", "Clashcheck", "Aanzicht", "Verdiepingen", "Weergave", "Locatie", "Opmerkingen", "Controleren", "Delen"
            };
            var expectedButtons = new[]
            {
                btnTbSection, btnTbMeasure, btnTbClash, btnTbViews, btnTbStoreys, btnDisplayOptions, btnTbLocation,
                btnTbBcf, btnTbCheck, btnTbShare
            };
            var labels = ordered.Select(button => ButtonText(button)).ToArray();
            // Passes only if there are exactly ten buttons, their texts match the label list in
            // order, they are the expected field instances in the same order, and each one is both
            // set Visible and actually visible.
            var tenButtonsInOrder = ordered.Length == 10
                && labels.SequenceEqual(expectedLabels)
                && ordered.SequenceEqual(expectedButtons)
                && ordered.All(button => button.Visibility == Visibility.Visible && button.IsVisible);
            // A button counts as having a dropdown when any TextBlock inside its StackPanel
            // content is exactly the ▾ character. The resulting label list must equal the expected
            // subset in toolbar order.
            var withChevron = ordered.Where(button => ((WinControls.StackPanel)button.Content).Children.OfType<TextBlock>().Any(child => child.Text == "▾")).Select(button => ButtonText(button)).ToArray();
            var expectedContract = new[] { "Doorsnede", "Meten", "Aanzicht", "Verdiepingen", "Weergave", "Locatie", "Controleren" };
            var chevronContract = withChevron.SequenceEqual(expectedContract);
            // Treats the first child of each button's StackPanel as its icon glyph.
            var icons = ordered.Select(button => ((TextBlock)((WinControls.StackPanel)button.Content).Children[0]).Text).ToArray();
            // Icons must be non-empty and pairwise distinct under ordinal comparison. The views
            // and location buttons must also show the exact glyphs of the ico_view and ico_pin
            // resources.
            var iconsDistinct = icons.All(icon => icon.Length > 0) && icons.Distinct(StringComparer.Ordinal).Count() == icons.Length
                && ((TextBlock)((WinControls.StackPanel)btnTbViews.Content).Children[0]).Text == FindResource("ico_view").ToString()
                && ((TextBlock)((WinControls.StackPanel)btnTbLocation.Content).Children[0]).Text == FindResource("ico_pin").ToString();
            var groups = new[] { toolbarGroupReview, toolbarGroupView, toolbarGroupInfo };
            var groupLabels = new[] { toolbarGroupReviewLabel.Text, toolbarGroupViewLabel.Text, toolbarGroupInfoLabel.Text };
            // Checks that each button sits inside the group container it belongs to: three in the
            // first group, four in the second and three in the third.
            var mapping = IsDescendantOf(btnTbSection, toolbarGroupReview) && IsDescendantOf(btnTbMeasure, toolbarGroupReview)
                && IsDescendantOf(btnTbClash, toolbarGroupReview) && IsDescendantOf(btnTbViews, toolbarGroupView)
                && IsDescendantOf(btnTbStoreys, toolbarGroupView) && IsDescendantOf(btnDisplayOptions, toolbarGroupView)
                && IsDescendantOf(btnTbLocation, toolbarGroupView) && IsDescendantOf(btnTbBcf, toolbarGroupInfo)
                && IsDescendantOf(btnTbCheck, toolbarGroupInfo) && IsDescendantOf(btnTbShare, toolbarGroupInfo);
            var groupOrder = groups.Select(group => group.PointToScreen(new Point(0, 0)).X).ToArray();
            // Zip pairs each group's left edge with the next one and requires a strict increase.
            // For example, X values 10, 400, 800 give the pairs (10,400) and (400,800), both true.
            // Equal or reversed positions fail.
            var orderedGroups = groupOrder.Zip(groupOrder.Skip(1), (left, right) => right > left).All(ok => ok);
            var labelContract = groupLabels.SequenceEqual(new[] { "ONDERZOEK", "BEELD", "INFORMATIE" });
            var maxButtonHeight = ordered.Max(button => button.ActualHeight);
            var tooltipContract = ordered.All(button => !string.IsNullOrWhiteSpace(button.ToolTip?.ToString()));
            // The header must be at most 58 units tall and buttons at most 40. The scroller may
            // have at most half a unit of scrollable width, which allows for rounding while still
            // failing if the toolbar overflows at 1360 wide.
            var layoutContract = topToolbarHeader.ActualHeight <= 58
                && maxButtonHeight <= 40
                && topToolbarScroll.ScrollableWidth <= .5;
            // Builds a fresh measure menu and expects two disabled entries, each with a non-empty
            // tooltip. The second entry's header carries the current point count, which must be
            // zero here. The string casts on ToolTip throw if a tooltip is not a string, and that
            // lands in the catch.
            var measureItems = BuildMeasureMenu().Items.OfType<WinControls.MenuItem>().ToArray();
            bool measureMenu = measureItems.Length == 2
                && Equals(measureItems[0].Header, "Afstand meten") && measureItems[0].InputGestureText == "M"
                && measureItems[0].Tag is ReviewCommand toggleMeasure && toggleMeasure == ReviewCommand.ToggleMeasure
                && !measureItems[0].IsEnabled && ((string)measureItems[0].ToolTip!).Length > 0
                && Equals(measureItems[1].Header, "Meetpunten wissen (0)")
                && measureItems[1].Tag is ReviewCommand clearMeasure && clearMeasure == ReviewCommand.ClearMeasure
                && !measureItems[1].IsEnabled && ((string)measureItems[1].ToolTip!).Length > 0;
            var viewItems = BuildViewsMenu().Items.OfType<WinControls.MenuItem>().ToArray();
            // Expects nine entries: fit (Home), six fixed view directions in the listed order,
            // then the projection toggle and a final perspective entry. Only the first entry's
            // enabled state and tooltip are checked.
            bool viewsMenu = viewItems.Length == 9
                && Equals(viewItems[0].Header, "In beeld") && viewItems[0].InputGestureText == "Home"
                && viewItems[0].Tag is ReviewCommand fit && fit == ReviewCommand.Fit
                && !viewItems[0].IsEnabled && ((string)viewItems[0].ToolTip!).Length > 0
                && viewItems.Skip(1).Take(6).Select(item => item.Header as string).SequenceEqual(new[]
                {
                    "Voor", "Achter", "Links", "Rechts", "Boven", "Onder"
                })
                && Equals(viewItems[7].Header, "Orthografisch")
                && viewItems[7].Tag is ReviewCommand projection && projection == ReviewCommand.ToggleProjection
                && Equals(viewItems[8].Header, "Perspectief");
            var locationItems = BuildLocationMenu().Items.OfType<WinControls.MenuItem>().ToArray();
            // Both location entries must be enabled and carry the string tags sun and coordinates.
            bool locationEntries = locationItems.Length == 2
                && Equals(locationItems[0].Header, "Zon en schaduw") && Equals(locationItems[0].Tag, "sun")
                && locationItems[0].IsEnabled
                && Equals(locationItems[1].Header, "Coördinaten") && Equals(locationItems[1].Tag, "coordinates")
                && locationItems[1].IsEnabled;
            // Clicks the sun entry and reads the result from a newly built menu. Each
            // BuildLocationMenu call creates new items, so IsChecked there shows the state at
            // build time.
            locationItems[0].RaiseEvent(new RoutedEventArgs(WinControls.MenuItem.ClickEvent));
            var sunOpened = sunPanel.Visibility == Visibility.Visible && Equals(btnTbLocation.Tag, "on")
                && BuildLocationMenu().Items.OfType<WinControls.MenuItem>().ElementAt(0).IsChecked;
            // Clicks the sun entry again so the panel closes and the location button's Tag returns
            // to null before the coordinates entry is tried. Without this, the coordinates check
            // would start with a panel already open.
            BuildLocationMenu().Items.OfType<WinControls.MenuItem>().ElementAt(0).RaiseEvent(new RoutedEventArgs(WinControls.MenuItem.ClickEvent));
            var sunClosed = sunPanel.Visibility != Visibility.Visible && btnTbLocation.Tag is null;
            // Same open-then-close pair for the coordinates panel. Each click uses a freshly built
            // item, not the one clicked before.
            BuildLocationMenu().Items.OfType<WinControls.MenuItem>().ElementAt(1).RaiseEvent(new RoutedEventArgs(WinControls.MenuItem.ClickEvent));
            var coordinatesOpened = coordinatesPanel.Visibility == Visibility.Visible && Equals(btnTbLocation.Tag, "on");
            BuildLocationMenu().Items.OfType<WinControls.MenuItem>().ElementAt(1).RaiseEvent(new RoutedEventArgs(WinControls.MenuItem.ClickEvent));
            var coordinatesClosed = coordinatesPanel.Visibility != Visibility.Visible && btnTbLocation.Tag is null;
            var locationMenu = locationEntries && sunOpened && sunClosed && coordinatesOpened && coordinatesClosed;
            var checkItems = BuildCheckMenu().Items.OfType<WinControls.MenuItem>().ToArray();
            // The expected count depends on the build: two entries with analysis tools, one
            // without. The first entry must be disabled, its tooltip must contain the fixed prompt
            // text, and that tooltip must also show while the entry is disabled.
            bool checkEntries = checkItems.Length == (ViewerBuild.HasAnalysisTools ? 2 : 1)
                && Equals(checkItems[0].Header, "Parametercontrole") && Equals(checkItems[0].Tag, "parameters")
                && !checkItems[0].IsEnabled && ((string)checkItems[0].ToolTip!).Contains("Open eerst", StringComparison.Ordinal)
                && ToolTipService.GetShowOnDisabled(checkItems[0]);
            // Defaults to true when the build has no analysis tools, so checkMenu then depends
            // only on checkEntries.
            var analysisToolsMenu = !ViewerBuild.HasAnalysisTools;
            if (ViewerBuild.HasAnalysisTools)
            {
                // The analysis-tools entry is opened and then closed through a rebuilt menu, the
                // same toggle pattern as the location panels. Success requires the panel to become
                // visible with the check button tagged on, then hidden with the Tag back to null.
                var analysisToolsAction = Equals(checkItems[1].Header, "Analysetools") && Equals(checkItems[1].Tag, "tools") && checkItems[1].IsEnabled;
                checkItems[1].RaiseEvent(new RoutedEventArgs(WinControls.MenuItem.ClickEvent));
                var analysisToolsOpened = viewerToolsPanel.Visibility == Visibility.Visible && Equals(btnTbCheck.Tag, "on");
                BuildCheckMenu().Items.OfType<WinControls.MenuItem>().ElementAt(1).RaiseEvent(new RoutedEventArgs(WinControls.MenuItem.ClickEvent));
                var analysisToolsClosed = viewerToolsPanel.Visibility != Visibility.Visible && btnTbCheck.Tag is null;
                analysisToolsMenu = analysisToolsAction && analysisToolsOpened && analysisToolsClosed;
            }
            var checkMenu = checkEntries && analysisToolsMenu;
            var opened = new JsonObject();
            var toolbarClicksOpenMenus = true;
            var menuScreenshot = Path.Combine(outDir, "toolbar-menu-meten.png");
            // Clicks each dropdown button in turn and records per button, keyed by its text,
            // whether the popup is open, placed below that exact button and tracked in
            // _openToolbarMenu. Only the measure menu is captured to an image, and each menu is
            // closed before the next click.
            foreach (var button in new[] { btnTbMeasure, btnTbViews, btnTbLocation, btnTbCheck })
            {
                button.RaiseEvent(new RoutedEventArgs(WinControls.Button.ClickEvent));
                // Yields until Loaded priority so the click handler's popup has opened before
                // _openToolbarMenu is read.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                var menu = _openToolbarMenu;
                var ok = menu is not null && menu.IsOpen && ReferenceEquals(menu.PlacementTarget, button) && menu.Placement == System.Windows.Controls.Primitives.PlacementMode.Bottom;
                if (ok && ReferenceEquals(button, btnTbMeasure)) CaptureElement(menu!, menuScreenshot);
                if (menu is not null) menu.IsOpen = false;
                opened[ButtonText(button)] = ok;
                toolbarClicksOpenMenus &= ok;
            }
            // Polls up to 80 times at 25 ms, about two seconds, for the last menu's close to clear
            // _openToolbarMenu. menusClosed is false if it is still set after that.
            for (var i = 0; i < 80 && _openToolbarMenu is not null; i++) await ShellTask.Delay(25);
            var menusClosed = _openToolbarMenu is null;
            // Each key and modifier pair must still resolve to the listed action with no extra
            // context. O alone and Ctrl+O must resolve to different actions, and Space with and
            // without Shift likewise.
            var shortcutsUnchanged = new (Key Key, ModifierKeys Modifiers, ShortcutAction Expected)[]
            {
                (Key.I, ModifierKeys.None, ShortcutAction.ToggleIsolate),
                (Key.Space, ModifierKeys.None, ShortcutAction.HideSelection),
                (Key.Space, ModifierKeys.Shift, ShortcutAction.ShowAll),
                (Key.Home, ModifierKeys.None, ShortcutAction.Fit),
                (Key.M, ModifierKeys.None, ShortcutAction.ToggleMeasure),
                (Key.C, ModifierKeys.None, ShortcutAction.ToggleSection),
                (Key.O, ModifierKeys.None, ShortcutAction.ToggleProjection),
                (Key.F1, ModifierKeys.None, ShortcutAction.Help),
                (Key.Z, ModifierKeys.Control, ShortcutAction.Undo),
                (Key.O, ModifierKeys.Control, ShortcutAction.Open)
            }.All(entry => ResolveShortcut(entry.Key, entry.Modifiers, null) == entry.Expected);
            // Sizes the bitmap in physical pixels. For example, at 150% scaling a 1360-wide window
            // gives 2040 pixels at 144 DPI. Math.Max keeps the size at least 1, because
            // RenderTargetBitmap does not accept a zero pixel size.
            var dpi = VisualTreeHelper.GetDpi(this);
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                Math.Max(1, (int)(ActualWidth * dpi.DpiScaleX)), Math.Max(1, (int)(ActualHeight * dpi.DpiScaleY)),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.Combine(outDir, "toolbar-window.png"))) encoder.Save(stream);
            // The overall verdict is the AND of every contract. The individual flags and measured
            // values below let a failing run show which contract broke.
            log["ok"] = tenButtonsInOrder && chevronContract && iconsDistinct && mapping && orderedGroups && tooltipContract
                && labelContract && layoutContract && measureMenu && viewsMenu && locationMenu
                && checkMenu && toolbarClicksOpenMenus && menusClosed && shortcutsUnchanged;
            log["toolbarButtonCount"] = ordered.Length;
            log["toolbarButtons"] = new JsonArray(labels.Select(label => (JsonNode)label).ToArray());
            log["tenButtonsInOrder"] = tenButtonsInOrder;
            log["buttonsWithMenuChevron"] = string.Join(", ", withChevron);
            log["chevronContract"] = chevronContract;
            log["iconsDistinct"] = iconsDistinct;
            log["groupCount"] = groups.Length;
            log["groups"] = new JsonArray(groupLabels.Select(label => (JsonNode)label).ToArray());
            log["mapping"] = mapping;
            log["groupOrder"] = orderedGroups;
            log["tooltips"] = tooltipContract;
            log["measureMenu"] = measureMenu;
            log["measureMenuItems"] = string.Join(" | ", measureItems.Select(item => $"{item.Header} [{item.InputGestureText}]"));
            log["viewsMenu"] = viewsMenu;
            log["viewsMenuItems"] = string.Join(" | ", viewItems.Select(item => item.Header as string));
            log["locationMenu"] = locationMenu;
            log["checkMenu"] = checkMenu;
            // For each check entry, records its header and either aan when enabled or uit with its
            // tooltip, which is the reason shown for the disabled state.
            log["checkMenuItems"] = string.Join(" | ", checkItems.Select(item => $"{item.Header} ({(item.IsEnabled ? "aan" : "uit: " + ((string)item.ToolTip!))})"));
            log["toolbarClicksOpenMenus"] = opened;
            log["menusClosed"] = menusClosed;
            log["shortcutsUnchanged"] = shortcutsUnchanged;
            log["headerHeight"] = topToolbarHeader.ActualHeight;
            log["maxButtonHeight"] = maxButtonHeight;
            log["scrollableWidthAt1360"] = topToolbarScroll.ScrollableWidth;
            log["windowWidth"] = ActualWidth;
            log["screenshot"] = Path.Combine(outDir, "toolbar-window.png");
            log["menuScreenshot"] = menuScreenshot;
        }
        catch (Exception e)
        {
            log["ok"] = false;
            log["error"] = e.ToString();
        }
        var file = Path.Combine(outDir, "toolbar.json");
        var logJson = log.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(file, logJson);
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Spec is "modelPath|outDir", and the output folder defaults to a test subfolder of the recent
    /// directory. The test registers the model in the recent index, reads the matching record back
    /// from disk, then restores the index to its earlier contents, or deletes it if none existed.
    /// Results go to recent-persistence.json and the application shuts down.
    /// </summary>
    private async ShellTask RunRecentPersistenceTestAsync(string spec)
    {
        var parts = spec.Split('|');
        var path = parts[0];
        var outDir = parts.Length > 1 ? parts[1] : Path.Combine(RecentDirectory, "test");
        Directory.CreateDirectory(outDir);
        var log = new JsonObject { ["src"] = path, ["recentFile"] = RecentIndexPath };
        try
        {
            // Snapshots the current index so the test can put it back afterwards and leave the
            // user's recent list as it was.
            var previousEntries = File.Exists(RecentIndexPath)
                ? JsonNode.Parse(await File.ReadAllTextAsync(RecentIndexPath))
                : null;
            log["previousRecentFileExisted"] = File.Exists(RecentIndexPath);
            LoadRecentIfPresent(path);
            log["afterLoad"] = RecentIndexPath;

            var bytes = NativeIfcService.LoadOrConvert(path);
            // For an .xkt source, the recent entry is named with an .ifc extension and the same
            // bytes are also passed as the XKT payload. Other sources pass null for that payload.
            var isXkt = path.EndsWith(".xkt", StringComparison.OrdinalIgnoreCase);
            var recentName = isXkt ? Path.ChangeExtension(Path.GetFileName(path), ".ifc") : Path.GetFileName(path);
            RememberModel(path, recentName, bytes, isXkt ? bytes : null, false);

            await Task.Delay(150);
            // Looks for the entry whose originalPath matches the source case-insensitively, or
            // failing that one with the same file name. A missing or unparsable index throws here
            // and ends in the catch with ok=false.
            var reloaded = JsonNode.Parse(await File.ReadAllTextAsync(RecentIndexPath))!.AsArray()
                .OfType<JsonObject>()
                .FirstOrDefault(entry =>
                    string.Equals(JsonString(entry, "originalPath"), path, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileName(JsonString(entry, "originalPath")), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
            log["recentRecord"] = reloaded;
            // Restores the snapshot, or deletes the index if none existed before, before the
            // verdict is computed. The record was already copied into the log, so restoring does
            // not affect it.
            if (previousEntries is not null)
                await File.WriteAllTextAsync(RecentIndexPath, previousEntries.ToJsonString(), System.Text.Encoding.UTF8);
            else
                File.Delete(RecentIndexPath);
            log["restoredExistingRecentState"] = true;
            // The record must exist, must contain a missingReason property whose value is null,
            // and must point at an original file that exists. Each cached IFC or XKT path must be
            // blank or name an existing file. A record with no missingReason key fails, because
            // TryGetPropertyValue returns false.
            log["ok"] = reloaded is not null
                && reloaded.TryGetPropertyValue("missingReason", out var missingReason) && missingReason is null
                && File.Exists(JsonString(reloaded, "originalPath"))
                && (string.IsNullOrWhiteSpace(JsonString(reloaded, "cachedIfcPath")) || File.Exists(JsonString(reloaded, "cachedIfcPath")))
                && (string.IsNullOrWhiteSpace(JsonString(reloaded, "cachedXktPath")) || File.Exists(JsonString(reloaded, "cachedXktPath")));
        }
        catch (Exception e)
        {
            log["ok"] = false;
            log["error"] = e.ToString();
        }
        await File.WriteAllTextAsync(Path.Combine(outDir, "recent-persistence.json"), log.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>Headless render run: loads the model into the native viewer, waits for it, captures a frame
    /// to outDir and writes gateu.json.</summary>
    private void RunRenderCaptureTest(string spec)
    {
        var parts = spec.Split('|');
        var src = parts[0];
        var outDir = parts.Length > 1 ? parts[1] : @"C:\temp\gateu";
        Directory.CreateDirectory(outDir);
        // Hides the web view and shows the native viewer so the capture comes from the native
        // renderer.
        web.Visibility = Visibility.Collapsed; native.Visibility = Visibility.Visible;
        var log = new JsonObject { ["src"] = src };
        try
        {
            var ext = Path.GetExtension(src).ToLowerInvariant();
            // .ifc and .ifczip sources go through the native loader or converter, and every other
            // extension is read as raw bytes. A load failure writes gateu.json with the error and
            // shuts down at once.
            var bytes = ext is ".ifc" or ".ifczip" ? NativeIfcService.LoadOrConvert(src) : File.ReadAllBytes(src);
            native.OpenBytes(bytes, Path.GetFileNameWithoutExtension(src));
        }
        catch (Exception e) { log["ok"] = false; log["error"] = e.ToString(); File.WriteAllText(Path.Combine(outDir, "gateu.json"), log.ToJsonString()); System.Windows.Application.Current.Shutdown(); return; }
        // tries counts timer ticks within the current phase. phase 0 means waiting for a model,
        // and phase 1 means the capture has started.
        int tries = 0, phase = 0;
        bool displayOptionsOpenedFromToolbar = false;
        bool displayOptionsActiveState = false;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += async (_, _) =>
        {
            tries++;
            // Captures only once the viewer reports it is ready and holds at least one model
            // element. phase is set to 1 before the first await, so later ticks that arrive during
            // the capture do not start a second one.
            if (phase == 0 && (native.Model?.Count ?? 0) > 0 && native.IsReady)
            {
                phase = 1; tries = 0; log["phase"] = "captured-frame";
                try
                {
                    // Bounds the frame grab with a scaled timeout. A cancellation becomes a failed
                    // frame with a fixed error code instead of an exception, so the JSON is still
                    // written.
                    using var grab = new CancellationTokenSource(CiTiming.ScaleMs(10000));
                    NativeViewerTestHooks.CaptureFrame cap;
                    try { cap = await Task.Run(() => native.CaptureFrameForTest(), grab.Token); }
                    catch (OperationCanceledException) { cap = NativeViewerTestHooks.CaptureFrame.Fail("bounded-grab:10s-timeout"); }
                    Array.Clear(HeadlessCaptureFrames.PendingSwapchain);
                    log["ok"] = cap.Ok; log["errorCode"] = cap.ErrorCode; log["errorMessage"] = cap.ErrorMessage;
                    log["outStem"] = Path.Combine(outDir, "gateu");
                    // Pixels are saved only for a successful capture. A failed capture still
                    // records its error code and message in the log.
                    if (cap.Ok && cap.Pixels != null)
                        Screenshots.WriteSnapshot(Path.Combine(outDir, "gateu"), cap.Width, cap.Height, cap.Pixels, writeDiagnosticJson: false);
                } catch (Exception e) { log["ok"] = false; log["error"] = e.ToString(); }
                try
                {
                    var outPath = Path.Combine(outDir, "gateu.json");
                    File.WriteAllText(outPath, log.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                } catch { }
                // The exit code is 1 only when the error code is exactly FATAL. A failed capture
                // with any other code, or no code at all, still exits with 0.
                Environment.ExitCode = (log["errorCode"]?.GetValue<string>() ?? "") == "FATAL" ? 1 : 0;
                System.Windows.Application.Current.Shutdown();
            }
            else if (phase == 0 && tries == 20) OpenDisplayOptionsFromToolbarForTest();
            else if (phase == 0 && tries == 25) StartFileBrowserRenameCommitRegression();
            else if (phase == 0 && tries == 29) StartInteractiveWorkflowInputRegression();
            else if (phase == 0 && tries == 31) { fileBrowserWidthBeforeDrag = sidebarColumn.ActualWidth; StartFileBrowserResizeRegression(); }
            else if (phase == 0 && tries == 33) { fileBrowserWidthBeforeMaximize = sidebarColumn.ActualWidth; StartFileBrowserMaximizeRegression(); }
            else if (phase == 0 && tries == 38) StartFileBrowserMaximizeRestoreRegression();
            else if (phase == 0 && tries == 40) log["retiredPageLoadAssertion"] = "no-WebView2-page";
            // With 250 ms ticks, 50 ticks in phase 0 is about 12.5 seconds without a ready model,
            // which ends the run as a timeout. The staged regressions above fire once each at
            // ticks 20 to 40, about 5 to 10 seconds in, and only while still waiting. This check
            // stands apart from that else-if chain, and after capture starts tries restarts at 0
            // in phase 1, so it no longer applies.
            if (phase == 0 && tries == 50) { log["ok"] = false; log["phase"] = "timeout-waiting-for-model"; File.WriteAllText(Path.Combine(outDir, "gateu.json"), log.ToJsonString()); System.Windows.Application.Current.Shutdown(); }
        };
        timer.Start();
    }
}
