/*
 * Reacts to native viewer callbacks and holds shared helpers for the main window. Callbacks that
 * can come from the viewer are queued on the Dispatcher before they touch WPF state. A successful
 * load makes _nativeSources the new baseline in _lastSuccessfulNativeSources. A failed load cleans
 * up the sources that are not in that baseline and puts the baseline back. Window close cancels
 * the running background work and releases the owned artifacts. The static helpers below read
 * toolbar and menu content, compare vectors and section planes with a tolerance, sample and diff
 * BGRA pixels, and poll a condition until it holds or times out.
 */
using Microsoft.Win32;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Xbim.Ifc;
using Xbim.ModelGeometry.Scene;
using WpfApplication = System.Windows.Application;
using WpfBinding = System.Windows.Data.Binding;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfControl = System.Windows.Controls.Control;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfFormattedText = System.Windows.Media.FormattedText;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPoint = System.Windows.Point;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfThickness = System.Windows.Thickness;
using WpfTimer = System.Windows.Threading.DispatcherTimer;
using WpfWindow = System.Windows.Window;

namespace LorviTix;

/// <summary>
/// Native WPF UI layered around the native OpenGL viewer.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly System.Windows.Media.Brush LoadActiveBrush = FrozenBrush("#1f4f80");
    private static readonly System.Windows.Media.Brush LoadWaitingBrush = FrozenBrush("#9a6a12");
    private static readonly System.Windows.Media.Brush LoadDoneBrush = FrozenBrush("#5b6b7a");
    private static readonly System.Windows.Media.Brush LoadFailedBrush = FrozenBrush("#a34a2a");
    private static readonly System.Windows.Media.Brush LoadNameBrush = FrozenBrush("#202a35");

    /// <summary>
    /// Matches two forms of load phase text: a lowercase phase word or words, a 1–3 digit
    /// percentage and an elapsed time such as "laden 42% · 1:05", with one of the two optional
    /// prefixes; or "inlezen · m:ss", optionally preceded by "voorvertoning ". Both alternatives
    /// are anchored, so extra text anywhere fails the match.
    /// </summary>
    private static readonly Regex LoadPhaseTextPattern = new(
        @"^(voorvertoning: |opnieuw via xBIM · )?[a-z ]+ \d{1,3}% · \d+:\d{2}(:\d{2})?$|^(voorvertoning )?inlezen · \d+:\d{2}(:\d{2})?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Keeps three version components, e.g. 1.4.2, and falls back to "0.0.0" when the assembly has
    /// no version.
    /// </summary>
    private static readonly string AppVersion = typeof(MainWindow).Assembly
        .GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The comparer ignores case, so ".IFC" and ".IfcZip" also count as native model files.
    /// </summary>
    private static readonly HashSet<string> NativeModelExtensions = new(StringComparer.OrdinalIgnoreCase)
       { ".ifc", ".ifczip", ".galnetra", ".brivato" };

    /// <summary>
    /// Twelve labels; index 0 is January.
    /// </summary>
    private static readonly string[] SunMonthLabels =
        ["jan", "feb", "mrt", "apr", "mei", "jun", "jul", "aug", "sep", "okt", "nov", "dec"];

    private static readonly NativeViewer.Quality[] DisplayQualityProfiles =
    [
        NativeViewer.Quality.ExtraLow,
        NativeViewer.Quality.Low,
        NativeViewer.Quality.Medium,
        NativeViewer.Quality.Ultra
    ];

    /// <summary>
    /// Sixteen slots, all zero at start, shared by every window instance because the array is
    /// static.
    /// </summary>
    private static readonly int[] SectionCustomColors = new int[16];

    /// <summary>
    /// asin(0.02) turned into degrees: 0.020001 rad × 57.2958 ≈ 1.146°, the altitude whose sine is
    /// 0.02.
    /// </summary>
    private static readonly double SunShadowMinAltitude = Math.Asin(0.02f) * 180.0 / Math.PI;

    /// <summary>
    /// Eight labels starting at north, so if 360° is split evenly over them each spans 45°.
    /// </summary>
    private static readonly string[] SunCompassPoints = ["N", "NO", "O", "ZO", "Z", "ZW", "W", "NW"];

    /// <summary>
    /// Ten cases, each a date, an hour of day (fractional, e.g. 21.5) and an expected altitude and
    /// azimuth in degrees; one case has a negative altitude, below the horizon.
    /// </summary>
    private static readonly (int Year, int Month, int Day, double Hour, double Altitude, double Azimuth)[] SunReferenceCases =
    [
        (2026, 3, 21, 12.0, 37.31, 164.48),
        (2026, 6, 21, 14.0, 61.27, 187.74),
        (2026, 9, 21, 12.0, 34.88, 150.56),
        (2026, 12, 21, 12.0, 14.05, 170.54),
        (2026, 10, 21, 12.0, 24.51, 156.51),
        (2026, 10, 21, 8.0, -3.37, 103.12),
        (2026, 3, 29, 12.0, 36.63, 146.04),
        (2026, 10, 24, 12.0, 23.51, 156.91),
        (2026, 10, 25, 12.0, 25.57, 172.93),
        (2026, 6, 21, 21.5, 3.5, 304.67)
    ];

    private static readonly (string Name, string Hex)[] UserColorPalette =
    [
        ("Rood", "#D64541"),
        ("Oranje", "#E67E22"),
        ("Geel", "#F1C40F"),
        ("Groen", "#27AE60"),
        ("Turquoise", "#16A085"),
        ("Blauw", "#2E86C1"),
        ("Paars", "#8E44AD"),
        ("Grijs", "#7F8C8D")
    ];

    /// <summary>
    /// Property names read as a storey, in both spaced and unspaced spellings and in Dutch.
    /// </summary>
    private static readonly string[] StoreyPropertyAliases =
    [
        "Reference Level", "ReferenceLevel", "Schedule Level", "Level", "Base Level",
        "Building Storey", "Storey", "Verdieping", "Bouwlaag", "ILS_3.3 Bouwlaag"
    ];

    private static readonly string[] ObjectTypePropertyAliases = ["Type Name", "ObjectType", "Object Type", "ILS_3.5 Type"];

    private static readonly string[] SystemTypePropertyAliases = ["System Type", "SystemType", "Systeemtype"];

    private static readonly (string Axis, string Hex)[] CoordinateAxes =
    [
        ("X", "#C0392B"),
        ("Y", "#1E8E4E"),
        ("Z", "#2E6FB0")
    ];

    /// <summary>
    /// Any environment variable with the BRIVATO_ prefix that contains TEST, or that is one of the
    /// four named probes, marks the run as a headless test run. This is evaluated once, when the
    /// type is initialised.
    /// </summary>
    private static readonly bool IsHeadlessTestRun = Environment.GetEnvironmentVariables().Keys
        .OfType<string>()
        .Any(name => name.StartsWith("BRIVATO_", StringComparison.OrdinalIgnoreCase)
            && (name.Contains("TEST", StringComparison.OrdinalIgnoreCase)
                || name is "BRIVATO_PROBE" or "BRIVATO_OPENSET" or "BRIVATO_GATEU" or "BRIVATO_UISMOKE"));

    /// <summary>
    /// The writer is declared after the stream, so it is disposed first and flushes into the entry
    /// before the entry stream closes. UTF8Encoding(false) writes no byte order mark.
    /// </summary>
    private static void WriteArchiveText(ZipArchive archive, string name, string text)
    {
        using Stream stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        using StreamWriter writer = new(stream, new UTF8Encoding(false));
        writer.Write(text);
    }

    private (WpfButton Button, string Label) DescribeToolbarButton(WpfButton button)
    {
        // The clear button has no text label, so it is given "×". Other buttons yield the first
        // TextBlock directly inside a Panel content, or "" when the content is not a Panel or
        // holds no TextBlock.
        return (button, button == btnBarClear
            ? "×"
            : (((button.Content as WpfPanel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text) ?? ""));
    }

    private void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ScheduleViewportBarsLayout();
    }

    private void OnStartupStateRequested(object sender, RoutedEventArgs e)
    {
        WriteStartupStateIfRequested();
    }

    private void OnSectionStateChanged(bool on)
    {
        RefreshSectionButtonState();
    }

    private void OnSectionEditModeChanged(bool on)
    {
        RefreshSectionButtonState();
        // When edit mode ends but planes remain active, the hint changes to show the active count
        // out of the six slots.
        if (!on && native.SectionActive && modeHint is not null)
        {
            modeHint.Text = $"{native.SectionPlaneCount}/6 doorsneden actief · sleep een greep om te verplaatsen";
        }
    }

    private void OnSectionMessage(string message)
    {
        if (modeHint is not null)
        {
            modeHint.Text = message;
        }
    }

    private void OnElementStylesDropped(int restored, int dropped)
    {
        // Nothing to report when no styles were lost, including a negative count.
        if (dropped <= 0)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            if (modeHint is not null)
            {
                // The N0 format follows the current culture, so 1234 shows as "1,234" or "1.234";
                // exactly one element gets the singular wording.
                modeHint.Text = (dropped == 1
                    ? "1 element"
                    : $"{dropped:N0} elementen") +
                    " met eigen kleur of transparantie niet teruggevonden in het nieuwe model; die markering is weg";
            }
        });
    }

    private void OnMeasureModeChanged(bool on)
    {
        btnTbMeasure.Tag = on ? "on" : null;
    }

    private void OnMeasureMessage(string message)
    {
        if (modeHint is not null)
        {
            modeHint.Text = message;
        }
    }

    private void OnMeasureSnapPreparationChanged(NativeViewer.MeasureSnapPreparationUpdate update)
    {
        // The update contents are not used; the whole status is rebuilt on the dispatcher.
        Dispatcher.BeginInvoke(RefreshMeasureSnapPreparationStatus);
    }

    private void OnTreeFocusDebounceTick(object sender, EventArgs e)
    {
        // The timer is stopped so each debounce burst fires only once.
        _treeFocusDebounce.Stop();
        var pending = _pendingTreeFocus;
        // The pending request is taken and cleared before the async focus starts, so a selection
        // arriving while it runs queues a fresh request and is not wiped.
        _pendingTreeFocus = null;
        if (pending is { } request)
        {
            // Fire-and-forget: the task is discarded and not awaited here.
            _ = FocusTreeOnSelectionAsync(request.Item1, request.Item2);
        }
    }

    private void OnNativeModelLoaded()
    {
        Dispatcher.BeginInvoke(ApplyNativeModelLoaded);
    }

    private void ApplyNativeModelLoaded()
    {
        // Artifacts queued for cleanup are released only now that the new load has succeeded.
        CleanupOwnedArtifacts(_pendingArtifactCleanup);
        _pendingArtifactCleanup.Clear();
        // Save the completed set as the only future cleanup baseline.
        _lastSuccessfulNativeSources.Clear();
        _lastSuccessfulNativeSources.AddRange(_nativeSources);

        string? error = null;
        bool warning = false;
        var pending = _pendingWorkstandRestore;
        _pendingWorkstandRestore = null;
        // A saved workstand is restored only when the session is exactly one source whose Id
        // matches the one it was saved for. Any other pending restore becomes a warning and is not
        // applied.
        if (pending is not null && _nativeSources.Count == 1 && _nativeSources[0].Id == pending.SourceId)
        {
            var restore = native.RestoreWorkstand(pending.State);
            error = restore.Message;
            warning = restore.Warnings.Count > 0;
            if (restore.Applied)
            {
                // A restored workstand sets its own storey visibility, so the storey filter is
                // marked as custom.
                MarkStoreyVisibilityCustom();
            }
        }
        else if (pending is not null)
        {
            error = "Model geladen; opgeslagen werkstand niet hersteld omdat de modelsessie intussen is gewijzigd.";
            warning = true;
        }

        if (!string.IsNullOrWhiteSpace(_pendingWorkstandNotice))
        {
            // A pending notice is appended to any restore message and always forces the warning
            // flag.
            error = string.IsNullOrWhiteSpace(error)
                ? _pendingWorkstandNotice
                : error + " " + _pendingWorkstandNotice;
            warning = true;
        }
        _pendingWorkstandNotice = null;
        PopulateModelPanel();
        RefreshMeasureSnapPreparationStatus();
        RefreshColorModeUi();
        ApplyModelGeoToSun();
        // Coordinates are refreshed only while their panel is shown.
        if (coordinatesPanel?.Visibility == Visibility.Visible)
        {
            RefreshCoordinates();
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            SetSessionStatus(error, false, null, warning);
        }

        if (statusText is not null)
        {
            // With no sources the start prompt is shown; otherwise the current text is kept and
            // the block is collapsed.
            statusText.Text = _nativeSources.Count == 0
                ? "Open een IFC-bestand om te beginnen."
                : statusText.Text;
            statusText.Visibility = _nativeSources.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnNativeModelLoadFailed(string msg)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (statusText is not null)
            {
                statusText.Text = "Kon het model niet laden:\n" + msg;
                statusText.Visibility = Visibility.Visible;
            }
            if (modelStatus is not null)
            {
                modelStatus.Text = "Modelstatus: laden mislukt";
            }

            // The replacement has failed; put the sources of the previous session back
            // before the panels and colour gates are rebuilt.
            var successfulIds = _lastSuccessfulNativeSources.Select(s => s.Id).ToHashSet();
            // Sources whose Id is not in the last successful set belong to the failed attempt, so
            // only their artifacts are cleaned before the list is reset.
            CleanupOwnedArtifacts(_nativeSources.Where(s => !successfulIds.Contains(s.Id)));
            _nativeSources.Clear();
            _nativeSources.AddRange(_lastSuccessfulNativeSources);
            // The pending restore, notice and display names were for the failed session, so they
            // are dropped along with the cleanup queue.
            _pendingArtifactCleanup.Clear();
            _pendingWorkstandRestore = null;
            _pendingWorkstandNotice = null;
            _displayNames = null;
            UpdateNativeSaveName();

            SetSessionStatus("De wijziging is niet toegepast; de vorige modelsessie is behouden. " + msg, true, null, false);
            PopulateModelPanel();
            RefreshColorModeUi();
        });
    }

    private void OnModelSearchDebounceTick(object sender, EventArgs __)
    {
        _modelSearchDebounce.Stop();
        RenderModelSearch();
    }

    private void OnWindowClosed(object sender, EventArgs __)
    {
        // Playback and the shadow debounce stop first so no timer runs after close. The ?. skips
        // tokens for work that never started.
        StopSunPlayback(false);
        _sunShadowDebounce.Stop();
        _conversionCts?.Cancel();
        _parameterCheckCts?.Cancel();
        _clashCts?.Cancel();
        _bcfApplyCts?.Cancel();
        _viewerToolCts?.Cancel();
        // Both the current sources and the queue awaiting cleanup are released.
        CleanupOwnedArtifacts(_nativeSources);
        CleanupOwnedArtifacts(_pendingArtifactCleanup);
    }

    private void ToggleParameterCheck()
    {
        // Acts as a toggle: a visible panel is closed. Otherwise it is opened and its name field
        // is remembered as the focus target once the toolbar menu closes.
        if (parameterCheckPanel?.Visibility == Visibility.Visible)
        {
            CloseParameterCheck_Click(btnTbCheck, new RoutedEventArgs());
            return;
        }

        OpenParameterCheck_Click(btnTbCheck, new RoutedEventArgs());
        _focusAfterToolbarMenu = parameterNameText;
    }

    private void ToggleViewerTools()
    {
        if (viewerToolsPanel?.Visibility == Visibility.Visible)
        {
            CloseViewerTools_Click(btnTbCheck, new RoutedEventArgs());
            return;
        }

        OpenViewerTools_Click(btnTbCheck, new RoutedEventArgs());
        _focusAfterToolbarMenu = viewerToolCombo;
    }

    /// <summary>
    /// Walks the logical tree depth-first. Popups are skipped, so their buttons are not collected.
    /// The walk does not go further down inside a button once it is found.
    /// </summary>
    private static void CollectToolbarButtons(DependencyObject node, ICollection<WpfButton> toolbarButtons)
    {
        foreach (object child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is Popup)
            {
                continue;
            }

            if (child is WpfButton button)
            {
                toolbarButtons.Add(button);
            }
            else if (child is DependencyObject branch)
            {
                CollectToolbarButtons(branch, toolbarButtons);
            }
        }
    }

    private double ToolbarButtonOffset(WpfButton button)
    {
        // TransformToAncestor throws InvalidOperationException when topToolbarButtons is not an
        // ancestor of the button.
        var position = button.TransformToAncestor(topToolbarButtons).Transform(new WpfPoint(0, 0));
        return position.X;
    }

    internal static string ButtonText(WpfButton button)
    {
        // Depth-first search with an explicit stack. Children are pushed in reverse so the first
        // child pops first, giving the first TextBlock in document order. Only Panels are searched
        // further; other containers are not.
        var stack = new Stack<object>([button.Content]);
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            if (item is TextBlock text)
            {
                return text.Text;
            }

            if (item is WpfPanel panel)
            {
                foreach (var child in panel.Children.Cast<UIElement>().Reverse())
                {
                    stack.Push(child);
                }
            }
        }

        return "";
    }

    internal static bool HasMenuChevron(WpfButton button)
    {
        // Looks one level down: rows are panels inside the content panel, and a Path tagged
        // "menu-chevron" in any row counts. "== true" turns a null result from non-panel content
        // into false.
        return (button.Content as WpfPanel)?.Children.OfType<WpfPanel>()
            .SelectMany(row => row.Children.OfType<System.Windows.Shapes.Path>())
            .Any(path => Equals(path.Tag, "menu-chevron")) == true;
    }

    internal static string ButtonIconData(WpfButton button)
    {
        // The geometry text of the first Path directly in the content panel, or "" when there is
        // none.
        return (button.Content as WpfPanel)?.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault()?.Data?.ToString() ?? "";
    }

    private double ToolbarGroupOffset(Border group)
    {
        var position = group.TransformToAncestor(topToolbarButtons).Transform(new WpfPoint(0, 0));
        return position.X;
    }

    internal static System.Windows.Controls.MenuItem[] GetMenuItems(System.Windows.Controls.ContextMenu menu)
    {
        // Separators and other non-MenuItem entries are left out.
        return menu.Items.OfType<System.Windows.Controls.MenuItem>().ToArray();
    }

    internal static string MenuItemToolTip(System.Windows.Controls.MenuItem item) => item.ToolTip?.ToString() ?? "";

    internal static double LargestSampleGrowthMegabytes(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<long>> samples)
    {
        // For each series with at least two samples, growth is the latest value minus the one
        // before, clamped at zero, in MiB. For example 10,485,760 → 12,582,912 bytes gives 2.0.
        // The result is the largest growth, or +∞ when no series has two samples.
        return samples.Values
            .Where(values => values.Count > 1)
            .Select(values => Math.Max(0,
                values[values.Count - 1] - values[values.Count - 2]) / 1_048_576.0)
            .DefaultIfEmpty(double.PositiveInfinity)
            .Max();
    }

    private static WpfKeyEventArgs CreateKeyEvent(
        System.Windows.Input.Key key,
        RoutedEvent routedEvent,
        PresentationSource sectionPresentation)
    {
        // The timestamp comes from Environment.TickCount. The routed event must be set before the
        // args can be raised.
        return new(System.Windows.Input.Keyboard.PrimaryDevice, sectionPresentation, Environment.TickCount, key)
        {
            RoutedEvent = routedEvent,
        };
    }

    internal static bool NearlyEqual(double left, double right)
    {
        // Tolerance is the larger of 0.0001 absolute and 1e-9 relative. Relative wins only above
        // magnitude 100,000; at 1e9 values up to 1.0 apart still count as equal.
        return Math.Abs(left - right) <= Math.Max(0.0001, Math.Max(Math.Abs(left), Math.Abs(right)) * 1e-9);
    }

    internal static bool VectorsEqual(double[]? left, double[]? right)
    {
        // Both null counts as equal; a single null or a length mismatch does not. Otherwise every
        // element pair must be NearlyEqual.
        return (left, right) switch
        {
            (null, null) => true,
            ({ } first, { } second) when first.Length == second.Length =>
                first.Zip(second, NearlyEqual).All(equal => equal),
            _ => false
        };
    }

    internal static bool SectionPlanesEqual(
        System.Collections.Generic.IReadOnlyList<GalnetraSectionPlaneState>? left,
        System.Collections.Generic.IReadOnlyList<GalnetraSectionPlaneState>? right)
    {
        if (left is null || right is null)
        {
            return left is null && right is null;
        }

        if (left.Count != right.Count)
        {
            return false;
        }

        // Both lists are sorted by Slot so that input order does not matter. OrderBy is stable, so
        // duplicate slots keep their input order when paired.
        var ordered = left.OrderBy(plane => plane.Slot).ToArray();
        var second = right.OrderBy(plane => plane.Slot).ToArray();
        for (int i = 0; i < ordered.Length; i++)
        {
            if (ordered[i].Slot != second[i].Slot
                || !VectorsEqual(ordered[i].PointWorld, second[i].PointWorld)
                || !VectorsEqual(ordered[i].Normal, second[i].Normal))
            {
                return false;
            }
        }

        return true;
    }

    internal static string? ViewpointElementKey(GalnetraWorkstand state, GalnetraElementReference element)
    {
        // Example: a model at index 2 in state.Models with local index 15 yields "2:15:" followed
        // by the Guid. An unknown model key yields null.
        int source = state.Models.FindIndex(candidate => candidate.Key == element.ModelKey);
        return source < 0
            ? null
            : $"{source}:{element.LocalIndex}:{element.Guid}";
    }

    private static (int R, int G, int B) SamplePixel(int x, int y, BitmapSource bgra)
    {
        var pixel = new byte[4];
        // Copies one pixel with a stride of 4 bytes, so the source must be 32-bit BGRA.
        bgra.CopyPixels(
            new System.Windows.Int32Rect(x, y, 1, 1),
            pixel,
            4,
            0);
        // BGRA order puts red at byte 2 and blue at byte 0.
        return (pixel[2], pixel[1], pixel[0]);
    }

    internal static double RelativeLuminance((int R, int G, int B) color)
    {
        // Rec. 709 weights applied directly to 0–255 channel values, scaled to 0..1; white gives
        // 1.0 and black 0.
        return (0.2126 * color.Item1 + 0.7152 * color.Item2 + 0.0722 * color.Item3) / 255.0;
    }

    private static bool RaisePreviewKeyDown(UIElement target, System.Windows.Input.Key key, PresentationSource presentation)
    {
        var args = new WpfKeyEventArgs(WpfKeyboard.PrimaryDevice, presentation, Environment.TickCount, key)
        {
            RoutedEvent = WpfKeyboard.PreviewKeyDownEvent,
        };
        // Returns true when any handler set Handled on the preview event.
        target.RaiseEvent(args);
        return args.Handled;
    }

    internal static int CountChangedPixels(byte[] first, byte[] second)
    {
        // Buffers of different length cannot be compared; -1 reports that.
        if (first.Length != second.Length)
        {
            return -1;
        }

        int changed = 0;
        // Four bytes per pixel. Only the first three are compared, so the fourth (alpha in BGRA)
        // is ignored. A channel must differ by more than 24: 100 against 124 is unchanged, 100
        // against 125 counts.
        for (int i = 0; i < first.Length; i += 4)
        {
            if (Math.Abs(first[i] - second[i]) > 24
                || Math.Abs(first[i + 1] - second[i + 1]) > 24
                || Math.Abs(first[i + 2] - second[i + 2]) > 24)
            {
                changed++;
            }
        }

        return changed;
    }

    internal static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs = 3_000)
    {
        var clock = Stopwatch.StartNew();
        // The condition is checked before the clock, so it returns true as soon as it holds, even
        // on the first call. False comes only after more than timeoutMs has passed, polling every
        // 25 ms.
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs)
            {
                return false;
            }

            await Task.Delay(25);
        }

        return true;
    }

    internal static System.Windows.Controls.MenuItem[] GetContextMenuItems(System.Windows.Controls.ContextMenu menu)
    {
        return menu.Items.OfType<System.Windows.Controls.MenuItem>().ToArray();
    }

    internal static void ClickMenuItem(System.Windows.Controls.MenuItem item)
    {
        item.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
    }

    internal static void ClickButton(WpfButton button)
    {
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }

    internal static bool BarOverlapsPanels(Rect bar, IReadOnlyList<(FrameworkElement Panel, Rect Bounds)> all, params FrameworkElement[] panels)
    {
        // Panels are matched by reference against the entries in all. A listed panel missing from
        // all never counts as overlapping.
        return panels.Any(panel => all.Any(entry =>
            ReferenceEquals(entry.Panel, panel) && entry.Bounds.IntersectsWith(bar)));
    }

    private async Task<(WpfPoint Point, OpenTK.Mathematics.Vector3 Expected)?> FindMeasureSnapAsync(
        NativeViewer.MeasureSnapMode mode,
        NativeViewer.MeasureSnapKind kind,
        IEnumerable<(WpfPoint Point, OpenTK.Mathematics.Vector3 Expected)> candidates)
    {
        // The snap mode is set once for all candidates.
        native.SetMeasureSnapMode(mode);
        foreach (var candidate in candidates)
        {
            native.QueueMeasureSnapForTest(candidate.Point);
            // Candidates are tried in order, each polled up to 20 times at 25 ms (about 0.5 s).
            // The first result of the requested kind wins, and the tuple returns the snapped point
            // the viewer reported, not the candidate's expected value.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                await Task.Delay(25);
                if (native.TryGetMeasureSnapForTest(
                        candidate.Point,
                        out var actualKind,
                        out var actualPoint)
                    && actualKind == kind)
                {
                    return (candidate.Point, actualPoint);
                }
            }
        }
        // None of the candidates produced a snap of the requested kind.
        return null;
    }
}
