/*
 * Shows notification settings loaded from the config service and writes user edits back after a
 * short pause. Reload fills the controls while _isReloading is set, so the change handlers ignore
 * those updates. Each user edit bumps a version counter and starts a delayed save. Only the newest
 * request saves, and it then asks the live monitor to refresh.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DortaTor.Contracts;
using DortaTor.Models;
using DortaTor.Services;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace DortaTor.Pages;

public sealed partial class NotificationSettingsPage : Page, IRefreshablePage
{
    /// <summary>
    /// Set while Reload writes to the controls, so the change events this raises don't schedule
    /// saves.
    /// </summary>
    private bool _isReloading;
    private LauncherConfig _config = new();
    /// <summary>
    /// Incremented on each edit. A delayed save runs only if the value it captured is still
    /// current.
    /// </summary>
    private int _saveRequestVersion;

    public NotificationSettingsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Reload();
    }

    public Task RefreshPageAsync()
    {
        Reload();
        return Task.CompletedTask;
    }

    private void Reload()
    {
        _isReloading = true;
        _config = AppServices.Config.Load();
        FriendNotificationsToggle.IsOn = _config.FriendNotificationsEnabled;
        SavedServerFriendsToggle.IsOn = _config.SavedServerFriendNotificationsEnabled;
        SavedServerMapsToggle.IsOn = _config.SavedServerMapNotificationsEnabled;
        MapPatternsBox.Text = string.Join(Environment.NewLine, _config.SavedServerMapPatterns);
        StatusTextBlock.Text = string.Empty;
        _isReloading = false;
    }

    private void OnToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isReloading)
        {
            return;
        }

        RequestAutoSave();
    }

    private void OnMapPatternsChanged(object sender, TextChangedEventArgs e)
    {
        if (_isReloading)
        {
            return;
        }

        RequestAutoSave();
    }

    private void RequestAutoSave()
    {
        // The task is discarded. For example, three quick edits give versions 1, 2 and 3, and only
        // version 3 saves after the 350 ms delay.
        _ = SaveAfterDelayAsync(++_saveRequestVersion);
    }

    private async Task SaveAfterDelayAsync(int requestVersion)
    {
        await Task.Delay(350);

        if (requestVersion != _saveRequestVersion || _isReloading)
        {
            return;
        }

        SaveSettings();
    }

    private void SaveSettings()
    {
        _config.FriendNotificationsEnabled = FriendNotificationsToggle.IsOn;
        _config.SavedServerFriendNotificationsEnabled = SavedServerFriendsToggle.IsOn;
        _config.SavedServerMapNotificationsEnabled = SavedServerMapsToggle.IsOn;
        // The pattern list is rebuilt from the text box on every save, not merged with the old
        // list.
        _config.SavedServerMapPatterns.Clear();
        foreach (var pattern in ExtractMapPatterns(MapPatternsBox.Text))
        {
            _config.SavedServerMapPatterns.Add(pattern);
        }

        AppServices.Config.Save(_config);
        _ = AppServices.LiveMonitor.RefreshNowAsync();
        StatusTextBlock.Text = string.Empty;
    }

    private static IReadOnlyList<string> ExtractMapPatterns(string rawText)
    {
        // Splits on newlines, commas and semicolons, strips spaces and quotes, then drops blanks
        // and case-insensitive duplicates, keeping the first one. For example, a, "B" followed by
        // a newline and b gives a and B.
        return rawText
            .Split(new[] { "\r\n", "\n", "\r", ",", ";" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(item => item.Trim().Trim('"').Trim())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
