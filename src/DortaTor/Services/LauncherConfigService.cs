using System.Text.Json;
using DortaTor.Models;

namespace DortaTor.Services;

/// <summary>
/// Keeps the launcher's settings as one JSON file in the user's local application data folder.
/// Every call reads or writes the file, so instances held by different pages always agree.
/// </summary>
public sealed class LauncherConfigService
{
    /// <summary>
    /// Shared by all instances, so a load never reads a file that another instance is half way
    /// through writing and mistakes it for a missing config.
    /// </summary>
    private static readonly object FileLock = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _configPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DortaTor",
        "launcher-config.json");

    public LauncherConfig Load()
    {
        lock (FileLock)
        {
            if (!File.Exists(_configPath))
            {
                return new LauncherConfig();
            }

            try
            {
                return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(_configPath), JsonOptions) ?? new LauncherConfig();
            }
            catch (JsonException)
            {
                // A damaged file gives the defaults; the next save replaces it.
                return new LauncherConfig();
            }
        }
    }

    public void Save(LauncherConfig config)
    {
        lock (FileLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
            File.WriteAllText(_configPath, JsonSerializer.Serialize(config, JsonOptions));
        }
    }

    /// <summary>
    /// Returns false for a blank nick and for one already watched, in any case.
    /// </summary>
    public bool AddFriend(string nick)
    {
        var trimmed = nick?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        var config = Load();
        if (config.Friends.Any(friend => string.Equals(friend.Nick, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        config.Friends.Add(new FriendEntry { Nick = trimmed });
        Save(config);
        return true;
    }

    public bool RemoveFriend(string nick)
    {
        var config = Load();
        var removed = config.Friends.RemoveAll(friend => string.Equals(friend.Nick, nick?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (removed == 0)
        {
            return false;
        }

        Save(config);
        return true;
    }

    /// <summary>
    /// A server already saved at the same address keeps its place and takes the new name.
    /// </summary>
    public void SaveServer(string name, string ip, string port)
    {
        var config = Load();
        var existing = config.SavedServers.FirstOrDefault(server =>
            string.Equals(server.Ip, ip.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(server.Port, port.Trim(), StringComparison.Ordinal));

        if (existing is null)
        {
            config.SavedServers.Add(new SavedServer { Name = name.Trim(), Ip = ip.Trim(), Port = port.Trim() });
        }
        else
        {
            existing.Name = name.Trim();
        }

        Save(config);
    }
}
