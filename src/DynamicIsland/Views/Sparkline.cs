/*
 * Draws a small filled line chart from a value array scaled against a maximum. Show stores the
 * data and requests a repaint, and OnRender draws a faint track, then a gradient fill under the
 * line, then the line itself.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.Views;

/// <summary>Tiny live graph for the CPU/GPU/RAM cells. Values from 0 to max, oldest first.</summary>
public sealed class Sparkline : FrameworkElement
{
    private double[] _values = [];
    private double _max = 100;
    private Color _color = Colors.White;

    public void Show(double[] values, double max, Color color)
    {
        // A non-positive max becomes 1 to avoid dividing by zero in P.
        _values = values; _max = max <= 0 ? 1 : max; _color = color;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // Resting track: a faint glass line that holds the shape.
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)), null, new Rect(0, 0, w, h), 4, 4);
        if (_values.Length < 2) return;
        const int cap = 60;
        // Spacing assumes 60 samples, and fewer samples are right-aligned. With w = 118, step is
        // 2, and 10 values start at x0 = 100 and end at x = 118. More than 60 values start left of
        // zero and are clipped.
        double step = w / (cap - 1), x0 = w - step * (_values.Length - 1);
        // Values are clamped to 0..max. Zero maps to y = h − 1 and max maps to y = 2, leaving room
        // for the pen.
        Point P(int i) => new(x0 + i * step, h - 1 - Math.Clamp(_values[i] / _max, 0, 1) * (h - 3));
        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var g = line.Open()) { g.BeginFigure(P(0), false, false); for (int i = 1; i < _values.Length; i++) g.LineTo(P(i), true, true); }
        using (var g = area.Open())
        { g.BeginFigure(new Point(x0, h), true, true);
          for (int i = 0; i < _values.Length; i++) g.LineTo(P(i), true, false);
          g.LineTo(new Point(w, h), true, false); }
        line.Freeze(); area.Freeze();
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h), 4, 4));
        // The 90° gradient fades the line color from alpha 96 at the top to 8 at the bottom.
        dc.DrawGeometry(new LinearGradientBrush(Color.FromArgb(96, _color.R, _color.G, _color.B), Color.FromArgb(8, _color.R, _color.G, _color.B), 90), null, area);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(_color), 1.5) { LineJoin = PenLineJoin.Round }, line);
        dc.Pop();
    }
}
