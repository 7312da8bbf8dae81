using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using Xbim.Ifc4.Interfaces;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    // ---- input probes -----------------------------------------------------------

    /// <summary>Finds a viewport point that picks a real element: the centre first, then a grid.</summary>
    internal bool TryFindPickableInputPoint(out Point viewportPoint, out Point screenPoint, out ElementKey expected)
    {
        viewportPoint = default;
        screenPoint = default;
        expected = default;
        if (_scene == null || GLView.ActualWidth < 2 || GLView.ActualHeight < 2)
            return false;

        double width = GLView.ActualWidth;
        double height = GLView.ActualHeight;
        var candidates = new List<Point> { new Point(width * 0.5, height * 0.5) };
        // Candidates are tried in list order, so the centre always wins when it picks an element;
        // the grid only covers fractions from 0.3 up to 0.75 in 0.15 steps, and
        // an empty grid leaves just the centre.
        for (double fy = 0.3; fy <= 0.75; fy += 0.15)
            for (double fx = 0.3; fx <= 0.75; fx += 0.15)
                candidates.Add(new Point(width * fx, height * fy));

        foreach (Point candidate in candidates)
        {
            // A hit on the background or on geometry with no element key is skipped, so the
            // returned point always maps back to a concrete element.
            if (!PurePick(candidate, out int global, out Vector3 _, out int _) || global < 0) continue;
            ElementKey? key = KeyFromGlobal(global);
            if (!key.HasValue) continue;
            viewportPoint = candidate;
            // The screen point is taken from the same candidate, so both outputs describe one
            // location; it is only valid while the control keeps its current placement on screen.
            screenPoint = GLView.PointToScreen(candidate);
            expected = key.Value;
            return true;
        }
        return false;
    }

    /// <summary>Builds a review context hit at a pickable point whose surface agrees with the picked element.</summary>
    internal bool TryFindReviewContextHit(out ReviewContextHit hit)
    {
        hit = default;
        if (!TryFindPickableInputPoint(out Point viewportPoint, out _, out ElementKey expected))
            return false;
        // The surface is picked again at the chosen point because the first probe does not return
        // a normal; both picks must agree on the element or no hit is returned.
        if (!PurePickSurface(viewportPoint, out int global, out Vector3 point, out int axis, out Vector3 normal) || global < 0)
            return false;
        ElementKey? key = KeyFromGlobal(global);
        if (!key.HasValue || key.Value != expected || !IsValidSurface(point, axis, normal))
            return false;
        // The hit records RuntimeGeneration, so TryActivateSection and CanActivateSection reject
        // it once the runtime generation changes.
        hit = new ReviewContextHit(key, point, axis, normal, RuntimeGeneration);
        return true;
    }

    /// <summary>Finds a visible section grip and a drag along its normal that stays within the plane's range.</summary>
    internal bool TryFindSectionGripInputGesture(out SectionInputGesture gesture, double travel = 70)
    {
        gesture = default;
        if (!_boxOn || GLView.ActualWidth < 2 || GLView.ActualHeight < 2)
            return false;

        // Grip centres and visibility are cached, so they are refreshed before any face is read.
        RefreshSectionGrips();
        double width = GLView.ActualWidth;
        double height = GLView.ActualHeight;
        for (int face = 0; face < 6; face++)
        {
            if (!_sectionGripVisible[face]) continue;
            Point center = _sectionGripCenters[face];
            // Grips within 24 DIP of the edge are skipped, so a drag can start without the pointer
            // landing on the viewport border.
            if (center.X < 24 || center.Y < 24 || center.X > width - 24 || center.Y > height - 24) continue;
            if (IsUnderSectionDock(center)) continue;
            if (TryBuildSectionGripGesture(face, center, travel, out gesture))
                return true;
        }
        return false;
    }

    private bool TryBuildSectionGripGesture(int face, Point start, double travel, out SectionInputGesture gesture)
    {
        gesture = default;
        // A face whose cue is not the default value gets no gesture.
        if (_sectionGripCue[face] != default)
            return false;

        Vector3 origin = _sectionGripWorld[face];
        Vector3 normal = _sectionGripNormals[face];
        // The probe step is 5% of the grip depth, at least 1 unit; for a depth of 400 it is 20.
        // The projected step only gives the screen direction of the normal, so its length does not
        // matter.
        float probe = Math.Max(1f, _sectionGripDepth[face] * 0.05f);
        if (!ProjectToViewport(origin + normal * probe, out Point ahead, out float _))
            return false;

        Vector direction = ahead - start;
        // A normal pointing almost straight at the camera projects to a near-zero screen vector,
        // which leaves no drag direction.
        if (direction.Length < 0.001)
            return false;
        direction /= direction.Length;

        double width = GLView.ActualWidth;
        double height = GLView.ActualHeight;
        float projection = GetSectionFaceProjection(face);
        // Drag distance is measured along the normal axis, closest to the ray under the cursor, so
        // start and end parameters share one origin.
        if (!float.IsFinite(projection) || !TryClosestAxisParameter(start, origin, normal, out float startParameter))
            return false;

        // Try the drag forwards first, then backwards, and keep the first one the plane can follow.
        for (int pass = 0; pass < 2; pass++)
        {
            Point end = start + direction * (pass == 0 ? travel : -travel);
            // The end point must stay 12 DIP inside the viewport on every side.
            if (end.X < 12.0 || end.Y < 12.0 ||
                end.X > width - 12.0 || end.Y > height - 12.0) continue;
            if (IsUnderSectionDock(end) || !TryClosestAxisParameter(end, origin, normal, out float endParameter)) continue;

            // The plane moves by the same world distance as the cursor along the axis; a start
            // projection of 100 with parameters 0 and 35 asks for 135.
            float requested = projection + (endParameter - startParameter);
            bool freePlane = _freeSectionPlane && IsSectionPlaneActive(face);
            float clamped = freePlane ? ClampFreeSectionPlaneProjection(face, requested) : requested;
            // A drag that clamping would shorten by more than 0.01 is rejected, so the gesture's
            // target is always where the plane really ends up.
            if (Math.Abs(clamped - requested) > 0.01f) continue;

            // Free planes store the projection itself; fixed box faces store a signed bound, so
            // the projection is converted.
            float target = freePlane ? clamped : SectionProjectionToPosition(face, clamped);
            gesture = new SectionInputGesture(start, end, GLView.PointToScreen(start), GLView.PointToScreen(end),
                face, GetSectionFacePosition(face), target, SectionTravelSpan(face));
            return true;
        }
        return false;
    }

    /// <summary>Finds a point on the cut model, away from grips and docks, that picks an element.</summary>
    internal bool TryFindSectionClickThroughInputPoint(out Point viewportPoint, out Point screenPoint, out ElementKey expected)
    {
        viewportPoint = default;
        screenPoint = default;
        expected = default;
        if (!_boxOn || GLView.ActualWidth < 2 || GLView.ActualHeight < 2)
            return false;

        RefreshSectionGrips();
        double width = GLView.ActualWidth;
        double height = GLView.ActualHeight;
        for (int row = 1; row <= 15; row++)
        {
            for (int column = 1; column <= 15; column++)
            {
                // Columns and rows 1 to 15 are divided by 16, so this grid covers 1/16 to 15/16 of
                // the viewport.
                var candidate = new Point(width * column / 16.0, height * row / 16.0);
                if (IsNearSectionGrip(candidate) || IsUnderSectionDock(candidate)) continue;
                // The point must first hit a section plane and then pick an element through the
                // cut; either miss skips the candidate.
                if (PickPlane(candidate, out Vector3 _) < 0) continue;
                if (!PurePickSurface(candidate, out int global, out Vector3 _, out int _, out Vector3 _) || global < 0) continue;
                ElementKey? key = KeyFromGlobal(global);
                if (!key.HasValue) continue;
                viewportPoint = candidate;
                screenPoint = GLView.PointToScreen(candidate);
                expected = key.Value;
                return true;
            }
        }
        return false;
    }

    /// <summary>Finds a point on the cut model, away from grips and docks, where an orbit can start.</summary>
    internal bool TryFindSectionOrbitInputPoint(out Point viewportPoint)
    {
        viewportPoint = default;
        if (!_boxOn || GLView.ActualWidth < 2 || GLView.ActualHeight < 2)
            return false;

        RefreshSectionGrips();
        double width = GLView.ActualWidth;
        double height = GLView.ActualHeight;
        for (int row = 2; row <= 18; row++)
        {
            for (int column = 2; column <= 18; column++)
            {
                // Rows and columns 2 to 18 of 20 keep candidates at least 10% of the size away
                // from every edge.
                var candidate = new Point(width * column / 20, height * row / 20);
                if (IsNearSectionGrip(candidate) || IsUnderSectionDock(candidate)) continue;
                if (PickPlane(candidate, out Vector3 _) >= 0)
                {
                    viewportPoint = candidate;
                    return true;
                }
            }
        }
        return false;
    }

    private bool IsNearSectionGrip(Point viewportPoint)
    {
        // This 24 DIP radius matches the edge margin used for grip gestures; hidden grips never
        // block a point.
        double radius = 24;
        for (int face = 0; face < 6; face++)
        {
            if (_sectionGripVisible[face] && (viewportPoint - _sectionGripCenters[face]).LengthSquared <= radius * radius)
                return true;
        }
        return false;
    }

    private bool IsUnderSectionDock(Point viewportPoint)
        => IsPointOverElement(SectionHandleDock, viewportPoint, GLView) ||
           IsPointOverElement(OrientationGizmo, viewportPoint, GLView) ||
           IsPointOverElement(NavigationMapPanel, viewportPoint, GLView);

    internal bool IsSectionFaceSelected(int face) => _selectedFace == face;

    internal bool TryGetSectionGripViewportPoint(int face, out Point viewportPoint)
    {
        viewportPoint = default;
        RefreshSectionGrips();
        if (face < 0 || face >= 6 || !_sectionGripVisible[face])
            return false;
        viewportPoint = _sectionGripCenters[face];
        return true;
    }

    internal CameraInputState GetCameraInputState() => new CameraInputState(_eye, _yaw, _pitch);

    internal bool IsCameraGestureActive => _drag && !_faceDrag;

    internal float GetSectionFacePosition(int face)
    {
        // A free plane's position is its point dotted with its normal; on a fixed box it is the
        // raw bound, and NaN when the face is out of range.
        if (_freeSectionPlane && IsSectionPlaneActive(face))
            return Vector3.Dot(_sectionPlanePoints[face], _sectionPlaneNormals[face]);
        return face < 0 || face >= 6 ? float.NaN : _box[face];
    }

    private float GetSectionFaceProjection(int face)
    {
        if (!TryGetSectionPlaneReference(face, out Vector3 point, out Vector3 normal))
            return float.NaN;
        return Vector3.Dot(point, normal);
    }

    /// <summary>Lower box faces look down their axis, so their projection is the negated bound.</summary>
    private static float SectionProjectionToPosition(int face, float projection)
    {
        if (face < 0 || face >= 6)
            return float.NaN;
        // Even faces are the lower bounds: a lower X bound of 2 has projection -2, and converting
        // -2 gives back 2.
        return projection * (face % 2 == 0 ? -1f : 1f);
    }

    private void SetSectionFaceProjection(int face, float requested)
    {
        if (!float.IsFinite(requested) || face < 0 || face >= 6)
            return;
        if (_freeSectionPlane && IsSectionPlaneActive(face))
        {
            // Active free planes take the projection as is; all other faces go through the box
            // bound conversion.
            SetFreeSectionPlaneProjection(face, requested);
            return;
        }
        SetFace(face, SectionProjectionToPosition(face, requested));
    }

    public event Action<bool>? SectionChanged;
    public event Action<bool>? SectionPlacementChanged;
    public event Action<bool>? MeasureChanged;
    public event Action<string>? MeasureStatusChanged;
    public event Action<bool>? IsolateChanged;
    public event Action<ReviewContextHit>? ReviewContextRequested;
    public event Action<MeasureSnapPreparationUpdate>? MeasureSnapPreparationChanged;
    public event Action? LoadCompleted;
    public event Action<string>? LoadFailed;
    public void ToggleIsolate()
    {
        using ReviewMutationScope _ = BeginReviewMutation("Isolatie");
        // One deliberate button with two obvious jobs: first select to isolate, then
        // restore the full model. Esc/empty click clears the selection but does not
        // silently discard an isolation that the user explicitly created.
        if (_isolation.Count > 0)
            ClearIsolationOnly();
        else
            StartIsolationFromSelection();
    }
    public event Action<string>? SectionStatusChanged;

    /// <summary>Announce non-selection section edits (nudge) so companion panels refresh.</summary>
    private void SectionStatus(string message) => SectionStatusChanged?.Invoke(message);

    // ---- sections (review workflow) --------------------------------------------

    public event Action<int, int>? UserMarksCarried;

    /// <summary>True when the current section is bound to a concrete selected element.</summary>
    public bool HasSelectedSection => IsSectionSlotSelectable(_selectedFace);
    /// <summary>True when a multi-element selection can create a normalized section envelope.</summary>
    public bool CanCreateSectionBox => _scene != null && _selection.Count > 0;

    /// <summary>Deletes one selected section plane without wiping the other active planes.</summary>
    public bool RemoveSelectedSection() => _selectedFace >= 0 && RemoveSectionPlane(_selectedFace);

    /// <summary>Deletes exactly one plane from the dock. Other active planes stay in place.</summary>
    public bool RemoveSectionPlane(int slot)
    {
        if (!IsSectionSlotSelectable(slot))
            return false;

        using ReviewMutationScope mutation = BeginReviewMutation("Doorsnede verwijderen");
        InvalidateSurfaceSnap();

        if (_freeSectionPlane)
        {
            // Only the mask bit is cleared; point and normal stay in their slots for undo.
            _sectionPlaneMask &= ~(1 << slot); // this slot empties; its values stay for undo
            if (_selectedFace == slot) _selectedFace = -1;
            if (_hoverFace == slot) _hoverFace = -1;
            if (_dockHoverFace == slot) _dockHoverFace = -1;

            int next = FirstActiveSectionPlane();
            if (next < 0)
                ClearSectionClipping();
            else
            {
                // The active plane moves only when it was the removed one or is no longer active,
                // so the readout of another plane is kept.
                if (_activeFace == slot || !IsSectionPlaneActive(_activeFace))
                    SetActiveSectionPlane(next);
            }
        }
        else ClearSectionClipping(); // legacy fixed AABB: it is all one section

        _boxDirty = true;
        InvalidateSectionShadowNow();
        UpdateHud();
        SectionChanged?.Invoke(_boxOn);
        SectionStatus(_boxOn
            ? $"Doorsnede verwijderd · {SectionPlaneCount} blijven actief (Ctrl+Z zet hem terug)"
            : "Laatste doorsnede verwijderd (Ctrl+Z zet hem terug)");
        Wake(true);
        return true;
    }

    /// <summary>Flips one plane's reference normal, so the opposite half is clipped
    /// immediately without creating a new plane.</summary>
    public bool FlipSectionPlane(int slot)
    {
        if (!IsSectionSlotSelectable(slot)) return false;
        if (!_freeSectionPlane)
        {
            // On an edited fixed box, a face that still sits on the model bound cuts nothing
            // and is not a plane of its own, so flipping it is skipped.
            bool edited = false;
            for (int i = 0; i < 6; i++)
                edited |= (i % 2 == 0 ? _box[i] - _world[i] : _world[i] - _box[i]) > 1e-5f;
            // This is how far the face being flipped has moved inward; at or below 1e-5 it still
            // lies on the model bound.
            float oppositeValue = slot % 2 == 0 ? _box[slot] - _world[slot] : _world[slot] - _box[slot];
            if (edited && oppositeValue <= 1e-5f)
            {
                SectionStatus("Omdraaien overgeslagen: dit boxvlak snijdt niets en is geen los vlak.");
                return false;
            }
        }
        using ReviewMutationScope _ = BeginReviewMutation("Doorsnede omdraaien");
        // The box must become free planes before a single normal can be flipped; after conversion
        // the slot may still be inactive, and then nothing changes.
        if (!_freeSectionPlane) ConvertLegacySectionBoxToPlanes();
        if (!IsSectionPlaneActive(slot)) return false;
        Vector3 normal = _sectionPlaneNormals[slot];
        // A zero, tiny or non-finite normal would give NaN when normalized, so it is left
        // unchanged.
        if (!float.IsFinite(normal.LengthSquared) || normal.LengthSquared < 1e-8f) return false;
        _sectionPlaneNormals[slot] = -Vector3.Normalize(normal);
        SelectSectionSlot(slot);
        InvalidateSurfaceSnap();
        _boxDirty = true;
        InvalidateSectionShadowNow();
        UpdateHud();
        SectionChanged?.Invoke(_boxOn);
        string kind = SectionPlaneName(slot);
        SectionStatus(kind == "Schuin"
            ? $"Doorsnede {SectionDockNumber(slot)} omgedraaid: de andere kant is nu weggeknipt (Ctrl+Z = terug)"
            : $"Doorsnede {SectionDockNumber(slot)} omgedraaid: nu is {kind.ToLowerInvariant()} weggeknipt (Ctrl+Z = terug)");
        Wake(true);
        return true;
    }

    /// <summary>Clears every active plane, irrespective of which one is currently selected.</summary>
    public bool ClearAllSections()
    {
        if (!_boxOn)
            return false;

        using ReviewMutationScope mutation = BeginReviewMutation("Alle doorsneden wissen");
        int count = SectionPlaneCount;
        // Clearing everything also ends an unfinished placement.
        SetSectionPlacementMode(false);
        InvalidateSurfaceSnap();
        ClearSectionClipping();
        _boxDirty = true;
        InvalidateSectionShadowNow();
        UpdateHud();
        SectionChanged?.Invoke(false);
        SectionStatus(count == 1
            ? "Doorsnede gewist (Ctrl+Z zet hem terug)"
            : $"{count} doorsneden gewist (Ctrl+Z zet ze terug)");
        Wake(true);
        return true;
    }

    /// <summary>
    /// Bounds the current selection with a six-plane clip.
    /// The margin is small and capped: a ten-metre-wide element cannot create
    /// a huge hollow section, while ordinary members and ducts retain enough nearby
    /// context to be readable when the section is orbited.
    /// </summary>
    public bool CreateSectionBoxAroundSelection()
    {
        if (_scene == null || _selection.Count == 0)
        {
            SectionStatus("Doorsnedebox: selecteer eerst een of meer elementen.");
            return false;
        }

        if (!TryGetSelectionBounds(out Vector3 selectedMin, out Vector3 selectedMax))
        {
            SectionStatus("Doorsnedebox overgeslagen: de selectie heeft geen bruikbare geometrie.");
            return false;
        }

        float span = Math.Max(selectedMax.X - selectedMin.X,
            Math.Max(selectedMax.Y - selectedMin.Y, selectedMax.Z - selectedMin.Z));
        // The margin is 5% of the largest extent within the min and max constants; a 2000 span
        // gives 100 before clamping.
        float margin = Math.Clamp(span * 0.05f, SectionBoxMinMarginMm, SectionBoxMaxMarginMm);
        Vector3 modelMin = new(_world[0], _world[2], _world[4]);
        Vector3 modelMax = new(_world[1], _world[3], _world[5]);
        // The grown box is cut back to the model bounds; if the result is empty on any axis, the
        // selection lies outside the model.
        selectedMin = Vector3.ComponentMax(selectedMin - new Vector3(margin), modelMin);
        selectedMax = Vector3.ComponentMin(selectedMax + new Vector3(margin), modelMax);
        if (selectedMin.X > selectedMax.X || selectedMin.Y > selectedMax.Y || selectedMin.Z > selectedMax.Z)
        {
            SectionStatus("Doorsnedebox overgeslagen: de selectie ligt buiten de modelgrenzen.");
            return false;
        }

        using ReviewMutationScope mutation = BeginReviewMutation("Doorsnedebox om selectie");
        SetSectionPlacementMode(false);
        InvalidateSurfaceSnap();
        ClearSectionPlaneSet();
        // The fixed box is reset to the full model, so only the six free planes cut.
        Array.Copy(_world, _box, _world.Length);
        Vector3 center = (selectedMin + selectedMax) * 0.5f;
        for (int i = 0; i < 6; i++)
        {
            Vector3 point = center;
            float value = (i / 2) switch
            {
                0 => i % 2 == 0 ? selectedMin.X : selectedMax.X,
                1 => i % 2 == 0 ? selectedMin.Y : selectedMax.Y,
                _ => i % 2 == 0 ? selectedMin.Z : selectedMax.Z
            };
            // Each plane point is the box centre moved to its face on that face's axis; slot i / 2
            // picks the axis and an even slot the minimum.
            if (i < 2) point.X = value; else if (i < 4) point.Y = value; else point.Z = value;
            _sectionPlanePoints[i] = point;
            _sectionPlaneNormals[i] = AxisSectionNormal(i);
            _sectionPlaneMask |= 1 << i;
        }
        _freeSectionPlane = true;
        _boxOn = true;
        SetActiveSectionPlane(5); // numeric readouts for a normalized box use model Z
        _selectedFace = -1; _hoverFace = -1; _dockHoverFace = -1;
        _boxDirty = true;
        InvalidateSectionShadowNow();
        UpdateHud();
        SectionChanged?.Invoke(true);
        int selectedCount = _selection.Count;
        SectionStatus($"Doorsnedebox om {selectedCount} {(selectedCount == 1 ? "element" : "elementen")} · sleep een greep om een zijde te verplaatsen");
        Wake(true);
        return true;
    }

    private bool TryGetSelectionBounds(out Vector3 min, out Vector3 max)
    {
        min = new Vector3(float.PositiveInfinity);
        max = new Vector3(float.NegativeInfinity);
        bool found = false;
        // Clash world boxes are already tessellation-free AABBs for instanced and batched
        // geometry. Only boxes whose source row is currently selected are taken.
        foreach (GpuModel g in _gpu)
        {
            // Only full rows that have an id are read, so arrays of different lengths cannot index
            // past their ends.
            int rows = Math.Min(g.ClashElementIds.Length, g.ClashBoxes.Length / 6);
            for (int row = 0; row < rows; row++)
            {
                int localId = g.ClashElementIds[row];
                // Ids are local per GPU model; IdBase turns them into the global ids kept in the
                // selection.
                if (localId < 0 || !_selection.Contains((int)g.IdBase + localId)) continue;
                int b = row * 6;
                var boxMin = new Vector3(g.ClashBoxes[b], g.ClashBoxes[b + 1], g.ClashBoxes[b + 2]);
                var boxMax = new Vector3(g.ClashBoxes[b + 3], g.ClashBoxes[b + 4], g.ClashBoxes[b + 5]);
                // Boxes with non-finite values are skipped so they cannot spread infinity or NaN
                // into the bounds.
                if (!float.IsFinite(boxMin.X) || !float.IsFinite(boxMin.Y) || !float.IsFinite(boxMin.Z) ||
                    !float.IsFinite(boxMax.X) || !float.IsFinite(boxMax.Y) || !float.IsFinite(boxMax.Z)) continue;
                min = Vector3.ComponentMin(min, boxMin);
                max = Vector3.ComponentMax(max, boxMax);
                found = true;
            }
        }
        // The start values are ±infinity, so found alone would pass an inverted result; the order
        // checks guard it.
        return found && min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z;
    }

    /// <summary>Makes one section plane the selected and active plane.</summary>
    private void SelectSectionSlot(int slot)
    {
        if (!IsSectionSlotSelectable(slot)) return;
        if (_freeSectionPlane) SetActiveSectionPlane(slot);
        else _activeFace = slot;
        _selectedFace = slot;
        _selectedMeasurement = -1; // one selected section plane is the sole visible handle
        _boxDirty = true;
        UpdateHud();
        Wake(true);
    }

    private void SelectSectionSlotFromDock(int slot)
    {
        if (!IsSectionSlotSelectable(slot)) return;
        SelectSectionSlot(slot);
        SectionStatus(SectionSelectedHint(slot));
    }

    private void DeselectSectionPlane()
    {
        if (_selectedFace < 0) return;
        _selectedFace = -1;
        _boxDirty = true;
        UpdateHud();
        Wake(true);
    }

    private string SectionSelectedHint(int slot)
        => $"Doorsnede {SectionDockNumber(slot)} · {SectionPlaneName(slot)} gekozen: sleep het vlak, of ↑ ↓ / Ctrl+scroll " +
           "verschuift, Delete verwijdert, dubbelklik op de greep draait om, Esc laat los";

    /// <summary>Nudge the selected section plane along its normal: +1 opens, -1 closes.</summary>
    private bool NudgeSelectedSection(int direction)
    {
        if (!_boxOn)
            return false; // no active planes -> let the app panel handle arrows
        if (!IsSectionSlotSelectable(_selectedFace))
        {
            SectionStatus("Kies eerst een doorsnede: klik de greep in het model of een regel in het paneel.");
            return false;
        }

        BeginSectionNudgeHistory();
        // One step is the amount a single 120-unit wheel notch moves, with the sign set by
        // direction.
        MoveSectionAlongAxis(_selectedFace, SectionWheelStep(_selectedFace, 120) * Math.Sign(direction));
        UpdateHud();
        _idleT = 0;
        Wake(false);
        return true;
    }

    public bool ToggleSection()
    {
        using ReviewMutationScope _ = BeginReviewMutation("Doorsnede");
        if (_boxOn)
        {
            InvalidateSurfaceSnap();
            ClearSectionClipping();
            _boxDirty = true;          // refresh both the grip and its tessellated gizmo
            InvalidateSectionShadowNow(); // the occluder vanished - the wall must not stay dark
            UpdateHud();
            SectionChanged?.Invoke(false);
            Wake(true);
            return true;
        }

        // The remembered surface is used only while it belongs to the current primary selection
        // and runtime generation.
        if (_selSurfaceGlobal != _selection.Primary || _selSurfaceGeneration != RuntimeGeneration || !IsInteractableGlobal(_selSurfaceGlobal))
            return false; // the remembered surface no longer belongs to the current selection

        return ActivateSectionOnSurface(_selPoint, _selAxis, _selNormal, resetBox: true, insetMm: 1f);
    }

    public bool ToggleSectionPlacement()
    {
        if (_sectionPlacementMode)
        {
            SetSectionPlacementMode(false);
            return true;
        }

        // Measuring and section placement exclude each other; leaving measure mode drops any
        // half-made measurement.
        if (_measureMode)
        {
            _measureMode = false;
            _measurePts = 0;
            _measurePreviewValid = false;
            _measureDirty = true;
            SetMeasureSnapUiActive(false);
            MeasureChanged?.Invoke(false);
        }
        SetSectionPlacementMode(true);
        return true;
    }

    private void SetSectionPlacementMode(bool active)
    {
        // Setting the current value again returns early, so listeners never get a change that did
        // not happen.
        if (_sectionPlacementMode == active)
            return;

        _sectionPlacementMode = active;
        InvalidateSurfaceSnap(); // the two tools select different surfaces at the same cursor
        // The cross cursor stays while either tool is active.
        if (GLView != null)
            GLView.Cursor = _measureMode || _sectionPlacementMode ? Cursors.Cross : Cursors.Arrow;
        SectionPlacementChanged?.Invoke(active);
        Wake(true);
    }


    /// <summary>Activate or replace a section from a freshly captured Review visual context.</summary>
    public bool TryActivateSection(ReviewContextHit hit)
    {
        if (!hit.HasSurface || hit.Generation != RuntimeGeneration || !hit.Element.HasValue)
            return false;
        // The element key is mapped back to a global id now, because the element may have gone or
        // become non-interactable since the hit was taken.
        int global = GlobalFromKey(hit.Element.Value);
        if (global < 0 || !IsInteractableGlobal(global))
            return false;
        return ActivateSectionOnSurface(hit.Point, hit.Axis, hit.Normal, resetBox: true, insetMm: 1f);
    }

    /// <summary>Non-mutating preflight for the visual context menu's Section command.</summary>
    public bool CanActivateSection(ReviewContextHit hit)
    {
        if (!hit.HasSurface || hit.Generation != RuntimeGeneration || !hit.Element.HasValue)
            return false;
        int global = GlobalFromKey(hit.Element.Value);
        return global >= 0 && IsInteractableGlobal(global);
    }

    // ---- measure ---------------------------------------------------------------
    public void ToggleMeasure()
    {
        // Turning measure on ends section placement; turning it off keeps the saved measurements
        // and drops only the points in progress.
        if (!_measureMode && _sectionPlacementMode)
            SetSectionPlacementMode(false);
        _measureMode = !_measureMode;
        if (!_measureMode) { _measurePts = 0; _measurePreviewValid = false; _measureDirty = true; }
        InvalidateSurfaceSnap();
        SetMeasureSnapUiActive(_measureMode);
        GLView.Cursor = _measureMode ? Cursors.Cross : Cursors.Arrow;
        string kept = _measurements.Count == 0 ? "" :
            _measurements.Count == 1 ? " · 1 bewaarde maat zichtbaar" : $" · {_measurements.Count} bewaarde maten zichtbaar";
        string stoppedText = _measurements.Count == 1
            ? "1 maatvoering blijft zichtbaar"
            : $"{_measurements.Count} maatvoeringen blijven zichtbaar";
        SetMeasureStatus(_measureMode
            ? $"Meten actief{kept} · snap {MeasureSnapModeLabel(_measureSnapMode)} — klik punt A en B; Shift op B = schuine 3D-afstand."
            : _measurements.Count == 0 ? "Meten uit." : "Meten uit — " + stoppedText + "; klik een maat voor details of Delete.");
        MeasureChanged?.Invoke(_measureMode);
        Wake(true);
    }

    public void SetMeasureSnapMode(MeasureSnapMode mode)
    {
        // Undefined enum values are ignored, so the radio buttons never show a mode that is not
        // applied.
        if (!Enum.IsDefined<MeasureSnapMode>(mode)) return;
        _measureSnapMode = mode;
        if (SnapAuto != null) SnapAuto.IsChecked = mode == MeasureSnapMode.Auto;
        if (SnapVertex != null) SnapVertex.IsChecked = mode == MeasureSnapMode.Vertex;
        if (SnapEdge != null) SnapEdge.IsChecked = mode == MeasureSnapMode.Edge;
        if (SnapSurface != null) SnapSurface.IsChecked = mode == MeasureSnapMode.Surface;
        InvalidateSurfaceSnap();
        if (_measureMode)
            SetMeasureStatus("Snappen: " + MeasureSnapModeLabel(mode) + " — beweeg naar het gewenste meetpunt.");
        Wake(true);
    }

    private void MeasureSnapMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton button && button.Tag is string tag &&
            Enum.TryParse(tag, true, out MeasureSnapMode mode))
            SetMeasureSnapMode(mode);
        Focus();
        e.Handled = true;
    }

    private static string MeasureSnapModeLabel(MeasureSnapMode mode) => mode switch
    {
        MeasureSnapMode.Vertex => "Hoekpunt",
        MeasureSnapMode.Edge => "Rand",
        MeasureSnapMode.Surface => "Vlak",
        _ => "Auto (hoekpunt > rand > vlak)"
    };

    private static string MeasureSnapKindLabel(MeasureSnapKind kind) => kind switch
    {
        MeasureSnapKind.Vertex => "hoekpunt",
        MeasureSnapKind.Edge => "rand",
        _ => "vlak"
    };

    private void SetMeasureSnapUiActive(bool active)
    {
        if (MeasureSnapBar != null)
            MeasureSnapBar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (!active)
        {
            if (SnapMarker != null) SnapMarker.Visibility = Visibility.Collapsed;
            if (SnapMarkerLabel != null) SnapMarkerLabel.Visibility = Visibility.Collapsed;
        }
    }

    private void WholeModel()
    {
        // Keep this as one complete view reset. Clearing only culling while leaving the
        // crossed box on screen made "Alles" look like a failed toggle after sections had
        // already been active.
        SetSectionPlacementMode(false);
        InvalidateSurfaceSnap();
        ClearSectionClipping();
        _boxDirty = true;
        // Isolation is cleared after the sections but in the same reset, so no partial view is
        // ever shown.
        ClearIsolationOnly();
        InvalidateSectionShadowNow();
        UpdateHud();
        SectionChanged?.Invoke(false);
        Wake(true);
    }

    public void FitView()
    {
        InvalidateSurfaceSnap();
        if (_scene != null) FitCamera(_scene); // zoom/pan only; hides should remain hidden
        Wake(true);
    }

    private bool ClearMeasurementSelection()
    {
        if (_selectedMeasurement < 0)
            return false;
        _selectedMeasurement = -1;
        Wake(true);
        return true;
    }

    /// <summary>Release the selected section grip without orbiting the whole model.</summary>
    public bool ReleaseSelectedSectionPlane()
    {
        // A grip cannot be released while its face is being dragged.
        if (_selectedFace < 0 || _faceDrag)
            return false;
        DeselectSectionPlane();
        UpdateSectionHandle();
        GLView.Cursor = Cursors.Arrow;
        Wake(true);
        return true;
    }

    private bool TrySelectMeasurementAt(Point point)
    {
        if (!MeasureOverlay.TryHitTest(point, out int hit) || hit < 0 || hit >= _measurements.Count)
            return false;

        _selectedMeasurement = hit;
        // Selecting a measurement clears the section and element selection, so one handle is shown
        // at a time.
        _selectedFace = -1;
        _boxDirty = true;
        ClearSelectionOnly();
        MeasureEntry entry = _measurements[hit];
        string detail = string.IsNullOrWhiteSpace(entry.DetailText) ? "" : " · " + entry.DetailText;
        SetMeasureStatus(entry.ValueText + detail + " — druk Delete om deze maat te verwijderen.");
        Wake(true);
        return true;
    }
}
