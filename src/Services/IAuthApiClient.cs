/*
 * Authentication calls: password, phone-code and QR-code login, phone registration, token refresh,
 * user lookup and logout. The login paths end in an AuthLoginResult, while the calls made after
 * login take the access token and session cookie as plain arguments, so the caller keeps that
 * state and passes it on each call.
 */
using System.Threading;
using System.Threading.Tasks;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public interface IAuthApiClient
{
    Task<AuthLoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default);

    Task<SendPhoneLoginCodeResult> SendPhoneLoginCodeAsync(string phoneNumber, CancellationToken cancellationToken = default);

    Task<AuthLoginResult> PhoneLoginAsync(string phoneNumber, string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Registration asks for its own code, separate from the login code request.
    /// </summary>
    Task<SendPhoneLoginCodeResult> SendPhoneRegisterCodeAsync(string phoneNumber, CancellationToken cancellationToken = default);

    Task RegisterAsync(RegisterAccountRequest request, CancellationToken cancellationToken = default);

    Task<QrLoginSessionCreatedResult> CreateQrLoginSessionAsync(string clientType, string? deviceName = null, string? returnUrl = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each status check needs both the session id and its poll token.
    /// </summary>
    Task<QrLoginSessionStatusResult> GetQrLoginSessionAsync(string sessionId, string pollToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Exchanges a refresh token, sent with the session cookie when one is stored, for a new login
    /// result.
    /// </summary>
    Task<AuthLoginResult> RefreshTokenAsync(string refreshToken, string cookie, CancellationToken cancellationToken = default);

    Task<PublicUser> GetUserDetailAsync(string userId, string accessToken, string cookie, CancellationToken cancellationToken = default);

    Task LogoutAsync(string accessToken, string cookie, CancellationToken cancellationToken = default);
}
