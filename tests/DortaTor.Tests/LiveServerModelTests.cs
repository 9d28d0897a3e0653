/*
 * Checks the display values that LiveServer derives. An address appears only when both the IP and
 * the port are set, and the rosters, scores and bar values are split by side, with team 0 as Nod
 * and team 1 as GDI.
 */
using DortaTor.Models;
using Microsoft.UI.Xaml;
using Xunit;

namespace DortaTor.Tests;

public sealed class LiveServerModelTests
{
    [Fact]
    public void AServerWithoutIpOrPort_IsListingOnly()
    {
        Assert.Equal("listing only", new LiveServer { Ip = "10.0.0.5" }.AddressText);
        Assert.Equal("listing only", new LiveServer { Port = "4848" }.AddressText);
        Assert.Equal("10.0.0.5:4848", new LiveServer { Ip = "10.0.0.5", Port = "4848" }.AddressText);
    }

    [Fact]
    public void Team0IsTheNodSide_Team1TheGdiSide()
    {
        var server = new LiveServer
        {
            Teams = [new LiveTeam { Id = 0, Name = "Nod", Score = 300 }, new LiveTeam { Id = 1, Name = "GDI", Score = 1200 }],
            Players = [new LivePlayer { Name = "Ann", Team = 0 }, new LivePlayer { Name = "Bob", Team = 1 }, new LivePlayer { Name = "Cy", Team = 0 }]
        };

        Assert.Equal("Ann, Cy", server.NodPlayerNamesText);
        Assert.Equal("Bob", server.GdiPlayerNamesText);
        // Both bars share one maximum, the higher of the two scores. Here that is GDI's 1200, so
        // Nod's 300 fills a quarter of its bar.
        Assert.Equal((1200d, 300d, 1200d), (server.NodTeamBarMaximum, server.NodTeamBarValue, server.GdiTeamBarValue));
        Assert.Equal("Nod: 300 points, 2 player(s)", server.NodTeamBarText);
        Assert.Equal(Visibility.Visible, server.TeamSummaryVisibility);
        Assert.Equal(Visibility.Collapsed, server.TeamRosterFallbackVisibility);
    }
}
