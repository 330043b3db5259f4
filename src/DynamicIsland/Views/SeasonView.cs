/*
 * Draws an animated seasonal or rim-light layer with WPF DrawingContext primitives, chosen by the
 * Kind string. Setting Kind reseeds a shared particle list (snowflakes, petals or leaves) and
 * restarts the clock. The host then calls Step each frame: it advances that clock, moves or
 * recycles particles, runs the summer umbrella gust timer and requests a redraw. OnRender then
 * picks one Draw method per kind, and each reads the same clock and particles. Compact trims every
 * scene, and particle X is a fraction of the width while Y is in pixels.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.Views;

/// <summary>
/// SeasonView.cs: Season and liquid living-surface layers composited onto the island.
/// The Kind property selects the layer type:
///   "liquid" -> rim light outline layer
///   "spring" -> flower and petal garden
///   "summer" -> surf and sand with umbrella
///   "autumn" -> tea cup and drifting maple leaves
///   "winter" -> snow and candle scene
/// Step is called by the host once per frame to advance the animation.
/// </summary>
public sealed class SeasonView : FrameworkElement
{
    // Rendering notes: everything is DrawingContext primitives over gradient washes,
    // with StreamGeometry for surfaces.

    public static readonly string[] Kinds = ["liquid", "spring", "summer", "autumn", "winter"];

    /// <summary>
    /// An empty kind means no layer, and both Step and OnRender return at once while it is empty.
    /// </summary>
    string _kind = "";

    public string Kind
    {
        get => _kind;
        set
        {
            // Assigning the current kind again keeps the running animation instead of reseeding
            // it.
            if (_kind == value) return;
            _kind = value;
            // Reset reads ActualHeight with a floor of 36, so a kind set before layout spreads its
            // particles over 36 pixels.
            Reset();
            InvalidateVisual();
        }
    }

    /// <summary>Minimized bar: fewer and smaller elements.</summary>
    public bool Compact { get; set; }

    /// <summary>Liquid: stronger highlights over a light wallpaper.</summary>
    public bool Light { get; set; }

    /// <summary>Exact outline geometry in local coordinates.</summary>
    public Geometry? Outline { get; set; }

    /// <summary>
    /// _t counts seconds since the last Reset. _gustAt is the _t at which the next umbrella gust
    /// starts. _umbFly is seconds into the current flight, or -1 while the umbrella stands.
    /// </summary>
    double _t;
    double _gustAt = 7, _umbFly = -1;
    readonly List<Bit> _bits = new();
    /// <summary>
    /// Seeded with a constant, so the random sequence repeats from run to run.
    /// </summary>
    readonly Random _rnd = new(7);

    /// <summary>
    /// One particle. Vx and Vy are pixels per second, with Vx divided by width in Step. Angle is in
    /// degrees and Spin in degrees per second. Phase offsets the sway and, for a resting leaf,
    /// counts seconds on the ground. Hue in 0..1 picks a palette entry.
    /// </summary>
    sealed class Bit
    {
        public double X, Y, Vx, Vy, Size, Angle, Spin, Phase, Hue;
        public bool Resting;
    }

    /// <summary>
    /// Restarts the clock and rolls a new first gust time. It then replaces every particle with a
    /// fresh set spread over the full height.
    /// </summary>
    void Reset()
    {
        _bits.Clear();
        _t = 0;
        _gustAt = 6 + _rnd.NextDouble() * 4;  // First gust after six to ten seconds.
        _umbFly = -1;
        // Summer, liquid and any unknown kind get no particles.
        int count = _kind switch { "winter" => 46, "spring" => 18, "autumn" => 16, _ => 0 };
        for (int i = 0; i < count; i++) _bits.Add(NewBit(anywhere: true));
    }

    /// <summary>
    /// With anywhere set, a particle starts at a random height inside the view, which is used for
    /// the initial fill. Otherwise it starts 8 to 28 px above the top, so recycled particles drift
    /// in from out of view. Summer and liquid particles keep zero size and speed.
    /// </summary>
    Bit NewBit(bool anywhere)
    {
        double h = Math.Max(ActualHeight, 36);
        var b = new Bit
        {
            X = _rnd.NextDouble(),
            Y = anywhere ? _rnd.NextDouble() * h : -8 - _rnd.NextDouble() * 20,
            Phase = _rnd.NextDouble() * 6.28,
            Angle = _rnd.NextDouble() * 360,
            Spin = (_rnd.NextDouble() - 0.5) * 160,
            Hue = _rnd.NextDouble()
        };
        switch (_kind)
        {
            case "winter":
                // Flake size runs 0.8 to 2.7, so fall speed runs from 16.2 to 33.3 px/s.
                b.Size = 0.8 + _rnd.NextDouble() * 1.9;
                b.Vy = 9 + b.Size * 9;                      // Larger flakes look nearer.
                // Snow drifts left at 3 to 7 px/s before the sway is added.
                b.Vx = -3 - _rnd.NextDouble() * 4;
                break;
            case "spring":
                // Petals are 3 to 5.5 px and fall at 11 to 20 px/s.
                b.Size = 3 + _rnd.NextDouble() * 2.5;
                b.Vy = 11 + _rnd.NextDouble() * 9;
                b.Vx = 8 + _rnd.NextDouble() * 10;          // Petals usually get blown rightward.
                break;
            case "autumn":
                b.Size = 4.5 + _rnd.NextDouble() * 3.5;
                b.Vy = 10 + _rnd.NextDouble() * 10;
                // Leaves drift either way, at -4 to +4 px/s.
                b.Vx = -4 + _rnd.NextDouble() * 8;
                break;
        }
        return b;
    }

    /// <summary>
    /// Advances the animation by dt seconds. It sways and moves each particle, parks or recycles
    /// those that reach the ground or leave the view, steps the umbrella timer, then invalidates so
    /// OnRender draws the new frame.
    /// </summary>
    public void Step(double dt)
    {
        if (_kind.Length == 0) return;
        // Caps the step so a stalled frame does not jump particles; for example, a 0.5 s gap
        // advances only 0.1 s.
        dt = Math.Min(dt, 0.1);
        _t += dt;
        double w = ActualWidth, h = ActualHeight;
        // Before layout gives a usable size the clock still advances, but nothing moves and no
        // redraw is requested.
        if (w < 2 || h < 2) return;
        // Ground line where autumn leaves settle: 4 px above the bottom, or 1 px in Compact.
        double surfaceY = h - (Compact ? 1 : 4);

        for (int i = 0; i < _bits.Count; i++)
        {
            var b = _bits[i];
            // A resting leaf reuses Phase as a timer and is swapped for a new falling leaf after 9
            // seconds.
            if (b.Resting)
            {
                b.Phase += dt;
                if (b.Phase > 9) _bits[i] = NewBit(false);
                continue;
            }
            // Shared sway term in -1..1, with Phase desynchronising particles. Snow sways at 1.3
            // rad/s by ±6 px/s; petals and leaves sway at 1.8 rad/s by ±14 px/s.
            double side = Math.Sin(_t * (_kind == "winter" ? 1.3 : 1.8) + b.Phase);
            // Dividing by width keeps X a fraction; for example, 10 px/s over 0.016 s on a 400 px
            // bar adds 0.0004.
            b.X += (b.Vx + side * (_kind == "winter" ? 6 : 14)) * dt / w;
            // Autumn leaves fall at 75% to 110% of Vy as the sway changes, so they seem to
            // flutter.
            b.Y += b.Vy * dt * (_kind == "autumn" ? 0.75 + 0.35 * Math.Abs(side) : 1.0);
            // Turning speed varies from 20% to 100% of Spin over the sway cycle.
            b.Angle += b.Spin * dt * (0.6 + 0.4 * side);

            // In full size, each frame an autumn leaf spends past the ground line gives it a
            // one-in-two chance to settle 2 to 5 px above the surface. Leaves that never settle
            // are recycled once they fall below the view.
            if (_kind == "autumn" && !Compact && b.Y > surfaceY - 3 && _rnd.NextDouble() < 0.5)
            { b.Y = surfaceY - 2 - _rnd.NextDouble() * 3; b.Resting = true; b.Phase = 0; }
            else if (b.Y > h + 8 || b.X < -0.06 || b.X > 1.06) _bits[i] = NewBit(false);
        }

        // Gusts only run in full-size summer; in Compact the flight timer does not move.
        if (_kind == "summer" && !Compact)
        {
            // Once the clock passes _gustAt, a flight starts at time zero.
            if (_umbFly < 0 && _t > _gustAt) _umbFly = 0;
            if (_umbFly >= 0)
            {
                _umbFly += dt;
                // A flight lasts 6.5 seconds; the next gust comes 9 to 15 seconds later.
                if (_umbFly > 6.5) { _umbFly = -1; _gustAt = _t + 9 + _rnd.NextDouble() * 6; }
            }
        }
        InvalidateVisual();
    }

    // ---- Drawing ---------------------------------------------------------------------
    static SolidColorBrush B(byte a, byte r, byte g, byte b)
    { var s = new SolidColorBrush(Color.FromArgb(a, r, g, b)); s.Freeze(); return s; }

    /// <summary>
    /// Frozen brushes and pens cannot change, so the static instances are shared by every frame.
    /// </summary>
    static Pen P(Brush b, double t)
    { var p = new Pen(b, t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; p.Freeze(); return p; }

    /// <summary>
    /// Dispatches to one scene painter per kind, drawing nothing before layout or with no kind set.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 2 || h < 2 || _kind.Length == 0) return;
        // A particle kind whose list is empty is reseeded before drawing.
        if (_bits.Count == 0 && _kind is "winter" or "spring" or "autumn") Reset();
        switch (_kind)
        {
            case "spring": DrawSpring(dc, w, h); break;
            case "summer": DrawSummer(dc, w, h); break;
            case "autumn": DrawAutumn(dc, w, h); break;
            case "winter": DrawWinter(dc, w, h); break;
            case "liquid": DrawLiquid(dc, w, h); break;
        }
    }

    // ---- Spring: flower garden and floating petals -----------------------------------
    static readonly SolidColorBrush[] PetalColors =
        [ B(230, 255, 183, 213), B(230, 255, 214, 231), B(221, 255, 143, 191), B(230, 255, 255, 255) ];
    static readonly SolidColorBrush[] FlowerColors =
        [ B(255, 255, 126, 182), B(255, 255, 209, 92), B(255, 179, 157, 255), B(255, 255, 255, 255), B(255, 255, 159, 107) ];
    static readonly Pen Stem = P(B(255, 95, 184, 106), 1.6);
    static readonly SolidColorBrush Leaf = B(255, 76, 168, 90);
    static readonly SolidColorBrush FlowerHeart = B(255, 255, 216, 77);

    /// <summary>
    /// Spring scene. A green wash lies at the base, full size adds eight swaying flowers at the
    /// edges, and the petals are drawn on top.
    /// </summary>
    void DrawSpring(DrawingContext dc, double w, double h)
    {
        // Grass wash at the base.
        var fade = new LinearGradientBrush(
            Color.FromArgb(0, 64, 160, 80), Color.FromArgb(85, 64, 160, 80), 90);
        // The wash covers the bottom 22%, or 45% in Compact, and fades from clear at its top to
        // green at the bottom.
        dc.DrawRectangle(fade, null, new Rect(0, h * (Compact ? 0.55 : 0.78), w, h * (Compact ? 0.45 : 0.22)));

        if (!Compact)
        {
            // Flowers sway into view along the left and right edges.
            double[] xs = [0.035, 0.075, 0.115, 0.16, 0.84, 0.885, 0.925, 0.965];
            for (int i = 0; i < xs.Length; i++)
            {
                double x = xs[i] * w;
                // Stem height steps through i*7 mod 5; for example, i=1 gives 2, so the stem is
                // 13+6.4=19.4 px. Each head sways ±2.2 px with its own phase.
                double stemH = 13 + (i * 7 % 5) * 3.2, sway = Math.Sin(_t * 1.6 + i * 1.3) * 2.2;
                var head = new Point(x + sway, h - stemH);
                // The stem starts below the bottom edge so its base stays hidden.
                dc.DrawLine(Stem, new Point(x, h + 2), head);
                // A leaf partway up the stem, alternating sides.
                var leaf = new EllipseGeometry(new Point(x + (i % 2 == 0 ? 3 : -3) + sway * 0.4,
                    h - stemH * 0.4), 3.2, 1.5);
                // Each leaf rotates about its own centre, by -35° on even flowers and 35° on odd
                // ones.
                dc.PushTransform(new RotateTransform(i % 2 == 0 ? -35 : 35, x, h - stemH * 0.4));
                dc.DrawGeometry(Leaf, null, leaf);
                dc.Pop();
                var petal = FlowerColors[i % FlowerColors.Length];
                double pr = 3.2 + (i % 3) * 0.6;  // Simple five-petal flowers.
                for (int k = 0; k < 5; k++)
                {
                    // Five petals sit 72° apart, turn slowly, and are offset by i so the flowers
                    // do not match.
                    double a = k * Math.PI * 2 / 5 + _t * 0.15 + i;
                    dc.DrawEllipse(petal, null,
                        new Point(head.X + Math.Cos(a) * pr, head.Y + Math.Sin(a) * pr), pr * 0.85, pr * 0.85);
                }
                dc.DrawEllipse(FlowerHeart, null, head, pr * 0.6, pr * 0.6);
            }
        }

        // Compact draws only the first seven petals, and the second bound keeps the index inside
        // the list.
        int count = Compact ? 7 : _bits.Count;
        for (int i = 0; i < count && i < _bits.Count; i++)
        {
            var b = _bits[i];
            double x = b.X * w;
            dc.PushTransform(new RotateTransform(b.Angle, x, b.Y));
            // Each petal is an ellipse 0.55 as tall as it is wide, rotated by Angle about its own
            // centre.
            dc.DrawEllipse(PetalColors[(int)(b.Hue * PetalColors.Length) % PetalColors.Length], null,
                new Point(x, b.Y), b.Size, b.Size * 0.55);
            dc.Pop();
        }
    }

    // ---- Summer: sky glow, moving two-wave sea, and surf-and-sand shore ---------------
    static readonly SolidColorBrush Sand = B(255, 232, 201, 138), SandDark = B(255, 212, 174, 106);
    static readonly SolidColorBrush Foam = B(208, 255, 255, 255);

    /// <summary>
    /// Summer scene. Full size adds a sun glow at the horizon, then two animated wave bands are
    /// drawn. Full size ends with an arched beach and the umbrella, while Compact gets a flat sand
    /// strip at the right.
    /// </summary>
    void DrawSummer(DrawingContext dc, double w, double h)
    {
        // The horizon sits 26 px above the bottom, or 7 px in Compact.
        double horizon = Compact ? h - 7 : h - 26, sandTop = Compact ? h - 2.5 : h - 11;
        if (!Compact)
        {
            var sun = new RadialGradientBrush(Color.FromArgb(112, 255, 200, 90), Color.FromArgb(0, 255, 200, 90));
            dc.DrawEllipse(sun, null, new Point(w * 0.2, horizon - 4), 46, 30);
            dc.DrawEllipse(B(255, 255, 210, 107), null, new Point(w * 0.2, horizon - 3), 9, 9);
        }

        // Two wave bands with similar geometry at different speeds, amplitudes, and colors.
        for (int i = 0; i < 2; i++)
        {
            // The back wave swings ±2.2 px and the front wave ±1.6 px; in Compact both swing ±1.2
            // px.
            double amp = Compact ? 1.2 : 2.2 - i * 0.6;
            // The front band sits 6 px lower (2 px in Compact) and overlaps the lower part of the
            // back band.
            double baseY = horizon + i * (Compact ? 2 : 6);
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // The figure starts and closes below the bottom edge, so each band fills down past
                // the view.
                ctx.BeginFigure(new Point(0, h + 2), true, true);
                // Samples every 6 px, running past the right edge so the band never stops short.
                for (double x = 0; x <= w + 6; x += 6)
                    ctx.LineTo(new Point(x, baseY + Math.Sin(x * 0.045 + _t * (1.6 + i * 0.7) + i * 2) * amp),
                        true, true);
                ctx.LineTo(new Point(w + 6, h + 2), true, true);
            }
            g.Freeze();
            var brush = new LinearGradientBrush(
                i == 0 ? Color.FromArgb(224, 46, 168, 216) : Color.FromArgb(240, 22, 127, 184),
                Color.FromArgb(240, 11, 79, 134), 90);
            dc.DrawGeometry(brush, null, g);
            if (!Compact && i == 1)  // Foam appears only on the front wave.
                for (int f = 0; f < 7; f++)
                {
                    // Seven foam streaks sit 0.17 of the width apart and drift right at 0.03
                    // widths per second, wrapping via the modulo; for example, f=6 at t=0 sits at
                    // 1.02 % 1 = 0.02 of the width.
                    double fx = ((f * 0.17 + _t * 0.03) % 1.0) * w;
                    // Uses the front band's wave formula (i=1), so each streak rides the surface
                    // half a pixel up.
                    dc.DrawEllipse(Foam, null,
                        new Point(fx, baseY + Math.Sin(fx * 0.045 + _t * 2.3 + 2) * amp - 0.5),
                        5, 0.9);
                }
        }

        if (!Compact)
        {
            // Sand drawn last with a gentle arc, suggesting perspective rather than a hard plane.
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // A Bézier curve from the bottom middle up to 4 px above sandTop at the right
                // edge, so the beach fills the lower right.
                ctx.BeginFigure(new Point(w * 0.5, h + 2), true, true);
                ctx.BezierTo(new Point(w * 0.62, sandTop + 2), new Point(w * 0.75, sandTop - 3),
                    new Point(w + 2, sandTop - 4), true, true);
                ctx.LineTo(new Point(w + 2, h + 2), true, true);
            }
            g.Freeze();
            dc.DrawGeometry(Sand, null, g);
            // Nine grain dots span 66% to 94% of the width at three heights.
            for (int i = 0; i < 9; i++)  // Grainy texture works better than a flat beach tone.
                dc.DrawEllipse(SandDark, null,
                    new Point(w * (0.66 + i * 0.035), h - 3 - (i % 3) * 2), 0.9, 0.9);
            DrawUmbrella(dc, w, h, sandTop);
        }
        else
            dc.DrawRectangle(Sand, null, new Rect(w * 0.7, sandTop, w * 0.3, h - sandTop + 1));
    }

    static readonly SolidColorBrush UmbRed = B(255, 255, 77, 77), UmbWhite = B(255, 255, 244, 232);
    static readonly Pen Pole = P(B(255, 242, 230, 208), 1.4);

    // Last drawn umbrella position and angle.
    double _umbX, _umbY, _umbAngle;

    /// <summary>
    /// Draws the umbrella at 86% of the width, planted 2 px below sandTop and rocking in the
    /// breeze. A flight shakes it for 0.8 s, then carries it left and fades it out by 3.8 s. It
    /// stays hidden until 4.6 s, then drops back over 0.7 s.
    /// </summary>
    void DrawUmbrella(DrawingContext dc, double w, double h, double sandTop)
    {
        double cx = w * 0.86, cy = sandTop + 2;
        // Two sines give an irregular sway of up to about ±5.5 degrees.
        double breeze = Math.Sin(_t * 1.7) * 4 + Math.Sin(_t * 3.1) * 1.5;
        double x = cx, y = cy, ang = breeze, alpha = 1.0;
        if (_umbFly >= 0)
        {
            double p = _umbFly;
            if (p < 0.8) { ang = breeze - 22 * (p / 0.8) + Math.Sin(p * 30) * 3; }   // Wind-up shake.
            else if (p < 3.8)
            {
                double u = (p - 0.8) / 3;  // Blown leftward along an arc, tumbling.
                // u runs 0..1 over three seconds; at u=0.5 the umbrella is 47.5% of the width left
                // of its base and 29 px higher (26 from the arc plus 3).
                x = cx - u * (w * 0.95);
                y = cy - Math.Sin(u * Math.PI) * 26 - u * 6;
                ang = -22 - u * 340;
                alpha = u > 0.8 ? (1 - u) / 0.2 : 1;       // Fade near the left edge.
            }
            else if (p < 4.6) alpha = 0;
            else                                            // Drop back into place with a wobble.
            {
                // It falls from 40 px above and settles at 5.3 s as the wobble shrinks to zero.
                // Alpha reaches 1 at two thirds of the drop, since the overshoot is clamped when
                // opacity is pushed.
                double u = Math.Min(1, (p - 4.6) / 0.7);
                y = cy - (1 - u) * 40;
                ang = Math.Sin(u * 12) * (1 - u) * 18;
                alpha = u * 1.5;
            }
        }
        _umbX = x; _umbY = y; _umbAngle = ang;
        // Returns before any push, so the pops below stay paired.
        if (alpha <= 0.01) return;
        dc.PushOpacity(Math.Min(1, alpha));
        // The rotation pivots at the pole base, so the umbrella tilts where it meets the sand.
        dc.PushTransform(new RotateTransform(ang, x, y));
        const double poleH = 30.0;
        dc.DrawLine(Pole, new Point(x, y), new Point(x, y - poleH));
        double r = 15.0;
        double bx = x, by = y - poleH + 1;
        // The canopy is four alternating wedges over the upper half-ellipse from π to 2π,
        // flattened to 0.75 of its width.
        for (int k = 0; k < 4; k++)
        {
            double a0 = Math.PI + k * Math.PI / 4;
            double a1 = Math.PI + (k + 1) * Math.PI / 4;
            var sector = new StreamGeometry();
            using (var ctx = sector.Open())
            {
                ctx.BeginFigure(new Point(bx, by), true, true);
                ctx.LineTo(new Point(bx + Math.Cos(a0) * r, by + Math.Sin(a0) * r * 0.75), true, true);
                ctx.ArcTo(new Point(bx + Math.Cos(a1) * r, by + Math.Sin(a1) * r * 0.75),
                    new Size(r, r * 0.75), 0, false, SweepDirection.Clockwise, true, true);
            }
            sector.Freeze();
            dc.DrawGeometry(k % 2 == 0 ? UmbRed : UmbWhite, null, sector);
        }
        dc.DrawEllipse(UmbRed, null, new Point(bx, by - r * 0.75), 1.4, 1.4);
        // Pops the rotation, then the opacity, in reverse order of the pushes.
        dc.Pop();
        dc.Pop();
    }

    // ---- Autumn: warm wash, steaming tea, and maple-leaf foreground --------------------
    static Geometry? _leaf;

    /// <summary>
    /// Builds the unit leaf outline once and caches it in the frozen static field. It spans -1..1
    /// on x and is about half as tall, so DrawLeaf scales it by the particle size.
    /// </summary>
    static Geometry LeafShape()
    {
        if (_leaf != null) return _leaf;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // Unit leaf: two Bézier curves meeting at pointed tips.
            ctx.BeginFigure(new Point(-1, 0), true, true);
            ctx.BezierTo(new Point(-0.4, -0.75), new Point(0.5, -0.6), new Point(1, 0), true, true);
            ctx.BezierTo(new Point(0.5, 0.6), new Point(-0.4, 0.75), new Point(-1, 0), true, true);
        }
        g.Freeze();
        return _leaf = g;
    }

    static readonly SolidColorBrush[] LeafColors =
        [ B(240, 255, 138, 61), B(240, 232, 69, 44), B(240, 255, 193, 59), B(240, 184, 107, 46), B(240, 217, 93, 30) ];
    static readonly Pen LeafVein = P(B(112, 90, 42, 16), 0.6);
    static readonly SolidColorBrush Cup = B(255, 244, 233, 218), Tea = B(255, 154, 78, 28);
    static readonly Pen CupHandle = P(Cup, 1.4);
    static readonly Pen Steam = P(B(128, 255, 255, 255), 1.1);

    /// <summary>
    /// Translates, rotates, then scales the unit leaf. The y scale swings between 0.75 and 1.0 of
    /// size with the angle, so the leaf seems to turn. The vein is drawn after popping only the
    /// scale, so it stays rotated but keeps its 0.6 px width.
    /// </summary>
    void DrawLeaf(DrawingContext dc, double x, double y, double size, double angle, double hue)
    {
        // Pivot around the leaf center using the current animated rotation.
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(angle));
        dc.PushTransform(new ScaleTransform(size, size * (0.75 + 0.25 * Math.Abs(Math.Cos(angle * 0.05)))));
        dc.DrawGeometry(LeafColors[(int)(hue * LeafColors.Length) % LeafColors.Length], null, LeafShape());
        dc.Pop();
        // Midrib drawn without the squash scale.
        dc.DrawLine(LeafVein, new Point(-size * 0.8, 0), new Point(size * 0.8, 0));
        // Pops the rotation and the translation, restoring the stack.
        dc.Pop(); dc.Pop();
    }

    /// <summary>
    /// Autumn scene. A warm wash rises from below, full size adds a steaming cup at the bottom
    /// right, and the leaves are drawn last.
    /// </summary>
    void DrawAutumn(DrawingContext dc, double w, double h)
    {
        // Warm bottom wash.
        var wash = new RadialGradientBrush(Color.FromArgb(85, 255, 138, 61), Color.FromArgb(0, 255, 138, 61))
        { Center = new Point(0.5, 1.1), GradientOrigin = new Point(0.5, 1.1), RadiusX = 0.7, RadiusY = Compact ? 1.2 : 0.55 };
        // The gradient centre sits below the view at y 1.1, so only its upper fringe shows;
        // Compact stretches it taller for the short bar.
        dc.DrawRectangle(wash, null, new Rect(0, 0, w, h));

        if (!Compact)
        {
            // Warm tea at the bottom right, with two curls of steam.
            double cx = w - 26, ty = h - 6;
            // The cup is 14 by 10 px, 26 px in from the right, with a thin tea band inside its
            // rim.
            dc.DrawRoundedRectangle(Cup, null, new Rect(cx - 7, ty - 10, 14, 10), 2.5, 2.5);
            dc.DrawRectangle(Tea, null, new Rect(cx - 5.5, ty - 9, 11, 2));
            dc.DrawEllipse(null, CupHandle, new Point(cx + 8, ty - 5.5), 2.6, 3);
            for (int c = 0; c < 2; c++)
            {
                var g = new StreamGeometry();
                double ph = _t * 1.4 + c * 1.7;
                // Two curls sit 4 px apart, each a six-step polyline rising 2.2 px per step and
                // swaying ±1.8 px.
                double x0 = cx - 2 + c * 4;
                using (var ctx = g.Open())
                {
                    // An open, unfilled figure, so the curl is only stroked.
                    ctx.BeginFigure(new Point(x0, ty - 12), false, false);
                    for (int i = 1; i <= 6; i++)
                        ctx.LineTo(new Point(x0 + Math.Sin(ph + i * 0.9) * 1.8, ty - 12 - i * 2.2), true, true);
                }
                g.Freeze();
                // Steam opacity breathes between 0.2 and 0.8 with each curl's phase.
                dc.PushOpacity(0.5 + 0.3 * Math.Sin(ph));
                dc.DrawGeometry(null, Steam, g);
                dc.Pop();
            }
        }

        // Compact draws only six leaves, at 70% size.
        int count = Compact ? 6 : _bits.Count;
        for (int i = 0; i < count && i < _bits.Count; i++)
        {
            var b = _bits[i];
            DrawLeaf(dc, b.X * w, b.Y, Compact ? b.Size * 0.7 : b.Size, b.Angle, b.Hue);
        }
    }

    // ---- Winter: heated-window shading, candle glow, snow, and ground drift ------------
    static readonly SolidColorBrush Flake = B(240, 255, 255, 255), Drift = B(245, 244, 248, 255);
    static readonly SolidColorBrush Wax = B(255, 255, 241, 220);
    static readonly SolidColorBrush FlameOuter = B(255, 255, 168, 58), FlameInner = B(255, 255, 242, 184);
    static readonly Pen WindowFrame = P(B(85, 160, 116, 72), 4);

    /// <summary>
    /// Winter scene. A flickering warm glow rises from the lower left, cool shading comes from the
    /// other three corners, and the snow falls over both. Full size adds a frame, a snow drift and
    /// a lit candle, while Compact gets a small flame.
    /// </summary>
    void DrawWinter(DrawingContext dc, double w, double h)
    {
        // This flicker factor runs from 0.6 to 1.0 and scales both the glow alpha and the candle
        // halo; at 1.0 the glow alpha is 128.
        double heater = 0.8 + 0.12 * Math.Sin(_t * 9.1) + 0.08 * Math.Sin(_t * 23.7 + 1);
        // Heated window: warmth follows the lower-left heater while frost persists at the edge.
        var glow = new RadialGradientBrush(
            Color.FromArgb((byte)(128 * heater), 255, 168, 74), Color.FromArgb(0, 255, 168, 74))
        { Center = new Point(0.08, 1.05), GradientOrigin = new Point(0.08, 1.05), RadiusX = Compact ? 0.35 : 0.45, RadiusY = Compact ? 1.6 : 0.9 };
        dc.DrawRectangle(glow, null, new Rect(0, 0, w, h));
        // Cool shading from the other three corners.
        foreach (var (cx, cy) in new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0) })
        {
            // Each corner gets its own brush centred on it, leaving the bottom left to the warm
            // glow.
            var cold = new RadialGradientBrush(
                Color.FromArgb(58, 232, 244, 255), Color.FromArgb(0, 232, 244, 255))
            { Center = new Point(cx, cy), GradientOrigin = new Point(cx, cy), RadiusX = Compact ? 0.15 : 0.22, RadiusY = Compact ? 0.9 : 0.4 };
            dc.DrawRectangle(cold, null, new Rect(0, 0, w, h));
        }

        // Compact draws 16 flakes at 80% size.
        int count = Compact ? 16 : _bits.Count;
        for (int i = 0; i < count && i < _bits.Count; i++)
        {
            var b = _bits[i];
            dc.DrawEllipse(Flake, null, new Point(b.X * w, b.Y), b.Size * (Compact ? 0.8 : 1), b.Size * (Compact ? 0.8 : 1));
        }

        if (!Compact)
        {
            // Window frame; corners remain transparent beyond it.
            dc.DrawRoundedRectangle(null, WindowFrame, new Rect(2.5, 2.5, w - 5, h - 5), 26, 26);
            // Ground drift built from a two-frequency sine wave and tucked just into the bottom edge.
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(0, h + 1), true, true);
                // Samples every 8 px; the drift top sits about 4.5 px up and varies by up to ±3
                // px.
                for (double x = 0; x <= w + 8; x += 8)
                    ctx.LineTo(new Point(x, h - 4.5 - Math.Sin(x * 0.07) * 1.6 - Math.Sin(x * 0.023 + 1) * 1.4),
                        true, true);
                ctx.LineTo(new Point(w + 8, h + 1), true, true);
            }
            g.Freeze();
            dc.DrawGeometry(Drift, null, g);

            // Candle: wax block with two flickering ellipses forming the flame.
            double fx = 30, fy = h - 4;
            // The candle body is 9 by 17 px, 30 px from the left and standing 4 px above the
            // bottom. The flame centre is 22 px above that base.
            dc.DrawRoundedRectangle(Wax, null, new Rect(fx - 4.5, fy - 17, 9, 17), 2, 2);
            // A ±0.9 flicker shifts the flame sideways and stretches its height.
            double flick = Math.Sin(_t * 11) * 0.9;
            var light = new RadialGradientBrush(
                Color.FromArgb((byte)(144 * heater), 255, 192, 96), Color.FromArgb(0, 255, 192, 96));
            dc.DrawEllipse(light, null, new Point(fx, fy - 22), 14, 16);   // Soft halo around the flame.
            dc.DrawEllipse(FlameOuter, null, new Point(fx + flick * 0.4, fy - 22), 3, 5.4 + flick * 0.5);
            dc.DrawEllipse(FlameInner, null, new Point(fx + flick * 0.3, fy - 21), 1.4, 2.8);
        }
        else
        {
            // Compact shows a lone small flame 12 px from the left and 6 px above the bottom.
            double fy = h - 6;
            dc.DrawEllipse(FlameOuter, null, new Point(12, fy), 1.6, 2.8 + Math.Sin(_t * 11) * 0.3);
        }
    }
    // ---- Liquid: thin highlight outline close to the rim --------------------------------
    static readonly double[] LiquidHues = [335, 300, 265, 225, 192];

    /// <summary>
    /// Converts hue in degrees, with saturation and value in 0..1, by the usual sextant formula.
    /// The hue is wrapped first so negatives work; for example, -30 becomes 330.
    /// </summary>
    static Color Hsv(double hue, double sat, double val, byte alpha)
    {
        hue = ((hue % 360) + 360) % 360;
        // c is the chroma, x the secondary component within the sextant, and m the offset added to
        // every channel.
        double c = val * sat, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = val - c;
        var (r, g, b) = hue < 60 ? (c, x, 0.0) : hue < 120 ? (x, c, 0.0) : hue < 180 ? (0.0, c, x)
            : hue < 240 ? (0.0, x, c) : hue < 300 ? (x, 0.0, c) : (c, 0.0, x);
        return Color.FromArgb(alpha, (byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }

    /// <summary>
    /// Draws a thin white stroke plus a top-lit glow stroke and a faint inner wash. Light raises
    /// the stroke alpha from 46 to 89 and the glow alpha from 77 to 140.
    /// </summary>
    void DrawLiquid(DrawingContext dc, double w, double h)
    {
        // Half the height capped at 28, giving pill ends on short bars.
        double radius = Math.Min(h / 2, 28);
        byte a1 = (byte)(Light ? 89 : 46), a2 = (byte)(Light ? 140 : 77);
        var white = new SolidColorBrush(Color.FromArgb(a1, 255, 255, 255));
        // Absolute mapping fades the glow over the top 30 px, or 60% of a shorter height, whatever
        // the outline's size.
        var glow = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, Math.Min(h * 0.6, 30)),
            MappingMode = BrushMappingMode.Absolute,
            GradientStops = new GradientStopCollection
            { new(Color.FromArgb(a2, 255, 255, 255), 0), new(Color.FromArgb(0, 255, 255, 255), 1) }
        };
        var inner = new LinearGradientBrush(Color.FromArgb(18, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90);
        if (Outline != null)
        {   // Exact main-window band; Outline coordinates are already local to this surface.
            // Compact fills the outline with the inner highlight; full size draws it as a top band.
            dc.DrawGeometry((Compact ? inner : null), new Pen(white, 2), Outline);
            // The 3 px glow stroke is centred on the outline and drawn over the white stroke.
            dc.DrawGeometry(null, new Pen(glow, 3), Outline);
            if (!Compact) dc.DrawRectangle(inner, null, new Rect(0, 0, w, Math.Min(h, 60)));
        }
        else
        {   // Standalone preview fallback: closed rounded rectangle.
            // Inset by half the pen width so the stroke stays inside the bounds, with the radius
            // reduced by the same amount to stay concentric.
            dc.DrawRoundedRectangle(null, new Pen(white, 1), new Rect(0.5, 0.5, w - 1, h - 1), radius - 0.5, radius - 0.5);
            dc.DrawRoundedRectangle(null, new Pen(glow, 1.4), new Rect(0.8, 0.8, w - 1.6, h - 1.6), radius - 0.8, radius - 0.8);
            dc.DrawRoundedRectangle(inner, null, new Rect(0, 0, w, Math.Min(h, Compact ? h : 60)), radius, radius);
        }
    }
}
