/*
 * Two self-test routines each take a spec of the form "source|output", load that one source
 * through LoadNativeSourcesAsync, wait for the runtime session, inspect WPF controls and viewer
 * state, write an indented JSON report and then shut the application down. The first checks the
 * banner shown for a model that loaded with conversion warnings. The second drives the check menu,
 * the display options popup, the color modes, the toolbar and the coordinates panel, then saves a
 * viewport capture and a window image. In both, an exception is caught into the report as ok=false
 * with the error text, so a report is still written.
 */
using System.IO;
namespace LorviTix;

public partial class MainWindow
{
   private async System.Threading.Tasks.Task RunNativeDegradedGeometryTestAsync(string spec)
    {
        // Splitting at the last bar makes everything after it the output path: "m.ifc|out\r.json"
        // gives source "m.ifc" and output "out\r.json"; with no bar the whole spec is the source
        // and the fixed default path is used.
        int separator = spec.LastIndexOf('|');
        string source = separator < 0 ? spec : spec[..separator];
        string outputPath = separator < 0 ? @"C:\temp\degraded-geometry-test.json" : spec[(separator + 1)..];
        // The input is stored first so that even a failed run reports which file it used.
        var result = new System.Text.Json.Nodes.JsonObject { ["input"] = source };
        try
        {
            // Checked before the shell starts so a missing file goes straight to the catch block,
            // and the finally block still writes the report.
            if (!File.Exists(source)) throw new FileNotFoundException("GALNETRA-testmodel ontbreekt.", source);
            StartNativeShell();
            await LoadNativeSourcesAsync(new[] { source }, true);
            // Exactly one model is expected; the session's ActiveGpuModelCount is checked again in
            // the ok condition.
            var session = await WaitForRuntimeSessionAsync(expectedModels: 1, true);
            // The first Border in modelSessionList is treated as the banner; with null-propagation
            // a missing banner, row or text yields empty strings and zero counts instead of
            // throwing, which makes ok false.
            var banner = modelSessionList.Children.OfType<System.Windows.Controls.Border>().FirstOrDefault();
            var row = banner?.Child as System.Windows.Controls.StackPanel;
            var text = row?.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
            string background = (banner?.Background as System.Windows.Media.SolidColorBrush)?.Color.ToString() ?? string.Empty;
            string foreground = (text?.Foreground as System.Windows.Media.SolidColorBrush)?.Color.ToString() ?? string.Empty;
            string message = text?.Text ?? string.Empty;
            // Warnings are gathered across every model of every loaded source and deduplicated by
            // ordinal comparison, so an identical warning from two models counts once.
            var warnings = _nativeSources.SelectMany(source => source.Models).SelectMany(model => model.Model.ConversionWarnings).Distinct(StringComparer.Ordinal).ToArray();
            result["modelCount"] = session.ActiveGpuModelCount;
            result["warningCount"] = warnings.Length;
            result["message"] = message;
            result["background"] = background;
            result["foreground"] = foreground;
            result["retryButtons"] = row?.Children.OfType<System.Windows.Controls.Button>().Count() ?? 0;
            // ok needs one active GPU model, at least one warning, both phrases in the message
            // (the first matched case-insensitively, the second exactly), both brush colors equal
            // to fixed "#AARRGGBB" strings as produced by Color.ToString, and no buttons in the
            // row.
            result["ok"] = session.ActiveGpuModelCount == 1 && warnings.Length > 0
                && message.Contains("overgeslagen geometrie", StringComparison.OrdinalIgnoreCase)
                && message.Contains("bron-IFC is niet gewijzigd", StringComparison.Ordinal)
                && string.Equals(background, "#FFFFF8E6", StringComparison.OrdinalIgnoreCase)
                && string.Equals(foreground, "#FF72551C", StringComparison.OrdinalIgnoreCase)
                && !(row?.Children.OfType<System.Windows.Controls.Button>().Any() ?? false);
        }
        catch (Exception ex)
        {
            result["ok"] = false;
            result["error"] = ex.ToString();
        }
        finally
        {
            // GetDirectoryName gives an empty or null result for a bare file name, so "." keeps
            // CreateDirectory from failing in that case.
            var outputFolder = Path.GetDirectoryName(outputPath);
            Directory.CreateDirectory(string.IsNullOrEmpty(outputFolder) ? "." : outputFolder);
            await File.WriteAllTextAsync(outputPath, result.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // Shutdown sits in finally after the write, so the application closes whether the test
            // passed, failed or threw.
            System.Windows.Application.Current.Shutdown();
        }
    }

    private async System.Threading.Tasks.Task CaptureNativeShellAsync(string spec)
    {
        int separator = spec.LastIndexOf('|');
        string source = separator < 0 ? spec : spec[..separator];
        string outputDir = separator < 0 ? @"C:\temp\gate5-ui" : spec[(separator + 1)..];
        // The folder is created up front because viewport.png, window.png and gate5.json all go
        // into it.
        Directory.CreateDirectory(outputDir);
        var report = new System.Text.Json.Nodes.JsonObject { ["source"] = source };
        // This route is the product viewer itself: never use the historical HTML shell as a silent fallback.
        web.Visibility = System.Windows.Visibility.Collapsed;
        native.Visibility = System.Windows.Visibility.Visible;
        try
        {
            await LoadNativeSourcesAsync(new[] { source }, true);
            // The expected count is summed over all models of the loaded sources, so the wait
            // covers every model.
            await WaitForRuntimeSessionAsync(_nativeSources.Sum(source => source.Models.Count), true);
            // BuildCheckMenu builds a new menu; the probe is its item tagged "checkBcf", and the
            // toolbar only counts as visible if that item exists.
            var checkMenuProbe = BuildCheckMenu().Items.OfType<System.Windows.Controls.MenuItem>()
                .FirstOrDefault(item => item.Tag?.ToString() == "checkBcf");
            bool parameterToolbarVisible = btnTbCheck.Visibility == System.Windows.Visibility.Visible && checkMenuProbe != null;
            bool parameterToolbarStateOk;
            // With semantic color modes, clicking the item must show the parameter panel and set
            // the button Tag to "on", and closing must clear the Tag; without them the item must
            // be disabled with a tooltip mentioning "v2".
            if (native.SemanticColorModesAvailable)
            {
                checkMenuProbe?.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
                parameterToolbarStateOk = checkMenuProbe != null && checkMenuProbe.IsEnabled
                    && parameterCheckPanel.Visibility == System.Windows.Visibility.Visible
                    && Equals(btnTbCheck.Tag, "on");
                CloseParameterCheck_Click(btnTbCheck, new System.Windows.RoutedEventArgs());
                parameterToolbarStateOk &= btnTbCheck.Tag is null;
            }
            else
            {
                parameterToolbarStateOk = checkMenuProbe != null && !checkMenuProbe.IsEnabled
                    && checkMenuProbe.ToolTip?.ToString()?.Contains("v2", StringComparison.OrdinalIgnoreCase) == true;
            }
            btnDisplayOptions.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // Yielding at Loaded priority lets the popup open and lay out before its state is
            // read.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            colorExpander.IsExpanded = true;
            bool colorUnderDisplayState = btnDisplayOptions.Visibility == System.Windows.Visibility.Visible
                && displayOptionsPopup.IsOpen
                && colorExpander.Visibility == System.Windows.Visibility.Visible
                && colorExpander.Header?.ToString() == "Kleuren"
                && displayOptionsPopup.PlacementTarget == btnDisplayOptions;
            displayOptionsPopup.IsOpen = false;
            // SystemType is requested when available, otherwise Category.
            var requestedColorMode = native.SystemTypeColorModeAvailable ? NativeViewer.ColorMode.SystemType : NativeViewer.ColorMode.Category;
            if (native.SemanticColorModesAvailable)
            {
                native.SetColorMode(requestedColorMode);
                colorExpander.IsExpanded = true;
                RefreshColorModeUi();
            }
            // The SystemType option must mirror availability whether or not semantic modes exist.
            bool colorModeSystemTypeStateOk = colorModeSystemTypeItem.IsEnabled == native.SystemTypeColorModeAvailable;
            // Without semantic modes this contract passes trivially, since no mode was set.
            bool selectedColorModeStateOk = native.SemanticColorModesAvailable
                ? native.CurrentColorMode == requestedColorMode && (colorModeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() == requestedColorMode.ToString()
                    && colorLegendList.Children.Count > 0
                : true;
            // The native overlay must be clipped to the viewport host.
            bool viewportOverlayClipContract = viewportHost.ClipToBounds;
            // Buttons are taken from the Panel inside each Border; a Border whose child is not a
            // Panel contributes none.
            var toolbarButtons = topToolbarButtons.Children.OfType<System.Windows.Controls.Border>()
                .SelectMany(border => (border.Child as System.Windows.Controls.Panel)?.Children.OfType<System.Windows.Controls.Button>()
                    ?? Enumerable.Empty<System.Windows.Controls.Button>())
                .ToArray();
            // Exactly ten such buttons must exist and none may be Visible; Hidden and Collapsed
            // both pass.
            bool unimplementedToolbarButtonsHidden = toolbarButtons.Length == 10
                && toolbarButtons.All(button => button.Visibility != System.Windows.Visibility.Visible);
            bool implementedReviewButtonsVisible = btnTbBcf.Visibility == System.Windows.Visibility.Visible
                && AnalysisToolsMenuItemPresent()
                && btnTbShare.Visibility == System.Windows.Visibility.Visible;
            // Top orthographic view and the coordinates panel are set before any image is taken.
            native.SetStandardView(NativeViewer.StandardView.Top);
            native.SetOrthographic(true);
            if (coordinatesPanel.Visibility != System.Windows.Visibility.Visible)
                ToggleCoordinatesPanel();
            // The viewer writes viewport.png itself; the 600 ms delay and DoRender give it time,
            // and ok later only checks that the file exists.
            native.RequestCapture(Path.Combine(outputDir, "viewport.png"));
            await Task.Delay(600);
            DoRender();
            // Render the composited WPF window itself at its device DPI.
            var foregroundDpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            // Pixel size is the layout size times the DPI scale: a 1280-wide window at scale 1.5
            // gives 1920 pixels at 144 DPI; Math.Max keeps a zero-sized window from producing a
            // zero-sized bitmap.
            var foreground = new System.Windows.Media.Imaging.RenderTargetBitmap(
                Math.Max(1, (int)(ActualWidth * foregroundDpi.DpiScaleX)),
                Math.Max(1, (int)(ActualHeight * foregroundDpi.DpiScaleY)),
                96 * foregroundDpi.DpiScaleX, 96 * foregroundDpi.DpiScaleY,
                System.Windows.Media.PixelFormats.Pbgra32);
            foreground.Render(this);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(foreground));
            using (var output = File.Create(Path.Combine(outputDir, "window.png"))) encoder.Save(output);
            // ok is the conjunction of the viewport file and every contract computed above.
            report["ok"] = File.Exists(Path.Combine(outputDir, "viewport.png"))
                && parameterToolbarVisible && parameterToolbarStateOk && colorUnderDisplayState
                && colorModeSystemTypeStateOk && selectedColorModeStateOk && viewportOverlayClipContract
                && unimplementedToolbarButtonsHidden && implementedReviewButtonsVisible;
            // The raw values are recorded alongside ok so a failing run shows which state was off.
            report["models"] = native.ModelCount;
            report["orthographic"] = native.Orthographic;
            report["colorMode"] = native.CurrentColorMode.ToString();
            report["colorLegendRows"] = colorLegendList.Children.Count;
            report["semanticColorOptionsEnabled"] = colorModeCategoryItem.IsEnabled && colorModeStoreyItem.IsEnabled;
            report["systemTypeColorAvailable"] = native.SystemTypeColorModeAvailable;
            report["systemTypeColorOptionEnabled"] = colorModeSystemTypeItem.IsEnabled;
            report["systemTypeOptionContract"] = colorModeSystemTypeStateOk;
            report["selectedColorModeContract"] = selectedColorModeStateOk;
            report["viewportOverlayClipContract"] = viewportOverlayClipContract;
            report["coordinateRows"] = coordinatesList.Children.Count;
            report["parameterToolbarVisible"] = parameterToolbarVisible;
            report["parameterToolbarState"] = parameterToolbarStateOk;
            report["colorUnderDisplayState"] = colorUnderDisplayState;
            report["unimplementedToolbarButtonsHidden"] = unimplementedToolbarButtonsHidden;
            report["implementedReviewButtonsVisible"] = implementedReviewButtonsVisible;
        }
        catch (Exception ex)
        {
            report["ok"] = false;
            report["error"] = ex.ToString();
        }
        // This write follows the catch block, so the report is produced on both success and caught
        // failure before shutdown.
        await File.WriteAllTextAsync(Path.Combine(outputDir, "gate5.json"), report.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        System.Windows.Application.Current.Shutdown();
    }
}
