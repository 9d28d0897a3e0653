/*
 * Lists the players currently on live servers, one entry per named player, and narrows that list
 * by the shared game filter and a name search. RefreshPageAsync loads the servers, rebuilds
 * _allPlayers from their rosters, then calls ApplyFilter, which copies the matching subset into
 * the bound Players collection. Filter-change events and typing in the search box rerun only
 * ApplyFilter, not the load. The join and add-friend buttons find their entry through the clicked
 * element's Tag; joining splits the entry's address into host and port and hands both to the
 * launcher along with the saved config.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DortaTor.Contracts;
using DortaTor.Models;
using DortaTor.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace DortaTor.Pages
{
    public sealed partial class OnlinePlayersPage : Page, IRefreshablePage
    {
        private readonly LauncherConfigService _configService = new();
        /// <summary>
        /// Taken from the static Instance rather than created per page, so this page's handler
        /// stays attached to it until OnUnloaded detaches it.
        /// </summary>
        private readonly GameFilterService _filterService = GameFilterService.Instance;
        private readonly LiveServerService _serverService = new();

        /// <summary>
        /// The full unfiltered list; ApplyFilter only reads it, so its count is the total shown in
        /// the "X of Y" status.
        /// </summary>
        private List<OnlinePlayerEntry> _allPlayers = new();
        /// <summary>
        /// Set on the first load; until then, search text changes are ignored.
        /// </summary>
        private bool _loaded;

        public ObservableCollection<OnlinePlayerEntry> Players { get; } = new();

        public OnlinePlayersPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // OnUnloaded removes this handler, so each load adds it again.
            _filterService.FiltersChanged += OnFiltersChanged;

            // Returning to the page after an unload keeps the earlier data; only a direct
            // RefreshPageAsync call reloads it.
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            await RefreshPageAsync();
        }

        public async Task RefreshPageAsync()
        {
            // While the ring is visible, ApplyFilter leaves the status text alone, so the
            // ApplyFilter call inside the try writes no count.
            LoadingRing.Visibility = Visibility.Visible;
            SetStatus(string.Empty);

            try
            {
                var servers = await _serverService.LoadW3dOnlyAsync();
                _allPlayers = BuildPlayerEntries(servers);
                ApplyFilter();
            }
            catch
            {
                // Any failure empties both lists, so rows from an earlier load are not shown next
                // to the error.
                _allPlayers.Clear();
                Players.Clear();
                SetStatus("Failed to load online players.");
            }
            finally
            {
                LoadingRing.Visibility = Visibility.Collapsed;
            }
        }

        private static List<OnlinePlayerEntry> BuildPlayerEntries(IReadOnlyList<LiveServer> servers)
        {
            var list = new List<OnlinePlayerEntry>();

            foreach (var server in servers)
            {
                foreach (var player in server.Players)
                {
                    // Players with a blank name are dropped, so a server with only unnamed players
                    // adds no entries.
                    if (string.IsNullOrWhiteSpace(player.Name))
                    {
                        continue;
                    }

                    // An address of "listing only" becomes empty, which makes JoinButton_Click
                    // report that there is no joinable address.
                    list.Add(new OnlinePlayerEntry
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
                        Notes = server.PlayersText,
                        Score = player.Score,
                        Kills = player.Kills,
                        Deaths = player.Deaths,
                        Ping = player.Ping,
                        Time = player.Time
                    });
                }
            }

            // Sorts case-insensitively by name, then by server name; for example, "alice" on
            // server "B" and "Alice" on server "A" tie on name, so the "A" entry comes first.
            return [.. list.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.ServerName, StringComparer.OrdinalIgnoreCase)];
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _filterService.FiltersChanged -= OnFiltersChanged;
        }

        private void OnFiltersChanged(object? sender, EventArgs e)
        {
            // Queues ApplyFilter on the page's dispatcher rather than running it inline, so
            // Players and the controls are updated on the UI thread.
            DispatcherQueue.TryEnqueue(ApplyFilter);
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
            var search = SearchTextBox.Text?.Trim() ?? string.Empty;

            var filtered = _allPlayers.Where(player =>
                _filterService.Matches(player.Game) &&
                MatchesSearch(player, search)).ToList();

            // Players is get-only and bound, so it is cleared and refilled in place rather than
            // replaced.
            Players.Clear();
            foreach (var item in filtered)
            {
                Players.Add(item);
            }

            if (LoadingRing.Visibility != Visibility.Visible)
            {
                // With 10 loaded and 3 matching the search "bo", this shows "3 of 10 online
                // player(s)"; with no search it shows only the matching count, which the game
                // filter alone may already have reduced.
                SetStatus(string.IsNullOrWhiteSpace(search)
                    ? $"{Players.Count} online player(s)"
                    : $"{Players.Count} of {_allPlayers.Count} online player(s)");
            }
        }

        private void PlayerExpander_Expanding(Expander sender, ExpanderExpandingEventArgs args)
        {
            if (sender.Tag is not OnlinePlayerEntry player)
            {
                return;
            }

            // Collapses every other entry so at most one stays expanded.
            foreach (var item in Players)
            {
                if (!ReferenceEquals(item, player))
                {
                    item.IsExpanded = false;
                }
            }

            player.IsExpanded = true;
        }

        private void PlayerExpander_Collapsed(Expander sender, ExpanderCollapsedEventArgs args)
        {
            if (sender.Tag is OnlinePlayerEntry player)
            {
                player.IsExpanded = false;
            }
        }

        private void JoinButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element ||
                element.Tag is not OnlinePlayerEntry player)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(player.Address))
            {
                SetStatus("That player does not have a joinable server address right now.");
                return;
            }

            // Splits at the first colon only: "host:4848" gives "host" and "4848", while "host:"
            // leaves an empty port and fails the check below.
            var parts = player.Address.Split(':', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
            {
                SetStatus("That player's server address is incomplete.");
                return;
            }

            var config = _configService.Load();
            // On failure, the launcher's own message is shown in place of the joining text.
            var result = AppServices.Launch.Launch(config, parts[0], parts[1]);
            SetStatus(result.Success
                ? $"Joining {player.ServerName}..."
                : result.Message);
        }

        private void AddFriendButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element ||
                element.Tag is not OnlinePlayerEntry player)
            {
                return;
            }

            _configService.AddFriend(player.Name);
            SetStatus($"{player.Name} added to friends.");
        }

        private void SetStatus(string text)
        {
            StatusTextBlock.Text = text;
            // An empty or whitespace message hides the status block entirely.
            StatusTextBlock.Visibility = string.IsNullOrWhiteSpace(text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private static bool MatchesSearch(OnlinePlayerEntry player, string search)
        {
            if (string.IsNullOrWhiteSpace(search))
            {
                return true;
            }

            // Matches a substring of the name only, ignoring case, so "bo" matches "Bob" and
            // "Jimbo".
            return player.Name.Contains(search, StringComparison.OrdinalIgnoreCase);
        }
    }
}
