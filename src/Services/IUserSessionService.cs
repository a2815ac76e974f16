using System.Threading;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

/// <summary>
/// Session state and sign-in flows; every flow that changes the session raises SessionChanged,
/// including busy-state changes.
/// </summary>
public interface IUserSessionService
{
    event EventHandler? SessionChanged;

    /// <summary>
    /// AuthSession.Empty while no user is signed in.
    /// </summary>
    AuthSession CurrentSession { get; }

    bool IsBusy { get; }

    /// <summary>
    /// Restores the signed-in user from the device store; expected to run before the other
    /// members. Calling it again after it has finished does nothing.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<AuthSession> LoginAsync(string username, string password, CancellationToken cancellationToken = default);

    Task<SendPhoneLoginCodeResult> SendPhoneLoginCodeAsync(string phoneNumber, CancellationToken cancellationToken = default);

    Task<AuthSession> PhoneLoginAsync(string phoneNumber, string code, CancellationToken cancellationToken = default);

    Task<SendPhoneLoginCodeResult> SendPhoneRegisterCodeAsync(string phoneNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// The phone number and code are optional, as is the invite code.
    /// </summary>
    Task<AuthSession> RegisterAsync(
        string email,
        string password,
        string nickname,
        string? phoneNumber = null,
        string? phoneCode = null,
        string? inviteCode = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts a QR login; the returned data is then polled through GetQrLoginSessionAsync.
    /// </summary>
    Task<QrLoginSessionCreatedResult> CreateQrLoginSessionAsync(
        string clientType,
        string? deviceName = null,
        string? returnUrl = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Polls a QR login with the session id and poll token from the created session; when the
    /// status carries a login result, the session is completed and stored before returning.
    /// </summary>
    Task<QrLoginSessionStatusResult> GetQrLoginSessionAsync(
        string sessionId,
        string pollToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Always clears the stored session, even when the server call fails.
    /// </summary>
    Task LogoutAsync(CancellationToken cancellationToken = default);
}
