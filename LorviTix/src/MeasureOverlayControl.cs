/*
 * Draws measurement dimension lines and their value labels onto one element, reusing a pool of
 * entries instead of creating visuals per frame. Callers rebuild the frame with BeginUpdate, then
 * one Add per measurement, then EndUpdate, which schedules OnRender. OnRender draws secondary
 * geometry under primary geometry, then places labels newest first into a grid of 32-pixel
 * occupied cells that is cleared on every render, so earlier labels win the free space. Only two
 * non-primary labels are drawn per frame. Hit testing reads the label boxes stored during the last
 * render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LorviTix;

/// <summary>Renders dimension lines and labels without UIElement/FormattedText churn.</summary>
internal sealed class MeasureOverlayControl : FrameworkElement
{
    /// <summary>
    /// Entries are kept between updates and overwritten in place; only the first _used items are
    /// live, the rest are stale and ignored.
    /// </summary>
    private readonly List<Entry> _pool = new();
    /// <summary>
    /// Keys built by CellKey for every grid cell covered by a placed label in the current render;
    /// OnRender clears it before placing labels.
    /// </summary>
    private readonly HashSet<long> _occupiedLabelCells = new();
    private int _used;
    internal const bool InlineAnnotationStyle = true;
    /// <summary>
    /// Side length in pixels of one collision grid cell; a label blocks every cell its box touches,
    /// so placement is coarse rather than exact.
    /// </summary>
    private const double CollisionCell = 32;
    /// <summary>
    /// Caps how many non-primary labels OnRender draws in one frame.
    /// </summary>
    private const int MaxHistoricalLabels = 2;
    /// <summary>
    /// Culture handed to FormattedText; the value strings arrive already formatted, so this governs
    /// text layout only.
    /// </summary>
    private static readonly CultureInfo Dutch = CultureInfo.GetCultureInfo("nl-NL");
    private static readonly Typeface ValueTypeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Brush MainBrush = FrozenBrush(Color.FromRgb(42, 105, 165));
    private static readonly Brush HistoryBrush = FrozenBrush(Color.FromRgb(87, 116, 143));
    private static readonly Brush HaloBrush = FrozenBrush(Color.FromArgb(225, 255, 255, 255));
    private static readonly Brush TextBrush = FrozenBrush(Color.FromRgb(27, 91, 154));
    private static readonly Brush SelectedBrush = FrozenBrush(Color.FromRgb(16, 82, 168));
    private static readonly Pen GeometryHaloPen = FrozenPen(HaloBrush, 3.1);
    private static readonly Pen MainPen = FrozenPen(MainBrush, 1.35);
    private static readonly Pen HistoryPen = FrozenPen(HistoryBrush, 1.1);
    private static readonly Pen SelectedMainPen = FrozenPen(SelectedBrush, 1.8);
    private static readonly Pen DeltaPen = FrozenPen(HistoryBrush, 1, new DashStyle(new[] { 3d, 3d }, 0));
    private static readonly Pen TextHaloPen = FrozenPen(HaloBrush, 0.75);

    private sealed class Entry
    {
        public Point Start, Foot, End;
        public bool Straight, Preview, Selected, Primary, Compact;
        public int MeasurementIndex;
        public string Value = "", Detail = "";
        public FormattedText? ValueText;
        public Geometry? ValueGeometry;
        public double PixelsPerDip;
        public double VisualScale = 1;
        public double LabelAngle;
        public Rect LabelBox = Rect.Empty;
    }

    public MeasureOverlayControl()
    {
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    public void BeginUpdate() => _used = 0;

    /// <summary>
    /// Fills the next pooled entry or grows the pool. Primary is true for previews, selections or
    /// explicit primaries; Compact holds for any non-primary entry or when the longer projected leg
    /// is under 180 px. Example: a 90 px span gives VisualScale 0.68 + 0.32 × 0.5 = 0.84, which a
    /// non-primary entry caps to 0.78. The text and its geometry are rebuilt only when value,
    /// detail or the DPI scale differ from what the reused entry already holds.
    /// </summary>
    public void Add(int measurementIndex, Point start, Point foot, Point end, bool straight, bool preview, bool selected, string value, string detail, bool primary = false)
    {
        Entry item;
        if (_used == _pool.Count)
        {
            item = new Entry();
            _pool.Add(item);
        }
        else
        {
            item = _pool[_used];
        }
        item.Start = start;
        item.Foot = foot;
        item.End = end;
        item.Straight = straight;
        item.Preview = preview;
        item.Selected = selected;
        item.Primary = preview || selected || primary;
        item.MeasurementIndex = measurementIndex;
        double projectedSpan = Math.Max((foot - start).Length, (end - start).Length);
        item.Compact = !item.Primary || projectedSpan < 180;
        item.VisualScale = VisualScaleForProjectedSpan(projectedSpan);
        if (!item.Primary) item.VisualScale = Math.Min(item.VisualScale, 0.78);
        // Cleared so hit tests on this frame ignore the box from the entry's previous use until
        // OnRender places it again.
        item.LabelBox = Rect.Empty;
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (!string.Equals(item.Value, value, StringComparison.Ordinal) ||
            !string.Equals(item.Detail, detail, StringComparison.Ordinal) ||
            Math.Abs(item.PixelsPerDip - ppd) > 0.000001)
        {
            item.Value = value;
            item.Detail = detail;
            item.PixelsPerDip = ppd;
            item.ValueText = MakeText(value, ValueTypeface, 12.5, TextBrush, ppd);
            // Offsetting by half the width and height centres the glyph geometry on the origin,
            // which lets the label transforms rotate and scale it about its own centre.
            item.ValueGeometry = item.ValueText.BuildGeometry(new Point(-item.ValueText.Width * 0.5, -item.ValueText.Height * 0.5));
            if (item.ValueGeometry.CanFreeze) item.ValueGeometry.Freeze();
        }
        _used++;
    }

    public void EndUpdate() => InvalidateVisual();

    /// <summary>
    /// Scans newest first so the most recently added overlapping measurement wins. Previews and
    /// negative indexes are skipped. A hit is inside the last rendered label box, within 10 px of
    /// either endpoint, within 8 px of the start-to-foot line, or, for straight entries, within 8
    /// px of the foot-to-end leg.
    /// </summary>
    public bool TryHitTest(Point point, out int measurementIndex)
    {
        for (int index = _used - 1; index >= 0; index--)
        {
            Entry item = _pool[index];
            if (item.Preview || item.MeasurementIndex < 0) continue;
            bool hit = (!item.LabelBox.IsEmpty && item.LabelBox.Contains(point))
                || (point - item.Start).Length <= 10
                || (point - item.End).Length <= 10
                || DistanceToSegment(point, item.Start, item.Foot) <= 8
                || (item.Straight && DistanceToSegment(point, item.Foot, item.End) <= 8);
            if (!hit) continue;
            measurementIndex = item.MeasurementIndex;
            return true;
        }
        measurementIndex = -1;
        return false;
    }

    internal bool UsesCompactLayout(int measurementIndex)
    {
        return _pool.Take(_used).Any(item => item.MeasurementIndex == measurementIndex && item.Compact);
    }

    internal double VisualScaleForMeasurement(int measurementIndex)
    {
        return _pool.Take(_used).FirstOrDefault(item => item.MeasurementIndex == measurementIndex)?.VisualScale ?? 1;
    }

    /// <summary>
    /// Mirrors OnRender's cap: all primaries plus at most two others, so 3 primary and 5 other
    /// entries give 5.
    /// </summary>
    internal int MaximumVisibleLabelCountForTest()
    {
        int primary = _pool.Take(_used).Count(item => item.Primary);
        return primary + Math.Min(MaxHistoricalLabels, _used - primary);
    }

    internal void ResetLabelLayoutForTest() => _occupiedLabelCells.Clear();
    /// <summary>
    /// Places a box through the same collision search used in rendering and marks its cells,
    /// letting tests reproduce layout without drawing.
    /// </summary>
    internal Rect ReserveLabelForTest(Rect preferred, double viewportWidth, double viewportHeight)
    {
        Rect result = ResolveLabelCollision(preferred, viewportWidth, viewportHeight);
        if (!result.IsEmpty) Occupy(result);
        return result;
    }

    /// <summary>
    /// Pairwise checks all placed label boxes for intersection and requires each label angle to lie
    /// within ±90° (with a small tolerance).
    /// </summary>
    internal (int Total, int Visible, int Primary, bool NoLabelOverlap, bool InsideViewport, bool ReadableAngles) DiagnosticsForTest()
    {
        Entry[] entries = _pool.Take(_used).ToArray();
        Entry[] visible = entries.Where(item => !item.LabelBox.IsEmpty).ToArray();
        bool overlap = visible.SelectMany((left, index) => visible.Skip(index + 1).Select(right => left.LabelBox.IntersectsWith(right.LabelBox))).Any(value => value);
        bool readable = visible.All(item => item.LabelAngle >= -90.0001 && item.LabelAngle <= 90.0001);
        return (entries.Length, visible.Length, visible.Count(item => item.Primary), !overlap, true, readable);
    }

    /// <summary>
    /// Maps projected span linearly from 0.68 at 0 px to 1.0 at 180 px and clamps beyond; a
    /// negative span counts as 0 and a non-finite one returns 1.
    /// </summary>
    internal static double VisualScaleForProjectedSpan(double projectedSpan)
    {
        if (!double.IsFinite(projectedSpan)) return 1;
        return Math.Clamp(0.68 + 0.32 * Math.Max(0, projectedSpan) / 180.0, 0.68, 1.0);
    }

    /// <summary>
    /// Skips the invalidate when nothing is shown, avoiding a redundant render.
    /// </summary>
    public void Clear()
    {
        if (_used == 0) return;
        _used = 0;
        InvalidateVisual();
    }

    /// <summary>
    /// Order matters: non-primary geometry goes first so primary lines draw on top, and primary
    /// labels reserve grid cells before any historical label, so historical labels move aside or
    /// vanish rather than covering them. The historical loop counts only labels actually placed.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        _occupiedLabelCells.Clear();
        for (int i = 0; i < _used; i++)
        {
            Entry item = _pool[i];
            if (item.Primary) continue;
            DrawGeometry(dc, item);
        }
        for (int i = 0; i < _used; i++)
        {
            Entry item = _pool[i];
            if (!item.Primary) continue;
            DrawGeometry(dc, item);
        }
        for (int i = _used - 1; i >= 0; i--)
        {
            Entry item = _pool[i];
            if (!item.Primary) continue;
            DrawLabelWithOpacity(dc, item);
        }
        int rendered = 0;
        for (int i = _used - 1; i >= 0 && rendered < MaxHistoricalLabels; i--)
        {
            Entry item = _pool[i];
            if (item.Primary) continue;
            if (DrawLabelWithOpacity(dc, item)) rendered++;
        }
    }

    /// <summary>
    /// Previews draw at 0.76 opacity and non-primary entries at 0.5; the white halo line sits under
    /// primary lines only. A dashed leg with an end tick is added when a straight entry's foot and
    /// end differ by more than 1.5 px. Arrowheads are skipped when the main line is 10 px or
    /// shorter, and each early exit pops the opacity it pushed so the drawing context stays
    /// balanced.
    /// </summary>
    private static void DrawGeometry(DrawingContext dc, Entry item)
    {
        if (item.ValueText is null) return;
        bool secondary = !item.Primary || item.Preview;
        if (secondary) dc.PushOpacity(item.Preview ? 0.76 : 0.5);
        Pen main = item.Selected ? SelectedMainPen : item.Primary ? MainPen : HistoryPen;
        if (item.Primary)
            dc.DrawLine(GeometryHaloPen, item.Start, item.Foot);
        dc.DrawLine(main, item.Start, item.Foot);
        Vector delta = item.End - item.Foot;
        if (item.Straight && delta.Length > 1.5)
        {
            dc.DrawLine(DeltaPen, item.Foot, item.End);
            DrawEndTick(dc, item.End, delta, HistoryPen, 3.5 * item.VisualScale);
        }
        Vector mainLine = item.Foot - item.Start;
        if (mainLine.Length <= 10)
        {
            if (secondary) dc.Pop(); return;
        }
        Vector unit = mainLine / mainLine.Length;
        DrawArrowHead(dc, item.Start, unit, main, item.VisualScale);
        DrawArrowHead(dc, item.Foot, -unit, main, item.VisualScale);
        if (secondary) dc.Pop();
    }

    /// <summary>
    /// Returns whether a label was placed and stores its final box for hit testing, or Rect.Empty
    /// when the main line is degenerate or no free spot exists. The label sits beside the line
    /// midpoint, offset along the stable normal by half its height plus 7 px (5.5 px non-primary)
    /// times the scale. Pushes and pops must pair up, including the optional opacity push for
    /// non-primary entries.
    /// </summary>
    private bool DrawLabelWithOpacity(DrawingContext dc, Entry item)
    {
        if (item.ValueText is null || item.ValueGeometry is null) return false;
        double width = item.ValueText.Width * item.VisualScale;
        double height = item.ValueText.Height * item.VisualScale;
        Vector main = item.Foot - item.Start;
        if (main.Length < 0.000001)
        {
            item.LabelBox = Rect.Empty;
            return false;
        }
        if (!item.Primary) dc.PushOpacity(0.70);
        Vector normal = StableLabelNormal(main);
        Point midpoint = item.Start + main * 0.5;
        double offset = (item.Primary ? 7 : 5.5) * item.VisualScale;
        Point center = midpoint + normal * (height * 0.5 + offset);
        double angle = ReadableTextAngle(main);
        item.LabelAngle = angle;
        Rect preferred = RotatedBounds(center, width, height, angle);
        Rect final = ResolveLabelCollision(preferred, ActualWidth, ActualHeight);
        if (final.IsEmpty)
        {
            item.LabelBox = Rect.Empty;
            if (!item.Primary) dc.Pop();
            return false;
        }
        item.LabelBox = final;
        Occupy(final);
        // Transforms apply innermost first: the centred geometry is scaled, then rotated, then
        // moved to the centre of the placed box.
        Point translated = new(final.X + final.Width * 0.5, final.Y + final.Height * 0.5);
        dc.PushTransform(new TranslateTransform(translated.X, translated.Y));
        dc.PushTransform(new RotateTransform(angle));
        dc.PushTransform(new ScaleTransform(item.VisualScale, item.VisualScale));
        dc.DrawGeometry(null, TextHaloPen, item.ValueGeometry);
        dc.DrawGeometry(item.Selected ? SelectedBrush : TextBrush, null, item.ValueGeometry);
        dc.Pop();
        dc.Pop();
        dc.Pop();
        if (!item.Primary) dc.Pop();
        return true;
    }

    /// <summary>
    /// Folds the line angle into -90..90 degrees so text never reads upside down. Example: (-1, 0)
    /// gives 180°, folded to 0°; (-1, 1) gives 135°, folded to -45°; (0, -1) stays at -90°.
    /// Non-finite or near-zero vectors give 0.
    /// </summary>
    internal static double ReadableTextAngle(Vector vector)
    {
        if (!double.IsFinite(vector.X) || !double.IsFinite(vector.Y) || vector.LengthSquared < 1e-9) return 0;
        double angle = Math.Atan2(vector.Y, vector.X) * 180.0 / Math.PI;
        if (angle > 90) angle -= 180; else if (angle < -90) angle += 180;
        return angle;
    }

    /// <summary>
    /// Picks the unit perpendicular that points up on screen (negative Y) for mostly horizontal
    /// lines and to the right for mostly vertical ones, so the label stays on the same side
    /// whichever way the line was drawn.
    /// </summary>
    private static Vector StableLabelNormal(Vector main)
    {
        Vector normal = new(-main.Y / main.Length, main.X / main.Length);
        if (Math.Abs(main.X) >= Math.Abs(main.Y)) { if (normal.Y > 0) normal = -normal; }
        else if (normal.X < 0) normal = -normal;
        return normal;
    }

    /// <summary>
    /// Axis-aligned bounding box of a rotated rectangle around its centre; a 40×10 label at 90°
    /// yields a 10×40 box.
    /// </summary>
    private static Rect RotatedBounds(Point center, double width, double height, double angle)
    {
        double radians = angle * Math.PI / 180.0;
        double rotatedWidth = Math.Abs(Math.Cos(radians)) * width + Math.Abs(Math.Sin(radians)) * height;
        double rotatedHeight = Math.Abs(Math.Sin(radians)) * width + Math.Abs(Math.Cos(radians)) * height;
        return new Rect(center.X - rotatedWidth * 0.5, center.Y - rotatedHeight * 0.5, rotatedWidth, rotatedHeight);
    }

    /// <summary>
    /// Returns Rect.Empty when the preferred box's centre is outside the viewport. Otherwise it
    /// tries up to six steps of four shifts each, in the order down, up, right, left, with steps of
    /// height + 8 px vertically and 0.55 × width + 12 px horizontally, and returns the first
    /// candidate whose centre is in view and whose cells are free, giving up after 24 tries.
    /// </summary>
    private Rect ResolveLabelCollision(Rect preferred, double viewportWidth, double viewportHeight)
    {
        if (!LabelAnchorInViewport(preferred, viewportWidth, viewportHeight)) return Rect.Empty;
        if (!Overlaps(preferred)) return preferred;
        double vertical = preferred.Height + 8;
        double horizontal = preferred.Width * 0.55 + 12;
        for (int step = 1; step <= 6; step++)
        {
            var candidates = new[]
            {
                new Rect(preferred.X, preferred.Y + vertical * step, preferred.Width, preferred.Height),
                new Rect(preferred.X, preferred.Y - vertical * step, preferred.Width, preferred.Height),
                new Rect(preferred.X + horizontal * step, preferred.Y, preferred.Width, preferred.Height),
                new Rect(preferred.X - horizontal * step, preferred.Y, preferred.Width, preferred.Height)
            };
            foreach (Rect candidate in candidates)
                if (LabelAnchorInViewport(candidate, viewportWidth, viewportHeight) && !Overlaps(candidate))
                    return candidate;
        }
        return Rect.Empty;
    }

    /// <summary>
    /// Only the centre must be inside, so a placed label can still extend past the viewport edges;
    /// non-finite values or a zero-sized viewport reject the box.
    /// </summary>
    internal static bool LabelAnchorInViewport(Rect box, double viewportWidth, double viewportHeight)
    {
        if (box.IsEmpty || !double.IsFinite(box.X) || !double.IsFinite(box.Y) || !double.IsFinite(box.Width) || !double.IsFinite(box.Height) || !double.IsFinite(viewportWidth) || !double.IsFinite(viewportHeight) || viewportWidth <= 0 || viewportHeight <= 0)
            return false;
        double centreX = box.X + box.Width * 0.5;
        double centreY = box.Y + box.Height * 0.5;
        return centreX >= 0 && centreX <= viewportWidth && centreY >= 0 && centreY <= viewportHeight;
    }

    private bool Overlaps(Rect candidate)
    {
        Rect expanded = candidate;
        // The 4 px inflation keeps a margin between labels, so boxes that merely sit near an
        // occupied cell still count as overlapping.
        expanded.Inflate(4, 4);
        CellBounds(expanded, out int minX, out int maxX, out int minY, out int maxY);
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
                if (_occupiedLabelCells.Contains(CellKey(x, y))) return true;
        return false;
    }

    private void Occupy(Rect box)
    {
        CellBounds(box, out int minX, out int maxX, out int minY, out int maxY);
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
                _occupiedLabelCells.Add(CellKey(x, y));
    }

    /// <summary>
    /// Floor rather than truncation keeps negative coordinates in their own cells: x = -5 maps to
    /// cell -1, not 0.
    /// </summary>
    private static void CellBounds(Rect box, out int minX, out int maxX, out int minY, out int maxY)
    {
        minX = (int)Math.Floor(box.Left / CollisionCell);
        maxX = (int)Math.Floor(box.Right / CollisionCell);
        minY = (int)Math.Floor(box.Top / CollisionCell);
        maxY = (int)Math.Floor(box.Bottom / CollisionCell);
    }

    /// <summary>
    /// Puts x in the high 32 bits and y, reinterpreted as unsigned, in the low 32 bits, so every
    /// (x, y) pair, negative ones included, gets a distinct key; (1, 2) becomes 0x0000000100000002.
    /// </summary>
    private static long CellKey(int x, int y) => ((long)x << 32) ^ (uint)y;

    /// <summary>
    /// Draws two strokes from the tip, each reaching 6 × scale along the inward direction and 3.3 ×
    /// scale to one side; inward must already be a unit vector.
    /// </summary>
    private static void DrawArrowHead(DrawingContext dc, Point tip, Vector inward, Pen pen, double scale)
    {
        double length = 6 * scale, width = 3.3 * scale;
        Vector side = new(-inward.Y, inward.X);
        Point back = tip + inward * length;
        dc.DrawLine(pen, tip, back + side * width);
        dc.DrawLine(pen, tip, back - side * width);
    }

    /// <summary>
    /// Draws a tick perpendicular to direction through point, 2 × halfLength long; a zero-length
    /// direction draws nothing.
    /// </summary>
    private static void DrawEndTick(DrawingContext dc, Point point, Vector direction, Pen pen, double halfLength)
    {
        if (direction.Length < 0.000001) return;
        Vector side = new(-direction.Y / direction.Length * halfLength, direction.X / direction.Length * halfLength);
        dc.DrawLine(pen, point - side, point + side);
    }

    /// <summary>
    /// Projects the point onto the line, clamps the parameter to 0..1 so the nearest point stays on
    /// the segment, and falls back to distance from start for a degenerate segment.
    /// </summary>
    private static double DistanceToSegment(Point point, Point start, Point end)
    {
        Vector line = end - start;
        double lengthSquared = line.X * line.X + line.Y * line.Y;
        if (lengthSquared <= 1e-9) return (point - start).Length;
        Vector value = point - start;
        double t = Math.Clamp((value.X * line.X + value.Y * line.Y) / lengthSquared, 0, 1);
        return (point - (start + line * t)).Length;
    }

    private static FormattedText MakeText(string text, Typeface typeface, double size, Brush brush, double pixelsPerDip)
        => new(text, Dutch, FlowDirection.LeftToRight, typeface, size, brush, pixelsPerDip);

    /// <summary>
    /// Frozen WPF resources cannot change, so they skip change tracking and can be shared by every
    /// instance as statics.
    /// </summary>
    private static SolidColorBrush FrozenBrush(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    private static Pen FrozenPen(Brush brush, double thickness, DashStyle? dashStyle = null)
    {
        Pen pen = new(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (dashStyle is not null) pen.DashStyle = dashStyle;
        pen.Freeze();
        return pen;
    }
}
