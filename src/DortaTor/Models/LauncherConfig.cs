/*
 * Plain settable properties whose initial values serve as defaults when no config file exists or a
 * key is absent from the JSON. The lists start empty, not null.
 */
using System.Collections.Generic;

namespace DortaTor.Models;

/// <summary>
/// Everything the launcher keeps between runs; stored as JSON by LauncherConfigService.
/// </summary>
public sealed class LauncherConfig
{
    public string GamePath { get; set; } = string.Empty;
    public string NetPlayerName { get; set; } = string.Empty;
    public bool UseGdiTheme { get; set; }

    public bool WolModeEnabled { get; set; }
    public string WolNick { get; set; } = string.Empty;
    public string WolPassword { get; set; } = string.Empty;
    public string WolSerial { get; set; } = string.Empty;

    public List<SavedServer> SavedServers { get; set; } = new();
    /// <summary>
    /// -1 means that no saved server is selected.
    /// </summary>
    public int SelectedServerIndex { get; set; } = -1;
    public string CurrentServerName { get; set; } = string.Empty;
    public string CurrentServerIp { get; set; } = string.Empty;
    public string CurrentServerPort { get; set; } = string.Empty;

    public int DevLaunchCount { get; set; } = 1;
    public int DevStartNumber { get; set; } = 1;
    /// <summary>
    /// In milliseconds, so the default waits 1.2 seconds between launches.
    /// </summary>
    public int DevLaunchDelayMs { get; set; } = 1200;
    public bool DevUseMulti { get; set; }

    public List<FriendEntry> Friends { get; set; } = new();
    /// <summary>
    /// Friend notifications start on, while both saved-server notifications start off.
    /// </summary>
    public bool FriendNotificationsEnabled { get; set; } = true;
    public bool SavedServerFriendNotificationsEnabled { get; set; }
    public bool SavedServerMapNotificationsEnabled { get; set; }
    public List<string> SavedServerMapPatterns { get; set; } = new();
}
