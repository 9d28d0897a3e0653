using DortaTor.Services;
using Xunit;

namespace DortaTor.Tests;

public sealed class UpdateServiceTests
{
    [Fact]
    public async Task CheckForUpdateAsync_ComparesTheManifestWithTheCurrentVersion()
    {
        var service = new UpdateService();
        var current = service.CurrentVersion;

        // Major + 1 makes the manifest newer whatever runs the tests, e.g. 3.2.1 serves 4.0.0; the
        // padded URL should come back trimmed.
        ListingStandIn.Serve(("update.json", $$"""{"version": "{{current.Major + 1}}.0.0", "installerUrl": " https://example.test/setup.exe ", "notes": "New"}"""));
        var newer = await service.CheckForUpdateAsync();
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, newer.Status);
        Assert.Equal(("https://example.test/setup.exe", new Version(current.Major + 1, 0, 0)), (newer.InstallerUrl, newer.LatestVersion));

        ListingStandIn.Serve(("update.json", $$"""{"version": "{{current}}", "installerUrl": "https://example.test/setup.exe"}"""));
        Assert.Equal(UpdateCheckStatus.UpToDate, (await service.CheckForUpdateAsync()).Status);

        // A newer version alone isn't enough: a whitespace-only installerUrl should give Failed.
        ListingStandIn.Serve(("update.json", $$"""{"version": "{{current.Major + 1}}.0.0", "installerUrl": " "}"""));
        Assert.Equal(UpdateCheckStatus.Failed, (await service.CheckForUpdateAsync()).Status);
    }

    [Fact]
    public async Task CheckForUpdateAsync_FailsWithNoServer()
    {
        ListingStandIn.Serve();
        Environment.SetEnvironmentVariable("DORTATOR_SERVICE_BASE", $"http://127.0.0.1:{ListingStandIn.FreePort()}");

        var result = await new UpdateService().CheckForUpdateAsync();

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.Equal("Unable to reach the update server right now.", result.ErrorMessage);
    }
}
