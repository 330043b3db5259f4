/*
 * Shows a short-lived, clickable notice beside an island rectangle given in device pixels. It goes
 * on the right when it fits inside that screen's working area and on the left otherwise. Show
 * fills in the badge, title and text, places the window, fades it in, and scales the pill outward
 * from the island edge. It also starts the dismissal timer. The timer, hover, click and Hide paths
 * all share the _shown flag, which decides whether a finished fade-out may actually hide the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>Compact peek capsule that extends from the island on the side with free room: a rounded pill
/// riding at the collapsed island's edge level, with its own soft shadow. Clicking it runs the notice's
/// action.</summary>
public sealed class SideToast : Window
{
    private readonly Border _pill;
    private readonly Border _badge = new() { Width = 32, Height = 32, CornerRadius = new(16) };
    private readonly TextBlock _glyph = new() { FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _text = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
    private Action? _action;
    /// <summary>
    /// Starts at 0.7 so the first appearance grows into full size. Show replaces this with its own
    /// animation each time.
    /// </summary>
    private readonly ScaleTransform _scale = new(0.7, 0.7);
    /// <summary>
    /// Auto-dismiss timer. Show arms it with the caller's duration, and a mouse leave re-arms it at
    /// 1500 ms.
    /// </summary>
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// True from Show until Hide. A fade-out's Completed handler checks it so that a Show arriving
    /// mid-fade keeps the window visible.
    /// </summary>
    private bool _shown;

    private bool _hideFromCapture;
    public bool HideFromCapture
    {
        get => _hideFromCapture;
        set
        {
            _hideFromCapture = value;
            // The handle is zero until the window is first shown. In that case the value is only
            // stored, and SourceInitialized applies it later.
            var h = new WindowInteropHelper(this).Handle;
            if (h != IntPtr.Zero) Native.SetWindowDisplayAffinity(h, value ? Native.WDA_EXCLUDEFROMCAPTURE : Native.WDA_NONE);
        }
    }

    public SideToast()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Opacity = 0;

        _badge.Child = _glyph;
        _title.SetResourceReference(TextBlock.ForegroundProperty, "Fg");
        _text.SetResourceReference(TextBlock.ForegroundProperty, "Fg2");
        var col = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MaxWidth = 280 };
        col.Children.Add(_title);
        col.Children.Add(_text);
        var row = new DockPanel { Children = { _badge, col } };
        DockPanel.SetDock(_badge, Dock.Left);

        _pill = new Border
        {
            CornerRadius = new(24), Padding = new(6, 6, 16, 6), BorderThickness = new(1),
            Child = row, Margin = new(8), Cursor = Cursors.Hand,
            RenderTransformOrigin = new(0, 0.5), RenderTransform = _scale,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.45, Color = Colors.Black }
        };
        _pill.SetResourceReference(Border.BackgroundProperty, "IslandBg");
        _pill.SetResourceReference(Border.BorderBrushProperty, "GlassRim");
        Content = _pill;

        // The timer never hides the toast while the pointer is over it. Leaving the window
        // restarts a 1500 ms countdown instead.
        _timer.Tick += (_, _) => { _timer.Stop(); if (!IsMouseOver) Hide(true); };
        MouseEnter += (_, _) => _timer.Stop();
        MouseLeave += (_, _) => { if (_shown) { _timer.Interval = TimeSpan.FromMilliseconds(1500); _timer.Start(); } };
        // The action is taken and cleared before hiding, so a second click cannot run it again. A
        // throwing action is logged rather than propagated.
        MouseLeftButtonUp += (_, _) => { var a = _action; _action = null; Hide(true); try { a?.Invoke(); } catch (Exception ex) { Log.Write($"side notice: {ex.GetType().Name}: {ex.Message}"); } };
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            // Adds no-activate and tool-window styles so clicking the toast does not take focus
            // and the toast stays out of Alt+Tab.
            Native.SetWindowLong(h, Native.GWL_EXSTYLE, Native.GetWindowLong(h, Native.GWL_EXSTYLE) | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
            if (_hideFromCapture) Native.SetWindowDisplayAffinity(h, Native.WDA_EXCLUDEFROMCAPTURE);
        };
    }

    public void Show(Rect island, string glyph, System.Windows.Media.Brush? badge, string title, string? text, Action? onClick, int ms)
    {
        _glyph.Text = glyph;
        // Glyphs whose first character lies in the Unicode Private Use Area (U+E000–U+F8FF) are
        // drawn with the icon font. Other glyphs fall back to the inherited font.
        if (glyph.Length > 0 && glyph[0] >= 0xE000 && glyph[0] <= 0xF8FF) _glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        else _glyph.ClearValue(TextBlock.FontFamilyProperty);
        if (badge is not null) { _badge.Background = badge; _glyph.Foreground = Brushes.White; }
        else { _badge.SetResourceReference(Border.BackgroundProperty, "ChipBg"); _glyph.SetResourceReference(TextBlock.ForegroundProperty, "Fg"); }
        _title.Text = title;
        _text.Text = text ?? "";
        _text.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        _action = onClick;

        // Before its first show, the window opens far off-screen so UpdateLayout can measure its
        // real width without a visible flash.
        if (!IsVisible) { Left = -10000; Top = -10000; Show(); }
        UpdateLayout();
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var screen = System.Windows.Forms.Screen.FromRectangle(new System.Drawing.Rectangle((int)island.X, (int)island.Y, (int)Math.Max(1, island.Width), (int)Math.Max(1, island.Height))).WorkingArea;
        double w = ActualWidth * dpi.DpiScaleX;
        const double gap = 2;
        // Example: with island.Right at 1000, gap 2 and width 200, the toast needs 1202 ≤
        // screen.Right to go right at x = 1002. Otherwise it goes left, at island.Left − 202.
        bool right = island.Right + gap + w <= screen.Right;
        double x = right ? island.Right + gap : island.Left - gap - w;
        // grow away from the island edge: animate from the edge, not the window's left
        _pill.RenderTransformOrigin = new(right ? 0.0 : 1.0, 0.5);
        try
        {
            // x is in device pixels, while Left is in device-independent units. At 1.5 scale, x =
            // 1002 gives Left = 668. The left edge is clamped to the screen.
            Left = Math.Max(screen.Left, x) / dpi.DpiScaleX;
            // Subtracting the pill's margin aligns the pill itself, not the window frame, just
            // below the island's top edge.
            Top = island.Top / dpi.DpiScaleY - _pill.Margin.Top + 2;
        }
        catch { Hide(false); return; }

        bool already = _shown;
        _shown = true;
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, Motion.D(180)));
        // A toast that is already showing pops from 1.06 down to 1. A fresh one grows from 0.7.
        var grow = new DoubleAnimation(already ? 1.06 : 0.7, 1, Motion.D(380))
            { EasingFunction = new BackEase { Amplitude = 0.45, EasingMode = EasingMode.EaseOut } };
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        _timer.Stop();
        _timer.Interval = TimeSpan.FromMilliseconds(ms);
        _timer.Start();
    }

    public void Hide(bool animate)
    {
        if (!_shown) return;
        _shown = false;
        _timer.Stop();
        // Hide(false), or reduced motion, still runs a 1 ms fade so the same Completed path hides
        // the window.
        var anim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(animate && !Motion.Reduced ? 160 : 1));
        anim.Completed += (_, _) => { if (!_shown) base.Hide(); };
        BeginAnimation(OpacityProperty, anim);
    }

    internal (bool shown, double left, double top, string title) TestState => (_shown, Left, Top, _title.Text);
}
