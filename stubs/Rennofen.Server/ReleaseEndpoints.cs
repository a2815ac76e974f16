// Part of the replacement for the app's backend (stubs/Rennofen.Server).
namespace Rennofen.Server;

/// <summary>
/// The latest Windows client release; its installer is served from media/ like the other files.
/// </summary>
public static class ReleaseEndpoints
{
    public static void Map(WebApplication app, ServerState state)
    {
        app.MapGet("/api/app/client-release/latest", () =>
        {
            lock (state.Sync)
            {
                return state.Release is not { } release
                    ? Api.Ok()
                    : Api.Ok(new { latestVersion = release.Version, mandatory = release.Mandatory, downloadUrl = "/media/" + release.File });
            }
        });
    }
}
