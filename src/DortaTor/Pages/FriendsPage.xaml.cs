/*
 * Shows the user's watch list of friend nicks, marks each one online or offline depending on
 * whether it appears on a live server, and lets the user add, remove and join friends. The page
 * listens for the live monitor's server updates only while it is loaded. Every change funnels into
 * Reload, which rebuilds Friends from the saved config and the monitor's current server list: page
 * load, manual refresh, add, remove, and monitor updates passed to the UI thread. Status messages
 * go to a text block that collapses when its text is empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DortaTor.Contracts;
using DortaTor.Models;
using DortaTor.Services;

namespace DortaTor.Pages;

public sealed partial class FriendsPage : Page, IRefreshablePage
{
    public ObservableCollection<FriendStatusEntry> Friends { get; } = new();

    public FriendsPage()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Paired with the removal in OnUnloaded, so the handler is attached only while the page is
        // loaded.
        AppServices.LiveMonitor.ServersUpdated += OnServersUpdated;
        Reload();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        AppServices.LiveMonitor.ServersUpdated -= OnServersUpdated;
    }

    public async Task RefreshPageAsync()
    {
        await AppServices.LiveMonitor.RefreshNowAsync();
        Reload();
    }

    private void OnAddClicked(object sender, RoutedEventArgs e)
    {
        var nick = FriendNameBox.Text.Trim();
        if (!AppServices.Config.AddFriend(nick))
        {
            // AddFriend returning false covers both a blank nick and a duplicate, so the message
            // is chosen by checking the nick for blank again.
            SetStatus(string.IsNullOrWhiteSpace(nick) ? "Enter a nick first." : "That nick is already on your watch list.");
            return;
        }

        FriendNameBox.Text = string.Empty;
        Reload();
        SetStatus($"{nick} added to the watch list.");
        // The refresh is started without awaiting, so the click handler returns at once. The new
        // row shows offline until a later monitor update triggers Reload.
        _ = AppServices.LiveMonitor.RefreshNowAsync();
    }

    private void OnRemoveClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not FriendStatusEntry entry)
            return;

        if (!AppServices.Config.RemoveFriend(entry.Nick))
            return;

        Reload();
        SetStatus($"{entry.Nick} removed.");
    }

    private void OnServersUpdated(object? sender, LiveServersUpdatedEventArgs e)
    {
        // Reload touches bound UI state, so it is queued onto the page's dispatcher rather than
        // run on whatever thread raised the event.
        DispatcherQueue.TryEnqueue(Reload);
    }

    private void Reload()
    {
        var config = AppServices.Config.Load();
        var servers = AppServices.LiveMonitor.CurrentServers;
        var rows = new List<FriendStatusEntry>();

        foreach (var friend in config.Friends.OrderBy(item => item.Nick, StringComparer.OrdinalIgnoreCase))
        {
            var (server, player) = FindFriendServer(servers, friend.Nick);
            rows.Add(new FriendStatusEntry
            {
                Nick = friend.Nick,
                IsOnline = player is not null,
                ServerName = server?.Hostname ?? string.Empty,
                Map = server?.DisplayMap ?? string.Empty,
                Ip = server?.Ip ?? string.Empty,
                Port = server?.Port ?? string.Empty
            });
        }

        Friends.Clear();
        // Online friends come first, and each group is sorted by nick ignoring case; for example,
        // online "zed" comes before offline "Amy".
        foreach (var entry in rows.OrderByDescending(e => e.IsOnline).ThenBy(e => e.Nick, StringComparer.OrdinalIgnoreCase))
            Friends.Add(entry);

        // Clears the status when it is blank or mentions "friend" or "notifications". Other
        // messages, such as a join failure, survive a reload.
        if (string.IsNullOrWhiteSpace(StatusTextBlock.Text)
            || StatusTextBlock.Text.Contains("friend", StringComparison.OrdinalIgnoreCase)
            || StatusTextBlock.Text.Contains("notifications", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus(string.Empty);
        }
    }

    private void OnJoinClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not FriendStatusEntry entry)
            return;

        var config = AppServices.Config.Load();
        var result = AppServices.Launch.Launch(config, entry.Ip, entry.Port);
        SetStatus(result.Success ? $"Joining {entry.ServerName}..." : result.Message);
    }

    private void SetStatus(string text)
    {
        StatusTextBlock.Text = text;
        StatusTextBlock.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private static (LiveServer? Server, LivePlayer? Player) FindFriendServer(IReadOnlyList<LiveServer> servers, string friendNick)
    {
        foreach (var server in servers)
        {
            // Player names are trimmed before comparing, but the friend nick is compared as
            // stored. The first server with a match wins.
            var player = server.Players.FirstOrDefault(item =>
                string.Equals(item.Name.Trim(), friendNick, StringComparison.OrdinalIgnoreCase));
            if (player is not null)
                return (server, player);
        }

        return (null, null);
    }
}
