// Part of the replacement for the app's backend (stubs/Rennofen.Server).
using System.Security.Claims;
using Microsoft.Extensions.FileProviders;

namespace Rennofen.Server;

/// <summary>
/// Builds the replacement backend: the state seeded from seed.json, bearer/cookie authentication
/// and every endpoint and hub the client calls. The tests build the same app in-process.
/// </summary>
public static class ServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }

        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var home = Path.GetDirectoryName(typeof(ServerApp).Assembly.Location)!;
        builder.Services.AddSingleton(ServerState.Load(home));
        builder.Services.AddSignalR();

        var app = builder.Build();
        var state = app.Services.GetRequiredService<ServerState>();
        app.Use(async (context, next) =>
        {
            // A valid bearer token (header, or access_token in the query for hubs) or session
            // cookie signs the request in; anything else leaves it anonymous.
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? header["Bearer ".Length..].Trim()
                : context.Request.Query["access_token"].ToString();
            if (state.Authenticate(token, context.Request.Cookies[ServerState.SessionCookieName]) is { } session)
            {
                context.User = new ClaimsPrincipal(new ClaimsIdentity(
                    [new Claim(ClaimTypes.NameIdentifier, session.UserId.ToString()), new Claim("sid", session.Id)], "Bearer"));
            }
            else if (context.Request.Path.StartsWithSegments("/chat-hub") || context.Request.Path.StartsWithSegments("/voice-hub"))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            await next();
        });

        // Media files are public: images, avatars, videos and the installer load without a token.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(state.MediaRoot),
            RequestPath = "/media",
            ServeUnknownFileTypes = true
        });
        AuthEndpoints.Map(app, state);
        ContentEndpoints.Map(app, state);
        ReleaseEndpoints.Map(app, state);
        ImEndpoints.Map(app, state);
        app.MapHub<ChatHub>("/chat-hub");
        VoiceEndpoints.Map(app, state);
        app.MapHub<VoiceHub>("/voice-hub");
        return app;
    }
}
