namespace DortaTor.Models;

/// <summary>
/// One nick on the friends watch list.
/// </summary>
public sealed class FriendEntry
{
    public string Nick { get; set; } = string.Empty;
}
