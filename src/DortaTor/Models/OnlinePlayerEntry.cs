using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ColorHelper = Microsoft.UI.ColorHelper;

namespace DortaTor.Models;

/// <summary>
/// One player on one server, flattened for the player lists. Only IsExpanded raises
/// PropertyChanged; the texts and the ping brush are made when they are read.
/// </summary>
public sealed class OnlinePlayerEntry : INotifyPropertyChanged
{
    private bool _isExpanded;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; set; } = string.Empty;
    public string Game { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public string Map { get; set; } = string.Empty;
    public int Team { get; set; } = -1;
    public string Country { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;

    /// <summary>
    /// "ip:port", or empty when the server has no joinable address.
    /// </summary>
    public string Address { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string FeedFlags { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int Score { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int Ping { get; set; }
    public string Time { get; set; } = string.Empty;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
                return;

            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    public string MapText => LiveServer.FormatMap(Map);

    public string PlayingOnText => string.IsNullOrWhiteSpace(MapText)
        ? $"Playing on {ServerName}"
        : $"Playing on {ServerName} ({MapText})";

    public string ScoreText => $"Score {Score}";
    public string KillsText => $"Kills {Kills}";
    public string DeathsText => $"Deaths {Deaths}";

    /// <summary>
    /// Kills per death with two decimals; with no deaths the kills alone: 7 kills, 0 deaths reads
    /// "K/D 7.00".
    /// </summary>
    public string KdLabelText => $"K/D {(Deaths > 0 ? (double)Kills / Deaths : Kills):0.00}";

    public string PingLabelText => $"{Ping} ms";

    public string TimeLabelText => string.IsNullOrWhiteSpace(Time) ? "Time -" : $"Time {Time}";

    /// <summary>
    /// Green under 100 ms, amber under 200 ms, red above; gray when no ping is known.
    /// </summary>
    public Brush PingIndicatorBrush => new SolidColorBrush(Ping switch
    {
        <= 0 => ColorHelper.FromArgb(255, 130, 138, 148),
        < 100 => ColorHelper.FromArgb(255, 86, 184, 96),
        < 200 => ColorHelper.FromArgb(255, 222, 170, 60),
        _ => ColorHelper.FromArgb(255, 214, 87, 87)
    });

    /// <summary>
    /// A team of -1 means the listing gave none, and the team dot and stats are hidden.
    /// </summary>
    public Visibility TeamIconVisibility => Team >= 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NodIconVisibility => Team == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility GdiIconVisibility => Team == 1 ? Visibility.Visible : Visibility.Collapsed;
}
