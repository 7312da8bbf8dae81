/*
 * Routes keyboard input in the main window to viewer and window actions, and builds the
 * right-click review menu for the native viewer. Window_PreviewKeyDown passes each key press to
 * ResolveShortcut, which turns the key, the modifiers and the focused element into a
 * ShortcutAction. ExecuteShortcut then runs that action, mostly by forwarding to
 * ExecuteReviewCommand or to the native viewer. Escape takes its own path through HandleEscape,
 * which closes one open layer per press. The open context menu is kept in _activeReviewMenu; while
 * it is open, only Escape and a few global shortcuts get past it, and the menu's own key and close
 * handlers clear that field again.
 */
using Microsoft.Web.WebView2.Core;
using OpenTK.Mathematics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Linq;
using Xbim.Ifc;

namespace LorviTix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tunnelling key handler for the whole window, so it sees keys before the focused control
        /// does. It checks in this order: an open review menu, Escape, Delete/Backspace in the
        /// viewer, and then the general shortcut table. Setting e.Handled stops the focused control
        /// from also acting on the key.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While Alt is held, and for F10, WPF reports Key.System and puts the real key in
            // SystemKey. Mapping it here lets the Escape checks and ResolveShortcut see the actual
            // key.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // With a review menu open, Escape closes it. A key that resolves to one of the listed
            // global actions closes the menu and then falls through to normal handling below.
            // Every other key returns unhandled, so the menu can use it for its own navigation.
            if (_activeReviewMenu?.IsOpen == true)
            {
                if (key == Key.Escape)
                {
                    CloseActiveReviewMenu();
                    e.Handled = true;
                    return;
                }

                // Laat geen viewersneltoetsen werken terwijl een contextmenu open is;
                // kies eerst een menuopdracht of sluit het menu.
                var blockedByMenu = ResolveShortcut(key, Keyboard.Modifiers, e.OriginalSource as DependencyObject);
                if (blockedByMenu is ShortcutAction.Open or
                    ShortcutAction.Save or
                    ShortcutAction.Undo or
                    ShortcutAction.Redo or
                    ShortcutAction.Help or
                    ShortcutAction.Diagnostics)
                {
                    CloseActiveReviewMenu();
                }
                else
                {
                    // Returning without setting Handled leaves the key to the open menu.
                    return;
                }
            }

            if (key == Key.Escape)
            {
                // HandleEscape reports whether it closed or cancelled anything. When it returns
                // false, the key stays unhandled.
                e.Handled = HandleEscape();
                return;
            }

            // Een geselecteerde doorsnede of meting mag weg met Delete/Backspace
            // wanneer de viewer de focus heeft.
            if ((key == Key.Delete || key == Key.Back) && native?.IsKeyboardFocusWithin == true &&
                (native.RemoveSelectedSection() || native.DeleteSelectedMeasurement()))
            {
                e.Handled = true;
                return;
            }

            // Uses the element that raised the key event, and falls back to the keyboard-focused
            // element. ResolveShortcut uses it to give text boxes, buttons, sliders and menus
            // their own keys first.
            var focused = e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject;
            var action = ResolveShortcut(key, Keyboard.Modifiers, focused);
            if (action == ShortcutAction.None)
            {
                return;
            }

            e.Handled = true;
            if (e.IsRepeat)
            {
                return;
            }
            ExecuteShortcut(action);
        }

        /// <summary>
        /// Pure key-to-action mapping with no state, used both by the window and by the context
        /// menu's own key handler. The order of the checks matters: F1 and the Ctrl shortcuts are
        /// resolved before any focus test, so they work even from text boxes and menus. All
        /// plain-letter keys are blocked while a text field or menu has focus.
        /// </summary>
        private static ShortcutAction ResolveShortcut(Key key, ModifierKeys modifiers, DependencyObject? focused)
        {
            var control = (modifiers & ModifierKeys.Control) != 0;
            var shift = (modifiers & ModifierKeys.Shift) != 0;
            // The Windows key counts as Alt here, so Win-combinations are never taken as viewer
            // shortcuts.
            var alt = (modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0;

            if (key == Key.F1 && control && shift && !alt) return ShortcutAction.Diagnostics;
            // Reached for F1 with any Ctrl/Shift combination except Ctrl+Shift. For example,
            // Shift+F1 and Ctrl+F1 both open help.
            if (key == Key.F1 && !alt) return ShortcutAction.Help;
            if (control && !alt && !shift && key == Key.O) return ShortcutAction.Open;
            if (control && !alt && !shift && key == Key.S) return ShortcutAction.Save;

            // ComboBox is counted as text entry here, so Ctrl+Z and plain letters are left to it
            // as well.
            var inTextEntry = IsWithin<TextBoxBase>(focused) || IsWithin<PasswordBox>(focused) || IsWithin<ComboBox>(focused);
            if (control && !alt && key == Key.Z)
            {
                // Tekstinvoer heeft voor zijn eigen ongedaan maken voorrang.
                if (inTextEntry) return ShortcutAction.None;
                // Ctrl+Shift+Z redoes. Ctrl+Z with no Shift undoes.
                return shift ? ShortcutAction.Redo : ShortcutAction.Undo;
            }

            // Every remaining Ctrl or Alt combination has no shortcut. For example, Ctrl+O with
            // Shift gets to this point and returns None.
            if (control || alt) return ShortcutAction.None;

            // Menu-acceleratoren, openstaande menu's en tekstinvoer hebben voorrang boven sneltoetsen.
            if (IsWithin<MenuItem>(focused) || IsWithin<ContextMenu>(focused) || inTextEntry) return ShortcutAction.None;

            // Knoppen gebruiken Spatie en schuifregelaars Home zelf.
            if (key == Key.Space && IsWithin<ButtonBase>(focused)) return ShortcutAction.None;
            // These focus checks come before the Shift+Space test, so Shift+Space on a focused
            // button also returns None and the button gets the key.
            if (key == Key.Home && IsWithin<Slider>(focused)) return ShortcutAction.None;
            if (key == Key.Space && shift) return ShortcutAction.ShowAll;
            // After Shift+Space, any other modifier (for example Shift+Home or Shift+I) gives no
            // shortcut. Only the bare keys below are mapped.
            if (modifiers != ModifierKeys.None) return ShortcutAction.None;

            // O without Ctrl toggles the projection, while Ctrl+O was already taken as Open above.
            return key switch
            {
                Key.Home => ShortcutAction.Fit,
                Key.Space => ShortcutAction.HideSelection,
                Key.I => ShortcutAction.ToggleIsolate,
                Key.C => ShortcutAction.ToggleSection,
                Key.M => ShortcutAction.ToggleMeasure,
                Key.O => ShortcutAction.ToggleProjection,
                _ => ShortcutAction.None,
            };
        }

        /// <summary>
        /// Walks up from source and returns true as soon as an element of type T is found. Visual
        /// and Visual3D nodes follow their visual parent; other elements, such as text content,
        /// follow their logical parent. A null source gives false. Because a visual node follows
        /// only its visual parent, the walk ends at the root of the visual tree it sits in.
        /// </summary>
        private static bool IsWithin<T>(DependencyObject? source) where T : DependencyObject
        {
            for (var current = source; current != null; current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current))
            {
                if (current is T)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same upward walk as IsWithin, but it matches one specific ancestor by reference.
        /// SetShortcutHelpVisible uses it to tell whether keyboard focus is inside the help panel.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject? source, DependencyObject ancestor)
        {
            for (var current = source; current != null; current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, ancestor))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs a resolved action. Most viewer actions go through ExecuteReviewCommand; the call
        /// sites here all pass false and null for its last two arguments. Undo, redo, hide and
        /// diagnostics talk to the native viewer directly.
        /// </summary>
        private void ExecuteShortcut(ShortcutAction action)
        {
            switch (action)
            {
                case ShortcutAction.Open:
                    OpenViaDialog();
                    break;
                case ShortcutAction.Save:
                    Save_Click(this, new RoutedEventArgs());
                    break;
                case ShortcutAction.Undo:
                    ApplyReviewHistoryShortcut(redo: false);
                    break;
                case ShortcutAction.Redo:
                    ApplyReviewHistoryShortcut(redo: true);
                    break;
                case ShortcutAction.Help:
                    // Toggles the help panel based on whether it is visible right now.
                    SetShortcutHelpVisible(shortcutHelpPanel.Visibility != Visibility.Visible);
                    break;
                case ShortcutAction.Diagnostics:
                    // Passes true when diagnostics are not currently shown, so each Ctrl+Shift+F1
                    // flips the state.
                    native?.SetDiagnosticsVisible(native?.DiagnosticsVisible != true);
                    break;
                case ShortcutAction.Fit:
                    ExecuteReviewCommand(ReviewCommand.Fit, false, null);
                    break;
                case ShortcutAction.ToggleSection:
                    ExecuteReviewCommand(ReviewCommand.ToggleSection, false, null);
                    break;
                case ShortcutAction.ToggleMeasure:
                    ExecuteReviewCommand(ReviewCommand.ToggleMeasure, false, null);
                    break;
                case ShortcutAction.ToggleIsolate:
                    ExecuteReviewCommand(ReviewCommand.ToggleIsolate, false, null);
                    break;
                case ShortcutAction.HideSelection:
                    if (native is null)
                    {
                        break;
                    }
                    // Spatie verbergt de selectie; een tweede keer maakt dat ongedaan.
                    var spaceResult = native.ToggleSpaceElementVisibility();
                    // The storey visibility is marked custom and the model tree checks are
                    // refreshed only when the viewer reports a real hide or restore, so an empty
                    // selection leaves both alone.
                    if (spaceResult.Change != NativeViewer.SpaceVisibilityChange.None)
                    {
                        MarkStoreyVisibilityCustom();
                        RefreshModelTreeChecks();
                    }
                    if (modeHint != null)
                    {
                        // For example, hiding three elements shows "3 elementen verborgen — Spatie
                        // toont ze weer". A result with no change shows the hint to select
                        // elements first.
                        modeHint.Text = spaceResult.Change switch
                        {
                            NativeViewer.SpaceVisibilityChange.Hidden =>
                                spaceResult.Count == 1
                                    ? "1 element verborgen — Spatie toont het weer"
                                    : $"{spaceResult.Count:N0} elementen verborgen — Spatie toont ze weer",
                            NativeViewer.SpaceVisibilityChange.Restored =>
                                spaceResult.Count == 1
                                    ? "1 element weer zichtbaar"
                                    : $"{spaceResult.Count:N0} elementen weer zichtbaar",
                            _ => "Verberg: selecteer eerst een of meer elementen",
                        };
                    }
                    break;
                case ShortcutAction.ShowAll:
                    ExecuteReviewCommand(ReviewCommand.ShowAll, false, null);
                    break;
                case ShortcutAction.ToggleProjection:
                    ExecuteReviewCommand(ReviewCommand.ToggleProjection, false, null);
                    break;
            }
        }

        /// <summary>
        /// Undo or redo in the native viewer's review history. After a step is applied, only the
        /// parts of the window it touched are refreshed: the visibility state and model tree, the
        /// colour-mode UI, and always the section button. The result message is shown even when
        /// nothing was applied. Focus goes back to the viewer at the end.
        /// </summary>
        private void ApplyReviewHistoryShortcut(bool redo)
        {
            if (native is null)
            {
                return;
            }
            var result = redo ? native.RedoReviewChange() : native.UndoReviewChange();
            if (result.Applied)
            {
                if (result.VisibilityChanged)
                {
                    MarkStoreyVisibilityCustom();
                    RefreshModelTreeChecks();
                }
                if (result.ColorChanged)
                {
                    RefreshColorModeUi();
                }
                RefreshSectionButtonState();
            }
            if (modeHint != null)
            {
                modeHint.Text = result.Message;
            }
            native.Focus();
        }

        /// <summary>
        /// Closes the first visible layer it finds, in a fixed order: snapshot preview, projects,
        /// recent list, review menu, a running parameter check, help, parameter-check panel, sun
        /// panel, coordinates panel. Each Escape press closes at most one layer, so repeated
        /// presses peel them off one by one.
        /// </summary>
        private bool HandleEscape()
        {
            if (bcfSnapshotOverlay?.Visibility == Visibility.Visible)
            {
                CloseBcfSnapshotPreview(true);
                return true;
            }
            if (projectSurface?.Visibility == Visibility.Visible)
            {
                CloseProjects();
                return true;
            }
            if (recentPopup?.IsOpen == true)
            {
                recentPopup.IsOpen = false;
                native?.Focus();
                return true;
            }
            if (_activeReviewMenu?.IsOpen == true)
            {
                CloseActiveReviewMenu();
                return true;
            }
            // A non-null token source is taken to mean a parameter check is running. Escape
            // cancels it, and the panel stays open for the next Escape.
            if (_parameterCheckCts != null)
            {
                _parameterCheckCts.Cancel();
                return true;
            }
            if (shortcutHelpPanel?.Visibility == Visibility.Visible)
            {
                SetShortcutHelpVisible(false);
                return true;
            }
            if (parameterCheckPanel?.Visibility == Visibility.Visible)
            {
                CloseParameterCheck_Click(this, new RoutedEventArgs());
                return true;
            }
            if (sunPanel?.Visibility == Visibility.Visible)
            {
                sunPanel.Visibility = Visibility.Collapsed;
                RefreshLocationButtonState();
                return true;
            }
            if (coordinatesPanel?.Visibility == Visibility.Visible)
            {
                CloseCoordinates_Click(this, new RoutedEventArgs());
                return true;
            }

            // Escape breekt de actieve viewerhandeling af zonder meer te doen. Een eerdere
            // afgewerkte doorsnede mag daarbij bestaan blijven; geselecteerde objecten en
            // isolatie blijven ongewijzigd.
            if (native != null && native.ModelCount > 0)
            {
                // A selected section plane is released first, and that uses up this Escape press.
                // The active review interaction is cancelled only when no plane was selected.
                if (native.ReleaseSelectedSectionPlane())
                {
                    if (modeHint != null)
                    {
                        modeHint.Text = "Doorsnede losgelaten · selectie en isolatie blijven staan";
                    }
                    return true;
                }
                native.CancelReviewInteraction();
                if (modeHint != null)
                {
                    modeHint.Text = "Actieve reviewhandeling geannuleerd";
                }
                return true;
            }

            return false;
        }

        // Fills the shortcut help: the keys ResolveShortcut handles, and the mouse, walk and
        // section-grip gestures of the viewer.
        private void ConfigureShortcutHelp()
        {
            // Appends to whatever the block already holds, and adds a line break only between
            // entries. Calling ConfigureShortcutHelp twice would therefore add the lists a second
            // time instead of replacing them.
            static void Fill(TextBlock block, params (string Keys, string Action)[] entries)
            {
                foreach (var (keys, action) in entries)
                {
                    if (block.Inlines.Count > 0) block.Inlines.Add(new LineBreak());
                    block.Inlines.Add(new Run(keys) { FontWeight = FontWeights.SemiBold });
                    block.Inlines.Add(new Run(" — " + action));
                }
            }
            Fill(shortcutNavigationHelp,
                ("Links slepen", "draaien om het aangeklikte punt"),
                ("Rechts slepen / Alt + links slepen", "rondkijken"),
                ("Middelste knop / Shift + links slepen", "verschuiven"),
                ("Wiel", "zoomen naar de aanwijzer"),
                ("Klik", "selecteren · Ctrl + klik voegt toe of haalt weg"),
                ("Rechtsklik", "contextmenu"),
                ("W A S D", "lopen · Shift = sneller"),
                ("Home / dubbelklik middelste knop", "alles in beeld"),
                ("Spatie", "selectie verbergen of terugzetten · Shift + Spatie = alles tonen"),
                ("I", "isoleren"),
                ("M", "meten"),
                ("O", "orthografisch / perspectief"),
                ("Ctrl + Z / Ctrl + Shift + Z", "ongedaan maken / opnieuw"),
                ("Ctrl + O / Ctrl + S", "openen / opslaan"),
                ("F1", "deze hulp · Ctrl + Shift + F1 = diagnose"));
            Fill(shortcutSectionHelp,
                ("C", "doorsnede plaatsen of annuleren"),
                ("Shift + klik op een vlak", "doorsnede op dat vlak"),
                ("Greep slepen", "doorsnede verschuiven"),
                ("Dubbelklik greep", "doorsnede omdraaien"),
                ("1 – 6", "doorsnede selecteren"),
                ("↑ ↓ / [ ] / Ctrl + wiel", "geselecteerde doorsnede verschuiven"),
                ("Delete", "geselecteerde doorsnede verwijderen"));
        }

        private void ToggleShortcutHelp_Click(object sender, RoutedEventArgs e)
        {
            SetShortcutHelpVisible(shortcutHelpPanel.Visibility != Visibility.Visible);
        }

        private void CloseShortcutHelp_Click(object sender, RoutedEventArgs e)
        {
            SetShortcutHelpVisible(false);
        }

        /// <summary>
        /// When the panel is shown, the currently focused element is saved. When it is hidden,
        /// focus is moved only if it was inside the panel, so it is not left on an element that has
        /// just been collapsed. The saved element gets focus back if it is still visible and
        /// enabled; otherwise the viewer does. A missing panel makes this a no-op.
        /// </summary>
        private void SetShortcutHelpVisible(bool visible)
        {
            if (shortcutHelpPanel == null)
            {
                return;
            }
            if (visible)
            {
                _focusBeforeShortcutHelp = Keyboard.FocusedElement;
                shortcutHelpPanel.Visibility = Visibility.Visible;
                return;
            }

            // This must be checked before collapsing the panel, while the focused element still
            // sits inside the panel.
            var helpHadFocus = IsDescendantOf(Keyboard.FocusedElement as DependencyObject, shortcutHelpPanel);
            shortcutHelpPanel.Visibility = Visibility.Collapsed;
            if (helpHadFocus && _focusBeforeShortcutHelp is UIElement element &&
                element.IsVisible && element.IsEnabled)
            {
                element.Focus();
            }
            else if (helpHadFocus)
            {
                native?.Focus();
            }
            // The saved element is dropped on every close, so a later close cannot restore a stale
            // focus target.
            _focusBeforeShortcutHelp = null;
        }

        /// <summary>
        /// Opens the review menu for a right-click in the viewer. No menu opens when no model is
        /// loaded. When the click hit an element, that element becomes the only selection before
        /// the menu is built. Because of this, menu commands act on it, and state read while
        /// building, such as SelectionHasUserColor, reflects the new selection.
        /// </summary>
        private void OnNativeReviewContextRequested(NativeViewer.ReviewContextHit hit)
        {
            if (native is null || native.ModelCount == 0)
            {
                return;
            }
            if (hit.Element is { } key)
            {
                native.ReplaceSelection(key);
                CloseProperties();
            }
            var menu = BuildNativeReviewContextMenu(hit);
            OpenNativeReviewContextMenu(menu);
        }

        /// <summary>
        /// Only one review menu is open at a time: any earlier one is closed before the new one
        /// becomes _activeReviewMenu.
        /// </summary>
        private void OpenNativeReviewContextMenu(ContextMenu menu)
        {
            if (_activeReviewMenu?.IsOpen == true)
            {
                _activeReviewMenu.IsOpen = false;
            }
            _activeReviewMenu = menu;
            // Keys pressed inside the open menu arrive here. Escape closes the menu. Open, Save,
            // Help and Diagnostics close it and then run, while every other key stays with the
            // menu. These four still resolve when focus is on a menu item, because ResolveShortcut
            // checks them before it looks at focus.
            menu.PreviewKeyDown += delegate (object _, KeyEventArgs e)
            {
                var mappedKey = e.Key == Key.System ? e.SystemKey : e.Key;
                if (mappedKey == Key.Escape)
                {
                    // The reference check keeps a closing earlier menu from clearing the field
                    // after it already points to a newer menu.
                    if (ReferenceEquals(_activeReviewMenu, menu))
                    {
                        _activeReviewMenu = null;
                    }
                    menu.IsOpen = false;
                    e.Handled = true;
                    return;
                }

                // Algemene sneltoetsen sluiten het menu en worden daarna via de
                // dispatcher uitgevoerd.
                var action = ResolveShortcut(mappedKey, Keyboard.Modifiers, e.OriginalSource as DependencyObject);
                if (action is ShortcutAction.Open or ShortcutAction.Save or
                    ShortcutAction.Help or ShortcutAction.Diagnostics)
                {
                    if (ReferenceEquals(_activeReviewMenu, menu))
                    {
                        _activeReviewMenu = null;
                    }
                    menu.IsOpen = false;
                    e.Handled = true;
                    // The action is queued on the dispatcher, so it runs after this key handler
                    // has returned and the close has been processed, not inside the menu's key
                    // handling.
                    Dispatcher.BeginInvoke(new Action(() => ExecuteShortcut(action)));
                }
            };
            // Runs however the menu closes: by a command, by Escape, or by clicking elsewhere. It
            // returns keyboard focus to the viewer.
            menu.Closed += delegate
            {
                if (ReferenceEquals(_activeReviewMenu, menu))
                {
                    _activeReviewMenu = null;
                }
                native?.Focus();
            };

            // Plaats het menu op de actuele cursorpositie wanneer die binnen de viewer ligt.
            if (menu.Placement == PlacementMode.MousePoint && native is not null &&
                GetCursorPos(out var screen))
            {
                var cursor = native.PointFromScreen(new Point(screen.X, screen.Y));
                // Only a point inside the viewer's bounds is used. For example, viewer point (120,
                // 80) becomes offsets 120 and 80 from the viewer's top-left corner. A point
                // outside the viewer keeps the MousePoint placement.
                if (cursor.X >= 0 && cursor.Y >= 0 &&
                    cursor.X <= native.ActualWidth && cursor.Y <= native.ActualHeight)
                {
                    menu.Placement = PlacementMode.Relative;
                    menu.PlacementTarget = native;
                    menu.HorizontalOffset = cursor.X;
                    menu.VerticalOffset = cursor.Y;
                }
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Clears the field before closing, so the Closed handler's reference check already sees
        /// that the menu is no longer active.
        /// </summary>
        private void CloseActiveReviewMenu()
        {
            var menu = _activeReviewMenu;
            _activeReviewMenu = null;
            if (menu != null)
            {
                menu.IsOpen = false;
            }
        }

        /// <summary>
        /// Builds, but does not open, the menu for a context hit. It throws when there is no native
        /// viewer; the only caller in this file has already checked for that. Tag holds the hit
        /// element, which is null for a click on empty space.
        /// </summary>
        private ContextMenu BuildNativeReviewContextMenu(NativeViewer.ReviewContextHit hit)
        {
            var viewer = native ?? throw new InvalidOperationException("Native viewer is niet beschikbaar.");
            var menu = new ContextMenu
            {
                PlacementTarget = native,
                Placement = PlacementMode.MousePoint,
                Tag = hit.Element,
                Background = Br("#fffdf9"),
                Foreground = Br("#202a35"),
                BorderBrush = Br("#d7d3ca"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6),
                MinWidth = 210,
                HasDropShadow = true,
            };

            // A click on empty space gets only the view-wide items: fit, show all, colours and
            // transparency.
            if (hit.Element is null)
            {
                AddMenuItem(menu, "In beeld", "", ReviewCommand.Fit, true, null);
                AddMenuItem(menu, "Alles tonen", "", ReviewCommand.ShowAll, true, null);
                AddMenuItem(menu, "Kleuren", "", ReviewCommand.OpenColors, true, null);
                AddTransparencyMenu(menu, false);
                return menu;
            }

            AddMenuItem(menu, "Eigenschappen", "", ReviewCommand.ShowProperties, true, hit);
            AddMenuItem(menu, "Isoleer", "", ReviewCommand.ToggleIsolate, true, hit);
            AddMenuItem(menu, "Verberg", "", ReviewCommand.HideSelection, true, hit);
            AddSelectSimilarMenu(menu, hit.Element.Value);
            AddUserColorMenu(menu);
            AddTransparencyMenu(menu, true);
            menu.Items.Add(new Separator { Margin = new Thickness(4, 3, 4, 3) });
            // The fifth argument comes from CanActivateSection for the hit, rather than true as
            // for the items around it.
            AddMenuItem(menu, "Snijvlak hier", "", ReviewCommand.SectionAtContextFace, viewer.CanActivateSection(hit), hit);
            AddMenuItem(menu, "Doorsnedebox om selectie", "", ReviewCommand.SectionBoxAroundSelection, true, hit);
            AddMenuItem(menu, "Meten", "", ReviewCommand.ToggleMeasure, true, hit);
            AddMenuItem(menu, "Opmerking", "", ReviewCommand.AddComment, false, hit);
            // Items[^1] is the item that AddMenuItem has just appended, so the tooltip lands on
            // the comment entry.
            if (menu.Items[^1] is MenuItem noteItem)
            {
                noteItem.ToolTip = "Opmerkingen worden in de geparkeerde BCF-ring toegevoegd";
            }
            return menu;
        }

        private void AddSelectSimilarMenu(ContextMenu menu, NativeViewer.ElementKey key)
        {
            var submenu = new MenuItem
            {
                Header = "Selecteer gelijke",
                Tag = SelectSimilarMenuTag,
                Padding = new Thickness(8, 6, 18, 6),
            };
            foreach (var item in BuildSelectSimilarItems(key))
            {
                submenu.Items.Add(item);
            }
            menu.Items.Add(submenu);
        }

        /// <summary>
        /// Builds up to three "select similar" entries. An entry is skipped when its value is null
        /// or blank, for example when GetElementInfo returns null or has no type. The model entry
        /// falls back to "dit model" when the model's slot isn't in _modelPanelModels, so it is
        /// always present.
        /// </summary>
        private IReadOnlyList<MenuItem> BuildSelectSimilarItems(NativeViewer.ElementKey key)
        {
            var info = native.GetElementInfo(key);
            var modelName = _modelPanelModels.FirstOrDefault(m => m.ModelSlot == key.ModelSlot)?.Name
                            ?? "dit model";
            var items = new List<MenuItem>(capacity: 3);
            Add("Zelfde type", info?.Type, NativeViewer.SimilarScope.SameType);
            Add("Zelfde categorie", info?.Category, NativeViewer.SimilarScope.SameCategory);
            Add("Zelfde model", modelName, NativeViewer.SimilarScope.SameModel);
            return items;

            void Add(string label, string? value, NativeViewer.SimilarScope scope)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }
                var item = new MenuItem
                {
                    Header = label,
                    Tag = scope,
                    ToolTip = value,
                    Padding = new Thickness(8, 5, 18, 5),
                };
                // The label is passed lower-cased, for example "zelfde type", and the value
                // appears as the tooltip.
                item.Click += delegate { SelectSimilar(key, scope, label.ToLowerInvariant()); };
                items.Add(item);
            }
        }

        private void AddUserColorMenu(ContextMenu menu)
        {
            var submenu = new MenuItem
            {
                Header = "Kleur geven",
                Tag = UserColorMenuTag,
                Padding = new Thickness(8, 6, 18, 6),
            };
            foreach (var item in BuildUserColorItems())
            {
                submenu.Items.Add(item);
            }
            menu.Items.Add(submenu);
        }

        /// <summary>
        /// Builds the colour submenu: one entry per palette colour, then a separator, a reset entry
        /// and a clear-all entry. That adds up to palette length plus three items, which matches
        /// the capacity.
        /// </summary>
        private IReadOnlyList<Control> BuildUserColorItems()
        {
            var items = new List<Control>(UserColorPalette.Length + 3);
            foreach (var (name, hex) in UserColorPalette)
            {
                // The return value is not checked. Each click handler uses the colour captured
                // here when the menu was built.
                TryParseSectionColor(hex, out var color);
                var item = new MenuItem
                {
                    Header = name,
                    Tag = hex,
                    Padding = new Thickness(8, 4, 18, 4),
                    Icon = new Border
                    {
                        Width = 14,
                        Height = 14,
                        CornerRadius = new CornerRadius(3),
                        Background = Br(hex),
                        BorderBrush = Br("#9aa5b1"),
                        BorderThickness = new Thickness(1),
                    },
                };
                item.Click += delegate { ApplyUserColor(color, name.ToLowerInvariant()); };
                items.Add(item);
            }
            items.Add(new Separator { Margin = new Thickness(4, 3, 4, 3) });
            // Enabled only if the selection had its own colour when the menu was built.
            // ShowOnDisabled lets the tooltip explain why the entry is greyed out.
            var reset = new MenuItem
            {
                Header = "Kleur terugzetten",
                Tag = "reset",
                IsEnabled = native!.SelectionHasUserColor,
                // Uitgeschakeld maar zichtbaar, met uitleg in de tooltip.
                Padding = new Thickness(8, 4, 18, 4),
                ToolTip = native.SelectionHasUserColor
                    ? null
                    : "De selectie heeft geen eigen kleur",
            };
            ToolTipService.SetShowOnDisabled(reset, true);
            // A null colour resets the selection's own colour. The empty name is never shown,
            // because ApplyUserColor uses the reset message for null.
            reset.Click += delegate { ApplyUserColor(null, ""); };
            items.Add(reset);

            // The header includes the current count, for example "Alle eigen kleuren wissen (12)".
            // With no own colours the count is left out and the entry is disabled.
            var clear = new MenuItem
            {
                Header = native.UserColoredCount > 0
                    ? $"Alle eigen kleuren wissen ({native.UserColoredCount:N0})"
                    : "Alle eigen kleuren wissen",
                Tag = "clear",
                IsEnabled = native.UserColoredCount > 0,
                Padding = new Thickness(8, 4, 18, 4),
                ToolTip = native.UserColoredCount > 0
                    ? null
                    : "Er zijn geen eigen kleuren gegeven",
            };
            ToolTipService.SetShowOnDisabled(clear, true);
            clear.Click += delegate
            {
                var n = native!.ClearUserColors();
                if (modeHint != null)
                {
                    // The count returned by ClearUserColors picks singular or plural. Zero gives
                    // "0 eigen kleuren gewist".
                    modeHint.Text = n == 1 ? "1 eigen kleur gewist" : $"{n:N0} eigen kleuren gewist";
                }
                native.Focus();
            };
            items.Add(clear);
            return items;
        }

        /// <summary>
        /// Applies a colour to the selection, or resets it when color is null, and reports how many
        /// elements changed. For example, n = 3 with a colour gives "3 elementen … gemaakt", and n
        /// = 1 with null gives "Kleur van 1 element teruggezet". Focus goes back to the viewer
        /// afterwards.
        /// </summary>
        private void ApplyUserColor(Vector3? color, string colorName)
        {
            var n = native!.SetSelectionUserColor(color);
            if (modeHint != null)
            {
                modeHint.Text = !color.HasValue
                    ? (n == 1 ? "Kleur van 1 element teruggezet" : $"Kleur van {n:N0} elementen teruggezet")
                    : (n == 1 ? $"1 element {colorName} gemaakt" : $"{n:N0} elementen {colorName} gemaakt");
            }
            native.Focus();
        }
    }
}
