/*
 * Sets up the main window and handles its display options. The constructor creates state, hands
 * overlay panels to the native viewer, and applies persisted settings to both the controls and the
 * viewer. It then subscribes to viewer events, posting most of them to the UI dispatcher. Those
 * events update hint and status text, and a failed load rolls back to the last successful model
 * session. The handlers below write each user choice back to settings and the viewer. They cover
 * quality, edge style, colour mode, background, sidebar width, section style and the geometry
 * engine. The `_settingsApplied` flag keeps the startup selection of combo items from writing
 * settings back.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using OpenTK.Mathematics;
using Xbim.Common;
using Xbim.ModelGeometry.Scene;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created with a one-second interval at Normal priority; nothing in this constructor starts
    /// it.
    /// </summary>
    private readonly DispatcherTimer _loadStatusTimer = new(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
    private string _selectionBarLayoutTrace = "";

    /// <summary>
    /// The order matters: fields first, then the XAML, then viewer panels, settings and UI
    /// refreshes, then the persisted display state, then `_settingsApplied`, event subscriptions
    /// and the Loaded/Closed hooks.
    /// </summary>
    public MainWindow()
    {
        // Collections, timers and defaults are created before `InitializeComponent`, so any
        // handler that runs while the XAML loads finds them non-null.
        _viewerToolRegistry = ViewerToolRegistry.CreateDefault(AppContext.BaseDirectory);
        _settings = new AppSettings();
        _modelSearchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _treeFocusDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
        _sunShadowDebounce = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(140) };
        _sunAnimationTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(40) };
        _sunLatitudeValue = DefaultSunLatitude;
        _sunLongitudeValue = DefaultSunLongitude;
        _sunYear = DateTime.Now.Year;
        _sunNorthSourceText = "standaard";
        _sunLocationSourceText = "standaard";
        _parameterVisibleCount = 250;
        _parameterCheckAvailabilityTip = "Open eerst een IFC of GALNETRA";
        _bcfIssues = new List<ReviewIssue>();
        _parameterRules = Array.Empty<SavedParameterRule>();
        // The environment variable replaces the default rule-library path only when it is present;
        // `??` falls back only on null.
        _parameterRuleLibraryPath = Environment.GetEnvironmentVariable("BRIVATO_RULELIBRARY_PATH")
            ?? ParameterRuleLibrary.DefaultPath;
        _storeyVisibilityGeneration = -1;
        _storeyFilterGroupsGeneration = -1;
        _storeyFilterGroups = Array.Empty<StoreyFilterGroup>();
        _converter = new ConverterProcessService();
        // Paths removed during a load are matched ignoring case, so the same file in different
        // casing counts once.
        _removedDuringLoad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _nativeSources = new List<NativeSessionSource>();
        _lastSuccessfulNativeSources = new List<NativeSessionSource>();
        _pendingArtifactCleanup = new List<NativeSessionSource>();
        _modelPanelModels = Array.Empty<SemanticModelSummary>();
        _retryFailedPaths = Array.Empty<string>();
        _curProps = "";
        _propGroupExpanded = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        _knownPropGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        InitializeComponent();

        // Each overlay element is handed to the viewer to be hosted over the viewport; the two
        // banners share one named layer.
        native.AttachViewportPanel(shortcutHelpPanel, false);
        native.AttachViewportLayer("neerzetten", modelDropOverlay, true);
        native.AttachViewportPanel(propPanel, true);
        native.AttachViewportPanel(sunPanel, true);
        native.AttachViewportLayer("balken", updateBanner, false);
        native.AttachViewportLayer("balken", defaultBanner, false);
        native.AttachViewportPanel(hiddenNotice, false);
        native.AttachViewportPanel(selectionBar, false);
        native.HiddenStateChanged += OnNativeHiddenStateChanged;
        // Bar layout is rescheduled whenever the set of viewport panels changes or the viewer is
        // resized.
        native.ViewportPanelsChanged += ScheduleViewportBarsLayout;
        native.SizeChanged += (_, _) => ScheduleViewportBarsLayout();
        PreferHighPerformanceGpu();
        LoadSettings();
        ConfigureSharePanel();
        // Stale worker files are swept on a thread-pool thread and not awaited, so window
        // construction does not wait for disk cleanup.
        _ = Task.Run(ConverterProcessService.SweepStaleWorkerFiles);
        InitializeViewerToolsUi();
        RefreshBcfUi();
        // Read after `LoadSettings`, so it reflects the persisted project rather than the
        // constructor default.
        _activeProjectId = _settings.ActiveProjectId;
        RefreshProjectChrome();
        RefreshRecentUi();
        RefreshProjectsUi();

        // Both persisted values are clamped before they index anything. For example, a saved
        // quality of 9 with four profiles becomes 3, and an edge style of 5 becomes 3; edge style
        // -1 means edges follow the quality profile.
        var savedQuality = Math.Clamp(_settings.QualityProfile, 0, DisplayQualityProfiles.Length - 1);
        var savedEdge = Math.Clamp(_settings.EdgeStyle, -1, 3);
        // The edge combo index is `savedEdge + 1`, so edge style -1 maps to the first item.
        qualityCombo.SelectedIndex = savedQuality;
        autoQualityCheck.IsChecked = _settings.AutoQuality;
        edgeStyleCombo.SelectedIndex = savedEdge + 1; // SelectionChanged → EdgeStyle_Changed
        // Subscribing before `SetQuality` and `SetAutoQuality` lets any state report those calls
        // raise reach the quality label.
        native.QualityStateChanged += OnNativeQualityStateChanged;
        native.SetQuality(DisplayQualityProfiles[savedQuality]);
        native.SetAutoQuality(_settings.AutoQuality);
        native.SetEdgeStyle(savedEdge);
        RefreshDisplayOptionsSummary();
        RefreshClashAvailability();
        ConfigureSunUi();
        ConfigureSectionStyleUi();
        ConfigureBackgroundUi();
        ConfigureShortcutHelp();
        ownEngineCheck.IsChecked = _settings.UseOwnGeometryEngine;

        // Width is clamped to 240–720, or the default when the stored value is not finite.
        sidebarColumn.Width = new GridLength(ClampSidebarWidth(_settings.SidebarWidth));
        // From here on, the Changed handlers that check this flag persist user choices; before
        // this point, the Configure* calls only select combo items.
        _settingsApplied = true;

        // Registered before `OnLoaded`, so the startup state is written first and after layout,
        // when `sidebarColumn.ActualWidth` is real.
        Loaded += (_, _) => WriteStartupStateIfRequested();
        LoadParameterRuleLibrary();

        native.SectionChanged += (on) => RefreshSectionButtonState();
        // When placement mode ends but planes remain, the hint shows how many are active out of
        // the maximum of six.
        native.SectionPlacementChanged += (on) =>
        {
            RefreshSectionButtonState();
            if (!on && native.SectionActive && modeHint != null)
            {
                modeHint.Text = $"{native.SectionPlaneCount}/6 doorsneden actief · sleep een greep om te verplaatsen";
            }
        };
        native.SectionStatusChanged += (message) => { if (modeHint != null) modeHint.Text = message; };
        // Reports only when some marks were dropped; the text is set through `BeginInvoke` so it
        // runs on the UI thread. N0 adds the current culture's group separators, for example 1200
        // becomes "1,200" or "1.200".
        native.UserMarksCarried += (carried, dropped) =>
        {
            if (dropped <= 0)
            {
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                if (modeHint != null)
                {
                    modeHint.Text = (dropped == 1 ? "1 element" : $"{dropped:N0} elementen")
                        + " met eigen kleur of transparantie niet teruggevonden in het nieuwe model; die markering is weg";
                }
            });
        };
        native.MeasureChanged += (on) =>
        {
            // The Tag "on" marks the toolbar button as active and null clears it; the
            // display-options button follows the same convention.
            btnTbMeasure.Tag = on ? "on" : null;
        };
        native.MeasureStatusChanged += (message) => { if (modeHint != null) modeHint.Text = message; };
        native.MeasureSnapPreparationChanged += _ =>
            Dispatcher.BeginInvoke(RefreshMeasureSnapPreparationStatus);
        native.SelectedElementChanged += OnNativeSelection;
        native.SelectionSetChanged += OnNativeSelectionSetChanged;
        native.ReviewContextRequested += OnNativeReviewContextRequested;

        // A one-shot debounce: the tick stops the timer and takes the pending selection, then
        // clears it so a later selection starts fresh. The focus task is not awaited.
        _treeFocusDebounce.Tick += (_, _) =>
        {
            _treeFocusDebounce.Stop();
            var pending = _pendingTreeFocus;
            _pendingTreeFocus = null;
            if (pending is not null)
            {
                _ = FocusTreeOnSelectionAsync(pending.Value.Item1, pending.Value.Item2);
            }
        };

        native.LoadCompleted += () => Dispatcher.BeginInvoke(OnNativeModelLoaded);
        // Rolls back to the last successful session. Sources whose Id was in that set keep their
        // artifacts and all others are cleaned up. For example, last successful {A,B} and current
        // {A,B,C} gives C cleaned up and the list reset to {A,B}. Pending restore, notice and
        // display names are cleared before the panels are rebuilt.
        native.LoadFailed += (msg) => Dispatcher.BeginInvoke(() =>
        {
            if (statusText != null)
            {
                statusText.Text = "Kon het model niet laden:\n" + msg;
                statusText.Visibility = Visibility.Visible;
            }
            if (modelStatus != null) modelStatus.Text = "Modelstatus: laden mislukt";
            var successfulIds = _lastSuccessfulNativeSources.Select(static source => source.Id).ToHashSet();
            CleanupOwnedArtifacts(_nativeSources.Where(source => !successfulIds.Contains(source.Id)));
            _nativeSources.Clear();
            _nativeSources.AddRange(_lastSuccessfulNativeSources);
            _pendingArtifactCleanup.Clear();
            _pendingWorkstandRestore = null;
            _pendingWorkstandNotice = null;
            _displayNames = null;
            UpdateNativeSaveName();
            SetSessionStatus("De wijziging is niet toegepast; de vorige modelsessie is behouden. " + msg, error: true);
            PopulateModelPanel();
            RefreshColorModeUi();
        });

        // Stopping inside the tick makes the search render once per pause rather than every 250
        // ms.
        _modelSearchDebounce.Tick += (_, _) =>
        {
            _modelSearchDebounce.Stop();
            RenderModelSearch();
        };

        // Index 0 is the program itself, so index 1 is the first user argument; it is remembered
        // only if the file exists, and `StartNativeShell` opens it later.
        var args = Environment.GetCommandLineArgs();
        if (args.Length > 1 && File.Exists(args[1]))
        {
            _openPath = args[1];
        }
        Loaded += OnLoaded;
        // Stops sun playback and shadow updates, and cancels every in-flight operation token
        // before deleting artifacts of both the current sources and those awaiting cleanup.
        Closed += (_, _) =>
        {
            StopSunPlayback(false);
            _sunShadowDebounce.Stop();
            _conversionCts?.Cancel();
            _parameterCheckCts?.Cancel();
            _clashCts?.Cancel();
            _bcfApplyCts?.Cancel();
            _viewerToolCts?.Cancel();
            CleanupOwnedArtifacts(_nativeSources);
            CleanupOwnedArtifacts(_pendingArtifactCleanup);
        };
    }

    /// <summary>
    /// Swaps the web view for the native viewer and opens any command-line file into it; with no
    /// viewer it does nothing.
    /// </summary>
    private void StartNativeShell()
    {
        if (native == null) return;
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        if (statusText != null) statusText.Visibility = Visibility.Visible;
        native.Focus();
        if (_openPath != null) OpenIntoNative(_openPath);
    }

    private void RefreshMeasureSnapPreparationStatus()
    {
        if (modelStatus == null || native == null || _conversionCts != null)
        {
            return; // Geen statusmelding over een actief laden/toevoegen heen.
        }
        // Building takes precedence over Failed. For example, Models=3, Building=0 and Failed=1
        // reports three loaded models with vertex/edge snap unavailable for one model. With zero
        // models the existing text is left as is.
        var diagnostics = native.GetMeasureSnapPreparationDiagnostics();
        if (diagnostics.Models == 0)
        {
            return;
        }
        var modelText = diagnostics.Models == 1 ? "1 model" : $"{diagnostics.Models} modellen";
        if (diagnostics.Building > 0)
        {
            modelStatus.Text = $"Modelstatus: {modelText} zichtbaar · hoekpunt- en randsnap voorbereiden…";
        }
        else if (diagnostics.Failed > 0)
        {
            var failedText = diagnostics.Failed == 1 ? "1 model" : $"{diagnostics.Failed} modellen";
            modelStatus.Text = $"Modelstatus: {modelText} geladen · oppervlaksnap actief; hoekpunt-/randsnap niet beschikbaar voor {failedText}";
        }
        else
        {
            modelStatus.Text = $"Modelstatus: {modelText} geladen";
        }
    }

    private void OpenIfc_Click(object sender, RoutedEventArgs e) => OpenViaDialog();

    /// <summary>
    /// Marks the load status as cancelling before cancelling the token, so the UI shows the cancel
    /// at once. The button is disabled so it cannot be pressed twice; `_conversionCts` itself is
    /// not cleared here.
    /// </summary>
    private void CancelLoad_Click(object sender, RoutedEventArgs e)
    {
        if (_conversionCts is null)
        {
            return;
        }
        var activeLoad = _loadStatus;
        if (activeLoad?.Active == true)
        {
            activeLoad.Cancelling = true;
            RefreshLoadStatusUi();
        }
        btnCancelLoad.IsEnabled = false;
        _conversionCts.Cancel();
    }

    private void ShowQualityUi(bool on) { }

    private void ToggleDisplayOptions_Click(object sender, RoutedEventArgs e)
    {
        if (displayOptionsPopup is null) return;
        // The placement target is set only when opening; colour-mode controls are refreshed each
        // time the popup opens.
        if (!displayOptionsPopup.IsOpen) displayOptionsPopup.PlacementTarget = btnDisplayOptions;
        displayOptionsPopup.IsOpen = !displayOptionsPopup.IsOpen;
        if (displayOptionsPopup.IsOpen) RefreshColorModeUi();
    }

    private void DisplayOptionsPopup_Opened(object? sender, EventArgs e)
    {
        // Opened and Closed keep the button Tag in step with the popup however it was closed.
        if (btnDisplayOptions is not null) btnDisplayOptions.Tag = "on";
    }

    private void DisplayOptionsPopup_Closed(object? sender, EventArgs e)
    {
        if (btnDisplayOptions is not null) btnDisplayOptions.Tag = null;
    }

    private void CloseDisplayOptions_Click(object sender, RoutedEventArgs e)
    {
        if (displayOptionsPopup is not null) displayOptionsPopup.IsOpen = false;
        native?.Focus();
    }

    /// <summary>
    /// Builds the tooltip and the automation name from the selected quality label, with
    /// "Gebalanceerd" when nothing is selected. The colour mode is appended only when it is not
    /// Material, for example "Hoog · &lt;colour label&gt;".
    /// </summary>
    private void RefreshDisplayOptionsSummary()
    {
        if (btnDisplayOptions is null || qualityCombo is null) return;
        var quality = (qualityCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Gebalanceerd";
        var color = native?.CurrentColorMode ?? NativeViewer.ColorMode.Material;
        var summary = color == NativeViewer.ColorMode.Material ? quality : quality + " · " + ColorModeLabel(color);
        btnDisplayOptions.ToolTip = "Weergaveopties · " + summary;
        AutomationProperties.SetName(btnDisplayOptions, "Weergaveopties openen, " + summary);
    }

    private void AutoQuality_Changed(object sender, RoutedEventArgs e)
    {
        // The setting is saved immediately, and focus goes back to the viewer so keyboard
        // navigation keeps working.
        var on = autoQualityCheck?.IsChecked ?? false;
        native?.SetAutoQuality(on);
        _settings.AutoQuality = on;
        SaveSettings();
        native?.Focus();
    }

    /// <summary>
    /// Maps six quality levels onto four labels: Medium and High share "Hoog", and ExtraHigh and
    /// Ultra share "Presentatie".
    /// </summary>
    private static string DisplayQualityLabel(NativeViewer.Quality quality) => quality switch
    {
        NativeViewer.Quality.ExtraLow => "Snel",
        NativeViewer.Quality.Low => "Gebalanceerd",
        NativeViewer.Quality.Medium or NativeViewer.Quality.High => "Hoog",
        NativeViewer.Quality.ExtraHigh or NativeViewer.Quality.Ultra => "Presentatie",
        _ => quality.ToString()
    };

    private void OnNativeQualityStateChanged(
        NativeViewer.Quality requested,
        NativeViewer.Quality effective,
        bool automatic)
    {
        // Events raised off the UI thread re-enter this method through the dispatcher, so the
        // label is only touched on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnNativeQualityStateChanged(requested, effective, automatic));
            return;
        }
        if (effectiveQualityText is not null)
        {
            // The note appears only when automatic mode chose a level different from the requested
            // one.
            var note = automatic && effective != requested ? " (automatisch aangepast)" : "";
            if (native?.SettledSupersampleLimited == true)
            {
                note += " · stilstand zonder 2x-verscherping (model te zwaar)";
            }
            effectiveQualityText.Text = "Actueel: " + DisplayQualityLabel(effective) + note;
        }

        // The sun is re-applied after a quality change, but only once its UI is ready and its
        // controls have been applied.
        if (_sunUiReady && _sunControlsApplied)
        {
            ApplySunFromControls(false);
        }
    }

    /// <summary>
    /// There is no `_settingsApplied` guard here, so the constructor's SelectedIndex assignment
    /// also runs this and saves. Items whose Tag is not an integer are ignored, and a negative
    /// index makes edges follow the quality profile.
    /// </summary>
    private void EdgeStyle_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (native is null) return;
        if (edgeStyleCombo?.SelectedItem is not ComboBoxItem item) return;
        if (!int.TryParse(item.Tag?.ToString(), out var styleIndex)) return;
        native.SetEdgeStyle(styleIndex);
        _settings.EdgeStyle = styleIndex;
        SaveSettings();
        if (modeHint is not null)
            modeHint.Text = styleIndex < 0
                ? "Elementranden volgen het kwaliteitsprofiel"
                : "Elementranden: " + (item.Content?.ToString() ?? "Automatisch").ToLowerInvariant() + " · zichtbaar na het bewegen";
    }

    private void ColorMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while the colour mode is being set programmatically. Category and Storey modes
        // need semantic data, and SystemType needs its own data; otherwise the request is dropped.
        if (_settingColorMode || native is null || !TryGetSelectedColorMode(out var mode)) return;
        if (((mode == NativeViewer.ColorMode.Category || mode == NativeViewer.ColorMode.Storey) && !native.SemanticColorModesAvailable)
            || (mode == NativeViewer.ColorMode.SystemType && !native.SystemTypeColorModeAvailable))
        {
            return;
        }
        native.SetColorMode(mode);
        RefreshColorModeUi();
    }

    /// <summary>
    /// Schrijft de effectieve weergavestaat als JSON naar het pad uit BRIVATO_STARTUP_STATE,
    /// alleen als die variabele gezet is.
    /// </summary>
    private void WriteStartupStateIfRequested()
    {
        // Clamps a 0–1 channel and scales it to 0–255 with .NET's default to-even rounding. For
        // example, 0.5 gives 127.5, which rounds to 128.
        static int Channel(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        var path = Environment.GetEnvironmentVariable("BRIVATO_STARTUP_STATE");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        // Any failure is only traced, so a bad path or a serialization error never stops startup.
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            // Enums are written by name rather than number.
            options.Converters.Add(new JsonStringEnumConverter());
            var sectionStyle = native!.SectionStyle;
            var document = new System.Text.Json.Nodes.JsonObject
            {
                ["version"] = AppVersion,
                ["sectionFill"] = sectionStyle.Fill.ToString(),
                ["sectionColor"] = "#"
                    + Channel(sectionStyle.Color.X).ToString("X2")
                    + Channel(sectionStyle.Color.Y).ToString("X2")
                    + Channel(sectionStyle.Color.Z).ToString("X2"),
                ["sectionHatch"] = sectionStyle.Hatch.ToString(),
                ["viewportBackground"] = native.ViewportBackgroundStyle.ToString(),
                ["sidebarWidth"] = Math.Round(sidebarColumn.ActualWidth, 1),
                ["ownGeometryEngine"] = ownEngineCheck.IsChecked.GetValueOrDefault(),
                ["ownGeometryEngineForLoad"] = OwnEngineForLoad(out _),
                ["display"] = JsonSerializer.SerializeToNode(native.GetDisplaySettingsDiagnostics(), options),
                ["sun"] = JsonSerializer.SerializeToNode(native.GetSunDiagnostics(), options),
                ["groundCompass"] = JsonSerializer.SerializeToNode(
                    native.GetGroundCompassDiagnostics(), options)
            };
            File.WriteAllText(path, document.ToJsonString(options));
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[Startup-state] niet geschreven: " + ex.Message);
        }
    }

    /// <summary>
    /// Worked values: 900 becomes 720, 100 becomes 240, and NaN gives `DefaultSidebarWidth`.
    /// </summary>
    private static double ClampSidebarWidth(double width)
    {
        return double.IsFinite(width) ? Math.Clamp(width, 240d, 720d) : DefaultSidebarWidth;
    }

    private void SidebarSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Stores the width the splitter actually produced, clamped to the same range used at
        // startup.
        _settings.SidebarWidth = ClampSidebarWidth(sidebarColumn.ActualWidth);
        SaveSettings();
    }

    private void SidebarSplitter_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        sidebarColumn.Width = new GridLength(DefaultSidebarWidth);
        _settings.SidebarWidth = DefaultSidebarWidth;
        SaveSettings();
        // Marked handled so the double click goes no further.
        e.Handled = true;
    }

    private void ConfigureBackgroundUi()
    {
        // An unknown persisted value falls back to Light and is written back into settings, though
        // it is not saved here.
        if (!Enum.TryParse<NativeViewer.ViewportBackground>(_settings.ViewportBackground, out var mode))
        {
            Trace.WriteLine("[Achtergrond] onbekende keuze '" + _settings.ViewportBackground + "', Licht gebruikt");
            mode = NativeViewer.ViewportBackground.Light;
            _settings.ViewportBackground = mode.ToString();
        }
        // Selecting the combo item runs `Background_Changed`, but that returns early until
        // `_settingsApplied` is set.
        SelectSectionComboTag(backgroundCombo, mode.ToString());
        native.SetViewportBackground(mode);
    }

    private void Background_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_settingsApplied) return;
        // A missing Tag falls back to "Light"; a Tag that is not an enum name leaves settings and
        // viewer unchanged.
        var tag = (backgroundCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Light";
        if (!Enum.TryParse<NativeViewer.ViewportBackground>(tag, out var mode)) return;
        _settings.ViewportBackground = tag;
        SaveSettings();
        native.SetViewportBackground(mode);
    }

    private void OwnEngine_Changed(object sender, RoutedEventArgs e)
    {
        if (!_settingsApplied) return;
        var on = ownEngineCheck.IsChecked == true;
        // An unchanged value returns early, so re-checking the same state neither saves nor
        // changes the hint.
        if (_settings.UseOwnGeometryEngine == on) return;
        _settings.UseOwnGeometryEngine = on;
        SaveSettings();
        var note = on
            ? "Eigen geometrie-engine aan: geldt bij het volgende laden (modellen worden opnieuw omgezet)"
            : "Eigen geometrie-engine uit: geldt bij het volgende laden (alles via xBIM, zoals tot en met 0.5.124)";
        // In diagnostic mode the hint adds that xBIM stays active even with the option on.
        if (on && ConverterProcessService.InProcessDiagnosticMode)
        {
            note += "; in de diagnosemodus blijft xBIM actief";
        }
        if (modeHint is not null) modeHint.Text = note;
    }

    private bool OwnEngineForLoad(out string note)
    {
        return ConverterProcessService.EffectiveOwnEngine(_settings.UseOwnGeometryEngine, out note);
    }

    private void ConfigureSectionStyleUi()
    {
        // Normalises persisted values: any fill other than "color" becomes "element", and any
        // hatch other than "cross" or "none" becomes "diagonal".
        SelectSectionComboTag(sectionFillCombo, _settings.SectionFill == "color" ? "color" : "element");
        SelectSectionComboTag(sectionHatchCombo,
            _settings.SectionHatch is "cross" or "none" ? _settings.SectionHatch : "diagonal");
        ApplySectionStyle();
    }

    /// <summary>
    /// Selects the first item whose string Tag matches exactly; with no match the selection is left
    /// unchanged.
    /// </summary>
    private static void SelectSectionComboTag(ComboBox combo, string tag)
    {
        foreach (ComboBoxItem item in combo.Items)
        {
            if ((item.Tag as string) == tag)
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }

    private void SectionStyle_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_settingsApplied) return;
        // A missing selection falls back to the same defaults used at startup.
        _settings.SectionFill = (sectionFillCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "element";
        _settings.SectionHatch = (sectionHatchCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "diagonal";
        SaveSettings();
        ApplySectionStyle();
    }

    private void SectionSwatch_Click(object sender, RoutedEventArgs e)
    {
        // Each swatch button carries its hex colour in its Tag; other senders are ignored.
        if (sender is not Button { Tag: string hex }) return;
        UseSectionFillColor(hex);
    }

    private void UseSectionFillColor(string hex)
    {
        // Picking a colour also switches the fill to colour mode so the choice is visible at once.
        _settings.SectionFillColor = hex.ToUpperInvariant();
        _settings.SectionFill = "color";
        SelectSectionComboTag(sectionFillCombo, "color");
        SaveSettings();
        ApplySectionStyle();
    }

    private void SectionCustomColor_Click(object sender, RoutedEventArgs e)
    {
        TryParseSectionColor(_settings.SectionFillColor, out var current);
        // Packs the current colour with red in the low byte, green shifted 8 and blue shifted 16.
        // For example (1, 0.5, 0) gives 255 | 128<<8 = 0x80FF.
        var initial = (int)Math.Round(current.X * 255) | ((int)Math.Round(current.Y * 255) << 8) | ((int)Math.Round(current.Z * 255) << 16);
        // An unmanaged buffer holds the custom swatches; they are copied in before the dialog and
        // back out afterwards, so `SectionCustomColors` keeps the user's swatches between calls.
        var customColors = Marshal.AllocHGlobal(SectionCustomColors.Length * sizeof(int));
        var popupStaysOpen = displayOptionsPopup.StaysOpen;
        // `StaysOpen` is forced on while the dialog is up, and the `finally` block restores it and
        // frees the buffer on every path.
        displayOptionsPopup.StaysOpen = true;
        try
        {
            Marshal.Copy(SectionCustomColors, 0, customColors, SectionCustomColors.Length);
            var info = new ChooseColorInfo
            {
                StructSize = Marshal.SizeOf<ChooseColorInfo>(),
                Owner = new System.Windows.Interop.WindowInteropHelper(this).Handle,
                RgbResult = initial,
                CustomColors = customColors,
                Flags = 0x103
            };
            var accepted = ChooseColorNative(ref info);
            // Copied back before checking the result, so swatches edited in a cancelled dialog are
            // still kept.
            Marshal.Copy(customColors, SectionCustomColors, 0, SectionCustomColors.Length);
            if (!accepted)
            {
                // A zero error code is taken as a plain cancel and shows nothing; any other code
                // is reported in the hint.
                var error = CommDlgExtendedError();
                if (error != 0 && modeHint is not null) modeHint.Text = $"Kleurkiezer kon niet openen (code {error})";
                return;
            }

            var rgb = info.RgbResult;
            // Unpacks the result back to #RRGGBB; for example 0x0080FF becomes "#FF8000". The
            // shift binds tighter than `&`.
            UseSectionFillColor($"#{rgb & 0xFF:X2}{rgb >> 8 & 0xFF:X2}{rgb >> 16 & 0xFF:X2}");
        }
        finally
        {
            Marshal.FreeHGlobal(customColors);
            displayOptionsPopup.StaysOpen = popupStaysOpen;
        }
    }

}
