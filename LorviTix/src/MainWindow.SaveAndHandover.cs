/*
 * Handles viewer actions in the main window: context-menu transparency and select-similar
 * commands, syncing the model tree to a 3D selection, display quality, saving, GPU preference and
 * a timed load run. Saving takes one of two paths. When the native viewer is active it captures a
 * workstand and writes it together with the loaded source files. Otherwise it runs a script in the
 * WebView2 page, polls until the page has serialized its model into a data URL, and writes the
 * decoded bytes. Status text goes to modeHint when it exists, and most actions end by returning
 * keyboard focus to the native viewer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.ModelGeometry.Scene;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds transparency entries to a context menu. The clear entry is added only while some
    /// elements are user-transparent, and its label carries that count, so with zero it is left out
    /// completely.
    /// </summary>
    private void AddTransparencyMenu(ContextMenu menu, bool includeMakeTransparent)
    {
        System.Windows.Controls.MenuItem makeTransparent;
        if (includeMakeTransparent)
        {
            makeTransparent = new System.Windows.Controls.MenuItem {
                Header = "Transparant maken", Tag = MakeTransparentMenuTag,
                Padding = new Thickness(8, 6, 18, 6),
                ToolTip = "Doorzichtig tonen; je klikt erdoorheen op wat erachter ligt"
            };
            makeTransparent.Click += (_, _) => this.MakeSelectionTransparent();
            menu.Items.Add(makeTransparent);
        }

        var clearCount = this.native.UserTransparentCount;
        if (clearCount == 0) return;
        var clear = new System.Windows.Controls.MenuItem {
            Header = $"Transparantie opheffen ({clearCount:N0})",
            Tag = ClearTransparencyMenuTag,
            Padding = new Thickness(8, 6, 18, 6)
        };
        clear.Click += (_, _) => {
            // ClearUserTransparency returns how many elements were restored, and the status line
            // uses that count, with singular wording for exactly one.
            var restored = this.native.ClearUserTransparency();
            if (this.modeHint is not null) this.modeHint.Text = restored == 1
                ? "1 element weer gewoon zichtbaar"
                : $"{restored:N0} elementen weer gewoon zichtbaar";
            this.native.Focus();
        };
        menu.Items.Add(clear);
    }

    private void MakeSelectionTransparent()
    {
        // The returned count drives the status line and reminds the user how to undo through the
        // right-click menu.
        var count = this.native.SetSelectionTransparent(true);
        if (this.modeHint is not null)
            this.modeHint.Text = (count == 1 ? "1 element" : $"{count:N0} elementen")
                + " doorzichtig gemaakt · rechtsklik → Transparantie opheffen";
        this.native.Focus();
    }

    /// <summary>
    /// Caps menu text at 40 characters: longer text keeps its first 39 characters plus an ellipsis,
    /// so it is 40 characters either way.
    /// </summary>
    private static string ShortMenuText(string text)
        => text.Length <= 40 ? text : text[..39] + "…";

    /// <summary>
    /// Selects elements that match the given element under the given scope. The status text has
    /// three cases: 1, 0 (nothing visible matched), and any other count.
    /// </summary>
    private void SelectSimilar(NativeViewer.ElementKey key,
        NativeViewer.SimilarScope scope, string description)
    {
        var matches = this.native.SelectSimilar(key, scope);
        if (this.modeHint is not null)
            this.modeHint.Text = matches switch {
                1 => "1 element geselecteerd · " + description,
                0 => "Geen zichtbare elementen gevonden met " + description,
                _ => $"{matches:N0} elementen geselecteerd · {description}"
            };
        this.native.Focus();
    }

    /// <summary>
    /// Reports in ok whether the colour submenu has exactly the expected layout: one item per
    /// palette entry, tagged with that entry's Hex in palette order, then "reset", then "clear".
    /// With an 8-colour palette that means 10 items. A missing submenu, or items whose Tag is not a
    /// string, fails the check.
    /// </summary>
    private static void UserColorMenuItemsPresent(System.Windows.Controls.MenuItem[] allMenuItems,
        out bool ok)
    {
        var submenu = allMenuItems.FirstOrDefault(item => Equals(item.Tag, UserColorMenuTag));
        var tags = submenu is null
            ? Array.Empty<string>()
            : submenu.Items.OfType<System.Windows.Controls.MenuItem>()
                .Select(item => item.Tag as string ?? "").ToArray();
        ok = submenu is not null && tags.Length == UserColorPalette.Length + 2
            && tags.Take(UserColorPalette.Length)
                .SequenceEqual(UserColorPalette.Select(entry => entry.Hex))
            && tags[^2] == "reset" && tags[^1] == "clear";
    }

    /// <summary>
    /// Selects the right-clicked element only when it is not already selected, so a selection that
    /// already contains it stays as it is.
    /// </summary>
    private void EnsureContextElementSelected(ElementSemanticSummary element)
    {
        if (this.native is null) return;
        var key = new NativeViewer.ElementKey(element.ModelSlot, element.LocalIndex, element.Guid);
        if (!this.native.IsElementSelected(key))
            this.SelectTreeElement(element, false);
    }

    /// <summary>
    /// Expands the model tree down to the element behind a 3D selection and selects it. Each call
    /// cancels the previous one through _treeFocusCts, so only the newest request keeps expanding.
    /// </summary>
    private async Task FocusTreeOnSelectionAsync(NativeViewer.ElementKey key, ElementInfo info)
    {
        this._treeFocusCts?.Cancel();
        var cts = this._treeFocusCts = new CancellationTokenSource();
        try
        {
            // An active search filter could hide the element, so the search is cleared.
            // _settingModelSearch is held true during the change so the search-change handling can
            // tell this apart from user typing, and the debounce is stopped first.
            if (this.modelSearch is not null && !string.IsNullOrEmpty(this.modelSearch.Text))
            {
                this._modelSearchDebounce.Stop();
                this._settingModelSearch = true;
                this.modelSearch.Text = "";
                this._settingModelSearch = false;
            }
            await this.PopulateModelPanelAsync();
            // Checked right after the await because a newer request may have started while the
            // panel was being filled.
            cts.Token.ThrowIfCancellationRequested();
            var root = this.modelTree.Items.OfType<TreeViewItem>()
                .FirstOrDefault(item => item.Tag is ModelTreeNode node
                    && node.Kind == "model"
                    && node.ModelSlot == key.ModelSlot);
            if (root is null) return;            // federation not expanded into the panel yet

            // A node whose only child has a null Tag has not been filled in yet. The expansion
            // handler is called directly so its real children exist before they are searched.
            if (root.Items.Count == 1
                && root.Items[0] is TreeViewItem rootPlaceholder
                && rootPlaceholder.Tag is null)
            {
                this.ModelNode_Expanded(root, new RoutedEventArgs());
            }

            root.IsExpanded = true;
            if (info is null)                    // selection outside the panel: nothing to expand
            {
                root.BringIntoView();
                return;
            }

            // A storey matches by case-insensitive name, or because its LocalIds already contain
            // the element's local index.
            var storeyItem = root.Items.OfType<TreeViewItem>().FirstOrDefault(item =>
                item.Tag is ModelTreeNode node
                && node.Storey is not null
                && (string.Equals(node.Storey.Name, info.Storey, StringComparison.OrdinalIgnoreCase)
                    || (node.LocalIds?.Contains(key.LocalIndex) ?? false)));
            if (storeyItem is null)
            {
                root.BringIntoView();
                return;
            }
            if (storeyItem.Items.Count == 1
                && storeyItem.Items[0] is TreeViewItem storeyPlaceholder
                && storeyPlaceholder.Tag is null)
            {
                this.StoreyNode_Expanded(storeyItem, new RoutedEventArgs());
            }

            storeyItem.IsExpanded = true;
            // Prefers a category that both contains the element and matches info.Category by name.
            // If none does, it falls back to any category that contains the element, so a name
            // mismatch still finds it.
            var categoryItem = storeyItem.Items.OfType<TreeViewItem>().FirstOrDefault(item =>
                item.Tag is ModelTreeNode node
                    && node.Category is not null
                    && (node.LocalIds?.Contains(key.LocalIndex) ?? false)
                    && (string.IsNullOrWhiteSpace(info.Category)
                        || string.Equals(node.Category.Name, info.Category, StringComparison.OrdinalIgnoreCase)))
                ?? storeyItem.Items.OfType<TreeViewItem>().FirstOrDefault(item =>
                    item.Tag is ModelTreeNode node
                    && node.Category is not null
                    && node.LocalIds?.Contains(key.LocalIndex) == true);
            if (categoryItem is null)
            {
                storeyItem.BringIntoView();
                return;
            }

            if (categoryItem.Tag is not ModelTreeNode category)
            {
                storeyItem.BringIntoView();
                return;
            }
            // Creates the category's element items, including the one for this local index, before
            // the search below.
            this.MaterializeCategory(categoryItem, category, key.LocalIndex);
            categoryItem.IsExpanded = true;

            var elementItem = categoryItem.Items.OfType<TreeViewItem>().FirstOrDefault(item =>
                item.Tag is ModelTreeNode node && node.Element?.LocalIndex == key.LocalIndex);
            if (elementItem is null) return;

            // _syncingTreeSelection marks this selection as coming from code, so the tree's
            // selection handling can skip sending it back to the viewer. The finally block resets
            // the flag even if BringIntoView throws.
            this._syncingTreeSelection = true;
            try
            {
                elementItem.IsSelected = true;
                elementItem.BringIntoView();
            }
            finally
            {
                this._syncingTreeSelection = false;
            }
        }
        catch (OperationCanceledException)
        {
            // A newer async operation owns the tree. Do not keep expanding a stale request.
        }
        catch (Exception ex)
        {
            // Any other failure is only traced; tree focus is a convenience and never surfaces to
            // the user.
            System.Diagnostics.Trace.WriteLine($"Model tree selection focus failed: {ex}");
        }
        finally
        {
            // Only the request that still owns _treeFocusCts clears and disposes it. A token that
            // a newer call already replaced is left alone here.
            if (ReferenceEquals(this._treeFocusCts, cts))
            {
                this._treeFocusCts = null;
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// The combo's index maps directly into DisplayQualityProfiles. An out-of-range index,
    /// including -1 for no selection, changes nothing. A valid choice is applied, stored in
    /// settings and saved.
    /// </summary>
    private void Quality_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (this.native is null || this.qualityCombo is null) return;
        var index = this.qualityCombo.SelectedIndex;
        if (index < 0 || index >= DisplayQualityProfiles.Length) return;
        this.native.SetQuality(DisplayQualityProfiles[index]);
        this._settings.QualityProfile = index;
        this.SaveSettings();
        this.RefreshDisplayOptionsSummary();
    }

    /// <summary>
    /// Page script: it resets window.__handover to null, awaits __dbg.bewaar.opslaan, and stores
    /// the resulting blob as a data URL. Any failure, including the function being absent, stores
    /// an "ERR:" string instead, so the poll always gets an answer.
    /// </summary>
    private const string HandoverScript =
        "\r\n                window.__handover = null;\r\n                (async () => { try {\r\n                    if (!(window.__dbg && window.__dbg.bewaar && window.__dbg.bewaar.opslaan)) { window.__handover = 'ERR:no-hook'; return; }\r\n                    var r = await window.__dbg.bewaar.opslaan();\r\n                    window.__handover = await new Promise((res, rej) => { var f = new FileReader();\r\n                        f.onload = () => res(f.result); f.onerror = () => rej(f.error); f.readAsDataURL(r.blob); });\r\n                } catch (e) { window.__handover = 'ERR:' + (e && e.message ? e.message : e); } })();";

    /// <summary>
    /// Gives 'wait' while __handover is still null and 'ready' once it holds a data URL; any other
    /// value, such as an ERR text, is passed back unchanged.
    /// </summary>
    private const string HandoverStateScript =
        "(window.__handover===null?'wait':(typeof window.__handover==='string'&&window.__handover.indexOf('data:')===0?'ready':window.__handover))";

    /// <summary>
    /// The full data URL is only fetched once the state is ready, so each poll transfers a short
    /// string.
    /// </summary>
    private const string HandoverResultScript = "window.__handover";

    /// <summary>
    /// Starts the page serialization, polls it, and opens the result in the native viewer under the
    /// name "huidige web-stand". ExecuteScriptAsync returns JSON-encoded values, so every result is
    /// deserialized as a JSON string before it is compared.
    /// </summary>
    private async Task<Handover> TryHandoverFromWeb()
    {
        try
        {
            if (this.web?.CoreWebView2 is null) return Handover.Unavailable;
            await this.web.CoreWebView2.ExecuteScriptAsync(HandoverScript);
            // Polls up to 300 times with a 100 ms delay, roughly 30 s plus the script round trips.
            // If the page never leaves 'wait', the result is Unavailable.
            for (var i = 0; i < 300; i++)        // up to ~30 s for a large model's serialize
            {
                var state = JsonSerializer.Deserialize<string>(
                    await this.web.CoreWebView2.ExecuteScriptAsync(HandoverStateScript)) ?? "wait";
                if (state == "wait") { await Task.Delay(100); continue; }
                if (state == "ready")
                {
                    var dataUrl = JsonSerializer.Deserialize<string>(
                        await this.web.CoreWebView2.ExecuteScriptAsync(HandoverResultScript)) ?? "";
                    // The payload is the base64 part after the first comma, as in
                    // "data:…;base64,<payload>". A value without the data: prefix or without a
                    // comma is rejected.
                    var comma = dataUrl.IndexOf(',');
                    if (!dataUrl.StartsWith("data:") || comma < 0) return Handover.Unavailable;
                    var bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
                    this.native.OpenBytes(bytes, "huidige web-stand");
                    return Handover.Ok;
                }
                // Any other state is an error text. Texts that mention no loaded model become
                // NoModel, so the caller can show a friendlier message; everything else is
                // Unavailable.
                return state.Contains("geen zelf ingeladen") || state.Contains("geen ingeladen")
                    ? Handover.NoModel : Handover.Unavailable;
            }
            return Handover.Unavailable;
        }
        catch
        {
            // Script, JSON and base64 errors, as well as failures in OpenBytes, all end up as
            // Unavailable.
            return Handover.Unavailable;
        }
    }

    // Fetches the open web model's full serialized state (same script TryHandoverFromWeb uses),
    // returning the raw .galnetra-compatible bytes so Save can write them without involving a native
    // viewer. Returns null with a reason when web save isn't possible (nothing loaded, loader
    // busy/absent, or the web bundle has drifted to a layout this script doesn't know).
    private async Task<(byte[] Bytes, Handover Result)> ExtractWebStateAsync()
    {
        try
        {
            if (this.web?.CoreWebView2 is null) return (null, Handover.Unavailable);
            await this.web.CoreWebView2.ExecuteScriptAsync(HandoverScript);
            for (var i = 0; i < 300; i++)
            {
                var state = JsonSerializer.Deserialize<string>(
                    await this.web.CoreWebView2.ExecuteScriptAsync(HandoverStateScript)) ?? "wait";
                if (state == "wait") { await Task.Delay(100); continue; }
                if (state == "ready")
                {
                    var dataUrl = JsonSerializer.Deserialize<string>(
                        await this.web.CoreWebView2.ExecuteScriptAsync(HandoverResultScript)) ?? "";
                    var comma = dataUrl.IndexOf(',');
                    if (!dataUrl.StartsWith("data:") || comma < 0) return (null, Handover.Unavailable);
                    return (Convert.FromBase64String(dataUrl[(comma + 1)..]), Handover.Ok);
                }
                return (null, state.Contains("geen zelf ingeladen") || state.Contains("geen ingeladen")
                    ? Handover.NoModel : Handover.Unavailable);
            }
            return (null, Handover.Unavailable);
        }
        catch
        {
            return (null, Handover.Unavailable);
        }
    }

    /// <summary>
    /// Chooses the native or web path once, at the start, from NativeActive. Web bytes are fetched
    /// before the dialog opens, so the user is never asked for a file name when there is nothing to
    /// save.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var nativeSave = this.NativeActive;
        string baseName;
        byte[] webBytes = null;
        if (nativeSave)
        {
            baseName = this.SuggestedNativeSaveName();
            // The name is suggested before this check; an empty native session stops here with a
            // message.
            if (this._nativeSources.Count == 0)
            {
                MessageBox.Show("Er is nog geen model geladen om op te slaan.",
                    "Opslaan", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        else
        {
            // The wait cursor is shown only during extraction, and afterwards the cursor that was
            // set before is restored.
            var prev = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            var extracted = await this.ExtractWebStateAsync();
            (webBytes, var result) = extracted;
            Mouse.OverrideCursor = prev;
            if (webBytes is null)
            {
                MessageBox.Show(result == Handover.NoModel
                        ? "Er is nog geen model geopend om op te slaan."
                        : "Opslaan lukte niet — kon de huidige werkstand niet ophalen.",
                    "Opslaan", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            baseName = "werkstand";
        }
        // Strips a trailing ".galnetra" so the dialog name does not become "name.galnetra.galnetra".
        if (baseName.EndsWith(".galnetra", StringComparison.OrdinalIgnoreCase)) baseName = baseName[..^".galnetra".Length];

        // Makes .galnetra the default filter, with an all-files option.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = baseName + ".galnetra",
            Filter = "BRIVATO model (*.galnetra)|*.galnetra|Alle bestanden (*.*)|*.*"
        };
        if (dlg.ShowDialog() == true)
        {
            try
            {
                string[] sources = null;
                GalnetraWorkstand workstand = null;
                if (nativeSave)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    if (this.modeHint is not null) this.modeHint.Text = "werkstand samenstellen...";
                    // The workstand is captured on the UI thread. Only the file writing runs on
                    // the thread pool.
                    workstand = this.native.CaptureWorkstand();
                    // This throws while sources are missing or still previews; the catch below
                    // shows that message and nothing is written.
                    sources = this.NativeSaveSourcePaths();
                    await Task.Run(() => NativeIfcService.WriteSessionGalnetra(dlg.FileName, sources, workstand));
                }
                else
                {
                    await File.WriteAllBytesAsync(dlg.FileName, webBytes);
                }

                // Only native saves remember the chosen name, so the next native save suggests it
                // again.
                if (nativeSave) this._nativeSaveName = CleanSavePart(dlg.FileName);
                if (this.modeHint is not null)
                    this.modeHint.Text = "opgeslagen: " + Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Opslaan mislukt:\n" + ex.Message, "Opslaan",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Resets the cursor to the default on every outcome, not to the cursor that was
                // there before.
                Mouse.OverrideCursor = null;
            }
        }
    }

    /// <summary>
    /// Collects the GalnetraPath of every loaded source. It throws when there are none, or when any
    /// source is still a preview, and the message names every preview source.
    /// </summary>
    private string[] NativeSaveSourcePaths()
    {
        var paths = this._nativeSources.Select(s => s.Artifact.GalnetraPath).ToArray();
        if (paths.Length == 0)
            throw new InvalidOperationException("Geen actieve modelbronnen om op te slaan.");
        var previews = this._nativeSources.Where(s => s.IsPreview).Select(s => s.DisplayName).ToArray();
        if (previews.Length > 0) throw new InvalidOperationException(
            "Opslaan en delen kan pas als ieder model exact is geladen. Nog alleen als voorvertoning (zonder sparingen): "
            + string.Join(", ", previews) + ". Wacht tot het laden klaar is of kies Opnieuw proberen.");
        return paths;
    }

    /// <summary>
    /// Picks a default file name. A name saved earlier wins. Otherwise names come from the native
    /// sources' models, or from _displayNames when their count equals the viewer's model count, or
    /// from the viewer's own model names.
    /// </summary>
    private string SuggestedNativeSaveName()
    {
        if (!string.IsNullOrWhiteSpace(this._nativeSaveName)) return this._nativeSaveName;
        IReadOnlyList<string> names = this._nativeSources.Count > 0
            ? this._nativeSources.SelectMany(source => source.Models).Select(model => model.DisplayName).ToArray()
            : this._displayNames is not null && this.native is not null && this._displayNames.Count == this.native.ModelCount
            ? this._displayNames
            : this.native?.ModelNames ?? Array.Empty<string>();
        var cleaned = names.Select(CleanSavePart).Where(n => n.Length > 0).ToList();
        // No usable names gives "Werkstand"; one name is used as is; two or three are joined with
        // " + ".
        if (cleaned.Count == 0) return "Werkstand";
        if (cleaned.Count == 1) return cleaned[0];
        if (cleaned.Count <= 3) return TrimSaveName(string.Join(" + ", cleaned));
        // Four or more names use a shared project prefix when there is one, otherwise the first
        // name plus the number of other models.
        var project = CommonProjectPrefix(cleaned);
        return project.Length > 0
            ? TrimSaveName($"{project} - federatie - {cleaned.Count} modellen")
            : TrimSaveName($"Federatie - {cleaned[0]} + {cleaned.Count - 1} andere");
    }

    /// <summary>
    /// Turns a path or name into a file-name part. It drops the extension, replaces characters
    /// Windows forbids in file names with spaces, trims spaces, dots, dashes and underscores from
    /// both ends, and caps the length. Null becomes an empty string.
    /// </summary>
    private static string CleanSavePart(string name)
    {
        var clean = Path.GetFileNameWithoutExtension(name ?? "").Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars()) clean = clean.Replace(invalid, ' ');
        return TrimSaveName(clean.Trim(' ', '.', '-', '_'));
    }

    /// <summary>
    /// Finds the case-insensitive common start of all names, then cuts back to the last separator.
    /// For "Harbour North ARCH", "Harbour North STR", "Harbour North MEP" and "Harbour North FIRE"
    /// the common start is "Harbour North ", trimming gives "Harbour North", and cutting at the
    /// last space gives "Harbour".
    /// </summary>
    private static string CommonProjectPrefix(IReadOnlyList<string> names)
    {
        var prefix = names[0];
        for (var i = 1; i < names.Count && prefix.Length > 0; i++)
        {
            var j = 0;
            while (j < prefix.Length && j < names[i].Length
                && char.ToUpperInvariant(prefix[j]) == char.ToUpperInvariant(names[i][j])) j++;
            prefix = prefix[..j];
        }
        prefix = prefix.TrimEnd(' ', '.', '-', '_');
        var split = prefix.LastIndexOfAny([' ', '.', '-', '_']);
        if (split > 0) prefix = prefix[..split];   // cut at a word edge, never a partial word
        prefix = CleanSavePart(prefix);
        // Prefixes shorter than 4 characters, or equal to "model", count as no project and return
        // an empty string.
        return prefix.Length >= 4 && !prefix.Equals("model", StringComparison.OrdinalIgnoreCase) ? prefix : "";
    }

    /// <summary>
    /// Names over 96 characters keep their first 93 characters, trailing spaces removed, plus an
    /// ellipsis.
    /// </summary>
    private static string TrimSaveName(string value)
        => value.Length <= 96 ? value : value[..93].TrimEnd() + "…";

    /// <summary>
    /// Asks Windows to run this executable on the high-performance GPU through the per-user DirectX
    /// GPU preference key. A value that already contains GpuPreference=2 is left unchanged.
    /// </summary>
    private static void PreferHighPerformanceGpu()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\DirectX\UserGpuPreferences");
            // Alleen schrijven als er nog niets (of iets anders) staat.
            if (key is null) return;
            // The value is keyed by the full executable path.
            var current = key.GetValue(exe) as string;
            if (current is null || !current.Contains("GpuPreference=2"))
                key.SetValue(exe, "GpuPreference=2;");
        }
        catch
        {
            // Best effort only: the user preference stays untouched.
        }
    }

    /// <summary>
    /// Loads the given sources into the native viewer and writes a JSON timing report. The spec has
    /// the form "a.ifc;b.ifc|out.json"; without a '|' the whole spec is the source list and a
    /// default output path is used.
    /// </summary>
    private async Task RunOpenSetMeasurementAsync(string spec)
    {
        // Meerdere sources separated by ';' (e.g. an architecture and a structure model for a federation); the last parameter value separated by '|' is the output path.
        var sep = spec.LastIndexOf('|');
        var specSources = sep >= 0 ? spec[..sep] : spec;
        var output = sep >= 0 ? spec[(sep + 1)..] : @"C:\temp\openset.json";
        // Empty entries are dropped and entries are trimmed, so "a.ifc; ;b.ifc" gives two sources.
        var sources = specSources.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var log = new System.Text.Json.Nodes.JsonObject { ["sources"] = sources.Length };
        // Records the log position before loading, so the report contains only the steps of this
        // load.
        var logSince = LoadTimingLog.CurrentSequence;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            this.StartNativeShell();
            await this.LoadNativeSourcesAsync(sources, true);
            log["totalMs"] = sw.Elapsed.TotalMilliseconds;
            var steps = new System.Text.Json.Nodes.JsonArray();
            foreach (var entry in LoadTimingLog.Since(logSince))
                steps.Add(System.Text.Json.Nodes.JsonNode.Parse(entry.Json));
            log["steps"] = steps;
            // Counts the models that have geometry, from GetModelGeo, after loading.
            log["visibleModels"] = this.native.GetModelGeo().Count;
            log["status"] = this.modelStatus?.Text ?? "";
        }
        catch (Exception ex)
        {
            // A failed load still produces a report, holding the exception instead of the timings.
            log["error"] = ex.ToString();
        }
        // Creates the output folder if needed before writing, whether the load succeeded or
        // failed.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(output))!);
        await File.WriteAllTextAsync(output, log.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        // With BRIVATO_OPENSET_PROBE set and a model loaded, a probe starts after the report is
        // written.
        var probe = Environment.GetEnvironmentVariable("BRIVATO_OPENSET_PROBE");
        if (!string.IsNullOrWhiteSpace(probe) && this.native.HasModel)
        {
            // BRIVATO_PROBE_Q is parsed case-insensitively and defaults to Medium; a value that
            // does not parse leaves the current quality as it is.
            if (Enum.TryParse<NativeViewer.Quality>(
                    Environment.GetEnvironmentVariable("BRIVATO_PROBE_Q") ?? "Medium", true, out var q))
                this.native.SetQuality(q);
            // Auto quality is switched off before the probe starts, and the viewer is then focused
            // and woken.
            this.native.SetAutoQuality(false);
            this.native.StartProbe(probe, false);
            this.native.Focus();
            this.native.Wake(true);
        }
    }
}
