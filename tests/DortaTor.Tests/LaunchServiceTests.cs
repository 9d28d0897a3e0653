/*
 * Tests LaunchService by pointing DORTATOR_GAME_ARGS_FILE at a fresh file and reading back the
 * lines that appear there, one per started game, with arguments split by tabs. It covers a single
 * launch, the refusals that stop a launch before anything runs, and the dev sequence of numbered
 * clients, including the guard against running two batches at once.
 */
using DortaTor.Models;
using DortaTor.Services;
using Xunit;

namespace DortaTor.Tests;

public sealed class LaunchServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own file in a new temp
    /// folder, and that file starts out absent.
    /// </summary>
    private readonly string _argsFile = Path.Combine(TestEnvironment.NewTempFolder(), "launch-args.txt");

    public LaunchServiceTests()
    {
        // The variable is process-wide, so it is set again for each test and that test's launches
        // write to its own file.
        Environment.SetEnvironmentVariable("DORTATOR_GAME_ARGS_FILE", _argsFile);
    }

    private static LauncherConfig GameConfig(string nick) => new()
    {
        GamePath = TestEnvironment.StubPath("game", "game.sh"),
        NetPlayerName = nick
    };

    [Fact]
    public void Launch_StartsTheGameWithConnectAndNick()
    {
        // The nick has surrounding spaces and embedded quotes, which shows how it is cleaned
        // before it reaches the command line.
        var result = new LaunchService().Launch(GameConfig(" Big \"Ann\" "), "10.0.0.5", "4848");

        Assert.True(result.Success, result.Message);
        var lines = TestEnvironment.WaitForLines(_argsFile, 1);
        // The nick is trimmed, its quotes dropped, and it stays one argument despite the space.
        Assert.Equal(["+connect", "10.0.0.5:4848", "+NetPlayerName", "Big Ann"], Assert.Single(lines).Split('\t'));
    }

    [Fact]
    public void Launch_RefusesMissingGamePathBadPortAndBlankNick()
    {
        var launcher = new LaunchService();

        var missingPath = launcher.Launch(new LauncherConfig { GamePath = "/nowhere/game.exe", NetPlayerName = "Ann" }, "10.0.0.5", "4848");
        Assert.False(missingPath.Success);
        Assert.Equal("Set a valid game path in Settings before connecting.", missingPath.Message);

        // 0 and 65536 fall just outside 1 to 65535, and a non-number fails as well; all three give
        // the same message.
        foreach (var port in new[] { "0", "65536", "port" })
        {
            var badPort = launcher.Launch(GameConfig("Ann"), "10.0.0.5", port);
            Assert.False(badPort.Success);
            Assert.Equal("Server port must be a number between 1 and 65535.", badPort.Message);
        }

        var blankNick = launcher.Launch(GameConfig("  "), "10.0.0.5", "4848");
        Assert.False(blankNick.Success);
        Assert.Equal("Set a nick in Settings before connecting.", blankNick.Message);

        // None of the refused launches started the game, so the args file was never written.
        Assert.False(File.Exists(_argsFile));
    }

    [Fact]
    public async Task LaunchDevSequence_StartsNumberedClientsWithMulti()
    {
        var config = GameConfig("Dev");
        // A count of 3 starting at number 5 gives the nicks Dev5, Dev6 and Dev7, and a zero delay
        // keeps the test quick.
        config.DevLaunchCount = 3;
        config.DevStartNumber = 5;
        config.DevUseMulti = true;
        config.DevLaunchDelayMs = 0;

        var result = await new LaunchService().LaunchDevSequenceAsync(config, "10.0.0.5", "4848");

        Assert.True(result.Success, result.Message);
        var lines = TestEnvironment.WaitForLines(_argsFile, 3);
        // The lines are compared after sorting, because the clients may write in any order.
        Assert.Equal(
            ["+multi\t+connect\t10.0.0.5:4848\t+NetPlayerName\tDev5", "+multi\t+connect\t10.0.0.5:4848\t+NetPlayerName\tDev6", "+multi\t+connect\t10.0.0.5:4848\t+NetPlayerName\tDev7"],
            lines.Order());
    }

    [Fact]
    public async Task LaunchDevSequence_RefusesASecondBatchWhileOneRuns()
    {
        var config = GameConfig("Dev");
        config.DevLaunchCount = 2;
        // A 500 ms delay keeps the two-client batch running long enough for the second call to
        // find it still in progress.
        config.DevLaunchDelayMs = 500;
        var launcher = new LaunchService();

        // This call is not awaited yet, so the batch is still running when the second call
        // arrives.
        var first = launcher.LaunchDevSequenceAsync(config, "10.0.0.5", "4848");
        var second = await launcher.LaunchDevSequenceAsync(config, "10.0.0.5", "4848");

        Assert.False(second.Success);
        Assert.Equal("A dev client launch is already in progress.", second.Message);
        Assert.True((await first).Success);
        // Once the first batch ends, the next one may start.
        Assert.True((await launcher.LaunchDevSequenceAsync(config, "10.0.0.5", "4848")).Success);
    }
}
