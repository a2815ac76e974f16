// Part of the replacement for the app's backend (stubs/Rennofen.Server).
using System.Security.Cryptography;
using System.Text.Json;

namespace Rennofen.Server;

/// <summary>
/// Everything the server knows, in memory: seeded from seed.json at start and changed only by the
/// calls. One lock guards it all. Each area (auth, content, IM, voice) adds its part in its own
/// file.
/// </summary>
public sealed partial class ServerState
{
    public const string SessionCookieName = "rennofen_session";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(2);

    public object Sync { get; } = new();

    public Tokens Tokens { get; } = new();

    public List<UserAccount> Users { get; } = [];

    /// <summary>
    /// Login sessions by id; a session's refresh token is replaced on every refresh.
    /// </summary>
    public Dictionary<string, LoginSession> Sessions { get; } = [];

    /// <summary>
    /// Sent phone codes by (purpose, phone number).
    /// </summary>
    public Dictionary<(string Purpose, string Phone), PhoneCode> PhoneCodes { get; } = [];

    public Dictionary<Guid, QrLoginSession> QrSessions { get; } = [];

    public string MediaRoot { get; private set; } = string.Empty;

    public static ServerState Load(string home)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(home, "seed.json")), Json)!;
        var state = new ServerState { MediaRoot = Path.Combine(home, "media") };
        state.Users.AddRange(seed.Users);
        state.Contents.AddRange(seed.Contents);
        state.Comments.AddRange(seed.Comments);
        state.Favorites.UnionWith(seed.Favorites.Select(item => (item.UserId, item.ContentId)));
        state.Notifications.AddRange(seed.Notifications);
        state.Release = seed.Release;
        state.Friendships.AddRange(seed.Friendships);
        state.Groups.AddRange(seed.Groups);
        state.Conversations.AddRange(seed.Conversations);
        state.Messages.AddRange(seed.Messages);
        state.StickerPacks.AddRange(seed.StickerPacks);
        state.VoiceChannels.AddRange(seed.VoiceChannels);
        foreach (var (userId, stickers) in seed.CustomStickers)
        {
            state.CustomStickers[userId] = stickers;
        }

        return state;
    }

    public UserAccount? FindUser(Guid id) => Users.FirstOrDefault(user => user.Id == id);

    /// <summary>
    /// The live login session of a valid token, else of the session cookie.
    /// </summary>
    public LoginSession? Authenticate(string? token, string? sessionCookie)
    {
        var sessionId = token is { Length: > 0 } ? Tokens.Validate(token)?.SessionId : sessionCookie;
        lock (Sync)
        {
            return sessionId is not null && Sessions.TryGetValue(sessionId, out var session) && !session.Revoked ? session : null;
        }
    }

    /// <summary>
    /// Opens a login session and returns what the client stores: tokens, the user id and the
    /// session id that goes into the cookie. Call under Sync.
    /// </summary>
    public LoginResult StartSession(UserAccount user)
    {
        var session = new LoginSession(NewSecret(), user.Id) { RefreshToken = NewSecret() };
        Sessions[session.Id] = session;
        return IssueTokens(session);
    }

    public LoginResult IssueTokens(LoginSession session) => new(
        Tokens.Issue(session.UserId, session.Id, DateTimeOffset.UtcNow.Add(AccessTokenLifetime)),
        session.RefreshToken,
        session.UserId.ToString(),
        session.Id);

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private sealed record Seed(
        List<UserAccount> Users,
        List<ContentItem> Contents,
        List<ContentComment> Comments,
        List<FavoriteSeed> Favorites,
        List<Notification> Notifications,
        ClientRelease? Release,
        List<Friendship> Friendships,
        List<ChatGroup> Groups,
        List<PrivateConversation> Conversations,
        List<ChatMessage> Messages,
        List<StickerPack> StickerPacks,
        Dictionary<Guid, List<Sticker>> CustomStickers,
        List<VoiceChannel> VoiceChannels);

    private sealed record FavoriteSeed(Guid UserId, string ContentId);
}

public sealed class UserAccount
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string Password { get; set; } = string.Empty;
    public string Nickname { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
    public string Bio { get; set; } = string.Empty;
    public string Role { get; set; } = "user";
    public int Level { get; set; } = 1;
    public int Experience { get; set; }
    public string LevelTitle { get; set; } = string.Empty;
    public string SpCode { get; set; } = string.Empty;

    /// <summary>
    /// The PublicUser fields the client reads.
    /// </summary>
    public object ToPublic() => new { id = Id, email = Email, nickname = Nickname, avatarUrl = AvatarUrl, bio = Bio, role = Role, level = Level, experience = Experience, levelTitle = LevelTitle, spId = SpCode };
}

public sealed class LoginSession(string id, Guid userId)
{
    public string Id { get; } = id;
    public Guid UserId { get; } = userId;
    public string RefreshToken { get; set; } = string.Empty;
    public bool Revoked { get; set; }
}

/// <summary>
/// SessionId is not sent in the body: it travels in the Set-Cookie header.
/// </summary>
public sealed record LoginResult(
    string AccessToken,
    string RefreshToken,
    string UserId,
    [property: System.Text.Json.Serialization.JsonIgnore] string SessionId);

public sealed record PhoneCode(string Code, DateTimeOffset ExpiresAt, DateTimeOffset SentAt);

public sealed class QrLoginSession(Guid id, string clientType, string pollToken, DateTimeOffset expiresAt)
{
    public Guid Id { get; } = id;
    public string ClientType { get; } = clientType;
    public string PollToken { get; } = pollToken;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public string Status { get; set; } = "pending";
    public LoginResult? Login { get; set; }
}
