namespace Rennofen.WinUI.Services;

/// <summary>
/// A failed backend call whose message can be shown to the user. StatusCode is the HTTP status or
/// the envelope's numeric code; ErrorCode is the server's symbolic code, such as REFRESH_INVALID.
/// </summary>
public sealed class RennofenApiException : Exception
{
    public RennofenApiException(string message)
        : base(message)
    {
    }

    public RennofenApiException(string message, int? statusCode, string? responseBody, bool requiresLogin = false)
        : base(message)
    {
        StatusCode = statusCode;
        Unauthorized = requiresLogin;
    }

    public int? StatusCode { get; }

    /// <summary>
    /// True when the session is missing or no longer accepted, so the user has to sign in again.
    /// </summary>
    public bool Unauthorized { get; }

    public string? ErrorCode { get; init; }
}
