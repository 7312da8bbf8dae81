/*
 * Runs a self-test of section-cap rendering and writes its findings to a JSON log. It loads one
 * IFC file into the native viewer and waits for cap diagnostics. It picks the cut height with the
 * most cap pixels and takes screenshots with caps on and off in perspective, top-down
 * orthographic, vertical-plane and surface-picked views. It then checks section fill and hatch
 * styles, their persisted settings and the display panel. Every result goes into one shared
 * JsonObject, which is always written before the application shuts down, even after an exception.
 * CapStyleStats gives colour statistics for the pixels a mask selects in a saved PNG.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using OpenTK.Mathematics;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.ModelGeometry.Scene;
using Xbim.Common.Step21;
using IfcStore = Xbim.Ifc.IfcStore;

namespace LorviTix;

public partial class MainWindow : Window
{
    // Zelftest van de sectie-afdichtingsvlakken. Laadt een IFC in de native
    // renderer, kiest de doorsnedehoogte in het model zelf en schrijft de
    // diagnostiek naar section-cap-test.json in de out-map; zonder | out-map
    // is dat C:\temp\section-cap-test.
    private async Task RunSectionCapTestAsync(string spec)
    {
        // Splits at the last '|', so "C:\m\a.ifc|D:\out" gives the file "C:\m\a.ifc" and the
        // folder "D:\out"; without a '|' the whole spec is the IFC path.
        int separator = spec.LastIndexOf('|');
        string ifcPath = separator >= 0 ? spec.Substring(0, separator) : spec;
        string outDir = separator >= 0 ? spec.Substring(separator + 1) : @"C:\temp\section-cap-test";
        // Runs before the try block, so the final log write has a folder; an exception here is not
        // caught by the handler below.
        Directory.CreateDirectory(outDir);
        JsonObject log = new JsonObject { ["source"] = ifcPath };
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        statusText.Visibility = Visibility.Collapsed;
        try
        {
            await LoadNativeSourcesAsync(new[] { ifcPath }, true);
            // The count to wait for is the total number of models across all loaded native
            // sources.
            await WaitForRuntimeSessionAsync(_nativeSources.Sum(item => item.Models.Count), true);

            Stopwatch clock = Stopwatch.StartNew();
            NativeViewer.SectionCapDiagnostics caps = native.GetSectionCapDiagnostics();
            // Models == 0 keeps the loop polling, because no model has registered yet; after 60 s
            // it gives up, and the ok check later fails on ModelsReady != Models or Models == 0.
            while ((caps.ModelsReady < caps.Models || caps.Models == 0) && clock.ElapsedMilliseconds < 60000L)
            {
                await Task.Delay(100);
                caps = native.GetSectionCapDiagnostics();
            }

            log["shaderLog"] = native.ShaderLog;
            log["capReadyMs"] = clock.ElapsedMilliseconds;
            log["capModels"] = caps.Models;
            log["capModelsReady"] = caps.ModelsReady;
            log["capMeshes"] = caps.Meshes;
            log["capEligibleMeshes"] = caps.EligibleMeshes;
            log["capInwardMeshes"] = caps.InwardMeshes;
            log["capDraws"] = caps.Draws;
            log["capEligibleDraws"] = caps.EligibleDraws;
            log["capBuildMs"] = caps.BuildMilliseconds;
            log["capErrors"] = caps.Errors;
            // Guarded against zero draws; for example, 300 eligible of 400 draws gives 0.75, and
            // the ok check needs more than 0.5.
            double eligibleShare = caps.Draws > 0L ? (double)caps.EligibleDraws / (double)caps.Draws : 0d;
            log["capEligibleShare"] = Math.Round(eligibleShare, 4);

            Vector3 center = native.SceneCenterForTest;
            var bounds = native.SceneBoundsForTest;
            native.SectionCapsEnabled = true;

            // Doorsnedehoogte kiezen: zeven hoogtes over de scene, de hoogte
            // met de meeste afdichtingspixels wint.
            float bestZ = center.Z + 37f;
            // Starting at -1 means the first height replaces the default whenever its count is
            // zero or more; on ties, the earlier, lower height is kept.
            int bestCap = -1;
            JsonArray heights = new JsonArray();
            for (int k = 0; k < 7; k++)
            {
                // Takes the midpoints of seven equal slabs of the scene's Z range plus the fixed
                // offset; for a range of 0 to 7000, k = 0 gives 537 and k = 6 gives 6537.
                float z = bounds.Item1.Z + (bounds.Item2.Z - bounds.Item1.Z) * (k + 0.5f) / 7f + 37f;
                native.SetSingleSectionPlaneForTest(new Vector3(center.X, center.Y, z), Vector3.UnitZ);
                // The pause comes between moving the plane and counting pixels for that plane.
                await Task.Delay(250);
                int cap = native.MeasureSectionCapPixelsForTest().Item1;
                heights.Add(new JsonObject { ["z"] = Math.Round((double)z), ["cap"] = cap });
                if (cap > bestCap)
                {
                    bestCap = cap;
                    bestZ = z;
                }
            }

            log["heights"] = heights;
            log["cutZ"] = Math.Round((double)bestZ);
            // The loop leaves the last height active, so the winning plane is set again before any
            // shot.
            native.SetSingleSectionPlaneForTest(new Vector3(center.X, center.Y, bestZ), Vector3.UnitZ);

            (int, int, int, Vector3, int) far = await ShotAsync(outDir, "caps-overzicht.png");
            log["farCapPixels"] = far.Item1;
            // The fourth shot value becomes the camera target for every later view and for the
            // vertical plane.
            Vector3 target = far.Item4;

            native.LookAtForTest(target, 0.7f, -0.6f, 12000f);
            (int, int, int, Vector3, int) perspOn = await ShotAsync(outDir, "caps-perspectief-aan.png");
            native.SectionCapsEnabled = false;
            (int, int, int, Vector3, int) perspOff = await ShotAsync(outDir, "caps-perspectief-uit.png");
            // Caps are switched back on after each "off" shot; the result of the second "on" shot
            // is discarded, and only its image is kept.
            native.SectionCapsEnabled = true;
            await ShotAsync(outDir, "caps-perspectief-aan-2.png");

            JsonArray falseCaps = new JsonArray();
            foreach (string element in native.DescribeFalseCapsForTest(8))
            {
                falseCaps.Add(element);
            }
            log["falseCapElements"] = falseCaps;

            native.LookAtForTest(target, -1.5707964f, -1.55f, 15000f);
            // Orthographic mode is switched off again after the top-down pair, so later shots are
            // perspective.
            native.SetOrthographic(true);
            (int, int, int, Vector3, int) orthoOn = await ShotAsync(outDir, "caps-ortho-boven-aan.png");
            native.SectionCapsEnabled = false;
            (int, int, int, Vector3, int) orthoOff = await ShotAsync(outDir, "caps-ortho-boven-uit.png");
            native.SectionCapsEnabled = true;
            native.SetOrthographic(false);

            float yaw = 0.5f;
            // The normal is horizontal and opposite the camera yaw; yaw 0.5 gives about (-0.878,
            // -0.479, 0), a vertical plane through the target.
            Vector3 normal = new Vector3(-(float)Math.Cos(yaw), -(float)Math.Sin(yaw), 0f);
            native.SetSingleSectionPlaneForTest(target, normal);
            native.LookAtForTest(target, yaw, -0.25f, 14000f);
            (int, int, int, Vector3, int) vertical = await ShotAsync(outDir, "caps-verticaal-aan.png");
            log["verticalCapPixels"] = vertical.Item1;
            log["verticalFalseCapPixels"] = vertical.Item5;

            var defaultStyle = native.SectionStyle;
            // Read before any style shot changes the style, so it reflects the starting fill and
            // hatch.
            bool defaultIsElementDiagonal = defaultStyle.Item1 == NativeViewer.SectionFill.Element && defaultStyle.Item3 == NativeViewer.SectionHatch.Diagonal;
            log["sectionStyleDefaultElementDiagonal"] = defaultIsElementDiagonal;

            JsonObject styleLog = new JsonObject();
            (double, double, double, double) elementNone = await ShotSectionStyleAsync(outDir, styleLog, "element-geen", "element", "none", null);
            (double, double, double, double) elementDiagonal = await ShotSectionStyleAsync(outDir, styleLog, "element-schuin", "element", "diagonal", null);
            (double, double, double, double) elementCross = await ShotSectionStyleAsync(outDir, styleLog, "element-kruis", "element", "cross", null);
            (double, double, double, double) whiteNone = await ShotSectionStyleAsync(outDir, styleLog, "wit-geen", "color", "none", "#FFFFFF");

            UseSectionFillColor("#7A3E9D");
            var customStyle = native.SectionStyle;
            // 0x7A / 255 ≈ 0.4784 and 0x9D / 255 ≈ 0.6157; the 0.002 tolerance is under one 1/255
            // step. The custom preview must also be visible.
            bool customColorApplied = customStyle.Item1 == NativeViewer.SectionFill.SingleColor
                && Math.Abs(customStyle.Item2.X - 0.47843137f) < 0.002f
                && Math.Abs(customStyle.Item2.Z - 0.6156863f) < 0.002f
                && sectionCustomColorPreview.Visibility == Visibility.Visible;
            log["sectionCustomColorApplied"] = customColorApplied;

            (double, double, double, double) redDiagonal = await ShotSectionStyleAsync(outDir, styleLog, "rood-schuin", "color", "diagonal", "#C0392B");
            // After the palette colour #C0392B is chosen, the custom-colour preview must be
            // collapsed again.
            bool customPreviewHidden = sectionCustomColorPreview.Visibility == Visibility.Collapsed;
            log["sectionCustomPreviewHiddenForPalette"] = customPreviewHidden;
            log["sectionStyles"] = styleLog;

            // Each check compares the second value between style shots: diagonal must exceed none
            // by 0.05, and cross must exceed diagonal by 0.03.
            bool hatchVisible = elementDiagonal.Item2 > elementNone.Item2 + 0.05;
            bool crossDenser = elementCross.Item2 > elementDiagonal.Item2 + 0.03;
            bool whiteFill = whiteNone.Item1 > 0.8 && whiteNone.Item1 > elementNone.Item1 + 0.2;
            bool redFill = redDiagonal.Item3 > 0.4;
            // A null result falls back to defaults, which fail the persisted check; a missing file
            // throws and ends in the catch.
            AppSettings settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
            // The settings must match the last style applied, red with a diagonal hatch.
            bool persisted = settings.SectionFill == "color" && settings.SectionFillColor == "#C0392B" && settings.SectionHatch == "diagonal";
            var rendererStyle = native.SectionStyle;
            bool reachedRenderer = rendererStyle.Item1 == NativeViewer.SectionFill.SingleColor
                && rendererStyle.Item3 == NativeViewer.SectionHatch.Diagonal
                && Math.Abs(rendererStyle.Item2.X - 0.7529412f) < 0.002f;
            log["sectionHatchVisible"] = hatchVisible;
            log["sectionCrossDenser"] = crossDenser;
            log["sectionWhiteFill"] = whiteFill;
            log["sectionRedFill"] = redFill;
            log["sectionStylePersisted"] = persisted;
            log["sectionStyleReachedRenderer"] = reachedRenderer;
            bool styleOk = defaultIsElementDiagonal && hatchVisible && crossDenser && whiteFill && redFill && persisted && reachedRenderer && customColorApplied && customPreviewHidden;
            log["sectionStyleOk"] = styleOk;

            // Weergavepaneel openen en de doorsnede-instellingen vastleggen.
            bool staysOpen = displayOptionsPopup.StaysOpen;
            // Keeps the popup from closing by itself while it is opened and captured; the old
            // value is restored afterwards.
            displayOptionsPopup.StaysOpen = true;
            // Opens the panel by raising a Click as if the button were pressed.
            btnDisplayOptions.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Awaiting an empty action at Loaded priority lets pending layout and render work run
            // first, so the popup content exists.
            await Dispatcher.InvokeAsync(new Action(() => { }), DispatcherPriority.Loaded);
            sectionStyleExpander.IsExpanded = true;
            sectionStyleExpander.BringIntoView();
            await Dispatcher.InvokeAsync(new Action(() => { }), DispatcherPriority.Loaded);
            await Task.Delay(250);
            // The panel image is saved only when the popup child is a FrameworkElement.
            if (displayOptionsPopup.Child is FrameworkElement panel)
            {
                CaptureElement(panel, Path.Combine(outDir, "weergave-doorsnede.png"));
            }
            // Passes only if the popup is open and the colour swatches are visible.
            log["sectionStylePanelShown"] = displayOptionsPopup.IsOpen && sectionColorSwatches.IsVisible;
            displayOptionsPopup.IsOpen = false;
            displayOptionsPopup.StaysOpen = staysOpen;
            // Sets the combos back to element and diagonal, the style checked as the starting one.
            SelectSectionComboTag(sectionFillCombo, "element");
            SelectSectionComboTag(sectionHatchCombo, "diagonal");

            native.LookAtForTest(target, yaw + 0.3f, -0.35f, 9000f);
            await Task.Delay(400);
            // The section is activated only when a hit was found, because && stops at the first
            // false.
            bool surfaceSection = native.TryFindReviewContextHit(out NativeViewer.ReviewContextHit hit) && native.TryActivateSection(hit);
            (int, int, int, Vector3, int) surface = await ShotAsync(outDir, "caps-op-vlak.png");
            log["surfaceSection"] = surfaceSection;
            log["surfaceCapPixels"] = surface.Item1;
            log["surfaceFalseCapPixels"] = surface.Item5;

            log["perspCapPixels"] = perspOn.Item1;
            log["perspModelPixels"] = perspOn.Item2;
            log["perspCapPixelsOff"] = perspOff.Item1;
            log["orthoCapPixels"] = orthoOn.Item1;
            log["orthoModelPixels"] = orthoOn.Item2;
            log["orthoCapPixelsOff"] = orthoOff.Item1;
            // Shots that count pixels in the third value add to this total, which the ok check
            // requires to be zero.
            log["capPixelsWithoutId"] = perspOn.Item3 + orthoOn.Item3;
            log["falseCapPixels"] = perspOn.Item5 + orthoOn.Item5 + far.Item5;
            log["falseCapPixelsWhenOff"] = perspOff.Item5 + orthoOff.Item5;
            // Caps must give over 500 pixels and more than double the "off" count; for example,
            // 1200 on and 400 off passes because 800 < 1200.
            bool perspFilled = perspOn.Item1 > 500 && perspOff.Item1 * 2 < perspOn.Item1;
            bool orthoFilled = orthoOn.Item1 > 500 && orthoOff.Item1 * 2 < orthoOn.Item1;
            log["perspFilled"] = perspFilled;
            log["orthoFilled"] = orthoFilled;

            // The vertical and surface shots count only through their false-cap pixels;
            // surfaceSection itself is logged but not required.
            log["ok"] = string.IsNullOrWhiteSpace(native.ShaderLog)
                && caps.ModelsReady == caps.Models
                && caps.Models > 0
                && eligibleShare > 0.5
                && perspFilled
                && orthoFilled
                && perspOn.Item3 + orthoOn.Item3 == 0
                && perspOn.Item5 + orthoOn.Item5 + far.Item5 + vertical.Item5 + surface.Item5 == 0
                && string.IsNullOrEmpty(caps.Errors)
                && (log["sectionStyleOk"]?.GetValue<bool>() ?? false)
                && (log["sectionStylePanelShown"]?.GetValue<bool>() ?? false);
        }
        catch (Exception exception)
        {
            // Any failure marks the run as failed and keeps the full exception text, and the log
            // below is still written.
            log["ok"] = false;
            log["error"] = exception.ToString();
        }

        string logPath = Path.Combine(outDir, "section-cap-test.json");
        string json = log.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(logPath, json);
        // Shuts down after the log is written, whether the test passed or failed.
        Application.Current.Shutdown();
    }

    // Statistiek van de afdichtingspixels binnen het masker: gemiddelde
    // luminantie, aandeel donkere (arcering) pixels, aandeel rode pixels en
    // het aantal pixels.
    private static (double, double, double, double) CapStyleStats(string png, bool[] mask, int maskWidth, int maskHeight)
    {
        // A missing mask, an empty mask size or a missing file gives all-zero statistics instead
        // of an error.
        if (mask == null || maskWidth <= 0 || maskHeight <= 0 || !File.Exists(png))
        {
            return (0d, 0d, 0d, 0d);
        }

        using FileStream stream = File.OpenRead(png);
        // Converting to Bgra32 fixes the byte order to blue, green, red, alpha for the offsets
        // below; OnLoad decodes at once, so the stream can be closed.
        FormatConvertedBitmap bitmap = new FormatConvertedBitmap(
            BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0],
            PixelFormats.Bgra32,
            null,
            0d);
        int width = bitmap.PixelWidth;
        int height = bitmap.PixelHeight;
        int stride = width * 4;
        byte[] pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);

        List<double> luminances = new List<double>();
        int redPixels = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Scales image coordinates onto the mask grid and flips Y, so mask row 0 is the
                // bottom image row; with a height of 1000 and a mask height of 500, y = 0 maps to
                // row 499.
                int maskX = x * maskWidth / width;
                int maskY = (height - 1 - y) * maskHeight / height;
                if (!mask[maskY * maskWidth + maskX])
                {
                    continue;
                }

                int offset = y * stride + x * 4;
                double blue = pixels[offset] / 255d;
                double green = pixels[offset + 1] / 255d;
                double red = pixels[offset + 2] / 255d;
                // Rec. 709 luminance weights.
                luminances.Add(0.2126 * red + 0.7152 * green + 0.0722 * blue);
                // A pixel counts as red when red leads both green and blue by more than 0.25 on
                // the 0 to 1 scale.
                if (red > green + 0.25 && red > blue + 0.25)
                {
                    redPixels++;
                }
            }
        }

        // A mask that selects no pixel returns zeros, which also avoids dividing by zero.
        if (luminances.Count == 0)
        {
            return (0d, 0d, 0d, 0d);
        }

        List<double> sorted = luminances.OrderBy(v => v).ToList();
        // For an even count, this takes the upper of the two middle values.
        double median = sorted[sorted.Count / 2];
        // Dark means below 60% of the median; with a median of 0.8, values under 0.48 count as
        // hatch.
        int darkPixels = luminances.Count(v => v < median * 0.6);
        return (luminances.Average(),
            (double)darkPixels / luminances.Count,
            (double)redPixels / luminances.Count,
            luminances.Count);
    }
}
