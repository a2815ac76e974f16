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

    public async Task InitializeAsync()
    {
        _app = ServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = new Uri(_app.Urls.First() + "/");
        Environment.SetEnvironmentVariable(RennofenClientOptions.BaseUrlVariable, BaseUrl.AbsoluteUri);
        Phone = new HttpClient { BaseAddress = BaseUrl };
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
}

public sealed class Client
{
    public Client(SecureSessionStore store)
    {
        Store = store;
        Api = new RennofenApiClient(new RennofenClientOptions());
        Media = new MediaUrlResolver(Api);
        Auth = new AuthApiClient(Api);
        Session = new UserSessionService(Auth, Store);
    }

    public RennofenApiClient Api { get; }

    public MediaUrlResolver Media { get; }

    public SecureSessionStore Store { get; }

    public AuthApiClient Auth { get; }

    public UserSessionService Session { get; }

    public ContentFeedService Content => new(Api, Store, Media);

    public NotificationService Notifications => new(Api, Store);

    public string UserId => Session.CurrentSession.User!.Id;
}
