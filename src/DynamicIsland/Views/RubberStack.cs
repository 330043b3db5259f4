using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DynamicIsland.Services;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using FlowDirection = System.Windows.FlowDirection;
using Image = System.Windows.Controls.Image;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;

namespace DynamicIsland.Views;

/// <summary>
/// Panel whose ToggleButton children share ONE selection indicator that glides to the checked member, and follows the cursor as a springed rubber strip while you drag; releasing checks the member under it. Preview input sees the press on the way down, and the drag only takes the capture once it moves past a few pixels. The panel repaints while the springs move and goes dormant (0% idle) once they settle.
/// </summary>
public sealed class RubberStack : StackPanel
{
    /// <summary>Draws a thin gradient outline around the indicator when true.</summary>
    public bool Rim { get; set; }

    /// <summary>The indicator pill corner, capped at half the pill's thickness.</summary>
    public double PillRadius { get; set; } = 16;

    /// <summary>Springs (stiffness, damping) for the leading and trailing edges when gliding to a member: the leading edge quick, the trailing one lazy.</summary>
    private static readonly (double K, double C) Lead = (640, 38), Trail = (150, 16);

    /// <summary>Stiffer springs for the edges while the finger drags the strip.</summary>
    private static readonly (double K, double C) DragLead = (1100, 56), DragTrail = (320, 26);

    /// <summary>Both anchors on one spring when the centre doesn't move: an ease, arriving level and settled.</summary>
    private static readonly (double K, double C) Even = (600, 44);

    /// <summary>The icon's dip when its member gets checked.</summary>
    private static readonly (double K, double C) Pop = (520, 16);

    private readonly DampedSpring _a = new(0, Lead.K, Lead.C), _b = new(0, Lead.K, Lead.C);
    private readonly Dictionary<ToggleButton, (DampedSpring S, ScaleTransform T)> _pops = [];
    private ToggleButton? _chosen;
    private Rect _target;
    private bool _placed, _ticking;
    private readonly SolidColorBrush _fill = new();
    private readonly LinearGradientBrush _rim = new() { StartPoint = new(0, 0), EndPoint = new(0, 1) };
    private readonly ScaleTransform _scale = new();

    private bool Horizontal => Orientation is Orientation.Horizontal;

    public RubberStack()
    {
        _rim.GradientStops.Add(new(Color.FromArgb(102, 255, 255, 255), 0));
        _rim.GradientStops.Add(new(Color.FromArgb(16, 255, 255, 255), .5));
        _rim.GradientStops.Add(new(Color.FromArgb(48, 255, 255, 255), 1));

        // A direct member checked by click, binding or code takes the indicator.
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, e) =>
        {
            // Only direct members count. A ToggleButton nested inside a member also raises Checked
            // here and is ignored.
            if (e.OriginalSource is ToggleButton b && b.Parent == this)
                Choose(b);
        }));

        Loaded += (_, _) =>
        {
            foreach (var t in Children.OfType<ToggleButton>()) Adopt(t);
            // With nothing chosen yet, take whichever member is already checked.
            _chosen ??= Children.OfType<ToggleButton>().FirstOrDefault(t => t.IsChecked == true);
            Retarget(snap: true);
        };
        // 0% idle: stop ticking while hidden, and carry on from where it stopped once shown.
        IsVisibleChanged += (_, _) => { if (!IsVisible) Stop(); else Start(); };
    }

    /// <summary>Adopt members added at runtime, and forget the pops of removed ones.</summary>
    protected override void OnVisualChildrenChanged(DependencyObject added, DependencyObject removed)
    {
        base.OnVisualChildrenChanged(added, removed);
        if (added is ToggleButton t)
        {
            Adopt(t);
            // A checked member added later takes the indicator.
            if (t.IsChecked == true) _chosen = t;
        }
        if (removed is ToggleButton gone) _pops.Remove(gone);
    }

    /// <summary>Hides the member's own selection mark and gives its icon a pop transform — at once when the member is loaded, else on its Loaded.</summary>
    private void Adopt(ToggleButton t)
    {
        // Before Loaded the template and its visual tree may not exist yet, so the mark and the
        // icon can't be found.
        if (t.IsLoaded) Detach();
        else t.Loaded += (_, _) => Detach();

        void Detach()
        {
            t.ApplyTemplate();
            // The shared indicator replaces the template's own selection mark.
            if (t.Template?.FindName("Sel", t) is UIElement sel) sel.Visibility = System.Windows.Visibility.Collapsed;
            // Adopt can run twice for a member, from Loaded and from the children-changed
            // override. This keeps it from stacking a second transform.
            if (_pops.ContainsKey(t)) return;
            if (FindIcon(t) is not { } icon) return;
            var scale = new ScaleTransform(1, 1);
            icon.RenderTransformOrigin = new(.5, .5);
            icon.RenderTransform = scale;
            _pops[t] = (new(1, Pop.K, Pop.C), scale);
        }
    }

    /// <summary>The member's own glyph: the first TextBlock in its visual tree holding a single character.</summary>
    private static TextBlock? FindIcon(DependencyObject d)
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(d, i);
            if (child is TextBlock { Text.Length: 1 } tb) return tb;
            if (FindIcon(child) is { } deep) return deep;
        }
        return null;
    }

    /// <summary>A member got checked: bind the one indicator's opacity and scale to it, so the member's own animation reads on the indicator, and glide there.</summary>
    private void Choose(ToggleButton t)
    {
        _chosen = t;
        BindingOperations.SetBinding(_fill, System.Windows.Media.Brush.OpacityProperty, new System.Windows.Data.Binding("Opacity") { Source = t });
        BindingOperations.SetBinding(_rim, System.Windows.Media.Brush.OpacityProperty, new System.Windows.Data.Binding("Opacity") { Source = t });
        // The fallback keeps the pill at full size when the member's RenderTransform has no ScaleX
        // or ScaleY to read.
        BindingOperations.SetBinding(_scale, ScaleTransform.ScaleXProperty, new System.Windows.Data.Binding("RenderTransform.ScaleX") { Source = t, FallbackValue = 1.0 });
        BindingOperations.SetBinding(_scale, ScaleTransform.ScaleYProperty, new System.Windows.Data.Binding("RenderTransform.ScaleY") { Source = t, FallbackValue = 1.0 });
        // The icon dips, then springs back to rest.
        if (_pops.TryGetValue(t, out var p) && !Motion.Reduced) p.S.V -= 3.2;
        // Snaps when the strip has never been placed, or while hidden, since a hidden panel
        // doesn't tick.
        Retarget(snap: !_placed || !IsVisible);
    }

    /// <summary>Bounds of an arranged child in this panel, or empty while its layout or load is pending.</summary>
    private Rect BoundsOf(FrameworkElement el)
    {
        // An unarranged or zero-width member gives Empty. Retarget then waits for the next arrange
        // rather than aiming at the origin.
        if (!el.IsArrangeValid || el.ActualWidth <= 0) return Rect.Empty;
        // For a direct child the layout offset is enough. A deeper element needs a full transform
        // into this panel's space.
        var at = VisualTreeHelper.GetParent(el) == this ? (Point)VisualTreeHelper.GetOffset(el) : el.TranslatePoint(new(0, 0), this);
        return new(at, new Size(el.ActualWidth, el.ActualHeight));
    }

    private double Center(Rect r) => Horizontal ? r.X + r.Width / 2 : r.Y + r.Height / 2;
    private double Length(Rect r) => Horizontal ? r.Width : r.Height;

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var size = base.ArrangeOverride(arrangeSize);
        // Re-aim after every arrange so a member that moved or resized carries the indicator with it; deferred to keep it off the layout pass itself.
        Dispatcher.BeginInvoke(() => { if (!_dragging) Retarget(snap: !_placed); }, System.Windows.Threading.DispatcherPriority.Render);
        return size;
    }

    /// <summary>Aim both anchors at the chosen member's extent: snap into place when asked (or the first time), otherwise glide there when it changed, the edge in the direction of travel leading.</summary>
    private void Retarget(bool snap)
    {
        if (_chosen is null) return;
        var r = BoundsOf(_chosen);
        if (r.IsEmpty) return;
        var from = Horizontal ? r.X : r.Y;
        var to = from + Length(r);
        // Half a pixel of tolerance stops arrange rounding from restarting the animation on every
        // layout pass.
        var unchanged = Math.Abs(_a.T - from) <= .5 && Math.Abs(_b.T - to) <= .5 && _target == r;
        _target = r;
        if (snap || !_placed)
        {
            (_a.X, _a.T) = (from, from);
            (_b.X, _b.T) = (to, to);
            _a.V = _b.V = 0;
            _placed = true;
            InvalidateVisual();
            return;
        }
        if (unchanged) return;
        // The sign of the centre's shift decides which edge leads. A zero shift, such as a resize
        // in place, uses the shared ease.
        var dir = Math.Sign((from + to) / 2 - (_a.X + _b.X) / 2);
        MoveTo(from, to, dir, drag: false);
    }

    /// <summary>Glide both anchors to [from,to]: the edge in the direction of travel runs the quick spring, the other trails on the lazy one. <c>dir == 0</c> (the centre doesn't move) is a plain ease both ends share.</summary>
    private void MoveTo(double from, double to, double dir, bool drag)
    {
        var (lead, trail) = drag ? (DragLead, DragTrail) : (Lead, Trail);
        // A positive dir moves toward larger coordinates, so the far anchor _b leads and the near
        // anchor _a trails.
        if (dir == 0) { _a.Tune(Even); _b.Tune(Even); }
        else if (dir > 0) { _a.Tune(trail); _b.Tune(lead); }
        else { _a.Tune(lead); _b.Tune(trail); }
        _a.T = from; _b.T = to;
        Start();
    }

    private double Along(MouseEventArgs e) { var p = e.GetPosition(this); return Horizontal ? p.X : p.Y; }

    /// <summary>Damped stretch past the ends: follows near the edge, then progressively resists, approaching d past the end but never reaching it.</summary>
    private static double Rubber(double x, double min, double max, double d = 46)
    {
        // Slope is .55 right at the edge and falls off after that: with d = 46, dragging 46 px
        // past the end member moves the strip 46 × (1 − 1/1.55) ≈ 16 px past it.
        if (x < min) return min - (1 - 1 / ((min - x) * .55 / d + 1)) * d;
        if (x > max) return max + (1 - 1 / ((x - max) * .55 / d + 1)) * d;
        return x;
    }

    /// <summary>Visible members in arranged order with their centres — the coordinates a drag and a release both resolve positions through.</summary>
    private List<(ToggleButton T, double C)> Stops() =>
        Children.OfType<ToggleButton>().Where(t => t.IsVisible)
            .Select(t => (t, BoundsOf(t))).Where(x => !x.Item2.IsEmpty).Select(x => (x.Item1, Center(x.Item2))).OrderBy(x => x.Item2).ToList();

    /// <summary>Press, Preview — before the member's own handling. Only the press position is noted; the capture waits until the move passes a click-sized wobble, so a plain click reaches the member as usual.</summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        _pressed = true;
        _dragging = false;
        _pressAt = _lastAt = Along(e);
        _dir = 0;
    }

    private bool _pressed, _dragging;
    private double _pressAt, _lastAt, _dir;

    /// <summary>The rubber strip following the finger: past a few px it takes the capture, then centres the strip on the cursor (stretching damped past the end members) at the chosen member's length, gliding on the drag springs.</summary>
    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (!_pressed || e.LeftButton != MouseButtonState.Pressed || _chosen is null) return;
        var p = Along(e);
        if (!_dragging)
        {
            if (Math.Abs(p - _pressAt) <= 4) return;
            _dragging = true;
            CaptureMouse();
        }
        // Movements of half a pixel or less keep the last direction, so hand tremor at rest can't
        // flip which edge leads.
        if (Math.Abs(p - _lastAt) > .5) _dir = Math.Sign(p - _lastAt);
        _lastAt = p;
        if (Stops() is not { Count: > 0 } stops) return;
        var c = Rubber(p, stops[0].C, stops[^1].C);
        // While dragging, the strip keeps the chosen member's length and only its centre follows
        // the cursor.
        var r = Length(_target) / 2;
        MoveTo(c - r, c + r, _dir, drag: true);
    }

    /// <summary>Release ends a drag: the release is marked handled so the member under the cursor doesn't click, and dropping the capture settles the pick.</summary>
    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        _pressed = false;
        if (!_dragging) return;
        e.Handled = true;
        // Dropping the capture raises OnLostMouseCapture, and the member is picked there. A
        // capture taken away without a release follows the same path.
        ReleaseMouseCapture();
    }

    /// <summary>Losing the capture, by release or taken away, ends the drag and settles on a member. A member's own capture, which it drops when the panel takes over, bubbles here too and is not the panel's.</summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (!_dragging || e.OriginalSource != this) return;
        // Cleared before checking a member, so the re-aim after arrange and the frame loop's
        // settle test no longer treat the drag as running.
        _dragging = false;
        _pressed = false;
        if (Stops() is not { Count: > 0 } stops) return;
        // Pick the member nearest the strip's middle, nudged a little in the direction of travel; when that is the current member, it just re-aims.
        var c = (_a.T + _b.T) / 2;
        // With one member the step is irrelevant, since there is only one candidate.
        var step = stops.Count > 1 ? (stops[^1].C - stops[0].C) / (stops.Count - 1) : 1;
        // The nudge is 18% of the average gap between members. With centres at 20, 60 and 100 the
        // step is 40, so the aim shifts 7.2 px toward where the drag was heading.
        var chosen = stops.OrderBy(s => Math.Abs(s.C - (c + _dir * .18 * step))).First().T;
        // Setting IsChecked on an already checked member raises no Checked event, so the strip has
        // to be sent back to it here.
        if (chosen.IsChecked == true) Retarget(snap: false);
        else chosen.IsChecked = true;
    }

    /// <summary>Anchor positions and velocities, and whether the animation runs — the pill's span is min/max of the two anchors.</summary>
    internal (double A, double B, double Va, double Vb, bool Ticking) TestState => (_a.X, _b.X, _a.V, _b.V, _ticking);

    private void Start()
    {
        // Paint whatever the retarget just changed, but don't animate a panel nobody can see.
        if (_ticking || !IsVisible) { InvalidateVisual(); return; }
        _ticking = true;
        // A zero time marks the next frame as the first, so the time spent stopped is not fed into
        // the springs.
        _lastFrame = TimeSpan.Zero;
        System.Windows.Media.CompositionTarget.Rendering += OnFrame;
    }

    private void Stop()
    {
        if (!_ticking) return;
        _ticking = false;
        System.Windows.Media.CompositionTarget.Rendering -= OnFrame;
    }

    private TimeSpan _lastFrame;

    /// <summary>One frame: the time since the last rendered frame (one 60Hz interval on the first, capped at two), stepped in four substeps for the anchors and icon pops; ticking stops once all of them settle.</summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((System.Windows.Media.RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same RenderingTime; a repeat would step the
        // springs with a zero or duplicated interval, so it is skipped.
        if (now == _lastFrame) return;
        // The first frame has no previous time, so it steps one 60Hz interval; later gaps are
        // capped at 1/30 s, so a 200 ms stall advances the springs only 33 ms instead
        // of flinging them.
        var dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - _lastFrame).TotalSeconds, 1.0 / 30);
        _lastFrame = now;
        // Splitting the interval into four keeps each Euler step near 4 ms at 60Hz, small enough
        // for the stiff drag springs (K 1100) to settle without jitter.
        for (int i = 0; i < 4; i++) { _a.Step(dt / 4); _b.Step(dt / 4); foreach (var (S, _) in _pops.Values) S.Step(dt / 4); }
        foreach (var (S, T) in _pops.Values) T.ScaleX = T.ScaleY = S.X;
        InvalidateVisual();
        // Still springs keep ticking during a drag, because the next mouse move can retarget them
        // at any moment.
        if (!_dragging && _a.Still && _b.Still)
        {
            // Once the pops have settled too, the strip is dormant (0% idle). X is resnapped alongside V so a settle can't freeze the icon off its rest size.
            if (_pops.Values.All(p => Math.Abs(p.S.X - 1) < .002 && Math.Abs(p.S.V) < .02))
            {
                // X is snapped onto T so the last frame's sub-pixel remainder can't linger as a
                // stale offset.
                _a.X = _a.T; _b.X = _b.T; _a.V = _b.V = 0;
                foreach (var (S, T) in _pops.Values) { S.X = 1; S.V = 0; T.ScaleX = T.ScaleY = 1; }
                Stop();
            }
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (_chosen is null || _target.IsEmpty) return;
        // a is the strip's start and b its span, floored at 24 px so the two anchors crossing
        // never collapse the pill.
        var (a, b) = (Math.Min(_a.X, _b.X), Math.Max(Math.Max(_a.X, _b.X) - Math.Min(_a.X, _b.X), 24));
        var c = Length(_target);
        // Example, horizontal: a span twice the member's length gives 1/√2 ≈ .71 of its height,
        // and at four times it bottoms out at the .66 clamp.
        var around = (Horizontal ? _target.Height : _target.Width) * Math.Clamp(1.0 / Math.Sqrt(b / Math.Max(1.0, c)), Horizontal ? .66 : .92, Horizontal ? 1.1 : 1.04);
        var mid = Horizontal ? _target.Y + _target.Height / 2 : _target.X + _target.Width / 2;
        var head = Horizontal ? new Rect(a, mid - around / 2, b, around) : new Rect(mid - around / 2, a, around, b);
        var radius = Math.Min(PillRadius, around / 2);
        _fill.Color = (TryFindResource("ChipBg") as SolidColorBrush)?.Color ?? Color.FromArgb(38, 255, 255, 255);
        // The head thins as it stretches (by the inverse square root of span over member length), clamped around the member's own thickness.
        _scale.CenterX = _target.X + _target.Width / 2;
        _scale.CenterY = _target.Y + _target.Height / 2;
        dc.PushTransform(_scale);
        dc.DrawRoundedRectangle(_fill, Rim ? new(_rim, 1) : null, head, radius, radius);
        dc.Pop();
    }

    /// <summary>One damped spring: position X pulled toward target T with stiffness K and damping C, integrated by semi-implicit Euler; still within 0.05px and 0.5px/s.</summary>
    private sealed class DampedSpring(double x, double k, double c)
    {
        public double X = x, V, T = x, K = k, C = c;
        // With reduced motion the damping goes critical, so nothing overshoots.
        public void Tune((double K, double C) s) => (K, C) = (s.K, Motion.Reduced ? 2 * Math.Sqrt(s.K) : s.C);
        public void Step(double dt) { var acc = -K * (X - T) - C * V; V += acc * dt; X += V * dt; }
        public bool Still => Math.Abs(X - T) < .05 && Math.Abs(V) < .5;
    }
}
