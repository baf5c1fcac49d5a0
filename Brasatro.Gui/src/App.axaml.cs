/*
 * Loads the application's XAML, then once the framework is ready sets the root UI by lifetime
 * type: a MainWindow on classic desktop, a MainView on single-view hosts.
 */
namespace Brasatro.Gui;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
    public override void OnFrameworkInitializationCompleted()
    {
        // A lifetime of any other kind gets no root UI from this method.
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
        else if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime singleView)
        {
            singleView.MainView = new MainView();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
