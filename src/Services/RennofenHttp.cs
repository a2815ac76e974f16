using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

/// <summary>
/// The HTTP side shared by the auth, content, notification, voice and update clients: one client
/// that leaves cookies to the caller, the bearer and cookie headers, and the envelope
/// {"code":200,"msg":...,"data":...}, whose data comes back whatever its kind (object, array,
/// scalar or null) together with the session cookie of the response.
/// </summary>
internal static class RennofenHttp
{
    public static readonly HttpClient Client = new(new HttpClientHandler { UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(35)
    };

    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static HttpRequestMessage Create(HttpMethod method, Uri uri, object? body = null) => new(method, uri)
    {
        Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: JsonOptions)
    };

    /// <summary>
    /// Adds the stored access token and cookie. Without a token a required call fails before it is
    /// sent, as ImService does; an optional one goes out anonymous.
    /// </summary>
    public static async Task AddSessionAsync(HttpRequestMessage request, ISecureSessionStore sessionStore, bool required = true)
    {
        var accessToken = await sessionStore.ReadAccessTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            if (required)
            {
                throw new RennofenApiException("请先登录。", 401, null, requiresLogin: true);
            }

            return;
        }

        AddSession(request, accessToken, await sessionStore.ReadCookieAsync().ConfigureAwait(false));
    }

    public static void AddSession(HttpRequestMessage request, string? accessToken, string? cookie)
    {
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        if (!string.IsNullOrWhiteSpace(cookie))
        {
            request.Headers.TryAddWithoutValidation("Cookie", cookie);
        }
    }

    /// <summary>
    /// Sends the request and unwraps the envelope. A non-success HTTP status, or a body code other
    /// than 200, throws RennofenApiException with the server's message when it gave one, its
    /// status or code, and its errorCode.
    /// </summary>
    public static async Task<ApiEnvelope> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using (request)
        using (var response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false))
        {
            var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonElement root = default;
            try
            {
                root = string.IsNullOrWhiteSpace(raw) ? default : JsonSerializer.Deserialize<JsonElement>(raw);
            }
            catch (JsonException)
            {
                // A body that is not JSON still reports its HTTP status below.
            }

            var code = ImJsonReader.ReadString(root, string.Empty, "code", "Code");
            var message = ImJsonReader.ReadString(root, string.Empty, "msg", "Msg", "message", "Message");
            var errorCode = ImJsonReader.ReadString(root, string.Empty, "errorCode", "ErrorCode");
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                throw new RennofenApiException(
                    !string.IsNullOrWhiteSpace(message) ? message : status == 401 ? "登录已失效，请重新登录。" : "服务暂时不可用，请稍后再试。",
                    status,
                    raw,
                    requiresLogin: status == 401)
                {
                    ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? null : errorCode
                };
            }

            if (!string.IsNullOrWhiteSpace(code) && code != "200")
            {
                throw new RennofenApiException(
                    string.IsNullOrWhiteSpace(message) ? "请求失败，请稍后再试。" : message,
                    int.TryParse(code, out var parsed) ? parsed : null,
                    raw,
                    requiresLogin: code == "401")
                {
                    ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? null : errorCode
                };
            }

            var data = root.ValueKind == JsonValueKind.Object &&
                       (root.TryGetProperty("data", out var value) || root.TryGetProperty("Data", out value))
                ? value
                : root;
            return new ApiEnvelope(data.Clone(), ReadSessionCookie(response));
        }
    }

    /// <summary>
    /// Every Set-Cookie of the response as "name=value; name2=value2", the form the Cookie header
    /// takes; null when there is none.
    /// </summary>
    private static string? ReadSessionCookie(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Set-Cookie", out var values))
        {
            return null;
        }

        var cookies = values
            .Select(value => value.Split(';', 2)[0].Trim())
            .Where(value => value.Contains('=') && !value.EndsWith('='))
            .ToList();
        return cookies.Count == 0 ? null : string.Join("; ", cookies);
    }
}
