namespace DortaTor.Models;

/// <summary>
/// One player of a server roster. Team is 0 or 1 for the two sides and -1 when unknown.
/// </summary>
public sealed class LivePlayer
{
    public string Name { get; set; } = string.Empty;
    public int Team { get; set; } = -1;
    public int Score { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int Ping { get; set; }
    public string Time { get; set; } = string.Empty;
}
