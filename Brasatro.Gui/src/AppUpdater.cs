using Velopack;
using Velopack.Locators;

namespace Brasatro.Gui;

/// <summary>
/// Keeps an installed copy current through Velopack: <see cref="StageUpdateAsync"/> downloads a newer release from
/// the feed while the user works, and <see cref="ApplyAtExit"/> has it applied once the window closes. The feed is
/// a setting, the way the activation service's address is: <see cref="FeedOverrideVariable"/> when set, otherwise
/// <see cref="DefaultFeed"/>, where the empty string means no feed and no check. A copy Velopack did not install
/// checks nothing. Neither call throws: an update is never worth a failed session.
/// </summary>
public sealed class AppUpdater
{
    /// <summary>The feed this build checks; the empty string means none.</summary>
    public const string DefaultFeed = "";

    /// <summary>Override for <see cref="Feed"/>: a URL or folder holding Velopack releases.</summary>
    public const string FeedOverrideVariable = "BRASATRO_UPDATE_FEED";

    /// <summary>The feed this install checks: the override variable when set, otherwise <see cref="DefaultFeed"/>.</summary>
    public static string Feed { get; } = FeedFrom(Environment.GetEnvironmentVariable(FeedOverrideVariable));

    private readonly string _feed;
    private UpdateManager? _manager;
    private VelopackAsset? _staged;

    /// <summary>Checks this install's <see cref="Feed"/>.</summary>
    public AppUpdater() : this(Feed) { }

    /// <summary>Checks <paramref name="feed"/>; blank checks nothing.</summary>
    public AppUpdater(string feed) => _feed = FeedFrom(feed);

    internal static string FeedFrom(string? feed) => string.IsNullOrWhiteSpace(feed) ? DefaultFeed : feed.Trim();

    /// <summary>Downloads a release newer than this one and gives its version; null when there is none, no feed, no install, or the check failed.</summary>
    public async Task<string?> StageUpdateAsync()
    {
        // Without VelopackApp's start (Program.Main) there is no install to look at.
        if (_feed.Length == 0 || !VelopackLocator.IsCurrentSet) return null;
        try
        {
            var manager = new UpdateManager(_feed);
            if (!manager.IsInstalled) return null;
            if (await manager.CheckForUpdatesAsync() is not { } update) return null;
            await manager.DownloadUpdatesAsync(update);
            (_manager, _staged) = (manager, update.TargetFullRelease);
            return _staged.Version.ToString();
        }
        catch (Exception e)
        {
            Console.WriteLine("[Update] no update staged: " + e.Message);
            return null;
        }
    }

    /// <summary>Has the staged release applied once this process exits, without restarting it; nothing without one.</summary>
    public void ApplyAtExit()
    {
        if (_manager is null || _staged is null) return;
        try
        {
            _manager.WaitExitThenApplyUpdates(_staged, silent: true, restart: false);
        }
        catch (Exception e)
        {
            Console.WriteLine("[Update] the staged update was not applied: " + e.Message);
        }
    }
}
