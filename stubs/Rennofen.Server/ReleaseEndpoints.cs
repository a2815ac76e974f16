using System.Security.Cryptography;

namespace Rennofen.Server;

/// <summary>
/// The latest Windows client release, with the hash and size of its installer, which is served
/// from media/ like the other files.
/// </summary>
public static class ReleaseEndpoints
{
    public static void Map(WebApplication app, ServerState state)
    {
        app.MapGet("/api/app/client-release/latest", () =>
        {
            ClientRelease? release;
            lock (state.Sync)
            {
                release = state.Release;
            }

            if (release is null)
            {
                return Api.Ok();
            }

            var installer = File.ReadAllBytes(Path.Combine(state.MediaRoot, release.File));
            return Api.Ok(new
            {
                latestVersion = release.Version,
                mandatory = release.Mandatory,
                releaseNotes = release.ReleaseNotes,
                downloadUrl = "/media/" + release.File,
                sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
                fileSize = installer.Length
            });
        });
    }
}
