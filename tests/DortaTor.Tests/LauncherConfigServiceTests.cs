/*
 * Tests how LauncherConfigService persists settings through separate instances: a full config
 * round trip, the rules for adding and removing friends, and saving servers by address. xUnit
 * makes one instance per test, so the constructor saves an empty config before every test and each
 * test starts from the same stored state.
 */
using DortaTor.Models;
using DortaTor.Services;
using Xunit;

namespace DortaTor.Tests;

public sealed class LauncherConfigServiceTests
{
    public LauncherConfigServiceTests()
    {
        new LauncherConfigService().Save(new LauncherConfig());
    }

    [Fact]
    public void WhatOneInstanceSaves_AnotherLoads()
    {
        var config = new LauncherConfig
        {
            SavedServers = [new SavedServer { Name = "Field", Ip = "10.0.0.5", Port = "4848" }],
            Friends = [new FriendEntry { Nick = "Ann" }],
            FriendNotificationsEnabled = false,
            SavedServerFriendNotificationsEnabled = true,
            SavedServerMapNotificationsEnabled = true,
            SavedServerMapPatterns = ["Field", "Under"],
            DevLaunchCount = 3,
            DevStartNumber = 7,
            DevLaunchDelayMs = 250,
            DevUseMulti = true
        };
        // One instance saves and a fresh one loads, so every assertion below checks what went
        // through storage.
        new LauncherConfigService().Save(config);

        var loaded = new LauncherConfigService().Load();

        var saved = Assert.Single(loaded.SavedServers);
        Assert.Equal(("Field", "10.0.0.5", "4848"), (saved.Name, saved.Ip, saved.Port));
        Assert.Equal("Ann", Assert.Single(loaded.Friends).Nick);
        Assert.False(loaded.FriendNotificationsEnabled);
        Assert.True(loaded.SavedServerFriendNotificationsEnabled);
        Assert.True(loaded.SavedServerMapNotificationsEnabled);
        Assert.Equal(["Field", "Under"], loaded.SavedServerMapPatterns);
        Assert.Equal((3, 7, 250, true), (loaded.DevLaunchCount, loaded.DevStartNumber, loaded.DevLaunchDelayMs, loaded.DevUseMulti));
    }

    [Fact]
    public void AddFriend_RefusesBlankAndDuplicateNicks_RemoveFriendTakesOneOff()
    {
        var service = new LauncherConfigService();

        // The stored nick is trimmed, so " Ann " comes back as Ann in the list below.
        Assert.True(service.AddFriend(" Ann "));
        Assert.True(service.AddFriend("Bob"));
        Assert.False(service.AddFriend("   "));
        // Duplicates are found regardless of case, so aNN is refused once Ann is stored.
        Assert.False(service.AddFriend("aNN"));
        Assert.Equal(["Ann", "Bob"], service.Load().Friends.Select(friend => friend.Nick));

        // Removal also ignores case. A nick that is not in the list returns false and leaves the
        // list unchanged.
        Assert.True(service.RemoveFriend("ann"));
        Assert.False(service.RemoveFriend("Carl"));
        Assert.Equal("Bob", Assert.Single(service.Load().Friends).Nick);
    }

    [Fact]
    public void SaveServer_AddsOnceAnAddress()
    {
        var service = new LauncherConfigService();

        service.SaveServer("Field", "10.0.0.5", "4848");
        service.SaveServer("Walls", "10.0.0.6", "4848");
        // This uses the same address as the first save, so it renames that entry in place instead
        // of adding a third one. Field therefore stays ahead of Walls.
        service.SaveServer("Field renamed", "10.0.0.5", "4848");

        Assert.Equal(
            ["Field renamed 10.0.0.5:4848", "Walls 10.0.0.6:4848"],
            service.Load().SavedServers.Select(server => $"{server.Name} {server.Ip}:{server.Port}"));
    }
}
