// Stand-in for LiveChartsCore.SkiaSharpView.WPF.PieChart of the LiveChartsCore.SkiaSharpView.WPF package
// (a chart control that renders on a Skia surface). It draws a plain ring split by the values of the
// PieSeries<double> in Series, each part in its series' solid fill; no legend, tooltip or animation.
using System.Windows;
using System.Windows.Media;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.Painting;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class PieChart : FrameworkElement
{
    IEnumerable<ISeries> series = [];

    public IEnumerable<ISeries> Series { get => series; set { series = value; InvalidateVisual(); } }
    public LegendPosition LegendPosition { get; set; }
    public TooltipPosition TooltipPosition { get; set; }
    public TimeSpan AnimationsSpeed { get; set; }

    protected override void OnRender(DrawingContext dc)
    {
        var parts = Series.OfType<PieSeries<double>>().Select(s => (s, value: s.Values?.Sum() ?? 0)).Where(p => p.value > 0).ToArray();
        double total = parts.Sum(p => p.value), outer = Math.Min(ActualWidth, ActualHeight) / 2, start = -90;
        if (total <= 0 || outer <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        foreach (var (s, value) in parts)
        {
            var c = (s.Fill as SolidColorPaint)?.Color ?? SkiaSharp.SKColors.Gray;
            double sweep = value / total * 360;
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue)), null, Part(center, Math.Clamp(s.InnerRadius, 0, outer), outer, start, sweep));
            start += sweep;
        }
    }

    static Geometry Part(Point c, double inner, double outer, double start, double sweep)
    {
        if (sweep >= 360) return new CombinedGeometry(GeometryCombineMode.Exclude, new EllipseGeometry(c, outer, outer), new EllipseGeometry(c, inner, inner));
        Point at(double r, double degrees) => new(c.X + r * Math.Cos(degrees * Math.PI / 180), c.Y + r * Math.Sin(degrees * Math.PI / 180));
        var figure = new PathFigure { StartPoint = at(outer, start), IsClosed = true };
        figure.Segments.Add(new ArcSegment(at(outer, start + sweep), new Size(outer, outer), 0, sweep > 180, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(at(inner, start + sweep), true));
        figure.Segments.Add(new ArcSegment(at(inner, start), new Size(inner, inner), 0, sweep > 180, SweepDirection.Counterclockwise, true));
        return new PathGeometry([figure]);
    }
}
