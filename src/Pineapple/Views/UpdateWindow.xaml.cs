/*
 * Hosts the update dialog; pressing on its header drags the window, but only while the button is
 * down.
 */
using System.Windows;
using System.Windows.Input;

namespace Pineapple.Views;

public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
