using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Brasatro.Gui;
using Brasatro.Tests.Gui;
using Brasatro.Tests.Imaging;

[assembly: AvaloniaTestApplication(typeof(ViewTestApp))]

namespace Brasatro.Tests.Gui;

/// <summary>
/// The program's own App (its dock theme and brushes) on Avalonia's headless platform, drawing with Skia
/// as the program does, so the render tests share its one platform.
/// </summary>
public static class ViewTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>
/// A MainView in a headless window, its settings (the recent rolls among them) kept in a folder of the
/// test's own; rolls are opened as the operator reopens one, from the Recent rolls button.
/// </summary>
public sealed class ViewTests : IDisposable
{
    readonly ScratchFolder _scratch = new();
    readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ViewTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_scratch.Path, "config"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        _scratch.Dispose();
    }

    [AvaloniaFact]
    public async Task Recent_rolls_reopen_a_roll_and_show_why_one_will_not_open()
    {
        var good = Path.Combine(_scratch.Path, "good");
        SyntheticNegatives.WriteRoll(good, 2);
        var bad = Directory.CreateDirectory(Path.Combine(_scratch.Path, "bad")).FullName;
        File.WriteAllText(Path.Combine(bad, "frame_01.tif"), "not a tiff");
        RecentRolls.Empty.Remembered(new("good", good, "")).Remembered(new("bad", bad, "")).Save(RecentRolls.DefaultPath);

        var (_, view) = Show();
        Assert.True(Named<Button>(view, "RecentRollsButton").IsVisible);

        OpenRecent(view, 0);
        await Until(() => Named<TextBlock>(view, "ErrorText").IsVisible);
        Assert.Contains("could not open bad", Named<TextBlock>(view, "ErrorText").Text);
        Assert.False(Named<StackPanel>(view, "RollPanel").IsVisible);

        OpenRecent(view, 1);
        await UntilFrame(view, 1, 2);
        Assert.False(Named<TextBlock>(view, "ErrorText").IsVisible);
        Assert.Equal(2, Named<StackPanel>(view, "ContactCellPanel").Children.Count);
        // The roll just opened leads the list, on disk and on the button.
        Assert.Equal([good, bad], RecentRolls.Load(RecentRolls.DefaultPath).Rolls.Select(roll => roll.Path));
        Assert.Equal("good", Items(view)[0].Header);
    }

    [AvaloniaFact]
    public async Task Browse_and_judge_an_open_roll()
    {
        var folder = Path.Combine(_scratch.Path, "roll");
        SyntheticNegatives.WriteRoll(folder, 3);
        RecentRolls.Empty.Remembered(new("roll", folder, "")).Save(RecentRolls.DefaultPath);
        var (window, view) = Show();
        OpenRecent(view, 0);
        await UntilFrame(view, 1, 3);

        window.KeyPress(Key.Right, RawInputModifiers.Control, PhysicalKey.ArrowRight, null);
        await UntilFrame(view, 2, 3);

        var verdicts = Named<TextBlock>(view, "VerdictText");
        window.KeyPress(Key.P, RawInputModifiers.None, PhysicalKey.P, "p");
        Assert.Equal("1 picked, 0 rejected", verdicts.Text);
        window.KeyPress(Key.P, RawInputModifiers.None, PhysicalKey.P, "p");
        Assert.Equal("0 picked, 0 rejected", verdicts.Text);
        window.KeyPress(Key.X, RawInputModifiers.None, PhysicalKey.X, "x");
        Assert.Equal("0 picked, 1 rejected", verdicts.Text);

        // A click on the last cell jumps there; a step past the end stays.
        var cell = (Control)Named<StackPanel>(view, "ContactCellPanel").Children[2];
        var middle = cell.TranslatePoint(new Point(cell.Bounds.Width / 2, cell.Bounds.Height / 2), window)!.Value;
        window.MouseDown(middle, MouseButton.Left);
        window.MouseUp(middle, MouseButton.Left);
        await UntilFrame(view, 3, 3);
        window.KeyPress(Key.Right, RawInputModifiers.Control, PhysicalKey.ArrowRight, null);
        await UntilFrame(view, 3, 3);
    }

    static (Window, MainView) Show()
    {
        var view = new MainView();
        var window = new Window { Width = 1100, Height = 750, Content = view };
        window.Show();
        return (window, view);
    }

    static T Named<T>(MainView view, string name) where T : Control => view.FindControl<T>(name)!;

    static MenuItem[] Items(MainView view) =>
        ((MenuFlyout)Named<Button>(view, "RecentRollsButton").Flyout!).Items.Cast<MenuItem>().ToArray();

    static void OpenRecent(MainView view, int index) =>
        Items(view)[index].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>Waits until frame <paramref name="frame"/> is shown and the dials are handed back.</summary>
    static Task UntilFrame(MainView view, int frame, int frames) => Until(() =>
        Named<TextBlock>(view, "RollPositionText").Text == $"frame {frame} / {frames}"
        && Named<Slider>(view, "ExposureSlider").IsEnabled);

    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 1500 && !done(); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }
}
