using System.Windows;
using System.Windows.Input;
using Pineapple.ViewModels;

namespace Pineapple.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        // Status info updates only while this window is visible.
        IsVisibleChanged += (_, _) =>
            (DataContext as MainViewModel)?.SetStatusUpdates(IsVisible);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Hide instead of closing so the window is reused next time.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Hide();

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter hides like the close button and is handled so controls inside do not also act on
        // it.
        if (e.Key == Key.Enter)
        {
            Hide();
            e.Handled = true;
        }
    }
}
