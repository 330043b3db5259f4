/*
 * A range control drawn entirely in OnRender: a rounded track, a fill up to the displayed
 * fraction, nine tick marks, a handle, and label and value text. Two animated quantities drive the
 * drawing. _shown eases over 0.15 s toward the value's fraction when the value changes outside a
 * drag, and _wake follows a damped spring toward 1 while hovered or dragged, 0 otherwise. Both
 * advance in one per-frame handler that Start attaches once and that detaches itself when both
 * settle. With reduced motion the handle and value jump straight to their end state, and dragging
 * skips the value ease. Mouse and keyboard input set Value through Snap.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>Ползунок-полоса: заливка по значению, деления, подпись и значение.
/// Ручка «просыпается» пружиной при наведении и перетаскивании, а значение
/// вне перетаскивания подъезжает к цели плавно.</summary>
public sealed class Scrubber : RangeBase
{
    private const double BarHeight = 36, Radius = 10, Ticks = 9, EaseSeconds = 0.15;
    /// <summary>
    /// Damping ratio 45.24 / (2·√631.65) ≈ 45.24 / 50.27 ≈ 0.9, just under critical, so the handle
    /// overshoots slightly before it settles.
    /// </summary>
    private const double SpringK = 631.65;
    private const double SpringC = 45.24;
    /// <summary>
    /// Curve applied to the ease progress f in 0..1 when moving _shown toward the target.
    /// </summary>
    private static readonly CubicBezierEase EaseOut = new(0.23, 1, 0.32, 1);

    static Scrubber()
    {
        // Focusable so arrow keys reach OnKeyDown; Maximum defaults to 100.
        FocusableProperty.OverrideMetadata(typeof(Scrubber), new FrameworkPropertyMetadata(true));
        MaximumProperty.OverrideMetadata(typeof(Scrubber), new FrameworkPropertyMetadata(100d));
    }

    public string Label
    {
        get;
        set
        {
            // The label is painted in OnRender rather than held by a child element, so changing it
            // must force a redraw.
            field = value;
            InvalidateVisual();
        }
    } = "";

    /// <summary>Подпись значения справа. По умолчанию — число;
    /// каждый диалог подставляет свою единицу измерения.</summary>
    public Func<double, string> Format
    {
        get;
        set
        {
            field = value;
            InvalidateVisual();
        }
    } = v => v.ToString("0.##", CultureInfo.CurrentCulture);
    /// <summary>Фиксированный шаг значения.</summary>
    public double Step { get; set; }
    public Brush? FillBrush { get; set; }
    /// <summary>
    /// _shown is the displayed fraction 0..1 and lags Value during an ease; _from is where the
    /// current ease began.
    /// </summary>
    private double _shown, _from;
    /// <summary>
    /// _wake is the spring position (0 asleep, 1 awake) and may overshoot; _wakeV is its velocity.
    /// </summary>
    private double _wake, _wakeV;
    private bool _dragging, _ticking;
    /// <summary>
    /// Rendering time of the previous frame; Zero means the first frame after Start.
    /// </summary>
    private TimeSpan _last;

    /// <summary>Секунды внутри ease; -1 — не идёт. Время копится по кадрам.</summary>
    private double _easeTime = -1;

    public Scrubber()
    {
        Height = BarHeight;
        Cursor = Cursors.Hand;
        FocusVisualStyle = null;   // без системного пунктира фокуса
        // При загрузке сразу показать текущее значение без анимации.
        Loaded += (_, _) =>
        {
            _shown = Fraction(Value);
            _wake = 0;
            InvalidateVisual();
        };
        // Hover changes Awake through IsMouseOver, so both entering and leaving restart the
        // spring.
        MouseEnter += (_, _) => Start();
        MouseLeave += (_, _) => Start();
    }

    /// <summary>0..1 в долях доступного диапазона.</summary>
    private double Fraction(double v) =>
        Maximum > Minimum ? Math.Clamp((v - Minimum) / (Maximum - Minimum), 0, 1) : 0;

    /// <summary>Прижать значение к шагу ползунка: стрелки и клик попадают в деления.</summary>
    private double Snap(double v)
    {
        if (Step > 0)
        {
            // Example: Minimum 0, Step 5, v 12.6 → round(2.52)·5 = 15. The clamp then catches a
            // rounding that lands past Maximum when the range is not a multiple of the step.
            v = Math.Round((v - Minimum) / Step) * Step + Minimum;
        }
        return Math.Clamp(v, Minimum, Maximum);
    }

    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        // Before loading there is nothing to animate, so the display simply takes the new value.
        if (!IsLoaded)
        {
            _shown = Fraction(newValue);
            return;
        }
        if (_dragging || Motion.Reduced)
        {
            // Перетаскивание — немедленно: ease поверх пальца = задержка.
            _shown = Fraction(newValue);
            _easeTime = -1;
            InvalidateVisual();
            return;
        }
        // A new ease starts from wherever the display is now, even in the middle of an ease, so
        // changing the target does not jump.
        _from = _shown;
        _easeTime = 0;
        Start();
    }

    /// <summary>Ручка «бодрствует» при перетаскивании и под указателем.</summary>
    private bool Awake => _dragging || IsMouseOver;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Focus lets later keys reach OnKeyDown, and capture keeps moves arriving when the pointer
        // leaves the bounds.
        e.Handled = true;
        Focus();
        _dragging = true;
        CaptureMouse();
        ValueFrom(e.GetPosition(this).X);
        Start();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging)
        {
            ValueFrom(e.GetPosition(this).X);
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        e.Handled = true;
        // Захват снят → OnLostMouseCapture засыпает.
        ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Dragging ends here rather than on button-up, so losing capture any other way also puts
        // the handle back to sleep.
        _dragging = false;
        Start();
        base.OnLostMouseCapture(e);
    }

    private void ValueFrom(double x)
    {
        double width = ActualWidth;
        if (width <= 0)
        {
            return;
        }
        // A linear mapping, then snapping: width 200, x 50 and range 0..100 give 25. Positions
        // outside the control clamp to the ends.
        Value = Snap(Minimum + Math.Clamp(x / width, 0, 1) * (Maximum - Minimum));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Arrows move by Step when it is set, otherwise by SmallChange. Right and Up increase the
        // value; Home and End jump to the bounds.
        double step = Step > 0 ? Step : SmallChange;
        double? value = e.Key switch
        {
            Key.Right or Key.Up => Value + step,
            Key.Left or Key.Down => Value - step,
            Key.Home => Minimum,
            Key.End => Maximum,
            _ => null
        };
        // Other keys go to the base handler unhandled.
        if (value is not { } target)
        {
            base.OnKeyDown(e);
            return;
        }
        e.Handled = true;
        Value = Snap(target);
    }

    private void Start()
    {
        // При сниженной анимации — сразу конечное состояние, без тикера.
        if (Motion.Reduced)
        {
            _wake = Awake ? 1 : 0;
            _wakeV = 0;
            InvalidateVisual();
            return;
        }
        // Only one subscription exists; repeated Start calls while ticking do not add the handler
        // again.
        if (_ticking)
        {
            return;
        }
        _ticking = true;
        _last = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    /// <summary>Кадр: ease значения и пружина ручки; тикер снимается,
    /// когда всё успокоилось.</summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        TimeSpan now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same rendering time, and those repeats are
        // skipped.
        if (now == _last)
        {
            return;
        }
        // The first frame assumes 1/60 s. Later steps are capped at 1/30 s so a stalled frame
        // cannot throw the spring far.
        double dt = _last == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - _last).TotalSeconds, 1.0 / 30);
        _last = now;

        bool live = false;
        if (_easeTime >= 0)
        {
            _easeTime += dt;
            double f = Math.Clamp(_easeTime / EaseSeconds, 0, 1);
            // The target fraction is read from the current Value on every frame.
            _shown = _from + (Fraction(Value) - _from) * EaseOut.Ease(f);
            if (f >= 1)
            {
                _easeTime = -1;
            }
            else
            {
                live = true;
            }
        }
        double target = Awake ? 1 : 0;
        // Four substeps per frame, each updating velocity before position, keep the stiff spring
        // stable; at a 1/30 s cap each substep is about 8.3 ms.
        for (int i = 0; i < 4; i++)
        {
            double sub = dt / 4;
            _wakeV += (-SpringK * (_wake - target) - SpringC * _wakeV) * sub;
            _wake += _wakeV * sub;
        }
        // Close enough counts as at rest: the spring is snapped exactly onto the target, otherwise
        // ticking continues.
        if (Math.Abs(_wake - target) < 0.002 && Math.Abs(_wakeV) < 0.02)
        {
            _wake = target;
            _wakeV = 0;
        }
        else
        {
            live = true;
        }
        InvalidateVisual();
        // The handler detaches only when the ease has finished and the spring is at rest.
        if (!live)
        {
            _ticking = false;
            CompositionTarget.Rendering -= OnFrame;
        }
    }

    private static Color Alpha(Brush brush, double mul)
    {
        // Non-solid brushes fall back to white; the brush's own alpha is multiplied by mul.
        Color c = (brush as SolidColorBrush)?.Color ?? Colors.White;
        return Color.FromArgb((byte)Math.Clamp(c.A * mul, 0, 255), c.R, c.G, c.B);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0)
        {
            return;
        }
        Brush fg = TryFindResource("Fg") as Brush ?? Brushes.White;
        var rect = new Rect(0, 0, w, h);
        // Трек со скруглёнными краями.
        dc.PushClip(new RectangleGeometry(rect, Radius, Radius));
        // Uses the TrackBg resource when present, otherwise the foreground at 12% alpha.
        dc.DrawRectangle(TryFindResource("TrackBg") as Brush ?? new SolidColorBrush(Alpha(fg, 0.12)), null, rect);
        double fill = w * Math.Clamp(_shown, 0, 1);
        if (fill > 0)
        {
            dc.DrawRoundedRectangle(FillBrush ?? new SolidColorBrush(Alpha(fg, 0.14)), null,
                new Rect(0, 0, fill, h), Radius, Radius);
        }
        // Девять делений делят трек на десять равных частей.
        var mark = new SolidColorBrush(Alpha(fg, 0.25));
        // Tick x = round(w·i/10) − 0.5 with width 1; for w = 300 the ticks sit at 29.5, 59.5 …
        // 269.5.
        for (int i = 1; i <= Ticks; i++)
        {
            dc.DrawRoundedRectangle(mark, null,
                new Rect(Math.Round(w * i / (Ticks + 1)) - 0.5, h / 2 - 3, 1, 6), 0.5, 0.5);
        }
        // Ручка: растёт и проявляется по мере пробуждения.
        double wk = Math.Clamp(_wake, -0.1, 1.1);
        // Asleep the handle is 2.8×15.4; awake it is 4×22. Clamping wk to −0.1..1.1 lets a little
        // overshoot show.
        double barW = 4 * (0.7 + 0.3 * wk), barH = 22 * (0.7 + 0.3 * wk);
        // Keeps the handle 6 units inside each end so it stays within the rounded clip.
        double cx = Math.Clamp(fill, Radius - 4, w - Radius + 4);
        // Opacity 0.9·(0.15 + 0.65·wk): about 0.135 asleep, 0.72 awake.
        dc.DrawRoundedRectangle(
            new SolidColorBrush(Alpha(fg, 0.9 * Math.Clamp(0.15 + 0.65 * wk, 0, 1))), null,
            new Rect(cx - barW / 2, h / 2 - barH / 2, barW, barH), barW / 2, barW / 2);
        // Removes the track clip so the text is not clipped to the track shape.
        dc.Pop();
        // Подпись слева, значение справа; подпись обрезается многоточием.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(FontFamily, FontStyles.Normal,
            FontWeights.Medium, FontStretches.Normal);
        var value = new FormattedText(Format(Value), CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, 13, fg, dpi);
        // The label gets what remains after 12 of left padding, the value text, the right radius
        // inset and a 12 gap; at least 1.
        var label = new FormattedText(Label, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, 13, fg, dpi)
        {
            MaxTextWidth = Math.Max(1, w - 12 - Radius - value.Width - 12),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        dc.DrawText(label, new Point(12, (h - label.Height) / 2));
        // The value sits right-aligned, Radius away from the right edge.
        dc.DrawText(value, new Point(w - Radius - value.Width, (h - value.Height) / 2));
    }

    // ── точки автопроверки ─────────────────────────────
    // Тестовый путь ходит в тот же ValueFrom без захвата мыши.
    internal (double Shown, double Wake, bool Dragging, bool Ticking) TestState =>
        (_shown, _wake, _dragging, _ticking);
    /// <summary>
    /// Test hooks set _dragging directly without capturing the mouse, so TestRelease stops the drag
    /// itself instead of going through OnLostMouseCapture.
    /// </summary>
    internal void TestPress(double x) { _dragging = true; ValueFrom(x); Start(); }
    internal void TestDrag(double x) => ValueFrom(x);
    internal void TestRelease() { _dragging = false; Start(); }
}
