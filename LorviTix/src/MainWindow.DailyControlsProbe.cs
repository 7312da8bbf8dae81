/*
 * Runs a scripted end-to-end check of the main window's everyday controls against one model
 * source. It drives the real WPF elements and the native viewer: sidebar expanders and splitter,
 * display-quality combos, keyboard routing, toolbar and context menus, the hidden-elements notice
 * and the selection bar. After each action it reads state back from the viewer, the settings file
 * and rendered screenshots. Each phase reduces its observations to booleans that go into a JSON
 * manifest and a combined "ok" flag. Later phases depend on the two element keys and the context
 * hit found at the start, and on earlier phases undoing their changes. Any exception becomes
 * ok=false with the error text, and the application then shuts down.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenTK.Mathematics;

namespace LorviTix;

/// <summary>
/// Dagelijkse bedieningstest: laadt een bron, doorloopt zijbalk, weergave, sneltoetsen,
/// menu's, verborgen-melding en selectiebalk, en schrijft daily-controls.json in de uitvoermap.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Takes a spec of the form "source|outDir" and splits it at the last '|'. A spec without '|'
    /// is used whole as the source, with a fixed default output folder. The method touches WPF
    /// elements directly and resumes after each await on the window's dispatcher, so it must be
    /// started on the UI thread. It ends by shutting down the application.
    /// </summary>
    async Task ControlStateProbeAsync(string spec)
    {
        // Splitting at the last separator keeps any earlier '|' in the source part. For example,
        // "a|b.model|out" gives source "a|b.model" and output folder "out".
        var separator = spec.LastIndexOf('|');
        string source, outDir;
        if (separator < 0)
        {
            source = spec;
            outDir = @"C:\temp\daily-controls";
        }
        else
        {
            source = spec.Substring(0, separator);
            outDir = spec.Substring(separator + 1);
        }
        // Creating an existing directory is a no-op. The folder must exist before the screenshots
        // and the manifest are written into it.
        System.IO.Directory.CreateDirectory(outDir);
        // The manifest collects every result in insertion order and is written even when the try
        // block fails part-way. Entries added before a failure stay in the file.
        var manifest = new JsonObject { ["source"] = source };
        // Only the native viewer is left visible, so the layout measurements, screenshots and
        // keyboard routing below target the native host.
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        statusText.Visibility = Visibility.Collapsed;

        try
        {
            // Loads only the single source, with the boolean flag set. It then waits until the
            // runtime session reports as many models as the loaded sources contain in total.
            await LoadNativeSourcesAsync(new[] { source }, true);
            await WaitForRuntimeSessionAsync(_nativeSources.Sum(item => item.Models.Count), true);
            // Only a model with semantics can supply the storey and category index lists that the
            // selection, similar-element and notice checks below rely on.
            var semanticPrimary = native.GetSemanticModels().FirstOrDefault(model => model.HasSemantics);
            // Flattens the local element indices of every category on every storey and keeps the
            // first two distinct ones. For example, categories holding [5, 5] and [9, 12] give [5,
            // 9]. A null model yields an empty array, which the next check rejects.
            var pairIndices = semanticPrimary?.Storeys
                .SelectMany(storey => storey.Categories)
                .SelectMany(category => category.LocalIndices)
                .Distinct()
                .Take(2)
                .ToArray() ?? Array.Empty<int>();
            if (semanticPrimary is null || pairIndices.Length < 2)
                throw new InvalidOperationException("De bedieningstest vereist een v3-model met minimaal twee semantische elementen.");
            // Polls at most 40 times, 50 ms apart, so about two seconds in total. It waits for
            // both the loaded-model rows and the model tree to have content. If they are still
            // empty after that, the probe simply continues.
            for (var attempt = 0;
                attempt < 40 && (loadedModelsList.Children.Count == 0 || modelTree.Items.Count == 0);
                attempt++)
                await Task.Delay(50);
            // Layout and explicit template application make sure the expander templates are
            // instantiated before their named parts are looked up.
            UpdateLayout();
            modelCardExpander.ApplyTemplate();
            modelContentExpander.ApplyTemplate();
            // "HeaderSite" is the header ToggleButton inside each expander template. A null result
            // here makes modelHeaderBound false.
            var modelHeaderToggle = modelCardExpander.Template.FindName(
                "HeaderSite", modelCardExpander) as ToggleButton;
            var modelContentHeaderToggle = modelContentExpander.Template.FindName(
                "HeaderSite", modelContentExpander) as ToggleButton;
            var modelHeaderBinding = modelHeaderToggle == null
                ? null
                : BindingOperations.GetBindingExpression(
                    modelHeaderToggle, ToggleButton.IsCheckedProperty);
            var modelContentHeaderBinding = modelContentHeaderToggle == null
                ? null
                : BindingOperations.GetBindingExpression(
                    modelContentHeaderToggle, ToggleButton.IsCheckedProperty);
            // The header check passes only when both header toggles exist and both bind IsChecked
            // in TwoWay mode.
            var modelHeaderBound = modelHeaderToggle != null
                && modelContentHeaderToggle != null
                && modelHeaderBinding?.ParentBinding.Mode == BindingMode.TwoWay
                && modelContentHeaderBinding?.ParentBinding.Mode == BindingMode.TwoWay;
            // These baseline counts are compared after collapsing and after re-expanding the
            // sidebar sections. They show that toggling the expanders does not unload or rebuild
            // any data.
            var modelHeaderCount = native.ModelCount;
            var modelHeaderLoadedCount = loadedModelsList.Children.Count;
            var modelHeaderTreeCount = modelTree.Items.Count;
            // Reads the displayed model names in visual row order, from each Border row's Grid
            // child.
            var modelNames = loadedModelsList.Children.OfType<Border>()
                .Select(row => row.Child as Grid)
                .Select(ModelRowName)
                .ToArray();
            // The expected order sorts by name, ignoring case under the current culture, and uses
            // the model slot only to break ties between equal names.
            var orderedModelNames = _modelPanelModels
                .OrderBy(model => model.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(model => model.ModelSlot)
                .Select(model => model.Name)
                .ToArray();
            // The alphabetical check requires more than one displayed row, so a session with a
            // single model fails it.
            var alphabeticalModels = modelNames.Length > 1
                && modelNames.SequenceEqual(orderedModelNames, StringComparer.CurrentCultureIgnoreCase);
            // The first model in that sorted order is selected. Queuing an empty action at Loaded
            // priority lets the resulting re-render finish before the row buttons are inspected.
            var active = _modelPanelModels
                .OrderBy(model => model.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(model => model.ModelSlot)
                .First();
            SelectLoadedModel(active);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            // Collects the buttons from every row, not only the selected one. The sequence must
            // therefore be exactly the two expected labels across the whole list.
            var rowButtons = loadedModelsList.Children.OfType<Border>()
                .SelectMany(FindVisualButtons)
                .ToArray();
            var modelActionLabels = rowButtons.Select(button => button.Content as string ?? "").ToArray();
            var modelRowActionsInline = modelActionLabels.SequenceEqual(new[] { "Vervangen", "Verwijderen" });
            // Clears the selected slot and re-renders, so later phases start without an active
            // model row.
            _selectedModelSlot = null;
            RenderLoadedModels();

            // Sets a width of 450 and calls the splitter's drag-completed handler directly with a
            // synthetic event. This exercises the same persistence path a real drag would.
            sidebarColumn.Width = new GridLength(450);
            UpdateLayout();
            SidebarSplitter_DragCompleted(
                sidebarSplitter,
                new System.Windows.Controls.Primitives.DragCompletedEventArgs(0, 0, false));
            // The width must be within 1 unit of 450 both in the in-memory settings and in the
            // settings file on disk. A null deserialization result fails the check.
            var persistedSidebar = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
            var sidebarWidthPersisted = Math.Abs(_settings.SidebarWidth - 450) < 1
                && persistedSidebar != null
                && Math.Abs(persistedSidebar.SidebarWidth - 450) < 1;
            // Requests a width far beyond any reasonable limit. The layout must clamp the actual
            // width to at most 720.5, and the default width is then restored and saved.
            sidebarColumn.Width = new GridLength(5000);
            UpdateLayout();
            var sidebarClamped = sidebarColumn.ActualWidth <= 720.5;
            sidebarColumn.Width = new GridLength(DefaultSidebarWidth);
            _settings.SidebarWidth = DefaultSidebarWidth;
            SaveSettings();

            UpdateLayout();
            // The search text is set to a marker value so the collapse check can confirm the text
            // survives. The flag is raised only for the assignment and cleared in finally, as in
            // the restore further down.
            const string sidebarProbeSearch = "sidebar-state-probe";
            var priorSearch = modelSearch.Text;
            _settingModelSearch = true;
            try { modelSearch.Text = sidebarProbeSearch; } finally { _settingModelSearch = false; }
            // Records both panel heights while expanded, then collapses both expanders and
            // measures again after a layout pass.
            var expandedQuality = qualityPanel.ActualHeight;
            var expandedModel = modelPanel.ActualHeight;
            modelCardExpander.IsExpanded = false;
            modelContentExpander.IsExpanded = false;
            UpdateLayout();
            var bothCollapsedQuality = qualityPanel.ActualHeight;
            var bothCollapsedModel = modelPanel.ActualHeight;
            // Collapsing must leave the expanders closed and keep the model count, row count, tree
            // item count and search text unchanged.
            var bothCollapsedPreservesData = !modelCardExpander.IsExpanded
                && !modelContentExpander.IsExpanded
                && native.ModelCount == modelHeaderCount
                && loadedModelsList.Children.Count == modelHeaderLoadedCount
                && modelTree.Items.Count == modelHeaderTreeCount
                && modelSearch.Text == sidebarProbeSearch;
            // Each panel must shrink by more than 30 units. For example, an expanded height of 400
            // and a collapsed height of 360 pass because 390 < 400. A collapsed height of 375
            // fails because 405 is not less than 400.
            var sidebarFreesHeight = bothCollapsedQuality + 30 < expandedQuality
                && bothCollapsedModel + 30 < expandedModel;

            // Raises a Click on the display-options button while the model sections are collapsed.
            // After a short delay the popup must report open, and it is then closed.
            btnDisplayOptions.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(50);
            var displayOptionsWhileModelCollapsed = displayOptionsPopup.IsOpen;
            displayOptionsPopup.IsOpen = false;
            // The screenshot's pixel size is the window's device-independent size times the DPI
            // scale, with a minimum of 1. For example, 1200 units wide at scale 1.5 gives 1800
            // pixels at 144 DPI.
            var sidebarImagePath = System.IO.Path.Combine(outDir, "sidebar-sections.png");
            var dpi = VisualTreeHelper.GetDpi(this);
            var rtb = new RenderTargetBitmap(
                Math.Max(1, (int)(ActualWidth * dpi.DpiScaleX)),
                Math.Max(1, (int)(ActualHeight * dpi.DpiScaleY)),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            rtb.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            // The using block disposes the file stream right after encoding, so File.Exists later
            // sees a complete file.
            using (var file = File.Create(sidebarImagePath)) encoder.Save(file);

            // Re-expanding must bring back the same counts and the same marker text. The original
            // search text is restored only after this check.
            modelCardExpander.IsExpanded = true;
            modelContentExpander.IsExpanded = true;
            UpdateLayout();
            var bothExpandedPreservesData = modelCardExpander.IsExpanded
                && modelContentExpander.IsExpanded
                && native.ModelCount == modelHeaderCount
                && loadedModelsList.Children.Count == modelHeaderLoadedCount
                && modelTree.Items.Count == modelHeaderTreeCount
                && modelSearch.Text == sidebarProbeSearch;
            _settingModelSearch = true;
            try { modelSearch.Text = priorSearch; } finally { _settingModelSearch = false; }
            // The sidebar contract also requires the screenshot file to exist on disk.
            var sidebarSectionsContract = modelHeaderBound
                && bothCollapsedPreservesData
                && bothExpandedPreservesData
                && sidebarFreesHeight
                && displayOptionsWhileModelCollapsed
                && File.Exists(sidebarImagePath);

            // Summaries for the two chosen indices supply the slot, local index and GUID that make
            // up each element key. A missing summary aborts the probe.
            var first = native.GetElementSummary(semanticPrimary.ModelSlot, pairIndices[0])
                ?? throw new InvalidOperationException("Eerste semantische elementsleutel ontbreekt.");
            var second = native.GetElementSummary(semanticPrimary.ModelSlot, pairIndices[1])
                ?? throw new InvalidOperationException("Tweede semantische elementsleutel ontbreekt.");
            var firstKey = new NativeViewer.ElementKey(first.ModelSlot, first.LocalIndex, first.Guid);
            var secondKey = new NativeViewer.ElementKey(second.ModelSlot, second.LocalIndex, second.Guid);
            // The context hit is a visible surface point used for section activation, the context
            // menu and measurement. The probe cannot continue without one.
            if (!native.TryFindReviewContextHit(out var contextHit))
                throw new InvalidOperationException("De bedieningstest kon geen zichtbaar vlak voor het RMB-menu vinden.");

            // Turns off automatic quality and picks a fixed profile and edge style. Each change is
            // followed by a 650 ms wait before the viewer's diagnostics are read.
            autoQualityCheck.IsChecked = false;
            qualityCombo.SelectedIndex = 1;
            edgeStyleCombo.SelectedIndex = 0;
            await Task.Delay(650);
            var standardBalanced = native.GetDisplaySettingsDiagnostics();
            edgeStyleCombo.SelectedIndex = 4;
            await Task.Delay(650);
            var balancedExplicitEdges = native.GetDisplaySettingsDiagnostics();
            // The settings are read after the second edge change. Edge combo index 4 is expected
            // to persist as EdgeStyle 3, so the stored value is the combo index minus one. The
            // diagnostics below follow the same mapping: index 1 gives 0, and index 0 gives -1.
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
            var displaySettingsPersisted = settings.QualityProfile == 1
                && !settings.AutoQuality
                && settings.EdgeStyle == 3;
            edgeStyleCombo.SelectedIndex = 1;
            await Task.Delay(650);
            var edgesOff = native.GetDisplaySettingsDiagnostics();
            qualityCombo.SelectedIndex = 2;
            edgeStyleCombo.SelectedIndex = 0;
            await Task.Delay(650);
            var highQuality = native.GetDisplaySettingsDiagnostics();
            qualityCombo.SelectedIndex = 3;
            await Task.Delay(650);
            var presentationQuality = native.GetDisplaySettingsDiagnostics();
            // All three profiles must use 2 MSAA samples and 2× supersampling. Only the balanced
            // profile has SSAO off. All three want shadows, and the presentation profile must have
            // a larger shadow size than the high profile.
            var profileDifference = standardBalanced.MsaaSamples == 2
                && standardBalanced.Supersample == 2
                && !standardBalanced.SsaoDesired
                && standardBalanced.ShadowsDesired
                && highQuality.MsaaSamples == 2
                && highQuality.Supersample == 2
                && highQuality.SsaoDesired
                && highQuality.ShadowsDesired
                && presentationQuality.MsaaSamples == 2
                && presentationQuality.Supersample == 2
                && presentationQuality.SsaoDesired
                && presentationQuality.ShadowsDesired
                && presentationQuality.ShadowSize > highQuality.ShadowSize;

            // Each call switches the viewport background and returns two colour samples as a pair.
            // The backgrounds are visited in a fixed order, ending with GradientDark.
            var lightSample = await ShotBackgroundAsync(outDir, "Light");
            var whiteSample = await ShotBackgroundAsync(outDir, "White");
            var darkSample = await ShotBackgroundAsync(outDir, "Dark");
            var skySample = await ShotBackgroundAsync(outDir, "GradientSky");
            var gradientDarkSample = await ShotBackgroundAsync(outDir, "GradientDark");
            // Because GradientDark was applied last, both the saved settings and the viewer must
            // report it.
            var backgroundSettings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
            // Light needs two similar bright samples: within 0.04 of each other and above 0.7.
            // White must be at least 0.03 brighter than Light. Both Dark samples must be below
            // 0.3. GradientSky's first sample must have its third component more than 15 above its
            // first. GradientDark's first sample must be more than 0.06 brighter than its second.
            var backgroundContract = Math.Abs(RelativeLuminance(lightSample.Item1) - RelativeLuminance(lightSample.Item2)) < 0.04
                && RelativeLuminance(lightSample.Item1) > 0.7
                && RelativeLuminance(whiteSample.Item1) > RelativeLuminance(lightSample.Item1) + 0.03
                && RelativeLuminance(darkSample.Item1) < 0.3
                && RelativeLuminance(darkSample.Item2) < 0.3
                && skySample.Item1.Item3 > skySample.Item1.Item1 + 15
                && skySample.Item2.Item1 >= skySample.Item2.Item3
                && RelativeLuminance(gradientDarkSample.Item1) > RelativeLuminance(gradientDarkSample.Item2) + 0.06
                && backgroundSettings.ViewportBackground == "GradientDark"
                && native.ViewportBackgroundStyle == NativeViewer.ViewportBackground.GradientDark;
            manifest["backgroundSamples"] = $"licht {lightSample.Item1}/{lightSample.Item2} · wit {whiteSample.Item1} · donker {darkSample.Item1} · lucht {skySample.Item1}/{skySample.Item2} · verloop donker {gradientDarkSample.Item1}/{gradientDarkSample.Item2}";
            manifest["backgroundContract"] = backgroundContract;
            // Restores the Light background so the colour and transparency pixel comparisons later
            // run on a known backdrop.
            SelectSectionComboTag(backgroundCombo, "Light");
            await Task.Delay(200);
            // Automatic edges in the balanced and presentation profiles use alpha 0.34 and radius
            // 1. Explicit style 3 uses alpha 0.55 and radius 2. Style 0 must be neither wanted nor
            // active. Float alphas are compared with a 0.001 tolerance.
            var displaySettingsContract = displaySettingsPersisted
                && profileDifference
                && backgroundContract
                && standardBalanced.EdgeDesired
                && standardBalanced.EdgeActive
                && Math.Abs(standardBalanced.EdgeAlpha - 0.34f) < 0.001f
                && standardBalanced.EdgeRadius == 1
                && balancedExplicitEdges.EdgeStyle == 3
                && balancedExplicitEdges.EdgeDesired
                && balancedExplicitEdges.EdgeActive
                && Math.Abs(balancedExplicitEdges.EdgeAlpha - 0.55f) < 0.001f
                && balancedExplicitEdges.EdgeRadius == 2
                && edgesOff.EdgeStyle == 0
                && !edgesOff.EdgeDesired
                && !edgesOff.EdgeActive
                && highQuality.EdgeStyle == -1
                && highQuality.EdgeDesired
                && highQuality.EdgeActive
                && Math.Abs(highQuality.EdgeAlpha - 0.34f) < 0.001f
                && highQuality.EdgeRadius == 1
                && Math.Abs(presentationQuality.EdgeAlpha - 0.34f) < 0.001f
                && presentationQuality.EdgeRadius == 1;
            // Puts the display back to the balanced profile with automatic edges and automatic
            // quality, then waits for the settings to apply before measuring the render clock.
            qualityCombo.SelectedIndex = 1;
            edgeStyleCombo.SelectedIndex = 0;
            autoQualityCheck.IsChecked = true;
            await Task.Delay(800);
            // After Wake, the viewer must run on the composition clock with the pump active and
            // with more frames than at the start. About 900 ms later the pump must have stopped.
            // No frames may be added during a further 250 ms.
            var wakeStart = native.GetDisplaySettingsDiagnostics();
            native.Wake(false);
            await Task.Delay(120);
            var wakeActive = native.GetDisplaySettingsDiagnostics();
            await Task.Delay(900);
            var wakeEnd = native.GetDisplaySettingsDiagnostics();
            await Task.Delay(250);
            var idleAfterWake = native.GetDisplaySettingsDiagnostics();
            var displayClockContract = wakeActive.UsesCompositionClock
                && wakeActive.PumpActive
                && wakeActive.RenderFrames > wakeStart.RenderFrames
                && !wakeEnd.PumpActive
                && idleAfterWake.RenderFrames == wakeEnd.RenderFrames;
            // These baselines are compared with values taken after the shortcut and menu phases,
            // to check that interaction created no GPU resources and no extra draw calls.
            var runtimeBefore = native.GetRuntimeSessionDiagnostics();
            var interactionBefore = native.GetInteractionDiagnostics();

            // Fresh, unattached controls stand in as focus targets, so shortcut resolution depends
            // only on the control type, the key and the modifiers.
            var treeProbe = new TreeViewItem();
            var textProbe = new TextBox();
            var buttonProbe = new Button();
            var sliderProbe = new Slider();
            var comboProbe = new ComboBox();
            var menuProbe = new MenuItem();
            // Stores the name of each resolved action as a string, so the routing table can go
            // into the manifest as it is.
            var routing = new JsonObject
            {
                ["treeSpace"] = ResolveShortcut(Key.Space, ModifierKeys.None, treeProbe).ToString(),
                ["treeC"] = ResolveShortcut(Key.C, ModifierKeys.None, treeProbe).ToString(),
                ["treeShiftSpace"] = ResolveShortcut(Key.Space, ModifierKeys.Shift, treeProbe).ToString(),
                ["treeCtrlZ"] = ResolveShortcut(Key.Z, ModifierKeys.Control, treeProbe).ToString(),
                ["treeCtrlShiftZ"] = ResolveShortcut(
                    Key.Z, ModifierKeys.Control | ModifierKeys.Shift, treeProbe).ToString(),
                ["textC"] = ResolveShortcut(Key.C, ModifierKeys.None, textProbe).ToString(),
                ["textSpace"] = ResolveShortcut(Key.Space, ModifierKeys.None, textProbe).ToString(),
                ["textHome"] = ResolveShortcut(Key.Home, ModifierKeys.None, textProbe).ToString(),
                ["textCtrlS"] = ResolveShortcut(Key.S, ModifierKeys.Control, textProbe).ToString(),
                ["textCtrlZ"] = ResolveShortcut(Key.Z, ModifierKeys.Control, textProbe).ToString(),
                ["textCtrlShiftZ"] = ResolveShortcut(
                    Key.Z, ModifierKeys.Control | ModifierKeys.Shift, textProbe).ToString(),
                ["textF1"] = ResolveShortcut(Key.F1, ModifierKeys.None, textProbe).ToString(),
                ["buttonSpace"] = ResolveShortcut(Key.Space, ModifierKeys.None, buttonProbe).ToString(),
                ["sliderHome"] = ResolveShortcut(Key.Home, ModifierKeys.None, sliderProbe).ToString(),
                ["comboO"] = ResolveShortcut(Key.O, ModifierKeys.None, comboProbe).ToString(),
                ["menuSpace"] = ResolveShortcut(Key.Space, ModifierKeys.None, menuProbe).ToString()
            };
            // The tree view gets the viewer shortcuts: Space hides, C toggles the section,
            // Shift+Space shows all, and Ctrl+Z/Ctrl+Shift+Z undo and redo. The text box resolves
            // only Ctrl+S and F1. Buttons, sliders, combo boxes and menu items must resolve
            // nothing.
            var routingContract = routing["treeSpace"]?.GetValue<string>() == "HideSelection"
                && routing["treeC"]?.GetValue<string>() == "ToggleSection"
                && routing["treeShiftSpace"]?.GetValue<string>() == "ShowAll"
                && routing["treeCtrlZ"]?.GetValue<string>() == "Undo"
                && routing["treeCtrlShiftZ"]?.GetValue<string>() == "Redo"
                && routing["textC"]?.GetValue<string>() == "None"
                && routing["textSpace"]?.GetValue<string>() == "None"
                && routing["textHome"]?.GetValue<string>() == "None"
                && routing["textCtrlS"]?.GetValue<string>() == "Save"
                && routing["textCtrlZ"]?.GetValue<string>() == "None"
                && routing["textCtrlShiftZ"]?.GetValue<string>() == "None"
                && routing["textF1"]?.GetValue<string>() == "Help"
                && routing["buttonSpace"]?.GetValue<string>() == "None"
                && routing["sliderHome"]?.GetValue<string>() == "None"
                && routing["comboO"]?.GetValue<string>() == "None"
                && routing["menuSpace"]?.GetValue<string>() == "None";

            // The presentation source is needed to build real routed key events. It is null when
            // the window is not shown, which aborts the probe.
            var presentation = PresentationSource.FromVisual(this)
                ?? throw new InvalidOperationException("Geen WPF PresentationSource voor routed-key test.");
            // Activates a section at the hit, then sends C to the viewer. The key must be routed
            // while the section stays in the same state, with placement active.
            var sectionActivated = native.TryActivateSection(contextHit);
            var sectionBeforeCamera = native.SectionActive;
            var cameraRouted = RaisePreviewKeyDown(native, Key.C, presentation);
            var sectionSurvivedCamera = native.SectionActive == sectionBeforeCamera
                && native.SectionPlacementActive;
            var sectionBeforeSearch = native.SectionActive;
            var placementBeforeSearch = native.SectionPlacementActive;
            // The same C in the search box, and Space on the clash button, must not be routed, and
            // the section state must stay unchanged.
            var searchRouted = RaisePreviewKeyDown(modelSearch, Key.C, presentation);
            var clashRouted = RaisePreviewKeyDown(btnTbClash, Key.Space, presentation);
            var routedKeyPath = sectionActivated
                && cameraRouted
                && sectionSurvivedCamera
                && !searchRouted
                && native.SectionActive == sectionBeforeSearch
                && native.SectionPlacementActive == placementBeforeSearch
                && !clashRouted;
            // Turns placement and section off, so the toolbar toggle test below starts from a
            // fully inactive section.
            if (native.SectionPlacementActive) native.ToggleSectionPlacement();
            if (native.SectionActive) native.ToggleSection();

            // The first toggle only arms placement: the section is not active yet, the button is
            // tagged "on" and the hint asks for a face. A second toggle cancels placement and
            // clears the tag.
            var armedSection = ExecuteReviewCommand(ReviewCommand.ToggleSection)
                && native.SectionPlacementActive
                && !native.SectionActive
                && Equals(btnTbSection.Tag, "on")
                && modeHint.Text.Contains("klik een vlak", StringComparison.OrdinalIgnoreCase);
            var cancelledSection = ExecuteReviewCommand(ReviewCommand.ToggleSection)
                && !native.SectionPlacementActive
                && !native.SectionActive
                && btnTbSection.Tag == null;
            // Stays false when no section can be activated at the hit, which fails the overall
            // result.
            var sectionMenuApplied = false;
            if (native.TryActivateSection(contextHit))
            {
                native.ReplaceSelection(firstKey);
                // The section toolbar menu must hold exactly three items: toggle, box around the
                // selection (enabled because firstKey is selected) and clear all.
                var sectionItems = BuildSectionToolbarMenu().Items.OfType<MenuItem>().ToArray();
                var sectionMenuContract = sectionItems.Length == 3
                    && sectionItems[0].Tag is ReviewCommand.ToggleSection
                    && sectionItems[1].Tag is ReviewCommand.SectionBoxAroundSelection
                    && sectionItems[1].IsEnabled
                    && sectionItems[2].Tag is ReviewCommand.ClearSections
                    && Equals(sectionItems[2].Header, "Alle doorsneden wissen");
                // After clearing via the menu, undo must restore the active section. The box
                // command must then produce a section with exactly 6 planes, before all sections
                // are cleared again.
                sectionItems[2].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                var sectionClearApplied = !native.SectionActive
                    && btnTbSection.Tag == null;
                ExecuteShortcut(ShortcutAction.Undo);
                var sectionUndoApplied = native.SectionActive
                    && Equals(btnTbSection.Tag, "on");
                sectionItems[1].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                var sectionBoxApplied = native.SectionActive
                    && native.SectionPlaneCount == 6;
                native.ClearAllSections();
                sectionMenuApplied = sectionMenuContract
                    && sectionClearApplied
                    && sectionUndoApplied
                    && sectionBoxApplied
                    && !native.SectionActive;
            }

            // Selects both keys, then switches to the top view and the front view, waiting 120 ms
            // after each so the gizmo can update.
            native.ReplaceSelection(new[] { firstKey, secondKey });
            var gizmoIsometric = native.GetOrientationGizmoDiagnostics();
            native.SetStandardView(NativeViewer.StandardView.Top);
            await Task.Delay(120);
            var gizmoTop = native.GetOrientationGizmoDiagnostics();
            native.SetStandardView(NativeViewer.StandardView.Front);
            await Task.Delay(120);
            var gizmoFront = native.GetOrientationGizmoDiagnostics();
            // The top heading must begin with the top-view prefix and the front heading must not.
            // The Z label must move by more than 8 units between the two views, and the update
            // counter must increase.
            var gizmoContract = gizmoIsometric.Visible && gizmoTop.Visible && gizmoFront.Visible
                && gizmoTop.Heading.StartsWith("van boven", StringComparison.Ordinal)
                && !gizmoFront.Heading.StartsWith("van boven", StringComparison.Ordinal)
                && Math.Abs(gizmoTop.ZLabelY - gizmoFront.ZLabelY) > 8
                && gizmoFront.Updates > gizmoIsometric.Updates;
            // Captures the workstand before opening help, so showing and hiding the help panel can
            // be shown to leave the view unchanged.
            var workstandsBeforeHelp = native.CaptureWorkstand();
            qualityAdvancedExpander.IsExpanded = true;
            SetShortcutHelpVisible(true);
            UpdateLayout();
            await Task.Delay(150);
            var helpPath = System.IO.Path.Combine(outDir, "daily-controls.png");
            var helpDpi = VisualTreeHelper.GetDpi(this);
            var helpRtb = new RenderTargetBitmap(
                Math.Max(1, (int)(ActualWidth * helpDpi.DpiScaleX)),
                Math.Max(1, (int)(ActualHeight * helpDpi.DpiScaleY)),
                96 * helpDpi.DpiScaleX, 96 * helpDpi.DpiScaleY, PixelFormats.Pbgra32);
            helpRtb.Render(this);
            var helpEncoder = new PngBitmapEncoder();
            helpEncoder.Frames.Add(BitmapFrame.Create(helpRtb));
            using (var file = File.Create(helpPath)) helpEncoder.Save(file);
            // Joins only the Run inlines of each help block and checks for the expected fragments.
            var helpText = string.Concat(shortcutNavigationHelp.Inlines.OfType<Run>().Select(run => run.Text));
            var helpShowsWasd = helpText.Contains("W A S D", StringComparison.Ordinal)
                && helpText.Contains("Shift = sneller", StringComparison.Ordinal);
            var sectionHelpText = string.Concat(shortcutSectionHelp.Inlines.OfType<Run>().Select(run => run.Text));
            var helpShowsSectionGrip = sectionHelpText.Contains("Greep slepen", StringComparison.Ordinal)
                && sectionHelpText.Contains("Dubbelklik greep", StringComparison.Ordinal)
                && !sectionHelpText.Contains("snijvlak kiezen", StringComparison.Ordinal);
            SetShortcutHelpVisible(false);

            var workstandsAfterHelp = native.CaptureWorkstand();
            // Compares the workstand taken before help with the one taken after, across all loaded
            // models.
            var helpPreservesWorkstand = WorkstandsEquivalent(
                workstandsBeforeHelp, workstandsAfterHelp, native.ModelCount, false);

            // Turns the section off before opening the context menu, so the menu's section command
            // starts from the inactive state.
            if (native.SectionActive)
                native.ToggleSection();
            // Opens the context menu through the same handler a right-click uses. After 50 ms it
            // must be the active review menu.
            OnNativeReviewContextRequested(contextHit);
            await Task.Delay(50);
            if (_activeReviewMenu is not ContextMenu reviewMenu)
                throw new InvalidOperationException("RMB-menu is niet geopend.");
            if (contextHit.Element is not NativeViewer.ElementKey contextKey)
                throw new InvalidOperationException("RMB-testtreffer heeft geen element.");
            // A right-click must select exactly the hit element and must not open the properties
            // panel.
            var selectedByHit = native.SelectionCount == 1
                && native.IsElementSelected(contextKey);
            var keepsPropertiesClosed = propPanel.Visibility != Visibility.Visible;
            var menuItems = reviewMenu.Items.OfType<MenuItem>().ToArray();
            var commandItems = menuItems.Where(item => item.Tag is ReviewCommand).ToArray();
            // The similar-elements submenu must sit directly after the third command item. Its
            // children must be ordered by type, category and model scope.
            var similarItem = menuItems.FirstOrDefault(item => Equals(item.Tag, SelectSimilarMenuTag));
            var similarMenuContract = similarItem != null
                && Array.IndexOf(menuItems, similarItem) == Array.IndexOf(menuItems, commandItems[2]) + 1
                && similarItem.Items.OfType<MenuItem>().Select(item => item.Tag).SequenceEqual(
                    new object[] { NativeViewer.SimilarScope.SameType, NativeViewer.SimilarScope.SameCategory, NativeViewer.SimilarScope.SameModel });
            var selectedElement = native.GetElementInfo(contextKey);
            // Selecting by the same category must find more than one element. The selection must
            // equal that count and include the hit element.
            var similarCategoryCount = native.SelectSimilar(contextKey, NativeViewer.SimilarScope.SameCategory);
            var similarSelectsCategory = selectedElement != null
                && similarCategoryCount > 1
                && native.SelectionCount == similarCategoryCount
                && native.IsElementSelected(contextKey);
            manifest["similarMenuContract"] = similarMenuContract;
            manifest["similarCategory"] = selectedElement?.Category ?? "";
            manifest["similarCategoryCount"] = similarCategoryCount;
            manifest["similarSelectsCategory"] = similarSelectsCategory;

            // Under isolation, similar selection may return only the hit element. After isolation
            // is toggled off, the count must match the earlier category count again.
            native.IsolateElement(contextKey);
            var similarUnderIsolation = native.SelectSimilar(contextKey, NativeViewer.SimilarScope.SameCategory);
            var similarOnlyHitUnderIsolation = similarUnderIsolation == 1 && native.IsElementSelected(contextKey);
            native.ToggleIsolate();
            var isolationLeft = !native.IsolateActive;
            var similarAfterIsolation = native.SelectSimilar(contextKey, NativeViewer.SimilarScope.SameCategory);
            manifest["similarUnderIsolation"] = similarUnderIsolation;
            manifest["similarRespectsIsolation"] = similarOnlyHitUnderIsolation && isolationLeft
                && similarAfterIsolation == similarCategoryCount;

            // Only the out flag is used; it records whether the context menu offered user colours.
            UserColorMenuItemsPresent(menuItems, out var menuHasUserColor);
            // The selection is emptied before each capture, so the three images differ only in
            // user colour and not in selection state.
            native.ReplaceSelection(Array.Empty<NativeViewer.ElementKey>());
            var colorBefore = await CountRedPixelsAsync(outDir, "kleur-voor.png");
            native.SelectSimilar(contextKey, NativeViewer.SimilarScope.SameCategory);
            // Colours the whole category, then resets it. Both calls must report the category
            // count, and no user-coloured elements may remain afterwards.
            var tinted = native.SetSelectionUserColor(new Vector3(
                214f / 255f, 69f / 255f, 65f / 255f)); // #D64541
            native.ReplaceSelection(Array.Empty<NativeViewer.ElementKey>());
            var colorRed = await CountRedPixelsAsync(outDir, "kleur-rood.png");
            native.SelectSimilar(contextKey, NativeViewer.SimilarScope.SameCategory);
            var untinted = native.SetSelectionUserColor(null);
            native.ReplaceSelection(Array.Empty<NativeViewer.ElementKey>());
            var colorBack = await CountRedPixelsAsync(outDir, "kleur-terug.png");
            // Red pixels must rise by more than 2000 after tinting. After the reset they must fall
            // back to within 500 of the starting count.
            var userColorContract = menuHasUserColor
                && tinted == similarCategoryCount
                && untinted == similarCategoryCount
                && native.UserColoredCount == 0
                && colorRed > colorBefore + 2000
                && colorBack < colorBefore + 500;
            manifest["userColorRedPixels"] = $"voor {colorBefore}, rood {colorRed}, terug {colorBack}";
            manifest["userColorContract"] = userColorContract;

            // The transparency check compares three captures: before, with the category
            // transparent, and after clearing. It also compares the model pixel count reported by
            // the test measurement.
            native.ReplaceSelection(Array.Empty<NativeViewer.ElementKey>());
            var transparentBefore = await CaptureShotPixelsAsync(outDir, "transparant-voor.png");
            var capBefore = native.MeasureSectionCapPixelsForTest().Item2;
            native.SelectSimilar(contextKey, NativeViewer.SimilarScope.SameCategory);
            // Making the selection transparent must report the category count and leave nothing
            // selected.
            var transparentMade = native.SetSelectionTransparent(true);
            var selectionClearedAfterTransparent = native.SelectionCount == 0;
            var transparentWalls = await CaptureShotPixelsAsync(outDir, "transparant-wanden.png");
            var capTransparent = native.MeasureSectionCapPixelsForTest().Item2;
            var transparentCleared = native.ClearUserTransparency();
            var transparentBack = await CaptureShotPixelsAsync(outDir, "transparant-terug.png");
            // More than 20000 pixels must change while the category is transparent, and fewer than
            // 800 after clearing. The model pixel measure must also drop while transparent.
            var transparentDifference = CountChangedPixels(transparentBefore, transparentWalls);
            var restoredDifference = CountChangedPixels(transparentBefore, transparentBack);
            var transparencyContract = transparentMade == similarCategoryCount
                && transparentCleared == similarCategoryCount
                && selectionClearedAfterTransparent
                && native.UserTransparentCount == 0
                && transparentDifference > 20000
                && restoredDifference >= 0
                && restoredDifference < 800
                && capTransparent < capBefore;
            manifest["transparency"] = $"gemaakt {transparentMade}, verschil {transparentDifference}, terug {restoredDifference}, modelpixels {capBefore}->{capTransparent}";
            manifest["transparencyContract"] = transparencyContract;
            // Reselects the hit element. The transparency menu check reads the items of the
            // context menu opened earlier.
            native.ReplaceSelection(contextKey);
            var transparencyMenuContract = menuItems.Any(item => Equals(item.Tag, MakeTransparentMenuTag));
            manifest["transparencyMenuContract"] = transparencyMenuContract;
            // Besides the earlier similar, colour, isolation and transparency results, the menu
            // must hold exactly seven command items in this order with these headers. The section
            // commands must be enabled and the comment command disabled.
            var menuUsesCentralCommands = similarMenuContract
                && similarSelectsCategory
                && userColorContract
                && similarOnlyHitUnderIsolation
                && isolationLeft
                && similarAfterIsolation == similarCategoryCount
                && transparencyMenuContract
                && transparencyContract
                && commandItems.Length == 7
                && commandItems[0].Tag is ReviewCommand.ShowProperties
                && Equals(commandItems[0].Header, "Eigenschappen")
                && commandItems[1].Tag is ReviewCommand.ToggleIsolate
                && Equals(commandItems[1].Header, "Isoleer")
                && commandItems[2].Tag is ReviewCommand.HideSelection
                && Equals(commandItems[2].Header, "Verberg")
                && commandItems[3].Tag is ReviewCommand.SectionAtContextFace
                && commandItems[3].IsEnabled
                && Equals(commandItems[3].Header, "Snijvlak hier")
                && commandItems[4].Tag is ReviewCommand.SectionBoxAroundSelection
                && commandItems[4].IsEnabled
                && Equals(commandItems[4].Header, "Doorsnedebox om selectie")
                && commandItems[5].Tag is ReviewCommand.ToggleMeasure
                && Equals(commandItems[5].Header, "Meten")
                && commandItems[6].Tag is ReviewCommand.AddComment
                && !commandItems[6].IsEnabled
                && Equals(commandItems[6].Header, "Opmerking");

            // Selects firstKey before building a fresh menu from the hit. The properties check
            // then needs exactly the hit element selected after the click.
            CloseActiveReviewMenu();
            native.ReplaceSelection(firstKey);

            var commandMenu = BuildNativeReviewContextMenu(contextHit);
            var propertiesMenuItem = commandMenu.Items.OfType<MenuItem>()
                .First(item => item.Tag is ReviewCommand.ShowProperties);
            CloseProperties();
            propertiesMenuItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            var menuPropertiesApplied = propPanel.Visibility == Visibility.Visible
                && native.SelectionCount == 1
                && native.IsElementSelected(contextKey);
            CloseProperties();

            // Clicking the section-at-face command must flip the section state, whichever state it
            // started in.
            var activeNow = native.SectionActive;
            commandMenu.Items.OfType<MenuItem>()
                .First(item => item.Tag is ReviewCommand.SectionAtContextFace)
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            var menuSectionApplied = native.SectionActive != activeNow;

            var activeBeforeHide = native.SectionActive;
            var planeCountBeforeHide = native.SectionPlaneCount;
            commandMenu.Items.OfType<MenuItem>()
                .First(item => item.Tag is ReviewCommand.HideSelection)
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // ElementsVisibleState returns a nullable boolean: false after the hide, and true
            // after undo together with the undo hint.
            var menuHideApplied = native.ElementsVisibleState(contextKey.ModelSlot, new[] { contextKey.LocalIndex }) is false;
            // Redo must hide the element again and show the redo hint.
            ExecuteShortcut(ShortcutAction.Undo);
            var shortcutUndoApplied = native.ElementsVisibleState(contextKey.ModelSlot, new[] { contextKey.LocalIndex }) == true
                && modeHint.Text.Contains("ongedaan", StringComparison.OrdinalIgnoreCase);
            ExecuteShortcut(ShortcutAction.Redo);
            var shortcutRedoApplied = native.ElementsVisibleState(contextKey.ModelSlot, new[] { contextKey.LocalIndex }) is false
                && modeHint.Text.Contains("opnieuw", StringComparison.OrdinalIgnoreCase);
            // Show-all must restore the element while keeping the section active with the same
            // plane count and the toolbar tag.
            ExecuteShortcut(ShortcutAction.ShowAll);
            var showAllPreservesSection = activeBeforeHide
                && native.SectionActive
                && native.SectionPlaneCount == planeCountBeforeHide
                && Equals(btnTbSection.Tag, "on");
            var showAllRestored = native.ElementsVisibleState(contextKey.ModelSlot, new[] { contextKey.LocalIndex }) == true
                && showAllPreservesSection;
            if (native.SectionActive)
                native.ToggleSection();

            // F1 pressed while a context menu is open must be routed to the global help. The menu
            // must close, the active reference must be cleared and the help panel must be visible.
            var helpMenu = BuildNativeReviewContextMenu(contextHit);
            OpenNativeReviewContextMenu(helpMenu);
            await Task.Delay(50);
            var f1Routed = RaisePreviewKeyDown(helpMenu, Key.F1, presentation);
            await Task.Delay(50);
            var contextMenuGlobalF1 = f1Routed
                && !helpMenu.IsOpen
                && _activeReviewMenu == null
                && shortcutHelpPanel.Visibility == Visibility.Visible;
            SetShortcutHelpVisible(false);
            // Escape on a freshly opened menu must be handled and must close it. This check also
            // includes the F1 result above.
            var escapeMenu = BuildNativeReviewContextMenu(contextHit);
            OpenNativeReviewContextMenu(escapeMenu);
            await Task.Delay(50);
            var contextMenuEscapeHandled = RaisePreviewKeyDown(escapeMenu, Key.Escape, presentation);
            var contextMenuKeepsKeyboard = contextMenuGlobalF1
                && contextMenuEscapeHandled
                && !escapeMenu.IsOpen
                && _activeReviewMenu == null;

            // The isolate shortcut with two elements selected must keep both selected. Escape must
            // then report that it cleared review state, ending isolation and emptying the
            // selection.
            native.ReplaceSelection(new[] { firstKey, secondKey });
            ExecuteShortcut(ShortcutAction.ToggleIsolate);
            var shortcutIsolationApplied = native.IsolateActive && native.SelectionCount == 2;
            var escapeReportedReviewClearance = HandleEscape();
            var escapeClearsReview = escapeReportedReviewClearance
                && !native.IsolateActive && native.SelectionCount == 0;
            // A second Escape must stop the measure tool that the shortcut just turned on.
            ExecuteShortcut(ShortcutAction.ToggleMeasure);
            var measureActiveBeforeEscape = native.MeasureActive;
            HandleEscape();
            var escapeStopsMeasure = measureActiveBeforeEscape && !native.MeasureActive;
            // Toggling the projection must flip orthographic mode while keeping the eye position,
            // yaw and pitch exactly equal. A missing camera fails the check.
            var beforeProjection = native.CaptureWorkstand();
            var projectionStartedOrthographic = native.Orthographic;
            ExecuteShortcut(ShortcutAction.ToggleProjection);
            var afterProjection = native.CaptureWorkstand();
            var projectionTogglePreservesCamera = native.Orthographic != projectionStartedOrthographic
                && beforeProjection.Camera is { } projectionBefore
                && projectionBefore.EyeWorld.SequenceEqual(
                    afterProjection.Camera?.EyeWorld ?? Array.Empty<double>())
                && projectionBefore.Yaw == afterProjection.Camera?.Yaw
                && projectionBefore.Pitch == afterProjection.Camera?.Pitch;
            // After the interaction is cancelled the selection is empty. Hiding must then be
            // refused and show a hint asking for a selection first.
            native.CancelReviewInteraction();
            var emptySelectionVisibleRejection = !ExecuteReviewCommand(ReviewCommand.HideSelection)
                && modeHint.Text.Contains("selecteer eerst", StringComparison.OrdinalIgnoreCase);

            var runtimeAfter = native.GetRuntimeSessionDiagnostics();
            var interactionAfter = native.GetInteractionDiagnostics();
            // GPU resource objects and draw calls must equal the baselines taken before the
            // shortcut phase.
            var resourcesAndDrawCallsStable =
                runtimeAfter.GpuResourceObjectCount == runtimeBefore.GpuResourceObjectCount
                && interactionAfter.DrawCalls == interactionBefore.DrawCalls;
            // Resets visibility and measurements, then waits up to 3 seconds for measure and
            // selection to settle; the wait result is not checked.
            native.ShowAll();
            native.ClearMeasure();
            await WaitUntilAsync(MeasureAndSelectionSettled, 3000);

            // With no measurements, the clear item (index 1) must be disabled and show a count of
            // 0. Item 0 arms measuring and must appear checked in a rebuilt menu. Clicking it
            // again stops measuring.
            var measureItems = GetContextMenuItems(BuildMeasureMenu());
            var measureClearDisabled = !measureItems[1].IsEnabled
                && Equals(measureItems[1].Header, "Meetpunten wissen (0)");
            ClickMenuItem(measureItems[0]);
            var measureArmed = native.MeasureActive && Equals(btnTbMeasure.Tag, "on");
            var measureItemsWhileActive = GetContextMenuItems(BuildMeasureMenu());
            var measureChecked = measureItemsWhileActive[0].IsChecked;
            ClickMenuItem(measureItemsWhileActive[0]);
            var measureStopped = !native.MeasureActive && btnTbMeasure.Tag == null;
            // Adds a test measurement from the hit point to a point 500 units further along X. The
            // clear item must then show a count of 1, be enabled and carry the clear-measure
            // command.
            var measurementAdded = native.AddMeasurementForTest(
                contextHit.Point, contextHit.Point + new Vector3(500f, 0f, 0f), false);
            var clearMeasureItem = GetContextMenuItems(BuildMeasureMenu())[1];
            var clearMeasureItemContract = Equals(clearMeasureItem.Header, "Meetpunten wissen (1)")
                && clearMeasureItem.IsEnabled
                && clearMeasureItem.Tag is ReviewCommand.ClearMeasure;
            ClickMenuItem(clearMeasureItem);
            var measurementsCleared = native.MeasurementCount == 0;
            var measureMenuContract = measureClearDisabled && measureArmed && measureChecked
                && measureStopped && measurementAdded && clearMeasureItemContract && measurementsCleared;

            // Switches to the top view so that fitting has something to change. The hint is
            // blanked first, so the exact hint text proves that the fit command itself wrote it.
            native.SetStandardView(NativeViewer.StandardView.Top);
            var viewItems = GetContextMenuItems(BuildViewsMenu());
            if (modeHint != null)
                modeHint.Text = "";
            ClickMenuItem(viewItems[0]);
            var fitApplied = viewItems[0].Tag is ReviewCommand.Fit
                && modeHint?.Text == "Model passend in beeld";
            var orthographicBefore = native.Orthographic;
            // Item 7 of a freshly built views menu must toggle the projection. The original
            // projection is restored afterwards.
            ClickMenuItem(GetContextMenuItems(BuildViewsMenu())[7]);
            var projectionToggled = native.Orthographic != orthographicBefore;
            SetProjection(orthographicBefore, false);
            var viewsMenuContract = fitApplied && projectionToggled
                && viewItems.All(item => item.IsEnabled);

            // Each menu is rebuilt before every click, so item checked states and tags reflect the
            // current panels. Items 0 and 1 must each open and then close their panel and the
            // toolbar tag.
            ClickMenuItem(GetContextMenuItems(BuildLocationMenu())[0]);
            var sunOpened = sunPanel.Visibility == Visibility.Visible && Equals(btnTbLocation.Tag, "on");
            ClickMenuItem(GetContextMenuItems(BuildLocationMenu())[0]);
            var sunClosed = sunPanel.Visibility != Visibility.Visible && btnTbLocation.Tag == null;
            ClickMenuItem(GetContextMenuItems(BuildLocationMenu())[1]);
            var coordinatesOpened = coordinatesPanel.Visibility == Visibility.Visible
                && Equals(btnTbLocation.Tag, "on")
                && coordinatesList.Children.Count > 0;
            ClickMenuItem(GetContextMenuItems(BuildLocationMenu())[1]);
            var coordinatesClosed = coordinatesPanel.Visibility != Visibility.Visible && btnTbLocation.Tag == null;
            var locationMenuContract = sunOpened && sunClosed && coordinatesOpened && coordinatesClosed;

            // The colour-mode item must be enabled exactly when semantic colour modes are
            // available. When it is disabled, the open and close results stay true.
            var colorModeItem = GetContextMenuItems(BuildCheckMenu())[0];
            var colorModeAvailability = colorModeItem.IsEnabled == native.SemanticColorModesAvailable;
            var parameterCheckOpened = true;
            var parameterCheckClosed = true;
            if (colorModeItem.IsEnabled)
            {
                ClickMenuItem(colorModeItem);
                parameterCheckOpened = parameterCheckPanel.Visibility == Visibility.Visible
                    && Equals(btnTbCheck.Tag, "on");
                ClickMenuItem(GetContextMenuItems(BuildCheckMenu())[0]);
                parameterCheckClosed = parameterCheckPanel.Visibility != Visibility.Visible
                    && btnTbCheck.Tag == null;
            }
            // Without analysis tools in the build, the viewer-tools steps are skipped and count as
            // passed.
            var viewerToolsOpened = !ViewerBuild.HasAnalysisTools;
            var viewerToolsClosed = !ViewerBuild.HasAnalysisTools;
            if (ViewerBuild.HasAnalysisTools)
            {
                ClickMenuItem(GetContextMenuItems(BuildCheckMenu())[1]);
                viewerToolsOpened = viewerToolsPanel.Visibility == Visibility.Visible
                    && Equals(btnTbCheck.Tag, "on");
                ClickMenuItem(GetContextMenuItems(BuildCheckMenu())[1]);
                viewerToolsClosed = viewerToolsPanel.Visibility != Visibility.Visible
                    && btnTbCheck.Tag == null;
            }
            var checkMenuContract = colorModeAvailability && parameterCheckOpened && parameterCheckClosed
                && viewerToolsOpened && viewerToolsClosed;

            // Hides one element and then a second, waiting up to 3 seconds each time for the
            // notice to report the new count. The notice text is recorded at each step.
            native.ShowAll();
            native.ReplaceSelection(firstKey);
            ExecuteReviewCommand(ReviewCommand.HideSelection);
            var noticeOneHidden = await WaitUntilAsync(HiddenNoticeShowsOneElement, 3000);
            var noticeTextOne = hiddenNoticeText.Text;
            native.ReplaceSelection(secondKey);
            ExecuteReviewCommand(ReviewCommand.HideSelection);
            var noticeTwoHidden = await WaitUntilAsync(HiddenNoticeTextIsTwoElements, 3000);
            var noticeTextTwo = hiddenNoticeText.Text;
            var noticeScreenshot = System.IO.Path.Combine(outDir, "melding-verborgen.png");
            await Task.Delay(150);
            // The notice is captured while it shows two hidden elements. Show-all from the notice
            // must collapse it and make both elements visible again.
            CaptureElement(hiddenNotice, noticeScreenshot);
            ClickButton(btnHiddenShowAll);
            var noticeGone = await WaitUntilAsync(HiddenNoticeCollapsed, 3000);
            var hiddenShowAllWorks = native.ElementsVisibleState(firstKey.ModelSlot, new[] { firstKey.LocalIndex }) == true
                && native.ElementsVisibleState(secondKey.ModelSlot, new[] { secondKey.LocalIndex }) == true;
            // Isolating the hit element must produce an isolation notice. Show-all from the notice
            // must end isolation. The diagnostics string records the state and layout counts
            // either way.
            native.IsolateElement(contextKey);
            var hiddenStateBeforeTopology = native.GetHiddenState();
            var activeBeforeTopology = native.IsolateActive;
            var barsBeforeTopology = _viewportBarsLayoutCount;
            var isolationNoticeShown = await WaitUntilAsync(HiddenNoticeShowsIsolation, 3000);
            manifest["isolationNoticeDiagnostics"] = $"isolatie {activeBeforeTopology}, telling {hiddenStateBeforeTopology}, " +
                $"daarna {native.GetHiddenState()}, melding {hiddenNotice.Visibility} '{hiddenNoticeText.Text}', " +
                $"plaatsingen {barsBeforeTopology}->{_viewportBarsLayoutCount}";
            var isolationNoticeText = hiddenNoticeText.Text;
            ClickButton(btnHiddenShowAll);
            var isolationNoticeCleared = await WaitUntilAsync(HiddenNoticeCollapsed, 3000) && !native.IsolateActive;
            // Hiding a whole model must produce the model notice. Show-all must collapse the
            // notice and make the element visible again.
            native.SetModelVisible(firstKey.ModelSlot, false);
            var modelNoticeShown = await WaitUntilAsync(HiddenNoticeShowsOneModel, 3000);
            var hiddenModelText = hiddenNoticeText.Text;
            ClickButton(btnHiddenShowAll);
            var modelNoticeCleared = await WaitUntilAsync(HiddenNoticeCollapsed, 3000)
                && native.ElementsVisibleState(firstKey.ModelSlot, new[] { firstKey.LocalIndex }) == true;

            // These rects stay empty, and the check stays false, when no section can be activated.
            var noticeClearsSectionPanel = false;
            var noticeBounds = Rect.Empty;
            var sectionDockBounds = Rect.Empty;
            if (native.TryActivateSection(contextHit))
            {
                native.ReplaceSelection(firstKey);
                ExecuteReviewCommand(ReviewCommand.HideSelection);
                await WaitUntilAsync(HiddenNoticeVisible, 3000);
                await Task.Delay(250);
                LayoutViewportBars();
                var panelBounds = native.GetViewportPanelBounds();
                // Looks up the laid-out rects of the notice and the section handle dock by
                // reference in the viewer's panel list. A missing entry yields an empty rect.
                noticeBounds = panelBounds.FirstOrDefault(
                    entry => ReferenceEquals(entry.Item1, hiddenNotice)).Item2;
                sectionDockBounds = panelBounds.FirstOrDefault(
                    entry => ReferenceEquals(entry.Item1, native.SectionHandleDock)).Item2;
                // Shrinks the notice by 10 on each side before the overlap test, so touching edges
                // do not count. For example, a 300×40 rect becomes 280×20. Inflate is skipped for
                // an empty rect, which WPF cannot inflate.
                var shrunkNotice = noticeBounds;
                if (!shrunkNotice.IsEmpty) shrunkNotice.Inflate(-10, -10);
                // The notice must not overlap the dock and must lie entirely below it.
                noticeClearsSectionPanel = !shrunkNotice.IsEmpty
                    && !sectionDockBounds.IsEmpty
                    && !shrunkNotice.IntersectsWith(sectionDockBounds)
                    && shrunkNotice.Top > sectionDockBounds.Bottom;
                native.ClearAllSections();
                native.ShowAll();
                await WaitUntilAsync(HiddenNoticeCollapsed, 3000);
            }
            // The notice contract also requires the notice screenshot to exist and the notice to
            // clear the section dock.
            var hiddenNoticeContract = noticeOneHidden && noticeTwoHidden && noticeGone && hiddenShowAllWorks
                && isolationNoticeShown && isolationNoticeCleared && modelNoticeShown && modelNoticeCleared
                && noticeClearsSectionPanel
                && File.Exists(noticeScreenshot);

            // The selection bar must appear within 3 seconds and list its actions in exactly this
            // order, ending with the close glyph.
            native.ReplaceSelection(firstKey);
            var barShown = await WaitUntilAsync(SelectionBarVisible, 3000);
            var barActionLabels = SelectionBarActions().Select(action => action.Item2).ToArray();
            var barActionsContract = barActionLabels.SequenceEqual(new[]
                { "Isoleer", "Verberg", "Transparant", "Kleur", "Selecteer gelijke", "Eigenschappen", "×" });
            var categoryBar = native.GetElementInfo(firstKey)?.Category ?? "";
            var countBar = selectionBarCount.Text;
            // A single selection shows "1 element", followed by " · category" only when the
            // element has a category.
            var barCategoryModeContract =
                countBar == $"1 element{(categoryBar.Length > 0 ? $" · {categoryBar}" : "")}";
            // For a similar-category selection, the count uses the N0 format, which groups
            // thousands in the current culture.
            var barSimilarCount = native.SelectSimilar(contextKey, NativeViewer.SimilarScope.SameCategory);
            var categorySelection = native.GetElementInfo(contextKey)?.Category ?? "";
            var multipleCountBar = selectionBarCount.Text;
            var barMultipleCategoryContract = barSimilarCount > 1 && categorySelection.Length > 0
                && multipleCountBar == $"{barSimilarCount:N0} elementen · {categorySelection}";
            var barScreenshot = System.IO.Path.Combine(outDir, "balk-bij-selectie.png");
            await Task.Delay(150);
            CaptureElement(selectionBar, barScreenshot);

            native.ReplaceSelection(firstKey);
            ClickButton(btnBarHide);
            // Hiding from the bar must hide the element and clear the selection. The bar must be
            // hidden at once and still hidden after the wait.
            var hiddenFromBar = native.ElementsVisibleState(firstKey.ModelSlot, new[] { firstKey.LocalIndex }) is false
                && native.SelectionCount == 0;
            var barHiddenAfterHide = selectionBar.Visibility != Visibility.Visible;
            var barStaysHidden = await WaitUntilAsync(SelectionBarHidden, 3000);
            native.ShowAll();
            // Isolating from the bar must keep the selection size for both a pair and a single
            // element.
            await WaitUntilAsync(ViewportSettled, 3000);
            native.ReplaceSelection(new[] { firstKey, secondKey });
            ClickButton(btnBarIsolate);
            var barIsolatesPair = native.IsolateActive && native.SelectionCount == 2;
            native.ReplaceSelection(firstKey);
            ClickButton(btnBarIsolate);
            var barIsolatesSingle = native.IsolateActive && native.SelectionCount == 1;
            native.ShowAll();
            native.ReplaceSelection(firstKey);
            ClickButton(btnBarTransparent);
            // Transparency from the bar affects exactly the selected element and clears the
            // selection.
            var barTransparent = native.UserTransparentCount == 1
                && native.IsUserTransparent(firstKey) && native.SelectionCount == 0;
            native.ClearUserTransparency();
            native.ReplaceSelection(firstKey);
            ClickButton(btnBarColor);
            // The bar's colour button opens a toolbar menu. Its tags must be the palette tags in
            // order, followed by "reset" and "clear".
            var colorMenu = _openToolbarMenu;
            var colorTags = colorMenu?.Items.OfType<MenuItem>()
                .Select(item => item.Tag as string ?? "")
                .ToArray() ?? Array.Empty<string>();
            var barColorMenuContract = colorMenu != null
                && colorMenu.IsOpen
                && colorMenu.PlacementTarget == btnBarColor
                && colorTags.SequenceEqual(UserColorPalette.Select(entry => entry.Item2)
                    .Concat(new[] { "reset", "clear" }));
            // Clicks the first palette entry, then closes the menu explicitly, since the menu is
            // shown by the probe rather than by a real pointer click.
            colorMenu?.Items.OfType<MenuItem>().First().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            if (colorMenu != null)
                colorMenu.IsOpen = false;
            var barTintedSelection = native.UserColoredCount == 1 && native.SelectionHasUserColor;
            native.ClearUserColors();
            native.ReplaceSelection(contextKey);
            // The similar menu's second item is the same-category scope. The resulting selection
            // must match the category count found by the bar earlier.
            ClickButton(btnBarSimilar);
            var similarMenu = _openToolbarMenu;
            var similarTags = similarMenu?.Items.OfType<MenuItem>()
                .Select(item => item.Tag)
                .ToArray() ?? Array.Empty<object>();
            var barSimilarMenuContract = similarMenu != null
                && similarMenu.IsOpen
                && similarTags.SequenceEqual(new object[]
                    { NativeViewer.SimilarScope.SameType, NativeViewer.SimilarScope.SameCategory, NativeViewer.SimilarScope.SameModel });
            similarMenu?.Items.OfType<MenuItem>().ElementAt(1).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            if (similarMenu != null)
                similarMenu.IsOpen = false;
            var barSimilarSelectsCategory = native.SelectionCount == barSimilarCount
                && native.IsElementSelected(contextKey);
            native.ReplaceSelection(new[] { firstKey, secondKey });
            CloseProperties();
            // Properties from the bar must open the panel for a two-element selection. The clear
            // button must empty the selection and hide the bar. The toolbar menus must close
            // within 2 seconds.
            ClickButton(btnBarProperties);
            var barPropertiesOpened = propPanel.Visibility == Visibility.Visible
                && native.SelectionCount == 2;
            CloseProperties();
            ClickButton(btnBarClear);
            var barCleared = native.SelectionCount == 0
                && selectionBar.Visibility != Visibility.Visible;
            var toolbarMenusClosed = await WaitUntilAsync(ToolbarMenuClosed, 2000);

            // Measures the bar's inner rect from the viewer's panel list. It must be present and
            // must overlap neither the navigation map nor the sun panel.
            native.ReplaceSelection(firstKey);
            await Task.Delay(250);
            var barPanelBounds = native.GetViewportPanelBounds();
            var barRect = SelectionBarInnerRect(barPanelBounds);
            var barPanelListed = barPanelBounds.Any(entry => IsLayoutEntryOf(entry, selectionBar));
            var barClearOfMap = !barRect.IsEmpty
                && !BarOverlapsPanels(barRect, barPanelBounds, new FrameworkElement[] { native.NavigationMapPanel, sunPanel });
            // Compact, raised and layout-trace values are recorded with and without the sun panel,
            // for the manifest only.
            var barCompactWithoutSun = _selectionBarCompact;
            var barTraceWithoutSun = _selectionBarLayoutTrace;
            var barLayoutsWithoutSun = _viewportBarsLayoutCount;
            // Changing the selection while the sun panel is open forces the bar to be placed again
            // with the sun panel present.
            ToggleSunPanel();
            native.ReplaceSelection(secondKey);
            await Task.Delay(300);
            var sunPanelBounds = native.GetViewportPanelBounds();
            var barRectWithSun = SelectionBarInnerRect(sunPanelBounds);
            var barClearOfSun = !barRectWithSun.IsEmpty
                && !BarOverlapsPanels(barRectWithSun, sunPanelBounds, new FrameworkElement[] { native.NavigationMapPanel, sunPanel });
            var barCompactWithSun = _selectionBarCompact;
            var barRaisedWithSun = _selectionBarRaised;
            var barTraceWithSun = _selectionBarLayoutTrace;
            var barLayoutsWithSun = _viewportBarsLayoutCount;
            // Closes the sun panel again. Emptying the selection must hide the bar.
            ToggleSunPanel();
            native.ReplaceSelection(Array.Empty<NativeViewer.ElementKey>());
            var barGoneWhenEmpty = selectionBar.Visibility != Visibility.Visible;
            var selectionBarContract = barShown && barActionsContract && barCategoryModeContract
                && barMultipleCategoryContract && hiddenFromBar && barHiddenAfterHide && barStaysHidden
                && barIsolatesPair && barIsolatesSingle && barTransparent && barColorMenuContract
                && barTintedSelection && barSimilarMenuContract && barSimilarSelectsCategory
                && barPropertiesOpened && barCleared && toolbarMenusClosed && barPanelListed
                && barClearOfMap && barClearOfSun && barGoneWhenEmpty
                && File.Exists(barScreenshot);
            // Records the individual results and rect diagnostics, so a failed contract can be
            // traced to its step. An empty rect is written as a fixed word instead of numbers.
            manifest["measureMenuContract"] = measureMenuContract;
            manifest["viewsMenuContract"] = viewsMenuContract;
            manifest["locationMenuContract"] = locationMenuContract;
            manifest["checkMenuContract"] = checkMenuContract;
            manifest["hiddenNoticeTexts"] = $"{noticeTextOne} | {noticeTextTwo} | {isolationNoticeText} | {hiddenModelText}";
            manifest["hiddenNoticeContract"] = hiddenNoticeContract;
            manifest["noticeClearOfSectionDock"] = noticeClearsSectionPanel;
            manifest["noticeRect"] = noticeBounds.IsEmpty ? "leeg" : noticeBounds.ToString(CultureInfo.InvariantCulture);
            manifest["sectionDockRect"] = sectionDockBounds.IsEmpty ? "leeg" : sectionDockBounds.ToString(CultureInfo.InvariantCulture);
            manifest["noticeScreenshot"] = noticeScreenshot;
            manifest["selectionBarActions"] = string.Join(", ", barActionLabels);
            manifest["selectionBarTexts"] = countBar + " | " + multipleCountBar;
            manifest["selectionBarContract"] = selectionBarContract;
            manifest["selectionBarChecks"] = $"getoond {barShown}, acties {barActionsContract}, aantal {barCategoryModeContract}, categorie {barMultipleCategoryContract}, " +
                $"verberg {hiddenFromBar}/{barHiddenAfterHide}/{barStaysHidden}, isoleer {barIsolatesPair}/{barIsolatesSingle}, " +
                $"transparant {barTransparent}, kleur {barColorMenuContract}/{barTintedSelection}, gelijke {barSimilarMenuContract}/{barSimilarSelectsCategory}, " +
                $"eigenschappen {barPropertiesOpened}, wissen {barCleared}, menu's dicht {toolbarMenusClosed}, leeg weg {barGoneWhenEmpty}";
            manifest["selectionBarRect"] = barRect.IsEmpty ? "leeg" : barRect.ToString(CultureInfo.InvariantCulture);
            manifest["selectionBarRectWithSun"] = barRectWithSun.IsEmpty ? "leeg" : barRectWithSun.ToString(CultureInfo.InvariantCulture);
            manifest["selectionBarCompact"] = $"zonder zonpaneel {barCompactWithoutSun}, met zonpaneel {barCompactWithSun}, verhoogd {barRaisedWithSun}";
            manifest["selectionBarClearOfMapAndSun"] = barClearOfMap && barClearOfSun;
            manifest["selectionBarLayoutTrace"] = $"zonder zon ({barLayoutsWithoutSun} plaatsingen): {barTraceWithoutSun} || met zon ({barLayoutsWithSun}): {barTraceWithSun}";
            // Lists every panel rect from the sun-panel layout, rounded to whole units, as
            // name=[x,y w×h].
            manifest["selectionBarAllRects"] = string.Join(" ", sunPanelBounds.Select(entry =>
                $"{entry.Item1.Name}=[{entry.Item2.X:0},{entry.Item2.Y:0} {entry.Item2.Width:0}x{entry.Item2.Height:0}]"));
            manifest["hiddenNoticeChecks"] = $"een {noticeOneHidden}, twee {noticeTwoHidden}, weg {noticeGone}, terug {hiddenShowAllWorks}, " +
                $"isolatie {isolationNoticeShown}/{isolationNoticeCleared}, model {modelNoticeShown}/{modelNoticeCleared}, " +
                $"doorsnede {noticeClearsSectionPanel}";
            manifest["selectionBarScreenshot"] = barScreenshot;

            // Marks the whole category with a colour and transparency before replacing the model,
            // to check which marks carry over.
            native.ShowAll();
            var markedCount = native.SelectSimilar(contextKey, NativeViewer.SimilarScope.SameCategory);
            native.SetSelectionUserColor(new Vector3(214f / 255f, 69f / 255f, 65f / 255f));
            native.SetSelectionTransparent(true);
            // The other model is looked up next to the source file. An empty directory part falls
            // back to a relative path.
            var otherModelPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(source) ?? "", "duplex-mep-v12.galnetra");
            // Replacing with the same file must carry every mark (first item equal to the marked
            // count) and lose none (second item zero). Color and transparency must still apply to
            // the hit element.
            var sameFileMarks = await ReplaceAndAwaitCarriedMarksAsync(source);
            native.ReplaceSelection(contextKey);
            var colorKept = native.SelectionHasUserColor;
            var transparencyKept = native.IsUserTransparent(contextKey);
            // When the other file is missing, (-2, -2) makes the lost-marks check fail.
            var otherModelMarks = File.Exists(otherModelPath)
                ? await ReplaceAndAwaitCarriedMarksAsync(otherModelPath)
                : (-2, -2);
            var replaceHint = modeHint?.Text ?? "";
            // The other model must carry no marks and lose some. No colour or transparency may
            // remain, and the hint must report marks that were not found again.
            var userMarksReplaceContract = markedCount == similarCategoryCount
                && sameFileMarks.Item1 == markedCount
                && sameFileMarks.Item2 == 0
                && colorKept
                && transparencyKept
                && otherModelMarks.Item2 > 0
                && otherModelMarks.Item1 == 0
                && native.UserColoredCount == 0
                && native.UserTransparentCount == 0
                && replaceHint.Contains("niet teruggevonden", StringComparison.Ordinal);
            manifest["userMarksReplace"] = $"zelfde bestand: {sameFileMarks.Item1} gemarkeerd, {sameFileMarks.Item2} weg; " +
                $"ander model ({System.IO.Path.GetFileName(otherModelPath)}): {otherModelMarks.Item1} gemarkeerd, {otherModelMarks.Item2} weg";
            manifest["userMarksReplaceHint"] = replaceHint;
            manifest["userMarksReplaceContract"] = userMarksReplaceContract;

            // Copies the sources before clearing the list, so their artifacts can be cleaned up
            // after the session has gone down to zero models.
            var ownedSources = _nativeSources.ToArray();
            _nativeSources.Clear();
            ApplyNativeSession(false, false);
            await WaitForRuntimeSessionAsync(0, true);
            // With no models loaded, isolation must be refused with a hint to open a model first.
            var noModelVisibleRejection = !ExecuteReviewCommand(ReviewCommand.ToggleIsolate)
                && modeHint != null
                && modeHint.Text.Contains("Open eerst", StringComparison.OrdinalIgnoreCase);
            CleanupOwnedArtifacts(ownedSources);

            // Each viewport panel must have its own HwndSource, with a non-zero handle different
            // from the main window's. &= keeps the flag false once any panel fails.
            var windowHandle = new WindowInteropHelper(this).Handle;
            var panelsInOverlay = new JsonObject();
            var panelsHosted = true;
            foreach (var (panelName, panel) in new (string, FrameworkElement)[]
            {
                ("propPanel", propPanel),
                ("sunPanel", sunPanel),
                ("updateBanner", updateBanner),
                ("defaultBanner", defaultBanner),
                ("shortcutHelpPanel", shortcutHelpPanel),
                ("hiddenNotice", hiddenNotice),
                ("selectionBar", selectionBar)
            })
            {
                var panelSource = PresentationSource.FromVisual(panel) as HwndSource;
                var hosted = panelSource != null
                    && panelSource.Handle != IntPtr.Zero
                    && panelSource.Handle != windowHandle;
                panelsInOverlay[panelName] = hosted;
                panelsHosted &= hosted;
            }
            manifest["viewportPanelsInOverlay"] = panelsInOverlay;
            manifest["viewportPanelsHosted"] = panelsHosted;
            manifest["modelRowActionsInline"] = modelRowActionsInline;
            manifest["modelRowActionLabels"] = string.Join(",", modelActionLabels);
            manifest["sidebarWidthPersisted"] = sidebarWidthPersisted;
            manifest["sidebarClamped"] = sidebarClamped;
            // The overall flag combines every contract and also requires the help screenshot on
            // disk.
            manifest["ok"] = userMarksReplaceContract && sidebarSectionsContract && alphabeticalModels
                && panelsHosted && measureMenuContract && viewsMenuContract && locationMenuContract
                && checkMenuContract && hiddenNoticeContract && selectionBarContract && modelRowActionsInline
                && sidebarWidthPersisted && sidebarClamped && displaySettingsContract && displayClockContract
                && routingContract && routedKeyPath && armedSection && cancelledSection && sectionMenuApplied
                && gizmoContract && helpPreservesWorkstand && helpShowsWasd && helpShowsSectionGrip
                && selectedByHit && keepsPropertiesClosed && menuUsesCentralCommands && menuPropertiesApplied
                && menuSectionApplied && menuHideApplied && shortcutUndoApplied && shortcutRedoApplied
                && showAllRestored && shortcutIsolationApplied && escapeClearsReview && contextMenuKeepsKeyboard
                && escapeStopsMeasure && projectionTogglePreservesCamera && emptySelectionVisibleRejection
                && noModelVisibleRejection && resourcesAndDrawCallsStable
                && File.Exists(helpPath);
            manifest["sidebarSectionsContract"] = sidebarSectionsContract;
            manifest["loadedModelsAlphabetical"] = alphabeticalModels;
            // Stores the displayed row order so a failed alphabetical check shows the actual
            // order.
            manifest["loadedModelOrder"] = new JsonArray(modelNames.Select(name => (JsonNode)name).ToArray());
            manifest["sidebarHeaderContract"] = modelHeaderBound;
            manifest["sidebarCollapsedStatePreserved"] = bothCollapsedPreservesData;
            manifest["sidebarExpandedStatePreserved"] = bothExpandedPreservesData;
            manifest["sidebarFreesHeight"] = sidebarFreesHeight;
            manifest["displayOptionsWhileModelCollapsed"] = displayOptionsWhileModelCollapsed;
            manifest["sidebarModelExpandedHeight"] = Math.Round(expandedQuality, 1);
            manifest["sidebarModelCollapsedHeight"] = Math.Round(bothCollapsedQuality, 1);
            manifest["sidebarContentExpandedHeight"] = Math.Round(expandedModel, 1);
            manifest["sidebarContentCollapsedHeight"] = Math.Round(bothCollapsedModel, 1);
            manifest["sidebarScreenshot"] = sidebarImagePath;
            manifest["displaySettingsContract"] = displaySettingsContract;
            manifest["displaySettingsPersisted"] = displaySettingsPersisted;
            manifest["profileDifference"] = profileDifference;
            manifest["balancedMsaa"] = standardBalanced.MsaaSamples;
            manifest["balancedShadows"] = standardBalanced.ShadowsDesired;
            manifest["balancedSsao"] = standardBalanced.SsaoDesired;
            manifest["highMsaa"] = highQuality.MsaaSamples;
            manifest["highSsao"] = highQuality.SsaoDesired;
            manifest["highShadows"] = highQuality.ShadowsDesired;
            manifest["balancedAutomaticEdges"] = standardBalanced.EdgeDesired;
            manifest["balancedAutomaticEdgeAlpha"] = standardBalanced.EdgeAlpha;
            manifest["balancedAutomaticEdgeRadius"] = standardBalanced.EdgeRadius;
            manifest["balancedExplicitEdges"] = balancedExplicitEdges.EdgeDesired && balancedExplicitEdges.EdgeActive;
            manifest["explicitEdgesOff"] = !edgesOff.EdgeDesired && !edgesOff.EdgeActive;
            manifest["highAutomaticEdges"] = highQuality.EdgeDesired && highQuality.EdgeActive;
            manifest["highAutomaticEdgeAlpha"] = highQuality.EdgeAlpha;
            manifest["presentationAutomaticEdgeAlpha"] = presentationQuality.EdgeAlpha;
            manifest["displayClockContract"] = displayClockContract;
            manifest["orientationGizmoContract"] = gizmoContract;
            manifest["orientationGizmoHeading"] = gizmoFront.Heading;
            manifest["orientationGizmoUpdates"] = gizmoFront.Updates;
            // Counter differences over the wake window and the idle period, in the same units the
            // viewer reports.
            manifest["compositionTicksDuringWake"] = wakeActive.CompositionTicks - wakeStart.CompositionTicks;
            manifest["renderFramesDuringWake"] = wakeActive.RenderFrames - wakeStart.RenderFrames;
            manifest["renderFramesAfterIdle"] = idleAfterWake.RenderFrames - wakeEnd.RenderFrames;
            manifest["focusGuards"] = routingContract;
            manifest["routedKeyPath"] = routedKeyPath;
            manifest["toolbarSectionArms"] = armedSection;
            manifest["toolbarSectionCancels"] = cancelledSection;
            manifest["toolbarSectionMenu"] = sectionMenuApplied;
            manifest["routing"] = routing;
            manifest["helpPreservesWorkstand"] = helpPreservesWorkstand;
            manifest["helpShowsWasd"] = helpShowsWasd;
            manifest["helpShowsSectionGrip"] = helpShowsSectionGrip;
            manifest["helpScreenshot"] = helpPath;
            manifest["contextTargetsHit"] = selectedByHit;
            manifest["contextKeepsPropertiesClosed"] = keepsPropertiesClosed;
            manifest["menuUsesCentralCommands"] = menuUsesCentralCommands;
            manifest["menuPropertiesApplied"] = menuPropertiesApplied;
            manifest["menuSectionApplied"] = menuSectionApplied;
            manifest["menuHideApplied"] = menuHideApplied;
            manifest["shortcutUndoApplied"] = shortcutUndoApplied;
            manifest["shortcutRedoApplied"] = shortcutRedoApplied;
            manifest["showAllPreservesSection"] = showAllPreservesSection;
            manifest["contextMenuKeepsKeyboard"] = contextMenuKeepsKeyboard;
            manifest["contextMenuGlobalF1"] = contextMenuGlobalF1;
            manifest["contextMenuEscapeHandled"] = contextMenuEscapeHandled;
            manifest["contextMenuOpenAfterEscape"] = escapeMenu.IsOpen;
            manifest["activeContextCleared"] = _activeReviewMenu == null;
            manifest["showAllRestored"] = showAllRestored;
            manifest["shortcutIsolation"] = shortcutIsolationApplied;
            manifest["escapeClearsReview"] = escapeClearsReview;
            manifest["escapeStopsMeasure"] = escapeStopsMeasure;
            manifest["projectionTogglePreservesCamera"] = projectionTogglePreservesCamera;
            manifest["emptySelectionVisibleRejection"] = emptySelectionVisibleRejection;
            manifest["noModelVisibleRejection"] = noModelVisibleRejection;
            // Stored separately from the combined stability result, so a mismatch shows which of
            // the two counts changed.
            manifest["gpuResourcesStable"] = runtimeAfter.GpuResourceObjectCount == runtimeBefore.GpuResourceObjectCount;
            manifest["drawCallsStable"] = interactionAfter.DrawCalls == interactionBefore.DrawCalls;
        }
        catch (Exception ex)
        {
            // Writes ok=false with the full exception text. Entries added before the exception
            // remain in the manifest.
            manifest["ok"] = false;
            manifest["error"] = ex.ToString();
        }

        // The manifest always goes to daily-controls.json in the output folder, written as
        // indented JSON.
        var manifestPath = System.IO.Path.Combine(outDir, "daily-controls.json");
        await File.WriteAllTextAsync(manifestPath, manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // Shuts down only after the manifest write has completed.
        Application.Current.Shutdown();
    }
}
