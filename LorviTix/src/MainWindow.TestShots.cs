/*
 * Test helpers for the main window. The capture helpers delete any old file at the target path,
 * ask the native viewer to write a screenshot there, and poll until the file appears. The image
 * helpers then decode that PNG into BGRA bytes and reduce it to small figures: style statistics,
 * top and bottom background samples, and a count of red pixels. The style and background helpers
 * first set the UI state through the combos or swatch buttons, then capture. The remaining
 * predicates test UI state, tree items, storey visibility and load timing log entries for test
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace LorviTix;

public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector
{
    /// <summary>
    /// Sets fill and hatch, optionally applies a swatch, captures "stijl-&lt;name&gt;.png" and
    /// stores the figures under styleLog[name], replacing any earlier entry of that name. The log
    /// holds values rounded to three decimals, while the caller gets the unrounded tuple.
    /// </summary>
    private async System.Threading.Tasks.Task<(double, double, double, double)> ShotSectionStyleAsync(string outDir, System.Text.Json.Nodes.JsonObject styleLog, string name, string fill, string hatch, string? swatch)
    {
        SelectSectionComboTag(this.sectionFillCombo, fill);
        SelectSectionComboTag(this.sectionHatchCombo, hatch);
        if (swatch is not null)
        {
            // The loop has no break, so every button whose Tag equals swatch gets a Click. Raising
            // ClickEvent runs the same handlers as a real click.
            foreach (var swatchButton in this.sectionColorSwatches.Children.OfType<Button>())
            {
                if (swatchButton.Tag as string == swatch)
                {
                    swatchButton.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
            }
        }
        var shot = "stijl-" + name + ".png";
        await this.ShotAsync(outDir, shot);
        var stats = CapStyleStats(System.IO.Path.Combine(outDir, shot), this.native.LastCapMask, this.native.LastCapMaskWidth, this.native.LastCapMaskHeight);
        styleLog[name] = new System.Text.Json.Nodes.JsonObject
        {
            ["meanLum"] = System.Math.Round(stats.Item1, 3),
            ["darkShare"] = System.Math.Round(stats.Item2, 3),
            ["redShare"] = System.Math.Round(stats.Item3, 3),
            ["maskPixels"] = stats.Item4,
        };
        return stats;
    }

    /// <summary>
    /// The section cap counts are measured before the capture is requested, so they describe the
    /// scene after the 400 ms settle.
    /// </summary>
    private async System.Threading.Tasks.Task<(int, int, int, OpenTK.Mathematics.Vector3, int)> ShotAsync(string outDir, string name)
    {
        await System.Threading.Tasks.Task.Delay(400);
        var sectionCounts = this.native.MeasureSectionCapPixelsForTest();
        var path = System.IO.Path.Combine(outDir, name);
        // The old file is deleted first, so the existence poll below can only end on the newly
        // written capture.
        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }

        this.native.RequestCapture(path);
        // The poll waits at most 100 × 50 ms, about five seconds. It returns even if the file
        // never appeared, and nothing signals that timeout to the caller.
        for (var attempt = 0; attempt < 100 && !System.IO.File.Exists(path); attempt++)
        {
            await System.Threading.Tasks.Task.Delay(50);
        }

        return sectionCounts;
    }

    /// <summary>
    /// Same capture sequence as ShotAsync, but with a caller-chosen settle time and no section
    /// counts.
    /// </summary>
    private async System.Threading.Tasks.Task CaptureShotFileAsync(string shot, int settleMilliseconds)
    {
        await System.Threading.Tasks.Task.Delay(settleMilliseconds);
        if (System.IO.File.Exists(shot))
        {
            System.IO.File.Delete(shot);
        }

        this.native.RequestCapture(shot);
        for (var attempt = 0; attempt < 100 && !System.IO.File.Exists(shot); attempt++)
        {
            await System.Threading.Tasks.Task.Delay(50);
        }

        // Callers open the file right after this returns, so the extra 100 ms separates the file's
        // appearance from that read.
        await System.Threading.Tasks.Task.Delay(100);
    }

    private static FormatConvertedBitmap ReadShotAsBgra(System.IO.Stream stream)
    {
        // With BitmapCacheOption.OnLoad the frame is fully decoded during Create, so the pixels
        // remain usable after the caller disposes the stream. Only the first frame is used.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        return new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0d);
    }

    private static byte[] CopyBgraPixels(FormatConvertedBitmap bitmap)
    {
        // The buffer holds four bytes per pixel and the stride is width × 4. For example, 800 ×
        // 600 gives 1,920,000 bytes.
        var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
        return pixels;
    }

    private async System.Threading.Tasks.Task<((int, int, int), (int, int, int))> ShotBackgroundAsync(string outDir, string tag)
    {
        SelectSectionComboTag(this.backgroundCombo, tag);
        var shot = System.IO.Path.Combine(outDir, "achtergrond-" + tag + ".png");
        await this.CaptureShotFileAsync(shot, 500);
        using var stream = System.IO.File.OpenRead(shot);
        var bgra = ReadShotAsBgra(stream);
        // Samples are taken one thirtieth in from the edges, with a minimum of one pixel. For a
        // 900 × 600 shot the column is 30 and the rows are 20 and 579.
        var x = System.Math.Max(1, bgra.PixelWidth / 30);
        var top = SamplePixel(x, System.Math.Max(1, bgra.PixelHeight / 30), bgra);
        var bottom = SamplePixel(x, bgra.PixelHeight - 1 - System.Math.Max(1, bgra.PixelHeight / 30), bgra);
        return (top, bottom);
    }

    private async System.Threading.Tasks.Task<int> CountRedPixelsAsync(string outDir, string name)
    {
        var pixels = await this.CaptureShotPixelsAsync(outDir, name);
        var red = 0;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // In Bgra32 order, i is blue, i+1 green and i+2 red; alpha is ignored. For example,
            // B=50, G=60, R=120 counts because 120 > 110, 120 > 96 and 120 > 80. R=100 never
            // counts.
            if (pixels[i + 2] > 110 && pixels[i + 2] > pixels[i + 1] * 1.6 && pixels[i + 2] > pixels[i] * 1.6)
            {
                red++;
            }
        }

        return red;
    }

    private async System.Threading.Tasks.Task<byte[]> CaptureShotPixelsAsync(string outDir, string name)
    {
        var shot = System.IO.Path.Combine(outDir, name);
        await this.CaptureShotFileAsync(shot, 450);
        using var stream = System.IO.File.OpenRead(shot);
        return CopyBgraPixels(ReadShotAsBgra(stream));
    }

    /// <summary>
    /// Subscribing before the replace ensures an early UserMarksCarried event is not missed.
    /// TrySetResult keeps only the first reported (marked, dropped) pair. A 30-second timeout
    /// yields (-1, -1). The finally block unsubscribes on every path, including exceptions.
    /// </summary>
    private async System.Threading.Tasks.Task<(int, int)> ReplaceAndAwaitCarriedMarksAsync(string path)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // native event's invocation.
        var done = new System.Threading.Tasks.TaskCompletionSource<(int, int)>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        void OnMarksCarried(int marked, int dropped) => done.TrySetResult((marked, dropped));

        this.native.UserMarksCarried += OnMarksCarried;
        try
        {
            await this.ReplaceNativeSourceAsync(this._nativeSources[0], path);
            var first = await System.Threading.Tasks.Task.WhenAny(done.Task, System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(30d)));
            if (first != done.Task)
            {
                return (-1, -1);
            }

            // The extra 400 ms lets the viewer settle after the event; the returned values are
            // still those of the first event.
            await System.Threading.Tasks.Task.Delay(400);
            return await done.Task;
        }
        finally
        {
            this.native.UserMarksCarried -= OnMarksCarried;
        }
    }

    /// <summary>
    /// Hidden counts as collapsed here, because only Visible fails the check.
    /// </summary>
    private bool HiddenNoticeCollapsed() => this.hiddenNotice.Visibility != Visibility.Visible;

    private bool HiddenNoticeVisible() => this.hiddenNotice.Visibility == Visibility.Visible;

    /// <summary>
    /// These checks compare the exact Dutch UI text, so any wording change in the notice breaks
    /// them.
    /// </summary>
    private bool HiddenNoticeShowsOneElement() => this.hiddenNotice.Visibility == Visibility.Visible && this.hiddenNoticeText.Text == "1 element verborgen";

    private bool HiddenNoticeTextIsTwoElements() => this.hiddenNoticeText.Text == "2 elementen verborgen";

    private bool HiddenNoticeShowsIsolation() => this.hiddenNotice.Visibility == Visibility.Visible && this.hiddenNoticeText.Text == "Isolatie actief";

    private bool HiddenNoticeShowsOneModel() => this.hiddenNotice.Visibility == Visibility.Visible && this.hiddenNoticeText.Text == "1 model verborgen";

    private bool SelectionBarVisible() => this.selectionBar.Visibility == Visibility.Visible;

    private bool ToolbarMenuClosed() => this._openToolbarMenu == null;

    private static bool IsLayoutEntryOf((FrameworkElement, Rect) entry, object element) => (object)entry.Item1 == element;

    /// <summary>
    /// Takes the first layout entry for the selection bar and shrinks it by 10 on each side. The
    /// IsEmpty guard matters because WPF throws when Inflate is called on Rect.Empty.
    /// </summary>
    private Rect SelectionBarInnerRect(IReadOnlyList<(FrameworkElement, Rect)> all)
    {
        var rect = all.FirstOrDefault(entry => (object)entry.Item1 == this.selectionBar).Item2;
        if (!rect.IsEmpty)
        {
            rect.Inflate(-10d, -10d);
        }

        return rect;
    }

    private static bool IsPartialStoreyMenuItem(MenuItem item, int semanticTotal)
    {
        // A storey is partial only if its element count is strictly between 0 and semanticTotal.
        return item.Tag is StoreyFilterGroup group && group.ElementCount > 0 && group.ElementCount < semanticTotal;
    }

    /// <summary>
    /// Matches when every selected element is visible and every other element is hidden. A null or
    /// mixed visibility state fails either test. For a model missing from the storey, selected is
    /// empty, so all its elements must be hidden. For example, with ElementCount 5 and selected {1,
    /// 3}, the others are {0, 2, 4}.
    /// </summary>
    private bool ModelMatchesStoreyFilter(StoreyFilterGroup testedStorey, SemanticModelSummary item)
    {
        var selected = testedStorey.Models.TryGetValue(item.ModelSlot, out var slice)
            ? slice.Categories.SelectMany(category => category.LocalIndices).Distinct().ToArray()
            : System.Array.Empty<int>();
        var selectedSet = selected.ToHashSet();
        var others = Enumerable.Range(0, item.ElementCount).Where(localId => !selectedSet.Contains(localId)).ToArray();
        if (selected.Length != 0 && this.native.ElementsVisibleState(item.ModelSlot, selected) != true)
        {
            return false;
        }

        if (others.Length != 0)
        {
            return this.native.ElementsVisibleState(item.ModelSlot, others) == false;
        }

        // A model with no elements at all matches trivially.
        return true;
    }

    private static bool IsModelTreeItem(TreeViewItem item, SemanticModelSummary model)
    {
        return item.Tag is ModelTreeNode node && node.ModelSlot == model.ModelSlot;
    }

    private static bool IsStoreyTreeItem(TreeViewItem item, SemanticStoreySummary storey)
    {
        return item.Tag is ModelTreeNode node && node.Storey?.Name == storey.Name;
    }

    private static bool IsCategoryTreeItem(TreeViewItem item, SemanticCategorySummary category)
    {
        return item.Tag is ModelTreeNode node && node.Category?.Name == category.Name;
    }

    private static bool IsSameElement(ElementSemanticSummary candidate, ElementSemanticSummary element) => candidate.Guid == element.Guid;

    /// <summary>
    /// Matches only a log entry for the second path's file name with session "toevoegen" and a
    /// cameraFit detail that is explicitly false. A missing detail gives false, and GetBoolean
    /// throws if the detail is not a JSON boolean.
    /// </summary>
    private static bool IsAddedWithoutCameraFit(LoadTimingLog.Entry entry, string second)
    {
        if (entry.File == System.IO.Path.GetFileName(second) && entry.Detail("session")?.GetString() == "toevoegen")
        {
            var cameraFit = entry.Detail("cameraFit");
            return cameraFit.HasValue && !cameraFit.Value.GetBoolean();
        }

        return false;
    }

    private NativeViewer.ElementKey TestSelectionKey(SemanticModelSummary semantic, int local)
    {
        // Throws when no summary exists, so a test stops instead of building a key without a Guid.
        var summary = this.native.GetElementSummary(semantic.ModelSlot, local)
            ?? throw new System.IO.InvalidDataException("Testselectie heeft geen v3-identiteit.");
        return new NativeViewer.ElementKey(semantic.ModelSlot, local, summary.Guid);
    }

    private void RecordCameraApply(List<(long, int, NativeViewer.CameraInputState)> applies)
    {
        // The lock serializes adds from callers on different threads. Each record captures the
        // runtime generation, the active GPU model count and the camera input state at that
        // moment.
        lock (applies)
        {
            applies.Add((this.native.RuntimeGeneration, this.native.GetRuntimeSessionDiagnostics().ActiveGpuModelCount, this.native.GetCameraInputState()));
        }
    }

    private static bool HasFileName(string path, string fileName)
    {
        // Compares only the file name, ignoring the directory, with ordinal case-insensitive
        // matching.
        return string.Equals(System.IO.Path.GetFileName(path), fileName, System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPreviewSourceOf(NativeSessionSource source, string fileName)
    {
        return source.IsPreview && HasFileName(source.OriginalPath, fileName);
    }

    private static bool IsFailedWithPreviewKept(LoadTimingLog.Entry entry, string fileName)
    {
        if (entry.Step == "model-failed" && entry.File == fileName)
        {
            var previewKept = entry.Detail("previewKept");
            return previewKept.HasValue && previewKept.Value.GetBoolean();
        }

        return false;
    }

    private static bool IsModelVisibleEntryOf(LoadTimingLog.Entry entry, string fileName)
    {
        return entry.Step == "model-visible" && entry.File == fileName;
    }

    private static bool IsRecentItemFor(RecentItem item, string path)
    {
        return string.Equals(item.Path, path, System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool OpeningVerdictAllowsPreview(Dictionary<string, string> openingVerdict, string file)
    {
        // A preview is allowed when the file has no verdict, when its verdict starts with ">=", or
        // when it is "onbekend"; any other verdict forbids it.
        return !openingVerdict.TryGetValue(file, out var verdict) || verdict.StartsWith(">=", System.StringComparison.Ordinal) || verdict == "onbekend";
    }

    private static bool ExpectsPreview(Dictionary<string, long> lengthByName, Dictionary<string, string> openingVerdict, string file)
    {
        // Unlike the TryGetValue below, this indexer throws KeyNotFoundException for a file
        // missing from lengthByName.
        return lengthByName[file] >= MinimumPreviewSourceBytes && OpeningVerdictAllowsPreview(openingVerdict, file);
    }

    private static bool IsExactEntryOfLargeSource(LoadTimingLog.Entry entry, Dictionary<string, long> lengthByName)
    {
        return LoadEntryKind(entry) == "exact"
            && entry.File != null
            && lengthByName.TryGetValue(entry.File, out var length)
            && length >= MinimumPreviewSourceBytes;
    }

    private static bool OpenedExactWithoutPreview(LoadTimingLog.Entry[] coldEntries, LoadTimingLog.Entry[] visibleEntries, string file)
    {
        // Because && binds tighter than ||, a cold entry disqualifies the file if it is a
        // "preview" step, or a "model-visible" step of kind "voorvertoning". At least one visible
        // entry of kind "exact" is also required.
        return !coldEntries.Any(entry => entry.File == file && (entry.Step == "preview" || entry.Step == "model-visible" && VisibleEntryKind(entry) == "voorvertoning"))
            && visibleEntries.Any(entry => entry.File == file && VisibleEntryKind(entry) == "exact");
    }
}
