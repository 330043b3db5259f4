using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>
/// Hand-drawn motion for the expanded surfaces, without an animation framework: a glyph core that
/// rises toward you, fills with progress and turns green when done (<see cref="DropCore"/>), and a
/// line of text that rolls to its next value (<see cref="RollingLine"/>). Both tick on
/// <see cref="CompositionTarget.Rendering"/> only while something is moving.
/// </summary>
public sealed class DropCore : FrameworkElement
{
    // One value, one velocity, one spring. Every channel relaxes toward a target that may move at
    // any time — velocity carries over, so a channel interrupted mid-flight is redirected rather
    // than restarted. Mass 1; reduced motion pins ζ to 1 so there is no overshoot to feel.
    private sealed class DampedSpring
    {
        public double X, V, T;
        public readonly double K;
        public readonly double C;
        /// <summary>
        /// C = 2√k is critical damping for mass 1. For k = 420 that is about 41, against the 14 to
        /// 30 used below.
        /// </summary>
        public DampedSpring(double x, double k, double c) { X = x; T = x; K = k; C = Motion.Reduced ? 2 * Math.Sqrt(k) : c; }
        /// <summary>
        /// Velocity is updated first and the new velocity moves X (semi-implicit Euler). Moving X
        /// with the old V instead gains energy each step, and the stiff channels would blow up.
        /// </summary>
        public void Step(double dt) { var a = -K * (X - T) - C * V; V += a * dt; X += V * dt; }
        public bool Still => Math.Abs(X - T) < .002 && Math.Abs(V) < .02;
    }

    // Stiffness and damping per channel.
    private readonly DampedSpring _near = new(0, 300, 26);
    /// <summary>
    /// ζ = 14 / (2√420) ≈ 0.34, so the press pop visibly overshoots and rebounds. The other
    /// channels sit between about 0.65 and 0.92.
    /// </summary>
    private readonly DampedSpring _scale = new(1, 420, 14);
    private readonly DampedSpring _arrow = new(1, 420, 30);
    private readonly DampedSpring _pct = new(0, 420, 30);
    private readonly DampedSpring _ring = new(0, 300, 30);
    private readonly DampedSpring _green = new(0, 260, 21);
    private readonly DampedSpring _check = new(0, 200, 26);

    private double _progress, _shown, _clock;
    private bool _working, _finishing, _ticking;
    private string _glyph = "\uE898";
    private TimeSpan _lastFrame;
    private Action? _whenFull;

    // State → spring targets; the spring does the easing. Setting a target and restarting the clock
    // is all it takes — nothing else has to know how long anything takes.
    public DropCore()
    {
        Width = Height = 48; IsHitTestVisible = false;
        IsVisibleChanged += (_, _) => { if (IsVisible) Start(); else Stop(); };
    }

    /// <summary>The glyph shown while the core is idle.</summary>
    public string Glyph { get => _glyph; set { _glyph = value; InvalidateVisual(); } }

    /// <summary>Being approached: the core rises and the glyph breathes.</summary>
    public void Near(bool near) { _near.T = near ? 1 : 0; Start(); }

    /// <summary>A press with nothing to measure: the core pops without ring or digits.</summary>
    public void Gulp() { _near.T = 0; if (!Motion.Reduced) _scale.X = 1.2; Start(); }

    /// <summary>Drop taken: fill appears and the plate records the press.</summary>
    public void Begin()
    {
        _working = true; _finishing = false; _progress = _shown = 0;
        _arrow.T = 0; _pct.T = 1; _ring.T = 1; _green.T = 0; _check.T = 0;
        // The value is kicked to 1.2 while the target stays 1, so the spring pops back. Reduced
        // motion skips the kick.
        if (!Motion.Reduced) _scale.X = 1.2; Start();
    }

    public void SetProgress(double p) { _progress = Math.Clamp(p, 0, 1); Start(); }

    /// <summary>Drives progress to full; once the shown value gets there the core turns green and
    /// <paramref name="then"/> is invoked.</summary>
    public void Finish(Action? then = null)
    {
        // The turn to green happens in OnFrame once _shown reaches 0.999. _shown only advances
        // while _working, which Begin sets.
        _progress = 1; _finishing = true; _whenFull = then; Start();
    }

    /// <summary>Back to idle: progress cleared, and leftover green, checkmark and near-state cleared
    /// with it.</summary>
    public void Reset()
    {
        // Dropping _whenFull here means a Finish still in flight never calls back.
        _working = _finishing = false; _whenFull = null;
        _progress = _shown = 0; _arrow.T = 1; _pct.T = 0; _ring.T = 0; _green.T = 0; _check.T = 0; _near.T = 0; Start();
    }

    // A snapshot of the visual state, for self-checks.
    internal (double Shown, double GreenScale, double CheckScale, bool Ticking) TestState =>
        (_shown, _green.X, _check.X, _ticking);

    // While anything is keeping track — a working drop, or a spring still arriving — the surface
    // ticks; once every channel has arrived the frame handler is removed.
    private void Start()
    {
        // When hidden, the loop is not started; IsVisibleChanged starts it once shown. A loop that
        // is already ticking only needs a repaint.
        if (_ticking || !IsVisible) { InvalidateVisual(); return; }
        _ticking = true; _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    private void Stop()
    {
        if (!_ticking) return;
        _ticking = false; CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? _, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same RenderingTime. Those repeats are skipped
        // so time is not counted twice.
        if (now == _lastFrame) return;
        // The first frame after subscribing takes a nominal 1/60 s. Later gaps are capped at 1/30
        // s, so a stalled frame slows the motion rather than handing the springs one huge step.
        double dtAll = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - _lastFrame).TotalSeconds, 1.0 / 30);
        _lastFrame = now; _clock += dtAll;

        // At 60 fps the shown value rises by about 0.028 per frame.
        if (_working)
            // The shown value catches up with the real one, taking at most 0.6s from empty to full.
            _shown = Motion.Reduced ? _progress : Math.Min(_progress, _shown + dtAll / .6);

        if (_finishing && _shown >= .999)
        {
            _finishing = false; _working = false;
            _pct.T = 0; _ring.T = 0; _green.T = 1; _check.T = 1;
            if (!Motion.Reduced) _scale.X = .84;
            // The callback is cleared before it runs. A callback that calls Finish or Begin again
            // keeps what it set and is not invoked twice.
            var then = _whenFull; _whenFull = null; then?.Invoke();
        }

        // Four substeps per frame keep the stiff springs stable.
        foreach (var s in new[] { _near, _scale, _arrow, _pct, _ring, _green, _check })
            for (int i = 0; i < 4; i++) s.Step(dtAll / 4);
        InvalidateVisual();

        // A held near target keeps the loop running so the glyph keeps breathing off _clock. Under
        // reduced motion the loop may stop while near.
        bool settled = !(_near.T > .5 && !Motion.Reduced) && !_working && !_finishing &&
            new[] { _near, _scale, _arrow, _pct, _ring, _green, _check }.All(s => s.Still);
        if (settled) Stop();
    }

    private Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    protected override void OnRender(DrawingContext dc)
    {
        double dim = Math.Min(ActualWidth, ActualHeight);
        double r = dim / 2;
        double near = Math.Clamp(_near.X, 0, 1);
        // Rises toward you (≈5px at 72) and falls back the instant you aren't.
        var c = new Point(ActualWidth / 2, ActualHeight / 2 - 5 * near * dim / 72);
        var fg = Res("Fg", Brushes.White);

        // The whole core scales around its centre with the press spring.
        dc.PushTransform(new ScaleTransform(_scale.X, _scale.X, c.X, c.Y));
        dc.DrawEllipse(Res("ChipBg", Brushes.DimGray), null, c, r, r);

        // A second plate that comes and goes with proximity.
        if (near > .01)
        {
            dc.PushOpacity(near);
            dc.DrawEllipse(Res("ChipBg", Brushes.DimGray), null, c, r, r);
            dc.Pop();
        }

        // Green bloom growing over the plate.
        var green = new SolidColorBrush(Color.FromRgb(52, 209, 122));
        if (_green.X > .005) dc.DrawEllipse(green, null, c, r * Math.Max(0, _green.X), r * Math.Max(0, _green.X));

        // Track and arc, 3pt round caps, clockwise from twelve.
        double ringT = Math.Clamp(_ring.X, 0, 1);
        // With the 3pt pen centred 2 units in, the stroke's outer edge sits at r − 0.5, inside the
        // plate.
        double stroke = r - 2;
        if (ringT > .01)
        {
            dc.PushOpacity(ringT);
            dc.DrawEllipse(null, new Pen(Res("TrackBg", Brushes.Gray), 3), c, stroke, stroke);
            if (_shown > .002)
            {
                var arcPen = new Pen(fg, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                // A full ring is drawn as an ellipse because an arc whose end equals its start
                // draws nothing.
                if (_shown >= .999) dc.DrawEllipse(null, arcPen, c, stroke, stroke);
                else
                {
                    double sweep = _shown * 2 * Math.PI;
                    var geo = new StreamGeometry();
                    using (var g = geo.Open())
                    {
                        g.BeginFigure(new Point(c.X, c.Y - stroke), false, false);
                        // The large-arc flag flips past half. At 0.25 the sweep is π/2 and the arc
                        // ends at three o'clock.
                        g.ArcTo(new Point(c.X + stroke * Math.Sin(sweep), c.Y - stroke * Math.Cos(sweep)),
                            new Size(stroke, stroke), 0, _shown > .5, SweepDirection.Clockwise, true, false);
                    }
                    dc.DrawGeometry(null, arcPen, geo);
                }
            }
            dc.Pop();
        }

        // The glyph at 0.36×dim, breathing up to 3.5pt, gliding up and away as the drop begins
        // (12pt, shrinking to 0.6).
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double arrowT = Math.Clamp(_arrow.X, 0, 1);
        if (arrowT > .01)
        {
            // sin(7·_clock) gives a period of about 0.9 s. The lift runs from 0 to 3.5 upward,
            // scaled by near.
            double breathe = -3.5 * near * (.5 + .5 * Math.Sin(_clock * 7));
            var glyphText = new FormattedText(_glyph, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                dim * 0.36, fg, dpi);
            // This uses the unclamped value. At 0 the glyph is at 0.6 scale and 12 up.
            double gAmt = 0.6 + 0.4 * _arrow.X;
            dc.PushOpacity(arrowT);
            dc.PushTransform(new TranslateTransform(0, breathe + (1 - _arrow.X) * -12));
            dc.PushTransform(new ScaleTransform(gAmt, gAmt, c.X, c.Y));
            dc.DrawText(glyphText, new Point(c.X - glyphText.Width / 2, c.Y - glyphText.Height / 2));
            dc.Pop(); dc.Pop(); dc.Pop();
        }

        // The percentage at 0.27×dim, scaling 0.7→1 and out.
        double pctT = Math.Clamp(_pct.X, 0, 1);
        if (pctT > .01)
        {
            int shownPct = (int)Math.Round(_shown * 100);
            var pctText = new FormattedText(shownPct.ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                dim * 0.27, fg, dpi);
            double pAmt = 0.7 + 0.3 * _pct.X;
            dc.PushOpacity(pctT);
            dc.PushTransform(new ScaleTransform(pAmt, pAmt, c.X, c.Y));
            dc.DrawText(pctText, new Point(c.X - pctText.Width / 2, c.Y - pctText.Height / 2));
            dc.Pop(); dc.Pop();
        }

        // Checkmark in two strokes, 2.4 units wide with round caps, drawn out as the green core
        // settles in.
        double checkT = Math.Clamp(_check.X, 0, 1);
        if (checkT > .01)
        {
            // The check is laid out on a 24-unit grid at 62% of dim. At dim 48, s ≈ 1.24 and the
            // pen is about 3 wide.
            double s = dim / 24 * 0.62;
            var p1 = new Point(c.X + -7 * s, c.Y + 0.5 * s);
            var p2 = new Point(c.X + -2.5 * s, c.Y + 5 * s);
            var p3 = new Point(c.X + 7 * s, c.Y + -4.5 * s);
            // seg1 ≈ 6.4·s and seg2 ≈ 13.4·s, so the short stroke is complete at about a third of
            // checkT.
            double seg1 = (p2 - p1).Length, seg2 = (p3 - p2).Length;
            double draw = (seg1 + seg2) * checkT;
            var checkPen = new Pen(new SolidColorBrush(Color.FromRgb(11, 11, 12)), 2.4 * s)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            dc.PushOpacity(Math.Clamp(checkT * 4, 0, 1));
            if (draw <= seg1) dc.DrawLine(checkPen, p1, p1 + (p2 - p1) * (draw / seg1));
            else
            {
                var geo = new StreamGeometry();
                using (var g = geo.Open()) { g.BeginFigure(p1, false, false); g.LineTo(p2, true, true); g.LineTo(p2 + (p3 - p2) * ((draw - seg1) / seg2), true, true); }
                dc.DrawGeometry(null, checkPen, geo);
            }
            dc.Pop();
        }
        // Closes the press scale pushed before the plate. Every inner push must be popped before
        // this one.
        dc.Pop();
    }
}

/// <summary>
/// One line of text that moves to the next value rather than replacing it: the old line lifts and
/// fades while the new one rises under the same spring.
///
/// Two text layers swap roles rather than one layer being re-set, so only two text blocks ever
/// exist per line.
/// </summary>
public sealed class RollingLine : Grid
{
    private TextBlock _cur;
    private TextBlock _old;
    private double _v;
    private bool _ticking;
    private TimeSpan _lastFrame;

    private readonly TextBlock _a = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _b = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TranslateTransform _curMove = new(), _oldMove = new();

    // 1 = settled. One spring for both layers, so they can never de-sync.
    private double _x = 1;

    public RollingLine()
    {
        ClipToBounds = true;                         // the layer falls out of the band, it doesn't paint over what follows
        _cur = _a;
        _old = _b;

        _a.RenderTransform = _curMove;
        _b.RenderTransform = _oldMove;
        _b.Opacity = 0;
        Children.Add(_b);
        Children.Add(_a);
    }

    public string Text
    {
        get => _cur.Text;
        set
        {
            if (value == _cur.Text) return;
            // The first set, or one before this has a size, has nothing worth watching.
            if (!IsLoaded || !IsVisible || Motion.Reduced)
            {
                _cur.Text = value;
                _old.Opacity = 0; _cur.Opacity = 1;
                _curMove.Y = 0; _x = 1;
                return;
            }

            // Swap roles: the line that was showing becomes the one falling away, and the other
            // takes the new text.
            (_old, _cur) = (_cur, _old);
            _cur.Text = value;
            // The transforms follow the roles, not the blocks. _curMove always moves the incoming
            // layer and _oldMove the outgoing one.
            _cur.RenderTransform = _curMove;
            _old.RenderTransform = _oldMove;
            // A new value mid-roll starts from zero with no velocity. The layer that was arriving
            // becomes the one leaving.
            _x = 0; _v = 0;
            if (!_ticking)
            {
                _ticking = true; _lastFrame = TimeSpan.Zero;
                CompositionTarget.Rendering += OnFrame;
            }
        }
    }

    private void OnFrame(object? _, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        if (now == _lastFrame) return;
        double dtAll = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - _lastFrame).TotalSeconds, 1.0 / 30);
        _lastFrame = now;
        for (int i = 0; i < 4; i++)
        {
            // k = 360 and c = 30 give ζ ≈ 0.79, so _x can pass 1 slightly. Opacity uses the
            // clamped p, but the offsets use raw _x.
            _v += (-360 * (_x - 1) - 30 * _v) * dtAll / 4;
            _x += _v * dtAll / 4;
        }
        double p = Math.Clamp(_x, 0, 1);
        double slide = Math.Max(ActualHeight, 16);
        // The new line stays invisible until p = 0.35 and is opaque at 1. The old line is gone by
        // p ≈ 0.56.
        _cur.Opacity = Math.Clamp((p - .35) / .65, 0, 1);
        _curMove.Y = (1 - _x) * slide;
        _old.Opacity = Math.Clamp(1 - p * 1.8, 0, 1);
        _oldMove.Y = -_x * slide;
        if (Math.Abs(_x - 1) < .002 && Math.Abs(_v) < .02)
        {
            _x = 1; _cur.Opacity = 1; _curMove.Y = 0;
            _old.Opacity = 0;
            _ticking = false; CompositionTarget.Rendering -= OnFrame;
        }
    }
}

/// <summary>
/// The ten-band preamp drawn as one graph: a bar per band anchored at 0 dB, the overall response
/// curve from the equalizer service laid through it in the accent, and a handle on each bar to drag.
/// </summary>
public sealed class EqView : FrameworkElement
{
    private readonly double[] _gains = new double[Services.EqualizerApo.Bands.Length];
    private int _drag = -1, _hover = -1;
    private Color _accent = Colors.White;

    /// <summary>Whether the bars may be edited; while it returns false, clicks and the wheel are
    /// ignored.</summary>
    public Func<bool> Interactive { get; set; } = () => true;

    public EqView() { Cursor = System.Windows.Input.Cursors.Hand; Focusable = false; }

    public event Action<double[]>? Changed;

    /// <summary>
    /// Returns a copy, so neither callers nor Changed handlers can alter the stored gains.
    /// </summary>
    public double[] Gains => (double[])_gains.Clone();

    public bool Bypassed
    {
        get; set { field = value; InvalidateVisual(); }
    }

    public void SetGains(IReadOnlyList<double> g)
    {
        for (int i = 0; i < _gains.Length; i++)
            _gains[i] = i < g.Count ? Math.Clamp(g[i], -12, 12) : 0;
        InvalidateVisual();
    }

    /// <summary>Bars and the response curve take this colour.</summary>
    public void SetAccent(Color c) { _accent = c; InvalidateVisual(); }

    private double ColW => ActualWidth / _gains.Length;
    private const double LabelH = 16, ValueH = 14;
    // The plot between the value row above and the band labels below.
    private double Top => ValueH + 4;
    private double Bottom => ActualHeight - LabelH - 4;
    /// <summary>
    /// +12 dB maps to Top, −12 to Bottom, and 0 lies midway. With Top 18 and Bottom 100, 0 dB lands
    /// at 59.
    /// </summary>
    private double Y(double db) => Top + (Bottom - Top) * (1 - (db + 12) / 24.0);
    /// <summary>
    /// This is the inverse of Y, clamped to ±12 and snapped to 0.5 dB, so a raw 3.3 becomes 3.5.
    /// Math.Max keeps a zero-height plot from dividing by zero.
    /// </summary>
    private double Db(double y) => Math.Round(Math.Clamp((1 - (y - Top) / Math.Max(1, Bottom - Top)) * 24 - 12,
                                                         -12, 12) * 2) / 2;

    /// <summary>
    /// Positions left or right of the graph fall to the first or last band. Math.Max guards against
    /// a zero width.
    /// </summary>
    private int BandAt(double x) => (int)Math.Clamp(x / Math.Max(1, ColW), 0, _gains.Length - 1);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, cw = ColW;
        // Nothing is drawn at zero width, or at a height of 38 or less where the labels leave no
        // plot.
        if (w <= 0 || Bottom <= Top) return;
        // A transparent fill makes the whole area hit-testable, so clicks between bars reach this
        // element.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, ActualHeight));
        double alpha = Bypassed ? .45 : 1.0;
        var grid = new Pen(new SolidColorBrush(Color.FromArgb((byte)(38 * alpha), 255, 255, 255)), 1);
        var zero = new Pen(new SolidColorBrush(Color.FromArgb((byte)(69 * alpha), 255, 255, 255)), 1)
            { DashStyle = new DashStyle([2, 3], 0) };
        dc.DrawLine(zero, new Point(0, Y(0)), new Point(w, Y(0)));
        foreach (double db in new[] { -6.0, 6.0 })
            dc.DrawLine(grid, new Point(0, Y(db)), new Point(w, Y(db)));

        // Under the curve so the response reads through the bar it's drawn from rather than
        // hiding it.
        var barBrush = new SolidColorBrush(Color.FromArgb((byte)(255 * alpha), _accent.R, _accent.G, _accent.B));
        var trackBrush = new SolidColorBrush(Color.FromArgb((byte)(48 * alpha), 255, 255, 255));
        var labelBrush = new SolidColorBrush(Color.FromArgb((byte)(160 * alpha), 255, 255, 255));
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (int i = 0; i < _gains.Length; i++)
        {
            double cx = cw * (i + .5);
            // The full plot height is the track and the bar runs from 0 dB to the value, so boosts
            // and cuts read from the same baseline.
            dc.DrawRoundedRectangle(trackBrush, null, new Rect(cx - 2, Top, 4, Bottom - Top), 2, 2);
            double baseY = Y(0), vy = Y(_gains[i]);
            dc.DrawRoundedRectangle(barBrush, null, new Rect(cx - 2, Math.Min(vy, baseY), 4, Math.Abs(vy - baseY)), 2, 2);
            double r = i == _drag ? 8 : i == _hover ? 7 : 6;
            dc.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)), 1), new Point(cx, vy), r, r);

            var lbl = new FormattedText(Services.EqualizerApo.Bands[i] >= 1000 ? $"{Services.EqualizerApo.Bands[i] / 1000}k" : Services.EqualizerApo.Bands[i].ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Variable Text"), 10, labelBrush, dpi);
            dc.DrawText(lbl, new Point(cx - lbl.Width / 2, ActualHeight - LabelH + 2));

            if (i == _drag || i == _hover)
            {
                // Only positive values get a sign. The value uses the current culture, while band
                // labels stay invariant.
                var v = new FormattedText((_gains[i] > 0 ? "+" : "") + _gains[i].ToString("0.#", System.Globalization.CultureInfo.CurrentCulture),
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI Variable Text"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 10.5, Brushes.White, dpi);
                dc.DrawText(v, new Point(Math.Clamp(cx - v.Width / 2, 0, w - v.Width), 0));
            }
        }

        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            // Plotted from the first band's centre to the last's, sampling the response on a
            // logarithmic frequency axis between them.
            const int n = 80;
            double x0 = cw * 0.5, x1 = w - cw * 0.5;
            double lo = Math.Log(Services.EqualizerApo.Bands[0]);
            double hi = Math.Log(Services.EqualizerApo.Bands[^1]);
            double lnNorm = Math.Log(1000);
            for (int s = 0; s <= n; s++)
            {
                double t = (double)s / n;
                double xHz = Math.Exp(lo + (hi - lo) * t);                    // position on the graph
                // The second argument maps log frequency so that 20 Hz → 0 and 20 kHz → 1; 632 Hz
                // gives about 0.5. The result is plotted as dB through Y.
                double x = DynamicIsland.Services.EqualizerApo.ResponseAt(_gains, Math.Log(xHz / 20) / lnNorm);
                var p = new Point(x0 + (x1 - x0) * t, Y(x));
                if (s == 0) g.BeginFigure(p, false, false);
                else g.LineTo(p, true, false);
            }
        }
        geo.Freeze();
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(208 * alpha), _accent.R, _accent.G, _accent.B)), 2) { LineJoin = PenLineJoin.Round }, geo);
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!Interactive()) return;
        e.Handled = true;
        var p = e.GetPosition(this);
        int band = BandAt(p.X);
        // A double-click resets the band to 0 dB and starts no drag.
        if (e.ClickCount == 2) { Set(band, 0); return; }
        _drag = band;
        // Capture keeps the drag on this band even when the pointer leaves the element; moves
        // don't re-pick the band.
        CaptureMouse();
        Set(band, Db(p.Y));
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_drag >= 0 && IsMouseCaptured) { Set(_drag, Db(p.Y)); return; }
        int b = BandAt(p.X);
        if (b != _hover) { _hover = b; InvalidateVisual(); }
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_drag < 0) return;
        e.Handled = true;
        _drag = -1; ReleaseMouseCapture(); InvalidateVisual();
    }

    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e) { _drag = -1; InvalidateVisual(); }
    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e) { _hover = -1; InvalidateVisual(); }

    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        if (!Interactive()) return;
        e.Handled = true;
        int b = BandAt(e.GetPosition(this).X);
        // One notch moves 0.5 dB whatever the Delta size, and Set clamps the result.
        Set(b, _gains[b] + (e.Delta > 0 ? .5 : -.5));
    }

    private void Set(int i, double db)
    {
        db = Math.Clamp(db, -12, 12);
        // Values are compared after clamping. Dragging within one 0.5 dB step, or pushing past
        // ±12, raises no Changed.
        if (_gains[i] == db) return;
        _gains[i] = db;
        InvalidateVisual();
        Changed?.Invoke(Gains);
    }
}
