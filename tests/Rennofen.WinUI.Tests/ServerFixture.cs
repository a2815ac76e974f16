using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Rennofen.Server;
using Rennofen.WinUI.Services;

namespace Rennofen.WinUI.Tests;

[CollectionDefinition(Name)]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
    public const string Name = "Server";
}

/// <summary>
/// The replacement backend, started in-process on a free loopback port; the client finds it
/// through RENNOFEN_API_BASE_URL, as the app would.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string Password = "Rennofen2026";
    public const string XiaomanEmail = "xiaoman@rennofen.dev";
    public const string YimingEmail = "yiming@rennofen.dev";

    private WebApplication? _app;

    public Uri BaseUrl { get; private set; } = null!;

    public ServerState State => _app!.Services.GetRequiredService<ServerState>();

    /// <summary>
    /// A plain HTTP client for the calls the phone app makes.
    /// </summary>
    public HttpClient Phone { get; private set; } = null!;

    /// <summary>
    /// Two seeded users with IM services. ImService sets its shared HttpClient's timeout when it
    /// is built, which HttpClient refuses once a request has gone out, so these are the only ones
    /// and are built before any IM call, as the app's single instance is.
    /// </summary>
    public Client Xiaoman { get; private set; } = null!;

    public Client Yiming { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = ServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = new Uri(_app.Urls.First() + "/");
        Environment.SetEnvironmentVariable(RennofenClientOptions.BaseUrlVariable, BaseUrl.AbsoluteUri);
        Phone = new HttpClient { BaseAddress = BaseUrl };
        Xiaoman = new Client(new SecureSessionStore(), withIm: true);
        Yiming = new Client(new SecureSessionStore(), withIm: true);
        await Xiaoman.Session.LoginAsync(XiaomanEmail, Password);
        await Yiming.Session.LoginAsync(YimingEmail, Password);
    }

    public async Task DisposeAsync()
    {
        Phone.Dispose();
        await _app!.DisposeAsync();
    }

    /// <summary>
    /// The client's sign-in stack as the app's DI builds it, on an emptied session store.
    /// </summary>
    public async Task<Client> CreateClientAsync()
    {
        var store = new SecureSessionStore();
        await store.ClearAsync();
        return new Client(store);
    }

    /// <summary>
    /// The client stack signed in with a seeded account.
    /// </summary>
    public async Task<Client> SignInAsync(string email = XiaomanEmail)
    {
        var client = await CreateClientAsync();
        await client.Session.LoginAsync(email, Password);
        return client;
    }

    /// <summary>
    /// A call of the other user's phone, which this client has no code for.
    /// </summary>
    public async Task<string> PhoneAsync(string? accessToken, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path.TrimStart('/'))
        {
            Content = body is null ? null : JsonContent.Create(body)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await Phone.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.Contains("\"code\":200", text);
        return text;
    }
}

public sealed class Client
{
    public Client(SecureSessionStore store, bool withIm = false)
    {
        Store = store;
        Api = new RennofenApiClient(new RennofenClientOptions());
        Media = new MediaUrlResolver(Api);
        Auth = new AuthApiClient(Api);
        Session = new UserSessionService(Auth, Store);
        Im = withIm ? new ImService(Api, Store, Media) : null;
    }

    public ImService? Im { get; }

    public RennofenApiClient Api { get; }

    public MediaUrlResolver Media { get; }

    public SecureSessionStore Store { get; }

    public AuthApiClient Auth { get; }

    public UserSessionService Session { get; }

    public ContentFeedService Content => new(Api, Store, Media);

    public NotificationService Notifications => new(Api, Store);

    public VoiceService Voice => new(Api, Store);

    public string UserId => Session.CurrentSession.User!.Id;
}
