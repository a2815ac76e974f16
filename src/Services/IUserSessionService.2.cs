using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

/// <summary>
/// Holds the signed-in session and raises SessionChanged when it changes.
/// </summary>
public interface IUserSessionService
{
    /// <summary>
    /// Null while no user is signed in.
    /// </summary>
    AuthSession? CurrentSession { get; }
    bool IsBusy { get; }
    event EventHandler? SessionChanged;

    /// <summary>
    /// Expected to run before the other members so a stored session can be restored.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<AuthSession> LoginAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default);

    Task<SendPhoneLoginCodeResult> SendPhoneLoginCodeAsync(
        string phoneNumber,
        CancellationToken cancellationToken = default);

    Task<AuthSession> PhoneLoginAsync(
        string phoneNumber,
        string code,
        CancellationToken cancellationToken = default);

    Task<SendPhoneLoginCodeResult> SendPhoneRegisterCodeAsync(
        string phoneNumber,
        CancellationToken cancellationToken = default);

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
    /// Needs the session id and poll token from the created session.
    /// </summary>
    Task<QrLoginSessionStatusResult> GetQrLoginSessionAsync(
        string sessionId,
        string pollToken,
        CancellationToken cancellationToken = default);

    Task LogoutAsync(CancellationToken cancellationToken = default);
}
