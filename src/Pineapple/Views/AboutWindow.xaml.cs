/*
 * Provides an about window that is hidden instead of closed, so App can reuse one instance. It can
 * be dragged by its header, dismissed with the close button or Enter, and opens links through the
 * shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace Pineapple.Views;

/// <summary>About window. It stays alive between openings, just hidden.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Hide instead of closing so the window is reused next time.
        e.Cancel = true;
        Hide();
        // e.Cancel is still true when passed to the base, so the close stays cancelled.
        base.OnClosing(e);
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove needs the mouse button to be held down.
            DragMove();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Hide();

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Hide();
            e.Handled = true;
        }
    }

    private void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the address to the shell's default handler. Setting Handled stops
        // the hyperlink from navigating by itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
