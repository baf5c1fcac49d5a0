using Brasatro.Gui;
using Brasatro.Tests.Imaging;

namespace Brasatro.Tests.Gui;

public sealed class UpdateTests
{
    [Fact]
    public async Task Without_a_feed_or_an_install_nothing_is_staged()
    {
        var unfed = new AppUpdater("  ");
        Assert.Null(await unfed.StageUpdateAsync());
        unfed.ApplyAtExit();

        // A feed that exists, but this copy was not installed by Velopack.
        using var scratch = new ScratchFolder();
        var uninstalled = new AppUpdater(scratch.Path);
        Assert.Null(await uninstalled.StageUpdateAsync());
        uninstalled.ApplyAtExit();
    }
}
