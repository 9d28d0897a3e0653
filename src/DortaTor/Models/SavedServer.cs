namespace DortaTor.Models;

/// <summary>
/// A server the user kept, by name and address; the tray menu and the dev page list these.
/// </summary>
public sealed class SavedServer
{
    public string Name { get; set; } = string.Empty;
    public string Ip { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
}
