/*
 * Builds one list of live game servers from a W3D listing feed and from WOL sources: a JSON API,
 * two XWIS pages and, when WOL credentials are configured, an external helper process. LoadAsync
 * runs the W3D load, then the WOL load, and folds every entry into one dictionary, matching by
 * address or channel key or else by normalized hostname with a compatible map and player cap.
 * Inside the WOL load, XWIS and helper listings are combined first, API entries borrow details
 * from listings with the same normalized name, and saved servers fill missing addresses. The
 * sorted result then passes through a static roster cache, shared by all instances, that refills
 * empty player lists from an earlier load before storing the current rosters.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Diagnostics;
using DortaTor.Models;

namespace DortaTor.Services;

public sealed class LiveServerService
{
    /// <summary>
    /// Every URL constant is passed through ServiceAddress.Resolve before it is requested.
    /// </summary>
    private const string W3dUrl = "https://gsh.w3d.cyberarm.dev/listings/getAll/v2?statusLevel=2";
    private const string WolUrl = "https://api.cncnet.org/renegade/servers";
    private const string XwisHtmlUrl = "https://xwis.net/rg/online";
    private const string XwisPureUrl = "https://xwis.net/rg/online?pure=";
    /// <summary>
    /// Used only when a helper SERVER line carries a blank port field.
    /// </summary>
    private const string DefaultWolPort = "4848";
    /// <summary>
    /// Its Load result is requested on every LoadAsync call and supplies the WOL credentials and
    /// the saved servers used for the address fallback.
    /// </summary>
    private readonly LauncherConfigService _configService = new();

    /// <summary>
    /// One client shared by all instances and requests; the handler decompresses responses, so JSON
    /// and HTML bodies are read already decoded.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    /// <summary>
    /// Static, so rosters outlive a single LoadAsync call and instance. Keys are "key:" plus
    /// BuildKey or "name:" plus the normalized hostname, compared case-insensitively; entries are
    /// overwritten but nothing in this class removes them.
    /// </summary>
    private static readonly Dictionary<string, ServerRosterSnapshot> RosterCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matches "(n/m)" with optional spaces around the slash, e.g. "(12 / 40)" gives groups 12 and
    /// 40; used both to read player counts and to strip them out of names.
    /// </summary>
    private static readonly Regex PlayerCountsRegex = new(@"\((\d+)\s*/\s*(\d+)\)", RegexOptions.Compiled);
    /// <summary>
    /// Finds map tokens by their prefixes, case-insensitively through (?i), most with an optional
    /// ".mix"; tokens starting with "level", "M" plus digits, or "astrogade" also count as maps.
    /// Name and map extraction both depend on where this first or last matches.
    /// </summary>
    private static readonly Regex MapRegex = new(@"(?i)(C&C_[A-Za-z0-9_\-'.]+(?:\.mix)?|RA2_[A-Za-z0-9_\-'.]+(?:\.mix)?|RA_[A-Za-z0-9_\-'.]+(?:\.mix)?|TS_[A-Za-z0-9_\-'.]+(?:\.mix)?|BFD_[A-Za-z0-9_\-'.]+(?:\.mix)?|ECW_[A-Za-z0-9_\-'.]+|level[A-Za-z0-9_\-'.]+|M\d+[A-Za-z0-9_\-'.]*|astrogade(?:\.mix)?)", RegexOptions.Compiled);

    private static HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All
        };

        var client = new HttpClient(handler);
        // Every request from the shared client carries this user agent and these accepted
        // encodings.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DortaTor/1.0");
        client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate, br");
        return client;
    }

    /// <summary>
    /// The two source groups run one after the other. W3D entries are merged first, so they become
    /// the existing records that WOL entries fold into, and MergeServer keeps existing non-blank
    /// strings. If a group throws, its exception is collected and its counts stay 0; the load only
    /// fails when no server was merged at all, and then with the first collected exception.
    /// </summary>
    public async Task<LiveServerLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Holds each server under BuildKey or under a key found by FindAlternateKey; the
        // "channel:" prefix keeps channel keys apart from "ip:port" keys.
        var merged = new Dictionary<string, LiveServer>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<Exception>();
        var w3dCount = 0;
        var wolApiCount = 0;
        var xwisCount = 0;

        try
        {
            // Any failure here, including a non-success status or bad JSON, skips every W3D entry
            // but still lets the WOL load run.
            var w3dServers = await LoadW3dServersAsync(cancellationToken);
            w3dCount = w3dServers.Count;
            foreach (var server in w3dServers)
            {
                MergeServer(merged, server);
            }
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        try
        {
            // A WOL failure reaches this catch only when the API request failed and there were no
            // listings, or when the helper step throws.
            var wolLoadResult = await LoadWolServersAsync(_configService.Load(), cancellationToken);
            wolApiCount = wolLoadResult.WolApiCount;
            xwisCount = wolLoadResult.XwisListingCount;
            foreach (var server in wolLoadResult.Servers)
            {
                MergeServer(merged, server);
            }
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        // Empty sources that succeeded give an empty result rather than an error; a throw needs at
        // least one failure and zero servers.
        if (merged.Count == 0 && errors.Count > 0)
        {
            throw errors[0];
        }

        // Most players first, then hostname; a server's position follows its merged player count,
        // which is the highest count any source reported.
        var ordered = merged.Values
            .OrderByDescending(item => item.PlayerCount)
            .ThenBy(item => item.Hostname)
            .ToList();
        // Restore must come before the update: servers with a player count but no roster first
        // take a cached roster, then the cache is rewritten from the final list, so restored
        // rosters are saved again under the current keys.
        RestoreCachedRosters(ordered);
        UpdateRosterCache(ordered);

        // MergedServerCount needs both W3D and WOL data. WolOnlyCount excludes XWIS-listed and
        // authenticated entries, WolListingCount covers XWIS-listed WOL entries without W3D or
        // authenticated data, and WolAuthCount counts every authenticated entry, merged with W3D
        // or not.
        return new LiveServerLoadResult
        {
            Servers = ordered,
            W3dServerCount = w3dCount,
            WolApiServerCount = wolApiCount,
            XwisListingCount = xwisCount,
            MergedServerCount = ordered.Count(item => item.HasW3dData && item.HasWolData),
            W3dOnlyCount = ordered.Count(item => item.HasW3dData && !item.HasWolData),
            WolOnlyCount = ordered.Count(item => item.HasWolData && !item.HasW3dData && !item.HasXwisListing && !item.HasAuthenticatedWolData),
            WolListingCount = ordered.Count(item => item.HasWolData && item.HasXwisListing && !item.HasW3dData && !item.HasAuthenticatedWolData),
            WolAuthCount = ordered.Count(item => item.HasAuthenticatedWolData),
            WolAuthAddressCount = ordered.Count(item => item.HasAuthenticatedWolAddress)
        };
    }

    /// <summary>
    /// The W3D feed on its own, in the same order as LoadAsync, with no merge and no roster cache;
    /// any fetch or parse exception reaches the caller.
    /// </summary>
    public async Task<IReadOnlyList<LiveServer>> LoadW3dOnlyAsync(CancellationToken cancellationToken = default)
    {
        var servers = await LoadW3dServersAsync(cancellationToken);
        return servers
            .OrderByDescending(item => item.PlayerCount)
            .ThenBy(item => item.Hostname)
            .ToList();
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status or on invalid JSON, so only a literal JSON
    /// null body reaches the empty-list branch.
    /// </summary>
    private static async Task<IReadOnlyList<LiveServer>> LoadW3dServersAsync(CancellationToken cancellationToken)
    {
        var payload = await Http.GetFromJsonAsync<List<W3dListing>>(ServiceAddress.Resolve(W3dUrl), cancellationToken);
        if (payload is null)
        {
            return Array.Empty<LiveServer>();
        }

        // Only "telvelix" listings that carry a status block are kept. Players need a non-blank nick or
        // name, and the nick is preferred.
        return payload
            .Where(item => string.Equals(item.Game, "telvelix", StringComparison.OrdinalIgnoreCase))
            .Where(item => item.Status is not null)
            .Select(item => new LiveServer
            {
                ListingId = item.Id ?? string.Empty,
                Game = ClassifyGameKey(item.Game, item.Status!.Name ?? "Unnamed Server", item.Status.Map ?? string.Empty),
                GameLabel = GetGameLabel(ClassifyGameKey(item.Game, item.Status.Name ?? "Unnamed Server", item.Status.Map ?? string.Empty)),
                Channel = item.Channel ?? string.Empty,
                Region = item.Region ?? string.Empty,
                Version = item.Version ?? string.Empty,
                Hostname = item.Status.Name ?? "Unnamed Server",
                Map = item.Status.Map ?? string.Empty,
                NextMap = item.Status.NextMap ?? string.Empty,
                Ip = item.Address ?? string.Empty,
                Port = item.Port?.ToString() ?? string.Empty,
                PlayerCount = item.Status.NumPlayers,
                MaxPlayers = item.Status.MaxPlayers,
                PasswordRequired = item.Status.Password,
                StartedAt = item.Status.Started,
                EstimatedEndTime = item.Status.EstimatedEndTime,
                Remaining = item.Status.Remaining ?? string.Empty,
                Source = "W3D",
                HasW3dData = true,
                Teams = item.Status.Teams?.Select(team => new LiveTeam
                {
                    Id = team.Id,
                    Name = team.Name ?? $"Team {team.Id}",
                    Score = team.Score,
                    Kills = team.Kills,
                    Deaths = team.Deaths
                }).ToArray() ?? Array.Empty<LiveTeam>(),
                Players = item.Status.Players?.Where(player => !string.IsNullOrWhiteSpace(player.Nick) || !string.IsNullOrWhiteSpace(player.Name))
                    .Select(player => new LivePlayer
                    {
                        Name = player.Nick ?? player.Name ?? string.Empty,
                        Team = player.Team ?? -1,
                        Score = player.Score ?? 0,
                        Kills = player.Kills ?? 0,
                        Deaths = player.Deaths ?? 0,
                        Ping = player.Ping ?? 0,
                        Time = player.Time ?? string.Empty
                    })
                    .ToArray() ?? Array.Empty<LivePlayer>()
            })
            .ToList();
    }

    /// <summary>
    /// Combines the WOL inputs into LiveServer records. XWIS listings are loaded first and helper
    /// listings are merged into that same list, which is then indexed by normalized display name.
    /// Each API entry with a hostname becomes one server and borrows from its matching listing;
    /// listings that no API entry matched are added afterwards, and blank addresses are finally
    /// filled from saved servers.
    /// </summary>
    private static async Task<WolLoadResult> LoadWolServersAsync(LauncherConfig config, CancellationToken cancellationToken)
    {
        var listedServers = await LoadWolListedServersAsync(cancellationToken);

        // The helper is started only with WOL mode on and nick, password and serial all non-blank.
        if (config.WolModeEnabled &&
            !string.IsNullOrWhiteSpace(config.WolNick) &&
            !string.IsNullOrWhiteSpace(config.WolPassword) &&
            !string.IsNullOrWhiteSpace(config.WolSerial))
        {
            var authenticatedServers = await LoadAuthenticatedWolServersAsync(config, cancellationToken);
            foreach (var authenticatedServer in authenticatedServers)
            {
                // Helper listings fold into XWIS ones with the same channel or normalized name,
                // which marks them authenticated and gives them the helper's IP and port.
                MergeListedServer(listedServers, authenticatedServer);
            }
        }

        // The first listing per normalized name wins the index; e.g. "My Server (3/16)" and
        // "my-server" both become "my server", so the later one is absent from the index but stays
        // in listedServers.
        var listedByName = listedServers
            .Where(item => !string.IsNullOrWhiteSpace(item.DisplayName))
            .GroupBy(item => NormalizeServerName(item.DisplayName))
            .Where(group => !string.IsNullOrWhiteSpace(group.Key))
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var servers = new List<LiveServer>();
        var matchedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<CncNetServer>? wolApiServers = null;

        // A failed API request is absorbed only when listings exist, and then only the listings
        // are used; with no listings the exception propagates, and LoadAsync records it.
        try
        {
            wolApiServers = await Http.GetFromJsonAsync<List<CncNetServer>>(ServiceAddress.Resolve(WolUrl), cancellationToken);
        }
        catch when (listedServers.Count > 0)
        {
            wolApiServers = null;
        }

        var wolApiCount = 0;

        if (wolApiServers is not null)
        {
            foreach (var item in wolApiServers)
            {
                // Entries without a hostname are skipped and not counted in wolApiCount.
                var displayName = item.Hostname?.Trim();
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }

                wolApiCount++;
                var normalizedName = NormalizeServerName(displayName);
                var map = item.MapName?.Trim();
                var playerCount = item.NumPlayers ?? 0;
                var maxPlayers = item.MaxPlayers ?? 0;

                // A listing with the same normalized name supplies the display name and fills a
                // blank map and non-positive counts; e.g. the API reports 0 of 0 and the listing 5
                // of 16, so the server gets 5 of 16.
                if (listedByName.TryGetValue(normalizedName, out var listedServer))
                {
                    // Recorded so the second loop does not add this listing again as a separate
                    // server.
                    matchedNames.Add(normalizedName);
                    if (!string.IsNullOrWhiteSpace(listedServer.DisplayName))
                    {
                        displayName = listedServer.DisplayName;
                    }

                    if (string.IsNullOrWhiteSpace(map))
                    {
                        map = listedServer.MapName;
                    }

                    if (playerCount <= 0 && listedServer.PlayerCount > 0)
                    {
                        playerCount = listedServer.PlayerCount;
                    }

                    if (maxPlayers <= 0 && listedServer.MaxPlayers > 0)
                    {
                        maxPlayers = listedServer.MaxPlayers;
                    }
                }

                // Channel, host user and the XWIS and authenticated flags come from the same name
                // lookup and stay empty or false without a listing; a password is flagged only
                // when the API sends exactly "1".
                servers.Add(new LiveServer
                {
                    Game = ClassifyGameKey(null, displayName, map),
                    GameLabel = GetGameLabel(ClassifyGameKey(null, displayName, map)),
                    Hostname = displayName,
                    Channel = listedByName.TryGetValue(normalizedName, out var listingForChannel) ? listingForChannel.ChannelName : string.Empty,
                    HostUser = listedByName.TryGetValue(normalizedName, out var listingForUser) ? listingForUser.HostUser : string.Empty,
                    Map = string.IsNullOrWhiteSpace(map) ? string.Empty : map,
                    Ip = item.Ip?.Trim() ?? string.Empty,
                    Port = item.HostPort?.Trim() ?? string.Empty,
                    PlayerCount = playerCount,
                    MaxPlayers = maxPlayers,
                    Country = item.Country?.Trim() ?? string.Empty,
                    CountryCode = item.CountryCode?.Trim() ?? string.Empty,
                    PasswordRequired = item.Password == "1",
                    Source = "WOL/XWIS",
                    HasWolData = true,
                    HasXwisListing = listedByName.ContainsKey(normalizedName),
                    HasAuthenticatedWolData = listedByName.TryGetValue(normalizedName, out var listingForAuth) && listingForAuth.IsAuthenticatedListing,
                    HasAuthenticatedWolAddress = listedByName.TryGetValue(normalizedName, out var listingForAddress) && listingForAddress.HasAuthenticatedAddress
                });
            }
        }

        // Listings that no API entry matched become servers of their own. The source text
        // separates helper listings from XWIS ones, and listings that came only from the XWIS
        // pages carry no IP or port.
        foreach (var listedServer in listedServers)
        {
            var normalizedName = NormalizeServerName(listedServer.DisplayName);
            if (string.IsNullOrWhiteSpace(normalizedName) || matchedNames.Contains(normalizedName))
            {
                continue;
            }

            servers.Add(new LiveServer
            {
                Game = ClassifyGameKey(null, listedServer.DisplayName, listedServer.MapName),
                GameLabel = GetGameLabel(ClassifyGameKey(null, listedServer.DisplayName, listedServer.MapName)),
                Hostname = listedServer.DisplayName,
                Channel = listedServer.ChannelName,
                HostUser = listedServer.HostUser,
                Map = string.IsNullOrWhiteSpace(listedServer.MapName) ? string.Empty : listedServer.MapName,
                Ip = listedServer.Ip,
                Port = listedServer.Port,
                PlayerCount = listedServer.PlayerCount,
                MaxPlayers = listedServer.MaxPlayers,
                Source = listedServer.IsAuthenticatedListing ? "WOL auth" : "XWIS listing",
                HasWolData = true,
                HasXwisListing = true,
                HasAuthenticatedWolData = listedServer.IsAuthenticatedListing,
                HasAuthenticatedWolAddress = listedServer.HasAuthenticatedAddress
            });
        }

        // Servers that already have both IP and port keep them; for the rest, a saved server whose
        // name matches fills only the blank fields. Saved entries always have both values, so a
        // match leaves both set and the fallback flag on.
        foreach (var server in servers)
        {
            if (!string.IsNullOrWhiteSpace(server.Ip) && !string.IsNullOrWhiteSpace(server.Port))
            {
                continue;
            }

            if (TryResolveWolAddressFromSavedServers(config, server.Hostname, out var resolvedIp, out var resolvedPort))
            {
                server.Ip = PreferString(server.Ip, resolvedIp);
                server.Port = PreferString(server.Port, resolvedPort);
                server.HasSavedAddressFallback = !string.IsNullOrWhiteSpace(server.Ip) && !string.IsNullOrWhiteSpace(server.Port);
            }
        }

        // XwisListingCount is the size of the combined list after the helper listings were merged
        // in, so listings that came only from the helper are counted as well.
        return new WolLoadResult
        {
            Servers = servers,
            WolApiCount = wolApiCount,
            XwisListingCount = listedServers.Count
        };
    }

    /// <summary>
    /// The two pages are fetched one after the other, and each can fail on its own without stopping
    /// the other or the caller, cancellation included. The HTML page goes in first, so entries from
    /// the plain listing merge into its records by channel or normalized name.
    /// </summary>
    private static async Task<List<WolListedServer>> LoadWolListedServersAsync(CancellationToken cancellationToken)
    {
        var combined = new List<WolListedServer>();

        try
        {
            var htmlPage = await Http.GetStringAsync(ServiceAddress.Resolve(XwisHtmlUrl), cancellationToken);
            foreach (var item in ParseHtmlWolServers(htmlPage))
            {
                MergeListedServer(combined, item);
            }
        }
        catch
        {
        }

        try
        {
            var pureListing = await Http.GetStringAsync(ServiceAddress.Resolve(XwisPureUrl), cancellationToken);
            foreach (var item in ParsePureWolServers(pureListing))
            {
                MergeListedServer(combined, item);
            }
        }
        catch
        {
        }

        return combined;
    }

    /// <summary>
    /// Reads the JavaScript array given as the first argument of a p16(new Array(...)) call in the
    /// page, taking values three at a time: channel name, topic, and a third value that is read and
    /// discarded. Reading stops at the "),new Array(" that follows, at a value that cannot be read,
    /// or at a channel value of "0".
    /// </summary>
    private static List<WolListedServer> ParseHtmlWolServers(string html)
    {
        var items = new List<WolListedServer>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var topicMarker = "p16(new Array(";
        var markerIndex = html.IndexOf(topicMarker, StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return items;
        }

        var cursor = markerIndex + topicMarker.Length;
        var topicsEnd = html.IndexOf("),new Array(", cursor, StringComparison.Ordinal);
        // IndexOf returns -1 when the terminator is missing, so this check also covers that case.
        if (topicsEnd <= cursor)
        {
            return items;
        }

        while (cursor < topicsEnd)
        {
            if (!TryReadJsValueToken(html, ref cursor, out var channelName) ||
                !TryReadJsValueToken(html, ref cursor, out var topic) ||
                !TryReadJsValueToken(html, ref cursor, out _))
            {
                break;
            }

            // A channel value of "0" ends the list even before the terminator.
            if (channelName == "0")
            {
                break;
            }

            var displayName = ExtractHtmlDisplayName(channelName, topic);
            var normalizedName = NormalizeServerName(displayName);
            // Entries whose name normalizes to empty are skipped, and a name repeated later in the
            // page keeps only its first entry.
            if (string.IsNullOrWhiteSpace(normalizedName) || !seenNames.Add(normalizedName))
            {
                continue;
            }

            // Counts come from the first "(n/m)" in the whole topic, not from the shortened tail
            // used for the name and map.
            ExtractPlayerCounts(topic, out var playerCount, out var maxPlayers);
            items.Add(new WolListedServer
            {
                ChannelName = channelName.Trim(),
                DisplayName = displayName,
                MapName = ExtractHtmlMapName(topic),
                PlayerCount = playerCount,
                MaxPlayers = maxPlayers
            });
        }

        return items;
    }

    /// <summary>
    /// Each line is split on tabs; only lines with at least three fields whose third field is "RG"
    /// are kept. The first field is the display name, and the channel is the second field if it
    /// starts with "#", else "#" plus the first field; e.g. "Foo\tbar\tRG" gives channel "#Foo" and
    /// name "Foo". The line is trimmed before splitting, so leading tabs are removed along with
    /// other whitespace.
    /// </summary>
    private static List<WolListedServer> ParsePureWolServers(string response)
    {
        var items = new List<WolListedServer>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rawLine in response.Split('\n'))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var fields = line.Split('\t');
            if (fields.Length < 3 || !string.Equals(fields[2].Trim(), "RG", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var prefix = fields[0].Trim();
            var rawName = fields[1].Trim();
            var channelName = rawName.StartsWith("#", StringComparison.Ordinal) ? rawName : "#" + prefix;
            var displayName = prefix;
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = StripChannelPrefix(channelName);
            }

            var normalizedName = NormalizeServerName(displayName);
            // Repeated normalized names keep their first line.
            if (string.IsNullOrWhiteSpace(normalizedName) || !seenNames.Add(normalizedName))
            {
                continue;
            }

            items.Add(new WolListedServer
            {
                ChannelName = channelName,
                DisplayName = displayName
            });
        }

        return items;
    }

    /// <summary>
    /// Starts the helper that FindWolAuthHelperPath finds, without arguments, writes nick, password
    /// and serial to its standard input as three lines, then reads both output streams to the end.
    /// No helper found or a non-zero exit code gives an empty list; an exception from Process.Start
    /// propagates.
    /// </summary>
    private static async Task<List<WolListedServer>> LoadAuthenticatedWolServersAsync(LauncherConfig config, CancellationToken cancellationToken)
    {
        var helperPath = FindWolAuthHelperPath();
        if (string.IsNullOrWhiteSpace(helperPath))
        {
            return new List<WolListedServer>();
        }

        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = helperPath,
            WorkingDirectory = Path.GetDirectoryName(helperPath) ?? AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        process.Start();
        await process.StandardInput.WriteLineAsync(config.WolNick);
        await process.StandardInput.WriteLineAsync(config.WolPassword);
        await process.StandardInput.WriteLineAsync(config.WolSerial);
        // Closing standard input sends end-of-file after the three lines.
        process.StandardInput.Close();

        // Both streams are read at the same time, before the wait for exit, so a helper that fills
        // one pipe cannot stall while the other is still unread.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();

        // On cancellation the helper and its child processes are killed, and errors from a process
        // that already ended are ignored. WaitForExitAsync then throws OperationCanceledException,
        // which reaches LoadAsync as a WOL failure.
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
        });

        await process.WaitForExitAsync(cancellationToken);
        var stdout = await stdoutTask;
        var stderr = await stderrTask;

        // Output from a run that failed is discarded, even when it holds SERVER lines.
        if (process.ExitCode != 0)
        {
            return new List<WolListedServer>();
        }

        return ParseAuthenticatedHelperOutput(stdout, stderr);
    }

    /// <summary>
    /// Checks three fixed relative locations under each probe root, in that order, and returns the
    /// first file that exists, or null when none does.
    /// </summary>
    private static string? FindWolAuthHelperPath()
    {
        foreach (var root in EnumerateProbeRoots())
        {
            var candidates = new[]
            {
                Path.Combine(root, "bin", "Debug", "WolAuthHelper.exe"),
                Path.Combine(root, "bin", "VerifyFastWol", "WolAuthHelper.exe"),
                Path.Combine(root, "build", "WolAuthHelper", "Debug", "WolAuthHelper.exe")
            };

            var helperPath = candidates.FirstOrDefault(File.Exists);
            if (!string.IsNullOrWhiteSpace(helperPath))
            {
                return helperPath;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields the app's base directory and up to 7 of its ancestors, 8 levels, without
    /// duplicates. The working directory is not probed, so no helper placed there gets the WOL
    /// credentials. The first root containing any candidate path wins.
    /// </summary>
    private static IEnumerable<string> EnumerateProbeRoots()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var start in new[]
        {
            AppContext.BaseDirectory
        })
        {
            if (string.IsNullOrWhiteSpace(start))
            {
                continue;
            }

            var current = new DirectoryInfo(Path.GetFullPath(start));
            var depth = 0;

            while (current is not null && depth < 8)
            {
                var fullName = current.FullName;
                if (seen.Add(fullName))
                {
                    yield return fullName;
                }

                current = current.Parent;
                depth++;
            }
        }
    }

    /// <summary>
    /// Only lines that start with "SERVER" and a tab and have at least nine tab-separated fields
    /// are used: name, channel, host user, map, IP, port, players, max players. E.g.
    /// "SERVER\tFoo\t#foo\th\tmap\t\t\tx\t16" gives the default port, a blank IP with no
    /// authenticated address, 0 players and a cap of 16.
    /// </summary>
    private static List<WolListedServer> ParseAuthenticatedHelperOutput(string stdout, string stderr)
    {
        var results = new List<WolListedServer>();

        foreach (var rawLine in stdout.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (!line.StartsWith("SERVER\t", StringComparison.Ordinal))
            {
                continue;
            }

            var parts = line.Split('\t');
            if (parts.Length < 9)
            {
                continue;
            }

            // TryParse leaves 0 when it fails, so a missing or non-numeric count becomes 0.
            int.TryParse(parts[7], out var playerCount);
            int.TryParse(parts[8], out var maxPlayers);

            results.Add(new WolListedServer
            {
                DisplayName = parts[1].Trim(),
                ChannelName = parts[2].Trim(),
                HostUser = parts[3].Trim(),
                MapName = parts[4].Trim(),
                Ip = parts[5].Trim(),
                Port = string.IsNullOrWhiteSpace(parts[6]) ? DefaultWolPort : parts[6].Trim(),
                PlayerCount = playerCount,
                MaxPlayers = maxPlayers,
                IsAuthenticatedListing = true,
                HasAuthenticatedAddress = !string.IsNullOrWhiteSpace(parts[5].Trim())
            });
        }

        return results;
    }

    /// <summary>
    /// Finds an entry with the same channel or the same normalized display name; blank channels
    /// compare equal, and so do names that both normalize to empty, so such entries fold into the
    /// first one that shares that value. Entries with no match are appended. A matched entry takes
    /// incoming non-blank strings, keeps the larger counts, and its authenticated flags can only
    /// turn on.
    /// </summary>
    private static void MergeListedServer(ICollection<WolListedServer> combined, WolListedServer incoming)
    {
        var existing = combined.FirstOrDefault(item =>
            string.Equals(item.ChannelName, incoming.ChannelName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                NormalizeServerName(item.DisplayName),
                NormalizeServerName(incoming.DisplayName),
                StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            combined.Add(incoming);
            return;
        }

        // The display name is replaced only when it is blank or is just the channel name without
        // "#"; e.g. "foo" for channel "#foo" becomes the incoming "Foo Server". This check uses
        // the existing channel and must stay before the channel is overwritten.
        if (!string.IsNullOrWhiteSpace(incoming.DisplayName) &&
            (string.IsNullOrWhiteSpace(existing.DisplayName) ||
             string.Equals(existing.DisplayName, StripChannelPrefix(existing.ChannelName), StringComparison.OrdinalIgnoreCase)))
        {
            existing.DisplayName = incoming.DisplayName;
        }

        if (!string.IsNullOrWhiteSpace(incoming.ChannelName))
        {
            existing.ChannelName = incoming.ChannelName;
        }

        if (!string.IsNullOrWhiteSpace(incoming.HostUser))
        {
            existing.HostUser = incoming.HostUser;
        }

        if (!string.IsNullOrWhiteSpace(incoming.MapName))
        {
            existing.MapName = incoming.MapName;
        }

        // Counts keep the larger value, so a source that reports 0 cannot lower a known count.
        if (incoming.PlayerCount > existing.PlayerCount)
        {
            existing.PlayerCount = incoming.PlayerCount;
        }

        if (incoming.MaxPlayers > existing.MaxPlayers)
        {
            existing.MaxPlayers = incoming.MaxPlayers;
        }

        if (!string.IsNullOrWhiteSpace(incoming.Ip))
        {
            existing.Ip = incoming.Ip;
        }

        if (!string.IsNullOrWhiteSpace(incoming.Port))
        {
            existing.Port = incoming.Port;
        }

        if (incoming.HasAuthenticatedAddress)
        {
            existing.HasAuthenticatedAddress = true;
        }

        if (incoming.IsAuthenticatedListing)
        {
            existing.IsAuthenticatedListing = true;
        }
    }

    /// <summary>
    /// Skips whitespace and commas, then reads either a single-quoted string, in which a backslash
    /// takes the next character as is (so \' gives ' and \n gives n), or a bare value up to the
    /// next comma or ')'. It fails at end of text, on an unclosed quote, and on an empty bare
    /// value, while '' succeeds with an empty value. The cursor ends just past the token.
    /// </summary>
    private static bool TryReadJsValueToken(string text, ref int cursor, out string value)
    {
        value = string.Empty;

        while (cursor < text.Length && (char.IsWhiteSpace(text[cursor]) || text[cursor] == ','))
        {
            cursor++;
        }

        if (cursor >= text.Length)
        {
            return false;
        }

        if (text[cursor] == '\'')
        {
            cursor++;
            while (cursor < text.Length)
            {
                var ch = text[cursor++];
                if (ch == '\\' && cursor < text.Length)
                {
                    value += text[cursor++];
                    continue;
                }

                if (ch == '\'')
                {
                    return true;
                }

                value += ch;
            }

            return false;
        }

        var start = cursor;
        // A bare value stops before ')', so the next call starts on that ')', reads nothing and
        // returns false.
        while (cursor < text.Length && text[cursor] is not ',' and not ')')
        {
            cursor++;
        }

        value = text[start..cursor].Trim();
        return value.Length > 0;
    }

    /// <summary>
    /// Keeps what follows the first 41 characters of longer topics, strips trailing padding runs,
    /// cuts the text at the first map token, removes "(n/m)" counts, drops leading symbols other
    /// than '[', '!' and '~', and trims quotes, dots, commas, dashes and slashes. E.g. a tail of
    /// "My Server (3/16) C&amp;C_Field.mix" gives "My Server". If nothing is left, the channel name
    /// without "#" is used.
    /// </summary>
    private static string ExtractHtmlDisplayName(string channelName, string topic)
    {
        var tail = topic.Length > 41 ? topic[41..] : topic;
        tail = StripRepeatedPadding(tail).Trim();
        var mapMatch = MapRegex.Match(tail);
        if (mapMatch.Success)
        {
            tail = tail[..mapMatch.Index];
        }

        tail = PlayerCountsRegex.Replace(tail, string.Empty);
        tail = tail.Trim();

        // E.g. "- * Foo" loses '-' and then '*', with the spaces after each, and becomes "Foo".
        while (tail.Length > 0 && !char.IsLetterOrDigit(tail[0]) && tail[0] != '[' && tail[0] != '!' && tail[0] != '~')
        {
            tail = tail[1..].TrimStart();
        }

        if (tail.Length > 0)
        {
            tail = tail.Trim(' ', '\t', '\r', '\n', '\'', '`', '.', ',', '-', '/');
        }

        return string.IsNullOrWhiteSpace(tail) ? StripChannelPrefix(channelName) : tail;
    }

    /// <summary>
    /// Uses the same cut and padding strip as the display name, but the last map token wins; e.g.
    /// "Foo C&amp;C_Under.mix C&amp;C_Field.mix" gives "C&amp;C_Field.mix". No token gives an empty
    /// map.
    /// </summary>
    private static string ExtractHtmlMapName(string topic)
    {
        var tail = topic.Length > 41 ? topic[41..] : topic;
        tail = StripRepeatedPadding(tail);
        var matches = MapRegex.Matches(tail);
        if (matches.Count == 0)
        {
            return string.Empty;
        }

        return matches[^1].Value.Trim(' ', '\t', '\r', '\n', '\'', '`', '.', ',', '-', '/');
    }

    /// <summary>
    /// Both numbers must parse, so a match with digits too large for int gives 0 and 0; playerCount
    /// is reset even if the first parse had set it.
    /// </summary>
    private static void ExtractPlayerCounts(string topic, out int playerCount, out int maxPlayers)
    {
        var match = PlayerCountsRegex.Match(topic);
        if (match.Success &&
            int.TryParse(match.Groups[1].Value, out playerCount) &&
            int.TryParse(match.Groups[2].Value, out maxPlayers))
        {
            return;
        }

        playerCount = 0;
        maxPlayers = 0;
    }

    /// <summary>
    /// Removes eight-character runs of F or 0 from the end, case-insensitively and repeatedly; e.g.
    /// "abcFFFFFFFF00000000" becomes "abc", while a shorter run such as "0000" stays.
    /// </summary>
    private static string StripRepeatedPadding(string value)
    {
        var trimmed = value;
        while (trimmed.EndsWith("FFFFFFFF", StringComparison.OrdinalIgnoreCase) ||
               trimmed.EndsWith("00000000", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[..^8];
        }

        return trimmed;
    }

    /// <summary>
    /// Removes one leading '#', if present.
    /// </summary>
    private static string StripChannelPrefix(string channelName)
    {
        return channelName.StartsWith('#') ? channelName[1..] : channelName;
    }

    /// <summary>
    /// Gives the key used for every name comparison. A trailing "(n/m)" is removed, letters and
    /// digits are lower-cased, each run of spaces, tabs, dashes or underscores becomes one space,
    /// and every other character is dropped without leaving a gap. E.g. " [EU] Big_Server - 24/7
    /// (3/16)" becomes "eu big server 247".
    /// </summary>
    private static string NormalizeServerName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        trimmed = Regex.Replace(trimmed, @"\(\s*\d+\s*/\s*\d+\s*\)$", "").Trim();

        var normalized = new List<char>(trimmed.Length);
        var previousWasSpace = false;

        foreach (var ch in trimmed)
        {
            if (char.IsLetterOrDigit(ch))
            {
                normalized.Add(char.ToLowerInvariant(ch));
                previousWasSpace = false;
                continue;
            }

            // Separators before the first letter or digit are not added, and the final Trim
            // removes a trailing one.
            if ((ch == ' ' || ch == '\t' || ch == '-' || ch == '_') && normalized.Count > 0 && !previousWasSpace)
            {
                normalized.Add(' ');
                previousWasSpace = true;
            }
        }

        return new string(normalized.ToArray()).Trim();
    }

    /// <summary>
    /// Looks up the exact BuildKey first, then FindAlternateKey. A server with no match is stored
    /// as the incoming object itself, under its own key, so later merges change that object. On a
    /// match, flags are OR-ed, strings keep the existing non-blank value (Hostname also gives up
    /// "Unnamed Server"), start and end times fill only when missing, a password only turns on, and
    /// counts keep the maximum.
    /// </summary>
    private static void MergeServer(IDictionary<string, LiveServer> merged, LiveServer incoming)
    {
        var key = BuildKey(incoming);
        if (!merged.TryGetValue(key, out var existing))
        {
            // This lets a WOL entry keyed by channel or name join a W3D entry stored under its IP
            // and port; the matched server stays under its old key.
            var alternateKey = FindAlternateKey(merged, incoming);
            if (alternateKey is null || !merged.TryGetValue(alternateKey, out existing))
            {
                merged[key] = incoming;
                return;
            }
        }

        existing.Source = CombineSources(existing.Source, incoming.Source);
        existing.HasW3dData |= incoming.HasW3dData;
        existing.HasWolData |= incoming.HasWolData;
        existing.HasXwisListing |= incoming.HasXwisListing;
        existing.HasAuthenticatedWolData |= incoming.HasAuthenticatedWolData;
        existing.HasAuthenticatedWolAddress |= incoming.HasAuthenticatedWolAddress;
        existing.HasSavedAddressFallback |= incoming.HasSavedAddressFallback;
        existing.ListingId = PreferString(existing.ListingId, incoming.ListingId);
        existing.Game = PreferString(existing.Game, incoming.Game);
        existing.GameLabel = PreferString(existing.GameLabel, incoming.GameLabel);
        // Channel uses its own rule, where a "#" name beats plain text.
        existing.Channel = PreferChannel(existing, incoming);
        existing.HostUser = PreferString(existing.HostUser, incoming.HostUser);
        existing.Region = PreferString(existing.Region, incoming.Region);
        existing.Version = PreferString(existing.Version, incoming.Version);
        existing.Country = PreferString(existing.Country, incoming.Country);
        existing.CountryCode = PreferString(existing.CountryCode, incoming.CountryCode);
        existing.Hostname = PreferString(existing.Hostname, incoming.Hostname, "Unnamed Server");
        existing.Map = PreferString(existing.Map, incoming.Map);
        existing.NextMap = PreferString(existing.NextMap, incoming.NextMap);
        existing.Ip = PreferString(existing.Ip, incoming.Ip);
        existing.Port = PreferString(existing.Port, incoming.Port);
        existing.Remaining = PreferString(existing.Remaining, incoming.Remaining);
        if (existing.StartedAt is null && incoming.StartedAt is not null)
        {
            existing.StartedAt = incoming.StartedAt;
        }

        if (existing.EstimatedEndTime is null && incoming.EstimatedEndTime is not null)
        {
            existing.EstimatedEndTime = incoming.EstimatedEndTime;
        }

        if (incoming.PasswordRequired)
        {
            existing.PasswordRequired = true;
        }

        // Roster size and player count are read before the counts are raised, because
        // ShouldReplaceRoster compares the incoming data with the old values.
        var existingRosterCount = existing.Players.Count;
        var existingPlayerCount = existing.PlayerCount;
        if (incoming.PlayerCount > existing.PlayerCount)
        {
            existing.PlayerCount = incoming.PlayerCount;
        }

        if (incoming.MaxPlayers > existing.MaxPlayers)
        {
            existing.MaxPlayers = incoming.MaxPlayers;
        }

        // A replaced roster brings its teams only when the incoming side has some; otherwise teams
        // are filled only when none exist yet.
        if (ShouldReplaceRoster(existingRosterCount, existingPlayerCount, incoming))
        {
            existing.Players = incoming.Players;
            if (incoming.Teams.Count > 0)
            {
                existing.Teams = incoming.Teams;
            }
        }
        else if (existing.Teams.Count == 0 && incoming.Teams.Count > 0)
        {
            existing.Teams = incoming.Teams;
        }
    }

    /// <summary>
    /// Returns the key of the first stored server, in dictionary enumeration order, whose
    /// normalized hostname equals the incoming one and whose map and player cap do not conflict. A
    /// hostname that normalizes to empty never matches.
    /// </summary>
    private static string? FindAlternateKey(IDictionary<string, LiveServer> merged, LiveServer incoming)
    {
        var normalizedName = NormalizeServerName(incoming.Hostname);
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return null;
        }

        foreach (var pair in merged)
        {
            var candidate = pair.Value;
            if (!string.Equals(normalizedName, NormalizeServerName(candidate.Hostname), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!MapsLookCompatible(candidate.Map, incoming.Map))
            {
                continue;
            }

            if (!PlayerCapsLookCompatible(candidate.MaxPlayers, incoming.MaxPlayers))
            {
                continue;
            }

            return pair.Key;
        }

        return null;
    }

    /// <summary>
    /// Keeps current unless it is blank or equals ignoredCurrentValue case-insensitively; then
    /// takes incoming if non-blank, else current. E.g. ("Unnamed Server", "Foo", "Unnamed Server")
    /// gives "Foo", and ("", "") gives "".
    /// </summary>
    private static string PreferString(string current, string incoming, string ignoredCurrentValue = "")
    {
        return string.IsNullOrWhiteSpace(current) || string.Equals(current, ignoredCurrentValue, StringComparison.OrdinalIgnoreCase)
            ? string.IsNullOrWhiteSpace(incoming) ? current : incoming
            : current;
    }

    /// <summary>
    /// A channel starting with "#" wins over other text, the existing one first; e.g. existing
    /// "public" and incoming "#foo" give "#foo".
    /// </summary>
    private static string PreferChannel(LiveServer existing, LiveServer incoming)
    {
        if (LooksLikeWolChannel(existing.Channel))
        {
            return existing.Channel;
        }

        if (LooksLikeWolChannel(incoming.Channel))
        {
            return incoming.Channel;
        }

        return PreferString(existing.Channel, incoming.Channel);
    }

    /// <summary>
    /// Leading whitespace before "#" is allowed.
    /// </summary>
    private static bool LooksLikeWolChannel(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.TrimStart().StartsWith('#');
    }

    /// <summary>
    /// A blank map on either side counts as compatible; otherwise the maps must be equal after
    /// trimming, lower-casing and dropping one ".mix", e.g. "C&amp;C_Field.mix" and "c&amp;c_field"
    /// match.
    /// </summary>
    private static bool MapsLookCompatible(string existingMap, string incomingMap)
    {
        var left = NormalizeMapName(existingMap);
        var right = NormalizeMapName(incomingMap);
        return string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right) || string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Zero or negative caps count as unknown and match any cap.
    /// </summary>
    private static bool PlayerCapsLookCompatible(int existingMaxPlayers, int incomingMaxPlayers)
    {
        return existingMaxPlayers <= 0 || incomingMaxPlayers <= 0 || existingMaxPlayers == incomingMaxPlayers;
    }

    /// <summary>
    /// An empty incoming roster never replaces, an empty existing roster is always replaced, and a
    /// longer incoming roster wins. At equal or smaller size, a W3D incoming wins when its count is
    /// at least the old count; e.g. existing 6 names and count 8 against W3D 5 names and count 8
    /// gives a replacement.
    /// </summary>
    private static bool ShouldReplaceRoster(int existingRosterCount, int existingPlayerCount, LiveServer incoming)
    {
        if (incoming.Players.Count == 0)
        {
            return false;
        }

        if (existingRosterCount == 0)
        {
            return true;
        }

        if (incoming.Players.Count > existingRosterCount)
        {
            return true;
        }

        return incoming.HasW3dData && incoming.PlayerCount >= existingPlayerCount;
    }

    private static string NormalizeMapName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        if (trimmed.EndsWith(".mix", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[..^4];
        }

        return trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// Uses "ip:port" when an IP exists, so a blank port gives a trailing colon. Without an IP it
    /// uses "channel:" plus the lower-cased channel, and otherwise the normalized hostname, which
    /// may be empty.
    /// </summary>
    private static string BuildKey(LiveServer server)
    {
        if (!string.IsNullOrWhiteSpace(server.Ip))
        {
            return $"{server.Ip.Trim()}:{server.Port.Trim()}";
        }

        if (!string.IsNullOrWhiteSpace(server.Channel))
        {
            return $"channel:{server.Channel.Trim().ToLowerInvariant()}";
        }

        return NormalizeServerName(server.Hostname);
    }

    /// <summary>
    /// Appends incoming after ", " unless it is blank, equal, or already contained as a
    /// case-insensitive substring; e.g. "W3D" plus "WOL/XWIS" gives "W3D, WOL/XWIS", and adding
    /// "WOL/XWIS" again changes nothing.
    /// </summary>
    private static string CombineSources(string current, string incoming)
    {
        if (string.IsNullOrWhiteSpace(current))
        {
            return incoming;
        }

        if (string.IsNullOrWhiteSpace(incoming) || string.Equals(current, incoming, StringComparison.OrdinalIgnoreCase))
        {
            return current;
        }

        if (current.Contains(incoming, StringComparison.OrdinalIgnoreCase))
        {
            return current;
        }

        return $"{current}, {incoming}";
    }

    /// <summary>
    /// Null for null, empty or non-numeric text, and for values outside the int range.
    /// </summary>
    private static int? TryParseInt(string? value)
    {
        return int.TryParse(value, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Only servers that report players but have no roster are filled. They get copies of the
    /// cached players, and copies of the cached teams only if they have none, so cached objects and
    /// returned objects are separate instances.
    /// </summary>
    private static void RestoreCachedRosters(IReadOnlyList<LiveServer> servers)
    {
        foreach (var server in servers)
        {
            if (server.Players.Count > 0 || server.PlayerCount <= 0)
            {
                continue;
            }

            var cached = FindCachedRoster(server);
            if (cached is null)
            {
                continue;
            }

            server.Players = cached.Players.Select(ClonePlayer).ToArray();
            if (server.Teams.Count == 0 && cached.Teams.Count > 0)
            {
                server.Teams = cached.Teams.Select(CloneTeam).ToArray();
            }
        }
    }

    /// <summary>
    /// Each server with a roster stores one snapshot under both of its keys, replacing older
    /// entries; servers without a roster leave older entries in place.
    /// </summary>
    private static void UpdateRosterCache(IReadOnlyList<LiveServer> servers)
    {
        foreach (var server in servers)
        {
            if (server.Players.Count == 0)
            {
                continue;
            }

            var snapshot = new ServerRosterSnapshot
            {
                NormalizedName = NormalizeServerName(server.Hostname),
                NormalizedMap = NormalizeMapName(server.Map),
                PlayerCount = server.PlayerCount,
                Players = server.Players.Select(ClonePlayer).ToArray(),
                Teams = server.Teams.Select(CloneTeam).ToArray()
            };

            foreach (var key in GetRosterCacheKeys(server))
            {
                RosterCache[key] = snapshot;
            }
        }
    }

    /// <summary>
    /// The "key:" entry is tried before the "name:" entry, so a snapshot that fails the
    /// compatibility check under one key still leaves the other key to try.
    /// </summary>
    private static ServerRosterSnapshot? FindCachedRoster(LiveServer server)
    {
        foreach (var key in GetRosterCacheKeys(server))
        {
            if (RosterCache.TryGetValue(key, out var snapshot) && IsRosterSnapshotCompatible(server, snapshot))
            {
                return snapshot;
            }
        }

        return null;
    }

    /// <summary>
    /// Either key is skipped when it is blank; the address key can still exist when the normalized
    /// name is empty.
    /// </summary>
    private static IEnumerable<string> GetRosterCacheKeys(LiveServer server)
    {
        var serverKey = BuildKey(server);
        if (!string.IsNullOrWhiteSpace(serverKey))
        {
            yield return $"key:{serverKey}";
        }

        var normalizedName = NormalizeServerName(server.Hostname);
        if (!string.IsNullOrWhiteSpace(normalizedName))
        {
            yield return $"name:{normalizedName}";
        }
    }

    /// <summary>
    /// Requires equal normalized names, compatible maps and, when both counts are positive, a gap
    /// of at most 2; e.g. a server count of 10 rejects a snapshot count of 7 and accepts 8. A
    /// snapshot without players never matches.
    /// </summary>
    private static bool IsRosterSnapshotCompatible(LiveServer server, ServerRosterSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot.NormalizedName) || !string.Equals(NormalizeServerName(server.Hostname), snapshot.NormalizedName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!MapsLookCompatible(server.Map, snapshot.NormalizedMap))
        {
            return false;
        }

        if (server.PlayerCount > 0 && snapshot.PlayerCount > 0 && Math.Abs(server.PlayerCount - snapshot.PlayerCount) > 2)
        {
            return false;
        }

        return snapshot.Players.Count > 0;
    }

    /// <summary>
    /// A field-by-field copy, so changes to a returned player do not reach the cache entry.
    /// </summary>
    private static LivePlayer ClonePlayer(LivePlayer player)
    {
        return new LivePlayer
        {
            Name = player.Name,
            Team = player.Team,
            Score = player.Score,
            Kills = player.Kills,
            Deaths = player.Deaths,
            Ping = player.Ping,
            Time = player.Time
        };
    }

    private static LiveTeam CloneTeam(LiveTeam team)
    {
        return new LiveTeam
        {
            Id = team.Id,
            Name = team.Name,
            Score = team.Score,
            Kills = team.Kills,
            Deaths = team.Deaths
        };
    }

    /// <summary>
    /// Order matters. Hostname checks for halo and interim apex win over the raw game key, and map
    /// prefixes override a plain "telvelix" key. Empty or "telvelix" maps to "telvelix", and any other unmatched
    /// raw key passes through, which GetGameLabel labels "Other".
    /// </summary>
    private static string ClassifyGameKey(string? rawGame, string hostname, string map)
    {
        // Only the raw key is lower-cased; hostname and map checks ignore case and are substring
        // or prefix tests. E.g. raw "telvelix" with map "RA_Bar" gives "apb", and a null key with
        // any hostname containing the letters "halo" gives "renhalo".
        var value = (rawGame ?? string.Empty).Trim().ToLowerInvariant();
        var hostnameValue = hostname ?? string.Empty;
        var mapValue = map ?? string.Empty;

        if (hostnameValue.Contains("halo", StringComparison.OrdinalIgnoreCase)) return "renhalo";
        if (hostnameValue.Contains("interim apex", StringComparison.OrdinalIgnoreCase)) return "ia";
        if (value == "apb" || mapValue.StartsWith("RA_", StringComparison.OrdinalIgnoreCase)) return "apb";
        if (value == "ar" || mapValue.StartsWith("RA2_", StringComparison.OrdinalIgnoreCase) || hostnameValue.Contains("Apocalypse Rising", StringComparison.OrdinalIgnoreCase)) return "ar";
        if (value == "tsr" || mapValue.StartsWith("TS_", StringComparison.OrdinalIgnoreCase)) return "tsr";
        if (value == "woa" || value == "bfd" || mapValue.StartsWith("BFD_", StringComparison.OrdinalIgnoreCase) || hostnameValue.Contains("Battle for Dune", StringComparison.OrdinalIgnoreCase)) return "bfd";
        if (value == "ecw" || mapValue.StartsWith("ECW_", StringComparison.OrdinalIgnoreCase)) return "ecw";
        if (value == "ia") return "ia";
        if (value == "telvelix" || value == "") return "telvelix";
        return value;
    }

    /// <summary>
    /// Keys are matched case-sensitively, so they must be in the lower case that ClassifyGameKey
    /// returns.
    /// </summary>
    internal static string GetGameLabel(string gameKey)
    {
        return gameKey switch
        {
            "telvelix" => "Renegade",
            "renhalo" => "Renhalo",
            "apb" => "APB",
            "ar" => "Apocalypse Rising",
            "tsr" => "TSR",
            "bfd" => "Battle for Dune",
            "ecw" => "ECW",
            "ia" => "Interim Apex",
            _ => "Other"
        };
    }

    /// <summary>
    /// Saved servers need a name, IP and port. A name matches when the two normalized names are
    /// equal or one contains the other, and matches are ranked per candidate in order: a
    /// non-private IP replaces a private best, then a name without "Local" replaces a best with
    /// "Local", which can swap a public best back to a private one. E.g. for hostname "Foo", saved
    /// "Foo" on a 192.168 address and "Foo EU" on a public one both match, and "Foo EU" wins. Ties
    /// keep the earlier entry.
    /// </summary>
    private static bool TryResolveWolAddressFromSavedServers(LauncherConfig config, string displayName, out string ip, out string port)
    {
        ip = string.Empty;
        port = string.Empty;

        var normalizedName = NormalizeServerName(displayName);
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return false;
        }

        SavedServer? bestMatch = null;

        foreach (var savedServer in config.SavedServers)
        {
            if (string.IsNullOrWhiteSpace(savedServer.Name) ||
                string.IsNullOrWhiteSpace(savedServer.Ip) ||
                string.IsNullOrWhiteSpace(savedServer.Port))
            {
                continue;
            }

            var savedNormalized = NormalizeServerName(savedServer.Name);
            if (string.IsNullOrWhiteSpace(savedNormalized))
            {
                continue;
            }

            // A saved name matches on equality or on containment in either direction, so a short
            // saved name such as "telvelix" can match many hostnames.
            var directMatch = string.Equals(savedNormalized, normalizedName, StringComparison.OrdinalIgnoreCase) ||
                              normalizedName.Contains(savedNormalized, StringComparison.OrdinalIgnoreCase) ||
                              savedNormalized.Contains(normalizedName, StringComparison.OrdinalIgnoreCase);

            if (!directMatch)
            {
                continue;
            }

            if (bestMatch is null)
            {
                bestMatch = savedServer;
                continue;
            }

            if (IsPrivateIpv4Text(bestMatch.Ip) && !IsPrivateIpv4Text(savedServer.Ip))
            {
                bestMatch = savedServer;
                continue;
            }

            if (!savedServer.Name.Contains("Local", StringComparison.OrdinalIgnoreCase) &&
                bestMatch.Name.Contains("Local", StringComparison.OrdinalIgnoreCase))
            {
                bestMatch = savedServer;
            }
        }

        if (bestMatch is null)
        {
            return false;
        }

        ip = bestMatch.Ip;
        port = bestMatch.Port;
        return true;
    }

    /// <summary>
    /// Only the first two dotted parts are parsed: 10.x, 127.x, 192.168.x and 172.16 to 172.31
    /// count as private, while anything else, including IPv6 text and host names, does not.
    /// </summary>
    private static bool IsPrivateIpv4Text(string ipText)
    {
        if (string.IsNullOrWhiteSpace(ipText))
        {
            return false;
        }

        var parts = ipText.Split('.');
        if (parts.Length < 2 || !int.TryParse(parts[0], out var first) || !int.TryParse(parts[1], out var second))
        {
            return false;
        }

        return first == 10 ||
               first == 127 ||
               (first == 192 && second == 168) ||
               (first == 172 && second >= 16 && second <= 31);
    }

    /// <summary>
    /// Carries the WOL servers and the two source counts back to LoadAsync.
    /// </summary>
    private sealed class WolLoadResult
    {
        public List<LiveServer> Servers { get; init; } = new();
        public int WolApiCount { get; init; }
        public int XwisListingCount { get; init; }
    }

    /// <summary>
    /// Holds copies of the players and teams, together with the name, map and count that
    /// IsRosterSnapshotCompatible checks.
    /// </summary>
    private sealed class ServerRosterSnapshot
    {
        public string NormalizedName { get; init; } = string.Empty;
        public string NormalizedMap { get; init; } = string.Empty;
        public int PlayerCount { get; init; }
        public IReadOnlyList<LivePlayer> Players { get; init; } = Array.Empty<LivePlayer>();
        public IReadOnlyList<LiveTeam> Teams { get; init; } = Array.Empty<LiveTeam>();
    }

    /// <summary>
    /// Shape of one W3D feed entry; the port arrives as a number here, while the WOL API sends it
    /// as text.
    /// </summary>
    private sealed class W3dListing
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("game")]
        public string? Game { get; set; }

        [JsonPropertyName("channel")]
        public string? Channel { get; set; }

        [JsonPropertyName("region")]
        public string? Region { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("address")]
        public string? Address { get; set; }

        [JsonPropertyName("port")]
        public int? Port { get; set; }

        [JsonPropertyName("status")]
        public W3dStatus? Status { get; set; }
    }

    /// <summary>
    /// numplayers and maxplayers are non-nullable, so a missing value deserializes as 0.
    /// </summary>
    private sealed class W3dStatus
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("password")]
        public bool Password { get; set; }

        [JsonPropertyName("map")]
        public string? Map { get; set; }

        [JsonPropertyName("nextmap")]
        public string? NextMap { get; set; }

        [JsonPropertyName("numplayers")]
        public int NumPlayers { get; set; }

        [JsonPropertyName("maxplayers")]
        public int MaxPlayers { get; set; }

        [JsonPropertyName("started")]
        public DateTimeOffset? Started { get; set; }

        [JsonPropertyName("estimatedEndTime")]
        public DateTimeOffset? EstimatedEndTime { get; set; }

        [JsonPropertyName("remaining")]
        public string? Remaining { get; set; }

        [JsonPropertyName("teams")]
        public List<W3dTeam>? Teams { get; set; }

        [JsonPropertyName("players")]
        public List<W3dPlayer>? Players { get; set; }
    }

    private sealed class W3dTeam
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("score")]
        public int Score { get; set; }

        [JsonPropertyName("kills")]
        public int Kills { get; set; }

        [JsonPropertyName("deaths")]
        public int Deaths { get; set; }
    }

    /// <summary>
    /// Every field is nullable; the projection in LoadW3dServersAsync turns a missing team into -1
    /// and other missing numbers into 0.
    /// </summary>
    private sealed class W3dPlayer
    {
        [JsonPropertyName("team")]
        public int? Team { get; set; }

        [JsonPropertyName("nick")]
        public string? Nick { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("score")]
        public int? Score { get; set; }

        [JsonPropertyName("kills")]
        public int? Kills { get; set; }

        [JsonPropertyName("deaths")]
        public int? Deaths { get; set; }

        [JsonPropertyName("ping")]
        public int? Ping { get; set; }

        [JsonPropertyName("time")]
        public string? Time { get; set; }
    }

    /// <summary>
    /// Counts arrive as strings and are parsed through TryParseInt each time they are read;
    /// JsonIgnore keeps those computed properties out of serialization.
    /// </summary>
    private sealed class CncNetServer
    {
        [JsonPropertyName("country")]
        public string? Country { get; set; }

        [JsonPropertyName("countrycode")]
        public string? CountryCode { get; set; }

        [JsonPropertyName("ip")]
        public string? Ip { get; set; }

        [JsonPropertyName("hostport")]
        public string? HostPort { get; set; }

        [JsonPropertyName("numplayers")]
        public string? NumPlayersRaw { get; set; }

        [JsonPropertyName("maxplayers")]
        public string? MaxPlayersRaw { get; set; }

        [JsonPropertyName("password")]
        public string? Password { get; set; }

        [JsonPropertyName("mapname")]
        public string? MapName { get; set; }

        [JsonPropertyName("hostname")]
        public string? Hostname { get; set; }

        [JsonIgnore]
        public int? NumPlayers => TryParseInt(NumPlayersRaw);

        [JsonIgnore]
        public int? MaxPlayers => TryParseInt(MaxPlayersRaw);
    }

    /// <summary>
    /// Mutable, because MergeListedServer updates matched entries in place.
    /// </summary>
    private sealed class WolListedServer
    {
        public string DisplayName { get; set; } = string.Empty;
        public string ChannelName { get; set; } = string.Empty;
        public string HostUser { get; set; } = string.Empty;
        public string MapName { get; set; } = string.Empty;
        public string Ip { get; set; } = string.Empty;
        public string Port { get; set; } = string.Empty;
        public int PlayerCount { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsAuthenticatedListing { get; set; }
        public bool HasAuthenticatedAddress { get; set; }
    }
}
