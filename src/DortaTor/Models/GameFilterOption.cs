namespace DortaTor.Models;

/// <summary>
/// One game of the game filter; GamesPage binds IsEnabled two-way to its switch.
/// </summary>
public sealed class GameFilterOption
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
}
