/*
 * Handles pointer and wheel input for the 3D viewer and rebuilds the navigation overview map.
 * Drags either orbit or pan the camera or move a section plane, releases without movement act as
 * clicks (select, measure, place a section), and wheel turns either zoom toward a cursor anchor or
 * nudge the selected section. Pointer moves only store a pending sample, which
 * ApplyPendingGestureSample consumes once and uses to rebuild the camera from the pose captured at
 * press. Smoothed camera drags feed a timestamped ring buffer that ResampleCameraGesture reads
 * slightly delayed and eases toward, and it keeps settling after release. The overview map is
 * built on a background task, and a cancellation source and generation check discard stale
 * results.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using OpenTK.Mathematics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfVisibility = System.Windows.Visibility;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    /// <summary>
    /// Aborts the current gesture. Unlike GestureEnd, it drops any pending sample and zoom goal
    /// instead of applying them, closes the section-move history scope, and restores the cursor for
    /// the current mode.
    /// </summary>
    void CancelGesture()
    {
        // Disposes the history scope that GestureMove opened on the first real face-drag movement.
        // Setting the field to null lets the next drag open a fresh scope.
        _sectionDragHistory?.Dispose();
        _sectionDragHistory = null;
        _drag = _faceDrag = _gripDragActive = _moved = false;
        _zoomGoal = null;
        _zoomAnchorValid = false;
        _gestureSamplePending = false;
        _cameraGestureSettling = false;
        CommitDeferredSectionShadow();
        if (GLView is not null) GLView.Cursor = _measureMode || _sectionPlacementMode ? Cursors.Cross : Cursors.Arrow;
        Wake(true);
    }
    /// <summary>
    /// Handles pointer release and returns true only when the right button is released without
    /// movement, after acquiring a hit. Face drags finish first, then moved drags end as
    /// navigation. After that, clicks are dispatched by button and mode: section grip, placement,
    /// measuring, Shift-select, then plain or Ctrl select.
    /// </summary>
    bool GestureEnd()
    {
        // A moved smoothed camera drag drops its raw pending sample, because ResampleCameraGesture
        // keeps producing eased samples while _cameraGestureSettling is set below. Every other
        // gesture applies its last sample at once, so the final pose matches the release point.
        bool smoothedCameraGesture = SmoothedCameraGesture && _moved;
        if (smoothedCameraGesture)
            _gestureSamplePending = false;
        else
            ApplyPendingGestureSample();
        Wake(true);
        if (_faceDrag)
        {
            _faceDrag = false;
            int selectedGrip = _dragFace;
            bool moved = _moved;
            _gripDragActive = false;
            // An unmoved press on a grip counts as a click, which selects that section slot and
            // shows its hint instead of moving it.
            if (!moved)
            {
                SelectSectionSlot(selectedGrip);
                SectionStatus(SectionSelectedHint(selectedGrip));
            }
            _boxDirty = true; UpdateHud(); _idleT = 0;
            GLView.Cursor = Cursors.SizeAll;
            _sectionDragHistory?.Dispose();
            _sectionDragHistory = null;
            CommitDeferredSectionShadow();
            return false;
        }
        int btn = _gBtn;
        // Settling outlives the drag flag: ApplyPendingGestureSample still accepts camera samples
        // while _cameraGestureSettling is true, even though _drag is cleared on the next line.
        _cameraGestureSettling = smoothedCameraGesture;
        _drag = false;
        // A moved drag was navigation, so it must not also act as a click. Clearing _drag above
        // leaves _moved untouched, so it still holds the state the gesture ended with.
        if (_moved)
        {
            _idleT = 0;
            return false;
        }

        if (btn == 2)
        {
            AcquireGestureHit();
            return true; // right-drag ended: flick to inspect
        }

        if (btn != 0) return false;
        ClearMeasurementSelection();
        // A plain left click (no modifiers, no placement or measure mode) first tests the
        // frontmost section plane exactly under the press point. A hit selects that slot and
        // consumes the click.
        int floorGrip = !_sectionPlacementMode && !_measureMode && !_gShift && !_gAlt && !_gCtrl && SectionGripsInteractive
            ? FrontSectionPlaneAt(_down, out _, exact: true)
            : -1;
        if (floorGrip >= 0)
        {
            SelectSectionSlot(floorGrip);
            SectionStatus(SectionSelectedHint(floorGrip));
            return false;
        }
        // Any other left click drops the section-plane selection before the mode-specific handling
        // below.
        DeselectSectionPlane();
        if (_sectionPlacementMode)
        {
            AcquireGestureHit();
            // The status message appears only when a surface was hit but the section could not be
            // activated there. A miss (_gHitId below zero) leaves the status unchanged.
            if (_gHitId >= 0 && !ActivateSectionOnSurface(_gHitPoint, _gHitAxis, _gHitNormal, resetBox: true))
            {
                SectionStatus(
                    "Doorsnede niet geplaatst: dit punt ligt buiten de modelgrenzen. Klik op een vlak van het model.");
            }
            return false;
        }
        if (_measureMode)
        {
            bool addToSelection = _gShift;
            // Hover already sampled this exact release position. Apply that
            // validated result without querying the renderer a second time.
            if (_gMeasureSnapCached)
            {
                _lastHit = _gMeasureSnapPoint; _hasLastHit = true;
                AddMeasurePoint(_gMeasureSnapPoint, addToSelection, _gMeasureSnapKind);
                return false;
            }
            // Surface and Automatic snap modes fall back to a fresh hit test at release. The
            // remaining modes accept only the cached hover snap, so without one they just report
            // the missing snap.
            if (_measureSnapMode == MeasureSnapMode.Surface ||
                _measureSnapMode == MeasureSnapMode.Automatic)
            {
                AcquireGestureHit();
                if (_gHitId >= 0)
                {
                    AddMeasurePoint(_gHitPoint, addToSelection, MeasureSnapKind.Surface);
                }
                else if (_boxOn && PickPlane(_down, out var p) >= 0)
                {
                    // Plugin-compatible inactive planes snap without being
                    // rendered. Their plane-clipped sample still just missed.
                    AddMeasurePoint(p, addToSelection, MeasureSnapKind.Surface);
                }
                else
                    SetMeasureStatus("Geen vlak binnen het snapbereik — beweeg de aanwijzer eerst over geometrie.");
                return false;
            }
            string reason = _measureSnapMode == MeasureSnapMode.Vertex
                ? "Geen hoekpunt binnen het snapbereik — wacht op het groene vierkant."
                : "Geen rand binnen het snapbereik — wacht op het blauwe ruitje.";
            SetMeasureStatus(reason);
            return false;
        }
        // A Shift-click selects with the flag false, and when the selected axis is 1 through 6 it
        // also cuts the model on that plane. A plain click passes the Ctrl state to
        // SelectFromGesture.
        if (_gShift)
        {
            AcquireGestureHit();
            SelectFromGesture(false);
            if (_selAxis >= 1 && _selAxis <= 6) SectionOnPlane(); // plane clicks slice the model (plugin parity)
        }
        else
        {
            AcquireGestureHit();
            SelectFromGesture(_gCtrl);
        }
        return false;
    }
    /// <summary>
    /// During a face or camera drag, movement within the system drag distance is ignored. Once
    /// exceeded, _moved latches and each move only stores the newest point as the pending sample
    /// for the next frame. With no drag active, it queues a surface snap and updates the grip hover
    /// and cursor.
    /// </summary>
    void GestureMove(Point p)
    {
        if (_faceDrag)
        {
            if (!_moved && !ExceededSystemDragDistance(p)) return;
            if (!_moved)
            {
                // The ??= keeps a single history scope per drag. Opening it only on the first real
                // movement means a plain click on a grip records nothing.
                _sectionDragHistory ??= BeginReviewMutation("Doorsnede verplaatsen");
                SelectSectionSlot(_dragFace);
            }
            _moved = true;
            _pendingGesturePoint = p;
            _gestureSamplePending = true;
            _gestureInputSamples++;
            _idleT = 0;
            Wake();
            // In navigation test mode, samples are applied synchronously instead of waiting for
            // the next presented frame.
            if (_navTest) ApplyPendingGestureSample();
        }
        else if (_drag)
        {
            if (!_moved && !ExceededSystemDragDistance(p)) return;
            _moved = true;
            _pendingGesturePoint = p;
            _gestureSamplePending = true;
            _gestureInputSamples++;
            // Only smoothed camera drags feed the timestamped ring buffer; face drags use the raw
            // pending point directly.
            if (SmoothedCameraGesture)
                AddGestureInput(p, Stopwatch.GetTimestamp());
            _idleT = 0;
            Wake();
            if (_navTest) ApplyPendingGestureSample();
        }
        else
        {
            QueueSurfaceSnap(p);
            if (SectionGripsInteractive)
            {
                // Box: grips + detail boundaries. Transport planes: only the visible
                // front plane cap is interactive; planes at other depths are ignored.
                bool overGrip = TryHitSectionGrip(p, out int gripHit);
                int gripAxis = overGrip ? gripHit : -1;
                var cursor = gripAxis >= 0 ? Cursors.SizeAll : Cursors.Arrow;
                // When the pointer is over no grip and Shift is up, the front section plane under
                // the pointer (non-exact test) counts as hover. The cursor is SizeAll if that
                // plane is already selected and Hand otherwise.
                if (gripAxis < 0 && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
                {
                    int floorAxis = FrontSectionPlaneAt(p, out _, exact: false);
                    if (floorAxis >= 0)
                    {
                        gripAxis = floorAxis;
                        cursor = floorAxis == _selectedFace ? Cursors.SizeAll : Cursors.Hand;
                    }
                }
                SetSectionGripHover(gripAxis);
                if (!ReferenceEquals(GLView.Cursor, cursor)) GLView.Cursor = cursor;
            }
            else
            {
                SetSectionGripHover(-1);
                if (_measureMode || _sectionPlacementMode)
                {
                    if (!ReferenceEquals(GLView.Cursor, Cursors.Cross)) GLView.Cursor = Cursors.Cross;
                }
                else if (ReferenceEquals(GLView.Cursor, Cursors.SizeAll)) GLView.Cursor = Cursors.Arrow;
            }
        }
    }

    /// <summary>
    /// Smoothing applies only to camera drags, and not in navigation test mode.
    /// </summary>
    bool SmoothedCameraGesture => _drag && !_faceDrag && !_navTest;
    /// <summary>
    /// Empties the ring buffer and seeds it with one sample. Setting _smoothedGestureTicks to zero
    /// tells ResampleCameraGesture there is no previous frame, so its first blend assumes one 60 Hz
    /// frame interval.
    /// </summary>
    void ResetGestureInput(Point point, long ticks)
    {
        _gestureInputCount = 0;
        _gestureInputHead = 0;
        AddGestureInput(point, ticks);
        _smoothedGesturePoint = point;
        _smoothedGestureTicks = 0;
    }
    /// <summary>
    /// Writes at the head, then advances the head modulo the capacity. The count saturates at the
    /// capacity, so once the buffer is full the oldest sample is overwritten.
    /// </summary>
    void AddGestureInput(Point point, long ticks)
    {
        _gestureInputTicks[_gestureInputHead] = ticks;
        _gestureInputX[_gestureInputHead] = point.X;
        _gestureInputY[_gestureInputHead] = point.Y;
        _gestureInputHead = (_gestureInputHead + 1) % GestureInputCapacity;
        _gestureInputCount = Math.Min(_gestureInputCount + 1, GestureInputCapacity);
    }
    /// <summary>
    /// Returns the pointer position at a timestamp by linear interpolation between the buffered
    /// samples that bracket it. Example: older sample at tick 100 with X 10, newer at tick 140 with
    /// X 30, query 120 gives factor 0.5 and X 20. Times at or after the newest sample return the
    /// newest, and times before the oldest return the oldest.
    /// </summary>
    Point GestureInputAt(long ticks)
    {
        int newest = (_gestureInputHead - 1 + GestureInputCapacity) % GestureInputCapacity;
        if (ticks >= _gestureInputTicks[newest] || _gestureInputCount == 1)
            return new Point(_gestureInputX[newest], _gestureInputY[newest]);
        // GestureInputGapMs is converted to Stopwatch ticks. If the bracketing samples are farther
        // apart than that, or not increasing in time, the older sample is held instead of
        // interpolated, so a pause in input is not smeared into a slow glide.
        long maximumGap = (long)(GestureInputGapMs * Stopwatch.Frequency / 1000.0);
        // Walks from newest to oldest. The first pair whose older sample is at or before the query
        // time brackets it.
        for (int age = 1; age < _gestureInputCount; age++)
        {
            int olderIndex = (newest - age + GestureInputCapacity) % GestureInputCapacity;
            int newerIndex = (olderIndex + 1) % GestureInputCapacity;
            long olderTicks = _gestureInputTicks[olderIndex];
            long newerTicks = _gestureInputTicks[newerIndex];
            if (olderTicks > ticks)
                continue;
            long gap = newerTicks - olderTicks;
            if (gap <= 0 || gap > maximumGap)
                return new Point(_gestureInputX[olderIndex], _gestureInputY[olderIndex]);
            double factor = (double)(ticks - olderTicks) / gap;
            return new Point(
                _gestureInputX[olderIndex] + (_gestureInputX[newerIndex] - _gestureInputX[olderIndex]) * factor,
                _gestureInputY[olderIndex] + (_gestureInputY[newerIndex] - _gestureInputY[olderIndex]) * factor);
        }
        int oldest = (newest - (_gestureInputCount - 1) + GestureInputCapacity) % GestureInputCapacity;
        return new Point(_gestureInputX[oldest], _gestureInputY[oldest]);
    }
    /// <summary>
    /// Runs with the current Stopwatch time. It does work only during a moved smoothed drag, or
    /// while settling after release.
    /// </summary>
    void ResampleCameraGesture(long now)
    {
        if (!SmoothedCameraGesture || !_moved)
        {
            if (!_cameraGestureSettling)
                return;
        }
        // Reads the input as it was 8 ms ago, so there are usually two real samples to interpolate
        // between rather than only the newest.
        var delayedTicks = now - (long)(8.0 * Stopwatch.Frequency / 1000.0);
        var target = GestureInputAt(delayedTicks);
        // The blend is frame-rate independent: blend = 1 − e^(−elapsed/τ), with elapsed clamped to
        // 0..100 ms and 1000/60 ms on the first frame. When elapsed equals τ, the point covers
        // about 63% of the remaining distance.
        var previous = _smoothedGestureTicks == 0 ? 1000.0 / 60.0 : (now - _smoothedGestureTicks) * 1000.0 / Stopwatch.Frequency;
        double elapsed = Math.Clamp(previous, 0, 100);
        double blend = 1.0 - Math.Exp(-elapsed / GestureSmoothingTauMs);
        var smoothed = new Point(
            _smoothedGesturePoint.X + (target.X - _smoothedGesturePoint.X) * blend,
            _smoothedGesturePoint.Y + (target.Y - _smoothedGesturePoint.Y) * blend);
        _smoothedGestureTicks = now;
        // Settling ends once the eased point is within 0.05 of the final input on both axes. It
        // then snaps exactly to that input and clears the flag; until then, Wake keeps frames
        // coming.
        if (_cameraGestureSettling)
        {
            // long.MaxValue is later than every sample, so GestureInputAt returns the newest one.
            var finalInput = GestureInputAt(long.MaxValue);
            if (Math.Abs(smoothed.X - finalInput.X) < 0.05 &&
                Math.Abs(smoothed.Y - finalInput.Y) < 0.05)
            {
                smoothed = finalInput;
                _cameraGestureSettling = false;
            }
            else
                Wake();
        }
        _smoothedGesturePoint = smoothed;
        _pendingGesturePoint = smoothed;
        _gestureSamplePending = true;
    }
    /// <summary>
    /// Applies the newest rendered gesture sample. Input only stores this sample;
    /// exactly one update runs per presented frame, avoiding redundant orbits.
    /// </summary>
    bool ApplyPendingGestureSample()
    {
        if (!_gestureSamplePending) return false;
        var p = _pendingGesturePoint;
        _gestureSamplePending = false;
        if (_faceDrag)
        {
            // For a face drag, the pointer is projected onto the grip's drag axis. If that
            // projection fails, the sample is still consumed but nothing moves.
            if (!TryGripDragProjection(p, out float distance)) return false;
            SetSectionFaceProjection(_dragFace, distance);
            _gestureAppliedSamples++;
            _idleT = 0;
            return true;
        }
        if (!_drag && !_cameraGestureSettling) return false;
        // dx and dy are the total offset from the press point, not a per-move delta. Every sample
        // is absolute, so dropped or merged samples lose no motion.
        float dx = (float)(p.X - _down.X);
        float dy = (float)(p.Y - _down.Y);
        var oldEye = _eye;
        float oldYaw = _yaw;
        float oldPitch = _pitch;
        var oldGoal = _zoomGoal;
        // Rebuild every transient camera quantity from the press pose. The
        // rendered pointer sample is therefore the complete orbit/pan input.
        _eye = _gEye0; _yaw = _gYaw0; _pitch = _gPitch0;
        // Left button without modifiers orbits around the pivot captured at press. The right
        // button, or left with Alt and no Shift, turns the view in place by yaw and pitch. Every
        // other combination, such as left with Shift, pans.
        bool orbitDrag = _gBtn == 2 || (_gBtn == 0 && _gAlt && !_gShift);
        if (_gBtn == 0 && !_gShift && !_gAlt)
            OrbitAround(_gPivot, -dx * OrbitRadiansPerDip, -dy * OrbitRadiansPerDip);
        else if (orbitDrag)
        {
            _yaw = _gYaw0 - dx * OrbitRadiansPerDip;
            // Pitch is clamped between -ElMax and ElMax.
            _pitch = Math.Clamp(_gPitch0 - dy * OrbitRadiansPerDip, -ElMax, ElMax);
        }
        else
        {
            // Panning converts pixels to world units at the reference depth: d =
            // depth·2·tan(0.5)/h, which treats the vertical field of view as one radian. Example:
            // depth 1000 and height 500 give about 2.185 units per pixel. The minus signs move the
            // eye against the pointer, so the scene follows the pointer.
            CameraBasis(_gYaw0, _gPitch0, out var rt, out var up);
            float h = (float)Math.Max(1.0, GLView.ActualHeight);
            float depth = _orthographic ? _gRef : _gPanDepth;
            float d = depth * 2 * MathF.Tan(0.5f) / h;
            _eye = _gEye0 - (rt * dx - up * dy) * d;
        }
        // In orthographic mode, the last hit captured at press is carried into the new camera
        // frame, so it keeps the same view-relative position.
        if (_orthographic && _gHasLastHit0)
            _lastHit = TransportPointWithCamera(_gLastHit0, _gEye0, _gYaw0, _gPitch0);
        // A zoom goal in flight is carried from the pre-sample pose to the new one, so the zoom
        // animation continues relative to the view instead of pulling the camera back.
        if (oldGoal is Vector3 pendingGoal)
            _zoomGoal = TransportPointWithCamera(pendingGoal, oldEye, oldYaw, oldPitch);
        _zoomAnchorValid = false;
        _gestureAppliedSamples++;
        _idleT = 0; _cullDirty = true;
        return true;
    }
    /// <summary>
    /// Makes the current camera pose and cursor the new press pose and press point, and restarts
    /// the ring buffer. Later samples of the same drag are then measured from the pose after a
    /// wheel zoom. Does nothing outside camera drags.
    /// </summary>
    void RebaseActiveNavigationGesture(Point cursor)
    {
        if (!_drag || _faceDrag) return;
        _gEye0 = _eye; _gYaw0 = _yaw; _gPitch0 = _pitch;
        _gRef = RefDist(); _gPanDepth = PanDepth(); _down = cursor;
        _pendingGesturePoint = cursor;
        ResetGestureInput(cursor, Stopwatch.GetTimestamp());
    }
    /// <summary>
    /// Expresses the point's offset from the old eye along the old camera's right, up and forward
    /// axes, then rebuilds it with the same coefficients in the current camera. The result keeps
    /// its view-space position. Requires _eye, _yaw and _pitch to already hold the new pose.
    /// </summary>
    Vector3 TransportPointWithCamera(Vector3 point, Vector3 oldEye, float oldYaw, float oldPitch)
    {
        CameraBasis(oldYaw, oldPitch, out var rightOld, out var upOld);
        var offset = point - oldEye;
        CameraBasis(_yaw, _pitch, out var rightNew, out var upNew);
        return _eye + rightNew * Vector3.Dot(offset, rightOld) +
               upNew * Vector3.Dot(offset, upOld) +
               Forward() * Vector3.Dot(offset, ForwardOf(oldYaw, oldPitch));
    }

    /// <summary>
    /// Ctrl with the section on nudges the selected section along its axis. Otherwise the method
    /// sets _zoomGoal toward an anchor under the cursor, and that goal is animated elsewhere.
    /// </summary>
    void WheelZoom(Point pos, int delta, bool ctrl)
    {
        if (_scene == null) return;
        if (ctrl && _boxOn)
        {
            InvalidateSurfaceSnap();
            if (!IsSectionSlotSelectable(_selectedFace))
            {
                SectionStatus("Kies eerst een doorsnede: klik de greep in het model of een regel in het paneel.");
                return;
            }
            BeginSectionNudgeHistory();
            MoveSectionAlongAxis(_selectedFace, SectionWheelStep(_selectedFace, delta));
            UpdateHud(); _idleT = 0; Wake();
        }
        else
        {
            // During an active camera drag, the pending sample is applied and the drag is rebased,
            // so the drag continues from the zoomed pose.
            if (_drag && !_faceDrag)
            {
                // The rendered sample is the navigation source of truth.
                ApplyPendingGestureSample();
                RebaseActiveNavigationGesture(pos);
            }
            long now = Environment.TickCount64;
            // Notches within 4 DIP of the previous anchor and within 350 ms (TickCount64 is in
            // milliseconds) reuse that anchor and its remaining clearance. Rapid scrolling
            // therefore does not re-sample the surface on every notch.
            bool sameAnchor = _zoomAnchorValid &&
                Math.Abs(_zoomAnchorX - pos.X) < 4 && Math.Abs(_zoomAnchorY - pos.Y) < 4 &&
                now - _zoomAnchorTick < 350;
            bool hit = false;
            Vector3 hp = default;
            float clearance = float.PositiveInfinity;
            // The cached surface sample is read only for a new anchor. The snap cache is then
            // invalidated because the zoom changes the view.
            bool hasCachedSample = !sameAnchor && TryCachedSurfaceSample(pos, out hit, out hp, out clearance);
            InvalidateSurfaceSnap();
            if (!sameAnchor)
            {
                _zoomAnchorHas = hasCachedSample && hit;
                _zoomAnchorPt = hasCachedSample && hit ? hp : default;
                _zoomAnchorClearance = hasCachedSample ? clearance : float.PositiveInfinity;
                if (hasCachedSample && hit) { _lastHit = hp; _hasLastHit = true; }
                _zoomAnchorX = pos.X; _zoomAnchorY = pos.Y;
            }
            _zoomAnchorValid = true; _zoomAnchorTick = now;
            // Starting from a zoom goal already in progress lets consecutive notches add up.
            var basePt = _zoomGoal ?? _eye;             // accumulate over an animation in progress
            var anchorPt = _zoomAnchorHas ? _zoomAnchorPt : RayPoint(pos, RefDist());
            bool inward = delta > 0;
            // Gentle step, size-independent.
            float notchScale = Math.Max(
                0.15f,
                Math.Min(1f, Math.Abs(delta) / 120f));
            float step = (inward ? 0.22f : ZoomOutStepFraction) * notchScale;
            var toAnchor = anchorPt - basePt;
            if (toAnchor.Length < 0.0001f) return;
            var fwd = Forward();
            float along = Vector3.Dot(toAnchor, fwd);
            // Standoff kept in front of the anchor; at least 30 and at most 500.
            float minAlong = Math.Clamp(_radius * 0.006f, 30f, 500f);
            Vector3 target;
            if (inward)
            {
                if (along > minAlong)
                    target = basePt + toAnchor * step;
                else
                {
                    // Target already covered - `step` of a shrinking remainder
                    // ASYMPTOTES and never arrives (the stop-short bug). Advance
                    // a fixed fraction of the hover scale along the view instead,
                    // capped before the floor - continuously reachable.
                    if (now - _breakTick > 700) _breakCount = 0;
                    _breakTick = now;
                    _breakCount += notchScale;
                    // After a couple of deliberate notches, continue slowly into
                    // the surface with the cursor up to a normal notch's standoff
                    // from the final depth buffer point. A one-notch pulse keeps
                    // proportional micro-movement.
                    float maxAlong = _breakCount < 3f && along > 0f
                        ? Math.Max(0f, along - minAlong * 0.5f)
                        : minAlong * Math.Max(0.5f, notchScale);
                    target = basePt + fwd * maxAlong;
                }
                var travel = target - basePt;
                float travelLength = travel.Length;
                float limitedStep = LimitZoomStepByClearance(
                    travelLength, _zoomAnchorClearance, minAlong, step);
                if (travelLength > 1e-6f && limitedStep < travelLength)
                    target = basePt + travel * (limitedStep / travelLength);
                // Remaining clearance shrinks by the distance just travelled and stays at or above
                // zero. An infinite clearance stays infinite, which leaves later notches
                // unlimited.
                if (float.IsFinite(_zoomAnchorClearance))
                {
                    _zoomAnchorClearance = Math.Max(0f, _zoomAnchorClearance - limitedStep);
                }
            }
            else
            {
                // Uses step/(1−step) so a zoom out reverses an inward step of the same fraction.
                // Moving in leaves a distance of (1−s)D, and moving out by s/(1−s) of that
                // restores D. When the anchor is too close, the camera backs off along the view
                // instead.
                float toward = step / (1f - step);
                target = along > minAlong ? basePt - toAnchor * toward : basePt - fwd * (minAlong * Math.Max(0.5f, notchScale));
            }
            _zoomGoal = target;
            _idleT = 0; Wake();
        }
    }

    /// <summary>
    /// Limits the travel to stepFraction of the clearance beyond minGap, but never below half of
    /// minGap. Example: clearance 1000, minGap 30 and fraction 0.22 give 213.4. A clearance of 20
    /// gives 15. A non-positive step or non-finite clearance returns the step unchanged.
    /// </summary>
    static float LimitZoomStepByClearance(
        float desiredStep,
        float clearance,
        float minGap,
        float stepFraction)
    {
        if (desiredStep <= 0 || !float.IsFinite(clearance))
            return desiredStep;
        float proportionalLimit = Math.Max(
            minGap * 0.5f,
            Math.Max(0f, clearance - minGap) * stepFraction);
        return Math.Min(desiredStep, proportionalLimit);
    }
    /// <summary>
    /// Sensitivity is 0.15% of the travel span, clamped between SectionWheelMinStepMm and 200. It
    /// is multiplied by delta/120, clamped to ±3 and lifted to at least 1/8 notch with the sign of
    /// delta. Example: a span of 20000 with delta −120 gives −30, and a delta of 10 gives 30·0.125
    /// = 3.75.
    /// </summary>
    float SectionWheelStep(int face, int delta)
    {
        if (delta == 0) return 0f;
        var sensitivity = Math.Clamp(SectionTravelSpan(face) * 0.0015f, SectionWheelMinStepMm, 200f);
        var wheelSteps = Math.Clamp(delta / 120f, -3f, 3f);
        if (Math.Abs(wheelSteps) < 0.125f)
            wheelSteps = MathF.CopySign(0.125f, delta);
        return sensitivity * wheelSteps;
    }
    /// <summary>
    /// _world holds min/max pairs for X, Y and Z. A free plane's span is the box projected onto its
    /// normal: the sum of |nᵢ|·spanᵢ. For box faces, face/2 picks the axis; an out-of-range face
    /// returns the largest span. Each span is floored at 0.001.
    /// </summary>
    float SectionTravelSpan(int face)
    {
        float xSpan = Math.Max(0.001f, _world[1] - _world[0]);
        float ySpan = Math.Max(0.001f, _world[3] - _world[2]);
        float zSpan = Math.Max(0.001f, _world[5] - _world[4]);
        if (_freeSectionPlane && IsSectionPlaneActive(face))
        {
            var normal = _sectionPlaneNormals[face];
            return Math.Max(0.001f, Math.Abs(normal.X) * xSpan + Math.Abs(normal.Y) * ySpan + Math.Abs(normal.Z) * zSpan);
        }
        if (face < 0 || face >= 6) return Math.Max(xSpan, Math.Max(ySpan, zSpan));
        return face / 2 switch { 0 => xSpan, 1 => ySpan, _ => zSpan };
    }
    /// <summary>
    /// Converts the move into a signed projection of the plane point onto its normal, offset by the
    /// distance.
    /// </summary>
    void MoveFreeSectionPlane(int face, float distance)
    {
        if (distance == 0f || !IsSectionPlaneActive(face)) return;
        var point = _sectionPlanePoints[face];
        var normal = _sectionPlaneNormals[face];
        SetFreeSectionPlaneProjection(face, Vector3.Dot(point, normal) + distance);
    }

    /// <summary>
    /// Clamps the requested projection and shifts the plane point along its normal by the
    /// difference, so the point moves only along the normal. For the active face it also updates
    /// _sectionPoint and _sectionNormal, then defers the shadow rebuild.
    /// </summary>
    void SetFreeSectionPlaneProjection(int face, float requested)
    {
        if (!IsSectionPlaneActive(face)) return;
        var point = _sectionPlanePoints[face];
        var normal = _sectionPlaneNormals[face];
        float resolved = ClampFreeSectionPlaneProjection(face, requested);
        float currentProjection = Vector3.Dot(point, normal);
        point += normal * (resolved - currentProjection);
        _sectionPlanePoints[face] = point;
        if (_activeFace == face) { _sectionPoint = point; _sectionNormal = normal; }
        InvalidateSurfaceSnap();
        _boxDirty = true;
        DeferSectionShadowRebuild();
    }

    /// <summary>
    /// The allowed range is the box centre's projection plus or minus the box's half-extent along
    /// the normal, which keeps the plane within the world bounds. Example: normal (1,0,0) with
    /// world X from 0 to 100 allows 0 to 100.
    /// </summary>
    float ClampFreeSectionPlaneProjection(int face, float requested)
    {
        if (!IsSectionPlaneActive(face)) return requested;
        var normal = _sectionPlaneNormals[face];
        var center = new Vector3((_world[0] + _world[1]) * 0.5f,
                                 (_world[2] + _world[3]) * 0.5f,
                                 (_world[4] + _world[5]) * 0.5f);
        var halfExtents = new Vector3((_world[1] - _world[0]) * 0.5f,
                                      (_world[3] - _world[2]) * 0.5f,
                                      (_world[5] - _world[4]) * 0.5f);
        float currentProjection = Vector3.Dot(center, normal);
        float halfTravel = Math.Abs(normal.X) * halfExtents.X +
                           Math.Abs(normal.Y) * halfExtents.Y +
                           Math.Abs(normal.Z) * halfExtents.Z;
        return Math.Clamp(requested, currentProjection - halfTravel, currentProjection + halfTravel);
    }

    /// <summary>
    /// In free-plane mode, the delta is read along the normal's dominant axis: DominantAxis results
    /// 1 or 2 use X, 3 or 4 use Y, and others use Z. The sign flips when the normal points
    /// negatively on that axis, so a positive delta moves the plane toward +axis. Box mode offsets
    /// the face coordinate directly.
    /// </summary>
    void MoveSectionAlongAxis(int face, float worldDelta)
    {
        if (worldDelta == 0f || !float.IsFinite(worldDelta) || !_boxOn || face < 0 || face >= 6) return;
        if (_freeSectionPlane)
        {
            if (!IsSectionPlaneActive(face)) return;
            var normal = _sectionPlaneNormals[face];
            float normalAxisComponent = DominantAxis(normal) switch { 1 or 2 => normal.X, 3 or 4 => normal.Y, _ => normal.Z };
            float directedDelta = normalAxisComponent < 0f ? -worldDelta : worldDelta;
            MoveFreeSectionPlane(face, directedDelta);
            return;
        }
        SetFace(face, _box[face] + worldDelta);
    }
    /// <summary>
    /// In free-plane mode any active plane is selectable. In box mode only the active face, clamped
    /// to 0..5, is selectable.
    /// </summary>
    bool IsSectionSlotSelectable(int slot)
    {
        if (!_boxOn || slot < 0 || slot >= 6) return false;
        return _freeSectionPlane ? IsSectionPlaneActive(slot) : slot == Math.Clamp(_activeFace, 0, 5);
    }
    bool SectionGripsInteractive => _boxOn && !_measureMode && !_sectionPlacementMode;

    /// <summary>
    /// One bit per slot. In box mode only the active face's bit is set, so active face 3 gives 8.
    /// </summary>
    int SectionDisplayMask()
    {
        if (!_boxOn) return 0;
        return _freeSectionPlane ? _sectionPlaneMask : 1 << Math.Clamp(_activeFace, 0, 5);
    }

    /// <summary>
    /// Viewport hover takes precedence over hover from the docked panel.
    /// </summary>
    int EffectiveSectionHover => _hoverFace >= 0 ? _hoverFace : _dockHoverFace;

    /// <summary>True when the interior cutaway is engaged.</summary>
    public bool SectionActive => _boxOn;

    /// <summary>Number of currently active section planes. Legacy
    /// single-section state counts as one when the section is on.</summary>
    public int SectionPlaneCount => _freeSectionPlane ? ActiveSectionPlaneCount() : (_boxOn ? 1 : 0);

    public bool SectionPlacementActive => _sectionPlacementMode;
    public bool MeasureActive => _measureMode;
    public MeasureSnapMode CurrentMeasureSnapMode => _measureSnapMode;
    public int MeasurementCount => _measurements.Count;
    internal bool SavedMeasurementOverlaysVisible => _measurements.Count > 0;

    public bool IsolateActive => _isolation.Count > 0;
    public int ClashIsolatedElementCount => _clashIsolation.Count;
    public bool HasSelection => _selection.Count > 0;

    /// <summary>True when the scene uses the parallel projection.</summary>
    public bool Orthographic => _orthographic;

    /// <summary>
    /// Cancels any previous build, then snapshots the extents and per-model data and builds the map
    /// off the UI thread while a loading state is shown. The result is applied only if this build
    /// is still current, was not cancelled, and RuntimeGeneration and the scene are unchanged.
    /// </summary>
    async void ScheduleNavigationMapBuild()
    {
        _navigationMapBuildCancellation?.Cancel();
        _navigationMapBuildCancellation?.Dispose();
        _navigationMapBuildCancellation = null;
        if (_scene == null || _gpu.Count == 0)
        {
            ResetNavigationMap();
            return;
        }
        float minX = _scene.Min[0], minY = _scene.Min[1];
        float maxX = _scene.Max[0], maxY = _scene.Max[1];
        if (!float.IsFinite(minX) || !float.IsFinite(minY) ||
            !float.IsFinite(maxX) || !float.IsFinite(maxY))
        {
            ResetNavigationMap();
            return;
        }
        float modelWidth = Math.Max(0.001f, maxX - minX);
        float modelDepth = Math.Max(0.001f, maxY - minY);
        // Each margin is 6% of its own dimension or 1% of the other, whichever is larger. Example:
        // width 100 and depth 20 give a horizontal margin of 6 and a vertical margin of 1.2.
        float extentHorizontalMargin = Math.Max(modelWidth * 0.06f, modelDepth * 0.01f);
        float extentVerticalMargin = Math.Max(modelDepth * 0.06f, modelWidth * 0.01f);
        _navigationMapModelMinX = minX;
        _navigationMapModelMinY = minY;
        _navigationMapModelMaxX = maxX;
        _navigationMapModelMaxY = maxY;
        _navigationMapMinX = minX - extentHorizontalMargin;
        _navigationMapMinY = minY - extentVerticalMargin;
        _navigationMapMaxX = maxX + extentHorizontalMargin;
        _navigationMapMaxY = maxY + extentVerticalMargin;
        // Captured so a scene reload during the await can be detected afterwards.
        long generation = RuntimeGeneration;
        var modelParts = new List<NavigationMapModelParts>(_gpu.Count);
        // Storey elevations are shifted by the origin's Z so they match the scene frame.
        // Non-finite elevations become NaN.
        double originZ = _federationOrigin is { Length: >= 3 } ? _federationOrigin[2] : 0;
        foreach (var model in _gpu)
        {
            // Models with fewer than six clash-box values are skipped. For the rest, the third
            // value of every nine-value EMeta record is copied per element.
            if (model.ClashBoxes.Length < 6) continue;
            var source = model.Src;
            int elementCount = source?.EMeta.Length / 9 ?? 0;
            var materialClasses = new int[elementCount];
            for (int index = 0; index < elementCount; index++)
                materialClasses[index] = source!.EMeta[index * 9 + 2];
            var storeys = source?.Storeys.Select(
                    storey => (Name: storey.Item1 ?? "",
                               Elevation: double.IsFinite(storey.Item2)
                                   ? (float)(storey.Item2 - originZ)
                                   : float.NaN))
                .ToArray() ?? [];
            var worldStoreyElevations = source?.StoreyWorldElevations.Select(
                    elevation => double.IsFinite(elevation)
                        ? (float)(elevation - originZ)
                        : float.NaN)
                .ToArray() ?? [];
            modelParts.Add(new NavigationMapModelParts(
                model.ClashBoxes, model.ClashElementIds, materialClasses, storeys,
                worldStoreyElevations));
        }
        var input = new NavigationMapBuildInput(
            _navigationMapMinX, _navigationMapMinY,
            _navigationMapMaxX, _navigationMapMaxY, modelParts.ToArray());
        var cancellation = new CancellationTokenSource();
        _navigationMapBuildCancellation = cancellation;
        _navigationMapBuildRequests++;
        _navigationMapReady = false;
        NavigationMapPanel.Visibility = WpfVisibility.Visible;
        NavigationMapBody.Visibility = _navigationMapExpanded
            ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        NavigationMapLoadingText.Text = "overzicht opbouwen…";
        NavigationMapLoadingText.Visibility = WpfVisibility.Visible;
        NavigationMapFootprint.Source = null;
        NavigationMapCameraMarker.Visibility = WpfVisibility.Collapsed;
        NavigationMapPositionText.Text = "modelcontour voorbereiden";

        NavigationMapBuildResult result;
        try
        {
            result = await Task.Run(() => BuildNavigationMapResult(input, cancellation.Token), cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Clears the field only if it still refers to this source, since a newer build may
            // already have replaced it. This build's own source is disposed either way.
            if (ReferenceEquals(cancellation, _navigationMapBuildCancellation))
                _navigationMapBuildCancellation = null;
            cancellation.Dispose();
            return;
        }
        catch (Exception exception)
        {
            Trace.WriteLine(
                $"Navigatiekaart: silhouet-opbouw mislukt; modelgrens wordt gebruikt. {exception}");
            // Any other failure is logged, and the map falls back to a raster built from the model
            // bounds alone, with no parts and an empty second item.
            result = new NavigationMapBuildResult(
                BuildNavigationMapRaster(
                    input.MinX, input.MinY, input.MaxX, input.MaxY,
                    [], CancellationToken.None, useModelFallback: true),
                []);
        }

        // Discards the result if this build was cancelled or replaced, or the scene changed or was
        // unloaded while it ran.
        if (cancellation.IsCancellationRequested ||
            !ReferenceEquals(cancellation, _navigationMapBuildCancellation) ||
            generation != RuntimeGeneration || _scene == null)
        {
            if (ReferenceEquals(cancellation, _navigationMapBuildCancellation))
                _navigationMapBuildCancellation = null;
            cancellation.Dispose();
            return;
        }

        ApplyNavigationMapResult(result);
        if (ReferenceEquals(cancellation, _navigationMapBuildCancellation))
            _navigationMapBuildCancellation = null;
        cancellation.Dispose();
    }
}
