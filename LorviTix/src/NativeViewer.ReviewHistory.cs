/*
 * Keeps a 96×96 orientation gizmo in step with the camera, moves the camera to standard views, and
 * records undo and redo snapshots of review state. UpdateOrientationGizmo projects the three world
 * axes onto the camera basis and places a north marker and heading text. It skips the redraw while
 * yaw and pitch are unchanged. Each review edit is wrapped in a
 * BeginReviewMutation/EndReviewMutation pair: the outermost pair takes a snapshot, and on exit it
 * stores an undo entry only if the state actually changed. Undo and redo move snapshots between
 * two lists and restore them with recording switched off, while section nudges share one open
 * scope.
 */
using System.ComponentModel; using System.Diagnostics; using System.IO; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.Json.Nodes; using System.Threading; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Shapes; using Xbim.Common.Geometry; using WinKey = System.Windows.Input.Key; using Matrix4 = OpenTK.Mathematics.Matrix4; using Vector2 = OpenTK.Mathematics.Vector2; using Vector3 = OpenTK.Mathematics.Vector3; namespace LorviTix;
public partial class NativeViewer
{
    void UpdateOrientationGizmo(bool force = false)
    {
        // With no scene or no GPU models the gizmo is hidden. The cached angles are reset to NaN,
        // because any difference with NaN is NaN, fails the `<` test below, and so forces a full
        // redraw once a model is present again.
        if (_scene is null || _gpu.Count == 0) { if (OrientationGizmo.Visibility != Visibility.Collapsed) OrientationGizmo.Visibility = Visibility.Collapsed; _gizmoYaw = _gizmoPitch = float.NaN; return; }
        // The transforms may be stale while the gizmo is collapsed, so becoming visible always
        // forces a redraw.
        if (OrientationGizmo.Visibility != Visibility.Visible) { OrientationGizmo.Visibility = Visibility.Visible; force = true; }
        if (!force && MathF.Abs(_yaw - _gizmoYaw) < 0.000001f && MathF.Abs(_pitch - _gizmoPitch) < 0.000001f) return;
        _gizmoYaw = _yaw; _gizmoPitch = _pitch;
        CameraBasis(_yaw, _pitch, out var right, out var up);
        var forward = Forward();
        PlaceAxis(GizmoXLine, GizmoX, GizmoXTransform, Vector3.UnitX, right, up, forward);
        PlaceAxis(GizmoYLine, GizmoY, GizmoYTransform, Vector3.UnitY, right, up, forward);
        PlaceAxis(GizmoZLine, GizmoZ, GizmoZTransform, Vector3.UnitZ, right, up, forward);
        // Bearing of the view direction in degrees, measured from +Y toward +X and shifted by the
        // ground compass offset. Adding 360 before `%` keeps the result in [0, 360). Example:
        // forward (1, 0, 0) with offset 0 gives atan2(1, 0) = 90°.
        var northAngle = (Math.Atan2(forward.X, forward.Y) * 180 / Math.PI + _groundCompassNorthDegrees + 360) % 360;
        // Rounds to the nearest whole degree and wraps, so 359.6 becomes floor(360.1) = 360, which
        // wraps to 0.
        var northDegree = (int)Math.Floor(northAngle + .5) % 360;
        var northRadians = northDegree * Math.PI / 180;
        // The marker sits on a radius-40 circle around the template centre (48, 48). At 0° it is
        // at (48, 8), straight up, and at 90° it is at (8, 48), on the left.
        var northLeft = 48 - Math.Sin(northRadians) * 40;
        var northTop = 48 - Math.Cos(northRadians) * 40;
        // A point counts as touching an axis label when it lies within 22 units of the label
        // centre (22² = 484). Label offsets are relative to the centre, so 48 is added back.
        bool Touching(double x, double y, TranslateTransform t) => Math.Pow(x - (48 + t.X), 2) + Math.Pow(y - (48 + t.Y), 2) < 484;
        if (Touching(northLeft, northTop, GizmoXTransform) || Touching(northLeft, northTop, GizmoYTransform) || Touching(northLeft, northTop, GizmoZTransform))
        {
            // On overlap, the marker slides 11 units along the circle's tangent. At 0° this moves
            // it from x 48 to x 37.
            northLeft -= Math.Cos(northRadians) * 11;
            northTop += Math.Sin(northRadians) * 11;
        }
        GizmoNorthTransform.X = northLeft - 48;
        GizmoNorthTransform.Y = northTop - 48;
        // Polaire camera heeft op top/bottom geen unieke compasrichting. Dan liggen beide
        // horizontale aslijnen mathematisch gelijk; toon expliciet de gezichtsrichting naast
        // de fysieke modelrichting in plaats van een schijnbaar bevroren kompas.
        if (MathF.Abs(forward.Z) > 0.985f)
        {
            // Near the poles the forward vector has almost no horizontal part, so the same bearing
            // formula is applied to the camera's up vector instead.
            var upwardForward = (Math.Atan2(up.X, up.Y) * 180 / Math.PI + _groundCompassNorthDegrees + 360) % 360;
            GizmoHeading.Text = $"{(forward.Z < 0 ? "van boven" : "van onder")} · N {(int)Math.Floor(upwardForward + .5) % 360}°";
        }
        else
        {
            // Rounds the bearing to one of the 45° sectors. The modulo wraps the top sector back
            // to the first entry of GizmoCompass, so bearings just under 360 land on the same
            // entry as 0.
            var north = (int)Math.Floor(northAngle / 45 + .5) % GizmoCompass.Length;
            GizmoHeading.Text = $"{GizmoCompass[north]} {northDegree}°";
        }
        // Counts real redraws only, because the early return above skips this line. The
        // diagnostics method reports the count.
        _orientationGizmoUpdates++;
    }

    /// <summary>
    /// Projects a unit world axis onto the camera's right and up vectors. The line ends at radius
    /// 30 and the label sits at radius 39. Screen y grows downward, so the up component is negated.
    /// A positive depth means the axis points away from the viewer along forward, and then both
    /// line and label are faded.
    /// </summary>
    static void PlaceAxis(Line line, Button label, TranslateTransform transform, Vector3 axis, Vector3 right, Vector3 up, Vector3 forward)
    {
        double center = 48, axisRadius = 30, labelRadius = 39;
        var x = Vector3.Dot(axis, right);
        var y = Vector3.Dot(axis, up);
        var depth = Vector3.Dot(axis, forward);
        line.X2 = center + x * axisRadius;
        line.Y2 = center - y * axisRadius;
        line.Opacity = depth > 0 ? .35 : .95;
        transform.X = x * labelRadius;
        transform.Y = -y * labelRadius;
        label.Opacity = depth > 0 ? .45 : 1;
    }

    void GizmoAxis_Click(object sender, RoutedEventArgs e)
    {
        // Only single-letter tags are used. Focus is returned to the viewer afterwards so keyboard
        // input keeps reaching it.
        if (sender is Button { Tag: string tag } && tag.Length == 1) OrientToAxis(tag[0]);
        Focus();
    }

    void OrientToAxis(char axis)
    {
        var forward = Forward();
        // Which of the two opposite views is chosen depends on whether the current view direction
        // already points along the positive axis. Clicking the same label from either side
        // therefore gives different results.
        var view = axis switch
        {
            'X' => Vector3.Dot(Vector3.UnitX, forward) > 0 ? StandardView.Left : StandardView.Right,
            'Y' => Vector3.Dot(Vector3.UnitY, forward) > 0 ? StandardView.Front : StandardView.Back,
            'Z' => Vector3.Dot(Vector3.UnitZ, forward) > 0 ? StandardView.Bottom : StandardView.Top,
            _ => (StandardView?)null,
        };
        // Any letter other than X, Y or Z yields null and leaves the camera alone.
        if (view is not null) SetStandardView(view.Value);
    }

    public OrientationGizmoDiagnostics GetOrientationGizmoDiagnostics()
    {
        // De snapshot is in ViewBox-coördinaten van het bestaande 96×96 template.
        UpdateOrientationGizmo(force: false);
        // The update above is not forced, so the counter in this snapshot grows only when the
        // camera has moved since the last redraw. Each label centre is the template centre plus
        // its offset.
        return new(OrientationGizmo.Visibility == Visibility.Visible,
            GizmoHeading.Text,
            48 + GizmoXTransform.X, 48 + GizmoXTransform.Y,
            48 + GizmoYTransform.X, 48 + GizmoYTransform.Y,
            48 + GizmoZTransform.X, 48 + GizmoZTransform.Y,
            _orientationGizmoUpdates);
    }

    /// <summary>
    /// Only the camera is changed here, and the history snapshot holds no yaw, pitch or eye.
    /// Standard views are therefore never recorded as review changes.
    /// </summary>
    public void SetStandardView(StandardView view)
    {
        if (_scene is null) return;
        // Orbits around the last picked point if there is one, otherwise around the scene centre,
        // at the reference distance.
        var target = _hasLastHit ? _lastHit : _sceneCenter;
        var dist = RefDist();
        var orientation = view switch
        {
            StandardView.Front => (yaw: MathF.PI / 2, pitch: 0f),
            StandardView.Back => (yaw: -MathF.PI / 2, pitch: 0f),
            StandardView.Left => (yaw: 0f, pitch: 0f),
            StandardView.Right => (yaw: MathF.PI, pitch: 0f),
            StandardView.Top => (yaw: -MathF.PI / 2, pitch: -ElMax),
            StandardView.Bottom => (yaw: MathF.PI / 2, pitch: ElMax),
            _ => (yaw: _yaw, pitch: _pitch)
        };
        _yaw = orientation.yaw; _pitch = orientation.pitch;
        // Places the eye behind the target along the new view direction, at the same distance.
        _eye = target - Forward() * dist;
        // Stores the target as the last hit, so a following standard view keeps the same pivot.
        _lastHit = target; _hasLastHit = true;
        // Cancels any running zoom toward an anchor and any surface snap, because both were
        // computed for the old camera.
        _zoomGoal = null; _zoomAnchorValid = false; InvalidateSurfaceSnap();
        _cullDirty = true; _shadowDirty = true; _idleT = 0;
        UpdateOrientationGizmo(force: true); Wake(true);
    }

    public void SetOrthographic(bool orthographic)
    {
        // The scope opens before the equality test, so an unchanged value still closes the scope,
        // and EndReviewMutation then finds equal states and records nothing.
        using var _ = BeginReviewMutation("Projectie");
        if (_orthographic == orthographic) return;
        _orthographic = orthographic;
        _zoomGoal = null; _zoomAnchorValid = false; InvalidateSurfaceSnap();
        _cullDirty = true; _shadowDirty = true; _idleT = 0; Wake(true);
    }

    public WorldPoint? GetSelectedWorldPoint()
    {
        // Returns null without a selection, with a non-positive _selAxis, or without a federation
        // origin. Otherwise the local selection point is shifted by the origin into world
        // coordinates.
        if (_selId < 0 || _selAxis <= 0 || _federationOrigin is null) return null;
        return new WorldPoint(_federationOrigin[0] + _selPoint.X, _federationOrigin[1] + _selPoint.Y, _federationOrigin[2] + _selPoint.Z);
    }

    public bool CanUndoReviewChange => _undoHistory.Count > 0;
    public bool CanRedoReviewChange => _redoHistory.Count > 0;

    ReviewMutationScope? BeginReviewMutation(string label)
    {
        // Returns null while a snapshot is being restored or when no models are loaded. A `using`
        // over a null scope is a no-op, so callers need no check.
        if (_reviewHistoryApplying || _gpu.Count == 0) return null;
        // Closes a pending nudge scope first, so the nudge gets its own undo entry ahead of this
        // edit. The flag skips this while that nudge scope itself is being opened.
        if (!_startingSectionNudgeHistory && _sectionNudgeHistory is not null) FlushSectionNudgeHistory();
        // Only the outermost scope takes the before-snapshot and the label, so nested edits merge
        // into a single entry.
        if (_reviewMutationDepth++ == 0) { _pendingReviewHistoryState = CaptureReviewHistoryState(); _pendingReviewHistoryLabel = label; }
        return new ReviewMutationScope(this);
    }

    void EndReviewMutation()
    {
        if (_reviewHistoryApplying || _reviewMutationDepth <= 0) return;
        if (--_reviewMutationDepth != 0) return;
        var state = _pendingReviewHistoryState; _pendingReviewHistoryState = null;
        // The entry is dropped when the model session changed between begin and end, or when all
        // models are gone.
        if (state is null || state.Generation != RuntimeGeneration || _gpu.Count == 0) return;
        var after = CaptureReviewHistoryState();
        // An edit that left everything as it was adds no entry and keeps the redo list intact.
        if (ReviewHistoryStatesEqual(state, after)) return;
        _undoHistory.Add(new(_pendingReviewHistoryLabel, state));
        // Caps the list by dropping the oldest entry. A new edit then invalidates everything that
        // could be redone.
        if (_undoHistory.Count > MaxReviewHistoryEntries) _undoHistory.RemoveAt(0);
        _redoHistory.Clear();
    }

    void ResetReviewHistory()
    {
        // Zeroing the depth makes any scope still open end without effect, since EndReviewMutation
        // returns when the depth is not positive.
        _undoHistory.Clear(); _redoHistory.Clear(); _pendingReviewHistoryState = null; _reviewMutationDepth = 0;
        _sectionDragHistory = null; _sectionNudgeHistoryTimer.Stop(); _sectionNudgeHistory = null;
    }

    public ReviewHistoryResult UndoReviewChange() => ApplyReviewHistoryStep(_undoHistory, _redoHistory, redo: false);
    public ReviewHistoryResult RedoReviewChange() => ApplyReviewHistoryStep(_redoHistory, _undoHistory, redo: true);

    /// <summary>
    /// Undo and redo share this step with the lists swapped. The restored entry leaves source, and
    /// the state it replaces goes to destination under the same label.
    /// </summary>
    ReviewHistoryResult ApplyReviewHistoryStep(List<ReviewHistoryEntry> source, List<ReviewHistoryEntry> destination, bool redo)
    {
        // Must run on the UI thread. A pending nudge is committed first, so it is the change that
        // gets undone.
        Dispatcher.VerifyAccess(); FlushSectionNudgeHistory();
        var emptyMessage = redo ? "Niets om opnieuw uit te voeren." : "Niets om ongedaan te maken.";
        if (source.Count == 0 || _gpu.Count == 0) return new(false, emptyMessage, _undoHistory.Count, _redoHistory.Count, false, false);
        // The last entry is only removed after a successful restore.
        var entry = source[^1];
        var current = CaptureReviewHistoryState();
        // Snapshots from an earlier model session cannot be applied, so the whole history is
        // cleared.
        if (entry.State.Generation != RuntimeGeneration) { ResetReviewHistory(); return new(false, "De modelsessie is gewijzigd; de oude geschiedenis is gewist.", 0, 0, false, false); }
        // These flags are returned so the caller can tell whether visibility or the colour mode
        // has to be refreshed.
        var visibilityChanged = !ReviewHistoryVisibilityEqual(current, entry.State);
        var colorModeChanged = current.ColorMode != entry.State.ColorMode;
        bool restored;
        // Keeps BeginReviewMutation from recording the changes the restore itself makes. The
        // finally clears the flag even if restoring throws.
        _reviewHistoryApplying = true;
        try { restored = TryRestoreReviewHistoryState(entry.State); }
        finally { _reviewHistoryApplying = false; }
        if (!restored) { ResetReviewHistory(); return new(false, "De reviewgeschiedenis paste niet meer bij deze modelsessie en is gewist.", 0, 0, false, false); }
        // The destination list gets the same size cap as new edits.
        source.RemoveAt(source.Count - 1); destination.Add(new(entry.Label, current)); if (destination.Count > MaxReviewHistoryEntries) destination.RemoveAt(0);
        var message = redo ? entry.Label + " opnieuw uitgevoerd." : entry.Label + " ongedaan gemaakt.";
        return new(true, message, _undoHistory.Count, _redoHistory.Count, visibilityChanged, colorModeChanged);
    }

    void BeginSectionNudgeHistory()
    {
        if (_sectionNudgeHistory is null)
        {
            // Marks that BeginReviewMutation is being entered to open the nudge scope itself.
            _startingSectionNudgeHistory = true;
            try { _sectionNudgeHistory = BeginReviewMutation("Doorsnede verplaatsen"); }
            finally { _startingSectionNudgeHistory = false; }
        }
        // No scope could be opened, for example during a restore or without models, so no timer is
        // started.
        if (_sectionNudgeHistory is null) return;
        // Stopping and starting restarts the countdown on every nudge.
        _sectionNudgeHistoryTimer.Stop(); _sectionNudgeHistoryTimer.Start();
    }

    void FlushSectionNudgeHistory()
    {
        _sectionNudgeHistoryTimer.Stop();
        // The field is cleared before Dispose, so code reached from the dispose sees no open
        // nudge.
        var scope = _sectionNudgeHistory; _sectionNudgeHistory = null; scope?.Dispose();
        // A shadow rebuild postponed during the nudge is applied now that the nudge is committed.
        CommitDeferredSectionShadow();
    }

    void DeferSectionShadowRebuild()
    {
        // The rebuild is postponed only while the section box is on. Otherwise the call does
        // nothing.
        if (_boxOn) _sectionShadowDeferred = true;
    }

    void CommitDeferredSectionShadow()
    {
        if (!_sectionShadowDeferred) return;
        _sectionShadowDeferred = false;
        _shadowDirty = true;
        Wake(immediate: true);
    }

    void InvalidateSectionShadowNow()
    {
        // Drops any postponed rebuild, because the shadow is rebuilt right away instead.
        _sectionShadowDeferred = false;
        _shadowDirty = true;
    }

    ReviewHistoryState CaptureReviewHistoryState()
    {
        var models = new ReviewModelHistoryState[_gpu.Count];
        for (var m = 0; m < _gpu.Count; m++)
        {
            var gpu = _gpu[m];
            // Packs element visibility eight per byte, lowest bit first. Example: 10 elements need
            // (10+7)/8 = 2 bytes, and element 9 is bit 1 of byte 1.
            var bytes = new byte[(gpu.ElementVisible.Length + 7) / 8];
            for (var i = 0; i < gpu.ElementVisible.Length; i++) if (gpu.ElementVisible[i]) bytes[i >> 3] |= (byte)(1 << (i & 7));
            models[m] = new(gpu.Slot, gpu.ModelVisible, gpu.ElementVisible.Length, bytes);
        }
        // The space-hidden list is saved only if it belongs to the current session and selection
        // revision. Otherwise an empty list is stored.
        var spaceHiddenIsReusable = _spaceHiddenElements.Length > 0 && _spaceHiddenRuntimeGeneration == RuntimeGeneration && _spaceHiddenSelectionRevision == _selectionRevision;
        // Arrays are cloned so later edits to the live arrays do not change the snapshot.
        // Isolation ids are sorted so that a different order does not make equal states compare
        // unequal.
        return new()
        {
            Generation = RuntimeGeneration,
            Models = models,
            Selection = _selection.Snapshot(),
            Isolation = _isolation.OrderBy(id => id).ToArray(),
            SpaceHiddenElements = spaceHiddenIsReusable ? (int[])_spaceHiddenElements.Clone() : [],
            BoxOn = _boxOn,
            FreeSectionPlane = _freeSectionPlane,
            Box = (float[])_box.Clone(),
            ActiveFace = _activeFace,
            SelectedFace = _selectedFace,
            SectionPlaneMask = _sectionPlaneMask,
            SectionPlanePoints = (Vector3[])_sectionPlanePoints.Clone(),
            SectionPlaneNormals = (Vector3[])_sectionPlaneNormals.Clone(),
            SectionPoint = _sectionPoint,
            SectionNormal = _sectionNormal,
            Orthographic = _orthographic,
            ColorMode = _colorMode,
            Measurements = _measurements.Select(measure => new ReviewMeasurementHistoryState(measure.Start, measure.End, measure.Force3D)).ToArray(),
            SelectedMeasurement = _selectedMeasurement
        };
    }

    static bool ReviewHistoryStatesEqual(ReviewHistoryState left, ReviewHistoryState right)
    {
        // Cheap scalar fields are checked first, then the arrays, then each model's bits and each
        // measurement in turn.
        if (left.Generation != right.Generation || left.Models.Length != right.Models.Length ||
            left.BoxOn != right.BoxOn || left.FreeSectionPlane != right.FreeSectionPlane ||
            left.ActiveFace != right.ActiveFace || left.SelectedFace != right.SelectedFace ||
            left.SectionPlaneMask != right.SectionPlaneMask || left.SectionPoint != right.SectionPoint || left.SectionNormal != right.SectionNormal ||
            left.Orthographic != right.Orthographic || left.ColorMode != right.ColorMode ||
            left.SelectedMeasurement != right.SelectedMeasurement ||
            !left.Box.AsSpan().SequenceEqual(right.Box) ||
            !left.SectionPlanePoints.AsSpan().SequenceEqual(right.SectionPlanePoints) ||
            !left.SectionPlaneNormals.AsSpan().SequenceEqual(right.SectionPlaneNormals) ||
            !left.Selection.AsSpan().SequenceEqual(right.Selection) ||
            !left.Isolation.AsSpan().SequenceEqual(right.Isolation) ||
            !left.SpaceHiddenElements.AsSpan().SequenceEqual(right.SpaceHiddenElements) ||
            left.Measurements.Length != right.Measurements.Length)
            return false;
        for (var m = 0; m < left.Models.Length; m++)
        {
            var a = left.Models[m]; var b = right.Models[m];
            if (a.Slot != b.Slot || a.ModelVisible != b.ModelVisible || a.ElementCount != b.ElementCount ||
                !a.VisibilityBits.AsSpan().SequenceEqual(b.VisibilityBits)) return false;
        }
        for (var i = 0; i < left.Measurements.Length; i++) if (left.Measurements[i] != right.Measurements[i]) return false;
        return true;
    }

    /// <summary>
    /// Compares only model and element visibility, which tells undo and redo whether visibility
    /// changes.
    /// </summary>
    static bool ReviewHistoryVisibilityEqual(ReviewHistoryState left, ReviewHistoryState right)
    {
        if (left.Models.Length != right.Models.Length) return false;
        for (var m = 0; m < left.Models.Length; m++)
        {
            var a = left.Models[m]; var b = right.Models[m];
            if (a.Slot != b.Slot || a.ModelVisible != b.ModelVisible || a.ElementCount != b.ElementCount ||
                !a.VisibilityBits.AsSpan().SequenceEqual(b.VisibilityBits)) return false;
        }
        return true;
    }

    bool TryRestoreReviewHistoryState(ReviewHistoryState state)
    {
        // Every model is checked against the live one before anything is written, so a mismatch
        // returns false with the visibility arrays untouched.
        if (state.Generation != RuntimeGeneration || state.Models.Length != _gpu.Count) return false;
        EnsureVis();
        for (var m = 0; m < state.Models.Length; m++)
        {
            var model = state.Models[m]; var gpu = _gpu[m];
            if (model.Slot != gpu.Slot || model.ElementCount != gpu.ElementVisible.Length ||
                model.VisibilityBits.Length != (gpu.ElementVisible.Length + 7) / 8) return false;
        }
        for (var m = 0; m < state.Models.Length; m++)
        {
            var saved = state.Models[m]; var gpu = _gpu[m];
            gpu.ModelVisible = saved.ModelVisible; _modelVisible[m] = saved.ModelVisible;
            for (var i = 0; i < gpu.ElementVisible.Length; i++)
            {
                var visible = (saved.VisibilityBits[i >> 3] & (1 << (i & 7))) != 0;
                gpu.ElementVisible[i] = visible;
                var id = (int)gpu.IdBase + i;
                // Bits 1–3 of the state byte are cleared, and bit 1 (value 2) is set for hidden
                // elements. Example: 0x0F hidden gives (0x0F & 0xF1) | 2 = 0x03. Ids outside the
                // state array are skipped.
                if (id >= 0 && id < _stateData.Length) _stateData[id] = (byte)((_stateData[id] & 0xf1) | (visible ? 0 : 2));
            }
        }
        _stateSelectedIds.Clear(); _stateIsolatedIds.Clear(); _selection.Clear(); _isolation.Clear();
        // Ids that are no longer interactable are left out of the restored selection and
        // isolation.
        foreach (var id in state.Selection) if (IsInteractableGlobal(id)) _selection.Toggle(id);
        foreach (var id in state.Isolation) if (IsInteractableGlobal(id)) _isolation.Add(id);
        // The picked point is cleared, so GetSelectedWorldPoint returns null after an undo or
        // redo.
        _selPoint = default; _selAxis = 0; _selNormal = default; _selSurfaceGlobal = -1; _selSurfaceGeneration = -1;
        // Copying only up to the shorter length tolerates a snapshot whose array size differs from
        // the live one.
        _boxOn = state.BoxOn; _freeSectionPlane = state.FreeSectionPlane; Array.Copy(state.Box, _box, Math.Min(state.Box.Length, _box.Length));
        _sectionPlaneMask = state.SectionPlaneMask;
        Array.Copy(state.SectionPlanePoints, _sectionPlanePoints, Math.Min(state.SectionPlanePoints.Length, _sectionPlanePoints.Length));
        Array.Copy(state.SectionPlaneNormals, _sectionPlaneNormals, Math.Min(state.SectionPlaneNormals.Length, _sectionPlaneNormals.Length));
        _activeFace = state.ActiveFace; _selectedFace = state.SelectedFace; _sectionPoint = state.SectionPoint; _sectionNormal = state.SectionNormal;
        _orthographic = state.Orthographic; var colorChanged = _colorMode != state.ColorMode;
        // colorChanged compares with the requested mode. If that mode is unavailable now, Default
        // is used instead.
        _colorMode = IsColorModeAvailable(state.ColorMode) ? state.ColorMode : ColorMode.Default; if (colorChanged) RebuildSemanticColorData();
        _measurements.Clear(); foreach (var measure in state.Measurements) _measurements.Add(CreateMeasure(measure.Start, measure.End, measure.Force3D));
        // An out-of-range measurement index becomes -1, meaning nothing is selected.
        _selectedMeasurement = state.SelectedMeasurement >= 0 && state.SelectedMeasurement < _measurements.Count ? state.SelectedMeasurement : -1;
        _measurePts = 0; _measurePreviewValid = false; _measureDirty = true;
        ClearSpaceVisibilityRestore();
        // An id is kept only if its model is visible and the element is still hidden after the
        // restore.
        var restoredSpaceHidden = state.SpaceHiddenElements.Where(id =>
        {
            var savedModel = ModelOfId(id);
            if (savedModel < 0 || !_gpu[savedModel].ModelVisible) return false;
            var local = id - (int)_gpu[savedModel].IdBase;
            return local >= 0 && local < _gpu[savedModel].ElementVisible.Length && !_gpu[savedModel].ElementVisible[local];
        }).ToArray();
        _stateDirty = true; InvalidateSectionShadowNow(); _cullDirty = true; _boxDirty = true; _zoomGoal = null; _zoomAnchorValid = false; InvalidateSurfaceSnap();
        SyncInteractionStateBits(); SectionChanged?.Invoke(_boxOn); IsolateChanged?.Invoke(_isolation.Count > 0); NotifySelection(); NotifySelectionSetChanged();
        // The space-hidden list comes back only when every saved id passed the filter above.
        if (restoredSpaceHidden.Length == state.SpaceHiddenElements.Length && restoredSpaceHidden.Length > 0)
        {
            // Een eerdere ruimtevoorstelling blijft precies opheffbaar zolang de
            // zichtbaarheid intact is. Een latere wijziging vervalt voorgoed.
            _spaceHiddenElements = restoredSpaceHidden;
            _spaceHiddenRuntimeGeneration = RuntimeGeneration;
            _spaceHiddenSelectionRevision = _selectionRevision;
        }
        if (colorChanged) ColorModeChanged?.Invoke();
        // The measurement status message depends on whether any measurements exist and whether
        // measure mode is on.
        SetMeasureStatus(_measurements.Count == 0 ? _measureMode ? "Geen maatvoeringen; klik punt A." : "Geen maatvoeringen." : $"{_measurements.Count} maatvoeringen zichtbaar.");
        UpdateHud(); Wake(immediate: true); return true;
    }
}
