/*
 * Loads live servers once, flattens their W3D rosters into a sorted player list, and keeps both as
 * unfiltered snapshots. Each search-box edit and each change from the shared game filter reruns
 * ApplyFilter, which refills the two bound result collections and the counts. Join buttons take
 * the bound item from the sender's Tag and pass an IP and port to the launcher. The filter
 * subscription lasts from Loaded to Unloaded, while data is fetched only on the first Loaded or an
 * explicit refresh.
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

public sealed partial class SearchPage : Page, IRefreshablePage
{
    /// <summary>
    /// Shared instance; the handler added in OnLoaded is removed in OnUnloaded so the service stops
    /// calling into a page that is off screen.
    /// </summary>
    private readonly GameFilterService _filterService = GameFilterService.Instance;
    private readonly LiveServerService _serverService = new();
    private readonly LauncherConfigService _configService = new();
    /// <summary>
    /// Until this is set, text edits are ignored, and after it later Loaded events skip the fetch.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Unfiltered snapshots replaced on each refresh; ApplyFilter only reads them.
    /// </summary>
    private List<LiveServer> _allServers = [];
    private List<OnlinePlayerEntry> _allPlayers = [];

    /// <summary>
    /// Cleared and refilled rather than replaced, so the XAML bindings keep the same collection
    /// instances.
    /// </summary>
    public ObservableCollection<LiveServer> ServerResults { get; } = [];
    public ObservableCollection<OnlinePlayerEntry> PlayerResults { get; } = [];

    public SearchPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // OnUnloaded removes this handler, so each load adds it again.
        _filterService.FiltersChanged += OnFiltersChanged;

        // Returning to the page keeps the earlier data; new data comes only from an explicit
        // RefreshPageAsync call.
        if (_loaded)
        {
            return;
        }

        // Set before awaiting, so a repeated Loaded during the fetch does not start a second one.
        _loaded = true;
        await RefreshPageAsync();
    }

    public async Task RefreshPageAsync()
    {
        StatusTextBlock.Text = "Loading search data...";

        try
        {
            LiveServerLoadResult result = await _serverService.LoadAsync();
            _allServers = result.Servers.ToList();
            _allPlayers = BuildPlayerEntries(_allServers);
            // Reapplies whatever search text is already typed to the new data.
            ApplyFilter();
            StatusTextBlock.Text = "Type to search servers and players.";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Failed to load search data: {ex.Message}";
            // On failure the page shows zero servers and players instead of stale results.
            _allServers.Clear();
            _allPlayers.Clear();
            ServerResults.Clear();
            PlayerResults.Clear();
            UpdateSummary();
        }
    }

    /// <summary>
    /// Only servers with HasW3dData contribute, and nameless players are skipped. Each entry copies
    /// its server's context, and the "listing only" address becomes empty so the player join button
    /// reports no joinable address. Sorting is by name, then server name, ignoring case.
    /// </summary>
    private static List<OnlinePlayerEntry> BuildPlayerEntries(IReadOnlyList<LiveServer> servers)
    {
        List<OnlinePlayerEntry> entries = [];

        foreach (LiveServer server in servers.Where(item => item.HasW3dData))
        {
            foreach (LivePlayer player in server.Players)
            {
                if (string.IsNullOrWhiteSpace(player.Name))
                {
                    continue;
                }

                entries.Add(new OnlinePlayerEntry
                {
                    Name = player.Name,
                    Game = server.Game,
                    Role = "Player",
                    ServerName = server.Hostname,
                    Channel = server.Channel,
                    Map = server.Map,
                    Team = player.Team,
                    Country = server.Country,
                    CountryCode = server.CountryCode,
                    Address = server.AddressText == "listing only" ? string.Empty : server.AddressText,
                    Source = "W3D roster",
                    FeedFlags = server.FeedFlagsText,
                    Notes = server.RosterPreviewText
                });
            }
        }

        return entries
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.ServerName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }

        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // A null Text becomes empty, and trimming makes "  field " search for "field".
        string search = SearchTextBox.Text?.Trim() ?? string.Empty;

        // A blank search hides the result panels instead of listing everything.
        if (string.IsNullOrWhiteSpace(search))
        {
            ServerResults.Clear();
            PlayerResults.Clear();
            ResultsScrollViewer.Visibility = Visibility.Collapsed;
            SummaryGrid.Visibility = Visibility.Collapsed;
            return;
        }

        // A server matches when its game passes the shared filter and the text appears, ignoring
        // case, in its hostname, channel, host user or display map.
        IEnumerable<LiveServer> filteredServers = _allServers.Where(server =>
            _filterService.Matches(server.Game) &&
            (server.Hostname.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             server.Channel.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             server.HostUser.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             server.DisplayMap.Contains(search, StringComparison.OrdinalIgnoreCase)));

        IEnumerable<OnlinePlayerEntry> filteredPlayers = _allPlayers.Where(player =>
            _filterService.Matches(player.Game) &&
            (player.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             player.ServerName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             player.Channel.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             player.MapText.Contains(search, StringComparison.OrdinalIgnoreCase)));

        // The Where queries are lazy and run in these loops, so they read the filter state as it
        // is now.
        ServerResults.Clear();
        foreach (LiveServer server in filteredServers)
        {
            ServerResults.Add(server);
        }

        PlayerResults.Clear();
        foreach (OnlinePlayerEntry player in filteredPlayers)
        {
            PlayerResults.Add(player);
        }

        ResultsScrollViewer.Visibility = Visibility.Visible;
        SummaryGrid.Visibility = Visibility.Visible;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        ServersSummaryTextBlock.Text = $"Servers: {ServerResults.Count}";
        PlayersSummaryTextBlock.Text = $"Players: {PlayerResults.Count}";
    }

    private void ServerJoinButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag carries the bound item; any other sender is ignored without a message.
        if ((sender as FrameworkElement)?.Tag is not LiveServer server)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(server.Ip) || string.IsNullOrWhiteSpace(server.Port))
        {
            StatusTextBlock.Text = "That server does not expose a joinable IP and port right now.";
            return;
        }

        // The config is loaded on each click, so the latest saved settings are used.
        LaunchResult result = AppServices.Launch.Launch(_configService.Load(), server.Ip, server.Port);
        StatusTextBlock.Text = result.Success ? $"Joining {server.Hostname}..." : result.Message;
    }

    private void PlayerJoinButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not OnlinePlayerEntry player)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(player.Address))
        {
            StatusTextBlock.Text = "That player does not have a joinable server address right now.";
            return;
        }

        string[] parts = player.Address.Split(':', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
        {
            StatusTextBlock.Text = "That player's server address is incomplete.";
            return;
        }

        LaunchResult result = AppServices.Launch.Launch(_configService.Load(), parts[0], parts[1]);
        StatusTextBlock.Text = result.Success ? $"Joining {player.ServerName}..." : result.Message;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _filterService.FiltersChanged -= OnFiltersChanged;
    }

    private void OnFiltersChanged(object? sender, EventArgs e)
    {
        // Queues ApplyFilter on this page's UI thread, since it touches controls and bound
        // collections.
        DispatcherQueue.TryEnqueue(ApplyFilter);
    }
}
