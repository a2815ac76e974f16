/*
 * Lists, counts and marks read the signed-in user's notifications in the User area. All four calls
 * share SendAsync, which resolves the path, attaches the stored session and returns the envelope's
 * data element.
 */
using System.Text.Json;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

/// <summary>
/// The signed-in user's notifications in the User area.
/// </summary>
public sealed class NotificationService : INotificationService
{
    private readonly IRennofenApiClient _apiClient;
    private readonly ISecureSessionStore _sessionStore;

    public NotificationService(IRennofenApiClient apiClient, ISecureSessionStore sessionStore)
    {
        _apiClient = apiClient;
        _sessionStore = sessionStore;
    }

    public async Task<NotificationPage> GetListAsync(
        int skipCount = 0,
        int maxResultCount = 100,
        bool? isRead = null,
        CancellationToken cancellationToken = default)
    {
        // The query keys are PascalCase here, unlike the other areas' camelCase parameters.
        var path = $"/api/app/notification?SkipCount={skipCount}&MaxResultCount={maxResultCount}";
        // A null isRead leaves the filter out and returns both read and unread items. false adds
        // "&IsRead=false".
        if (isRead is { } read)
        {
            path += "&IsRead=" + (read ? "true" : "false");
        }

        var data = await SendAsync(HttpMethod.Get, path, cancellationToken).ConfigureAwait(false);
        return new NotificationPage(
            ImJsonReader.ReadArray(data).Select(NotificationItem.FromJson).ToList(),
            ImJsonReader.ReadInt(data, "totalCount"));
    }

    /// <summary>
    /// The count comes as the envelope's scalar data.
    /// </summary>
    public async Task<int> GetUnreadCountAsync(CancellationToken cancellationToken = default)
        => (await SendAsync(HttpMethod.Get, "/api/app/notification/unread-count", cancellationToken).ConfigureAwait(false)).GetInt32();

    /// <summary>
    /// The id is escaped into the path, and the returned data is dropped by the Task conversion.
    /// </summary>
    public Task MarkReadAsync(string id, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, $"/api/app/notification/{Uri.EscapeDataString(id)}/read", cancellationToken);

    public Task MarkAllReadAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "/api/app/notification/read-all", cancellationToken);

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        var request = RennofenHttp.Create(method, _apiClient.Resolve(path));
        // Unlike the Content area's reads, no required flag is given, so every call here uses
        // AddSessionAsync's default.
        await RennofenHttp.AddSessionAsync(request, _sessionStore).ConfigureAwait(false);
        return (await RennofenHttp.SendAsync(request, cancellationToken).ConfigureAwait(false)).Data;
    }
}
