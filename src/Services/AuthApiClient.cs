/*
 * Wraps the User-area auth calls: password and phone-code login, code sending, registration,
 * creating and polling a QR login, token refresh, user lookup and logout. The anonymous calls go
 * through PostAsync with no session attached. Refresh, user detail and logout attach the token and
 * cookie that the caller passes in, not anything from a session store. Every login-shaped
 * response, including the one nested in a QR poll, becomes an AuthLoginResult through
 * ReadLoginResult, which also carries the envelope's session cookie.
 */
using System.Text.Json;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

/// <summary>
/// The auth and user calls of the User area. Login results carry the session cookie that came
/// with their response.
/// </summary>
public sealed class AuthApiClient : IAuthApiClient
{
    private readonly IRennofenApiClient _apiClient;

    public AuthApiClient(IRennofenApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// Throws RennofenApiException through ReadLoginResult when the response has no usable access
    /// token.
    /// </summary>
    public async Task<AuthLoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
        => ReadLoginResult(await PostAsync("/api/app/auth/login", new { username, password }, cancellationToken).ConfigureAwait(false));

    public async Task<SendPhoneLoginCodeResult> SendPhoneLoginCodeAsync(string phoneNumber, CancellationToken cancellationToken = default)
        => ReadCodeResult(await PostAsync("/api/app/auth/phone/send-login-code", new { phoneNumber }, cancellationToken).ConfigureAwait(false));

    public async Task<AuthLoginResult> PhoneLoginAsync(string phoneNumber, string code, CancellationToken cancellationToken = default)
        => ReadLoginResult(await PostAsync("/api/app/auth/phone/login", new { phoneNumber, code }, cancellationToken).ConfigureAwait(false));

    public async Task<SendPhoneLoginCodeResult> SendPhoneRegisterCodeAsync(string phoneNumber, CancellationToken cancellationToken = default)
        => ReadCodeResult(await PostAsync("/api/app/auth/phone/send-register-code", new { phoneNumber }, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The response envelope is discarded; awaiting the task only surfaces what SendAsync throws.
    /// </summary>
    public Task RegisterAsync(RegisterAccountRequest request, CancellationToken cancellationToken = default)
        => PostAsync("/api/app/auth/register", request, cancellationToken);

    public async Task<QrLoginSessionCreatedResult> CreateQrLoginSessionAsync(
        string clientType,
        string? deviceName = null,
        string? returnUrl = null,
        CancellationToken cancellationToken = default)
    {
        var envelope = await PostAsync("/api/app/auth/qr-login/sessions", new { clientType, deviceName, returnUrl }, cancellationToken).ConfigureAwait(false);
        // Deserialization yielding null becomes a RennofenApiException instead of a null result.
        return envelope.Data.Deserialize<QrLoginSessionCreatedResult>(RennofenHttp.JsonOptions)
            ?? throw new RennofenApiException("二维码生成失败，请稍后重试。");
    }

    /// <summary>
    /// Both the session id and the poll token are escaped, because they go into the path and the
    /// query string.
    /// </summary>
    public async Task<QrLoginSessionStatusResult> GetQrLoginSessionAsync(string sessionId, string pollToken, CancellationToken cancellationToken = default)
    {
        var envelope = await RennofenHttp.SendAsync(
            RennofenHttp.Create(HttpMethod.Get, _apiClient.Resolve(
                $"/api/app/auth/qr-login/sessions/{Uri.EscapeDataString(sessionId)}?pollToken={Uri.EscapeDataString(pollToken)}")),
            cancellationToken).ConfigureAwait(false);
        var data = envelope.Data;
        return new QrLoginSessionStatusResult(
            ImJsonReader.ReadString(data, sessionId, "sessionId"),
            ImJsonReader.ReadString(data, string.Empty, "clientType"),
            ImJsonReader.ReadString(data, string.Empty, "status"),
            DateTimeOffset.TryParse(ImJsonReader.ReadString(data, string.Empty, "expiresAt"), out var expiresAt) ? expiresAt : null,
            ImJsonReader.ReadObject(data, "loginResult") is { } login
                ? ReadLoginResult(new ApiEnvelope(login, envelope.SessionCookie))
                : null);
    }

    public async Task<AuthLoginResult> RefreshTokenAsync(string refreshToken, string cookie, CancellationToken cancellationToken = default)
    {
        var request = RennofenHttp.Create(HttpMethod.Post, _apiClient.Resolve("/api/app/auth/refresh"), new { refreshToken });
        // Passes null for the access token, so the request relies on the cookie and the refresh
        // token in the body.
        RennofenHttp.AddSession(request, null, cookie);
        return ReadLoginResult(await RennofenHttp.SendAsync(request, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Takes the token and cookie as arguments instead of reading a store, so a caller can use a
    /// session it has not saved yet.
    /// </summary>
    public async Task<PublicUser> GetUserDetailAsync(string userId, string accessToken, string cookie, CancellationToken cancellationToken = default)
    {
        var request = RennofenHttp.Create(HttpMethod.Get, _apiClient.Resolve("/api/app/user/" + Uri.EscapeDataString(userId)));
        RennofenHttp.AddSession(request, accessToken, cookie);
        return PublicUser.FromJson((await RennofenHttp.SendAsync(request, cancellationToken).ConfigureAwait(false)).Data);
    }

    public async Task LogoutAsync(string accessToken, string cookie, CancellationToken cancellationToken = default)
    {
        var request = RennofenHttp.Create(HttpMethod.Post, _apiClient.Resolve("/api/app/auth/logout"));
        RennofenHttp.AddSession(request, accessToken, cookie);
        await RennofenHttp.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Attaches no session; every caller in this class is an anonymous auth call.
    /// </summary>
    private Task<ApiEnvelope> PostAsync(string path, object body, CancellationToken cancellationToken)
        => RennofenHttp.SendAsync(RennofenHttp.Create(HttpMethod.Post, _apiClient.Resolve(path), body), cancellationToken);

    /// <summary>
    /// A blank user id becomes null so the caller falls back to the token's subject.
    /// </summary>
    private static AuthLoginResult ReadLoginResult(ApiEnvelope envelope)
    {
        var data = envelope.Data;
        var accessToken = ImJsonReader.ReadString(data, string.Empty, "accessToken");
        // A whitespace-only token counts as missing. The refresh token is never checked and may
        // come back empty.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new RennofenApiException("登录失败，服务器未返回令牌。");
        }

        var userId = ImJsonReader.ReadString(data, string.Empty, "userId");
        return new AuthLoginResult(
            accessToken,
            ImJsonReader.ReadString(data, string.Empty, "refreshToken"),
            string.IsNullOrWhiteSpace(userId) ? null : userId,
            envelope.SessionCookie);
    }

    /// <summary>
    /// Shared by both send-code calls. A JSON null in data gives null here and becomes the
    /// exception.
    /// </summary>
    private static SendPhoneLoginCodeResult ReadCodeResult(ApiEnvelope envelope) =>
        envelope.Data.Deserialize<SendPhoneLoginCodeResult>(RennofenHttp.JsonOptions)
        ?? throw new RennofenApiException("验证码发送失败，请稍后再试。");
}
