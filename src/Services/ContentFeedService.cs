/*
 * Serves the Content area's timeline feed, single-item detail, comment and reply pages, and
 * comment posting, and maps the JSON into TimelineItem, TimelineComment and CommentPage records.
 * Every request goes through SendAsync, which resolves the path against the Content area and
 * attaches the stored session. SendAsync demands a session only for non-GET methods. ItemPath
 * chooses the video or image-text endpoint from the item. MapItem and MapComment route every media
 * string through ResolveMedia, so callers get absolute URIs or empty strings.
 */
using System.Text.Json;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

/// <summary>
/// Feed, detail and comments of the Content area. The feed and the reads go out signed in when a
/// session is stored and anonymous otherwise; posting a comment needs a session. Media URLs come
/// back absolute.
/// </summary>
public sealed class ContentFeedService : IContentFeedService
{
    private readonly IRennofenApiClient _apiClient;
    private readonly ISecureSessionStore _sessionStore;
    private readonly IMediaUrlResolver _mediaUrlResolver;

    public ContentFeedService(
        IRennofenApiClient apiClient,
        ISecureSessionStore sessionStore,
        IMediaUrlResolver mediaUrlResolver)
    {
        _apiClient = apiClient;
        _sessionStore = sessionStore;
        _mediaUrlResolver = mediaUrlResolver;
    }

    public async Task<TimelinePage> GetFeedAsync(ContentFeedFilter filter, string query, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        // The filter goes out as its numeric enum value. A null query becomes an empty keyword,
        // and escaping turns "a b" into "a%20b".
        var data = await SendAsync(
            HttpMethod.Get,
            $"/api/app/content/feed?type={(int)filter}&keyword={Uri.EscapeDataString(query ?? string.Empty)}&page={page}&pageSize={pageSize}",
            null,
            cancellationToken).ConfigureAwait(false);
        // Entries with a blank id are dropped, so a page can hold fewer items than pageSize while
        // totalCount still reports the server's figure.
        var items = ImJsonReader.ReadArray(data).Select(MapItem).Where(item => !string.IsNullOrWhiteSpace(item.Id)).ToList();
        return new TimelinePage(items, ImJsonReader.ReadInt(data, "totalCount"));
    }

    /// <summary>
    /// Only IsVideo and Id of the passed item are used. The result is a new item mapped from the
    /// server's answer.
    /// </summary>
    public async Task<TimelineItem> GetDetailAsync(TimelineItem item, CancellationToken cancellationToken = default)
        => MapItem(await SendAsync(HttpMethod.Get, ItemPath(item), null, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Comments page with pageIndex/pageSize, while the feed uses page/pageSize.
    /// </summary>
    public async Task<CommentPage> GetCommentsAsync(TimelineItem item, int pageIndex, int pageSize, CancellationToken cancellationToken = default)
        => ReadCommentPage(
            await SendAsync(HttpMethod.Get, $"{ItemPath(item)}/comments?pageIndex={pageIndex}&pageSize={pageSize}", null, cancellationToken).ConfigureAwait(false),
            pageIndex,
            pageSize);

    public async Task<CommentPage> GetRepliesAsync(TimelineItem item, string parentId, int pageIndex, int pageSize, CancellationToken cancellationToken = default)
        => ReadCommentPage(
            await SendAsync(
                HttpMethod.Get,
                $"{ItemPath(item)}/comments/{Uri.EscapeDataString(parentId)}/replies?pageIndex={pageIndex}&pageSize={pageSize}",
                null,
                cancellationToken).ConfigureAwait(false),
            pageIndex,
            pageSize);

    /// <summary>
    /// POST, so SendAsync requires a stored session. A null imageUrls is sent as an empty array
    /// instead of a JSON null, and a null parentId makes a top-level comment.
    /// </summary>
    public async Task<TimelineComment> SendCommentAsync(
        TimelineItem item,
        string content,
        string? parentId = null,
        IReadOnlyList<string>? imageUrls = null,
        CancellationToken cancellationToken = default)
        => MapComment(await SendAsync(
            HttpMethod.Post,
            ItemPath(item) + "/comments",
            new { content, parentId, imageUrls = imageUrls ?? [] },
            cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Ids are unique per kind, so the kind picks the endpoint.
    /// </summary>
    private static string ItemPath(TimelineItem item)
        => (item.IsVideo ? "/api/app/video/" : "/api/app/image-text/") + Uri.EscapeDataString(item.Id);

    /// <summary>
    /// Example: a GET for the feed with nothing stored goes out anonymous, while the POST of
    /// SendCommentAsync passes required: true.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var request = RennofenHttp.Create(method, _apiClient.Resolve(path, RennofenApiArea.Content), body);
        await RennofenHttp.AddSessionAsync(request, _sessionStore, required: method != HttpMethod.Get).ConfigureAwait(false);
        return (await RennofenHttp.SendAsync(request, cancellationToken).ConfigureAwait(false)).Data;
    }

    private TimelineItem MapItem(JsonElement element)
    {
        return new TimelineItem(
            ImJsonReader.ReadString(element, string.Empty, "id"),
            ImJsonReader.ReadString(element, string.Empty, "contentNumber"),
            (TimelineKind)ImJsonReader.ReadInt(element, "kind"),
            ImJsonReader.ReadString(element, string.Empty, "title"),
            ImJsonReader.ReadString(element, string.Empty, "content"),
            ImJsonReader.ReadString(element, string.Empty, "authorId"),
            ImJsonReader.ReadString(element, string.Empty, "authorName"),
            ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "authorAvatarUrl")),
            ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "coverUrl")),
            ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "videoUrl")),
            ReadStrings(element, "imageUrls").Select(ResolveMedia).ToList(),
            ReadStrings(element, "tags"),
            ImJsonReader.ReadInt(element, "viewCount"),
            ImJsonReader.ReadInt(element, "likeCount"),
            ImJsonReader.ReadInt(element, "commentCount"),
            ImJsonReader.ReadBool(element, "isLiked"),
            ImJsonReader.ReadBool(element, "isFavorite"),
            ImJsonReader.ReadDateTime(element, "createdAt"));
    }

    private TimelineComment MapComment(JsonElement element)
    {
        // A blank parentId becomes null, which marks a top-level comment.
        var parentId = ImJsonReader.ReadString(element, string.Empty, "parentId");
        return new TimelineComment(
            ImJsonReader.ReadString(element, string.Empty, "id"),
            ImJsonReader.ReadString(element, string.Empty, "contentId"),
            ImJsonReader.ReadString(element, string.Empty, "content"),
            ImJsonReader.ReadString(element, string.Empty, "authorId"),
            ImJsonReader.ReadString(element, string.Empty, "authorName"),
            ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "authorAvatarUrl")),
            ReadStrings(element, "imageUrls").Select(ResolveMedia).ToList(),
            string.IsNullOrWhiteSpace(parentId) ? null : parentId,
            ImJsonReader.ReadInt(element, "likeCount"),
            ImJsonReader.ReadInt(element, "replyCount"),
            ImJsonReader.ReadBool(element, "isLiked"),
            ImJsonReader.ReadDateTime(element, "createdAt"),
            ImJsonReader.TryGetObjectArray(element, out var replies, "replies") ? replies.Select(MapComment).ToList() : null);
    }

    /// <summary>
    /// The page the server reports, falling back to the one asked for.
    /// </summary>
    private CommentPage ReadCommentPage(JsonElement data, int pageIndex, int pageSize)
    {
        // A reported index or size of 0 or less is replaced by the requested value. For example,
        // asking for page 2 and getting back pageIndex 0 yields a page marked 2.
        var reportedIndex = ImJsonReader.ReadInt(data, "pageIndex");
        var reportedSize = ImJsonReader.ReadInt(data, "pageSize");
        return new CommentPage(
            ImJsonReader.ReadArray(data).Select(MapComment).ToList(),
            reportedIndex > 0 ? reportedIndex : pageIndex,
            reportedSize > 0 ? reportedSize : pageSize,
            ImJsonReader.ReadInt(data, "totalCount"));
    }

    /// <summary>
    /// Entries that are not strings are skipped, so ["a", 3, null] gives ["a"]. A missing array
    /// gives an empty list. The null-forgiving GetString is sound because the kind was checked
    /// first.
    /// </summary>
    private static IReadOnlyList<string> ReadStrings(JsonElement element, string name)
        => ImJsonReader.TryGetObjectArray(element, out var values, name)
            ? values.Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString()!).ToList()
            : [];

    /// <summary>
    /// The resolver's null becomes an empty string, so every media field is non-null.
    /// </summary>
    private string ResolveMedia(string value) => _mediaUrlResolver.Resolve(value)?.AbsoluteUri ?? string.Empty;
}
