/*
 * Handles section planes, measurement removal, sun and ground-compass settings, diagnostics
 * snapshots, keyboard shortcuts and resets of review state for the OpenGL viewer. Section clipping
 * has two forms. One is an axis box in _box, bounded by the scene extents in _world. The other is
 * up to six free planes, addressed by bits of _sectionPlaneMask, with matching point and normal
 * arrays. ConvertLegacySectionBoxToPlanes turns the box form into the plane form.
 * ActivateSectionOnSurface checks a picked surface, converts or clears the current planes, chooses
 * a slot from the normal and stores the plane. Public mutators set dirty flags and then call Wake,
 * and several open a BeginReviewMutation scope first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Wpf;
using Xbim.Ifc;
using Xbim.Common.Geometry;
using Xbim.Ifc4;
using Xbim.Ifc4.Interfaces;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace LorviTix;

/// <summary>Native OpenGL IFC viewer.</summary>
public partial class NativeViewer : UserControl
{
    BrivatoScene? _scene;
    Vector3 _sceneCenter;
    bool _orthographic;
    /// <summary>
    /// _boxOn means section clipping is on; _freeSectionPlane means it is held as the slot set in
    /// _sectionPlaneMask rather than as the _box extents.
    /// </summary>
    bool _boxOn, _freeSectionPlane;
    /// <summary>
    /// Bit i set means slot i is active; slots 0 to 5 map to -X, +X, -Y, +Y, -Z, +Z as in
    /// AxisSectionNormal.
    /// </summary>
    int _sectionPlaneMask;
    /// <summary>
    /// Copy of the active slot's point, written by SetActiveSectionPlane together with
    /// _sectionNormal.
    /// </summary>
    Vector3 _sectionPoint;
    bool _sectionShadowDeferred;
    // Diagnostics about the most recently completed shadow pass.
    bool _lastShadowClipActive;
    bool _lastShadowClipFreePlane;
    bool _sunEnabled;
    long _shadowRenderCount;
    int _groundShadowVertexCount;
    bool _groundShadowValid;
    bool _groundShadowDrawnLastFrame;
    float _groundShadowLevel;
    /// <summary>
    /// Ground shadow bounds; the diagnostics report their width and depth only while
    /// _groundShadowValid is set.
    /// </summary>
    float _groundShadowMinX;
    float _groundShadowMaxX;
    float _groundShadowMinY;
    float _groundShadowMaxY;
    long _groundShadowGeometryBuilds;
    long _groundShadowDraws;
    bool _groundCompassRequested;
    /// <summary>
    /// Kept in the range [0, 360) by SetGroundCompass.
    /// </summary>
    float _groundCompassNorthDegrees;
    int _groundCompassSlateVertices;
    int _groundCompassNorthVertices;
    long _groundCompassGeometryBuilds;
    long _groundCompassDraws;
    const int MaxReviewHistoryEntries = 32;
    bool _measureMode;
    int _measurePts;
    bool _measureDirty;
    const int MeasureSnapMaxRadiusPx = 48;
    bool _measurePreviewValid;
    bool _clashIsolationEnabled;
    /// <summary>
    /// Last picked surface consumed by SectionOnPlane; an axis of 0 marks "none", because
    /// IsValidSurface accepts only 1 to 6.
    /// </summary>
    Vector3 _selPoint;
    int _selAxis;
    Vector3 _selNormal;
    bool _faceDrag;
    /// <summary>
    /// Grip-drag state read by TryGetSectionGripAnchor so the grip follows the plane from where the
    /// drag began.
    /// </summary>
    bool _gripDragActive;
    Vector3 _gripDragAnchor, _gripDragNormal;
    float _gripDragStartProjection;

    public bool DeleteSelectedMeasurement()
    {
        // The mutation scope is opened before the range check, so it also covers the call that
        // returns false with nothing removed.
        using var _ = BeginReviewMutation("Maatvoering verwijderen");
        if (_selectedMeasurement < 0 || _selectedMeasurement >= _measurements.Count) return false;
        _measurements.RemoveAt(_selectedMeasurement);
        _selectedMeasurement = -1;
        _measureDirty = true;
        // The message depends on how many measurements remain and whether measure mode is still
        // on, to tell the user what to click next.
        SetMeasureStatus(_measurements.Count == 0
            ? (_measureMode ? "Maatvoering verwijderd — klik punt A voor een nieuwe maat." : "Maatvoering verwijderd.")
            : $"Maatvoering verwijderd — {_measurements.Count} over.");
        Wake(true);
        return true;
    }
    /// <summary>Wipe every committed measurement line and any in-progress preview.</summary>
    public void ClearMeasure()
    {
        // Removes committed lines and resets the pending point count and preview, so the next
        // click starts a new measurement at point A.
        using var _ = BeginReviewMutation("Maatvoeringen wissen");
        _measurements.Clear();
        _selectedMeasurement = -1;
        _measurePts = 0;
        _measurePreviewValid = false;
        _measureDirty = true;
        // MeasureOverlay is assumed to exist once this is called; the null-forgiving operator
        // suppresses only the warning.
        MeasureOverlay!.Clear();
        InvalidateSurfaceSnap();
        SetMeasureStatus(_measureMode
            ? "Maatvoeringen gewist — klik het eerste punt."
            : "Maatvoeringen gewist.");
        Wake(true);
    }

    /// <summary>Sets the sun direction (east, north, up) and optionally requests a shadow rebuild.</summary>
    public void SetSunDirection(bool enabled, double east, double north, double up, bool rebuildShadow)
    {
        var value=new Vector3((float)east,(float)north,(float)up);
        // Non-finite or near-zero vectors (length below 1e-4) are ignored and leave the sun
        // unchanged.
        if(!float.IsFinite(value.X)||!float.IsFinite(value.Y)||!float.IsFinite(value.Z)||value.LengthSquared<0.00000001f)return;
        value=Vector3.Normalize(value);
        // Compares the normalized vectors, so (0,0,2) and (0,0,1) count as the same direction.
        bool changed=((value-_sun).LengthSquared>0.0000000001f)||enabled!=_sunEnabled;
        _sun=value;_sunEnabled=enabled;
        if(rebuildShadow)_shadowDirty=true;
        // The non-short-circuit | still yields true if either is set; with the direction and
        // enabled flag unchanged and no rebuild requested, nothing is woken.
        if(changed|rebuildShadow)Wake(rebuildShadow);
    }

    public void SetGroundCompass(bool visible, double projectNorthDegrees)
    {
        if(!double.IsFinite(projectNorthDegrees))return;
        // The C# % keeps the sign of the dividend: -90 gives -90, then 270 after adding 360; 725
        // gives 5.
        float normalized=(float)(projectNorthDegrees%360);
        if(normalized<0)normalized+=360;
        bool angleChanged=MathF.Abs(normalized-_groundCompassNorthDegrees)>0.0001f;
        bool stateChanged=visible!=_groundCompassRequested||angleChanged;
        _groundCompassRequested=visible;
        _groundCompassNorthDegrees=normalized;
        // A new angle marks the compass geometry dirty and sets both cached yaws to NaN, which
        // compares unequal to every value.
        if(angleChanged)
        {
            _groundCompassDirty=true;
            _gizmoYaw=float.NaN;
            _navigationMapYaw=float.NaN;
        }
        // Only a change of visibility or angle wakes the view, and without the flag that
        // SetSunDirection passes on a rebuild.
        if(stateChanged)Wake(false);
    }

    /// <summary>Geo-referencing per source IFC model.</summary>
    public IReadOnlyList<(string Name, GeoInfo? Geo)> GetModelGeo()
        => _gpu.Select(g => (g.Name, g.Src?.Geo)).ToList();

    /// <summary>Forces a shadow rebuild while the sun is enabled.</summary>
    public void CommitSunShadow()
    {
        // Does nothing while the sun is off, so no shadow work is queued then.
        if (!_sunEnabled) return;
        _shadowDirty = true;
        Wake(true);
    }

    public SunDiagnostics GetSunDiagnostics()
        => new(_sunEnabled, _sun.X, _sun.Y, _sun.Z, _sun.Z > 0.02f, _shadowDirty,
            _sectionShadowDeferred, _lastShadowClipActive, _lastShadowClipFreePlane,
            _shadowRenderCount, 4, 16, true);
    public GroundCompassDiagnostics GetGroundCompassDiagnostics()
        => new(_groundCompassRequested,
            _groundCompassRequested&&_sunEnabled&&_scene!=null,
            _groundCompassNorthDegrees,
            _groundCompassSlateVertices+_groundCompassNorthVertices,
            _groundCompassGeometryBuilds,_groundCompassDraws);

    public GroundShadowDiagnostics GetGroundShadowDiagnostics()
        => new(_qShadows && _sunEnabled && _sun.Z > 0.02f && _scene != null,
            _groundShadowDrawnLastFrame, false, _groundShadowLevel, _groundShadowSource,
            _groundShadowValid ? _groundShadowMaxX - _groundShadowMinX : 0f,
            _groundShadowValid ? _groundShadowMaxY - _groundShadowMinY : 0f,
            _groundShadowVertexCount, _groundShadowGeometryBuilds, _groundShadowDraws);

    public void ShowAll()
    {
        // Shows all elements and clears selection, isolation, clash isolation and pending measure
        // points, but keeps committed measurements and the section state.
        using var _ = BeginReviewMutation("Alles tonen");
        SetSectionPlacementMode(false);
        InvalidateSurfaceSnap();
        ClearClashPreviewState();
        ClearSpaceVisibilityRestore();
        ShowAllElements();
        _selection.Clear(); _isolation.Clear(); _clashIsolation.Clear();
        _clashIsolationEnabled = false;
        _selId = -1f;
        _selectedMeasurement = -1;
        _selPoint = default;
        _selAxis = 0;
        _selNormal = default;
        _selSurfaceGlobal = -1;
        _selSurfaceGeneration = -1;
        _measurePts = 0;
        _measurePreviewValid = false;
        _measureDirty = true;
        _boxDirty = true;
        // State is reset before the events below fire, so handlers see the cleared selection;
        // SectionChanged reports the current _boxOn unchanged.
        InvalidateSectionShadowNow();
        SyncInteractionStateBits();
        UpdateHud();
        SectionChanged?.Invoke(_boxOn);
        IsolateChanged?.Invoke(false);
        NotifySelection();
        NotifySelectionSetChanged();
        Wake(true);
    }
    /// <summary>Leaves transient review modes while preserving loaded models and deliberate section planes.</summary>
    public void CancelReviewInteraction()
    {
        // Release mouse capture before cancelling the gesture so an in-progress
        // pan/orbit does not keep capture past Escape.
        if (GLView != null && GLView.IsMouseCaptured) GLView.ReleaseMouseCapture();
        // Unlike ShowAll, this keeps element visibility and clash isolation but also clears the
        // selected section face and leaves measure mode.
        CancelGesture();
        SetSectionPlacementMode(false);
        InvalidateSurfaceSnap();
        _selection.Clear();
        _isolation.Clear();
        _selId = -1f;
        _selectedFace = -1;
        _selectedMeasurement = -1;
        _measurePts = 0;
        _measurePreviewValid = false;
        _selPoint = default;
        _selAxis = 0;
        _selNormal = default;
        _selSurfaceGlobal = -1;
        _selSurfaceGeneration = -1;
        // Captured before _measureMode is cleared, so the status text and MeasureChanged go out
        // only if measuring was actually active.
        bool keepMeasurementsVisible = _measureMode;
        _measureMode = false;
        SetMeasureSnapUiActive(false);
        if (GLView != null) GLView.Cursor = Cursors.Arrow;
        _measureDirty = true;
        _boxDirty = true;
        _shadowDirty = true;
        IsolateChanged?.Invoke(false);
        if (keepMeasurementsVisible)
        {
            // Picks singular or plural text, e.g. 1 measurement gives the singular phrase and 3
            // the counted plural.
            string remaining = _measurements.Count == 1
                ? "1 maatvoering blijft zichtbaar"
                : $"{_measurements.Count} maatvoeringen blijven zichtbaar";
            SetMeasureStatus(_measurements.Count == 0
                ? "Meten gestopt."
                : $"Meten gestopt — {remaining}.");
            MeasureChanged?.Invoke(false);
        }
        else
        {
            UpdateHud();
        }
        SyncInteractionStateBits();
        NotifySelection();
        NotifySelectionSetChanged();
        Wake(true);
    }
    bool SelectSectionByDockNumber(int number)
    {
        // The number is 1-based among the visible slots only: with slots 2, 3 and 5 visible,
        // number 3 selects slot 5; a number above the visible count returns false.
        int visibleMask = SectionDisplayMask();
        int visibleIndex = 0;
        for (int slot = 0; slot < 6; slot++)
        {
            if ((visibleMask & (1 << slot)) == 0) continue;
            visibleIndex++;
            if (visibleIndex != number) continue;
            SelectSectionSlotFromDock(slot);
            return true;
        }
        return false;
    }
    public bool DiagnosticsVisible => DiagPanel?.Visibility == Visibility.Visible;
    public void SetDiagnosticsVisible(bool visible)
    {
        if (DiagPanel == null) return;
        DiagPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        Wake(true);
    }
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Walk-mode movement keys take priority over the shortcuts below as long
        // as no Ctrl/Alt/Win modifier is held.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0
            && SetWalkKeyState(e.Key, true))
        {
            e.Handled = true;
            return;
        }

        // Reached by every key not taken for walking, including keys with no case below.
        Wake(true);
        switch (e.Key)
        {
            case Key.C: ToggleSectionPlacement(); break;
            case Key.Home: FitView(); break;
            case Key.Space:
                ToggleSpaceElementVisibility();
                break;
            case Key.Escape:
                // Escape first releases a selected section plane; the review interaction is
                // cancelled only if no plane was released.
                if (ReleaseSelectedSectionPlane()) { e.Handled = true; break; }
                CancelReviewInteraction();
                break;
            case Key.Delete:
            case Key.Back:
                // The short-circuit || removes at most one thing per key press, a section before a
                // measurement.
                if (RemoveSelectedSection() || DeleteSelectedMeasurement()) e.Handled = true;
                break;
            case Key.D1: if (SelectSectionByDockNumber(1)) e.Handled = true; break;
            case Key.D2: if (SelectSectionByDockNumber(2)) e.Handled = true; break;
            case Key.D3: if (SelectSectionByDockNumber(3)) e.Handled = true; break;
            case Key.D4: if (SelectSectionByDockNumber(4)) e.Handled = true; break;
            case Key.D5: if (SelectSectionByDockNumber(5)) e.Handled = true; break;
            case Key.D6: if (SelectSectionByDockNumber(6)) e.Handled = true; break;
            case Key.Down:
            // Down or [ moves the selected section by -1, Up or ] by +1; the key stays unhandled
            // when nothing moved.
            case Key.OemOpenBrackets: if (NudgeSelectedSection(-1)) e.Handled = true; break;
            case Key.Up:
            case Key.OemCloseBrackets: if (NudgeSelectedSection(1)) e.Handled = true; break;
            case Key.O: SetOrthographic(!_orthographic); break;
            case Key.E: _qEdges = !_qEdges; UpdateHud(); break;
            case Key.I: ToggleIsolate(); break;
            case Key.M: ToggleMeasure(); break;
        }
    }
    void OnKeyUp(object? sender, KeyEventArgs e)
    {
        // Only consume KeyUps for keys WE handle.
        if (!SetWalkKeyState(e.Key, false)) return;
        e.Handled = true;
    }
    /// <summary>
    /// Slots outside 0 to 5 count as inactive, which also keeps the shift within the six mask bits.
    /// </summary>
    bool IsSectionPlaneActive(int slot) => slot >= 0 && slot < 6 && (_sectionPlaneMask & (1 << slot)) != 0;
    int ActiveSectionPlaneCount()
    {
        int count = 0;
        for (int i = 0; i < 6; i++) if (IsSectionPlaneActive(i)) count++;
        return count;
    }
    int FirstActiveSectionPlane()
    {
        // Returns -1 when no plane is active; SetActiveSectionPlane ignores that value.
        for (int i = 0; i < 6; i++) if (IsSectionPlaneActive(i)) return i;
        return -1;
    }
    static int SectionSlotFromNormal(Vector3 normal)
    {
        // Picks the dominant axis, with ties going to X and then Y; the sign picks the even
        // (negative) or odd (positive) slot. (0.6,-0.8,0) gives slot 2, (0.5,0.5,0) gives 1, and a
        // zero vector gives 1.
        var a = new Vector3(MathF.Abs(normal.X), MathF.Abs(normal.Y), MathF.Abs(normal.Z));
        if (a.X >= a.Y && a.X >= a.Z) return normal.X < 0f ? 0 : 1;
        if (a.Y >= a.Z) return normal.Y < 0f ? 2 : 3;
        return normal.Z < 0f ? 4 : 5;
    }
    void SetActiveSectionPlane(int slot)
    {
        // Inactive slots are ignored, leaving the current active plane as it was.
        if (!IsSectionPlaneActive(slot)) return;
        _activeFace = slot;
        _sectionPoint = _sectionPlanePoints[slot];
        _sectionNormal = _sectionPlaneNormals[slot];
    }
    void ClearSectionPlaneSet()
    {
        // Only the mask and the mode flag are cleared; stored points and normals stay and are
        // overwritten when a slot is used again.
        _sectionPlaneMask = 0;
        _freeSectionPlane = false;
    }
    void ClearSectionClipping()
    {
        _boxOn = false;
        ClearSectionPlaneSet();
        _selectedFace = -1;
        _hoverFace = -1;
        _dockHoverFace = -1;
    }
    /// <summary>
    /// Even slots face the negative axis; any value other than 0 to 4 yields +Z.
    /// </summary>
    static Vector3 AxisSectionNormal(int slot) => slot switch
    {
        0 => -Vector3.UnitX,
        1 => Vector3.UnitX,
        2 => -Vector3.UnitY,
        3 => Vector3.UnitY,
        4 => -Vector3.UnitZ,
        _ => Vector3.UnitZ
    };
    void ConvertLegacySectionBoxToPlanes()
    {
        // Runs only for an active box, which it converts into free planes.
        if (!_boxOn || _freeSectionPlane) return;
        _sectionPlaneMask = 0;
        var center = new Vector3((_world[0] + _world[1]) * 0.5f,
            (_world[2] + _world[3]) * 0.5f, (_world[4] + _world[5]) * 0.5f);
        for (int i = 0; i < 6; i++)
        {
            // Even faces are minima and odd faces maxima, so a positive deviation means the face
            // moved inward; with _world[0]=0 and _box[0]=3 the deviation is 3 and a -X plane is
            // placed at x=3.
            float deviation = i % 2 == 0 ? _box[i] - _world[i] : _world[i] - _box[i];
            if (deviation <= 0.00001f) continue;
            // The plane point is the scene center with the face's coordinate replaced by the box
            // value.
            var p = center;
            if (i < 2) p.X = _box[i];
            else if (i < 4) p.Y = _box[i];
            else p.Z = _box[i];
            _sectionPlanePoints[i] = p;
            _sectionPlaneNormals[i] = AxisSectionNormal(i);
            _sectionPlaneMask |= 1 << i;
        }
        // If no face was moved in, one plane is still kept at the active face (clamped to 0 to 5),
        // so the plane set is never empty after conversion.
        if (_sectionPlaneMask == 0)
        {
            int idx = Math.Clamp(_activeFace, 0, 5);
            var p = center;
            if (idx < 2) p.X = _box[idx];
            else if (idx < 4) p.Y = _box[idx];
            else p.Z = _box[idx];
            _sectionPlanePoints[idx] = p;
            _sectionPlaneNormals[idx] = AxisSectionNormal(idx);
            _sectionPlaneMask = 1 << idx;
        }
        _freeSectionPlane = true;
        // Keeps the active face if it became a plane, otherwise falls back to the first active
        // slot.
        int active = IsSectionPlaneActive(_activeFace) ? _activeFace : FirstActiveSectionPlane();
        SetActiveSectionPlane(active);
    }
    static bool IsValidSurface(Vector3 point, int axis, Vector3 normal)
        => axis >= 1 && axis <= 6
        && float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z)
        && float.IsFinite(normal.X) && float.IsFinite(normal.Y) && float.IsFinite(normal.Z)
        && float.IsFinite(normal.LengthSquared)
        && normal.LengthSquared > 0.5f;
    bool SurfaceWithinScene(Vector3 point)
    {
        for (int axis = 0; axis < 3; axis++)
        {
            float value = axis == 0 ? point.X : axis == 1 ? point.Y : point.Z;
            // The extent floor of 0.001 guards degenerate axes; tolerance is max(0.01, extent ×
            // 1e-4), e.g. 5 for an extent of 50000 and 0.01 for an extent of 10.
            float extent = Math.Max(0.001f, _world[axis * 2 + 1] - _world[axis * 2]);
            float tolerance = Math.Max(0.01f, extent * 0.0001f);
            if (value < _world[axis * 2] - tolerance || value > _world[axis * 2 + 1] + tolerance)
                return false;
        }
        return true;
    }
    void SetFace(int f, float v)
    {
        InvalidateSurfaceSnap();
        // Drag/keyboard movement rounds the face to a whole unit.
        int axis = f / 2;
        float min = _world[axis * 2], max = _world[axis * 2 + 1];
        // The opposite faces must stay at least this far apart: the smaller of 200 and half the
        // scene extent. With min 0, max 1000 and _box[1]=1000, face 0 is clamped to [0, 800].
        float deepestMax = Math.Min(200f, Math.Max(0f, (max - min) * 0.5f));
        // The Math.Max and Math.Min guards keep the clamp's lower bound at or below its upper
        // bound, since Math.Clamp throws when min exceeds max.
        v = f % 2 == 0
            ? Math.Clamp(v, min, Math.Max(min, _box[f + 1] - deepestMax))
            : Math.Clamp(v, Math.Min(max, _box[f - 1] + deepestMax), max);
        // Math.Round defaults to round-half-to-even, so 2.5 becomes 2 and 3.5 becomes 4.
        _box[f] = (float)Math.Round(v);
        _boxDirty = true;
        DeferSectionShadowRebuild();
    }
    bool ActivateSectionOnSurface(Vector3 point, int axis, Vector3 normal, bool resetBox, float insetMm = 0f)
    {
        using var _ = BeginReviewMutation("Doorsnede plaatsen");
        // Returns false without a scene or for a surface that fails validation or lies outside the
        // scene bounds.
        if (_scene == null) return false;
        if (!IsValidSurface(point, axis, normal) || !SurfaceWithinScene(point)) return false;
        InvalidateSurfaceSnap();
        // With clipping off, a new plane set starts, and resetBox first resets _box to the full
        // scene extents.
        if (!_boxOn)
        {
            ClearSectionPlaneSet();
            if (resetBox) Array.Copy(_world, _box, _world.Length);
        }
        else if (!_freeSectionPlane)
        {
            ConvertLegacySectionBoxToPlanes();
        }
        // Prefers the slot given by the normal, otherwise the first free slot. When all six are
        // used, it replaces the plane whose normal maps to the same slot and sets fallback. A
        // (0,0,-1) normal wants slot 4; if 4 is taken and 1 is free, slot 1 is used.
        int slot = SectionSlotFromNormal(normal);
        int target = slot;
        bool fallback = false;
        if (IsSectionPlaneActive(target))
        {
            target = -1;
            for (int i = 0; i < 6 && target < 0; i++)
                if (!IsSectionPlaneActive(i)) target = i;
            if (target < 0)
            {
                target = -1;
                for (int i = 0; i < 6 && target < 0; i++)
                    if (SectionSlotFromNormal(_sectionPlaneNormals[i]) == slot) target = i;
                if (target < 0) target = slot;
                fallback = true;
            }
        }
        var inwardNormal = Vector3.Normalize(normal);
        // The plane point is stored inset against the picked normal.
        _sectionPlanePoints[target] = point - inwardNormal * insetMm;
        _sectionPlaneNormals[target] = inwardNormal;
        _sectionPlaneMask |= 1 << target;
        _freeSectionPlane = true;
        _boxOn = true;
        SetActiveSectionPlane(target);
        _selectedFace = target;
        _hoverFace = -1;
        _boxDirty = true;
        // Placing a section deselects any selected measurement.
        _selectedMeasurement = -1;
        // Box dirty, shadow invalidation, placement mode off and HUD update all happen before
        // SectionChanged, so listeners see the finished plane.
        InvalidateSectionShadowNow();
        SetSectionPlacementMode(false);
        UpdateHud();
        SectionChanged?.Invoke(true);
        SectionStatus(fallback
            ? $"Zes doorsneden is het maximum: doorsnede {SectionDockNumber(target)} · {SectionPlaneName(target)} is vervangen (Ctrl+Z = terug)"
            : $"Doorsnede {SectionDockNumber(target)} · {SectionPlaneName(target)} geplaatst · sleep de greep, of ↑ ↓ / Ctrl+scroll");
        Wake(true);
        return true;
    }
    bool SectionOnPlane()
        => ActivateSectionOnSurface(_selPoint, _selAxis, _selNormal, !_boxOn, 1f);
    // VAO for the section box: positions on attribute 0, a scalar per vertex on attribute 1.
    static (int vao, int vbo, int staticVbo) MakeBoxVao()
    {
        // Needs a current GL context; the VAO is bound first so the attribute setup below is
        // recorded in it.
        int vao = GL.GenVertexArray(); GL.BindVertexArray(vao);
        int vbo = GL.GenBuffer(); GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 0, 0);
        // Attribute 1 reads from staticVbo because VertexAttribPointer captures whichever array
        // buffer is bound when it is called.
        int staticVbo = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.ArrayBuffer, staticVbo);
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 1, VertexAttribPointerType.Float, false, 0, 0);
        // Unbinding stops later attribute calls from altering this VAO.
        GL.BindVertexArray(0);
        return (vao, vbo, staticVbo);
    }
    bool FaceVisible(int id)
    {
        // Ids are 1-based; in free-plane mode a face is visible exactly when its slot is active.
        int f=id-1;
        if(_freeSectionPlane)return IsSectionPlaneActive(f);
        if (f < 0 || f >= 6) return false;
        // In box mode the active, hovered and selected faces always show; other faces show only
        // when moved inward more than 0.05.
        if (f == _activeFace || f == _hoverFace || f == _selectedFace) return true;
        float deviation = f % 2 == 0 ? _box[f] - _world[f] : _world[f] - _box[f];
        return deviation > 0.05f;
    }
    Vector3 SectionPlaneReferencePoint(Vector3 point, Vector3 normal)
    {
        normal=Vector3.Normalize(normal);
        // Projects the scene center onto the plane: center (0,0,0), point (0,0,5) and normal
        // (0,0,1) give (0,0,5).
        return _sceneCenter-normal*Vector3.Dot(_sceneCenter-point,normal);
    }
    static Vector3 PolygonCentroid(ReadOnlySpan<Vector3> polygon)
    {
        Vector3 vertexAverage=Vector3.Zero;
        foreach(var vertex in polygon)vertexAverage+=vertex;
        vertexAverage/=Math.Max(1,polygon.Length);
        Vector3 weighted=Vector3.Zero;
        float area=0;
        // Fans triangles from vertex 0 and weights each centroid by twice its area; the factor of
        // 2 cancels in the division.
        for(int i=1;i+1<polygon.Length;i++)
        {
            float triangleTwiceArea=Vector3.Cross(polygon[i]-polygon[0],polygon[i+1]-polygon[0]).Length;
            weighted+=(polygon[0]+polygon[i]+polygon[i+1])*(triangleTwiceArea/3);
            area+=triangleTwiceArea;
        }
        // Degenerate or non-finite areas fall back to the vertex average, which is zero for an
        // empty span because the divisor is at least 1.
        Vector3 areaCentroid=area>0.000001f&&float.IsFinite(area)?weighted/area:vertexAverage;
        return float.IsFinite(areaCentroid.X)&&float.IsFinite(areaCentroid.Y)&&float.IsFinite(areaCentroid.Z)
            ?areaCentroid
            :vertexAverage;
    }

    bool TryGetSectionGripAnchor(int face,out Vector3 anchor,out Vector3 normal)
    {
        anchor=normal=default;
        // Fails when there is no plane reference or its normal is zero or non-finite.
        if(!TryGetSectionPlaneReference(face,out var point,out var rawNormal))return false;
        float length=rawNormal.Length;
        if(!float.IsFinite(length)||length<0.000001f)return false;
        normal=rawNormal/length;
        // While this plane is being dragged, the grip follows the drag from its start anchor.
        if(_gripDragActive&&_faceDrag&&face==_dragFace)
        {
            float currentProjection=GetSectionFaceProjection(face);
            if(float.IsFinite(currentProjection))
            {
                // Moves the start anchor along the start normal by the change in the face
                // projection since the drag began.
                anchor=_gripDragAnchor+_gripDragNormal*(currentProjection-_gripDragStartProjection);
                normal=_gripDragNormal;
                return true;
            }
        }
        if(_freeSectionPlane)
        {
            // Room for up to 16 polygon vertices; the centroid is used only when at least a
            // triangle comes back.
            Span<Vector3> polygon=stackalloc Vector3[16];
            int count=ComputeSectionFacePolygon(face,polygon);
            if(count>=3){anchor=PolygonCentroid(polygon[..count]);return true;}
            // With no usable polygon, projects the world-box center onto the plane and clamps it
            // inside the scene bounds.
            var sceneCenter=new Vector3((_world[0]+_world[1])*0.5f,(_world[2]+_world[3])*0.5f,(_world[4]+_world[5])*0.5f);
            var projectedCenter=sceneCenter-normal*Vector3.Dot(sceneCenter-point,normal);
            anchor=new Vector3(Math.Clamp(projectedCenter.X,_world[0],_world[1]),Math.Clamp(projectedCenter.Y,_world[2],_world[3]),Math.Clamp(projectedCenter.Z,_world[4],_world[5]));
        }else anchor=point;
        return true;
    }

    /// <summary>Recognises Dutch/English ground floor storey names such as "Begane grond",
    /// "Maaiveld", "Level 0" or "00".</summary>
    static bool IsGroundStoreyName(string? name)
    {
        // Lowercases, maps underscores and hyphens to spaces, and collapses runs of spaces.
        // "Level_0 - Entrance" becomes "level 0 entrance" and matches; "Level 01" does not. Any
        // name containing the listed words matches as a substring.
        if (string.IsNullOrWhiteSpace(name)) return false;
        string normalized = name.Trim().ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
        while (normalized.Contains("  ", StringComparison.Ordinal))
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);
        return normalized.Contains("begane", StringComparison.Ordinal)
            || normalized.Contains("ground", StringComparison.Ordinal)
            || normalized.Contains("maaiveld", StringComparison.Ordinal)
            || normalized == "level 0" || normalized.StartsWith("level 0 ", StringComparison.Ordinal)
            || normalized == "level0" || normalized.StartsWith("level0 ", StringComparison.Ordinal)
            || normalized == "00" || normalized.StartsWith("00 ", StringComparison.Ordinal);
    }

}
