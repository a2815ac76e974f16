/*
 * Declares async read and write pairs for a cookie, the access and refresh tokens and cached user
 * JSON, plus one call that clears them.
 */
namespace Rennofen.WinUI.Services;

public interface ISecureSessionStore
{
    /// <summary>
    /// Reads return nullable strings, so callers must handle a missing value.
    /// </summary>
    Task<string?> ReadCookieAsync();
    Task WriteCookieAsync(string value);
    Task<string?> ReadAccessTokenAsync();
    Task WriteAccessTokenAsync(string value);
    Task<string?> ReadRefreshTokenAsync();
    Task WriteRefreshTokenAsync(string value);
    Task<string?> ReadCachedUserJsonAsync();
    Task WriteCachedUserJsonAsync(string value);
    Task ClearAsync();
}
