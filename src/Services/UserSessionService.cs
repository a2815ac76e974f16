/*
 * Keeps the app's signed-in user: it restores a stored session at start-up, runs password, phone,
 * registration and QR logins through the auth API client, and clears local state on logout. Each
 * path that changes the session waits on one single-slot semaphore and sets IsBusy while it runs.
 * Successful logins all pass through CompleteLoginAsync, which stores the tokens, fetches the user
 * detail, caches it as JSON and sets CurrentSession. Tokens, the cookie and the cached user live
 * in the secure session store, so InitializeAsync rebuilds state from that store alone.
 */
using System.Text;
using System.Text.Json;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public sealed class UserSessionService : IUserSessionService
{
    private readonly IAuthApiClient _authApiClient;
    private readonly ISecureSessionStore _sessionStore;
    /// <summary>
    /// Allows one session-changing operation at a time; each acquire is paired with a Release in a
    /// finally block, so a thrown API error does not leave it held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private AuthSession _currentSession = AuthSession.Empty;
    private bool _isBusy;
    /// <summary>
    /// Set on InitializeAsync's normal exit paths and by CompleteLoginAsync, so after a login a
    /// later InitializeAsync call returns at once.
    /// </summary>
    private bool _initialized;

    public UserSessionService(IAuthApiClient authApiClient, ISecureSessionStore sessionStore)
    {
        _authApiClient = authApiClient;
        _sessionStore = sessionStore;
    }

    public event EventHandler? SessionChanged;

    public AuthSession CurrentSession
    {
        get => _currentSession;
        // Raises SessionChanged on every assignment, even when an equal session is assigned again.
        private set
        {
            _currentSession = value;
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Returning early on an unchanged value means SessionChanged fires only on a real
            // busy/idle transition.
            if (_isBusy == value)
            {
                return;
            }

            _isBusy = value;
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Checked without the gate as a fast path, then checked again after WaitAsync, because
        // another caller may have finished initialization while this one waited.
        if (_initialized)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_initialized)
            {
                return;
            }

            IsBusy = true;

            var accessToken = await _sessionStore.ReadAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                CurrentSession = AuthSession.Empty;
                _initialized = true;
                return;
            }

            // Read before refreshing so that a failed refresh or lookup can still fall back to the
            // last cached user instead of signing out.
            var cached = await ReadCachedSessionAsync();
            string refreshedToken;
            try
            {
                refreshedToken = await EnsureFreshAccessTokenAsync(accessToken, cancellationToken);
            }
            catch
            {
                // Any exception from the refresh keeps the cached user when it counts as logged
                // in, and the stored tokens are left as they are.
                CurrentSession = cached.IsLoggedIn ? cached : AuthSession.Empty;
                _initialized = true;
                return;
            }

            // An empty token comes from a refresh that was rejected or that returned no access
            // token; in either case the user is signed out.
            if (string.IsNullOrWhiteSpace(refreshedToken))
            {
                await ClearLocalSessionAsync();
                CurrentSession = AuthSession.Empty;
                _initialized = true;
                return;
            }

            // The cached user's id is preferred; the token's claims are used only when no cached
            // user exists.
            var userId = cached.User?.Id ?? TryGetUserIdFromToken(refreshedToken);
            if (string.IsNullOrWhiteSpace(userId))
            {
                CurrentSession = cached.IsLoggedIn ? cached : AuthSession.Empty;
                _initialized = true;
                return;
            }

            try
            {
                var cookie = await _sessionStore.ReadCookieAsync();
                var user = await _authApiClient.GetUserDetailAsync(
                    userId,
                    refreshedToken,
                    cookie,
                    cancellationToken);

                await PersistCachedUserAsync(user);
                CurrentSession = new AuthSession(user);
            }
            catch (RennofenApiException ex) when (ex.Unauthorized || ex.StatusCode == 401)
            {
                await ClearLocalSessionAsync();
                CurrentSession = AuthSession.Empty;
            }
            catch
            {
                CurrentSession = cached.IsLoggedIn ? cached : AuthSession.Empty;
            }

            _initialized = true;
        }
        finally
        {
            IsBusy = false;
            _gate.Release();
        }
    }

    public async Task<AuthSession> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            IsBusy = true;
            // Only the username is trimmed; the password is sent exactly as entered.
            var login = await _authApiClient.LoginAsync(username.Trim(), password, cancellationToken);
            return await CompleteLoginAsync(login, cancellationToken);
        }
        finally
        {
            IsBusy = false;
            _gate.Release();
        }
    }

    /// <summary>
    /// Sending a code does not touch the session, so it skips the gate and IsBusy.
    /// </summary>
    public Task<SendPhoneLoginCodeResult> SendPhoneLoginCodeAsync(string phoneNumber, CancellationToken cancellationToken = default)
        => _authApiClient.SendPhoneLoginCodeAsync(phoneNumber.Trim(), cancellationToken);

    public async Task<AuthSession> PhoneLoginAsync(string phoneNumber, string code, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            IsBusy = true;
            var login = await _authApiClient.PhoneLoginAsync(phoneNumber.Trim(), code.Trim(), cancellationToken);
            return await CompleteLoginAsync(login, cancellationToken);
        }
        finally
        {
            IsBusy = false;
            _gate.Release();
        }
    }

    public Task<SendPhoneLoginCodeResult> SendPhoneRegisterCodeAsync(string phoneNumber, CancellationToken cancellationToken = default)
        => _authApiClient.SendPhoneRegisterCodeAsync(phoneNumber.Trim(), cancellationToken);

    public async Task<AuthSession> RegisterAsync(
        string email, string password, string nickname,
        string? phoneNumber = null, string? phoneCode = null, string? inviteCode = null,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            IsBusy = true;
            // Optional fields that are null, empty or whitespace reach the API as null, and fields
            // that are present are trimmed.
            var request = new RegisterAccountRequest(
                email.Trim(),
                password,
                nickname.Trim(),
                string.IsNullOrWhiteSpace(phoneNumber) ? null : phoneNumber.Trim(),
                string.IsNullOrWhiteSpace(phoneCode) ? null : phoneCode.Trim(),
                string.IsNullOrWhiteSpace(inviteCode) ? null : inviteCode.Trim());

            await _authApiClient.RegisterAsync(request, cancellationToken);

            // The registration result is discarded, and the new account is signed in through a
            // normal login using the trimmed email and the untrimmed password.
            var login = await _authApiClient.LoginAsync(request.Email, password, cancellationToken);
            return await CompleteLoginAsync(login, cancellationToken);
        }
        finally
        {
            IsBusy = false;
            _gate.Release();
        }
    }

    public Task<QrLoginSessionCreatedResult> CreateQrLoginSessionAsync(
        string clientType,
        string? deviceName = null,
        string? returnUrl = null,
        CancellationToken cancellationToken = default)
    {
        return _authApiClient.CreateQrLoginSessionAsync(
            clientType,
            deviceName,
            returnUrl,
            cancellationToken);
    }

    public async Task<QrLoginSessionStatusResult> GetQrLoginSessionAsync(
        string sessionId,
        string pollToken,
        CancellationToken cancellationToken = default)
    {
        var status = await _authApiClient.GetQrLoginSessionAsync(
            sessionId,
            pollToken,
            cancellationToken);

        // Polling runs outside the gate, which is taken only when the status carries a login
        // result, so pending polls do not wait behind other operations.
        if (status.LoginResult is { } result)
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                IsBusy = true;
                // The returned session is not needed here because CurrentSession and
                // SessionChanged already reflect it; the caller receives the raw status.
                await CompleteLoginAsync(result, cancellationToken);
            }
            finally
            {
                IsBusy = false;
                _gate.Release();
            }
        }

        return status;
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            IsBusy = true;
            var accessToken = await _sessionStore.ReadAccessTokenAsync();
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                try
                {
                    // A failing server-side logout is swallowed so that the local store is still
                    // cleared and the session emptied.
                    await _authApiClient.LogoutAsync(
                        accessToken,
                        await _sessionStore.ReadCookieAsync(),
                        cancellationToken);
                }
                catch
                {
                }
            }

            await ClearLocalSessionAsync();
            CurrentSession = AuthSession.Empty;
        }
        finally
        {
            IsBusy = false;
            _gate.Release();
        }
    }

    private async Task<AuthSession> CompleteLoginAsync(AuthLoginResult login, CancellationToken cancellationToken)
    {
        // Tokens are written before the user lookup, so a failed lookup leaves them stored, and
        // the cookie fallback below can read a cookie kept from earlier.
        await PersistTokensAsync(login);

        // An empty but non-null UserId does not fall back to the token; if no id results, the
        // freshly written tokens are cleared and the login fails with an exception.
        var userId = login.UserId ?? TryGetUserIdFromToken(login.AccessToken);
        if (string.IsNullOrWhiteSpace(userId))
        {
            await ClearLocalSessionAsync();
            throw new RennofenApiException("登录成功，但无法识别当前用户。");
        }

        var user = await _authApiClient.GetUserDetailAsync(
            userId,
            login.AccessToken,
            login.SessionCookie ?? await _sessionStore.ReadCookieAsync(),
            cancellationToken);

        await PersistCachedUserAsync(user);
        CurrentSession = new AuthSession(user);
        // Marks initialization as done so that a later InitializeAsync call does not replace this
        // session with stored state.
        _initialized = true;
        return CurrentSession;
    }

    private async Task<string> EnsureFreshAccessTokenAsync(string accessToken, CancellationToken cancellationToken)
    {
        // A token without a readable payload counts as expired, and one without an exp claim
        // counts as valid, as decided in IsJwtExpired.
        if (!IsJwtExpired(accessToken))
        {
            return accessToken;
        }

        var refreshToken = await _sessionStore.ReadRefreshTokenAsync();
        // Without a refresh token, the expired access token is returned unchanged and the caller
        // goes on to use it.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return accessToken;
        }

        try
        {
            var refreshed = await _authApiClient.RefreshTokenAsync(
                refreshToken,
                await _sessionStore.ReadCookieAsync(),
                cancellationToken);

            await PersistTokensAsync(refreshed);
            return refreshed.AccessToken;
        }
        catch (RennofenApiException ex) when (ex.Unauthorized || ex.ErrorCode == "REFRESH_INVALID")
        {
            await ClearLocalSessionAsync();
            return string.Empty;
        }
        catch
        {
            return accessToken;
        }
    }

    private async Task PersistTokensAsync(AuthLoginResult result)
    {
        await _sessionStore.WriteAccessTokenAsync(result.AccessToken);
        await _sessionStore.WriteRefreshTokenAsync(result.RefreshToken);
        // The cookie is overwritten only when the response carries one, so an earlier cookie
        // survives responses that lack it, while both tokens are always written.
        if (!string.IsNullOrWhiteSpace(result.SessionCookie))
        {
            await _sessionStore.WriteCookieAsync(result.SessionCookie);
        }
    }

    private async Task<AuthSession> ReadCachedSessionAsync()
    {
        var json = await _sessionStore.ReadCachedUserJsonAsync();
        if (string.IsNullOrWhiteSpace(json))
        {
            return AuthSession.Empty;
        }

        try
        {
            return new AuthSession(PublicUser.FromJson(JsonSerializer.Deserialize<JsonElement>(json)));
        }
        catch
        {
            await _sessionStore.WriteCachedUserJsonAsync(null);
            return AuthSession.Empty;
        }
    }

    private Task PersistCachedUserAsync(PublicUser user)
    {
        return _sessionStore.WriteCachedUserJsonAsync(user.ToJson());
    }

    private Task ClearLocalSessionAsync()
    {
        return _sessionStore.ClearAsync();
    }

    private static string? TryGetUserIdFromToken(string? token)
    {
        var payload = TryReadJwtPayload(token);
        if (payload is null)
        {
            return null;
        }

        // Claim names are tried in this order and the first non-blank value wins, with non-string
        // values used as their JSON text; for the payload {"sub":"42","userId":"7"} the result is
        // "42".
        foreach (var claimName in new[]
        {
            "sub",
            "userId",
            "UserId",
            "nameid",
            "nameId",
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"
        })
        {
            if (payload.Value.ValueKind == JsonValueKind.Object &&
                payload.Value.TryGetProperty(claimName, out var value))
            {
                var text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }
        }

        return null;
    }

    private static bool IsJwtExpired(string? token)
    {
        var payload = TryReadJwtPayload(token);
        if (payload is null)
        {
            return true;
        }

        // A payload that is not an object, or that has no exp claim, is treated as never expiring.
        if (payload.Value.ValueKind != JsonValueKind.Object ||
            !payload.Value.TryGetProperty("exp", out var expElement))
        {
            return false;
        }

        // exp is read as a 64-bit number, or parsed from its text when it is sent as a string; a
        // value that cannot be parsed or is not positive also counts as not expired.
        long exp = expElement.ValueKind == JsonValueKind.Number && expElement.TryGetInt64(out var number)
            ? number
            : long.TryParse(expElement.ToString(), out number)
                ? number
                : 0;

        if (exp <= 0)
        {
            return false;
        }

        return DateTimeOffset.FromUnixTimeSeconds(exp) <= DateTimeOffset.UtcNow;
    }

    private static JsonElement? TryReadJwtPayload(string? token)
    {
        // Only the second dot-separated segment, the payload, is decoded.
        var segments = token!.Split('.');
        if (segments.Length < 2)
        {
            return null;
        }

        try
        {
            // Converts base64url to standard base64 and pads it to a multiple of four; a
            // 22-character segment gets (4 - 22 % 4) % 4 = 2 '=' characters, and a 24-character
            // one gets none.
            var base64 = segments[1].Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + ((4 - base64.Length % 4) % 4), '=');
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            return JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch
        {
            // Bad base64, bad UTF-8 or bad JSON yields null instead of an exception.
            return null;
        }
    }
}
