/*
 * Holds one server's data in plain settable properties and derives every display string and
 * visibility from them each time one is read. IsExpanded is the only state changed in place and
 * the only property that notifies. Team views look teams up by Id 0 and 1 and players by their own
 * Team field, and both score bars share one maximum so they sit on the same scale. FormatMap is
 * static and internal, so the player entries can use it too.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;

namespace DortaTor.Models;

/// <summary>
/// One live server, merged from the W3D listing, the CnCNet list and the XWIS listings. Team 0 is
/// the red (Nod) side and team 1 the gold (GDI) side. Only IsExpanded raises PropertyChanged; the
/// texts are worked out from the data each time they are read.
/// </summary>
public sealed class LiveServer : INotifyPropertyChanged
{
    /// <summary>
    /// The number of names RosterPreviewText shows before it counts the rest.
    /// </summary>
    private const int RosterPreviewCount = 5;
    /// <summary>
    /// Backing field for IsExpanded.
    /// </summary>
    private bool _isExpanded;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ListingId { get; set; } = string.Empty;
    public string Game { get; set; } = string.Empty;
    public string GameLabel { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public string HostUser { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public string Map { get; set; } = string.Empty;
    public string NextMap { get; set; } = string.Empty;
    public string Ip { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
    public int PlayerCount { get; set; }
    public int MaxPlayers { get; set; }
    public bool PasswordRequired { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EstimatedEndTime { get; set; }
    public string Remaining { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public bool HasW3dData { get; set; }
    public bool HasWolData { get; set; }
    public bool HasXwisListing { get; set; }
    public bool HasAuthenticatedWolData { get; set; }
    public bool HasAuthenticatedWolAddress { get; set; }
    public bool HasSavedAddressFallback { get; set; }
    /// <summary>
    /// Both lists start as empty arrays, so the derived properties can count and enumerate them
    /// without null checks.
    /// </summary>
    public IReadOnlyList<LiveTeam> Teams { get; set; } = Array.Empty<LiveTeam>();
    public IReadOnlyList<LivePlayer> Players { get; set; } = Array.Empty<LivePlayer>();

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Setting the value it already holds raises no event.
            if (_isExpanded == value)
                return;

            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    public string DisplayMap => FormatMap(Map);
    public string DisplayNextMap => FormatMap(NextMap);

    /// <summary>
    /// With MaxPlayers of 0 or less the limit is left out: 12 of 16 reads "12/16 players", and 12
    /// with a max of 0 reads "12 players".
    /// </summary>
    public string PlayersText => MaxPlayers > 0
        ? $"{PlayerCount}/{MaxPlayers} players"
        : $"{PlayerCount} players";

    /// <summary>
    /// "ip:port" when both parts are known; pages test for "listing only" to tell a server that
    /// cannot be joined.
    /// </summary>
    public string AddressText => string.IsNullOrWhiteSpace(Ip) || string.IsNullOrWhiteSpace(Port)
        ? "listing only"
        : $"{Ip.Trim()}:{Port.Trim()}";

    /// <summary>
    /// Blank parts are dropped before joining, but a blank map is first turned into "Unknown map",
    /// so that part always stays: no game label, no map and 3 of 0 players read "Unknown map | 3
    /// players".
    /// </summary>
    public string MapSummaryText => string.Join(" | ", new[]
    {
        GameLabel,
        string.IsNullOrWhiteSpace(DisplayMap) ? "Unknown map" : DisplayMap,
        PlayersText
    }.Where(part => !string.IsNullOrWhiteSpace(part)));

    public string FeedFlagsText
    {
        get
        {
            // Flags appear in this fixed order; with none set the text is empty, and DetailText
            // then leaves out its Feeds line.
            var flags = new List<string>();
            if (HasW3dData) flags.Add("W3D");
            if (HasWolData) flags.Add("WOL");
            if (HasXwisListing) flags.Add("XWIS");
            if (HasAuthenticatedWolData) flags.Add("WOL auth");
            if (HasSavedAddressFallback) flags.Add("saved address");
            return string.Join(", ", flags);
        }
    }

    /// <summary>
    /// The first five names, then how many more there are: "A, B, C, D, E +2 more".
    /// </summary>
    public string RosterPreviewText
    {
        get
        {
            var preview = string.Join(", ", Players.Take(RosterPreviewCount).Select(player => player.Name));
            // Exactly five players get no suffix, and an empty roster gives an empty string.
            return Players.Count > RosterPreviewCount
                ? $"{preview} +{Players.Count - RosterPreviewCount} more"
                : preview;
        }
    }

    /// <summary>
    /// Unlike the preview, an empty roster here gets a message, not an empty string.
    /// </summary>
    public string AllPlayerNamesText => Players.Count == 0
        ? "No player roster available."
        : string.Join(", ", Players.Select(player => player.Name));

    /// <summary>
    /// Without team data the roster is shown as one list of names instead of the two sides.
    /// </summary>
    public Visibility TeamRosterFallbackVisibility => Teams.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TeamSummaryVisibility => Teams.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string NodPlayerNamesText => TeamPlayerNames(0);
    public Visibility NodPlayersVisibility => HasTeamPlayers(0) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Both maxima return one shared value, which keeps the two bars on one scale.
    /// </summary>
    public double NodTeamBarMaximum => TeamBarMaximum;
    /// <summary>
    /// A negative score is drawn as an empty bar, while the bar text still shows the real score.
    /// </summary>
    public double NodTeamBarValue => Math.Max(0, TeamScore(0));
    public string NodTeamBarText => TeamBarText(0);

    public string GdiPlayerNamesText => TeamPlayerNames(1);
    public Visibility GdiPlayersVisibility => HasTeamPlayers(1) ? Visibility.Visible : Visibility.Collapsed;
    public double GdiTeamBarMaximum => TeamBarMaximum;
    public double GdiTeamBarValue => Math.Max(0, TeamScore(1));
    public string GdiTeamBarText => TeamBarText(1);

    public string DetailText
    {
        get
        {
            var lines = new List<string>();
            AddDetail(lines, "Game", GameLabel);
            AddDetail(lines, "Address", AddressText);
            AddDetail(lines, "Channel", Channel);
            AddDetail(lines, "Host", HostUser);
            AddDetail(lines, "Map", DisplayMap);
            AddDetail(lines, "Next map", DisplayNextMap);
            AddDetail(lines, "Players", PlayersText);
            AddDetail(lines, "Password", PasswordRequired ? "yes" : "no");
            AddDetail(lines, "Region", Region);
            AddDetail(lines, "Country", Country);
            AddDetail(lines, "Version", Version);
            // Shown in local time in the short general format; with no start time the value is
            // empty and AddDetail skips the line.
            AddDetail(lines, "Started", StartedAt?.ToLocalTime().ToString("g") ?? string.Empty);
            AddDetail(lines, "Remaining", Remaining);
            AddDetail(lines, "Feeds", FeedFlagsText);
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Only a ".mix" ending is dropped, in any case: "C&C_Field.mix" reads "C&C_Field".
    /// </summary>
    internal static string FormatMap(string map)
    {
        var trimmed = (map ?? string.Empty).Trim();
        // The range drops the four characters of ".mix"; a name that is only ".mix" becomes empty.
        return trimmed.EndsWith(".mix", StringComparison.OrdinalIgnoreCase) ? trimmed[..^4] : trimmed;
    }

    /// <summary>
    /// Both bars share the higher of the two scores as their maximum, so the leading side fills
    /// its bar.
    /// </summary>
    private double TeamBarMaximum => Math.Max(1, Math.Max(TeamScore(0), TeamScore(1)));

    /// <summary>
    /// A side missing from Teams scores 0. With scores 150 and 90, both bars get a maximum of 150;
    /// with no teams, both scores are 0 and the shared maximum is 1.
    /// </summary>
    private int TeamScore(int teamId) => Teams.FirstOrDefault(team => team.Id == teamId)?.Score ?? 0;

    /// <summary>
    /// This reads the player's own Team field, whether or not Teams has an entry for that side.
    /// </summary>
    private bool HasTeamPlayers(int teamId) => Players.Any(player => player.Team == teamId);

    private string TeamPlayerNames(int teamId) =>
        string.Join(", ", Players.Where(player => player.Team == teamId).Select(player => player.Name));

    private string TeamBarText(int teamId)
    {
        // Without a team entry the name falls back to the Id: a missing side 1 with three players
        // reads "Team 1: 0 points, 3 player(s)".
        var name = Teams.FirstOrDefault(team => team.Id == teamId)?.Name ?? $"Team {teamId}";
        var players = Players.Count(player => player.Team == teamId);
        return $"{name}: {TeamScore(teamId)} points, {players} player(s)";
    }

    private static void AddDetail(List<string> lines, string label, string value)
    {
        // A blank value adds no line, so details without data take no room.
        if (!string.IsNullOrWhiteSpace(value))
        {
            // The label is padded to ten characters and left-aligned, so the values start in the
            // same column in a fixed-width font: "Map       Field".
            lines.Add($"{label,-10}{value}");
        }
    }
}
