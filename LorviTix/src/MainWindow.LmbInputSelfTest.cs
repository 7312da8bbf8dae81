/*
 * Drives an end-to-end pointer and keyboard check of the native viewer by moving the real system
 * cursor, sending OS-level left clicks and raising WPF key events. Across a fixed sequence of
 * sleeps it checks section placement, grip selection, grip dragging, click-through selection, a
 * plane drag, a camera orbit, delete with undo, then element selection with Space hide/restore and
 * undo/redo. Each step records a boolean, and later steps depend on the state that earlier ones
 * leave behind. Every result goes into one JSON object, which is written to the output directory
 * before the application shuts down. A separate helper polls the viewer's diagnostics until a GPU
 * state upload is counted.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Xbim.Common;
using Xbim.Ifc;

namespace LorviTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the whole check once and ends by shutting down the application. The JSON log is built
    /// up as it goes, so a thrown exception still leaves every result recorded before it. Most
    /// steps are followed by a fixed delay so that rendering and input handling can settle before
    /// the viewer state is read.
    /// </summary>
    private async Task RunLmbInputTestAsync(string spec)
    {
        // The spec is split at its last '|'. For example, "a.ifc|D:\out" gives source "a.ifc" and
        // output directory "D:\out". Without a '|', the whole spec is the source and the default
        // directory is used.
        var separator = spec.LastIndexOf('|');
        var source = separator >= 0 ? spec[..separator] : spec;
        var outputDir = separator >= 0 ? spec[(separator + 1)..] : @"C:\temp\lmb-input";
        Directory.CreateDirectory(outputDir);
        var log = new JsonObject { ["source"] = source };
        // Hides the web view and shows the native viewer, so that the OS clicks land on the native
        // surface.
        web.Visibility = Visibility.Collapsed;
        native.Visibility = Visibility.Visible;
        statusText.Visibility = Visibility.Collapsed;
        WindowState = WindowState.Normal;
        // The window is kept 40 units from the work-area edges on both sides. With a 1920-wide
        // work area, the width becomes min(1500, 1840) = 1500. Topmost keeps other windows from
        // taking the synthetic clicks, and the finally block resets it.
        Width = Math.Min(1500, SystemParameters.WorkArea.Width - 80);
        Height = Math.Min(920, SystemParameters.WorkArea.Height - 80);
        Left = SystemParameters.WorkArea.Left + 40;
        Top = SystemParameters.WorkArea.Top + 40;
        Topmost = true;
        try
        {
            await LoadNativeSourcesAsync(new[] { source }, true);
            // Waits until the runtime session covers the total number of models across all loaded
            // native sources.
            await WaitForRuntimeSessionAsync(_nativeSources.Sum(item => item.Models.Count), true);
            native.FitView();
            UpdateLayout();
            await Task.Delay(500);
            Activate();
            native.Focus();
            UpdateLayout();
            await Task.Delay(150);

            // The review hit is only recorded here. It later decides whether a created section
            // counts as started on a face.
            var reviewHitFound = native.TryFindReviewContextHit(out _);
            // Finds a screen point over a pickable element, together with its viewport coordinates
            // and the element expected to be selected there.
            var pointFound = native.TryFindPickableInputPoint(
                out var viewport,
                out var screen,
                out var expected);
            var sectionPlacementArmed = false;
            if (pointFound)
            {
                // Raises the toolbar button's Click as a routed event. Placement counts as armed
                // only when placement mode is on and no section exists yet.
                btnTbSection.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                sectionPlacementArmed = native.SectionPlacementActive && !native.SectionActive;
                // SetCursorPos works in screen pixels, so coordinates are rounded. A failed move
                // throws with the Win32 error code and ends the run through the catch block.
                if (!SetCursorPos((int)Math.Round(screen.X), (int)Math.Round(screen.Y)))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Cursor kon niet naar het doorsnedevlak worden verplaatst.");
                await Task.Delay(100);
                mouse_event(MouseEventLeftDown, 0, 0, 0, UIntPtr.Zero);
                await Task.Delay(70);
                mouse_event(MouseEventLeftUp, 0, 0, 0, UIntPtr.Zero);
                await Task.Delay(350);
            }
            // Passes only if the single left click both ended placement mode and produced an
            // active section.
            var toolbarThenLmbSection = pointFound
                                         && sectionPlacementArmed
                                         && !native.SectionPlacementActive
                                         && native.SectionActive;
            var sectionStartedOnFace = reviewHitFound && toolbarThenLmbSection;
            // Read right after the placement click: that click must not select an element or open
            // the properties panel.
            var sectionClickDidNotSelect = native.SelectionCount == 0 && propPanel.Visibility != Visibility.Visible;
            var sectionBeforeClick = native.SectionActive;
            // Key events are raised directly on the viewer rather than typed through the OS, so
            // they need this window's presentation source.
            var presentationSource = PresentationSource.FromVisual(this)
                                         ?? throw new InvalidOperationException(
                                             "Geen WPF PresentationSource voor de doorsnedetoetsen.");

            // Builds a key event with the current tick count, routed as the given event. Esc and
            // Space use the preview event. Delete uses the bubbling KeyDown event.
            KeyEventArgs CreateKeyEvent(Key key, RoutedEvent routedEvent) =>
                new KeyEventArgs(Keyboard.PrimaryDevice, presentationSource, Environment.TickCount, key)
                {
                    RoutedEvent = routedEvent
                };

            native.RaiseEvent(CreateKeyEvent(Key.Escape, Keyboard.PreviewKeyDownEvent));
            await Task.Delay(120);
            // After Esc, the section must stay active while its grip is no longer selected.
            var sectionEscapeReleased = native.SectionActive && !native.HasSelectedSection;

            // Bewijs dat LMB na Esc een bestaande doorsnedegreep opnieuw
            // kan oppakken en slepen.
            var sectionSelectedByInput = false;
            var sectionDraggedByInput = false;
            var sectionDragControlled = false;
            var sectionDragUsableScale = false;
            var sectionGripUnderCursor = false;
            var sectionClickThroughPointFound = false;
            var sectionClickThroughSelected = false;
            var sectionClickThroughClearedFocus = false;
            var sectionOrbitGestureActive = false;
            var sectionOrbitMoved = false;
            var sectionOrbitKeptPlane = false;
            var sectionPlaneDraggedFromPlane = false;
            var sectionReselectedForDelete = false;
            var sectionDeleteHandled = false;
            var sectionDeletedByKey = false;
            var sectionDeleteUndone = false;
            var sectionActiveAfterDrag = false;
            // NaN and positive infinity are "not measured" markers. They make the later
            // comparisons fail and are logged as null or -1.
            var sectionAfterDrag = float.NaN;
            var sectionDragRatio = 0.0f;
            var sectionGripCursorError = double.PositiveInfinity;
            var sectionScreenshot = Path.Combine(outputDir, "lmb-section-drag.png");
            var sectionWindowScreenshot = Path.Combine(outputDir, "lmb-section-window.png");
            // Looks for a grip on screen with a start point, an end point and the expected plane
            // positions. The same 70.0 argument is passed at every lookup.
            var sectionGestureFound = native.TryFindSectionGripInputGesture(
                out var sectionGesture,
                70.0);
            if (sectionGestureFound)
            {
                if (!SetCursorPos((int)Math.Round(sectionGesture.ScreenStart.X),
                                  (int)Math.Round(sectionGesture.ScreenStart.Y)))
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                                             "Cursor kon niet naar de doorsnedegreep worden verplaatst.");
                await Task.Delay(120);
                mouse_event(MouseEventLeftDown, 0, 0, 0, UIntPtr.Zero);
                await Task.Delay(70);
                mouse_event(MouseEventLeftUp, 0, 0, 0, UIntPtr.Zero);
                // The long wait lets the selection click settle before checking that it selected
                // the grip's face.
                await Task.Delay(1000);
                sectionSelectedByInput = native.IsSectionFaceSelected(sectionGesture.Face);

                // The gesture is looked up again after selection and replaces the first one, so
                // the drag uses freshly computed coordinates. If this lookup fails, the drag is
                // skipped, the measurements below use the first gesture, and the run later throws.
                sectionGestureFound = native.TryFindSectionGripInputGesture(
                    out var regrabGesture,
                    70.0);
                if (sectionGestureFound)
                {
                    sectionGesture = regrabGesture;
                    if (!SetCursorPos((int)Math.Round(sectionGesture.ScreenStart.X),
                                      (int)Math.Round(sectionGesture.ScreenStart.Y)))
                        throw new Win32Exception(Marshal.GetLastWin32Error(),
                                                 "Cursor kon niet naar de doorsnedegreep worden verplaatst.");
                    await Task.Delay(120);
                    mouse_event(MouseEventLeftDown, 0, 0, 0, UIntPtr.Zero);
                    await Task.Delay(70);

                    // Niet rechtstreeks naar de klikcoördinaat springen.
                    // De captureprioriteit en live positie moeten door
                    // meerdere WPF-move-events meereizen; anders kan de
                    // release nog juist, maar niet door deze handler lopen.
                    const int dragSteps = 6;
                    // Interpolates linearly in six steps that end exactly on ScreenEnd. For a
                    // start of (100,200) and an end of (160,260), step 1 is at (110,210) and step
                    // 6 is at (160,260).
                    for (var step = 1; step <= dragSteps; step++)
                    {
                        var progress = step / (double)dragSteps;
                        var intermediateX = (int)Math.Round(sectionGesture.ScreenStart.X
                                                            + (sectionGesture.ScreenEnd.X
                                                               - sectionGesture.ScreenStart.X) * progress);
                        var intermediateY = (int)Math.Round(sectionGesture.ScreenStart.Y
                                                            + (sectionGesture.ScreenEnd.Y
                                                               - sectionGesture.ScreenStart.Y) * progress);
                        SetCursorPos(intermediateX, intermediateY);
                        await Task.Delay(30);
                    }
                    await Task.Delay(60);
                    // Sampled while the button is still down. This is the distance between the
                    // grip's live viewport point and the intended end point. It stays infinite if
                    // the grip cannot be located.
                    if (native.TryGetSectionGripViewportPoint(sectionGesture.Face, out var actualGripViewport))
                        sectionGripCursorError = (actualGripViewport - sectionGesture.ViewportEnd).Length;
                    mouse_event(MouseEventLeftUp, 0, 0, 0, UIntPtr.Zero);
                    await Task.Delay(250);
                }

                // travel is how far the plane moved along its axis. The span is floored at 0.001
                // so a zero span cannot divide by zero. A NaN position makes the ratio NaN, which
                // is logged as -1.
                sectionAfterDrag = native.GetSectionFacePosition(sectionGesture.Face);
                var travel = Math.Abs(sectionAfterDrag - sectionGesture.StartPosition);
                sectionDragRatio = travel / Math.Max(0.001f, sectionGesture.TravelSpan);
                sectionDraggedByInput = float.IsFinite(sectionAfterDrag) && travel > 0.001f;
                // The drag counts as usable scale when it moved between 0.2% and 100% of the whole
                // span.
                sectionDragUsableScale = sectionDragRatio >= 0.002f && sectionDragRatio <= 1.0f;
                var expectedMove = Math.Abs(sectionGesture.ExpectedEndPosition - sectionGesture.StartPosition);
                // The tolerance is the larger of 0.2% of the span and 8% of the expected move. For
                // a span of 10, a start of 2 and an expected end of 3.2, the tolerance is
                // max(0.02, 0.096) = 0.096. An actual end of 3.0 misses by 0.2 and fails.
                var tolerance = Math.Max(sectionGesture.TravelSpan * 0.002f, expectedMove * 0.08f);
                sectionDragControlled = Math.Abs(sectionAfterDrag - sectionGesture.ExpectedEndPosition) <= tolerance;
                // The grip counts as having followed the cursor when it lies within 3 viewport
                // units of the drag end point.
                sectionGripUnderCursor = sectionGripCursorError <= 3.0;
                sectionActiveAfterDrag = native.SectionActive;
                // Requests a viewer capture to the file, then wakes the viewer and waits so the
                // capture can be taken.
                native.RequestCapture(sectionScreenshot);
                native.Wake(true);
                await Task.Delay(250);
                UpdateLayout();
                // The window bitmap is sized in device pixels. At 150% scaling, a 1500-wide window
                // becomes 2250 pixels at 144 DPI. Max(1, …) keeps both dimensions positive, as
                // RenderTargetBitmap requires.
                var windowDpi = VisualTreeHelper.GetDpi(this);
                var windowBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    Math.Max(1, (int)(ActualWidth * windowDpi.DpiScaleX)),
                    Math.Max(1, (int)(ActualHeight * windowDpi.DpiScaleY)),
                    96.0 * windowDpi.DpiScaleX,
                    96.0 * windowDpi.DpiScaleY,
                    System.Windows.Media.PixelFormats.Pbgra32);
                windowBitmap.Render(this);
                var windowEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                windowEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(windowBitmap));
                // Only this window capture is checked for existence in the final verdict.
                using (var windowFile = File.Create(sectionWindowScreenshot))
                    windowEncoder.Save(windowFile);

                // Finds a screen point on the section where an element lies behind the plane, and
                // returns that element so the check can confirm it was not picked.
                sectionClickThroughPointFound = native.TryFindSectionClickThroughInputPoint(
                    out _,
                    out var sectionCanvasScreen,
                    out var sectionCanvasElement);
                if (sectionClickThroughPointFound)
                {
                    // Esc first drops the grip selection left over from the drag, so the next
                    // click starts from a cleared focus.
                    native.RaiseEvent(CreateKeyEvent(
                        Key.Escape,
                        Keyboard.PreviewKeyDownEvent));
                    await Task.Delay(120);
                    SetCursorPos((int)Math.Round(sectionCanvasScreen.X),
                                 (int)Math.Round(sectionCanvasScreen.Y));
                    await Task.Delay(120);
                    mouse_event(MouseEventLeftDown, 0, 0, 0, UIntPtr.Zero);
                    await Task.Delay(70);
                    mouse_event(MouseEventLeftUp, 0, 0, 0, UIntPtr.Zero);
                    await Task.Delay(1000);
                    // The click must select the section face instead of the element behind it,
                    // keep the section, and leave the properties panel closed.
                    sectionClickThroughSelected = native.IsSectionFaceSelected(sectionGesture.Face)
                                                  && !native.IsElementSelected(sectionCanvasElement)
                                                  && native.SectionActive
                                                  && propPanel.Visibility != Visibility.Visible;

                    // Presses again at the same cursor position and drags 40 units straight down
                    // in six steps. This passes only if the plane moved by more than 0.001 while
                    // the camera eye and yaw stayed unchanged.
                    var cameraBeforePlaneDrag = native.GetCameraInputState();
                    var sectionBeforePlaneDrag = native.GetSectionFacePosition(sectionGesture.Face);
                    mouse_event(MouseEventLeftDown, 0, 0, 0, UIntPtr.Zero);
                    await Task.Delay(70);
                    for (var step = 1; step <= 6; step++)
                    {
                        SetCursorPos((int)Math.Round(sectionCanvasScreen.X),
                                     (int)Math.Round(sectionCanvasScreen.Y + 40.0 * step / 6.0));
                        await Task.Delay(30);
                    }
                    mouse_event(MouseEventLeftUp, 0, 0, 0, UIntPtr.Zero);
                    await Task.Delay(250);
                    var cameraAfterPlaneDrag = native.GetCameraInputState();
                    sectionPlaneDraggedFromPlane = native.SectionActive
                                                    && Math.Abs(native.GetSectionFacePosition(sectionGesture.Face)
                                                                - sectionBeforePlaneDrag) > 0.001f
                                                    && (cameraAfterPlaneDrag.Eye - cameraBeforePlaneDrag.Eye).Length < 0.001f
                                                    && Math.Abs(cameraAfterPlaneDrag.Yaw - cameraBeforePlaneDrag.Yaw) < 0.000001f;

                    // Esc must now clear the face selection. Both the orbit check and the delete
                    // check depend on this result.
                    native.RaiseEvent(CreateKeyEvent(
                        Key.Escape,
                        Keyboard.PreviewKeyDownEvent));
                    await Task.Delay(120);
                    sectionClickThroughClearedFocus = !native.IsSectionFaceSelected(
                        sectionGesture.Face);

                    // Dit tweede klik-op-lege-viewport-proef gebeurt bewust
                    // nog vóór de doorsnede gewist wordt. Tijdens zo'n
                    // actieve referentiedoorsnede moet een sleep op de
                    // viewport de camera bewegen en de doorsnede
                    // ongemoeid laten.
                    SetCursorPos((int)Math.Round(sectionCanvasScreen.X),
                                 (int)Math.Round(sectionCanvasScreen.Y));
                    await Task.Delay(120);
                    // The camera and plane are recorded before pressing. Gesture activity is read
                    // after the press and before any movement.
                    var cameraBeforeSectionOrbit = native.GetCameraInputState();
                    var sectionPositionBeforeOrbit = native.GetSectionFacePosition(sectionGesture.Face);
                    mouse_event(MouseEventLeftDown, 0, 0, 0, UIntPtr.Zero);
                    await Task.Delay(70);
                    sectionOrbitGestureActive = native.IsCameraGestureActive;
                    // Drags 60 units right and 40 down in six steps, so both yaw and pitch have a
                    // chance to change.
                    for (var step = 1; step <= 6; step++)
                    {
                        SetCursorPos((int)Math.Round(sectionCanvasScreen.X + 60.0 * step / 6.0),
                                     (int)Math.Round(sectionCanvasScreen.Y + 40.0 * step / 6.0));
                        await Task.Delay(30);
                    }
                    mouse_event(MouseEventLeftUp, 0, 0, 0, UIntPtr.Zero);
                    await Task.Delay(250);
                    var cameraAfterSectionOrbit = native.GetCameraInputState();
                    // Any change in eye, yaw or pitch counts as an orbit. The plane must stay
                    // within 0.0001, which is stricter than the 0.001 used for the plane drag.
                    sectionOrbitMoved = (cameraAfterSectionOrbit.Eye - cameraBeforeSectionOrbit.Eye).Length > 0.001f
                                        || Math.Abs(cameraAfterSectionOrbit.Yaw - cameraBeforeSectionOrbit.Yaw) > 0.00001f
                                        || Math.Abs(cameraAfterSectionOrbit.Pitch - cameraBeforeSectionOrbit.Pitch) > 0.00001f;
                    sectionOrbitKeptPlane = native.SectionActive
                                            && Math.Abs(native.GetSectionFacePosition(sectionGesture.Face)
                                                        - sectionPositionBeforeOrbit) < 0.0001f;
                }
                // Closes the properties panel, but only when focus was cleared.
                if (sectionClickThroughClearedFocus)
                    CloseProperties();

                // Nadat de achtergrondklik de doorsnede ongewijzigd heeft
                // gelaten, moet dezelfde LMB-pointer nog steeds de greep
                // raken.
                await Task.Delay(120);
                // Because of short-circuiting, the grip is only looked up again when the Esc check
                // passed.
                if (sectionClickThroughClearedFocus
                    && native.TryFindSectionGripInputGesture(
                        out var deleteGesture,
                        70.0))
                {
                    SetCursorPos((int)Math.Round(deleteGesture.ScreenStart.X),
                                 (int)Math.Round(deleteGesture.ScreenStart.Y));
                    await Task.Delay(220);
                    mouse_event(MouseEventLeftDown, 0, 0, 0, UIntPtr.Zero);
                    await Task.Delay(60);
                    mouse_event(MouseEventLeftUp, 0, 0, 0, UIntPtr.Zero);
                    await Task.Delay(400);
                    sectionReselectedForDelete =
                        native.IsSectionFaceSelected(deleteGesture.Face);

                    if (sectionReselectedForDelete)
                    {
                        // The delete check expects the plane count to drop by exactly one. The
                        // undo check expects the count to return to this value with a section
                        // still active.
                        var countBeforeDelete = native.SectionPlaneCount;
                        var deleteEvent = CreateKeyEvent(
                            Key.Delete,
                            Keyboard.KeyDownEvent);
                        native.RaiseEvent(deleteEvent);
                        await Task.Delay(150);
                        // Handled is read back from the same event object the viewer processed.
                        sectionDeleteHandled = deleteEvent.Handled;
                        sectionDeletedByKey = native.SectionPlaneCount == countBeforeDelete - 1;

                        // Passing false is what this run checks as an undo of the delete.
                        SendHistoryShortcut(false);
                        await Task.Delay(220);
                        sectionDeleteUndone = native.SectionActive
                                              && native.SectionPlaneCount == countBeforeDelete;
                    }
                }
            }

            // Removes any remaining sections so the element checks below run without a section in
            // the way.
            if (native.SectionActive)
                native.ClearAllSections();

            // The point is found again because the orbit and plane drags may have moved the
            // camera, which would make the earlier screen coordinates stale.
            pointFound = native.TryFindPickableInputPoint(
                out viewport,
                out screen,
                out expected);
            log["pointFound"] = pointFound;
            log["reviewHitFound"] = reviewHitFound;
            log["sectionPlacementArmed"] = sectionPlacementArmed;
            log["toolbarThenLmbSection"] = toolbarThenLmbSection;
            log["sectionClickDidNotSelect"] = sectionClickDidNotSelect;
            log["sectionStartedOnFace"] = sectionStartedOnFace;
            log["sectionBeforeClick"] = sectionBeforeClick;
            log["sectionEscapeReleased"] = sectionEscapeReleased;
            log["sectionGestureFound"] = sectionGestureFound;
            log["sectionSelectedByInput"] = sectionSelectedByInput;
            log["sectionDraggedByInput"] = sectionDraggedByInput;
            log["sectionDragControlled"] = sectionDragControlled;
            log["sectionDragUsableScale"] = sectionDragUsableScale;
            // Rounded to six decimals. A non-finite ratio is logged as -1 so the JSON stays
            // numeric.
            log["sectionDragRatio"] = float.IsFinite(sectionDragRatio) ? Math.Round(sectionDragRatio, 6) : -1;
            log["sectionGripUnderCursor"] = sectionGripUnderCursor;
            log["sectionGripCursorErrorDip"] =
                double.IsFinite(sectionGripCursorError) ? Math.Round(sectionGripCursorError, 3) : -1;
            log["sectionClickThroughPointFound"] = sectionClickThroughPointFound;
            log["sectionClickThroughSelected"] = sectionClickThroughSelected;
            log["sectionClickThroughClearedFocus"] = sectionClickThroughClearedFocus;
            log["sectionOrbitGestureActive"] = sectionOrbitGestureActive;
            log["sectionOrbitMoved"] = sectionOrbitMoved;
            log["sectionOrbitKeptPlane"] = sectionOrbitKeptPlane;
            log["sectionPlaneDraggedFromPlane"] = sectionPlaneDraggedFromPlane;
            log["sectionReselectedForDelete"] = sectionReselectedForDelete;
            log["sectionDeleteHandled"] = sectionDeleteHandled;
            log["sectionDeletedByKey"] = sectionDeletedByKey;
            log["sectionDeleteUndone"] = sectionDeleteUndone;
            // The gesture fields are logged before the guard below throws, so a failing run still
            // records them.
            log["sectionFace"] = sectionGesture.Face;
            log["sectionStartPosition"] = sectionGesture.StartPosition;
            log["sectionAfterDrag"] = float.IsFinite(sectionAfterDrag) ? (JsonNode)sectionAfterDrag : null;
            log["sectionExpectedEndPosition"] = sectionGesture.ExpectedEndPosition;
            log["sectionTravelSpan"] = sectionGesture.TravelSpan;
            log["sectionActiveAfterDrag"] = sectionActiveAfterDrag;
            log["sectionScreenshot"] = sectionScreenshot;
            log["sectionWindowScreenshot"] = sectionWindowScreenshot;
            // Missing a pickable point, a face-started section or a grip gesture aborts the run
            // here. The catch block then marks it as failed.
            if (!pointFound || !sectionStartedOnFace || !sectionGestureFound)
                throw new InvalidOperationException("Geen zichtbaar vlak voor de doorsnede/LMB-proef gevonden.");
            log["viewportX"] = Math.Round(viewport.X, 2);
            log["viewportY"] = Math.Round(viewport.Y, 2);
            log["screenX"] = Math.Round(screen.X, 2);
            log["screenY"] = Math.Round(screen.Y, 2);
            log["expectedModelSlot"] = expected.ModelSlot;
            log["expectedLocalIndex"] = expected.LocalIndex;
            if (!SetCursorPos((int)Math.Round(screen.X), (int)Math.Round(screen.Y)))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Cursor kon niet naar het viewport worden verplaatst.");
            await Task.Delay(100);
            mouse_event(MouseEventLeftDown, 0, 0, 0, UIntPtr.Zero);
            await Task.Delay(70);
            mouse_event(MouseEventLeftUp, 0, 0, 0, UIntPtr.Zero);
            // The longer wait gives the click time to select the element and open the properties
            // panel.
            await Task.Delay(700);
            var selectedExpected = native.IsElementSelected(expected);

            // Modelvullingen hebben een Spatie-verbergen/herstellen-cyclus als
            // sneltoets geregistreerd. Ctrl+Z/Ctrl+Shift+Z worden bewust pas aangeroepen
            // nadat de LMB-selectie echt via de pointerbrug tot stand is gekomen.
            var elementSpaceHideHandled = false;
            var elementHiddenBySpace = false;
            var elementUndoByCtrlZ = false;
            var elementRedoByCtrlShiftZ = false;
            var elementSpaceRestoreHandled = false;
            var elementRestoredBySpace = false;
            var elementReselectedAfterRestore = false;
            // The Space and history checks only run after a real pointer click has selected the
            // expected element.
            if (selectedExpected)
            {
                var elementPresentationSource = PresentationSource.FromVisual(this)
                                                ?? throw new InvalidOperationException(
                                                    "Geen WPF PresentationSource voor element-Spatie-test.");
                var hideSpace = new KeyEventArgs(
                    Keyboard.PrimaryDevice,
                    elementPresentationSource,
                    Environment.TickCount,
                    Key.Space)
                {
                    RoutedEvent = Keyboard.PreviewKeyDownEvent
                };
                native.RaiseEvent(hideSpace);
                await Task.Delay(180);
                elementSpaceHideHandled = hideSpace.Handled;
                // The comparison uses == false, so only an explicit hidden state passes. Hiding
                // must also empty the selection.
                elementHiddenBySpace = native.ElementsVisibleState(
                                           expected.ModelSlot,
                                           new[] { expected.LocalIndex }) == false
                                       && native.SelectionCount == 0;

                // After undo, the element must be visible again and be the only selected element.
                SendHistoryShortcut(false);
                await Task.Delay(220);
                elementUndoByCtrlZ = native.ElementsVisibleState(
                                         expected.ModelSlot,
                                         new[] { expected.LocalIndex }) == true
                                     && native.IsElementSelected(expected)
                                     && native.SelectionCount == 1;

                // Redo, requested by passing true, must hide the element again and clear the
                // selection.
                SendHistoryShortcut(true);
                await Task.Delay(220);
                elementRedoByCtrlShiftZ = native.ElementsVisibleState(
                                              expected.ModelSlot,
                                              new[] { expected.LocalIndex }) == false
                                          && native.SelectionCount == 0;

                var restoreSpace = new KeyEventArgs(
                    Keyboard.PrimaryDevice,
                    elementPresentationSource,
                    Environment.TickCount,
                    Key.Space)
                {
                    RoutedEvent = Keyboard.PreviewKeyDownEvent
                };
                // A second Space must make the element visible again and restore it as the single
                // selection.
                native.RaiseEvent(restoreSpace);
                await Task.Delay(180);
                elementSpaceRestoreHandled = restoreSpace.Handled;
                elementRestoredBySpace = native.ElementsVisibleState(
                                             expected.ModelSlot,
                                             new[] { expected.LocalIndex }) == true;
                elementReselectedAfterRestore = native.IsElementSelected(expected)
                                                && native.SelectionCount == 1;
            }
            // Panel visibility is read before the final capture, and it is one of the conditions
            // for passing.
            var panelVisible = propPanel.Visibility == Visibility.Visible;
            var screenshot = Path.Combine(outputDir, "lmb-section-viewport.png");
            native.RequestCapture(screenshot);
            native.Wake(true);
            await Task.Delay(300);
            log["selectionCount"] = native.SelectionCount;
            log["selectedExpected"] = selectedExpected;
            log["elementSpaceHideHandled"] = elementSpaceHideHandled;
            log["elementHiddenBySpace"] = elementHiddenBySpace;
            log["elementUndoByCtrlZ"] = elementUndoByCtrlZ;
            log["elementRedoByCtrlShiftZ"] = elementRedoByCtrlShiftZ;
            log["elementSpaceRestoreHandled"] = elementSpaceRestoreHandled;
            log["elementRestoredBySpace"] = elementRestoredBySpace;
            log["elementReselectedAfterRestore"] = elementReselectedAfterRestore;
            log["propertiesVisible"] = panelVisible;
            log["sectionAfterElementClick"] = native.SectionActive;
            log["screenshot"] = screenshot;
            // The run passes only if every recorded check holds, the window screenshot exists, and
            // at the end exactly one element is selected with the properties panel shown.
            log["ok"] = sectionStartedOnFace
                         && sectionClickDidNotSelect
                         && sectionBeforeClick
                         && sectionEscapeReleased
                         && sectionSelectedByInput
                         && sectionDraggedByInput
                         && sectionDragControlled
                         && sectionDragUsableScale
                         && sectionActiveAfterDrag
                         && sectionGripUnderCursor
                         && sectionClickThroughPointFound
                         && sectionClickThroughSelected
                         && sectionClickThroughClearedFocus
                         && sectionOrbitGestureActive
                         && sectionOrbitMoved
                         && sectionOrbitKeptPlane
                         && sectionPlaneDraggedFromPlane
                         && sectionReselectedForDelete
                         && sectionDeleteHandled
                         && sectionDeletedByKey
                         && sectionDeleteUndone
                         && File.Exists(sectionWindowScreenshot)
                         && selectedExpected
                         && elementSpaceHideHandled
                         && elementHiddenBySpace
                         && elementUndoByCtrlZ
                         && elementRedoByCtrlShiftZ
                         && elementSpaceRestoreHandled
                         && elementRestoredBySpace
                         && elementReselectedAfterRestore
                         && native.SelectionCount == 1
                         && panelVisible;
        }
        catch (Exception ex)
        {
            // The full exception text is stored next to whatever results were logged before the
            // failure.
            log["ok"] = false;
            log["error"] = ex.ToString();
        }
        finally
        {
            // Topmost is reset whether the run passed or not.
            Topmost = false;
            try
            {
                // The directory is created again before writing. Any error while writing the log
                // is swallowed so that shutdown still happens.
                Directory.CreateDirectory(outputDir);
                await File.WriteAllTextAsync(Path.Combine(outputDir, "lmb-input.json"),
                    log.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
            // Shuts down the application once the run has finished, whether it passed or failed.
            System.Windows.Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Polls the viewer's diagnostics every 20 ms, up to 100 times, which is at least two seconds.
    /// It returns as soon as the state-texture upload count exceeds the given baseline. Otherwise
    /// it throws a timeout that reports the final count.
    /// </summary>
    private async Task<NativeViewer.InteractionDiagnostics> WaitForStateUploadAsync(long previousUploadCount)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            await Task.Delay(20);
            var diagnostics = native.GetInteractionDiagnostics();
            if (diagnostics.StateTextureUploads > previousUploadCount)
                return diagnostics;
        }
        var final = native.GetInteractionDiagnostics();
        throw new TimeoutException(
            $"Elementstatus bereikte de GPU niet (uploads={final.StateTextureUploads}, verwacht > {previousUploadCount}).");
    }
}
