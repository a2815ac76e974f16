/*
 * Keeps the session cookie, access and refresh tokens, and the cached user JSON in separate
 * DPAPI-protected files for the current Windows user. All four pairs of public methods funnel into
 * ReadAsync and WriteAsync, which share the _values dictionary as both cache and lock. Each file
 * is read from disk at most once per instance. After that, the dictionary answers until a write
 * replaces the entry. The async signatures complete synchronously, so file work runs on the
 * caller's thread while the lock is held.
 */
using System.Security.Cryptography;
using System.Text;

namespace Rennofen.WinUI.Services;

/// <summary>
/// Each value is a DPAPI-protected file under LocalApplicationData\RennoFen\WinUI, like the
/// caches' keys. Values are also kept in memory, so reads after the first one never touch the disk
/// and complete synchronously.
/// </summary>
public sealed class SecureSessionStore : ISecureSessionStore
{
    private const string CookieFile = "session_cookie.bin";
    private const string AccessTokenFile = "session_access_token.bin";
    private const string RefreshTokenFile = "session_refresh_token.bin";
    private const string CachedUserFile = "session_user.bin";

    private readonly string _folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RennoFen",
        "WinUI");
    /// <summary>
    /// Caches null as well as real values, so a missing or unreadable file is probed once. Also
    /// serves as the lock object for both reads and writes.
    /// </summary>
    private readonly Dictionary<string, string?> _values = new(StringComparer.Ordinal);

    public Task<string?> ReadCookieAsync() => ReadAsync(CookieFile);

    public Task WriteCookieAsync(string? value) => WriteAsync(CookieFile, value);

    public Task<string?> ReadAccessTokenAsync() => ReadAsync(AccessTokenFile);

    public Task WriteAccessTokenAsync(string? value) => WriteAsync(AccessTokenFile, value);

    public Task<string?> ReadRefreshTokenAsync() => ReadAsync(RefreshTokenFile);

    public Task WriteRefreshTokenAsync(string? value) => WriteAsync(RefreshTokenFile, value);

    public Task<string?> ReadCachedUserJsonAsync() => ReadAsync(CachedUserFile);

    public Task WriteCachedUserJsonAsync(string? value) => WriteAsync(CachedUserFile, value);

    public async Task ClearAsync()
    {
        // Goes through WriteAsync, so each file is deleted and its cache entry set to null.
        foreach (var name in new[] { CookieFile, AccessTokenFile, RefreshTokenFile, CachedUserFile })
        {
            await WriteAsync(name, null);
        }
    }

    private Task<string?> ReadAsync(string name)
    {
        lock (_values)
        {
            // A file changed by another process after the first read is not seen by this instance.
            if (!_values.TryGetValue(name, out var value))
            {
                try
                {
                    var path = Path.Combine(_folder, name);
                    value = File.Exists(path)
                        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))
                        : null;
                }
                catch
                {
                    // A file another user wrote, or a damaged one, reads as nothing stored.
                    value = null;
                }

                _values[name] = value;
            }

            return Task.FromResult(value);
        }
    }

    /// <summary>
    /// Null or an empty value deletes the file.
    /// </summary>
    private Task WriteAsync(string name, string? value)
    {
        lock (_values)
        {
            var path = Path.Combine(_folder, name);
            // An empty string is treated like null, so writing "" and reading back gives null.
            if (string.IsNullOrEmpty(value))
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                value = null;
            }
            else
            {
                // Creates the folder on first write; deleting needs no folder.
                Directory.CreateDirectory(_folder);
                File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
            }

            // Runs only after the file operation succeeds, so if Delete or WriteAllBytes throws,
            // the cache keeps the previous value.
            _values[name] = value;
            return Task.CompletedTask;
        }
    }
}
