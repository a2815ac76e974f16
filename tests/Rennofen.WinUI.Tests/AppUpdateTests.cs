/*
 * Checks the update check against the release the test server holds: a higher version is offered
 * with its download link under media, and the same version as the running client is not offered.
 */
using Rennofen.WinUI.Services;

namespace Rennofen.WinUI.Tests;

[Collection(ServerCollection.Name)]
public class AppUpdateTests(ServerFixture server)
{
    [Fact]
    public async Task A_newer_release_is_offered_and_the_same_version_is_not()
    {
        var client = await server.CreateClientAsync();
        var updates = new AppUpdateService(client.Api, client.Media);

        var update = await updates.CheckAsync();

        Assert.Equal(("1.1.0", false), (update?.LatestVersion, update?.Mandatory));
        Assert.Equal(new Uri(server.BaseUrl, "media/releases/RennofenSetup-1.1.0.exe").AbsoluteUri, update!.DownloadUrl);
        var release = server.State.Release!;
        // The release object lives in the shared server's state, so the finally restores its
        // version for the tests that follow.
        release.Version = updates.CurrentVersion;
        try
        {
            Assert.Null(await updates.CheckAsync());
        }
        finally
        {
            release.Version = "1.1.0";
        }
    }
}
