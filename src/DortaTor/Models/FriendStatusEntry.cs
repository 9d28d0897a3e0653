using Microsoft.UI.Xaml;

namespace DortaTor.Models;

/// <summary>
/// A watched friend with where the latest refresh found them.
/// </summary>
public sealed class FriendStatusEntry
{
    public string Nick { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
    public string ServerName { get; set; } = string.Empty;
    public string Map { get; set; } = string.Empty;
    public string Ip { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;

    /// <summary>
    /// Join shows only for an online friend whose server has an address.
    /// </summary>
    public Visibility JoinVisibility => IsOnline && !string.IsNullOrWhiteSpace(Ip) && !string.IsNullOrWhiteSpace(Port)
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string SummaryText
    {
        get
        {
            if (!IsOnline)
                return "Offline";

            return string.IsNullOrWhiteSpace(Map)
                ? $"Online on {ServerName}"
                : $"Online on {ServerName} ({Map})";
        }
    }
}
