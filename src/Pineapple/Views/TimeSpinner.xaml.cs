/*
 * Edits a time of day in an hh:mm text box with up/down stepping. Value is the two-way bound
 * source of truth, and SyncText redraws the text whenever Value changes. Commit parses typed text
 * back into Value and restores the last good text when the input is rejected. Step commits first,
 * then shifts hours or minutes depending on where the caret sits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Pineapple.Views;

public partial class TimeSpinner : UserControl
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), 
        typeof(TimeSpan),
        typeof(TimeSpinner),
        new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((TimeSpinner)d).SyncText())
    );

    /// <summary>
    /// Exact parsing accepts hour:minute or a bare hour, such as "9:5" or "14"; other shapes are
    /// rejected.
    /// </summary>
    private static readonly string[] AcceptedFormats = 
    [
        @"h\:m",
        "%h",
    ];

    public TimeSpan Value 
    { 
        get => (TimeSpan)GetValue(ValueProperty); 
        set => SetValue(ValueProperty, value);
    }

    public TimeSpinner()
    {
        InitializeComponent();
        SyncText();
    }

    private void SyncText()
    {
        string text = Value.ToString(@"hh\:mm");
        if (TimeText.Text != text)
        {
            TimeText.Text = text;
        }
    }

    private void Commit()
    {
        // A failed parse, or a result of a day or more, leaves Value unchanged, and the SyncText
        // call below overwrites the typed text with it.
        if (TimeSpan.TryParseExact(TimeText.Text.Trim(), AcceptedFormats, null, out var t) &&
            t < TimeSpan.FromDays(1))
        {
            Value = t;
        }

        SyncText();
    }

    private void Step(int direction)
    {
        Commit();
        // A caret within the first two characters (the hh part) steps hours; otherwise it steps
        // minutes.
        TimeSpan section = TimeText.CaretIndex <= 2 ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);
        // The added TicksPerDay before the second modulo wraps negatives. For example, 00:30 minus
        // 1h is -00:30, -30min % day + day gives 23:30.
        Value = TimeSpan.FromTicks(((Value + direction * section).Ticks % TimeSpan.TicksPerDay + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay);
        // Puts the caret back inside the stepped section, so repeated presses keep stepping the
        // same unit.
        TimeText.CaretIndex = section.Hours > 0 ? 1 : 4;
    }

    private void OnUpClick(object sender, RoutedEventArgs e) => Step(+1);
    private void OnDownClick(object sender, RoutedEventArgs e) => Step(-1);
    private void OnTextLostFocus(object sender, RoutedEventArgs e) => Commit();

    /// <summary>
    /// Handled keys stop the TextBox from also acting on Enter, Up or Down.
    /// </summary>
    private void OnTextKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
            {
                Commit();
                e.Handled = true;
                break;
            }
            case Key.Up:
            {
                Step(+1);
                e.Handled = true;
                break;
            }
            case Key.Down:
            {
                Step(-1);
                e.Handled = true;
                break;
            }
        }
    }
}
