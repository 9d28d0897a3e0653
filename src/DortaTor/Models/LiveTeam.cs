namespace DortaTor.Models;

/// <summary>
/// One side of a match as the W3D listing reports it; Id 0 is the red side, 1 the gold side.
/// </summary>
public sealed class LiveTeam
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Score { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }
}
