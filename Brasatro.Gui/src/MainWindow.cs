/*
 * Main window that awaits its view's asynchronous close when the window closes.
 */
using Avalonia.Controls;

namespace Brasatro.Gui;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Closed += async (_, _) => await View.CloseAsync();
    }
}
