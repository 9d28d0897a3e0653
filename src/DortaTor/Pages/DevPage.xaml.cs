/*
 * Edits a list of saved servers and the dev launch settings on a WinUI page, and writes each
 * change to the shared config before starting a dev launch sequence. Reload pulls the config,
 * fills the boxes and picks a selection. Text edits go through a debounced autosave: each change
 * bumps a version counter, and only the newest request still current after 350 ms calls
 * SaveCurrentValues. Selection changes and Add flush pending edits first, so the edits land on the
 * server they were typed for.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DortaTor.Contracts;
using DortaTor.Models;
using DortaTor.Services;
using System.Collections.ObjectModel;

namespace DortaTor.Pages;

public sealed partial class DevPage : Page, IRefreshablePage
{
    /// <summary>
    /// Working copy of the config; handlers change it and then persist it through
    /// AppServices.Config.Save.
    /// </summary>
    private LauncherConfig _config = new();
    /// <summary>
    /// Position in the list that the boxes are editing; -1 means the boxes describe a new server
    /// that is not in the list yet.
    /// </summary>
    private int _editingServerIndex = -1;
    /// <summary>
    /// Set while code itself writes the boxes or the selection, so the change handlers and the
    /// delayed save ignore those writes.
    /// </summary>
    private bool _isReloading;
    /// <summary>
    /// Raised by each autosave request; a delayed save runs only if no newer request has replaced
    /// it.
    /// </summary>
    private int _saveRequestVersion;
    /// <summary>
    /// True from an edit until SaveCurrentValues runs.
    /// </summary>
    private bool _savePending;

    public ObservableCollection<SavedServer> SavedServers { get; } = [];

    public DevPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => Reload();

    public Task RefreshPageAsync()
    {
        Reload();
        return Task.CompletedTask;
    }

    private void Reload()
    {
        _isReloading = true;
        _config = AppServices.Config.Load();
        // The launch count is reset to 1 and multi is turned off, and this is saved, so the client
        // count box always opens at "1".
        _config.DevLaunchCount = 1;
        _config.DevUseMulti = false;
        AppServices.Config.Save(_config);

        ClientCountBox.Text = "1";
        StartNumberBox.Text = _config.DevStartNumber.ToString();
        DelayBox.Text = _config.DevLaunchDelayMs.ToString();
        SavedServers.Clear();
        foreach (var savedServer in _config.SavedServers)
        {
            SavedServers.Add(savedServer);
        }
        // The stored selection is used while it is still in range; otherwise the first server is
        // used, or empty boxes when there are no servers.
        if (_config.SelectedServerIndex >= 0 && _config.SelectedServerIndex < SavedServers.Count)
        {
            _editingServerIndex = _config.SelectedServerIndex;
            SavedListView.SelectedIndex = _editingServerIndex;
        }
        else if (SavedServers.Count > 0)
        {
            _editingServerIndex = 0;
            SavedListView.SelectedIndex = 0;
        }
        else
        {
            _editingServerIndex = -1;
            SavedListView.SelectedIndex = -1;
            ServerNameBox.Text = string.Empty;
            IpBox.Text = string.Empty;
            PortBox.Text = string.Empty;
        }
        _isReloading = false;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // No selected item, as after Add, marks the boxes as a new server.
        if (SavedListView.SelectedItem is not SavedServer server)
        {
            _editingServerIndex = -1;
            return;
        }

        if (_savePending && _editingServerIndex >= 0 && _editingServerIndex != SavedListView.SelectedIndex)
        {
            // Edits still waiting for their save belong to the server edited until now. Saving
            // them selects that server again, so the new choice is then selected once more.
            var chosenIndex = SavedListView.SelectedIndex;
            SaveCurrentValues();
            SavedListView.SelectedIndex = chosenIndex;
            return;
        }

        // The flag keeps the box writes below from queuing an autosave.
        _isReloading = true;
        _editingServerIndex = SavedListView.SelectedIndex;
        _config.SelectedServerIndex = _editingServerIndex;
        ServerNameBox.Text = server.Name;
        IpBox.Text = server.Ip;
        PortBox.Text = server.Port;
        AppServices.Config.Save(_config);
        _isReloading = false;
    }

    private void OnAddClicked(object sender, RoutedEventArgs e)
    {
        // Edits still waiting for their save are saved before the boxes are cleared.
        if (_savePending)
        {
            SaveCurrentValues();
        }

        _isReloading = true;
        _editingServerIndex = -1;
        SavedListView.SelectedIndex = -1;
        ServerNameBox.Text = string.Empty;
        IpBox.Text = string.Empty;
        PortBox.Text = string.Empty;
        _config.SelectedServerIndex = -1;
        AppServices.Config.Save(_config);
        _isReloading = false;
        StatusTextBlock.Text = string.Empty;
    }

    private void OnDevFieldChanged(object sender, TextChangedEventArgs e)
    {
        if (_isReloading)
        {
            return;
        }

        RequestAutoSave();
    }

    private void OnServerFieldChanged(object sender, TextChangedEventArgs e)
    {
        if (_isReloading)
        {
            return;
        }

        RequestAutoSave();
    }

    private void RequestAutoSave()
    {
        // For example, three quick edits create versions 1, 2 and 3; when their delays end, the
        // tasks for 1 and 2 see a newer version and return, so only version 3 saves.
        var requestVersion = ++_saveRequestVersion;
        _savePending = true;
        _ = SaveAfterDelayAsync(requestVersion);
    }

    private async Task SaveAfterDelayAsync(int requestVersion)
    {
        await Task.Delay(350);
        // A save is also skipped during a reload, or when a flush has already saved the edits.
        if (requestVersion != _saveRequestVersion || _isReloading || !_savePending)
        {
            return;
        }

        SaveCurrentValues();
    }

    private void SaveCurrentValues()
    {
        _savePending = false;
        // Client count is clamped to 1–4, start number to at least 1, and delay to at least 0.
        // Text that does not parse falls back to 1, 1 and 1200. Multi is on for two or more
        // clients.
        _config.DevLaunchCount = ParseInt(ClientCountBox.Text, 1, 1, 4);
        _config.DevStartNumber = ParseInt(StartNumberBox.Text, 1, 1);
        _config.DevLaunchDelayMs = ParseInt(DelayBox.Text, 1200, 0);
        _config.DevUseMulti = _config.DevLaunchCount >= 2;

        var updatedServer = new SavedServer
        {
            Name = ServerNameBox.Text.Trim(),
            Ip = IpBox.Text.Trim(),
            Port = PortBox.Text.Trim()
        };

        var currentIndex = _editingServerIndex >= 0
            ? _editingServerIndex
            : SavedListView.SelectedIndex;

        // A known server is replaced in both the config list and the bound collection, then
        // selected again.
        if (currentIndex >= 0 && currentIndex < _config.SavedServers.Count)
        {
            _config.SavedServers[currentIndex] = updatedServer;
            SavedServers[currentIndex] = updatedServer;
            _editingServerIndex = currentIndex;
            _config.SelectedServerIndex = currentIndex;
            _isReloading = true;
            SavedListView.SelectedIndex = currentIndex;
            _isReloading = false;
        }
        else if (!string.IsNullOrWhiteSpace(updatedServer.Name)
            && !string.IsNullOrWhiteSpace(updatedServer.Ip)
            && !string.IsNullOrWhiteSpace(updatedServer.Port))
        {
            _config.SavedServers.Add(updatedServer);
            SavedServers.Add(updatedServer);
            _editingServerIndex = _config.SavedServers.Count - 1;
            _config.SelectedServerIndex = _editingServerIndex;
            _isReloading = true;
            SavedListView.SelectedIndex = _editingServerIndex;
            _isReloading = false;
        }

        // The current-server fields take the typed values in every case, whether or not the list
        // changed.
        _config.CurrentServerName = updatedServer.Name;
        _config.CurrentServerIp = updatedServer.Ip;
        _config.CurrentServerPort = updatedServer.Port;

        AppServices.Config.Save(_config);
        StatusTextBlock.Text = string.Empty;
    }

    private void OnDeleteClicked(object sender, RoutedEventArgs e)
    {
        if (SavedListView.SelectedIndex < 0 || SavedListView.SelectedIndex >= _config.SavedServers.Count)
        {
            return;
        }

        _config.SavedServers.RemoveAt(SavedListView.SelectedIndex);
        // After removal, the selection moves to the first server, or to -1 when the list is empty.
        // Reload then rebuilds the collection from the config.
        _config.SelectedServerIndex = _config.SavedServers.Count > 0 ? 0 : -1;
        _editingServerIndex = _config.SelectedServerIndex;
        AppServices.Config.Save(_config);
        Reload();
        StatusTextBlock.Text = "Saved server removed.";
    }

    private void OnConnectClicked(object sender, RoutedEventArgs e)
    {
        // Uses the selected saved server; with nothing selected, builds one from the boxes, so
        // typed values can be launched without saving them to the list.
        var server = SavedListView.SelectedItem as SavedServer ?? new SavedServer
        {
            Name = ServerNameBox.Text.Trim(),
            Ip = IpBox.Text.Trim(),
            Port = PortBox.Text.Trim()
        };

        _config.CurrentServerName = server.Name;
        _config.CurrentServerIp = server.Ip;
        _config.CurrentServerPort = server.Port;
        AppServices.Config.Save(_config);
        // The launch is not awaited, so the status text updates when the sequence returns.
        _ = LaunchDevAsync(server);
    }

    private async Task LaunchDevAsync(SavedServer server)
    {
        var result = await AppServices.Launch.LaunchDevSequenceAsync(_config, server.Ip, server.Port);
        // The launcher's own message is shown first; otherwise a generic text chosen by Success.
        StatusTextBlock.Text = string.IsNullOrWhiteSpace(result.Message)
            ? (result.Success ? "Connect started." : "Connect failed.")
            : result.Message;
    }

    /// <summary>
    /// ParseInt("7", 1, 1, 4) gives 4, ParseInt("-5", 1200, 0) gives 0, and ParseInt("abc", 1200,
    /// 0) gives 1200. The fallback is returned without clamping.
    /// </summary>
    private static int ParseInt(string text, int fallback, int minValue, int? maxValue = null)
    {
        if (!int.TryParse(text, out var parsed))
        {
            return fallback;
        }

        parsed = Math.Max(minValue, parsed);
        if (maxValue.HasValue)
        {
            parsed = Math.Min(maxValue.Value, parsed);
        }
        return parsed;
    }
}
