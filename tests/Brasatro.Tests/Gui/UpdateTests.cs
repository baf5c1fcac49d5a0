using Brasatro.Gui;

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
        var uninstalled = new AppUpdater(Directory.CreateTempSubdirectory("brasatro-feed").FullName);
        Assert.Null(await uninstalled.StageUpdateAsync());
        uninstalled.ApplyAtExit();
    }
}
