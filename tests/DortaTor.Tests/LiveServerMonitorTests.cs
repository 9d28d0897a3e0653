/*
 * Tests the shared LiveServerMonitor against the listing served by ListingStandIn, and tests
 * LiveNoticeTracker directly. The monitor test checks that a requested refresh publishes its
 * servers through ServersUpdated, and that a failed refresh keeps the last list and time while
 * carrying the error. Each tracker test first primes the tracker with one Update. It then checks
 * that a condition which newly holds is announced once, is not announced again while it still
 * holds, and is never announced with its setting off after it has stopped holding.
 */
using DortaTor.Models;
using DortaTor.Services;
using Xunit;

namespace DortaTor.Tests;

public sealed class LiveServerMonitorTests
{
    [Fact]
    public async Task RefreshNowAsync_KeepsTheServers_AndAFailedRefreshKeepsTheLastList()
    {
        // An empty config has no friends and no saved servers, so the refreshes below raise no
        // tray notices.
        new LauncherConfigService().Save(new LauncherConfig());
        // AppServices.LiveMonitor is shared across the app, so the handler is removed in finally
        // to leave the monitor as it was found.
        var monitor = AppServices.LiveMonitor;
        var updates = new List<LiveServersUpdatedEventArgs>();
        EventHandler<LiveServersUpdatedEventArgs> handler = (_, e) => updates.Add(e);
        monitor.ServersUpdated += handler;
        try
        {
            ListingStandIn.Serve(("w3d.json", LiveServerServiceTests.W3dListing));
            await monitor.RefreshNowAsync();

            // The W3D listing holds three entries, but the one whose game is elsewhere is not
            // listed.
            Assert.Equal(["Big Field Server", "Red Alert Base"], monitor.CurrentServers.Select(server => server.Hostname));
            var loaded = Assert.Single(updates);
            Assert.Same(monitor.CurrentServers, loaded.Servers);
            Assert.False(loaded.Automatic);
            Assert.Null(loaded.Error);
            Assert.NotNull(loaded.LastUpdated);

            // With no files served, every path answers 404, so this refresh fails with
            // HttpRequestException.
            ListingStandIn.Serve();
            await monitor.RefreshNowAsync();

            var failed = updates[1];
            Assert.IsType<HttpRequestException>(failed.Error);
            // These are the same references as before, because a failed refresh leaves both the
            // list and LastUpdated untouched.
            Assert.Same(loaded.Servers, failed.Servers);
            Assert.Equal(loaded.LastUpdated, failed.LastUpdated);
            Assert.Same(loaded.Servers, monitor.CurrentServers);
        }
        finally
        {
            monitor.ServersUpdated -= handler;
        }
    }
}

public sealed class LiveNoticeTrackerTests
{
    /// <summary>
    /// xUnit makes a fresh instance for each test, so each test's tracker starts with no earlier
    /// refresh recorded.
    /// </summary>
    private readonly LiveNoticeTracker _tracker = new();

    private static LauncherConfig Config(bool friends = true, bool friendsOnSaved = true, bool maps = true) => new()
    {
        Friends = [new FriendEntry { Nick = "Ann" }],
        SavedServers = [new SavedServer { Name = "Saved Field", Ip = "10.0.0.5", Port = "4848" }],
        SavedServerMapPatterns = ["field"],
        FriendNotificationsEnabled = friends,
        SavedServerFriendNotificationsEnabled = friendsOnSaved,
        SavedServerMapNotificationsEnabled = maps
    };

    private static LiveServer Server(string ip, string map, params string[] players) => new()
    {
        Hostname = "Server " + ip,
        Ip = ip,
        Port = "4848",
        Map = map,
        Players = players.Select(name => new LivePlayer { Name = name }).ToArray()
    };

    [Fact]
    public void TheFirstRefresh_OnlyRecordsWhatHolds()
    {
        Assert.Empty(_tracker.Update(Config(), [Server("10.0.0.5", "C&C_Field.mix", "Ann")]));
        // The second call sees the same conditions as the first, so nothing is new and nothing is
        // announced.
        Assert.Empty(_tracker.Update(Config(), [Server("10.0.0.5", "C&C_Field.mix", "Ann")]));
    }

    [Fact]
    public void AFriendComingOnline_IsAnnouncedOnce_AndNotWithTheSettingOff()
    {
        // This primes the tracker with no servers, so Ann being online counts as new on the next
        // call.
        _tracker.Update(Config(), []);

        // The player name is trimmed and compared regardless of case, so " ann " counts as Ann,
        // and the notice uses the nick as saved.
        var notice = Assert.Single(_tracker.Update(Config(), [Server("10.0.0.9", "C&C_Walls", " ann ")]));
        Assert.Equal(new LiveNotice("Friend online", "Ann is playing on Server 10.0.0.9."), notice);
        // Ann is still online, now on another server. The key is per friend rather than per
        // server, so there is no new notice.
        Assert.Empty(_tracker.Update(Config(), [Server("10.0.0.8", "C&C_Walls", "Ann")]));

        // Ann goes offline here, so her return would be new, but the next call has the setting
        // off.
        _tracker.Update(Config(), []);
        Assert.Empty(_tracker.Update(Config(friends: false), [Server("10.0.0.9", "C&C_Walls", "Ann")]));
    }

    [Fact]
    public void AFriendJoiningASavedServer_IsAnnouncedOnce_AndNotWithTheSettingOff()
    {
        _tracker.Update(Config(), [Server("10.0.0.9", "C&C_Walls", "Ann")]);

        var notice = Assert.Single(_tracker.Update(Config(), [Server("10.0.0.5", "C&C_Walls", "Ann")]));
        Assert.Equal(new LiveNotice("Friend on a saved server", "Ann is playing on Saved Field."), notice);
        Assert.Empty(_tracker.Update(Config(), [Server("10.0.0.5", "C&C_Walls", "Ann")]));

        _tracker.Update(Config(), [Server("10.0.0.9", "C&C_Walls", "Ann")]);
        Assert.Empty(_tracker.Update(Config(friendsOnSaved: false), [Server("10.0.0.5", "C&C_Walls", "Ann")]));
    }

    [Fact]
    public void ASavedServerOnAMatchingMap_IsAnnouncedOnce_AndNotWithTheSettingOff()
    {
        _tracker.Update(Config(), [Server("10.0.0.5", "C&C_Walls")]);

        // Only the saved server counts; another one on the same map does not.
        var notice = Assert.Single(_tracker.Update(Config(), [Server("10.0.0.5", "C&C_Field.mix"), Server("10.0.0.6", "C&C_Field.mix")]));
        // The notice shows DisplayMap, which here is C&C_Field without the .mix ending.
        Assert.Equal(new LiveNotice("Map on a saved server", "Saved Field is now on C&C_Field."), notice);
        Assert.Empty(_tracker.Update(Config(), [Server("10.0.0.5", "C&C_Field.mix")]));

        // Moving back to another map makes the field match new again for the next call.
        _tracker.Update(Config(), [Server("10.0.0.5", "C&C_Walls")]);
        Assert.Empty(_tracker.Update(Config(maps: false), [Server("10.0.0.5", "C&C_Field.mix")]));
    }
}
