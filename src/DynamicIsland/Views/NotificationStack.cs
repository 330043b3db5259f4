using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>
/// The notification tray as a vertical stack of cards.
/// Top two cards peek behind the leader; hover or the toggle unfolds the
/// rest with their full bodies; leave folds back to the peek.
/// Swipe sideways flings a card away.
/// </summary>
public sealed class NotificationStack : StackPanel
{
    private const double Peek = 10, Gap = 8, FallbackHeight = 72;
    private static readonly CubicBezierEase EaseOut = new(0.23, 1, 0.32, 1);
    private const int VisibleBehind = 2;            // revealed behind the front card when collapsed

    /// <summary>
    /// Pixels, pixels per ms, pixels.
    /// </summary>
    private const double DismissDistance = 100, DismissVelocity = 0.11, AxisLock = 6;
    private const double SpringK = 520;
    /// <summary>
    /// With unit mass, c = 2√k is critical damping: √520 ≈ 22.8, so c ≈ 45.6.
    /// </summary>
    private static readonly double SpringC = 2 * Math.Sqrt(SpringK);
    /// <summary>
    /// px/s and px/s².
    /// </summary>
    private const double FlightMin = 1400, FlightAccel = 4200;
    private const double MoveSeconds = .3, FadeSeconds = .2, ExitSeconds = .2;
    public const int MaxCards = 12;

    /// <remarks>Overlay layout depends on it.</remarks>
    public event Action? Resized;

    public int Count => _cards.Count(c => !c.Leaving);

    /// <remarks>Overlay click-through depends on it.</remarks>
    public bool Expanded => (_hovered || _pinned) && Count > 1;

    private readonly List<Card> _cards = [];
    private readonly Grid _list;
    private readonly TextBlock _title;
    private readonly Run _count;
    private readonly Button _toggle, _clear;

    // MouseLeave can fire with the pointer still over the expanded stack
    // (its geometry animates past the cursor), which would fold the panel and
    // shift every card out from under it — that's the "twitch after swipe".
    private bool _hovered, _pinned;
    private bool _ticking;
    private TimeSpan _lastFrame;
    private double _clock;

    private (Card Card, Point Origin, double X0, char Axis, List<(int T, double X)> Samples)? _drag;
    private bool _swallowClick;

    /// <summary>Sizing + action surface for the host window.</summary>
    public event Action<Item>? Dismissed;

    public NotificationStack()
    {
        _list = new Grid { ClipToBounds = false, Background = Brushes.Transparent };
        _title = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _count = new Run();

        _toggle = new Button { Padding = new Thickness(10, 3, 10, 3), FontSize = 12, Focusable = false };
        _clear = new Button { Padding = new Thickness(10, 3, 10, 3), FontSize = 12, Focusable = false, Margin = new Thickness(0, 0, 4, 0) };

        _title.Inlines.Add(new Run(Loc.T("Уведомления")));
        _title.Inlines.Add(new Run("  "));
        _count.SetResourceReference(TextElement.ForegroundProperty, "Fg3");
        _title.Inlines.Add(_count);
        _toggle.SetResourceReference(StyleProperty, "GhostPill");
        // Folding also clears hover, or Expanded would stay true while the pointer is still over
        // the stack.
        _toggle.Click += (_, _) => { _pinned = !Expanded; if (!_pinned) _hovered = false; Relayout(); };
        _clear.SetResourceReference(StyleProperty, "GhostPill");
        _clear.Content = Loc.T("Очистить все");
        _clear.Click += (_, _) => ClearAll();

        var header = new Grid { Height = 28, Margin = new Thickness(4, 0, 2, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(_title);
        Grid.SetColumn(_clear, 1); header.Children.Add(_clear);
        Grid.SetColumn(_toggle, 2); header.Children.Add(_toggle);

        Children.Add(header);
        Children.Add(_list);
        Background = Brushes.Transparent;
        Visibility = Visibility.Collapsed;
        MouseEnter += (_, _) => { _hovered = true; Relayout(); };
        // Ignored mid-swipe; the card moving under the pointer can raise MouseLeave. A press that
        // moved no card holds no capture, so its Up can be lost outside: it ends here.
        MouseLeave += (_, _) => { if (_drag is { Axis: 'x' }) return; _drag = null; _hovered = false; Relayout(); };
    }

    /// <param name="item">Newest at the head.</param>
    public void Add(Item item)
    {
        var card = MakeCard(item);
        _cards.Insert(0, card);
        _list.Children.Add(card.Root);
        // Only live cards count toward MaxCards; the oldest extras go without being reported.
        foreach (var dead in _cards.Where(c => !c.Leaving).Skip(MaxCards).ToList()) Remove(dead, report: false);
        // Opacity is reset after Insert so the next Relayout treats the card as entering: it snaps
        // to its slot and fades in over FadeSeconds.
        card.O.Now = card.O.From = card.O.To = 0;      // entry: fades in at its slot
        Visibility = Visibility.Visible;
        Relayout();
    }

    /// <summary>Re-read every card's relative time and restyle its colours.</summary>
    public void Refresh(bool fold)
    {
        if (fold) { _pinned = false; _hovered = false; }
        foreach (var c in _cards)
        {
            c.Time.Text = Ago(c.Item.At);
            Paint(c);
        }
        Relayout(animate: !fold);
    }

    /// <summary>Drop one card without telling the centre — it went when the
    /// host removed the toast and the centre already forgot it.</summary>
    public void Forget(Item item)
    {
        // Item is a record, so == compares by value; the first card with equal fields is the one
        // dropped.
        if (_cards.FirstOrDefault(c => c.Item == item) is { } card) Remove(card, report: false);
    }

    /// <summary>Tear every card down without reporting any of them dismissed.</summary>
    public void Clear()
    {
        foreach (var c in _cards.ToList()) Remove(c, report: false);
        Relayout();
    }

    /// <summary>The user wiped the tray — every card goes away, and each one's
    /// Item is reported back through Dismissed so the centre can forget it.</summary>
    public void ClearAll()
    {
        // Cards already leaving are included and reported here, not at the end of their flight.
        var all = _cards.ToList();
        _cards.Clear();
        _list.Children.Clear();
        _pinned = false;
        foreach (var c in all) Dismissed?.Invoke(c.Item);
        Relayout();
    }

    /// <summary>
    /// IsMouseOver covers the toggle having cleared _hovered while the pointer is still inside.
    /// </summary>
    private bool Held => _hovered || IsMouseOver || _drag is not null;

    private static string Ago(DateTime at)
    {
        var span = DateTime.Now - at;
        // A future At gives a negative span and reads as the first case.
        if (span.TotalMinutes < 1) return Loc.T("сейчас");
        if (span.TotalMinutes < 60) return Loc.F("{0} мин", new object[] { (int)span.TotalMinutes });
        return at.Date == DateTime.Today ? at.ToString("HH:mm") : at.ToString("dd.MM HH:mm");
    }

    // ── cards ────────────────────────────────────────────────────────────

    /// <param name="Glyph">A MDL2 codepoint, or a single emoji.</param>
    /// <param name="Badge">Brush behind the glyph; <see langword="null"/> sinks it into <c>ChipBg</c>.</param>
    /// <param name="At">Local time.</param>
    /// <remarks><paramref name="Glyph"/> gets the icon font when it's PUA; anything else is left as-is.</remarks>
    public sealed record Item(string Glyph, Brush? Badge, string Title, string Body, DateTime At, Action? Open);

    /// <summary>An eased value driven by the frame clock; it starts on the next rendered frame.</summary>
    private sealed class Tween
    {
        public double From, To, Now, Start = -1, Length;
        public Tween(double v) { From = To = Now = v; }

        public void Go(double to, double length, double clock)
        {
            // A running tween keeps its curve; otherwise it restarts from Now, so there's no jump.
            if (Math.Abs(to - To) < 1e-6 && Start >= 0) return;   // already heading there — don't restart the curve
            From = Now; To = to; Start = clock; Length = length;
            // A zero length snaps at once.
            if (length <= 0) { Now = to; Start = -1; }
        }

        /// <returns>Still animating? Caller drops every component in the same frame.</returns>
        public bool Step(double clock)
        {
            if (Start < 0) return false;
            double t = Length <= 0 ? 1 : Math.Clamp((clock - Start) / Length, 0, 1);
            Now = From + (To - From) * EaseOut.Ease(t);
            if (t >= 1) { Now = To; Start = -1; return false; }
            return true;
        }
    }

    private sealed class Card
    {
        public required Item Item;
        // A Grid, not a Border: the close control sits OUTSIDE the face so
        // it earns a generous hit area without a careless tap around
        // it reading as a click on the notification.
        public required Grid Root;
        public required Border Face;
        public required FrameworkElement Content;
        public required Border Close;
        public required TextBlock Time;
        public readonly TranslateTransform Move = new();
        public readonly ScaleTransform Scale = new();
        public double X;
        public double V;
        public int Physics;               // 0 rest · 1 spring home · 2 off-screen flight
        public int Direction;
        public double Flight;
        public bool Leaving;

        // Every animated value lives here — the loop never points at a control.
        public readonly Tween Y = new(0);
        public readonly Tween S = new(1);
        public readonly Tween O = new(1);
        public readonly Tween Muted = new(0);
        public double FadeLeft = -1;      // counted down in real seconds
    }

    private Card MakeCard(Item item)
    {
        var badge = new Border { Width = 32, Height = 32, CornerRadius = new(10), VerticalAlignment = VerticalAlignment.Top };
        var glyph = new TextBlock { Text = item.Glyph, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Private Use Area codepoints, U+E000–U+F8FF, get the icon font.
        if (item.Glyph.Length > 0 && item.Glyph[0] is >= '\uE000' and <= '\uF8FF') glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        if (item.Badge is { } b) { badge.Background = b; glyph.Foreground = Brushes.White; }
        else { badge.SetResourceReference(Border.BackgroundProperty, "ChipBg"); glyph.SetResourceReference(TextBlock.ForegroundProperty, "Fg"); }
        badge.Child = glyph;

        var title = new TextBlock { Text = item.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var time = new TextBlock { Text = Ago(item.At), FontSize = 11, Margin = new Thickness(8, 1, 0, 0) };
        time.SetResourceReference(TextBlock.ForegroundProperty, "Fg3");

        var top = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(time, Dock.Right); top.Children.Add(time); top.Children.Add(title);

        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(top);
        if (!string.IsNullOrWhiteSpace(item.Body))
        {
            var body = new TextBlock { Text = item.Body, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 34, Margin = new Thickness(0, 2, 0, 0) };
            body.SetResourceReference(TextBlock.ForegroundProperty, "Fg2"); text.Children.Add(body);
        }

        var row = new DockPanel();
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge); row.Children.Add(text);

        var face = new Border { Padding = new Thickness(12, 11, 12, 11), CornerRadius = new(22), BorderThickness = new(1), Child = row };
        face.SetResourceReference(Border.BackgroundProperty, "TileBg");
        face.SetResourceReference(Border.BorderBrushProperty, "TileStroke");
        var clip = new Border { CornerRadius = new(22), Child = face };

        var xMark = new TextBlock { Text = "\uE711", FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        xMark.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        xMark.SetResourceReference(TextBlock.ForegroundProperty, "Fg2");
        var close = new Border
        {
            Width = 22, Height = 22, CornerRadius = new(11), BorderThickness = new(1),
            Child = xMark, Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new(-6, -6, 0, 0), Opacity = 0, ToolTip = Loc.T("Убрать"),
        };
        close.SetResourceReference(Border.BorderBrushProperty, "TileStroke");

        var root = new Grid { VerticalAlignment = VerticalAlignment.Top, RenderTransformOrigin = new Point(.5, 0) };
        root.Children.Add(clip);
        root.Children.Add(close);   // top-left: pushing the card right moves this, so the target follows the cursor

        var card = new Card { Item = item, Root = root, Face = clip, Content = row, Close = close, Time = time };
        var group = new TransformGroup();
        group.Children.Add(card.Scale); group.Children.Add(card.Move);
        root.RenderTransform = group;
        Paint(card);

        // Slots depend on ActualHeight, so any real height change relays out.
        root.SizeChanged += (_, e) => { if (Math.Abs(e.NewSize.Height - e.PreviousSize.Height) > .5) Relayout(); };
        root.MouseEnter += (_, _) => Fade(close, IsMuted(card) ? 0 : 1);
        root.MouseLeave += (_, _) => Fade(close, 0);

        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (!IsMuted(card)) Dismiss(card, direction: 1, velocity: 0); };
        // Handled here so the root's Down never starts a drag from the close control.
        close.MouseLeftButtonDown += (_, e) => e.Handled = true;   // no pull starts here — the card beneath mustn't move when you miss

        root.MouseLeftButtonDown += (_, e) => Down(card, e);
        root.MouseMove += (_, e) => MoveDrag(card, e);
        root.MouseLeftButtonUp += (_, e) => Up(card, e);
        // Only horizontal drags hold capture; losing it settles the swipe as a release.
        root.LostMouseCapture += (_, _) => { if (_drag?.Card == card && _drag.Value.Axis == 'x') Release(card); };
        return card;
    }

    private void Paint(Card card)
    {
        var island = (App.Current.TryFindResource("IslandBg") as SolidColorBrush)?.Color ?? Colors.Black;
        // The fallback takes IslandBg's RGB, fully opaque.
        card.Face.Background = App.Current.TryFindResource("CardBg") as Brush ?? new SolidColorBrush(Color.FromRgb(island.R, island.G, island.B));
        card.Close.Background = new SolidColorBrush(Color.FromRgb(island.R, island.G, island.B));
    }

    private static void Fade(UIElement e, double to) =>
        e.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(Motion.Reduced ? 0 : 150)));

    /// <summary>Folded, and not the front card.</summary>
    private bool IsMuted(Card card)
    {
        if (Expanded) return false;
        var live = _cards.Where(c => !c.Leaving).ToList();
        return live.IndexOf(card) > 0;
    }

    // ── geometry ─────────────────────────────────────────────────────────

    private double HeightOf(Card c) => c.Root.ActualHeight > 0 ? c.Root.ActualHeight : FallbackHeight;

    private void Relayout(bool animate = true)
    {
        var live = _cards.Where(c => !c.Leaving).ToList();
        bool open = Expanded;
        double move = animate && !Motion.Reduced ? MoveSeconds : 0;
        double fade = animate && !Motion.Reduced ? FadeSeconds : 0;

        // Stacked at the leader's own top; slipping forward is clipped out so it
        // stays behind the silhouette (see Apply) — never in front of it.
        double top0 = live.Count > 0 ? HeightOf(live[0]) : 0;
        // Collapsed, 5 cards with a 72 leader: 72 + 2·10 = 92. Expanded, three of 72: 216 + 2·8 =
        // 232.
        double height =
            open ? live.Sum(HeightOf) + Math.Max(live.Count - 1, 0) * Gap   // bounded by MaxCards
            : top0 + Math.Min(Math.Max(live.Count - 1, 0), VisibleBehind) * Peek;

        double offset = 0;
        for (int i = 0; i < live.Count; i++)
        {
            var c = live[i];
            // Card 2 folds to 0.9.
            double scale = open ? 1 : 1 - i * .05;                  // −5% per layer
            // Scaling is anchored at the top (RenderTransformOrigin .5,0), so this places the
            // scaled bottom edge Peek below the previous layer. Leader 72 high, card 1 72 high at
            // .95: slot = 72 + 10 − 68.4 = 13.6, bottom at 82.
            double slot = open ? offset : top0 + i * Peek - HeightOf(c) * scale;
            offset += HeightOf(c) + Gap;
            // Cards past VisibleBehind fade out and stop taking hits.
            bool covered = !open && i > VisibleBehind;

            // Add zeroes O outright, and Y is idle only before the card's first layout, so this
            // singles out a card that has never been placed.
            bool entering = c.Y.Start < 0 && c.O.To == 0 && c.O.Now == 0;
            if (entering)                                            // a new card lands in its slot and only fades in
                { c.Y.Now = c.Y.From = c.Y.To = slot; c.S.Now = c.S.From = c.S.To = scale; }
            c.Y.Go(slot, move, _clock); c.S.Go(scale, move, _clock);
            c.O.Go(covered ? 0 : 1, entering ? fade : move, _clock);
            c.Muted.Go(open || i == 0 ? 0 : 1, fade, _clock);
            c.Root.IsHitTestVisible = !covered;
            c.Root.Cursor = !open && i == 0 && live.Count > 1 ? Cursors.Hand : null;
            // The front card sits highest; leaving cards go above all of them.
            Panel.SetZIndex(c.Root, _cards.Count - i);
            if (c.Close.Opacity > 0 && !open && i > 0) Fade(c.Close, 0);
        }

        foreach (var c in _cards.Where(c => c.Leaving))
        {
            c.S.Go(1, move, _clock);
            Panel.SetZIndex(c.Root, _cards.Count + 1);
        }

        _count.Text = live.Count.ToString();
        _toggle.Visibility = live.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _toggle.Content = open ? Loc.T("Свернуть") : Loc.T("Показать все");
        _clear.Visibility = live.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Shrinking mid-interaction (a swipe resolving, the pointer drifting out)
        // would push the rest of the tray and re-fire MouseEnter/MouseLeave —
        // the loop. Grow now, shrink once nothing holds it.
        bool hold = Held && !double.IsNaN(_list.Height) && height < _list.Height - .5;
        if (hold) height = _list.Height;

        // Nothing left: hide, and report the size once.
        bool closing = _cards.Count == 0 && !hold && Visibility == Visibility.Visible;
        if (closing) Visibility = Visibility.Collapsed;
        // Non-short-circuit |; closing forces one Resized even when the height didn't change.
        if ((Math.Abs(_list.Height - height) > .5 || double.IsNaN(_list.Height)) | closing)
        {
            _list.Height = height;
            Resized?.Invoke();
        }

        Apply();
        Start();
    }

    // ── frame ────────────────────────────────────────────────────────────

    private void Apply()
    {
        foreach (var c in _cards)
        {
            c.Move.Y = c.Y.Now;
            c.Move.X = c.X;
            c.Scale.ScaleX = c.Scale.ScaleY = c.S.Now;
            // In flight, a 300-wide card at X = 165 shows 1 − 165/330 = 0.5. While dragged, X =
            // 120 gives 1 − 120/240 = 0.5, never below .3.
            double fade = c.Physics == 2 ? Math.Max(1 - Math.Abs(c.X) / (c.Root.ActualWidth * 1.1), 0) : c.X == 0 ? 1 : Math.Max(1 - Math.Abs(c.X) / 240, .3);
            // FadeLeft 0.1 of ExitSeconds 0.2 gives 0.5.
            double leave = c.FadeLeft >= 0 ? Math.Clamp(c.FadeLeft / ExitSeconds, 0, 1) : 1;
            c.Root.Opacity = c.O.Now * fade * leave;
            c.Content.Opacity = 1 - c.Muted.Now;
            c.Root.Clip = null;
        }

        if (TryFindResource("CardBg") is null) return;

        var live = _cards.Where(c => !c.Leaving).ToList();
        for (int i = 1; i < live.Count; i++)
        {
            var z = live[i]; var above = live[i - 1];
            if (z.Muted.Now < .02 || z.S.Now <= 0) continue;

            double w = z.Root.ActualWidth;
            // The clip is applied in this card's local space, before its scale transform, so the
            // card above is mapped in by dividing by this card's scale. With width 300, above at
            // scale 1 and this card at .95, aboveW ≈ 315.8 and its left edge sits ≈ −7.9.
            double aboveW = above.Root.ActualWidth * above.S.Now / z.S.Now;
            var knockOut = new RectangleGeometry(
                new Rect((w - aboveW) / 2, (above.Y.Now - z.Y.Now) / z.S.Now, aboveW, HeightOf(above) * above.S.Now / z.S.Now),
                20, 20);

            // Punch the card above out of this one, so a muted card only shows
            // where it peeks past its neighbour.
            z.Root.Clip = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(-20, -400, w + 40, 1000)), knockOut);
        }
    }

    private void Start()
    {
        if (_ticking) return;
        _ticking = true;
        // _clock only advances while ticking, so tween Start values stay on the same clock across
        // pauses.
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same RenderingTime; repeats would add
        // zero-length steps.
        if (now == _lastFrame) return;
        // The first frame after Start assumes 1/60 s; later gaps are capped at 1/30 s so a stalled
        // frame can't jump tweens or kick the spring.
        double dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - _lastFrame).TotalSeconds, 1.0 / 30);
        _lastFrame = now;
        _clock += dt;

        bool busy = false;
        // Copied because Remove mutates _cards during the loop.
        foreach (var c in _cards.ToList())
        {
            // Non-short-circuit | so every tween steps each frame; with || a busy Y would freeze
            // S, O and Muted.
            busy |= c.Y.Step(_clock) | c.S.Step(_clock) | c.O.Step(_clock) | c.Muted.Step(_clock);

            if (c.Physics == 1)                      // spring home — mass lets it swing past, k bites back
            {
                // Four substeps; velocity is updated before position within each one.
                for (int i = 0; i < 4; i++)          // a coarse frame would overshoot and thrash
                {
                    double force = -SpringK * c.X - SpringC * c.V;
                    c.V += force * dt / 4; c.X += c.V * dt / 4;
                }
                // Settles within half a pixel and under 10 px/s, then snaps to exactly 0.
                if (Math.Abs(c.X) < .5 && Math.Abs(c.V) < 10) { c.X = 0; c.V = 0; c.Physics = 0; }
                else busy = true;
            }
            else if (c.Physics == 2)                 // flung — accelerate off screen
            {
                double away = Math.Max(c.Root.ActualWidth, 200) * 1.1;
                c.Flight += FlightAccel * dt;
                c.X += c.Direction * c.Flight * dt;
                // continue skips the FadeLeft pass for a card that is already gone.
                if (Math.Abs(c.X) >= away) { c.X = c.Direction * away; c.Physics = 0; Remove(c, report: true); continue; }
                busy = true;
            }

            if (c.FadeLeft >= 0)
            {
                c.FadeLeft -= dt;
                if (c.FadeLeft <= 0) Remove(c, report: true); else busy = true;
            }
        }
        Apply();
        // The loop keeps running through a drag even when nothing animates.
        if (!busy && _drag is null) { _ticking = false; CompositionTarget.Rendering -= OnFrame; }
    }

    private void Remove(Card c, bool report)
    {
        _cards.Remove(c);
        _list.Children.Remove(c.Root);
        if (report) Dismissed?.Invoke(c.Item);
        // The pin is dropped once empty, so the next notification arrives folded.
        if (_cards.Count == 0) _pinned = false;
        Relayout(true);
    }

    // ── interaction ──────────────────────────────────────────────────────

    private void Dismiss(Card c, int direction, double velocity)
    {
        // A second Dismiss on a leaving card does nothing.
        if (c.Leaving) return;
        c.Leaving = true;
        Fade(c.Close, 0);
        // Reduced motion fades over ExitSeconds instead of flying.
        if (Motion.Reduced) c.FadeLeft = ExitSeconds;
        else { c.Physics = 2; c.Direction = direction; c.Flight = Math.Max(Math.Abs(velocity) * 1000, FlightMin); }
        Relayout(true);
    }

    private void Down(Card c, MouseButtonEventArgs e)
    {
        // Only a swipe holds the capture; any other drag still set lost its Up outside the card.
        if (_drag is { Axis: 'x' } || c.Leaving) return;
        var live = _cards.Where(k => !k.Leaving).ToList();
        // When folded, only the front card takes presses.
        if (!Expanded && live.IndexOf(c) > 0) return;           // hidden cards swallow presses
        _swallowClick = false;
        c.Physics = 0;
        // Axis ' ' is undecided until movement passes AxisLock.
        _drag = (c, e.GetPosition(this), c.X, ' ', []);
    }

    private void MoveDrag(Card c, MouseEventArgs e)
    {
        if (_drag is not { } d || !ReferenceEquals(d.Card, c)) return;
        // A button released outside the card counts as an Up with no event, which never opens the
        // item.
        if (e.LeftButton != MouseButtonState.Pressed) { Up(c, null); return; }

        var p = e.GetPosition(this);
        double dx = p.X - d.Origin.X, dy = p.Y - d.Origin.Y;
        if (d.Axis == ' ')
        {
            if (Math.Abs(dx) < AxisLock && Math.Abs(dy) < AxisLock) return;
            d.Axis = Math.Abs(dx) > Math.Abs(dy) ? 'x' : 'y';
            // d is a copy of the nullable tuple, so Axis has to be written back; Samples is a
            // shared list and needs no write-back.
            _drag = d;
            // Only a horizontal drag captures the mouse, so the swipe survives the pointer leaving
            // the card.
            if (d.Axis == 'x') { c.Root.CaptureMouse(); Start(); }
        }
        if (d.Axis != 'x') return;

        c.X = d.X0 + dx;                                        // 1:1
        d.Samples.Add((e.Timestamp, c.X));
        // The sample history is capped at 12 entries.
        if (d.Samples.Count > 12) d.Samples.RemoveAt(0);
        Apply();
    }

    private void Up(Card c, MouseButtonEventArgs? e)
    {
        if (_drag is not { } d || !ReferenceEquals(d.Card, c)) return;
        if (d.Axis == 'x') { Release(c); return; }
        _drag = null;
        if (d.Axis == 'y' || e is null) return;                 // resting, not clicking

        // A click on a folded stack unfolds and pins it instead of opening; a lone card opens.
        if (!Expanded && Count > 1) { _pinned = true; Relayout(); return; }
        if (_swallowClick) return;
        // The card is dismissed before Open runs; Open's exceptions are logged and not rethrown.
        Dismiss(c, 1, 0);
        try { c.Item.Open?.Invoke(); } catch (Exception x) { Log.Write("notification stack: open: " + x.Message); }
    }

    private void Release(Card c)
    {
        if (_drag is not { } d || !ReferenceEquals(d.Card, c)) return;
        _drag = null;
        if (c.Root.IsMouseCaptured) c.Root.ReleaseMouseCapture();
        _swallowClick = true;

        double v = Velocity(d.Samples);
        // A fling must beat 0.11 px/ms and point the same way as the offset.
        bool flung = Math.Abs(v) > DismissVelocity && Math.Sign(v) == Math.Sign(c.X);
        if (Math.Abs(c.X) < DismissDistance && !flung)
        {
            // px/ms to px/s for the spring.
            c.V = v * 1000;
            if (Motion.Reduced) { c.X = 0; c.V = 0; } else c.Physics = 1;
            Start();
            return;
        }
        // The offset sign decides the direction; velocity decides only when the offset is exactly
        // 0.
        int direction = (c.X == 0 ? v : c.X) > 0 ? 1 : -1;
        // Velocity carries into the flight only if it points the way the card leaves.
        Dismiss(c, direction, Math.Sign(v) == direction ? v : 0);
    }

    private static double Velocity(List<(int T, double X)> s)
    {
        if (s.Count == 0) return 0;
        var last = s[^1];
        var from = last;
        // Averages over the last 80 ms of timestamps. Samples (100, 0) and (140, 20) give 0.5
        // px/ms.
        for (int i = s.Count - 1; i >= 0 && last.T - s[i].T <= 80; i--) from = s[i];
        int dt = last.T - from.T;
        return dt > 0 ? (last.X - from.X) / dt : 0;
    }

    /// <summary>Row heights, expanded flag and per-card transforms, by value.</summary>
    internal (double Height, bool Expanded, (double Y, double S, double O, double X, bool Leaving)[] Cards) TestState =>
        (_list.Height, Expanded, [.. _cards.Select(c => (c.Y.Now, c.S.Now, c.Root.Opacity, c.X, c.Leaving))]);

    internal void TestHover(bool on) { _hovered = on; Relayout(); }

    internal (FrameworkElement Close, FrameworkElement Face)? TestCard(int index)
        => _cards.Where(k => !k.Leaving).ElementAtOrDefault(index) is { } c ? (c.Close, c.Face) : null;

    internal void TestClose(int index) => Dismiss(_cards.Where(k => !k.Leaving).ElementAt(index), 1, 0);

    internal void TestSwipe(int index, double dx, double velocityPxPerMs)
    {
        var c = _cards.Where(k => !k.Leaving).ElementAt(index);
        c.X = dx;
        int now = Environment.TickCount;
        // Two samples 40 ms apart make Velocity return velocityPxPerMs: dx 50 at 0.2 gives
        // (now−40, 42) and (now, 50).
        _drag = (c, default, 0, 'x', [(now - 40, dx - velocityPxPerMs * 40), (now, dx)]);
        Release(c);
    }
}
