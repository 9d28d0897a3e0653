/*
 * Tests how LiveServerService loads the W3D listing, the CnCNet list and the XWIS pages from files
 * served by ListingStandIn, and merges them into one list. The config saved first matters, because
 * saved servers supply addresses by name. The cases cover the full merge and its order, the
 * failure when every source fails, the W3D-only load, and WOL mode with a sign-in helper, where
 * DORTATOR_WOL_SERVERS_FILE holds the server lines the helper reports.
 */
using DortaTor.Models;
using DortaTor.Services;
using Xunit;

namespace DortaTor.Tests;

public sealed class LiveServerServiceTests
{
    internal const string W3dListing = """
        [
          {"id": "a1", "game": "telvelix", "region": "EU", "address": "10.0.0.5", "port": 4848,
           "status": {"name": "Big Field Server", "map": "C&C_Field.mix", "numplayers": 3, "maxplayers": 40,
             "teams": [{"id": 0, "name": "Nod", "score": 300}, {"id": 1, "name": "GDI", "score": 200}],
             "players": [{"team": 0, "nick": "Ann", "kills": 4}, {"team": 1, "nick": "Bob"}, {"team": 0, "name": "Cy"}, {"team": 1, "nick": " "}]}},
          {"id": "a2", "game": "telvelix", "address": "10.0.0.8", "port": 4850,
           "status": {"name": "Red Alert Base", "map": "RA_Volcano", "numplayers": 1, "maxplayers": 16,
             "players": [{"team": 1, "nick": "Dee"}]}},
          {"id": "a3", "game": "elsewhere", "address": "10.0.0.11", "port": 4848,
           "status": {"name": "Not This Game", "numplayers": 9}}
        ]
        """;

    /// <summary>
    /// Walls Server is passworded and appears only here, while Big Field repeats the W3D entry at
    /// the same address.
    /// </summary>
    internal const string CncNetList = """
        [
          {"country": "Germany", "countrycode": "DE", "ip": "10.0.0.5", "hostport": "4848", "numplayers": "3",
           "maxplayers": "40", "password": "0", "mapname": "C&C_Field.mix", "hostname": "Big Field Server"},
          {"ip": "10.0.0.6", "hostport": "4848", "numplayers": "8", "maxplayers": "32", "password": "1",
           "mapname": "C&C_Walls.mix", "hostname": "Walls Server"}
        ]
        """;

    /// <summary>
    /// The lines are tab-separated, and only the first one names a server from the other lists,
    /// Walls Server.
    /// </summary>
    private const string XwisPure = "Walls Server\t#walls\tRG\nTiberian Sun\t#ts\tTS\n";

    /// <summary>
    /// This is a page entry for Tiberium Hideout with its channel, counts of 5 of 16 and its map,
    /// but no address.
    /// </summary>
    private static readonly string XwisHtml =
        "<script>p16(new Array('#hideout','" + new string('x', 41) + "Tiberium Hideout (5/16) C&C_Hourglass.mix',0,'0'),new Array(1));</script>";

    [Fact]
    public async Task LoadAsync_MergesTheListingsIntoOneListByPlayerCount()
    {
        // The saved server shares its name with the XWIS-only entry and gives that entry an
        // address, as checked below.
        new LauncherConfigService().Save(new LauncherConfig
        {
            SavedServers = [new SavedServer { Name = "Tiberium Hideout", Ip = "10.0.0.9", Port = "4849" }]
        });
        ListingStandIn.Serve(("w3d.json", W3dListing), ("cncnet.json", CncNetList), ("xwis-pure.txt", XwisPure), ("xwis.html", XwisHtml));

        var result = await new LiveServerService().LoadAsync();

        // Servers are ordered by player count, highest first: Walls 8, Hideout 5, Big Field 3 and
        // Red Alert 1.
        Assert.Equal(["Walls Server", "Tiberium Hideout", "Big Field Server", "Red Alert Base"], result.Servers.Select(server => server.Hostname));

        // In both the W3D listing and the CnCNet list: once, with the W3D roster and teams.
        var field = result.Servers[2];
        Assert.True(field.HasW3dData && field.HasWolData);
        // The roster leaves out the blank nick and takes Cy from name, which leaves three players.
        Assert.Equal(["Ann", "Bob", "Cy"], field.Players.Select(player => player.Name));
        Assert.Equal(["Nod", "GDI"], field.Teams.Select(team => team.Name));
        Assert.Equal(("telvelix", "Renegade", "Germany"), (field.Game, field.GameLabel, field.Country));
        Assert.Equal(("apb", "APB"), (result.Servers[3].Game, result.Servers[3].GameLabel));

        // A CnCNet server named in the XWIS listing takes its channel.
        var walls = result.Servers[0];
        Assert.Equal(("#walls", "10.0.0.6:4848"), (walls.Channel, walls.AddressText));
        // The CnCNet password value of 1 makes PasswordRequired true.
        Assert.True(walls.HasXwisListing && walls.PasswordRequired);

        // Only on the XWIS page, with no address: a saved server of the same name gives one.
        var hideout = result.Servers[1];
        Assert.Equal(("#hideout", "C&C_Hourglass.mix", 5, 16), (hideout.Channel, hideout.Map, hideout.PlayerCount, hideout.MaxPlayers));
        Assert.Equal("10.0.0.9:4849", hideout.AddressText);
        Assert.True(hideout.HasSavedAddressFallback);
    }

    [Fact]
    public async Task LoadAsync_ThrowsWhenEverySourceFails_AndReturnsWhatOneSourceGave()
    {
        new LauncherConfigService().Save(new LauncherConfig());
        var service = new LiveServerService();

        ListingStandIn.Serve();
        // With no files served, every source answers 404, and the load throws HttpRequestException
        // instead of returning an empty list.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.LoadAsync());

        ListingStandIn.Serve(("cncnet.json", CncNetList));
        var result = await service.LoadAsync();
        // Only CnCNet answers, so its two servers come back by player count, Walls with 8 before
        // Big Field with 3, and neither carries W3D data.
        Assert.Equal(["Walls Server", "Big Field Server"], result.Servers.Select(server => server.Hostname));
        Assert.All(result.Servers, server => Assert.False(server.HasW3dData));
    }

    [Fact]
    public async Task LoadW3dOnlyAsync_ReturnsTheW3dServersOnly()
    {
        ListingStandIn.Serve(("w3d.json", W3dListing), ("cncnet.json", CncNetList), ("xwis-pure.txt", XwisPure));

        // CnCNet and XWIS are served as well, yet only the W3D servers come back and none of them
        // carries WOL data.
        var servers = await new LiveServerService().LoadW3dOnlyAsync();

        Assert.Equal(["Big Field Server", "Red Alert Base"], servers.Select(server => server.Hostname));
        Assert.All(servers, server => Assert.False(server.HasWolData));
    }

    [Fact]
    public async Task LoadAsync_InWolMode_ListsTheSignInHelpersServers()
    {
        // The helper's place is bin/Debug under the test binaries' folder, and the finally block
        // deletes the file installed there.
        var helper = Path.Combine(AppContext.BaseDirectory, "bin", "Debug", "WolAuthHelper.exe");
        var workingFolder = Directory.GetCurrentDirectory();
        var serversFile = Path.Combine(TestEnvironment.NewTempFolder(), "servers.txt");
        // Each line starts with SERVER followed by tab-separated fields. Pedestal Wars has an IP
        // but an empty port, which comes back as 4848 below, and the Walls line has only a name,
        // channel and host.
        File.WriteAllLines(serversFile,
        [
            "SERVER\tPedestal Wars\t#pedestal\thostbot\tC&C_Islands.mix\t10.0.0.7\t\t5\t20",
            "SERVER\tWalls Server\t#wallsauth\twallhost\t\t\t\t0\t0"
        ]);
        Environment.SetEnvironmentVariable("DORTATOR_WOL_SERVERS_FILE", serversFile);
        // WOL mode is on and its credentials are filled in for the loads below.
        new LauncherConfigService().Save(new LauncherConfig { WolModeEnabled = true, WolNick = "ann", WolPassword = "secret", WolSerial = "1234" });
        ListingStandIn.Serve(("cncnet.json", CncNetList));

        try
        {
            // A helper below the working directory, outside the app's folders, is never started.
            Directory.SetCurrentDirectory(TestEnvironment.NewTempFolder());
            // This copy lives under the temporary working folder, so it is not started and
            // Pedestal Wars must not appear.
            InstallHelper(Path.Combine(Directory.GetCurrentDirectory(), "bin", "Debug", "WolAuthHelper.exe"));
            Assert.DoesNotContain((await new LiveServerService().LoadAsync()).Servers, server => server.Hostname == "Pedestal Wars");

            // Installed under the test binaries' folder, the helper does run and its servers are
            // merged into the list.
            InstallHelper(helper);
            var servers = (await new LiveServerService().LoadAsync()).Servers;

            var pedestal = Assert.Single(servers, server => server.Hostname == "Pedestal Wars");
            // A server that came from the helper reports WOL auth as its source.
            Assert.Equal(("10.0.0.7:4848", "#pedestal", "hostbot", "WOL auth"), (pedestal.AddressText, pedestal.Channel, pedestal.HostUser, pedestal.Source));
            Assert.True(pedestal.HasAuthenticatedWolAddress);

            // A CnCNet server that the helper lists takes the helper's channel and host.
            var walls = Assert.Single(servers, server => server.Hostname == "Walls Server");
            Assert.Equal(("10.0.0.6:4848", "#wallsauth", "wallhost"), (walls.AddressText, walls.Channel, walls.HostUser));
            Assert.True(walls.HasAuthenticatedWolData);
        }
        finally
        {
            // Restores the working folder, the helper file and an empty config, so the rest of the
            // run sees the usual state.
            Directory.SetCurrentDirectory(workingFolder);
            File.Delete(helper);
            new LauncherConfigService().Save(new LauncherConfig());
        }
    }

    /// <summary>
    /// Copies the shell script from TestEnvironment.StubPath under the .exe name and marks it
    /// executable for its owner, so it can run as a program on Unix.
    /// </summary>
    private static void InstallHelper(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(TestEnvironment.StubPath("WolAuthHelper", "WolAuthHelper.sh"), path, overwrite: true);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
