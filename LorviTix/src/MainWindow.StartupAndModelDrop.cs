/*
 * Routes window startup either into exactly one headless self-test, into the native viewer, or,
 * when BRIVATO_LEGACYWEB is "1", into a WebView2-hosted viewer, and handles opening, replacing,
 * removing and drag-dropping model files in the native session. In OnLoaded, environment variables
 * are checked in a fixed order; the first non-empty one wins and ends the method. The legacy web
 * path links the page and the window through resource requests for the open model, a JSON message
 * bridge, and script injected after the first navigation. Dropped file lists become
 * NativeModelDropBatch values: unique full paths plus supported and unsupported counts. The drag
 * handlers use that batch to drive the overlay and the drop effect, and the drop handler hands it
 * to LoadNativeSourcesAsync. _nativeSources, _selectedModelSlot and _conversionCts are shared
 * across these members, and a non-null _conversionCts blocks new drops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using OpenTK.Mathematics;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only the legacy WebView2 setup at the end sits inside the try/catch; the test branches and
    /// the native shell start run outside it. Because the checks run top to bottom and each one
    /// returns, setting two test variables runs only the one checked first.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Headless test modes: each environment variable runs one self-test and returns.
        string? updateTestDir = Environment.GetEnvironmentVariable("BRIVATO_UPDATETEST");
        if (!string.IsNullOrEmpty(updateTestDir))
        {
            await RunUpdateSecurityTestAsync(updateTestDir);
            return;
        }

        string? viewerChannelDir = Environment.GetEnvironmentVariable("BRIVATO_VIEWERCHANNELTEST");
        if (!string.IsNullOrEmpty(viewerChannelDir))
        {
            await RunViewerChannelTestAsync(viewerChannelDir);
            return;
        }

        string? viewerToolDir = Environment.GetEnvironmentVariable("BRIVATO_VIEWERTOOLTEST");
        if (!string.IsNullOrEmpty(viewerToolDir))
        {
            await RunViewerToolTestAsync(viewerToolDir);
            return;
        }

        string? degradedGeometryTestRoot = Environment.GetEnvironmentVariable("BRIVATO_DEGRADEDGEOMETRYTEST");
        if (!string.IsNullOrEmpty(degradedGeometryTestRoot))
        {
            await RunNativeDegradedGeometryTestAsync(degradedGeometryTestRoot);
            return;
        }

        string? convertMode = Environment.GetEnvironmentVariable("BRIVATO_CONVERTERTEST");
        if (!string.IsNullOrEmpty(convertMode))
        {
            await RunConverterContractSelfTestAsync(convertMode);
            return;
        }

        string? batchConvertMode = Environment.GetEnvironmentVariable("BRIVATO_BATCHCONVERTERTEST");
        if (!string.IsNullOrEmpty(batchConvertMode))
        {
            await RunBatchConverterTestAsync(batchConvertMode);
            return;
        }

        string? progressiveLoadTestRoot = Environment.GetEnvironmentVariable("BRIVATO_PROGRESSIVELOADTEST");
        if (!string.IsNullOrEmpty(progressiveLoadTestRoot))
        {
            await RunProgressiveLoadTestAsync(progressiveLoadTestRoot);
            return;
        }

        string? projectShellTestRoot = Environment.GetEnvironmentVariable("BRIVATO_PROJECTSHELLTEST");
        if (!string.IsNullOrEmpty(projectShellTestRoot))
        {
            await RunProjectShellTestAsync(projectShellTestRoot);
            return;
        }

        string? clashTestRoot = Environment.GetEnvironmentVariable("BRIVATO_CLASHTEST");
        if (!string.IsNullOrEmpty(clashTestRoot))
        {
            await RunClashTestAsync(clashTestRoot);
            return;
        }

        string? bcfTestRoot = Environment.GetEnvironmentVariable("BRIVATO_BCFTEST");
        if (!string.IsNullOrEmpty(bcfTestRoot))
        {
            RunBcfProductionSmokeAsync(bcfTestRoot);
            return;
        }

        string? measureSnapTestRoot = Environment.GetEnvironmentVariable("BRIVATO_MEASURESNAPTEST");
        if (!string.IsNullOrEmpty(measureSnapTestRoot))
        {
            await RunMeasureSnapTestAsync(measureSnapTestRoot);
            return;
        }

        string? toolbarTestRoot = Environment.GetEnvironmentVariable("BRIVATO_TOOLBARTEST");
        if (!string.IsNullOrEmpty(toolbarTestRoot))
        {
            await RunToolbarTestAsync(toolbarTestRoot);
            return;
        }

        string? recentTestDir = Environment.GetEnvironmentVariable("BRIVATO_RECENTTEST");
        if (!string.IsNullOrEmpty(recentTestDir))
        {
            await RunRecentPersistenceTestAsync(recentTestDir);
            return;
        }

        string? renderCaptureSpec = Environment.GetEnvironmentVariable("BRIVATO_GATEU");
        if (!string.IsNullOrEmpty(renderCaptureSpec))
        {
            RunRenderCaptureTest(renderCaptureSpec);
            return;
        }

        string? navMode = Environment.GetEnvironmentVariable("BRIVATO_NAVTEST");
        if (!string.IsNullOrEmpty(navMode))
        {
            RunNavTest(navMode);
            return;
        }

        string? lmbMode = Environment.GetEnvironmentVariable("BRIVATO_LMBTEST");
        if (!string.IsNullOrEmpty(lmbMode))
        {
            await RunLmbInputTestAsync(lmbMode);
            return;
        }

        string? treeMode = Environment.GetEnvironmentVariable("BRIVATO_TREETEST");
        if (!string.IsNullOrEmpty(treeMode))
        {
            RunTreeTest(treeMode);
            return;
        }

        string? sessionTestRoot = Environment.GetEnvironmentVariable("BRIVATO_SESSIONTEST");
        if (!string.IsNullOrEmpty(sessionTestRoot))
        {
            await RunSessionTestAsync(sessionTestRoot);
            return;
        }

        string? modelDropTestRoot = Environment.GetEnvironmentVariable("BRIVATO_MODEL_DROP_TEST");
        if (!string.IsNullOrEmpty(modelDropTestRoot))
        {
            await RunNativeDropSequenceDiagnosticsAsync(modelDropTestRoot);
            return;
        }

        string? workstandTestRoot = Environment.GetEnvironmentVariable("BRIVATO_WORKSTANDTEST");
        if (!string.IsNullOrEmpty(workstandTestRoot))
        {
            await RunWorkstandTestAsync(workstandTestRoot);
            return;
        }

        string? galnetra4TestRoot = Environment.GetEnvironmentVariable("BRIVATO_GALNETRA4TEST");
        if (!string.IsNullOrEmpty(galnetra4TestRoot))
        {
            await RunGalnetra4ProductDrawTestAsync(galnetra4TestRoot);
            return;
        }

        string? scaleSearchTestRoot = Environment.GetEnvironmentVariable("BRIVATO_SCALESEARCHTEST");
        if (!string.IsNullOrEmpty(scaleSearchTestRoot))
        {
            await RunScaleSearchTestAsync(scaleSearchTestRoot);
            return;
        }

        string? sectionCapTestRoot = Environment.GetEnvironmentVariable("BRIVATO_SECTIONCAPTEST");
        if (!string.IsNullOrEmpty(sectionCapTestRoot))
        {
            await RunSectionCapTestAsync(sectionCapTestRoot);
            return;
        }

        string? sunTestRoot = Environment.GetEnvironmentVariable("BRIVATO_SUNTEST");
        if (!string.IsNullOrEmpty(sunTestRoot))
        {
            await RunSunTestAsync(sunTestRoot);
            return;
        }

        string? controlTestRoot = Environment.GetEnvironmentVariable("BRIVATO_CONTROLTEST");
        if (!string.IsNullOrEmpty(controlTestRoot))
        {
            await ControlStateProbeAsync(controlTestRoot);
            return;
        }

        string? nativeShellCaptureRoot = Environment.GetEnvironmentVariable("BRIVATO_GATE5UI");
        if (!string.IsNullOrEmpty(nativeShellCaptureRoot))
        {
            await CaptureNativeShellAsync(nativeShellCaptureRoot);
            return;
        }

        string? ruleLibTestRoot = Environment.GetEnvironmentVariable("BRIVATO_RULELIBTEST");
        if (!string.IsNullOrEmpty(ruleLibTestRoot))
        {
            await RunParameterRuleLibrarySmokeAsync(ruleLibTestRoot);
            return;
        }

        string? parameterTestRoot = Environment.GetEnvironmentVariable("BRIVATO_PARAMETERTEST");
        if (!string.IsNullOrEmpty(parameterTestRoot))
        {
            await RunParameterTestAsync(parameterTestRoot);
            return;
        }

        string? uiSmoke = Environment.GetEnvironmentVariable("BRIVATO_UISMOKE");
        if (!string.IsNullOrEmpty(uiSmoke))
        {
            RunUiSmoke(uiSmoke);
            return;
        }

        string? shareTestRoot = Environment.GetEnvironmentVariable("BRIVATO_SHARETEST");
        if (!string.IsNullOrEmpty(shareTestRoot))
        {
            // Unlike the other branches here, this one shuts the application down itself once the
            // awaited test finishes.
            await ShareSelfTest.RunAsync(shareTestRoot);
            Application.Current.Shutdown();
            return;
        }

        string? selfTestRoot = Environment.GetEnvironmentVariable("BRIVATO_SELFTEST");
        if (!string.IsNullOrEmpty(selfTestRoot))
        {
            RunSelfTest(selfTestRoot);
            return;
        }

        string? openSetMode = Environment.GetEnvironmentVariable("BRIVATO_OPENSET");
        if (!string.IsNullOrEmpty(openSetMode))
        {
            await RunOpenSetMeasurementAsync(openSetMode);
            return;
        }

        string? probeMode = Environment.GetEnvironmentVariable("BRIVATO_PROBE");
        if (!string.IsNullOrEmpty(probeMode))
        {
            RunPerfProbe(probeMode);
            return;
        }

        // Normal startup: background update check.
        CheckForUpdateAsync();

        // Default shell: the native viewer. The WebView2 shell below is used only when BRIVATO_LEGACYWEB=1.
        if (Environment.GetEnvironmentVariable("BRIVATO_LEGACYWEB") != "1")
        {
            // Returning here means WebView2 is never created, and none of the handlers below are
            // attached in the default mode.
            StartNativeShell();
            return;
        }

        try
        {
            // The browser profile lives in a folder beside the executable rather than in the
            // user's profile, so it moves with the application directory.
            string userData = System.IO.Path.Combine(AppContext.BaseDirectory, "webview2-data");
            var opts = new CoreWebView2EnvironmentOptions(additionalBrowserArguments: "--ignore-gpu-blocklist --enable-gpu-rasterization --enable-zero-copy");
            // A null browser folder makes WebView2 use the installed runtime, together with the
            // custom data folder and the GPU-related command-line switches.
            var env = await CoreWebView2Environment.CreateAsync(null, userData, opts);
            await web.EnsureCoreWebView2Async(env);
            string webDir = Path.Combine(AppContext.BaseDirectory, "web");
            // If index.html is missing, the method leaves before any handler is attached or any
            // navigation starts, so the status message is all the user sees.
            if (!File.Exists(Path.Combine(webDir, "index.html")))
            {
                statusText.Text = "Kan de viewer-bestanden niet vinden (web\\index.html ontbreekt).";
                return;
            }
            // Serve the bundled viewer from a virtual HTTPS origin rather than a file:// URL.
            web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                VirtualHost, webDir, CoreWebView2HostResourceAccessKind.Allow);
            var settings = web.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = true;
            settings.AreDefaultContextMenusEnabled = true;
            settings.IsStatusBarEnabled = false;

            // Serve the currently opened model file to the viewer on demand.
            web.CoreWebView2.AddWebResourceRequestedFilter("https://model.brivato.local/*", CoreWebView2WebResourceContext.All);
            // Every request under the model host gets a new stream of the same currently open
            // file, whatever path was asked for. If no file is open, or opening the file throws,
            // no response is set and the request is left to WebView2's default handling.
            web.CoreWebView2.WebResourceRequested += (_, ev) =>
            {
                if (_currentOpenPath == null) return;
                try
                {
                    var (s, _) = OpenModelStream(_currentOpenPath);
                    // The wildcard CORS header lets the page, which is served from the virtual
                    // viewer origin, read this response across origins.
                    ev.Response = env.CreateWebResourceResponse(s, 200, "OK",
                        "Content-Type: application/octet-stream\r\nAccess-Control-Allow-Origin: *");
                }
                catch { }
            };

            // A download from the viewer opens a native save dialog; cancelling it cancels the download.
            web.CoreWebView2.DownloadStarting += (_, ev) =>
            {
                // Setting Handled suppresses WebView2's own download UI, so this dialog alone
                // decides the target path. Cancelling the dialog cancels the download rather than
                // saving to the default location.
                try
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        FileName = Path.GetFileName(ev.ResultFilePath),
                        Filter = "BRIVATO werkstand (*.galnetra;*.brivato)|*.galnetra;*.brivato|Alle bestanden (*.*)|*.*",
                    };
                    if (dlg.ShowDialog() == true) ev.ResultFilePath = dlg.FileName;
                    else ev.Cancel = true;
                    ev.Handled = true;
                }
                catch { }
            };
            // Messages from the viewer: open the native file dialog or a recent file.
            web.CoreWebView2.WebMessageReceived += (a, ev) =>
            {
                try
                {
                    // Messages must be JSON strings with a "cmd" property. A missing property or
                    // non-JSON text throws, and the catch below drops the message without a trace.
                    using var doc = JsonDocument.Parse(ev.TryGetWebMessageAsString());
                    string? cmd = doc.RootElement.GetProperty("cmd").GetString();
                    if (cmd == "openDialog")
                    {
                        OpenViaDialog();
                    }
                    else if (cmd == "openRecent")
                    {
                        string? id = doc.RootElement.GetProperty("id").GetString();
                        // Recent entries are matched by Id, not by path. An Id that is no longer
                        // in the list is ignored without notice.
                        var item = _settings.Recent.FirstOrDefault(r => r.Id == id);
                        if (item == null) return;
                        if (File.Exists(item.Path))
                        {
                            // The Task returned by the native open is discarded, so its result and
                            // any failure are not observed here.
                            if (NativeActive) _ = OpenIntoNative(item.Path);
                            else OpenFileInViewer(item.Path);
                        }
                        else
                        {
                            // A stale entry is removed, persisted and pushed to the page before
                            // the warning appears, so the page's list is already correct when the
                            // user dismisses the message.
                            _settings.Recent.Remove(item); SaveSettings(); PushRecentToViewer();
                            MessageBox.Show("Dit bestand bestaat niet meer:\n" + item.Path, "BRIVATO Viewer", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                catch { }
            };
            // Surface navigation failures, write startup-diag.txt and route the viewer's drop area to the native picker.
            bool diagWritten = false;
            // Visibility of the status text follows every navigation, but the diagnostics, script
            // injection and cold-start open run only once. The captured diagWritten flag is set
            // before any await, so a second NavigationCompleted arriving mid-handler still sees it
            // as done.
            web.CoreWebView2.NavigationCompleted += async (_, args) =>
            {
                statusText.Visibility = args.IsSuccess ? Visibility.Collapsed : Visibility.Visible;
                if (diagWritten) return;
                diagWritten = true;
                string diag = System.IO.Path.Combine(AppContext.BaseDirectory, "startup-diag.txt");
                try
                {
                    if (args.IsSuccess)
                    {
                        // Bridge probe: which front path actually rendered?
                        string probe = await web.CoreWebView2.ExecuteScriptAsync(
                            "JSON.stringify({toolbar:!!document.querySelector('.toolbar'),recentBlok:!!document.getElementById('recentBlok'),openHaak:!!window.openLokaalBestand,titel:document.title})");
                        // WriteAllText replaces startup-diag.txt on each launch; the recent count
                        // below is appended to this same file later.
                        System.IO.File.WriteAllText(diag, "NAV OK\n" + probe);
                    }
                    else
                    {
                        System.IO.File.WriteAllText(diag, "NAV FAIL: " + args.WebErrorStatus);
                        return;
                    }
                }
                catch (Exception diagEx) { System.IO.File.WriteAllText(diag, "DIAG ERR: " + diagEx.Message); }
                try
                {
                    // Route clicks on the drop area to the native open dialog.
                    await web.CoreWebView2.ExecuteScriptAsync(
                        "window.__isDesktopApp=true;(function(){var d=document.getElementById('drop');if(d){d.addEventListener('click',function(e){e.preventDefault();e.stopPropagation();try{window.chrome.webview.postMessage(JSON.stringify({cmd:'openDialog'}));}catch(_e){}},true);}})();");
                }
                catch { }
                // This runs after the bridge script, so the page already has its desktop hooks
                // when the recent list and any file passed at cold start arrive.
                PushRecentToViewer();
                if (_openPath != null) OpenFileInViewer(_openPath);   // cold-start file-association open

                // Recency evidence: after the viewer script has had a beat, count what ACTUALLY rendered.
                try
                {
                    // The fixed 1.5 s wait only gives the page time to render the pushed list. The
                    // count reflects whatever exists at that moment and is appended as a raw JSON
                    // number.
                    await Task.Delay(1500);
                    string renderedRecentCount = await web.CoreWebView2.ExecuteScriptAsync("document.querySelectorAll('#recentLijst .recent-item').length");
                    System.IO.File.AppendAllText(diag, "\nRECENT gerenderd: " + renderedRecentCount);
                }
                catch { }
            };
            // All handlers are attached before Navigate, so the first NavigationCompleted cannot
            // be missed.
            web.CoreWebView2.Navigate(StartUrl);

            // Only suggest DefaultApp registration when the viewer is not already opened.
            if (_openPath == null && !IsDefaultForIfc() && !_settings.AskedDefault)
                defaultBanner.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // The status text shows only the message, while the dialog shows the full exception
            // including its stack trace.
            statusText.Text = "Kon de viewer niet starten:\n" + ex.Message;
            MessageBox.Show(ex.ToString(), "BRIVATO Viewer — fout", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Number of our converter workers running right now, matched by executable path
    /// (converter\ifc-to-galnetra.exe beside the application) rather than by image name.</summary>
    static int OwnConverterWorkerCount()
    {
        // GetFullPath normalises both sides, so relative segments or mixed separators still
        // compare equal. The comparison ignores case, in line with Windows paths.
        string converterExe = System.IO.Path.GetFullPath(System.IO.Path.Combine(
            AppContext.BaseDirectory, "converter", "ifc-to-galnetra.exe"));
        int n = 0;
        // The name lookup is only a prefilter. Example: two running processes named
        // ifc-to-galnetra, one started from this application's converter folder and one from
        // elsewhere, give a count of 1.
        foreach (var p in Process.GetProcessesByName("ifc-to-galnetra"))
        {
            try
            {
                // Reading MainModule can throw for processes the current one cannot inspect, or
                // for ones that exit meanwhile. Those are skipped and so are not counted, and
                // every Process object is disposed in the finally block whatever happens.
                if (p.MainModule?.FileName is string path
                    && string.Equals(System.IO.Path.GetFullPath(path), converterExe, StringComparison.OrdinalIgnoreCase))
                    n++;
            }
            catch (System.ComponentModel.Win32Exception) { /* module info unavailable for this process */ }
            catch (InvalidOperationException) { /* exited while being inspected */ }
            finally { p.Dispose(); }
        }
        return n;
    }

    /// <summary>
    /// Several files can be chosen. The native viewer gets all of them, while the legacy web viewer
    /// gets only FileName, which is the first selection.
    /// </summary>
    async void OpenViaDialog()
    {
        var dlg = new OpenFileDialog
        {
            Title = "IFC-bestand(en) openen",
            Filter = "IFC-modellen (*.ifc;*.ifczip;*.galnetra;*.brivato)|*.ifc;*.ifczip;*.galnetra;*.brivato|Alle bestanden (*.*)|*.*",
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != true) return;
        if (NativeActive) await OpenManyIntoNative(dlg.FileNames);
        else OpenFileInViewer(dlg.FileName);
    }

    async void ReplaceSelectedModel_Click(object sender, RoutedEventArgs e)
    {
        // A model is replaceable only when the selected tree slot belongs to some session source.
        // With no selection or an unknown slot, the user gets the status hint instead of a dialog.
        NativeSessionSource? source = _selectedModelSlot.HasValue ? SourceForSlot(_selectedModelSlot.Value) : null;
        if (source == null)
        {
            SetSessionStatus("Selecteer eerst een model-root in de boom.", true, null, false);
            return;
        }
        var dlg = new OpenFileDialog
        {
            Title = source.DisplayName + " vervangen",
            Filter = "IFC-modellen (*.ifc;*.ifczip;*.galnetra;*.brivato)|*.ifc;*.ifczip;*.galnetra;*.brivato|Alle bestanden (*.*)|*.*",
            Multiselect = false,
        };
        if (dlg.ShowDialog(this) != true) return;
        // Exactly one file can replace the source, since Multiselect is off. Everything after the
        // dialog is left to ReplaceNativeSourceAsync.
        await ReplaceNativeSourceAsync(source, dlg.FileName);
    }

    void RemoveSelectedModel_Click(object sender, RoutedEventArgs e)
    {
        NativeSessionSource? source = _selectedModelSlot.HasValue ? SourceForSlot(_selectedModelSlot.Value) : null;
        if (source == null)
        {
            SetSessionStatus("Selecteer eerst een model-root in de boom.", true, null, false);
            return;
        }
        // The wording depends on whether the source holds one model or several, because removing a
        // source removes all of its models. Example: a source with 3 models asks about removing
        // all 3.
        string question = (source.Models.Count == 1
                ? "Model ‘" + source.DisplayName + "’ uit deze sessie verwijderen?"
                : $"Bron ‘{source.DisplayName}’ bevat {source.Models.Count} modellen. Alle modellen uit deze bron verwijderen?")
            + "\n\nHet bronbestand op schijf blijft bestaan.";
        // No is the default button, so pressing Enter keeps the model.
        if (MessageBox.Show(question, "Model verwijderen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // The source leaves the list before the session is reapplied, so ApplyNativeSession no
        // longer sees it.
        _nativeSources.Remove(source);
        // A load counts as running only while its token exists and has not been cancelled. In that
        // case the original path is recorded so the running batch does not bring the source back
        // when it finishes.
        bool loadRunning = _conversionCts != null && !_conversionCts.IsCancellationRequested;
        if (loadRunning) _removedDuringLoad.Add(source.OriginalPath);
        _selectedModelSlot = null;
        ApplyNativeSession(false, false);
        // Artifact cleanup is queued after the session no longer refers to the source.
        QueueArtifactCleanup(new NativeSessionSource[] { source });
        UpdateNativeSaveName();
        SyncActiveProjectFromSession();
        // The message has three outcomes: an empty session, a removal during a load, and a plain
        // removal.
        SetSessionStatus(_nativeSources.Count == 0
                ? "De modelsessie is leeg. Voeg een IFC- of GALNETRA-model toe."
                : loadRunning
                    ? source.DisplayName + " is uit de sessie verwijderd en komt ook na het lopende laden niet terug."
                    : source.DisplayName + " is uit de sessie verwijderd.",
            false, null, false);
    }

    /// <summary>
    /// False both before the native control exists and while it is hidden, which is the state in
    /// legacy web mode.
    /// </summary>
    bool NativeActive => native != null && native.Visibility == Visibility.Visible;

    /// <summary>
    /// Path.GetExtension includes the dot; for example "C:\m\hal.IFC" looks up ".IFC". Any
    /// exception from an invalid path counts as unsupported rather than propagating.
    /// </summary>
    static bool IsSupportedNativeModelPath(string path)
    {
        try
        {
            return NativeModelExtensions.Contains(Path.GetExtension(path));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A missing FileDrop format, a payload that is not a string array, or any exception while
    /// reading it all produce an empty batch with zero counts, never a failure.
    /// </summary>
    static NativeModelDropBatch ClassifyNativeModelDrop(IDataObject data)
    {
        try
        {
            string[] files = data == null || !data.GetDataPresent(DataFormats.FileDrop)
                ? Array.Empty<string>()
                : data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>();
            return ClassifyNativeModelDrop((IEnumerable<string>)files);
        }
        catch
        {
            return new NativeModelDropBatch(Array.Empty<string>(), 0, 0);
        }
    }

    /// <summary>
    /// Blank entries are skipped. Paths are made absolute, falling back to the trimmed raw text if
    /// that fails, and duplicates are dropped ignoring case while first-seen order is kept. Example
    /// in C:\w with ".ifc" supported: ["a.ifc", "A.IFC", "notes.txt", " "] gives Paths [C:\w\a.ifc,
    /// C:\w\notes.txt], 1 supported and 1 unsupported. Paths still contains the unsupported
    /// entries.
    /// </summary>
    static NativeModelDropBatch ClassifyNativeModelDrop(IEnumerable<string> paths)
    {
        var unique = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in paths ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string full;
            try
            {
                full = Path.GetFullPath(raw);
            }
            catch
            {
                full = raw.Trim();
            }
            if (seen.Add(full)) unique.Add(full);
        }
        int supported = unique.Count(IsSupportedNativeModelPath);
        return new NativeModelDropBatch(unique, supported, unique.Count - supported);
    }

    /// <summary>
    /// Enter and Over both reclassify, because WPF resets the drop effect on each drag event and it
    /// must be set again.
    /// </summary>
    void Viewport_PreviewDragEnter(object sender, DragEventArgs e) => UpdateNativeModelDrop(e);

    void Viewport_PreviewDragOver(object sender, DragEventArgs e) => UpdateNativeModelDrop(e);

    /// <summary>
    /// Here busy means any non-null token, even a cancelled one. That is stricter than
    /// ConfirmInterruptRunningLoad, which lets a cancelled load through.
    /// </summary>
    void UpdateNativeModelDrop(DragEventArgs e)
    {
        if (!NativeActive)
        {
            HideNativeModelDropOverlay();
            return;
        }
        var batch = ClassifyNativeModelDrop(e.Data);
        bool busy = _conversionCts != null;
        e.Effects = CanAcceptNativeModelDrop(batch) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        ShowNativeModelDropOverlay(batch, busy);
    }

    /// <summary>
    /// DragLeave also fires when the pointer moves onto a child element of the viewport. The bounds
    /// test hides the overlay only when the pointer has really left viewportHost.
    /// </summary>
    void Viewport_PreviewDragLeave(object sender, DragEventArgs e)
    {
        if (!NativeActive) return;
        var pos = e.GetPosition(viewportHost);
        bool inside = pos.X >= 0 && pos.Y >= 0
            && pos.X <= viewportHost.ActualWidth && pos.Y <= viewportHost.ActualHeight;
        if (!inside) HideNativeModelDropOverlay();
        e.Handled = true;
    }

    /// <summary>
    /// The overlay is hidden before any check. A drop made while loading is refused without a
    /// status message, while a drop with no supported file shows one.
    /// </summary>
    async void Viewport_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!NativeActive) return;
        var batch = ClassifyNativeModelDrop(e.Data);
        HideNativeModelDropOverlay();
        bool busy = _conversionCts != null;
        e.Effects = CanAcceptNativeModelDrop(batch) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        if (busy) return;
        if (!batch.CanOpen)
        {
            SetSessionStatus("Geen ondersteund modelbestand neergezet. Gebruik .ifc, .ifczip, .galnetra of .brivato.", true, null, false);
            return;
        }
        // The full path list is passed on, including any unsupported files the overlay said would
        // be skipped.
        await AddDroppedModelsAsync(batch.Paths);
    }

    /// <summary>
    /// The overlay elements may be absent, in which case nothing is shown. The busy state takes
    /// precedence over the batch contents. Example: 3 supported and 1 unsupported file give "3
    /// modellen · 1 niet-ondersteund wordt overgeslagen".
    /// </summary>
    void ShowNativeModelDropOverlay(NativeModelDropBatch batch, bool busy = false)
    {
        if (modelDropOverlay == null || modelDropTitle == null || modelDropDetail == null) return;
        modelDropOverlay.Visibility = Visibility.Visible;
        if (busy)
        {
            modelDropTitle.Text = "Modellen worden geladen";
            modelDropDetail.Text = "Wacht tot de huidige laadbatch klaar is.";
            return;
        }
        if (!batch.CanOpen)
        {
            modelDropTitle.Text = "Geen ondersteund modelbestand";
            modelDropDetail.Text = "Sleep .ifc, .ifczip, .galnetra of .brivato vanuit de Verkenner.";
            return;
        }
        // The title says open or add depending on whether the session already has sources,
        // mirroring the choice OpenManyIntoNative makes.
        modelDropTitle.Text = _nativeSources.Count == 0 ? "Loslaten om te openen" : "Loslaten om toe te voegen";
        string count = batch.SupportedCount == 1 ? "1 model" : $"{batch.SupportedCount} modellen";
        modelDropDetail.Text = batch.UnsupportedCount == 0
            ? count
            : $"{count} · {batch.UnsupportedCount} niet-ondersteund wordt overgeslagen";
    }

    void HideNativeModelDropOverlay()
    {
        if (modelDropOverlay != null) modelDropOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// This acceptance rule matches the busy test used in UpdateNativeModelDrop and
    /// Viewport_PreviewDrop.
    /// </summary>
    bool CanAcceptNativeModelDrop(NativeModelDropBatch batch) => batch.CanOpen && _conversionCts == null;

    Task AddDroppedModelsAsync(IReadOnlyList<string> paths) => OpenManyIntoNative(paths);

    /// <summary>
    /// A single path always passes true as the second argument. The multi-path overload below
    /// passes true only while the session is empty.
    /// </summary>
    Task<bool> OpenIntoNative(string path) => LoadNativeSourcesAsync(new[] { path }, true);

    Task OpenManyIntoNative(IReadOnlyList<string> paths) => LoadNativeSourcesAsync(paths, _nativeSources.Count == 0);

    /// <summary>
    /// Returns the first source that owns a model with this slot, or null when none does.
    /// </summary>
    NativeSessionSource? SourceForSlot(int slot) =>
        _nativeSources.FirstOrDefault(source => source.Models.Any(model => model.Slot == slot));

    /// <summary>
    /// The name falls back from the session model's display name, to the native control's semantic
    /// model name, to a generic label. Example: an unknown slot 3 yields "Model 3".
    /// </summary>
    string ModelNameForSlot(int slot)
    {
        return _nativeSources.SelectMany(source => source.Models).FirstOrDefault(model => model.Slot == slot)?.DisplayName
            ?? native?.GetSemanticModels().FirstOrDefault(model => model.ModelSlot == slot)?.Name
            ?? $"Model {slot}";
    }

    /// <summary>
    /// Returns true when the caller may go ahead, but does not cancel anything itself. No load, an
    /// already cancelled load, or a headless test run always allows it. Adding to a running load is
    /// refused with a status message. Replacing it asks first, with No as the default.
    /// </summary>
    bool ConfirmInterruptRunningLoad(bool replaces)
    {
        if (_conversionCts == null || _conversionCts.IsCancellationRequested || IsHeadlessTestRun) return true;
        if (!replaces)
        {
            SetSessionStatus("Er wordt nog geladen. Voeg modellen toe zodra het laden klaar is, of stop het laden eerst met Annuleren.", true, null, false);
            return false;
        }
        if (MessageBox.Show(this,
                "Er worden nog modellen geladen of omgezet. Stoppen en de nieuwe selectie openen?\n\nWat al zichtbaar is wordt dan vervangen; nog niet geladen bestanden worden niet afgemaakt.",
                "Laden onderbreken?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            return true;
        SetSessionStatus("Het lopende laden gaat door; de nieuwe selectie is niet geopend.", false, null, false);
        return false;
    }
}
