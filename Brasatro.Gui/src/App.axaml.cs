namespace Brasatro.Gui;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
    public override void OnFrameworkInitializationCompleted()
    {
        // Desktop is checked first; when neither lifetime is present, no window or view is
        // created.
        if ((ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime) is {} c)
        {
            c.MainWindow = new MainWindow();
        }
        else if ((ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime) is {} s)
        {
            s.MainView = new MainView();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
