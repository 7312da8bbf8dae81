/*
 * Drives the viewer window's storey filter, section menu, coordinates panel, BCF issue panel and
 * clash panel, translating button and list events into calls on the native viewer and into panel
 * visibility changes. Storey state is kept in a key, a mode and the runtime generation it was set
 * under; the generation is compared with the viewer's current one so that element indices from an
 * older model set are never reused. The BCF and clash panels share the space of the model panel,
 * and opening either one first closes the other. Viewpoint application is asynchronous and
 * cancellable, with one shared token source that each new attempt replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorviTix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Shows only the elements of one storey group, provided the model set still has the
        /// generation the group was built for. Only models that carry semantics are touched: every
        /// element of each is hidden first, then the local indices of each category in that model's
        /// slice are shown again. A semantic model with no slice in the group stays fully hidden.
        /// For example, with slots 0 and 1 loaded and a group holding only slot 0, slot 1 ends up
        /// with nothing visible.
        /// </summary>
        private void ApplyStoreyFilter(StoreyFilterGroup group, long expectedGeneration)
        {
            // Without a viewer there is nothing to filter and no state is changed.
            if (native == null) return;

            if (native.RuntimeGeneration != expectedGeneration)
            {
                // The model set changed while this submenu was open. Never
                // apply a stale saved-view range to a different element set.
                MarkStoreyVisibilityCustom();
                if (modeHint != null)
                {
                    modeHint.Text = "De modelset is gewijzigd; open Verdiepingen opnieuw.";
                }
                return;
            }

            // Hiding a whole model before re-showing its slice means elements left visible by an
            // earlier storey or viewpoint cannot linger.
            foreach (var model in native.GetSemanticModels().Where(model => model.HasSemantics))
            {
                native.SetElementsVisible(model.ModelSlot,
                    Enumerable.Range(0, model.ElementCount), false);
                if (!group.Models.TryGetValue(model.ModelSlot, out StoreyFilterSlice? slice))
                {
                    continue;
                }

                foreach (SemanticCategorySummary category in slice.Categories)
                {
                    native.SetElementsVisible(
                        model.ModelSlot, category.LocalIndices, true);
                }
            }

            // The key, the generation and the mode are recorded together, so a later generation
            // check can tell whether this filter still applies to the loaded elements.
            _activeStoreyKey = group.Key;
            _storeyVisibilityGeneration = native.RuntimeGeneration;
            _storeyVisibilityMode = StoreyVisibilityMode.Filter;
            native.SetNavigationMapStoreyContext(group.Name);
            btnTbStoreys.Tag = "on";
            RefreshModelTreeChecks();
            if (modeHint != null)
            {
                modeHint.Text = $"{group.Name} · {group.ElementCount:N0} elementen zichtbaar";
            }
            native.Focus();
        }

        /// <summary>
        /// Counterpart of the storey filter: it makes every element visible, clears the storey
        /// context and records the mode as All under the current generation.
        /// </summary>
        private void ShowAllStoreys()
        {
            if (native == null) return;
            native.ShowAllElements();
            _activeStoreyKey = null;
            _storeyVisibilityGeneration = native.RuntimeGeneration;
            _storeyVisibilityMode = StoreyVisibilityMode.All;
            native.SetNavigationMapStoreyContext(null);
            btnTbStoreys.Tag = null;
            RefreshModelTreeChecks();
            if (modeHint != null) modeHint.Text = "Alle verdiepingen zichtbaar";
            native.Focus();
        }

        /// <summary>
        /// Runs only when the viewer's generation has moved on since the storey state was last
        /// recorded; otherwise it returns at once.
        /// </summary>
        private void SynchronizeStoreyVisibilityGeneration()
        {
            if (native == null || _storeyVisibilityGeneration == native.RuntimeGeneration)
            {
                return;
            }

            // A model run can successfully invalidate and recreate the native
            // renderer. Element indices from the previous generation are no
            // longer valid, so clear both the render state and facet cache.
            bool wasAll = _storeyVisibilityMode == StoreyVisibilityMode.All;
            _activeStoreyKey = null;
            _storeyVisibilityGeneration = native.RuntimeGeneration;
            _storeyVisibilityMode = wasAll
                ? StoreyVisibilityMode.All
                : StoreyVisibilityMode.Unknown;
            // Setting the group generation to -1 and emptying the groups discards the cached
            // storey groups, which were built from the old element indices.
            _storeyFilterGroupsGeneration = -1;
            _storeyFilterGroups = Array.Empty<StoreyFilterGroup>();
            if (btnTbStoreys != null)
            {
                btnTbStoreys.Tag = null;
            }
        }

        /// <summary>
        /// Used whenever visibility has been changed by something other than a storey button, such
        /// as a viewpoint or a stale filter request. It records Custom mode and turns off the
        /// storey toolbar highlight. With no viewer, -1 is stored as the generation.
        /// </summary>
        private void MarkStoreyVisibilityCustom()
        {
            _activeStoreyKey = null;
            _storeyVisibilityGeneration = native?.RuntimeGeneration ?? -1;
            _storeyVisibilityMode = StoreyVisibilityMode.Custom;
            native?.SetNavigationMapStoreyContext(null);
            if (btnTbStoreys != null)
            {
                btnTbStoreys.Tag = null;
            }
        }

        /// <summary>
        /// Flips the coordinates panel. Coordinates are refreshed only on opening, so a collapsed
        /// panel is never refreshed.
        /// </summary>
        private void ToggleCoordinatesPanel()
        {
            if (coordinatesPanel == null)
            {
                return;
            }

            bool opening = coordinatesPanel.Visibility != Visibility.Visible;
            coordinatesPanel.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
            // The location button state is refreshed on both opening and closing, so it follows
            // the panel's visibility.
            RefreshLocationButtonState();
            if (opening)
            {
                RefreshCoordinates();
                coordinatesPanel.BringIntoView();
            }

            native?.Focus();
        }

        private void CloseCoordinates_Click(object sender, RoutedEventArgs e)
        {
            if (coordinatesPanel != null)
            {
                coordinatesPanel.Visibility = Visibility.Collapsed;
            }

            RefreshLocationButtonState();
            native?.Focus();
        }
        /// <summary>
        /// While no section is active, or while a section is still being placed, a click toggles
        /// the section tool directly. The menu appears only when an active, placed section exists,
        /// which gives the user a choice between adding, boxing and clearing.
        /// </summary>
        private void Tb_Section(object sender, RoutedEventArgs e)
        {
            if (native == null || !native.SectionActive ||
                native.SectionPlacementActive)
            {
                ExecuteReviewCommand(ReviewCommand.ToggleSection);
                return;
            }

            ContextMenu menu = BuildSectionToolbarMenu();
            // Keyboard focus goes back to the viewer however the menu closes.
            menu.Closed += (_, _) => native?.Focus();
            menu.IsOpen = true;
        }

        private ContextMenu BuildSectionToolbarMenu()
        {
            ContextMenu menu = NewReviewMenu(btnTbSection, 230);
            // The box-around-selection entry is disabled while the viewer reports that no section
            // box can be made, and its tooltip changes to match.
            bool hasSelection = native?.CanCreateSectionBox ?? false;
            AddReviewMenuItem(menu, "Doorsnede toevoegen",
                "C", ReviewCommand.ToggleSection,
                enabled: true,
                icon: "ph-knife", toolIcon: true,
                toolTip: "Klik daarna een vlak in het model; Esc annuleert");
            AddReviewMenuItem(menu, "Doorsnedebox om selectie",
                "", ReviewCommand.SectionBoxAroundSelection,
                enabled: hasSelection,
                icon: "ph-frame-corners", toolIcon: true,
                toolTip: hasSelection
                    ? "Zes vlakken rond de geselecteerde elementen; vervangt de huidige doorsneden"
                    : "Selecteer eerst een of meer elementen");
            menu.Items.Add(new Separator
            {
                Margin = new Thickness(4, 3, 4, 3)
            });
            AddReviewMenuItem(menu, "Alle doorsneden wissen",
                "", ReviewCommand.ClearSections,
                enabled: true,
                icon: "ph-scissors", toolIcon: true,
                toolTip: "Alle doorsneden uit; Ctrl+Z zet ze terug");
            return menu;
        }

        /// <summary>
        /// Toggles the BCF panel. Before opening, it closes the clash panel and collapses the model
        /// panel, because these panels take turns in the same area.
        /// </summary>
        private void Tb_Bcf(object sender, RoutedEventArgs e)
        {
            if (bcfPanel == null)
            {
                return;
            }

            if (bcfPanel.Visibility == Visibility.Visible)
            {
                CloseBcfPanel();
                return;
            }

            if (clashPanel?.Visibility == Visibility.Visible)
            {
                CloseClashPanel();
            }

            if (modelPanel != null)
            {
                modelPanel.Visibility = Visibility.Collapsed;
            }

            bcfPanel.Visibility = Visibility.Visible;
            btnTbBcf.Tag = "on";
            // The first imported issue is proposed for selection. RefreshBcfUi falls back to the
            // first filtered issue when this id is filtered out or the list is empty.
            RefreshBcfUi(_bcfIssues.FirstOrDefault()?.Id);
            bcfPanel.BringIntoView();
        }

        private void CloseBcf_Click(object sender, RoutedEventArgs e)
        {
            CloseBcfPanel();
        }

        /// <summary>
        /// Closing the panel cancels any running viewpoint application and the snapshot preview.
        /// The model panel comes back only while the clash panel is hidden. Pass false for
        /// focusNative when another panel is about to take over, as Tb_Clash does.
        /// </summary>
        private void CloseBcfPanel(bool focusNative = true)
        {
            _bcfApplyCts?.Cancel();
            CloseBcfSnapshotPreview(false);
            if (bcfPanel != null)
            {
                bcfPanel.Visibility = Visibility.Collapsed;
            }
            if (modelPanel != null && clashPanel?.Visibility != Visibility.Visible)
            {
                modelPanel.Visibility = Visibility.Visible;
            }
            if (btnTbBcf != null)
            {
                btnTbBcf.Tag = null;
            }
            if (focusNative)
            {
                native?.Focus();
            }
        }

        /// <summary>
        /// Imports one BCF file and merges its topics into the session list. While a load or
        /// viewpoint application is running, the click is ignored.
        /// </summary>
        private async void ImportBcf_Click(object sender, RoutedEventArgs e)
        {
            if (_bcfBusy)
            {
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "BCF-bestand toevoegen",
                Filter = "BCF-bestanden (*.bcf;*.bcfzip)|*.bcf;*.bcfzip|Alle bestanden (*.*)|*.*",
                Multiselect = false
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            string fileName = Path.GetFileName(dialog.FileName);
            try
            {
                SetBcfBusy(true);
                SetBcfStatus($"{fileName} lezen…");
                // The archive is read on a thread-pool thread. After the await, the code resumes
                // on the UI thread and can update controls there.
                BcfImportResult result = await Task.Run(() => BcfArchive.Load(dialog.FileName));

                // Add all topics first and only then update the list, so the
                // layout is refreshed once instead of once per topic.
                var existing = _bcfIssues.Select(issue => issue.Id)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                ReviewIssue[] added = result.Issues
                    .Where(issue => existing.Add(issue.Id))
                    .ToArray();
                int duplicates = result.Issues.Count - added.Length;
                _bcfIssues.AddRange(added);
                string warningText = result.Warnings.Count == 0
                    ? ""
                    : $" · {result.Warnings.Count} waarschuwing(en)";
                string duplicateText = duplicates == 0
                    ? ""
                    : $" · {duplicates} al aanwezig";
                // The status always reports the count and the BCF version. It is marked as a
                // success only when at least one topic was really added.
                SetBcfStatus(
                    $"{added.Length} onderwerp{(added.Length == 1 ? "" : "en")} toegevoegd · BCF {result.Version}{duplicateText}{warningText}",
                    success: added.Length > 0);
                // The first new topic is preferred; when all topics were duplicates, the current
                // selection is kept.
                string? selectId = added.FirstOrDefault()?.Id ??
                    (bcfIssuesList.SelectedItem as ReviewIssue)?.Id;
                RefreshBcfUi(selectId);
                if (result.Warnings.Count > 0)
                {
                    // At most four warnings are shown, joined with semicolons, so a long warning
                    // list does not flood the status line.
                    bcfApplyStatus.Text = string.Join("; ",
                        result.Warnings.Take(4));
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or
                                       UnauthorizedAccessException or IOException)
            {
                SetBcfStatus(fileName + " niet toegevoegd: " + ex.Message, error: true);
            }
            finally
            {
                // Busy is cleared in finally, so a failed import does not leave the buttons
                // disabled.
                SetBcfBusy(false);
            }
        }

        /// <summary>
        /// Removes every imported topic from this session after a Yes/No question whose default is
        /// No. Files on disk are not touched.
        /// </summary>
        private void ClearBcf_Click(object sender, RoutedEventArgs e)
        {
            if (_bcfIssues.Count == 0)
            {
                return;
            }

            MessageBoxResult answer = MessageBox.Show(this,
                $"Alle {_bcfIssues.Count} geïmporteerde BCF-onderwerpen uit deze sessie wissen?\n\nDe bestanden op schijf blijven bestaan.",
                "BCF-lijst wissen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            // Any viewpoint application still running is cancelled before its issue disappears
            // from the list.
            _bcfApplyCts?.Cancel();
            _bcfIssues.Clear();
            bcfSearch.Text = "";
            SetBcfStatus("Nog geen BCF toegevoegd.");
            RefreshBcfUi();
        }

        /// <summary>
        /// Every text change filters the list again and tries to keep the currently selected issue
        /// selected.
        /// </summary>
        private void BcfSearch_Changed(object sender, TextChangedEventArgs e)
        {
            if (bcfIssuesList == null)
            {
                return;
            }

            RefreshBcfUi((bcfIssuesList.SelectedItem as ReviewIssue)?.Id);
        }

        /// <summary>
        /// Rebuilds the visible list from the search text and selects an issue. The match is a
        /// substring test on each issue's SearchText, ignoring case under the current culture. An
        /// empty query shows everything.
        /// </summary>
        private void RefreshBcfUi(string? selectId = null)
        {
            if (bcfIssuesList == null || bcfEmptyPanel == null)
            {
                return;
            }

            string query = bcfSearch?.Text?.Trim() ?? "";
            ReviewIssue[] filtered = _bcfIssues.Where(issue =>
                    query.Length == 0 ||
                    issue.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .ToArray();

            bcfIssuesList.ItemsSource = filtered;
            bcfIssuesList.Visibility = filtered.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            bcfEmptyPanel.Visibility = filtered.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            bcfEmptyText.Text = _bcfIssues.Count == 0
                ? "Nog geen BCF toegevoegd. Kies ‘BCF toevoegen’ om onderwerpen lokaal te openen."
                : "Geen BCF-onderwerp past bij deze zoekopdracht.";
            // With a query, the counter shows filtered over total, for example 3 / 12. Without
            // one, it shows only the total.
            bcfCountText.Text = query.Length == 0
                ? $"{_bcfIssues.Count:N0}"
                : $"{filtered.Length:N0} / {_bcfIssues.Count:N0}";
            btnClearBcf.IsEnabled = !_bcfBusy && _bcfIssues.Count > 0;

            // With nothing to show, the details panel is hidden and no item is selected.
            if (filtered.Length == 0)
            {
                bcfDetailsPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // The id is compared ordinally with case ignored, as in the import duplicate check. If
            // it is missing or filtered out, the first filtered issue is selected instead.
            ReviewIssue? selected = selectId == null
                ? null
                : filtered.FirstOrDefault(issue => issue.Id.Equals(selectId, StringComparison.OrdinalIgnoreCase));
            bcfIssuesList.SelectedItem = selected ?? filtered[0];
            bcfIssuesList.ScrollIntoView(bcfIssuesList.SelectedItem);
        }

        /// <summary>
        /// A change of selection cancels a running viewpoint application, since that application
        /// belonged to the previously selected issue.
        /// </summary>
        private void BcfIssue_Changed(object sender, SelectionChangedEventArgs e)
        {
            _bcfApplyCts?.Cancel();
            if (bcfIssuesList.SelectedItem is not ReviewIssue issue)
            {
                bcfDetailsPanel.Visibility = Visibility.Collapsed;
                return;
            }

            ShowBcfDetails(issue);
        }

        /// <summary>
        /// A mouse release on a list row selects that issue and applies its viewpoint. A release
        /// outside any row, or on a row without a ReviewIssue, is ignored. Clicking the row that is
        /// already selected applies its viewpoint again.
        /// </summary>
        private async void BcfIssue_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }

            // ContainerFromElement walks up from the clicked visual to its ListBoxItem, so clicks
            // on text or images inside a row still count.
            if (ItemsControl.ContainerFromElement(bcfIssuesList, source) is not ListBoxItem item ||
                item.DataContext is not ReviewIssue issue)
            {
                return;
            }

            bcfIssuesList.SelectedItem = issue;
            await ActivateBcfIssueAsync(issue);
        }

        private Task ActivateBcfIssueAsync(ReviewIssue issue)
        {
            return ApplyBcfViewpointAsync(issue);
        }

        /// <summary>
        /// Fills the details panel for one issue. The snapshot preview is closed first without
        /// moving focus, since it may still show the previous issue's image.
        /// </summary>
        private void ShowBcfDetails(ReviewIssue issue)
        {
            CloseBcfSnapshotPreview(false);
            bcfDetailsPanel.Visibility = Visibility.Visible;
            bcfDetailTitle.Text = issue.Title;
            bcfDetailMeta.Text = issue.DisplayMeta + " · " + issue.SourceFile;

            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(issue.Description))
            {
                lines.Add(issue.Description.Trim());
            }

            // Comments without an author are labelled with a generic name, and empty comments get
            // a placeholder, so each comment still takes up one visible paragraph.
            foreach (ReviewComment comment in issue.Comments)
            {
                string author = string.IsNullOrWhiteSpace(comment.Author) ? "Reactie" : comment.Author;
                string text = string.IsNullOrWhiteSpace(comment.Text)
                    ? author + ": (lege reactie)"
                    : author + ": " + comment.Text.Trim();
                lines.Add(text);
            }

            bcfDetailText.Text = lines.Count == 0
                ? "Geen omschrijving of reacties in dit onderwerp."
                : string.Join("\n\n", lines);

            // The snapshot area starts in its "no snapshot" state and only switches to the image
            // once decoding succeeds.
            bcfSnapshotImage.Source = null;
            bcfSnapshotFrame.Visibility = Visibility.Collapsed;
            bcfNoSnapshotText.Visibility = Visibility.Visible;
            bcfNoSnapshotText.Text = "Geen snapshot in dit onderwerp.";
            byte[]? snapshot = issue.Snapshot;
            if (snapshot != null && snapshot.Length > 0)
            {
                try
                {
                    using var stream = new MemoryStream(snapshot, false);
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad makes the bitmap read the whole stream during EndInit, so the using
                    // block can dispose the MemoryStream afterwards. Freeze makes the image
                    // immutable and usable from any thread.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    bcfSnapshotImage.Source = bitmap;
                    bcfSnapshotFrame.Visibility = Visibility.Visible;
                    bcfNoSnapshotText.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    bcfNoSnapshotText.Text = "Snapshot kon niet worden weergegeven.";
                }
            }

            // The apply button needs both an idle panel and a viewpoint on the issue. SetBcfBusy
            // uses the same rule.
            btnApplyBcfViewpoint.IsEnabled = !_bcfBusy && issue.Viewpoint != null;
            bcfApplyStatus.Text = issue.Viewpoint == null
                ? "Dit onderwerp bevat geen bruikbaar viewpoint; tekst en snapshot blijven wel beschikbaar."
                : "Camera, selectie, zichtbaarheid en snijvlakken worden toegepast voor zover de IFC-GUIDs overeenkomen.";
        }

        /// <summary>
        /// Opens the enlarged preview only when an issue is selected and its snapshot was decoded.
        /// The event is marked handled so the click does not travel further.
        /// </summary>
        private void BcfSnapshotImage_Click(object sender, MouseButtonEventArgs e)
        {
            if (bcfIssuesList.SelectedItem is not ReviewIssue issue ||
                bcfSnapshotImage.Source == null)
            {
                return;
            }

            OpenBcfSnapshotPreview(issue);
            e.Handled = true;
        }

        private void OpenBcfSnapshotPreview(ReviewIssue issue)
        {
            if (bcfSnapshotImage.Source == null)
            {
                return;
            }

            // The focused element is stored so that closing the preview can return focus to it.
            _focusBeforeBcfSnapshot = Keyboard.FocusedElement;
            bcfSnapshotPreviewTitle.Text = issue.Title;
            bcfSnapshotPreviewImage.Source = bcfSnapshotImage.Source;
            bcfSnapshotOverlay.Visibility = Visibility.Visible;
            bcfSnapshotOverlay.Focus();
        }

        private void CloseBcfSnapshot_Click(object sender, RoutedEventArgs e)
        {
            CloseBcfSnapshotPreview();
        }

        /// <summary>
        /// Only clicks on the overlay background close the preview. Clicks on its child elements
        /// have a different OriginalSource and are ignored.
        /// </summary>
        private void BcfSnapshotOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == bcfSnapshotOverlay)
            {
                CloseBcfSnapshotPreview();
            }
        }

        /// <summary>
        /// Does nothing if the overlay is already hidden. With restoreFocus true, focus returns to
        /// the element saved on opening if it is still a visible, enabled UIElement, and otherwise
        /// goes to the issue list. With restoreFocus false, focus is left alone.
        /// </summary>
        private void CloseBcfSnapshotPreview(bool restoreFocus = true)
        {
            if (bcfSnapshotOverlay == null ||
                bcfSnapshotOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            bcfSnapshotOverlay.Visibility = Visibility.Collapsed;
            bcfSnapshotPreviewImage.Source = null;
            if ((!restoreFocus ||
                 _focusBeforeBcfSnapshot is not UIElement element ||
                 !element.IsVisible ||
                 !element.IsEnabled) && restoreFocus)
            {
                bcfIssuesList?.Focus();
            }
            else if (restoreFocus)
            {
                ((UIElement)_focusBeforeBcfSnapshot!).Focus();
            }
            _focusBeforeBcfSnapshot = null;
        }

        private async void ApplyBcfViewpoint_Click(object sender, RoutedEventArgs e)
        {
            if (bcfIssuesList.SelectedItem is not ReviewIssue issue)
            {
                return;
            }

            await ApplyBcfViewpointAsync(issue);
        }

        /// <summary>
        /// Applies an issue's viewpoint to the viewer. It needs a viewpoint and at least one loaded
        /// model; otherwise it only writes a message in the error brush.
        /// </summary>
        private async Task ApplyBcfViewpointAsync(ReviewIssue issue)
        {
            if (issue.Viewpoint == null)
            {
                bcfApplyStatus.Text = "Dit onderwerp bevat geen bruikbaar viewpoint.";
                bcfApplyStatus.Foreground = new SolidColorBrush(Color.FromRgb(163, 74, 42));
                return;
            }

            if (native == null || native.ModelCount == 0)
            {
                bcfApplyStatus.Text = "Laad eerst het IFC- of GALNETRA-model dat bij dit BCF-onderwerp hoort.";
                bcfApplyStatus.Foreground = new SolidColorBrush(Color.FromRgb(163, 74, 42));
                return;
            }

            // Each call cancels the previous application and installs its own token source in the
            // shared field. Later checks on that field tell this call whether it is still the
            // newest one.
            _bcfApplyCts?.Cancel();
            var applyCts = new CancellationTokenSource();
            _bcfApplyCts = applyCts;
            CancellationToken token = applyCts.Token;

            try
            {
                SetBcfBusy(true);
                bcfApplyStatus.Foreground = (Brush)FindResource("inkSoft");
                bcfApplyStatus.Text = "Viewpoint toepassen…";
                NativeViewer.ReviewViewpointApplyResult result =
                    await native.ApplyReviewViewpointAsync(issue.Viewpoint, token);
                // Covers a cancellation that arrives just as the native call completes normally,
                // so a superseded result is not reported as applied.
                token.ThrowIfCancellationRequested();
                // With no component GUIDs requested, the text says so rather than showing 0/0.
                // Otherwise it shows matches over requests, for example 5/7.
                string guidStatus = result.RequestedGuids == 0
                    ? "geen component-GUIDs"
                    : $"{result.MatchedGuids}/{result.RequestedGuids} GUIDs gevonden";
                string selectionText = result.SelectedElements == 0
                    ? ""
                    : $" · {result.SelectedElements} geselecteerd";
                string warningText = result.Warnings.Count == 0
                    ? ""
                    : " · " + string.Join("; ", result.Warnings.Take(4));
                bcfApplyStatus.Text = "Viewpoint toegepast · " + guidStatus + selectionText + warningText;
                // Any warning switches the success brush to the warning brush, even though the
                // viewpoint was applied.
                bcfApplyStatus.Foreground = result.Warnings.Count == 0
                    ? new SolidColorBrush(Color.FromRgb(47, 119, 87))
                    : new SolidColorBrush(Color.FromRgb(136, 99, 27));
                if (modeHint != null)
                {
                    modeHint.Text = "BCF · " + issue.Title + " · " + guidStatus;
                }

                // The viewpoint changed visibility and selection rather than a
                // storey filter. Keep the toolbar/tree state honest until a
                // storey button or All is clicked.
                MarkStoreyVisibilityCustom();
                RefreshModelTreeChecks();
            }
            catch (OperationCanceledException)
            {
                // A superseded call has already been replaced in the field, so it must leave the
                // status text to the newer call.
                if (ReferenceEquals(_bcfApplyCts, applyCts))
                {
                    bcfApplyStatus.Text =
                        "Viewpoint niet toegepast: de actie is geannuleerd of de modelsessie wijzigde.";
                }
            }
            catch (Exception ex)
            {
                if (ReferenceEquals(_bcfApplyCts, applyCts))
                {
                    bcfApplyStatus.Text = "Viewpoint niet toegepast: " + ex.Message;
                    bcfApplyStatus.Foreground = new SolidColorBrush(Color.FromRgb(163, 74, 42));
                }
            }
            finally
            {
                // Only the newest call resets the shared field and clears busy. An older call's
                // finally therefore cannot re-enable buttons while a newer application is still
                // running. Each call disposes only its own token source.
                if (ReferenceEquals(_bcfApplyCts, applyCts))
                {
                    _bcfApplyCts = null;
                    SetBcfBusy(false);
                }

                applyCts.Dispose();
            }
        }

        /// <summary>
        /// Keeps the three BCF buttons in step with the busy flag. Clear also needs at least one
        /// issue, and apply needs a selected issue that has a viewpoint.
        /// </summary>
        private void SetBcfBusy(bool busy)
        {
            _bcfBusy = busy;
            if (btnImportBcf != null)
            {
                btnImportBcf.IsEnabled = !busy;
            }

            if (btnClearBcf != null)
            {
                btnClearBcf.IsEnabled = !busy && _bcfIssues.Count > 0;
            }

            if (btnApplyBcfViewpoint != null)
            {
                btnApplyBcfViewpoint.IsEnabled =
                    !busy && bcfIssuesList?.SelectedItem is ReviewIssue issue && issue.Viewpoint != null;
            }
        }

        /// <summary>
        /// When error and success are both passed, error wins. With neither, the theme's inkSoft
        /// resource is used.
        /// </summary>
        private void SetBcfStatus(string text, bool error = false, bool success = false)
        {
            if (bcfStatus == null)
            {
                return;
            }

            bcfStatus.Text = text;
            bcfStatus.Foreground = error
                ? new SolidColorBrush(Color.FromRgb(163, 74, 42))
                : success
                    ? new SolidColorBrush(Color.FromRgb(47, 119, 87))
                    : (Brush)FindResource("inkSoft");
        }

        /// <summary>
        /// Toggles the clash panel. The BCF panel is closed without taking focus, because this
        /// panel replaces it and hides the model panel itself.
        /// </summary>
        private void Tb_Clash(object sender, RoutedEventArgs e)
        {
            if (clashPanel == null || native == null)
            {
                return;
            }

            if (clashPanel.Visibility == Visibility.Visible)
            {
                CloseClashPanel();
                return;
            }

            if (bcfPanel?.Visibility == Visibility.Visible)
            {
                CloseBcfPanel(false);
            }

            RefreshClashAvailability();
            modelPanel.Visibility = Visibility.Collapsed;
            clashPanel.Visibility = Visibility.Visible;
            btnTbClash.Tag = "on";
            // A stored clash result is shown again only if it found hits and was computed under
            // the viewer's current generation. Results from an earlier model set are not drawn on
            // the new elements.
            if (_clashResult is { UniqueHitCount: > 0 } &&
                _clashResult.SessionGeneration == native.RuntimeGeneration)
            {
                ResetClashFocusUi();
                btnShowAllClashes.Visibility = Visibility.Visible;
                int involved = native.ShowClashResults(_clashResult);
                if (modeHint != null)
                {
                    modeHint.Text = ClashOverviewHint(involved);
                }
            }

            // Even with the panel open, a status warning appears when the viewer reports no models
            // that can take part in clash checks.
            if (native.GetClashModels().Count == 0)
            {
                SetClashStatus("Open eerst een IFC- of GALNETRA-model met native geometrie.", error: true);
            }
        }

        private void CloseClash_Click(object sender, RoutedEventArgs e)
        {
            CloseClashPanel();
        }

        /// <summary>
        /// Cancels any running clash job, clears the clash preview from the viewer and gives the
        /// panel area back to the model panel.
        /// </summary>
        private void CloseClashPanel()
        {
            _clashCts?.Cancel();
            ResetClashFocusUi();
            if (clashPanel != null)
            {
                clashPanel.Visibility = Visibility.Collapsed;
            }
            if (modelPanel != null)
            {
                modelPanel.Visibility = Visibility.Visible;
            }
            if (btnTbClash != null)
            {
                btnTbClash.Tag = null;
            }
            native?.ClearClashPreview();
            native?.Focus();
        }

        /// <summary>
        /// Returns the model slot stored as an int Tag on the selected combo item. It returns null
        /// when there is no combo, no selection, or no int Tag.
        /// </summary>
        private static int? ClashSlot(ComboBox combo) =>
            combo?.SelectedItem is ComboBoxItem { Tag: int slot } ? slot : null;
    }
}
