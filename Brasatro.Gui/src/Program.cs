using Avalonia;
using Velopack;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Brasatro.Tests")]

namespace Brasatro.Gui;

public static class Program
{
    /// <summary>
    /// Velopack runs first: an install, update or uninstall hook it is started for ends the
    /// process there, before any window opens.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>The app as the desktop starts it; also what the designer and headless runs configure.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
