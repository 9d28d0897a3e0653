using DortaTor.Models;

namespace DortaTor.Services;

public sealed record LiveNotice(string Title, string Text);

/// <summary>
/// Decides the tray notices of a refresh by comparing what holds now with what held at the last
/// refresh: a watched friend online, a watched friend on a saved server, a saved server on a map
/// that matches a saved pattern. Only what newly holds is announced, and only when its setting is
/// on; the first refresh records what already holds and announces nothing.
/// </summary>
public sealed class LiveNoticeTracker
{
    private HashSet<string>? _heldBefore;

    public IReadOnlyList<LiveNotice> Update(LauncherConfig config, IReadOnlyList<LiveServer> servers)
    {
        // Each condition that holds now, by a key that names it, with its setting and its notice.
        var holdsNow = new Dictionary<string, (bool Enabled, LiveNotice Notice)>(StringComparer.OrdinalIgnoreCase);

        foreach (var friend in config.Friends)
        {
            var server = servers.FirstOrDefault(item => item.Players.Any(player =>
                string.Equals(player.Name.Trim(), friend.Nick, StringComparison.OrdinalIgnoreCase)));
            if (server is null)
            {
                continue;
            }

            holdsNow[$"friend:{friend.Nick}"] = (config.FriendNotificationsEnabled,
                new LiveNotice("Friend online", $"{friend.Nick} is playing on {server.Hostname}."));

            var savedServer = FindSavedServer(config, server);
            if (savedServer is not null)
            {
                holdsNow[$"friend-on-saved:{friend.Nick}@{server.AddressText}"] = (config.SavedServerFriendNotificationsEnabled,
                    new LiveNotice("Friend on a saved server", $"{friend.Nick} is playing on {savedServer.Name}."));
            }
        }

        foreach (var server in servers)
        {
            var savedServer = FindSavedServer(config, server);
            // A pattern matches any part of the map name, ignoring case: "field" matches
            // "C&C_Field.mix".
            if (savedServer is null || string.IsNullOrWhiteSpace(server.Map) ||
                !config.SavedServerMapPatterns.Any(pattern => server.Map.Contains(pattern, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            holdsNow[$"saved-map:{server.AddressText}@{server.Map}"] = (config.SavedServerMapNotificationsEnabled,
                new LiveNotice("Map on a saved server", $"{savedServer.Name} is now on {server.DisplayMap}."));
        }

        var heldBefore = _heldBefore;
        _heldBefore = holdsNow.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (heldBefore is null)
        {
            return [];
        }

        return holdsNow
            .Where(item => item.Value.Enabled && !heldBefore.Contains(item.Key))
            .Select(item => item.Value.Notice)
            .ToList();
    }

    /// <summary>
    /// A live server is a saved one when their addresses are the same.
    /// </summary>
    private static SavedServer? FindSavedServer(LauncherConfig config, LiveServer server) =>
        config.SavedServers.FirstOrDefault(saved =>
            string.Equals($"{saved.Ip.Trim()}:{saved.Port.Trim()}", server.AddressText, StringComparison.OrdinalIgnoreCase));
}
