/*
 * Draws the index history as a line chart entirely in OnRender, with no child elements. SetData
 * filters and sorts the points and events, picks the palette and asks for a redraw, and each mouse
 * move or leave does the same after storing the cursor position. OnRender derives a time window
 * from the first and last points and a rounded value range from NiceRange. It builds local X and Y
 * mappings that the gridlines, series runs, event triangles and hover crosshair all share. Event
 * marker positions collected while drawing are reused in the same pass to hit-test the cursor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PDoomTray.Core;

namespace PDoomTray.UI;

/// <summary>
/// The hero chart: the Doom Index over time, with events marked on the line as up and down
/// triangles. Reconstructed points are drawn dashed. Hovering shows the nearest reading, with its
/// middle half of estimates, or the event under the cursor.
/// </summary>
public sealed class TrendChart : FrameworkElement
{
    /// <summary>
    /// Margins around the plot area: the left one holds the value labels drawn right-aligned 8px
    /// from the plot, and the bottom one holds the time labels.
    /// </summary>
    private const double PadL = 44, PadR = 58, PadT = 30, PadB = 28;
    private List<HistoryPoint> _points = [];
    private List<DoomEvent> _events = [];
    private DateTimeOffset _from = DateTimeOffset.MinValue;
    private ChartPalette _pal = ChartPalette.For(Theme.IsDark);
    /// <summary>
    /// Null whenever the cursor is outside the element; a non-null value is what makes OnRender
    /// draw the crosshair and tooltip.
    /// </summary>
    private Point? _mouse;

    private static readonly Typeface Face = new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface FaceBold = new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    public TrendChart()
    {
        ClipToBounds = true;
        Focusable = false;
        Cursor = Cursors.Cross;
    }

    public void SetData(IEnumerable<HistoryPoint> points, IEnumerable<DoomEvent> events, DateTimeOffset from, bool dark)
    {
        // Sorting matters because OnRender treats the first and last points as the window bounds
        // and ValueAt scans them in order.
        _points = points.Where(p => p.Time >= from).OrderBy(p => p.Time).ToList();
        _events = events.Where(e => e.Date >= from).OrderBy(e => e.Date).ToList();
        _from = from;
        _pal = ChartPalette.For(dark);
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e) { _mouse = e.GetPosition(this); InvalidateVisual(); }
    protected override void OnMouseLeave(MouseEventArgs e) { _mouse = null; InvalidateVisual(); }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        // Below 80×60 nothing is drawn at all, not even the background.
        if (w < 80 || h < 60) return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // A transparent fill makes the whole element hit-testable, so mouse moves arrive over
        // empty areas too, not only over drawn strokes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        if (_points.Count == 0)
        {
            var msg = Text("The chart fills in as updates arrive (twice a day).", 13, _pal.TextMuted, dpi);
            dc.DrawText(msg, new Point((w - msg.Width) / 2, (h - msg.Height) / 2));
            return;
        }

        var plot = new Rect(PadL, PadT, Math.Max(10, w - PadL - PadR), Math.Max(10, h - PadT - PadB));
        var t0 = _points[0].Time;
        var t1 = _points[^1].Time;
        // With a single point t0 equals t1, so the window becomes the 12 hours ending at that
        // point and the point sits on the right edge.
        if (t1 - t0 < TimeSpan.FromHours(12)) t0 = t1.AddHours(-12);     // at least a 12-hour window

        double min = _points.Min(p => p.Value), max = _points.Max(p => p.Value);
        var (yMin, yMax, step) = NiceRange(min, max);

        // Dividing by at least one second avoids a zero span; NiceRange guarantees yMax is above
        // yMin, so Y never divides by zero either.
        double X(DateTimeOffset t) => plot.Left + (t - t0).TotalSeconds / Math.Max(1, (t1 - t0).TotalSeconds) * plot.Width;
        double Y(double v) => plot.Bottom - (v - yMin) / (yMax - yMin) * plot.Height;

        // Gridlines
        var gridPen = new Pen(_pal.Grid, 1); gridPen.Freeze();
        // The extra half step absorbs floating-point drift from repeated addition, so the top
        // gridline at yMax is still drawn when, say, ten additions of 0.1 land just past it.
        for (double v = yMin; v <= yMax + step / 2; v += step)
        {
            // Snap puts the 1px line on a pixel centre so it renders crisp rather than blurred
            // across two rows.
            var y = Snap(Y(v));
            dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            var label = Text(FormatPct(v, step), 11, _pal.TextMuted, dpi, tabular: true);
            dc.DrawText(label, new Point(plot.Left - 8 - label.Width, y - label.Height / 2));
        }
        foreach (var (t, label) in TimeTicks(t0, t1, plot.Width))
        {
            var ft = Text(label, 11, _pal.TextMuted, dpi);
            // Labels stay within 4px of the plot edges; on a plot narrower than the label, the left
            // edge wins.
            var x = Math.Max(plot.Left - 4, Math.Min(X(t) - ft.Width / 2, plot.Right - ft.Width + 4));
            dc.DrawText(ft, new Point(x, plot.Bottom + 8));
        }

        // Series: a dashed run for any reconstructed points, then the solid run.
        var linePen = new Pen(_pal.Line, 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        linePen.Freeze();
        var dashedPen = new Pen(_pal.Line, 2) { DashStyle = new DashStyle([2, 2], 0), DashCap = PenLineCap.Flat, LineJoin = PenLineJoin.Round };
        dashedPen.Freeze();
        // The dashed run continues into the first live point so the two runs join up.
        DrawRun(dc, _points.Where(p => p.Reconstructed).Concat(_points.Where(p => !p.Reconstructed).Take(1)).ToList(), dashedPen, X, Y);
        // With fewer than two live points DrawRun draws nothing here, and only the dashed run or
        // the tip dot remains.
        DrawRun(dc, _points.Where(p => !p.Reconstructed).ToList(), linePen, X, Y);

        // The pen is the leading edge, marked with an ink dot.
        var last = _points[^1];
        var tip = new Point(X(last.Time), Y(last.Value));
        DrawDot(dc, tip, 4.5, _pal.Line);

        // Events are markers, not hover-only data: triangles below the line for downs, above for
        // ups. Close clusters stack outward and remain hoverable.
        var hits = new List<(Point P, DoomEvent E)>();
        // Counts markers per 8px column and direction. For example, up events at x 96 and 99 both
        // round to bucket 12, so the second stacks one slot further out (offset 23 instead of 11).
        var perBucket = new Dictionary<(int, bool), int>();
        // Largest impact first, so the biggest events claim the slot nearest the line.
        foreach (var e in _events.OrderByDescending(e => Math.Abs(e.ImpactPts)))
        {
            // Events outside the drawn window are skipped, with one minute of grace past the last
            // point.
            if (e.Date < t0 || e.Date > t1.AddMinutes(1)) continue;
            var up = e.Direction > 0;
            var xx = X(e.Date);
            var key = ((int)Math.Round(xx / 8), up);
            var stack = perBucket.GetValueOrDefault(key);
            perBucket[key] = stack + 1;
            // Any magnitude other than "major" or "moderate" gets the smallest size.
            var size = e.Magnitude == "major" ? 12 : e.Magnitude == "moderate" ? 10 : 8;
            var offset = 11 + stack * 12;
            // ValueAt gives the line's height at the event date, so the marker sits at a fixed
            // offset from the line even between points.
            var p = new Point(xx, Y(ValueAt(e.Date)) + (up ? -offset : offset));
            DrawTriangle(dc, p, size, up, up ? _pal.Up : _pal.Down);
            hits.Add((p, e));
        }

        // Direct end label on the tip.
        var endLabel = Text($"{last.Value:0.0}%", 12, _pal.TextPrimary, dpi, bold: true);
        dc.DrawText(endLabel, new Point(Math.Min(tip.X + 9, w - endLabel.Width - 2), tip.Y - endLabel.Height / 2));

        // Hover: the event marker under the cursor, else the nearest point.
        if (_mouse is { } m && plot.Contains(new Point(Math.Clamp(m.X, plot.Left, plot.Right), m.Y)))
        {
            // Picks the marker whose centre is within 12px of the cursor, nearest first; null when
            // none is that close.
            var evt = hits.Select(x => (x.P, x.E, d: (x.P - m).Length))
                          .Where(x => x.d <= 12)
                          .OrderBy(x => x.d).Select(x => x.E).FirstOrDefault();
            // Nearest by horizontal distance only; on a tie the earlier point wins because the
            // list is sorted and OrderBy is stable.
            var nearest = _points.OrderBy(p => Math.Abs(X(p.Time) - m.X)).First();
            var snapX = Snap(X(nearest.Time));
            var vline = new Pen(_pal.Crosshair, 1); vline.Freeze();
            dc.DrawLine(vline, new Point(snapX, plot.Top), new Point(snapX, plot.Bottom));
            DrawDot(dc, new Point(X(nearest.Time), Y(nearest.Value)), 4.5, _pal.Line);

            var lines = new List<(string text, bool strong)>();
            if (evt != null)
            {
                lines.Add((evt.Direction > 0 ? "▲ " + evt.Title : "▼ " + evt.Title, true));
                lines.Add(($"{evt.Date:MMM d, yyyy} · {evt.Magnitude} · {Signed(evt.ImpactPts)} pts", false));
            }
            else
            {
                lines.Add(($"{nearest.Value:0.0}%", true));
                // Reconstructed points show only month and year, since they carry no exact time.
                lines.Add((nearest.Reconstructed
                    ? $"{nearest.Time:MMMM yyyy} · reconstructed from statement dates"
                    : $"{nearest.Time:MMM d, yyyy h:mm tt}", false));
                lines.Add(($"Middle half of estimates: {nearest.Low:0.#}–{nearest.High:0.#}%", false));
            }
            DrawTooltip(dc, lines, m, new Rect(0, 0, w, h), dpi);
        }
    }

    /// <summary>
    /// Linear interpolation between the two points bracketing t, held flat before the first and
    /// after the last. For example, 10 at 0h and 16 at 12h give 11.5 at 3h (f = 0.25). The
    /// one-second floor guards equal timestamps.
    /// </summary>
    private double ValueAt(DateTimeOffset t)
    {
        if (t <= _points[0].Time) return _points[0].Value;
        for (int i = 1; i < _points.Count; i++)
            if (_points[i].Time >= t)
            {
                var a = _points[i - 1]; var b = _points[i];
                var f = (t - a.Time).TotalSeconds / Math.Max(1, (b.Time - a.Time).TotalSeconds);
                return a.Value + f * (b.Value - a.Value);
            }
        return _points[^1].Value;
    }

    private void DrawDot(DrawingContext dc, Point c, double r, Brush fill)
    {
        // The ring is 2px wider than the dot, so it cuts a gap into the line beneath.
        dc.DrawEllipse(_pal.Surface, null, c, r + 2, r + 2);   // masked by the surface it sits on
        dc.DrawEllipse(fill, null, c, r, r);
    }

    /// <summary>
    /// Filled triangle, stroked in the surface colour so overlapping markers read as separate,
    /// sized by magnitude, pointing up or down.
    /// </summary>
    private void DrawTriangle(DrawingContext dc, Point c, double size, bool up, Brush fill)
    {
        var h = size * 0.9;
        // The centre c lies 62% of the height from the apex and 38% from the base.
        var apex = up ? new Point(c.X, c.Y - h * 0.62) : new Point(c.X, c.Y + h * 0.62);
        var left = up ? new Point(c.X - size / 2, c.Y + h * 0.38) : new Point(c.X - size / 2, c.Y - h * 0.38);
        var right = up ? new Point(c.X + size / 2, c.Y + h * 0.38) : new Point(c.X + size / 2, c.Y - h * 0.38);
        var geo = new StreamGeometry();
        using (var g = geo.Open()) { g.BeginFigure(apex, true, true); g.LineTo(left, true, true); g.LineTo(right, true, true); }
        geo.Freeze();
        var edge = new Pen(_pal.Surface, 4) { LineJoin = PenLineJoin.Round };
        edge.Freeze();
        // The 4px stroke goes down first and the fill is drawn over it, so only the outer 2px
        // shows as a halo.
        dc.DrawGeometry(null, edge, geo);
        dc.DrawGeometry(fill, null, geo);
    }

    private void DrawTooltip(DrawingContext dc, List<(string text, bool strong)> lines, Point m, Rect bounds, double dpi)
    {
        // Strong lines use 13pt bold primary text and the rest 12pt muted text; each wraps at
        // 300px to at most two lines, ending in an ellipsis.
        var texts = lines.Select(l => Text(l.text, l.strong ? 13 : 12, l.strong ? _pal.TextPrimary : _pal.TextMuted, dpi, l.strong, maxWidth: 300)).ToList();
        var width = texts.Max(t => t.Width) + 20;
        // Seven pixels of padding above and below, plus 2px between lines.
        var height = texts.Sum(t => t.Height) + 14 + (texts.Count - 1) * 2;
        // The default spot is above and right of the cursor; it flips left if it would pass the
        // right edge, and below if it would pass the top.
        var x = m.X + 14; var y = m.Y - height - 10;
        if (x + width > bounds.Right - 4) x = m.X - width - 14;
        if (y < bounds.Top + 4) y = m.Y + 16;
        var rect = new Rect(Math.Max(4, x), y, width, height);
        var border = new Pen(_pal.Grid, 1); border.Freeze();
        dc.DrawRoundedRectangle(_pal.TooltipBg, border, rect, 6, 6);
        var ty = rect.Top + 7;
        foreach (var t in texts) { dc.DrawText(t, new Point(rect.Left + 10, ty)); ty += t.Height + 2; }
    }

    /// <summary>Draws a run of points as one polyline with the given pen.</summary>
    private void DrawRun(DrawingContext dc, List<HistoryPoint> run, Pen pen,
        Func<DateTimeOffset, double> X, Func<double, double> Y)
    {
        // A single point or an empty run draws nothing, so an empty dashed run costs nothing.
        if (run.Count < 2) return;
        var g = new StreamGeometry();
        using (var sg = g.Open())
        {
            // The figure is neither filled nor closed, so it renders as an open polyline.
            sg.BeginFigure(new Point(X(run[0].Time), Y(run[0].Value)), false, false);
            foreach (var p in run.Skip(1)) sg.LineTo(new Point(X(p.Time), Y(p.Value)), true, true);
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    private FormattedText Text(string s, double size, Brush brush, double dpi, bool bold = false, bool tabular = false, double maxWidth = 0)
    {
        var ft = new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            bold ? FaceBold : Face, size, brush, dpi);
        // A maxWidth of 0 means no wrapping or trimming.
        if (maxWidth > 0) { ft.MaxTextWidth = maxWidth; ft.Trimming = TextTrimming.CharacterEllipsis; ft.MaxLineCount = 2; }
        return ft;
    }

    private static double Snap(double v) => Math.Round(v) + 0.5;
    /// <summary>
    /// Uses a typographic minus, so -1.5 gives "−1.5" and 2 gives "+2.0".
    /// </summary>
    private static string Signed(double v) => (v >= 0 ? "+" : "−") + Math.Abs(v).ToString("0.0#");

    // The 0.25 and 2.5 steps need one decimal more than their neighbours, or 7.5% reads as 8%.
    private static string FormatPct(double v, double step) =>
        step < 1 ? v.ToString(step == 0.25 ? "0.00" : "0.0") + "%" : v.ToString(step == 2.5 ? "0.0" : "0") + "%";

    /// <summary>
    /// Pads the data range by 12% on each side, with a span of at least 0.5. It then takes the
    /// first step giving at most five intervals, or 25 if none does, and snaps the bounds outward
    /// to multiples of that step within 0–100. For example, 10–14 pads to 9.52–14.48, takes step 1
    /// and returns (9, 15, 1).
    /// </summary>
    private static (double lo, double hi, double step) NiceRange(double lo, double hi)
    {
        var span = Math.Max(hi - lo, 0.5);
        lo -= span * 0.12; hi += span * 0.12;
        double[] steps = [0.1, 0.2, 0.25, 0.5, 1, 2, 2.5, 5, 10, 20, 25];
        var step = steps.FirstOrDefault(s => (hi - lo) / s <= 5, 25);
        var rlo = Math.Max(0, Math.Floor(lo / step) * step);
        var rhi = Math.Min(100, Math.Ceiling(hi / step) * step);
        // Ensures at least one interval when clamping to 0–100 has squeezed the range.
        if (rhi - rlo < step) rhi = rlo + step;
        return (rlo, rhi, step);
    }

    private static IEnumerable<(DateTimeOffset t, string label)> TimeTicks(DateTimeOffset t0, DateTimeOffset t1, double width)
    {
        var span = t1 - t0;
        // One interval per 110px, kept between 2 and 6; n+1 ticks include both ends. Labels show
        // hours up to 2 days, month and day up to 120 days, and month and year beyond that, all in
        // local time.
        int n = Math.Clamp((int)(width / 110), 2, 6);
        string fmt = span.TotalDays <= 2 ? "h tt" : span.TotalDays <= 120 ? "MMM d" : "MMM yyyy";
        for (int i = 0; i <= n; i++)
        {
            var t = t0 + TimeSpan.FromSeconds(span.TotalSeconds * i / n);
            yield return (t, t.ToLocalTime().ToString(fmt, CultureInfo.CurrentCulture));
        }
    }
}
