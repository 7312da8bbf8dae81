/*
 * Holds the startup self-test modes for update security, progressive loading and measurement
 * snapping, plus small helpers and GUI steps used by other self-tests. Each test mode creates its
 * output directory and collects findings in a JsonObject. It sets "ok" from its checks, or to
 * false with the exception text when anything throws, then writes the JSON file and shuts the
 * application down. The load and snap tests both start the native shell, load one source and wait
 * for the runtime session to hold all its models before checking anything.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorviTix;

// Startup self-test modes without a body elsewhere, and the small probe helpers they share.
public partial class MainWindow
{
    /// <summary>
    /// Sidebar width the resize step widens from and returns to.
    /// </summary>
    double fileBrowserWidthBeforeDrag;
    /// <summary>
    /// Sidebar width traced next to the width after the maximize-restore step.
    /// </summary>
    double fileBrowserWidthBeforeMaximize;

    /// <summary>
    /// Text of the row's first TextBlock child, or empty for a null row or a row without one.
    /// </summary>
    static string ModelRowName(Grid? row) => row?.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "";

    // The buttons inside one loaded-model row, in visual order.
    static IEnumerable<Button> FindVisualButtons(Border row)
    {
        // Depth-first walk with an explicit stack; children are pushed in reverse so they pop in
        // their visual order.
        var pending = new Stack<object?>([row.Child]);
        while (pending.Count > 0)
        {
            switch (pending.Pop())
            {
                // A button's own content is not searched further.
                case Button button:
                    yield return button;
                    break;
                // Only panels and decorators are descended into; other elements, and null, are
                // skipped.
                case Panel panel:
                    foreach (var child in panel.Children.Cast<UIElement>().Reverse()) pending.Push(child);
                    break;
                case Decorator decorator:
                    pending.Push(decorator.Child);
                    break;
            }
        }
    }

    /// <summary>
    /// Settled only with no measurements, no pending measurement points and measuring switched off.
    /// </summary>
    bool MeasureAndSelectionSettled() => native.MeasurementCount == 0 && native.PendingMeasurementPointCount == 0 && !native.MeasureActive;

    bool SelectionBarHidden() => !SelectionBarVisible();

    /// <summary>
    /// Requires the hidden notice collapsed and nothing hidden or isolated in the viewport.
    /// </summary>
    bool ViewportSettled() => HiddenNoticeCollapsed() && native.GetHiddenState() is { HiddenElements: 0, HiddenModels: 0, IsolationActive: false };

    // ----- render-capture GUI steps (MainWindow.ToolbarSelfTest.cs): each drives one piece of the shell -----

    void OpenDisplayOptionsFromToolbarForTest()
    {
        // Opens only when closed, since the click handler toggles and a second call would
        // otherwise close it again.
        if (!displayOptionsPopup.IsOpen) ToggleDisplayOptions_Click(btnDisplayOptions, new RoutedEventArgs());
    }

    // Types a project name and leaves the form again without creating the project.
    void StartFileBrowserRenameCommitRegression()
    {
        ShowNewProject_Click(this, new RoutedEventArgs());
        projectNameText.Text = "Gate U";
        CancelNewProject_Click(this, new RoutedEventArgs());
    }

    // M starts measuring in the viewport and Escape ends it, through the window's key routing.
    void StartInteractiveWorkflowInputRegression()
    {
        // Without a presentation source, as before the window is shown, no key events can be
        // raised and the step does nothing.
        if (PresentationSource.FromVisual(this) is not { } presentation) return;
        RaisePreviewKeyDown(native, Key.M, presentation);
        RaisePreviewKeyDown(native, Key.Escape, presentation);
    }

    void StartFileBrowserResizeRegression()
    {
        // Widening by 60 and forcing a layout pass before restoring makes the sidebar go through a
        // real width change and back.
        sidebarColumn.Width = new GridLength(fileBrowserWidthBeforeDrag + 60);
        UpdateLayout();
        sidebarColumn.Width = new GridLength(fileBrowserWidthBeforeDrag);
    }

    void StartFileBrowserMaximizeRegression() => WindowState = WindowState.Maximized;

    void StartFileBrowserMaximizeRestoreRegression()
    {
        WindowState = WindowState.Normal;
        UpdateLayout();
        // Traces the sidebar width from before maximizing next to its width after restoring.
        System.Diagnostics.Trace.WriteLine($"[GateU] zijbalk {fileBrowserWidthBeforeMaximize:0} → {sidebarColumn.ActualWidth:0}");
    }

    // ----- startup modes -----

    /// <summary>
    /// BRIVATO_UPDATETEST=outDir: checks that the updater offers only a newer, trusted update and
    /// that an installer without a valid signature is refused; writes update-security.json.
    /// </summary>
    private async Task RunUpdateSecurityTestAsync(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var log = new JsonObject();
        try
        {
            var current = new Version(1, 0, 0);
            // Trusted URLs are built on the manifest's own host; the foreign case uses a .invalid
            // domain.
            var host = ViewerUpdateSecurity.ManifestUri.Host;
            var sha = new string('A', 64);
            string Manifest(string version, string url, string hash) =>
                new JsonObject { ["version"] = version, ["installerUrl"] = url, ["sha256"] = hash }.ToJsonString();
            var trustedUrl = $"https://{host}/download/BRIVATO-Viewer-Setup-1.0.1.exe";
            // Four manifests probe the parser against version 1.0.0: a newer release on the
            // trusted host, an older one, a newer one on another host and one whose hash is only
            // "abc".
            var offered = ViewerUpdateSecurity.ParseManifest(Manifest("1.0.1", trustedUrl, sha), current);
            var downgrade = ViewerUpdateSecurity.ParseManifest(Manifest("0.9.9", trustedUrl, sha), current);
            var foreignHost = ViewerUpdateSecurity.ParseManifest(Manifest("1.0.1", "https://download.invalid/BRIVATO-Viewer-Setup-1.0.1.exe", sha), current);
            var badHash = ViewerUpdateSecurity.ParseManifest(Manifest("1.0.1", trustedUrl, "abc"), current);
            // A file with the right hash but no Brivato signature must still be refused.
            var unsigned = Path.Combine(outDir, "BRIVATO-Viewer-Setup-1.0.1.exe");
            await File.WriteAllTextAsync(unsigned, "geen installer");
            // The offer carries the file's own SHA-256, so the hash check passes and only the
            // signature check can refuse the file.
            var unsignedOffer = new ViewerUpdateOffer(new Version(1, 0, 1), new Uri(trustedUrl), ViewerUpdateSecurity.Sha256File(unsigned));
            string unsignedVerdict;
            try
            {
                ViewerUpdateSecurity.VerifyDownloadedInstaller(unsigned, unsignedOffer);
                unsignedVerdict = "geaccepteerd";
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
            {
                unsignedVerdict = "geweigerd: " + ex.Message;
            }
            log["offered"] = offered.Diagnostic;
            log["downgrade"] = downgrade.Diagnostic;
            log["foreignHost"] = foreignHost.Diagnostic;
            log["badHash"] = badHash.Diagnostic;
            log["unsignedInstaller"] = unsignedVerdict;
            // Passes only when the newer manifest is offered, the older one reports up to date,
            // both bad manifests are rejected and the unsigned file was refused.
            log["ok"] = offered.State == ViewerUpdateManifestState.Available
                && downgrade.State == ViewerUpdateManifestState.UpToDate
                && foreignHost.State == ViewerUpdateManifestState.Rejected
                && badHash.State == ViewerUpdateManifestState.Rejected
                && unsignedVerdict.StartsWith("geweigerd", StringComparison.Ordinal);
        }
        catch (Exception e)
        {
            log["ok"] = false;
            log["error"] = e.ToString();
        }
        // The report is written even when a check threw, so the failure still reaches the output
        // file.
        await File.WriteAllTextAsync(Path.Combine(outDir, "update-security.json"), log.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Application.Current.Shutdown();
    }

    /// <summary>
    /// BRIVATO_PROGRESSIVELOADTEST=source|outDir: a large IFC must first show its preview and
    /// then be replaced by the exact model; writes progressive-load.json.
    /// </summary>
    private async Task RunProgressiveLoadTestAsync(string spec)
    {
        // The spec is "source|outDir"; without a second part the output goes to a fixed default
        // folder.
        var parts = spec.Split('|');
        var source = parts[0];
        var outDir = parts.Length > 1 ? parts[1] : @"C:\temp\progressive-load";
        Directory.CreateDirectory(outDir);
        var log = new JsonObject { ["src"] = source };
        try
        {
            if (!File.Exists(source)) throw new FileNotFoundException("IFC-testmodel ontbreekt.", source);
            // The sequence is taken before loading, so Since returns only the timing entries of
            // this run.
            long sequence = LoadTimingLog.CurrentSequence;
            StartNativeShell();
            await LoadNativeSourcesAsync(new[] { source }, true);
            await WaitForRuntimeSessionAsync(_nativeSources.Sum(item => item.Models.Count), true);
            var visible = LoadTimingLog.Since(sequence).Where(entry => entry.Step == "model-visible").ToArray();
            // Needs at least two model-visible entries, the first a preview and the last the exact
            // model shown after it.
            var previewFirst = visible.Length >= 2
                && LoadEntryKind(visible[0]) == "voorvertoning"
                && PreviewTimingMode(visible[^1]) == "exact-na-voorvertoning";
            // The exact model must have replaced the preview: no loaded source may still be a
            // preview.
            var exactOnly = !_nativeSources.Any(item => item.IsPreview);
            log["sourceBytes"] = new FileInfo(source).Length;
            log["visible"] = string.Join(" > ", visible.Select(entry => $"{PreviewTimingMode(entry)}@{entry.Milliseconds:0}ms"));
            log["previewFirst"] = previewFirst;
            log["exactAtEnd"] = exactOnly;
            log["ok"] = previewFirst && exactOnly;
        }
        catch (Exception e)
        {
            log["ok"] = false;
            log["error"] = e.ToString();
        }
        await File.WriteAllTextAsync(Path.Combine(outDir, "progressive-load.json"), log.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Application.Current.Shutdown();
    }

    /// <summary>
    /// BRIVATO_MEASURESNAPTEST=source|outDir: the snap topology contract, and a vertex, edge and
    /// surface snap found in the loaded model; writes measure-snap.json.
    /// </summary>
    private async Task RunMeasureSnapTestAsync(string spec)
    {
        var parts = spec.Split('|');
        var source = parts[0];
        var outDir = parts.Length > 1 ? parts[1] : @"C:\temp\measure-snap";
        Directory.CreateDirectory(outDir);
        var log = new JsonObject { ["src"] = source };
        try
        {
            var contract = MeasureSnapTopology.ContractSelfTest();
            // The contract passes only when its result has an "ok" entry holding boolean true.
            var contractOk = contract.TryGetValue("ok", out var contractValue) && contractValue is true;
            if (!File.Exists(source)) throw new FileNotFoundException("Testmodel ontbreekt.", source);
            StartNativeShell();
            await LoadNativeSourcesAsync(new[] { source }, true);
            await WaitForRuntimeSessionAsync(_nativeSources.Sum(item => item.Models.Count), true);
            // Fitting puts the model into the middle of the viewport, where the candidate grid
            // lies: rows and columns 1–9 give 0.30 to 0.70 of each dimension, e.g. x from 300 to
            // 700 on a view 1000 wide.
            native.FitView();
            await Task.Delay(500);
            // A 9×9 grid over the middle of the viewport gives each snap kind enough candidates.
            var candidates = Enumerable.Range(1, 9).SelectMany(row => Enumerable.Range(1, 9).Select(column =>
                new Point(native.ActualWidth * (0.25 + column * 0.05), native.ActualHeight * (0.25 + row * 0.05)))).ToArray();
            var snaps = new JsonObject();
            var allFound = true;
            // Each snap mode is tried at the candidate points in order; the first point giving the
            // expected kind is recorded, and a mode with no hit makes the test fail.
            foreach (var (mode, kind) in new[]
            {
                (NativeViewer.MeasureSnapMode.Vertex, NativeViewer.MeasureSnapKind.Vertex),
                (NativeViewer.MeasureSnapMode.Edge, NativeViewer.MeasureSnapKind.Edge),
                (NativeViewer.MeasureSnapMode.Surface, NativeViewer.MeasureSnapKind.Surface)
            })
            {
                var found = false;
                foreach (var point in candidates)
                {
                    if (await WaitForMeasureSnapForTestAsync(mode, kind, point))
                    {
                        snaps[kind.ToString()] = $"{point.X:0},{point.Y:0}";
                        found = true;
                        break;
                    }
                }
                allFound &= found;
            }
            // Snap mode goes back to Auto after probing, before the report is written.
            native.SetMeasureSnapMode(NativeViewer.MeasureSnapMode.Auto);
            log["contract"] = JsonSerializer.SerializeToNode(contract);
            log["snaps"] = snaps;
            log["ok"] = contractOk && allFound;
        }
        catch (Exception e)
        {
            log["ok"] = false;
            log["error"] = e.ToString();
        }
        await File.WriteAllTextAsync(Path.Combine(outDir, "measure-snap.json"), log.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Application.Current.Shutdown();
    }
}
