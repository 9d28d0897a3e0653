using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DortaTor.Contracts;
using DortaTor.Models;
using DortaTor.Services;

namespace DortaTor.Pages
{
    public sealed partial class LiveServersPage : Page, IRefreshablePage
    {
        /// <summary>
        /// Set on the first load only. When MainWindow puts this same page back, Loaded fires again
        /// but the list is not fetched again.
        /// </summary>
        private bool _loaded;
        private readonly LauncherConfigService _configService = new LauncherConfigService();
        private readonly GameFilterService _filterService = GameFilterService.Instance;
        private readonly LiveServerService _serverService = new LiveServerService();
        private List<LiveServer> _allServers = new List<LiveServer>();

        public ObservableCollection<LiveServer> Servers { get; } = new ObservableCollection<LiveServer>();

        public LiveServersPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribed before the _loaded check on every Loaded, and removed on Unloaded, so a
            // page shown again still follows filter changes.
            _filterService.FiltersChanged += OnFiltersChanged;

            if (_loaded)
                return;

            _loaded = true;
            await RefreshPageAsync();
        }

        public async Task RefreshPageAsync()
        {
            LoadingRing.Visibility = Visibility.Visible;
            SetStatus(string.Empty);
            try
            {
                // No cancellation: a load runs to the end even if the page is left meanwhile.
                LiveServerLoadResult result = await _serverService.LoadAsync(CancellationToken.None);
                // Kept apart from Servers, so the search and game filters can run again without
                // reloading.
                _allServers = result.Servers.ToList();
                ApplyFilter();
                SetStatus(string.Empty);
            }
            catch
            {
                // On failure both lists are emptied, so servers from an earlier load do not show
                // beside the error.
                _allServers.Clear();
                Servers.Clear();
                SetStatus("Failed to load live servers.");
            }
            finally
            {
                LoadingRing.Visibility = Visibility.Collapsed;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _filterService.FiltersChanged -= OnFiltersChanged;
        }

        private void OnFiltersChanged(object sender, EventArgs e)
        {
            // The filter runs on the page's dispatcher, so Servers and the controls are touched on
            // the UI thread whichever thread raises the event.
            DispatcherQueue.TryEnqueue(ApplyFilter);
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing before the first load is ignored; the load applies the filter itself once it
            // ends.
            if (!_loaded)
                return;

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            string search = SearchTextBox.Text?.Trim() ?? string.Empty;
            IEnumerable<LiveServer> filtered = _allServers.Where(server => _filterService.Matches(server.Game) && MatchesSearch(server, search));

            Servers.Clear();
            foreach (LiveServer server in filtered)
            {
                Servers.Add(server);
            }

            // During a load the status is left to RefreshPageAsync.
            if (LoadingRing.Visibility != Visibility.Visible)
            {
                SetStatus(string.Empty);
            }
        }

        private void ServerExpander_Expanding(Expander sender, ExpanderExpandingEventArgs args)
        {
            if (sender.Tag is not LiveServer expanded)
                return;

            // Expanding one server collapses all the others, so at most one is open at a time.
            foreach (LiveServer server in Servers)
            {
                if (!ReferenceEquals(server, expanded))
                {
                    server.IsExpanded = false;
                }
            }

            expanded.IsExpanded = true;
        }

        private void ServerExpander_Collapsed(Expander sender, ExpanderCollapsedEventArgs args)
        {
            if (sender.Tag is LiveServer server)
            {
                server.IsExpanded = false;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not LiveServer server)
                return;

            // A server without a full address is not saved, and no message is shown.
            if (string.IsNullOrWhiteSpace(server.Ip) || string.IsNullOrWhiteSpace(server.Port))
                return;

            _configService.SaveServer(server.Hostname, server.Ip, server.Port);
            SetStatus(server.Hostname + " saved.");
        }

        private void JoinButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not LiveServer server)
                return;

            if (string.IsNullOrWhiteSpace(server.Ip) || string.IsNullOrWhiteSpace(server.Port))
            {
                SetStatus("This server does not expose a joinable IP and port right now.");
                return;
            }

            // Read fresh on each join, so settings changed on the settings page apply at once.
            LauncherConfig config = _configService.Load();
            LaunchResult result = AppServices.Launch.Launch(config, server.Ip, server.Port);
            SetStatus(result.Success ? "Joining " + server.Hostname + "..." : result.Message);
        }

        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not LiveServer server)
                return;

            // Nothing opens if the app's main window is not a MainWindow.
            if (App.MainWindowInstance is MainWindow window)
            {
                window.ShowServerInfoPage(server);
            }
        }

        private void SetStatus(string text)
        {
            StatusTextBlock.Text = text;
            StatusTextBlock.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A blank search matches every server. Maps are matched by their shown names, so "field"
        /// finds "C&amp;C_Field.mix" but "field.mix" does not. Address and game are not searched.
        /// </summary>
        private static bool MatchesSearch(LiveServer server, string search)
        {
            if (string.IsNullOrWhiteSpace(search))
                return true;

            return server.Hostname.Contains(search, StringComparison.OrdinalIgnoreCase)
                || server.Channel.Contains(search, StringComparison.OrdinalIgnoreCase)
                || server.HostUser.Contains(search, StringComparison.OrdinalIgnoreCase)
                || server.DisplayMap.Contains(search, StringComparison.OrdinalIgnoreCase)
                || server.DisplayNextMap.Contains(search, StringComparison.OrdinalIgnoreCase);
        }
    }
}
