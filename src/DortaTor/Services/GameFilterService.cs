using DortaTor.Models;

namespace DortaTor.Services;

/// <summary>
/// The games shown in the server and player lists. One shared instance, so a switch on GamesPage
/// filters every page at once.
/// </summary>
public sealed class GameFilterService
{
    /// <summary>
    /// The game keys LiveServerService classifies servers into.
    /// </summary>
    private static readonly string[] GameKeys = ["telvelix", "renhalo", "apb", "ar", "tsr", "bfd", "ecw", "ia"];

    private GameFilterService()
    {
        Options = GameKeys
            .Select(key => new GameFilterOption { Key = key, Label = LiveServerService.GetGameLabel(key) })
            .ToArray();
    }

    public static GameFilterService Instance { get; } = new();

    public IReadOnlyList<GameFilterOption> Options { get; }

    public event EventHandler? FiltersChanged;

    /// <summary>
    /// Raises FiltersChanged even when the option already holds the value, because the two-way
    /// binding on GamesPage sets IsEnabled before the switch's Toggled handler calls this.
    /// </summary>
    public void SetEnabled(string key, bool isEnabled)
    {
        var option = FindOption(key);
        if (option is null)
        {
            return;
        }

        option.IsEnabled = isEnabled;
        FiltersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A game key with no option always matches, so an unknown game is never hidden.
    /// </summary>
    public bool Matches(string gameKey) => FindOption(gameKey)?.IsEnabled ?? true;

    private GameFilterOption? FindOption(string key) =>
        Options.FirstOrDefault(option => string.Equals(option.Key, key, StringComparison.OrdinalIgnoreCase));
}
