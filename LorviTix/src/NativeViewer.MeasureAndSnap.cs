/*
 * Provides the measuring, surface-snap and section-readout parts of the 3D viewer. Section-plane
 * helpers turn the active box face or free plane into a reference point and normal. That feeds the
 * coordinate readout, the handle arrow angle and the depth glyph. Measuring is a two-click state
 * machine that stores snapped entries, keeps a GPU line buffer and screen overlays in step, and
 * reports through the HUD. Surface snapping is timer-driven: queued cursor positions request
 * frames, a generation counter drops stale async answers, and a depth readback from the resolved
 * framebuffer is turned back into a world point only while the recorded camera and viewport still
 * match.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Wpf;
using Xbim.Ifc;
using GLBuf = OpenTK.Graphics.OpenGL4.BufferTarget;
using V3 = OpenTK.Mathematics.Vector3;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    /// <summary>
    /// Returns an empty string when there is no plane reference or the normal is degenerate. A
    /// canonical plane reports one absolute axis coordinate. Any other plane reports its signed
    /// distance along the unit normal. The federation origin is added to the reference point in
    /// both cases.
    /// </summary>
    string SectionPositionText(int face)
    {
        if (!TryGetSectionPlaneReference(face, out var referencePoint, out var normal)) return "";
        var normalLength = normal.Length;
        if (!float.IsFinite(normalLength) || normalLength < 1e-6f) return "";
        normal /= normalLength;
        // The plane point and measured distance are both shifted into source space before a resident-
        // federation origin is added back. Clearing the model offset therefore updates a single-model
        // coordinate and leaves federated source points unchanged.
        double originX = 0.0, originY = 0.0, originZ = 0.0;
        // The origin is used only when the array holds at least three values. Otherwise the
        // coordinates are read with a zero origin.
        if (_federationOrigin is { Length: >= 3 } federationOrigin)
        {
            originX = federationOrigin[0];
            originY = federationOrigin[1];
            originZ = federationOrigin[2];
        }

        // Exact 0/1 HUD contract: on an unchanged regular slot show a true absolute axis coordinate
        // in millimetres. Any armed/non-cardinal plane shows its projected plane constant instead of
        // misrepresenting a diagonal cut as X/Y/Z.
        if (SectionPlaneMatchesCanonicalDirection(face))
        {
            var axisSlot = SectionSlotFromNormal(normal);
            // Slots come in pairs per axis, the same mapping TryGetSectionPlaneReference uses
            // (faces 0–1 X, 2–3 Y, 4–5 Z), so integer division gives the axis; slot 3 gives axis
            // 1, shown as Y.
            var sectionAxis = axisSlot / 2;
            var argumentValue = sectionAxis switch
            {
                0 => originX + referencePoint.X,
                1 => originY + referencePoint.Y,
                _ => originZ + referencePoint.Z,
            };
            var axisName = sectionAxis switch { 0 => "X", 1 => "Y", _ => "Z" };
            return axisName + " " + FormatSignedMillimeters(argumentValue) + " mm";
        }

        // Dot product of the origin-shifted point with the unit normal. For example, point (1000,
        // 0, 0) with normal (0.6, 0.8, 0) gives 600, shown as "+600".
        var projected = (originX + referencePoint.X) * normal.X
            + (originY + referencePoint.Y) * normal.Y
            + (originZ + referencePoint.Z) * normal.Z;
        return "langs normaal " + FormatSignedMillimeters(projected) + " mm";
    }

    /// <summary>
    /// Rounds half away from zero, then formats with three sections: positives get a leading "+",
    /// negatives use the typographic minus sign, and zero has no sign. For example, 12.5 becomes
    /// "+13" and −2.6 becomes "−3".
    /// </summary>
    static string FormatSignedMillimeters(double millimeters)
        => Math.Round(millimeters, MidpointRounding.AwayFromZero)
            .ToString("+0;−0;0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reports angle 0 with the Screen cue when the face yields no plane reference. Otherwise the
    /// angle and cue come from projecting that face's normal.
    /// </summary>
    double SectionHandleVisualAngle(int face, ref OpenTK.Mathematics.Matrix4 viewProjection,
        out SectionDirectionCue directionCue)
    {
        directionCue = SectionDirectionCue.Screen;
        if (!TryGetSectionPlaneReference(face, out var point, out var normal)) return 0.0;
        // Project the exact plane's +normal, so armed/non-cardinal planes get their own arrow direction.
        return SectionNormalVisualAngle(point, normal, face, ref viewProjection, out directionCue);
    }

    /// <summary>
    /// A missing or degenerate plane counts as canonical, so callers fall back to axis wording. A
    /// dot product of at least 0.985 with the nearest axis normal means the plane is within about
    /// ten degrees of that axis.
    /// </summary>
    bool SectionPlaneMatchesCanonicalDirection(int face)
    {
        if (!TryGetSectionPlaneReference(face, out _, out var normal)) return true;
        var normalLength = normal.Length;
        if (!float.IsFinite(normalLength) || normalLength < 1e-6f) return true;
        normal /= normalLength;
        return V3.Dot(normal, AxisSectionNormal(SectionSlotFromNormal(normal))) >= 0.985f;
    }

    /// <summary>
    /// Convenience overload for callers that only need the angle and not the depth cue.
    /// </summary>
    double SectionNormalVisualAngle(V3 point, V3 normal, int face,
        ref OpenTK.Mathematics.Matrix4 viewProjection)
        => SectionNormalVisualAngle(point, normal, face, ref viewProjection, out _);

    /// <summary>
    /// Projects the plane point and a short step along the unit normal. The step is 1% of the
    /// face's travel span, with a floor of 0.001. When the screen-space step is long enough, the
    /// angle is atan2 of that step in degrees, wrapped to [−180, 180). Otherwise the returned angle
    /// is 0 and the cue shows whether the normal faces the eye.
    /// </summary>
    double SectionNormalVisualAngle(V3 point, V3 normal, int face,
        ref OpenTK.Mathematics.Matrix4 viewProjection,
        out SectionDirectionCue directionCue)
    {
        directionCue = SectionDirectionCue.Screen;
        var normalLength = normal.Length;
        if (!float.IsFinite(normalLength) || normalLength < 1e-6f) return 0.0;
        normal /= normalLength;
        var probe = Math.Max(0.001f, SectionTravelSpan(face) * 0.01f);
        if (ProjectToScreen(point, ref viewProjection, out var x0, out var y0)
            && ProjectToScreen(point + normal * probe, ref viewProjection, out var x1, out var y1))
        {
            var deltaX = x1 - x0;
            var deltaY = y1 - y0;
            // Squared screen length 0.3 is a step of roughly 0.55 units. Below that, atan2 of the
            // step would give a direction that is not stable.
            if (deltaX * deltaX + deltaY * deltaY >= 0.3)
                return NormalizeSectionHandleAngle(Math.Atan2(deltaY, deltaX) * 180.0 / Math.PI);
        }
        // When the normal barely moves on screen, the sign alone distinguishes arrowheads
        // pointing toward the viewer from tips pointing into the screen.
        directionCue = V3.Dot(normal, _eye - point) >= 0f
            ? SectionDirectionCue.TowardViewer
            : SectionDirectionCue.AwayFromViewer;
        return 0.0;
    }

    /// <summary>
    /// With the Screen cue only the arrow canvas is visible. With a depth cue only the glyph is
    /// visible: the circled dot for TowardViewer and the circled cross otherwise. The glyph text
    /// and brush are set even while the glyph is collapsed.
    /// </summary>
    static void ApplySectionDirectionVisual(Canvas arrowCanvas, TextBlock depthCue,
        SectionDirectionCue cue, System.Windows.Media.Brush foreground)
    {
        var projected = cue == SectionDirectionCue.Screen;
        arrowCanvas.Visibility = projected ? Visibility.Visible : Visibility.Collapsed;
        depthCue.Visibility = projected ? Visibility.Collapsed : Visibility.Visible;
        depthCue.Text = cue == SectionDirectionCue.TowardViewer ? "⊙" : "⊗";
        depthCue.Foreground = foreground;
    }

    /// <summary>
    /// The unsigned cast rejects negative faces as well as faces above 5. In free-plane mode the
    /// slot must be active and have a finite, non-zero normal. In box mode the point is the box
    /// centre with the face's own axis replaced by that face's bound. For example, face 3 keeps the
    /// centre X and Z and takes Y from _box[3].
    /// </summary>
    bool TryGetSectionPlaneReference(int face, out V3 point, out V3 normal)
    {
        point = normal = default;
        if (!_boxOn || (uint)face >= 6) return false;
        if (_freeSectionPlane)
        {
            // Only revealed slots may supply geometry or hit proxies.
            if (!IsSectionPlaneActive(face)) return false;
            normal = _sectionPlaneNormals[face];
            if (!float.IsFinite(normal.LengthSquared) || normal.LengthSquared < 1e-12f) return false;
            point = SectionPlaneReferencePoint(_sectionPlanePoints[face], normal);
            return true;
        }
        point = new V3((_box[0] + _box[1]) * 0.5f, (_box[2] + _box[3]) * 0.5f,
            (_box[4] + _box[5]) * 0.5f);
        if (face < 2) point.X = _box[face];
        else if (face < 4) point.Y = _box[face];
        else point.Z = _box[face];
        normal = AxisSectionNormal(face);
        return true;
    }

    /// <summary>
    /// Wraps any angle into [−180, 180). For example, 190 becomes −170 and −540 becomes −180.
    /// </summary>
    static double NormalizeSectionHandleAngle(double angle)
    {
        while (angle >= 180.0) angle -= 360.0;
        while (angle < -180.0) angle += 360.0;
        return angle;
    }

    /// <summary>
    /// Angular separation in degrees, in the range 0 to 180. For example, a = 170 and b = −170 give
    /// a difference of 340, which wraps to −20, so the result is 20.
    /// </summary>
    static double SectionHandleAngleDistance(double a, double b)
    {
        var raw = Math.Abs(NormalizeSectionHandleAngle(a - b));
        return Math.Min(raw, 360.0 - raw);
    }

    /// <summary>
    /// Builds the HUD from a section line and a selection line. Measurement text, isolation and the
    /// cull-fallback notice are added only when they apply. One selected element shows its id and
    /// picked point to one decimal. Several show the count and the primary id.
    /// </summary>
    void UpdateHud()
    {
        string sec = _boxOn
            ? $"doorsnede AAN · {SectionPlaneCount}/6" + (IsSectionSlotSelectable(_selectedFace)
                ? $" · gekozen {SectionDockNumber(_selectedFace)} {SectionPlaneName(_selectedFace)} (↑ ↓ / Ctrl+scroll, Delete, Esc laat los)"
                : " (sleep een greep; klik een greep of paneelregel om te kiezen)")
            : "doorsnede uit — C, of Shift+klik snijdt op een vlak";
        string sel = _selection.Count == 0
            ? "niets geselecteerd"
            : _selection.Count == 1
                ? $"element #{(int)_selId} · {_selPoint.X:0.0}, {_selPoint.Y:0.0}, {_selPoint.Z:0.0}"
                : $"{_selection.Count} elementen geselecteerd · primair #{(int)_selId}";
        string measurement = MeetTekst();
        string iso = _isolation.Count > 0 ? $"\nisolatie AAN — {_isolation.Count} element(en) (Isoleer of Esc = terug)" : "";
        string diag = _asyncCullDisabled ? "\nperformance: veilige cull-fallback actief" : "";
        Hud.Text = sec + "\n" + sel + (measurement.Length == 0 ? "" : "\n" + measurement) + iso + diag;
    }

    /// <summary>
    /// Returns an empty string when measuring is off and nothing is saved. While measuring,
    /// _measurePts 0 means point A is awaited and any other value means point B is awaited. The
    /// saved-count suffix is added only when entries exist.
    /// </summary>
    string MeetTekst()
    {
        string savedSuffix = _measurements.Count == 0 ? "" : $" · {_measurements.Count} bewaard";
        if (!_measureMode)
            return _measurements.Count == 0
                ? ""
                : $"{_measurements.Count} maatvoeringen · klik een maat en druk Delete";
        return _measurePts == 0
            ? "meten AAN (M) — klik punt A" + savedSuffix
            : "punt A gekozen — klik punt B · Shift = schuine 3D-afstand" + savedSuffix;
    }

    /// <summary>
    /// Refreshes the HUD before raising the event, so listeners that read the HUD see the state
    /// that matches the message.
    /// </summary>
    void SetMeasureStatus(string message)
    {
        UpdateHud();
        MeasureStatusChanged?.Invoke(message);
    }

    // Snaps to a horizontal or vertical distance within tolerance, otherwise the sloped 3D distance.
    static MeasureSolution SolveMeasure(V3 start, V3 end, bool force3D)
    {
        // The tolerance is the larger of 0.02 and 12% of the sloped length. For example, a delta
        // of (3000, 0, 200) gives horizontal 3000, vertical 200 and slope about 3006.7, so the
        // tolerance is about 360.8. It snaps to Horizontal 3000 with the foot at (end.X, end.Y,
        // start.Z). The horizontal test runs first. The > 0 guards stop a zero component from
        // becoming the snapped value.
        var delta = end - start;
        var horizontal = MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
        var vertical = MathF.Abs(delta.Z);
        var slope = MathF.Sqrt(horizontal * horizontal + vertical * vertical);
        var tolerance = MathF.Max(0.02f, slope * 0.12f);
        if (!force3D && vertical <= tolerance && horizontal > 0f)
            return new MeasureSolution(MeasureKind.Horizontal, horizontal,
                new V3(end.X, end.Y, start.Z), horizontal, vertical, slope);
        if (!force3D && horizontal <= tolerance && vertical > 0f)
            return new MeasureSolution(MeasureKind.Vertical, vertical,
                new V3(start.X, start.Y, end.Z), horizontal, vertical, slope);
        return new MeasureSolution(MeasureKind.Sloped, slope, end, horizontal, vertical, slope);
    }

    /// <summary>
    /// Rounds half away from zero and prints a whole number with no sign or group separators, in
    /// the invariant culture.
    /// </summary>
    static string FormatMillimeters(float modelMillimeters)
        => MathF.Round(modelMillimeters, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The wording depends on whether the component off the snapped axis rounds to zero. Sloped
    /// entries always list both components.
    /// </summary>
    static string MeasureDetail(MeasureSolution solution)
    {
        var horizontal = FormatMillimeters(solution.Horizontal);
        var vertical = FormatMillimeters(solution.Vertical);
        return solution.Kind switch
        {
            MeasureKind.Horizontal => MathF.Round(solution.Vertical) == 0f
                ? "Horizontale afstand · gelijke hoogte"
                : "Horizontale afstand · verticaal verschil " + vertical + " mm",
            MeasureKind.Vertical => MathF.Round(solution.Horizontal) == 0f
                ? "Verticale afstand · recht boven elkaar"
                : "Verticale afstand · horizontaal verschil " + horizontal + " mm",
            _ => $"Schuine afstand · horizontaal {horizontal} mm · verticaal {vertical} mm",
        };
    }

    /// <summary>
    /// Solves once and stores both the raw endpoints and the formatted texts. The overlays
    /// therefore read the cached strings instead of solving again each frame.
    /// </summary>
    static MeasureEntry CreateMeasure(V3 start, V3 end, bool force3D)
    {
        var solution = SolveMeasure(start, end, force3D);
        return new MeasureEntry
        {
            Start = start,
            End = end,
            Force3D = force3D,
            Solution = solution,
            ValueText = FormatMillimeters(solution.Value) + " mm",
            DetailText = MeasureDetail(solution),
        };
    }

    /// <summary>
    /// Draws nothing until point A exists. With a valid preview it draws the guide line and two
    /// points; otherwise only point A. It reads the vertices UpdateMeasureGeom uploaded. Depth
    /// testing and depth writes are off so the guide stays on top, and both are restored
    /// afterwards.
    /// </summary>
    void DrawMeasure(ref OpenTK.Mathematics.Matrix4 vp)
    {
        if (_measurePts < 1) return;
        var hasGuide = _measurePreviewValid;
        GL.UseProgram(_lineProg);
        GL.UniformMatrix4(_uLineMvp, false, ref vp);
        GL.Uniform3(_uLineColor, new V3(1.0f, 0.8f, 0.28f));
        GL.Disable(EnableCap.DepthTest);
        GL.DepthMask(false);
        GL.Enable(EnableCap.ProgramPointSize);
        GL.LineWidth(2.0f);
        GL.BindVertexArray(_lineVao);
        if (hasGuide) GL.DrawArrays(PrimitiveType.Lines, 0, 2);
        GL.DrawArrays(PrimitiveType.Points, 0, hasGuide ? 2 : 1);
        GL.BindVertexArray(0);
        GL.Disable(EnableCap.ProgramPointSize);
        GL.DepthMask(true);
        GL.Enable(EnableCap.DepthTest);
    }

    /// <summary>
    /// An in-range explicit selection wins the highlight. Otherwise an active preview takes it, and
    /// the saved entries get −1. With no preview, the last saved entry is highlighted; for example,
    /// with three saved that is index 2. With none saved the index is −1 and nothing is
    /// highlighted.
    /// </summary>
    void UpdateMeasureOverlay(ref OpenTK.Mathematics.Matrix4 vp)
    {
        MeasureOverlay.BeginUpdate();
        var highlightedPreview = _measurePts == 1 && _measurePreviewValid;
        var highlighted = _selectedMeasurement >= 0 && _selectedMeasurement < _measurements.Count
            ? _selectedMeasurement
            : highlightedPreview ? -1 : _measurements.Count - 1;
        if (SavedMeasurementOverlaysVisible)
            for (var i = 0; i < _measurements.Count; i++)
                AddMeasureOverlay(_measurements[i], i, false, i == highlighted, ref vp);
        if (highlightedPreview)
        {
            // The preview is never forced to 3D and its value gets a "~" prefix to mark it as
            // provisional. Index −1 keeps it out of the selection logic.
            var preview = CreateMeasure(_measurePointA, _measurePreview, false);
            preview.ValueText = "~ " + preview.ValueText;
            AddMeasureOverlay(preview, -1, true, true, ref vp);
        }
        MeasureOverlay.EndUpdate();
    }

    /// <summary>
    /// Skips the entry if any of start, foot or end fails to project. The right-angle flag is set
    /// for snapped kinds. The selected flag is set only for saved entries whose index matches
    /// _selectedMeasurement.
    /// </summary>
    void AddMeasureOverlay(MeasureEntry measure, int measurementIndex, bool preview, bool primary, ref OpenTK.Mathematics.Matrix4 vp)
    {
        if (!ProjectToScreen(measure.Start, ref vp, out var ax, out var ay)
            || !ProjectToScreen(measure.Solution.Foot, ref vp, out var fx, out var fy)
            || !ProjectToScreen(measure.End, ref vp, out var bx, out var by))
            return;
        MeasureOverlay.Add(measurementIndex,
            new Point(ax, ay), new Point(fx, fy), new Point(bx, by),
            measure.Solution.Kind != MeasureKind.Sloped, preview,
            measurementIndex >= 0 && measurementIndex == _selectedMeasurement,
            measure.ValueText, measure.DetailText, primary);
    }

    /// <summary>
    /// Hides marker and label when measuring is off, no snap is valid, or the snap point does not
    /// project. Visibility is written only when it changes.
    /// </summary>
    void UpdateSurfaceSnapMarker(ref OpenTK.Mathematics.Matrix4 vp)
    {
        if (!_measureMode || !_surfaceSnapValid
            || !ProjectToScreen(_surfaceSnapWorld, ref vp, out var x, out var y))
        {
            if (SnapMarker.Visibility != Visibility.Collapsed) SnapMarker.Visibility = Visibility.Collapsed;
            if (SnapMarkerLabel.Visibility != Visibility.Collapsed) SnapMarkerLabel.Visibility = Visibility.Collapsed;
            return;
        }
        switch (_measureSnapKind)
        {
            case MeasureSnapKind.Vertex:
                SnapMarker.Width = SnapMarker.Height = 11.0;
                SnapMarker.CornerRadius = new CornerRadius(1);
                SnapMarkerRotation.Angle = 0;
                SnapMarker.Background = MeasureSnapVertexFill;
                SnapMarker.BorderBrush = MeasureSnapVertexStroke;
                SnapMarkerLabelText.Text = "Hoekpunt"; break;
            case MeasureSnapKind.Edge:
                SnapMarker.Width = SnapMarker.Height = 13; // diamond diagonal in DIPs
                SnapMarker.CornerRadius = new CornerRadius(1);
                SnapMarkerRotation.Angle = 45;
                SnapMarker.Background = MeasureSnapEdgeFill;
                SnapMarker.BorderBrush = MeasureSnapEdgeStroke;
                SnapMarkerLabelText.Text = "Rand"; break;
            default:
                SnapMarker.Width = SnapMarker.Height = 18; // survey ring
                SnapMarker.CornerRadius = new CornerRadius(9);
                SnapMarkerRotation.Angle = 0;
                SnapMarker.Background = MeasureSnapSurfaceFill;
                SnapMarker.BorderBrush = MeasureSnapSurfaceStroke;
                SnapMarkerLabelText.Text = "Vlak"; break;
        }
        SnapMarker.Visibility = Visibility.Visible;
        // Centres the marker on the projected point and places the label below and to the right of
        // it.
        Canvas.SetLeft(SnapMarker, x - SnapMarker.Width * 0.5);
        Canvas.SetTop(SnapMarker, y - SnapMarker.Height * 0.5);
        SnapMarkerLabel.Visibility = Visibility.Visible;
        Canvas.SetLeft(SnapMarkerLabel, x + 11);
        Canvas.SetTop(SnapMarkerLabel, y + 9);
    }

    /// <summary>
    /// Fills the first six floats of the line buffer with A and the end. The end is the preview
    /// when it is valid; otherwise A is written twice. DrawMeasure reads exactly these two
    /// vertices.
    /// </summary>
    void UpdateMeasureGeom()
    {
        var end = _measurePreviewValid ? _measurePreview : _measurePointA;
        var data = new[] { _measurePointA.X, _measurePointA.Y, _measurePointA.Z, end.X, end.Y, end.Z };
        GL.BindBuffer(GLBuf.ArrayBuffer, _lineVbo);
        GL.BufferSubData(GLBuf.ArrayBuffer, IntPtr.Zero, data.Length * sizeof(float), data);
        GL.BindBuffer(GLBuf.ArrayBuffer, 0);
    }

    /// <summary>
    /// _measurePts 0 stores point A and seeds the preview from the current surface snap.
    /// _measurePts 1 tries to finish the measurement. Only that second click opens a
    /// review-mutation scope, since only it can add an entry.
    /// </summary>
    void AddMeasurePoint(V3 p, bool force3D, MeasureSnapKind snapKind = MeasureSnapKind.Surface)
    {
        using (_measurePts == 1 ? BeginReviewMutation("Maatvoering toevoegen") : null)
        {
        if (_measurePts == 1)
        {
            // Keeps A armed and asks for another point, rather than storing a zero-length entry.
            if ((p - _measurePointA).Length <= 1e-5f)
            {
                SetMeasureStatus("Punt B valt samen met punt A — kies een ander punt.");
                return;
            }
            // At 250 saved entries the pending A is discarded and the machine returns to step 0.
            if (_measurements.Count >= 250)
            {
                _measurePts = 0;
                _measurePreviewValid = false;
                SetMeasureStatus("Maximum van 250 maatvoeringen bereikt; wis maten om verder te gaan.");
                return;
            }
            var measure = CreateMeasure(_measurePointA, p, force3D);
            _measurements.Add(measure);
            _measurePts = 0;
            _measurePreviewValid = false;
            SetMeasureStatus(
                $"{measure.ValueText} · {measure.DetailText} · B op {MeasureSnapKindLabel(snapKind)}. " +
                "Laatste maat uitgelicht; klik een bestaande maat voor details. Klik punt A voor een volgende maat.");
        }
        else
        {
            _measurePointA = p;
            _measurePts = 1;
            _measurePreviewValid = _surfaceSnapValid;
            _measurePreview = _surfaceSnapWorld;
            SetMeasureStatus("Punt A op " + MeasureSnapKindLabel(snapKind)
                + " — klik punt B; houd Shift vast voor schuine 3D-afstand.");
        }
        // Reached by both successful branches; the early returns above skip the redraw.
        _measureDirty = true;
        Wake(true);
        }
    }

    /// <summary>
    /// Rejects the entry and returns false when the limit is reached, any coordinate is not finite,
    /// or the length is 1e-5 or less. The review scope is opened even when the entry is rejected.
    /// </summary>
    internal bool AddMeasurementForTest(V3 start, V3 end, bool force3D)
    {
        using var review = BeginReviewMutation("Maatvoering toevoegen");
        if (_measurements.Count >= 250 || !float.IsFinite(start.X) || !float.IsFinite(start.Y)
            || !float.IsFinite(start.Z) || !float.IsFinite(end.X) || !float.IsFinite(end.Y)
            || !float.IsFinite(end.Z) || (end - start).Length <= 1e-5f)
            return false;
        _measurements.Add(CreateMeasure(start, end, force3D));
        _measureDirty = true;
        Wake(true);
        return true;
    }

    internal (int VisibleEntries, int PreviewEntries, int SelectedEntries,
        bool Dirty, bool Visible, bool PoolHasActiveChild)
        GetMeasurementOverlayDiagnosticsForTest()
        => MeasureOverlay.DiagnosticsForTest();

    /// <summary>
    /// Timer tick. It stops while dragging. If the cursor moved and no query is in flight, it asks
    /// the next frame to issue one. While a query is in flight it keeps frames coming. It stops
    /// once neither applies.
    /// </summary>
    void SurfaceSnapTick()
    {
        if (_drag || _faceDrag) { _surfaceSnapTimer.Stop(); return; }
        if (_surfaceSnapCursorDirty && !_surfaceSnapInFlight)
        {
            _surfaceSnapIssueRequested = true;
            RequestFrame();
            return;
        }
        if (_surfaceSnapInFlight)
        {
            RequestFrame();
            return;
        }
        _surfaceSnapTimer.Stop();
    }

    /// <summary>
    /// Records the camera, projection range, runtime generation and viewport size at resolve time.
    /// TryReadResolvedSurfacePoint reuses the depth buffer only while these still match.
    /// </summary>
    void RecordResolvedSurfaceSnapshot()
    {
        _resolvedSurfaceEye = _eye;
        _resolvedSurfaceYaw = _yaw;
        _resolvedSurfacePitch = _pitch;
        _resolvedSurfaceReferenceDistance = RefDist();
        ProjectionRange(out _resolvedSurfaceNear, out _resolvedSurfaceFar);
        _resolvedSurfaceOrthographic = _orthographic;
        _resolvedSurfaceRuntimeGeneration = RuntimeGeneration;
        _resolvedSurfaceViewportWidth = GLView.ActualWidth;
        _resolvedSurfaceViewportHeight = GLView.ActualHeight;
        _resolvedSurfaceSnapshotValid = _scene != null && _gpu.Count > 0 && _resolveFbo != 0
            && _resolveW > 0 && _resolveH > 0
            && _resolvedSurfaceViewportWidth >= 1.0
            && _resolvedSurfaceViewportHeight >= 1.0;
    }

    /// <summary>
    /// Rejects the readback if the projection mode or generation changed or the eye moved by more
    /// than 1e-4. It also rejects a yaw or pitch change above 1e-7 and a viewport change above 0.01
    /// DIP. It needs the GL context to be current.
    /// </summary>
    bool TryReadResolvedSurfacePoint(Point cursorDip, out V3 world)
    {
        world = default;
        if (!_resolvedSurfaceSnapshotValid || _scene == null || _gpu.Count == 0 || _resolveFbo == 0
            || _resolveW < 1 || _resolveH < 1 || _resolvedSurfaceRuntimeGeneration != RuntimeGeneration
            || _resolvedSurfaceOrthographic != _orthographic
            || ((_resolvedSurfaceEye - _eye).LengthSquared > 1e-8f)
            || Math.Abs(_resolvedSurfaceYaw - _yaw) > 1e-7f
            || Math.Abs(_resolvedSurfacePitch - _pitch) > 1e-7f
            || Math.Abs(_resolvedSurfaceViewportWidth - GLView.ActualWidth) > 0.01
            || Math.Abs(_resolvedSurfaceViewportHeight - GLView.ActualHeight) > 0.01)
            return false;
        if (!GLView.EnsureCurrent()) return false;

        var dispW = Math.Max(1.0, GLView.ActualWidth);
        var dispH = Math.Max(1.0, GLView.ActualHeight);
        // Scales DIPs to resolve pixels and flips Y, because GL rows start at the bottom. For
        // example, an 800×600 view with a 1600×1200 resolve and cursor (100, 150) gives px 200 and
        // py 1199 − 300 = 899.
        var px = Math.Clamp((int)(cursorDip.X / dispW * _resolveW), 0, _resolveW - 1);
        var py = Math.Clamp(_resolveH - 1 - (int)(cursorDip.Y / dispH * _resolveH), 0,
            _resolveH - 1);
        // Saves and restores the read-framebuffer binding so other readers are unaffected. Any GL
        // exception turns into "no surface".
        GL.GetInteger(GetPName.ReadFramebufferBinding, out var priorReadFramebuffer);
        try
        {
            GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _resolveFbo);
            GL.ReadPixels(px, py, 1, 1, OpenTK.Graphics.OpenGL4.PixelFormat.DepthComponent, PixelType.Float, _resolvedSurfaceDepthReadback);
        }
        catch { return false; }
        finally { GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, priorReadFramebuffer); }

        var depth = _resolvedSurfaceDepthReadback[0];
        // Depth 0 and depth at or above 0.999999 count as no surface.
        if (!float.IsFinite(depth) || depth <= 0f || depth >= 0.999999f) return false;
        // Orthographic depth is linear between near and far. Perspective depth uses n·f / (f −
        // d·(f − n)); for example, n = 0.1, f = 1000 and d = 0.5 give about 0.2. The perspective
        // result is a distance along the view axis, not along the ray.
        double alongRay = _resolvedSurfaceOrthographic
            ? _resolvedSurfaceNear + (double)depth * (_resolvedSurfaceFar - _resolvedSurfaceNear)
            : ((double)_resolvedSurfaceNear * _resolvedSurfaceFar)
                / (_resolvedSurfaceFar - (double)depth * (_resolvedSurfaceFar - _resolvedSurfaceNear));
        if (!double.IsFinite(alongRay) || alongRay <= 0.0) return false;

        BuildRay(cursorDip, out var rayOrigin, out var rayDirection,
            _resolvedSurfaceReferenceDistance);
        // Treats the dot product with the forward axis as the cosine and divides by it to get the
        // distance along the ray; for example, axis depth 4 with cos 0.8 gives 5. Orthographic
        // rays run parallel to forward, so they need no division.
        if (!_resolvedSurfaceOrthographic)
        {
            var forward = ForwardOf(_resolvedSurfaceYaw, _resolvedSurfacePitch);
            double cos = V3.Dot(rayDirection, forward);
            if (!double.IsFinite(cos) || cos <= 1e-6) return false;
            alongRay /= cos;
        }
        if (!double.IsFinite(alongRay) || alongRay <= 0.0 || alongRay > float.MaxValue) return false;
        world = rayOrigin + rayDirection * (float)alongRay;
        return float.IsFinite(world.X) && float.IsFinite(world.Y) && float.IsFinite(world.Z);
    }

    /// <summary>
    /// Ignored while dragging or with no scene. In test mode only immediate requests are accepted.
    /// An immediate request issues a query now unless one is in flight. The timer carries on the
    /// cycle either way.
    /// </summary>
    void QueueSurfaceSnap(Point cursorDip, bool immediate = false)
    {
        if (_drag || _faceDrag || _scene == null) return;
        if (_surfaceSnapTest && !immediate) return;
        _surfaceSnapCursorDip = cursorDip;
        _surfaceSnapCursorDirty = true;
        if (immediate && !_surfaceSnapInFlight)
        {
            _surfaceSnapIssueRequested = true;
            RequestFrame();
        }
        if (!_surfaceSnapTimer.IsEnabled) _surfaceSnapTimer.Start();
    }

    /// <summary>
    /// Clears every cached snap field and hides the marker, so no stale snap survives a view or
    /// scene change.
    /// </summary>
    void InvalidateSurfaceSnap()
    {
        _surfaceSnapGeneration++;     // cancels the currently active async completion predicate
        _surfaceSnapValid = false;    // invalidates the displayed/finalized answer
        _measureSnapKind = MeasureSnapKind.None;
        _surfaceSnapResultAvailable = false;
        // Infinity means no nearby clearance has been measured yet.
        _surfaceSnapNearbyClearance = float.PositiveInfinity;
        _surfaceSnapCursorDirty = false;
        _surfaceSnapIssueRequested = false;
        // An already submitted query may still complete and recycle its PBO, but cannot resurrect a stale answer.
        _surfaceSnapTimer.Stop();
        if (SnapMarker.Visibility != Visibility.Collapsed) SnapMarker.Visibility = Visibility.Collapsed;
        if (SnapMarkerLabel.Visibility != Visibility.Collapsed) SnapMarkerLabel.Visibility = Visibility.Collapsed;
    }

    bool TryCachedSurfaceSample(Point cursorDip, out bool hit, out V3 world, out float nearbyClearance)
        => TryCachedSurfaceSample(cursorDip, out hit, out world, out nearbyClearance, out _);

    /// <summary>
    /// Returns false when there is no result or the cursor moved more than 8 DIP on either axis.
    /// For example, a result cached at (100, 100) serves (107, 92) but not (109, 100). A true
    /// return can still carry hit = false, because a cached miss is also an answer.
    /// </summary>
    bool TryCachedSurfaceSample(Point cursorDip, out bool hit, out V3 world,
        out float nearbyClearance, out MeasureSnapKind kind)
    {
        hit = false; world = default; nearbyClearance = float.PositiveInfinity;
        kind = MeasureSnapKind.None;
        // Cached answers are only valid for the same cursor neighborhood.
        // They are never extrapolated to a new ray.
        if (!_surfaceSnapResultAvailable
            || Math.Abs(_surfaceSnapResultCursorDip.X - cursorDip.X) > 8.0
            || Math.Abs(_surfaceSnapResultCursorDip.Y - cursorDip.Y) > 8.0)
            return false;
        hit = _surfaceSnapValid; world = _surfaceSnapWorld;
        nearbyClearance = _surfaceSnapNearbyClearance;
        kind = _measureSnapKind;
        return true;
    }

    /// <summary>
    /// Exposes the count of exact pick passes to tests and diagnostics.
    /// </summary>
    internal long ExactPickPasses => _exactPickPasses;

    /// <summary>
    /// Creates only the slots that are still zero and leaves existing buffers as they are. The pack
    /// buffer is then unbound, because a bound pixel-pack buffer would redirect later ReadPixels
    /// calls into it instead of the client array.
    /// </summary>
    void EnsureSurfaceSnapBuffers()
    {
        for (var i = 0; i < _surfaceSnapPbos.Length; i++)
            if (_surfaceSnapPbos[i] == 0)
            {
                _surfaceSnapPbos[i] = GL.GenBuffer();
                GL.BindBuffer(GLBuf.PixelPackBuffer, _surfaceSnapPbos[i]);
                GL.BufferData(GLBuf.PixelPackBuffer, 150580, IntPtr.Zero,
                    BufferUsageHint.StreamRead);
            }
        GL.BindBuffer(GLBuf.PixelPackBuffer, 0);
    }
}
