/*
 * Holds the main window's shared state, its native Win32 imports and a few static helpers, and
 * runs the lifecycle of a load-status session. BeginLoadStatus builds one status row per path,
 * makes that session the live one, starts a timer whose ticks call RefreshLoadStatusUi, and swaps
 * the model status for the load status line. EndLoadStatus gives every unfinished row a final
 * state and restores the normal status UI, but only while its session is still the live one. The
 * other helpers create a BCF 3.0 archive, freeze brushes and shorten paths to display names.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// The session currently shown in the UI; EndLoadStatus compares against it by reference, so a
    /// session that has been replaced can finish without touching the live controls.
    /// </summary>
    LoadStatusSession? _loadStatus;
    bool _loadStatusRefreshQueued;
    long _loadDetailsClosedTicks;
    /// <summary>
    /// Ensures the Tick handler is attached only once; without it every BeginLoadStatus call would
    /// add another handler, and each tick would refresh the UI several times.
    /// </summary>
    bool _loadStatusTimerHooked;

    const double ViewportCardInset = 10d;
    const double HiddenNoticeLeft = 14d;
    const double HiddenNoticeTop = 14d;
    const double SelectionBarBottom = 22d;
    const double ViewportPanelGap = 12d;
    const double SelectionBarButtonPadding = 8d;
    const double SelectionBarCompactButtonPadding = 6d;
    const double SelectionBarModeHysteresis = 6d;
    NativeViewer.ElementKey? _selectionPrimary;
    bool _viewportBarsLayoutQueued;
    bool _selectionBarCompact;
    bool _selectionBarRaised;
    int _viewportBarsLayoutCount;
    readonly ViewerToolRegistry _viewerToolRegistry;
    CancellationTokenSource? _viewerToolCts;
    ViewerToolResult _viewerToolResult;
    Guid? _viewerToolResultSourceId;
    bool _settingViewerToolUi;
    const string VirtualHost = "app.example";
    const string StartUrl = "https://app.example/index.html";
    const string OpenUrl = "https://model.app.example/open";
    const string ProgId = "BrivatoViewer.Model";

    readonly string _openPath;
    string? _currentOpenPath;
    ViewerUpdateOffer _updateOffer;
    AppSettings _settings;
    List<string>? _displayNames;
    readonly System.Windows.Threading.DispatcherTimer _modelSearchDebounce;
    bool _refreshingModelTree;
    bool _syncingTreeSelection;
    bool _selectionFromTree;
    bool _treeSelectionNeedsRefocus;
    bool _settingModelSearch;
    bool _settingColorMode;
    bool _settingParameterScope;
    bool _selectionFromParameterResult;
    CancellationTokenSource? _semanticTreeCts;
    CancellationTokenSource? _semanticSearchCts;
    CancellationTokenSource? _parameterCheckCts;
    CancellationTokenSource? _clashCts;
    CancellationTokenSource? _bcfApplyCts;
    CancellationTokenSource? _treeFocusCts;
    readonly System.Windows.Threading.DispatcherTimer _treeFocusDebounce;
    readonly System.Windows.Threading.DispatcherTimer _sunShadowDebounce;
    readonly System.Windows.Threading.DispatcherTimer _sunAnimationTimer;
    bool _sunUiReady;
    bool _sunControlsApplied;
    bool _sunPlaying;
    long _sunAnimationLastTick;
    long _sunAnimationLastShadowTick;
    const double DefaultSunLatitude = 52.1;
    const double DefaultSunLongitude = 5.1;
    double _sunLatitudeValue;
    double _sunLongitudeValue;
    double _sunNorthDegrees;
    int _sunYear;
    string? _sunNorthSourceText;
    string? _sunLocationSourceText;
    string? _sunLocationErrorText;
    string? _sunNorthErrorText;
    bool _sunNorthUiSync;
    (NativeViewer.ElementKey, ElementInfo)? _pendingTreeFocus;
    ParameterCheckResult _parameterCheckResult;
    ParameterCheckRule _parameterLastRule;
    long _parameterCheckStartGeneration;
    int _parameterVisibleCount;
    bool _parameterCheckAvailable;
    string? _parameterCheckAvailabilityTip;
    ClashCheckResult _clashResult;
    ClashGroup _activeClashGroup;
    int _activeClashHitIndex;
    long _clashStartGeneration;
    bool _settingClashOptions;
    bool _bcfBusy;
    IInputElement? _focusBeforeBcfSnapshot;
    readonly List<ReviewIssue> _bcfIssues;
    IReadOnlyList<SavedParameterRule>? _parameterRules;
    bool _settingParameterLibrary;
    bool _parameterLibraryBusy;
    string? _parameterLibraryLoadError;
    readonly string _parameterRuleLibraryPath;
    const string StoreyMenuAllTag = "brivato-storeys-all";
    string? _activeStoreyKey;
    long _storeyVisibilityGeneration;
    StoreyVisibilityMode _storeyVisibilityMode;
    long _storeyFilterGroupsGeneration;
    IReadOnlyList<StoreyFilterGroup>? _storeyFilterGroups;
    string? _nativeSaveName;
    readonly ConverterProcessService _converter;
    CancellationTokenSource? _conversionCts;
    readonly HashSet<string> _removedDuringLoad;
    string? _failExactConversionForTest;
    const long MinimumPreviewSourceBytes = 12582912L;
    const string PreviewPendingLabel = "voorvertoning, sparingen volgen";
    const string PreviewOnlyLabel = "alleen voorvertoning, sparingen ontbreken";
    readonly List<NativeSessionSource> _nativeSources;
    readonly List<NativeSessionSource> _lastSuccessfulNativeSources;
    readonly List<NativeSessionSource> _pendingArtifactCleanup;
    int? _selectedModelSlot;
    IReadOnlyList<SemanticModelSummary>? _modelPanelModels;
    IReadOnlyList<string>? _retryFailedPaths;
    PendingWorkstandRestore _pendingWorkstandRestore;
    string? _pendingWorkstandNotice;
    IInputElement? _focusBeforeShortcutHelp;
    ContextMenu? _activeReviewMenu;
    string? _activeProjectId;
    bool _loadingProjectSources;
    const double DefaultSidebarWidth = 300d;
    const string NoModelTip = "Open eerst een IFC- of GALNETRA-model";
    ContextMenu? _openToolbarMenu;
    UIElement? _focusAfterToolbarMenu;
    /// <summary>
    /// Starts as the machine's local time zone; being static and writable, a reassignment affects
    /// every instance of the window.
    /// </summary>
    static TimeZoneInfo _dutchTimeZone = TimeZoneInfo.Local;
    string? _sunGeoSignature;

    const string SelectSimilarMenuTag = "SelectSimilar";
    const string UserColorMenuTag = "UserColor";
    const string MakeTransparentMenuTag = "MakeTransparent";
    const string ClearTransparencyMenuTag = "ClearTransparency";

    string? _curProps;
    readonly Dictionary<string, bool> _propGroupExpanded = new();
    Dictionary<string, bool>? _propExpandedBeforeSearch;
    readonly HashSet<string> _knownPropGroups = new();
    bool _settingPropSearch;

    bool _settingsApplied;
    bool _settingsSaveFailureShown;


    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a false return happened.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// The flags argument takes the MouseEventLeftDown and MouseEventLeftUp values below, and a
    /// down followed by an up forms one left click.
    /// </summary>
    [DllImport("user32.dll")]
    static extern void mouse_event(uint flags, uint dx, uint dy, uint data, nuint extraInfo);

    /// <summary>
    /// Without the KeyEventKeyUp flag this sends a key press, and with it a release, so each press
    /// needs a matching release call.
    /// </summary>
    [DllImport("user32.dll")]
    static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, nuint extraInfo);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowPos(
        nint hwnd,
        nint insertAfter,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    /// <summary>
    /// The info struct is passed by ref so the dialog can write the chosen colour back into it;
    /// after a false return, CommDlgExtendedError tells a cancel, which reports zero, from a real
    /// error.
    /// </summary>
    [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW")]
    static extern bool ChooseColorNative(ref ChooseColorInfo info);

    [DllImport("comdlg32.dll")]
    static extern int CommDlgExtendedError();

    /// <summary>
    /// ExactSpelling stops the marshaller from probing for A or W suffixed variants of the name.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    static extern bool GetCursorPos(out CursorPoint point);

    const uint MouseEventLeftDown = 0x0002;
    const uint MouseEventLeftUp = 0x0004;
    const uint KeyEventKeyUp = 0x0002;
    const byte VirtualKeyControl = 0x11; // VK_CONTROL
    const byte VirtualKeyShift = 0x10;   // VK_SHIFT
    const byte VirtualKeyZ = 0x5A;       // VK_Z

    /// <summary>
    /// Writes a minimal BCF 3.0 zip with a version entry, one topic markup and one viewpoint file,
    /// and puts componentGuid into both the viewpoint's selection and its visibility exceptions.
    /// </summary>
    static void CreateSyntheticBcf3(string path, string componentGuid)
    {
        // ZipFile.Open in Create mode refuses an existing file, so any earlier archive at the path
        // is removed first.
        if (File.Exists(path)) File.Delete(path);
        using ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create);
        Entry(archive, "bcf.version", """<Version VersionId="3.0" DetailedVersion="3.0" />""");
        Entry(archive, "11111111-1111-4111-8111-111111111111/markup.bcf", $"""
<Markup>
  <Topic Guid="11111111-1111-4111-8111-111111111111" TopicType="Issue" TopicStatus="Open">
    <Title>Synthetische BCF 3.0 controle</Title>
    <CreationDate>2026-08-14T09:00:00Z</CreationDate>
    <CreationAuthor>BCF productsmoke</CreationAuthor>
    <Comments>
      <Comment Guid="33333333-3333-4333-8333-333333333333">
        <Date>2026-08-14T09:01:00Z</Date><Author>BCF productsmoke</Author><Comment>BCF 3.0 reactie</Comment>
      </Comment>
    </Comments>
    <Viewpoints>
      <ViewPoint Guid="22222222-2222-4222-8222-222222222222"><Viewpoint>viewpoint.bcfv</Viewpoint></ViewPoint>
      <ViewPoint Guid="44444444-4444-4444-8444-444444444444"><Viewpoint>extra.bcfv</Viewpoint></ViewPoint>
    </Viewpoints>
  </Topic>
</Markup>
""");
        // Interpolating the parsed Guid gives the lowercase hyphenated form, which matches the
        // viewpoint Guid written in the markup text.
        Entry(archive, "11111111-1111-4111-8111-111111111111/viewpoint.bcfv",
            $"""
<VisualizationInfo Guid="{Guid.Parse("22222222-2222-4222-8222-222222222222")}">
  <Components>
    <Selection><Component IfcGuid="{componentGuid}" /></Selection>
    <Visibility><Exceptions><Component IfcGuid="{componentGuid}" /></Exceptions></Visibility>
  </Components>
  <PerspectiveCamera>
    <CameraViewPoint><X>1</X><Y>2</Y><Z>3</Z></CameraViewPoint>
    <CameraDirection><X>1</X><Y>0</Y><Z>0</Z></CameraDirection>
    <CameraUpVector><X>0</X><Y>0</Y><Z>1</Z></CameraUpVector>
    <FieldOfView>45</FieldOfView>
  </PerspectiveCamera>
</VisualizationInfo>
""");

        // Each entry stream is disposed before the next CreateEntry call, which a ZipArchive in
        // Create mode needs because it allows only one open entry at a time.
        static void Entry(ZipArchive archive, string name, string contents)
        {
            ZipArchiveEntry entry = archive.CreateEntry(name);
            using StreamWriter writer = new(entry.Open());
            writer.Write(contents);
        }
    }
    /// <summary>
    /// Freezing makes the brush read-only, so it can be shared and used from any thread, and any
    /// later change to it throws.
    /// </summary>
    static Brush FrozenBrush(string hex)
    {
        Brush brush = Br(hex); brush.Freeze(); return brush;
    }

    /// <summary>
    /// For example, "C:\models\a.ifc" yields "a.ifc", while a path ending in a separator gives an
    /// empty file name and so falls back to the whole path, as does a path that GetFileName rejects
    /// with an ArgumentException.
    /// </summary>
    static string LoadDisplayName(string path)
    {
        try
        {
            string name = Path.GetFileName(path);
            return string.IsNullOrWhiteSpace(name) ? path : name;
        }
        catch (ArgumentException)
        {
            return path;
        }
    }

    /// <summary>
    /// Any earlier session is replaced without being ended, and its later EndLoadStatus call will
    /// then leave the UI alone. Row Index keeps each path's position in the input list.
    /// </summary>
    LoadStatusSession BeginLoadStatus(IReadOnlyList<string> paths, string verb)
    {
        var session = new LoadStatusSession
        {
            Verb = verb,
            Rows = paths.Select((path, index) => new LoadStatusRow { Index = index, Name = LoadDisplayName(path) }).ToArray(),
        };
        _loadStatus = session;
        if (!_loadStatusTimerHooked)
        {
            _loadStatusTimer.Tick += (_, _) => RefreshLoadStatusUi();
            _loadStatusTimerHooked = true;
        }
        _loadStatusTimer.Start();
        SetSessionStatus(null);
        // Each control is checked for null on its own, and a missing one is simply skipped.
        if (modelStatus is not null) modelStatus.Visibility = Visibility.Collapsed;
        if (loadStatusLine is not null) loadStatusLine.Visibility = Visibility.Visible;
        if (btnLoadDetails is not null) btnLoadDetails.Visibility = Visibility.Visible;
        if (loadDetailsFooter is not null) loadDetailsFooter.Visibility = Visibility.Visible;
        // Refreshes at once so the rows appear before the first timer tick.
        RefreshLoadStatusUi();
        return session;
    }

    /// <summary>
    /// Marks rows that never finished as Cancelled or Failed, and gives a reason only for failures.
    /// The session's flags are cleared in every case, but the timer and controls change only for
    /// the live session.
    /// </summary>
    void EndLoadStatus(LoadStatusSession session, bool cancelled)
    {
        // A terminal event can arrive after a newer session replaces the status. Finish the
        // rows of the old session, but never change the live UI.
        foreach (var row in session.Rows.Where(row => !row.Terminal))
        {
            row.State = cancelled ? LoadRowState.Cancelled : LoadRowState.Failed;
            if (!cancelled) row.Reason = "het laden stopte voordat dit model klaar was";
            // A negative FinishedMs means the row has no end time yet; rows that already have a
            // time keep it.
            if (row.FinishedMs < 0) row.FinishedMs = session.NowMs;
        }
        // These flags are cleared even for a replaced session, so any code still holding it sees
        // it as ended.
        session.Active = false;
        session.Cancelling = false;
        if (!ReferenceEquals(_loadStatus, session)) return;

        _loadStatusTimer.Stop();
        if (loadStatusLine is not null) loadStatusLine.Visibility = Visibility.Collapsed;
        if (modelStatus is not null) modelStatus.Visibility = Visibility.Visible;
        if (loadDetailsFooter is not null) loadDetailsFooter.Visibility = Visibility.Collapsed;
        // The details button stays visible while its popup is open. If the popup is null, the
        // check `?.IsOpen != true` is true and the button is hidden.
        if (btnLoadDetails is not null && loadDetailsPopup?.IsOpen != true)
            btnLoadDetails.Visibility = Visibility.Collapsed;
        // The timer has stopped, so this final refresh is what shows the terminal row states.
        RefreshLoadStatusUi();
    }
}
