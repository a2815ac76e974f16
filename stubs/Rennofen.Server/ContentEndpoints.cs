// Part of the replacement for the app's backend (stubs/Rennofen.Server).
namespace Rennofen.Server;

/// <summary>
/// The feed (signed out too), an item's detail, its comments and a comment's replies, posting a
/// comment or a reply, and the notifications.
/// </summary>
public static class ContentEndpoints
{
    private const string KindRoute = "/api/app/{kind:regex(^(video|image-text)$)}/{id}";

    public static void Map(WebApplication app, ServerState state)
    {
        app.MapGet("/api/app/content/feed", (int? type, string? keyword, int? page, int? pageSize, HttpContext context) =>
        {
            lock (state.Sync)
            {
                var items = state.Contents
                    .Where(item => type is not (1 or 2) || item.Kind == (type == 1 ? 1 : 0))
                    .Where(item => string.IsNullOrWhiteSpace(keyword) || Matches(item, keyword.Trim()))
                    .OrderByDescending(item => item.CreatedAt)
                    .ToList();
                var size = Math.Clamp(pageSize ?? 20, 1, 100);
                var paged = items.Skip((Math.Max(page ?? 1, 1) - 1) * size).Take(size);
                return Api.Ok(new { items = paged.Select(item => state.ToPublic(item, Api.UserId(context))), totalCount = items.Count });
            }
        });

        app.MapGet(KindRoute, (string kind, string id, HttpContext context) =>
        {
            lock (state.Sync)
            {
                if (state.FindContent(kind, id) is not { } item)
                {
                    return Api.Fail(404, "内容不存在或已删除");
                }

                return Api.Ok(state.ToPublic(item, Api.UserId(context)));
            }
        });

        app.MapGet(KindRoute + "/comments", (string kind, string id, int? pageIndex, int? pageSize) =>
            CommentPage(state, kind, id, null, pageIndex, pageSize));

        app.MapGet(KindRoute + "/comments/{parentId}/replies", (string kind, string id, string parentId, int? pageIndex, int? pageSize) =>
            CommentPage(state, kind, id, parentId, pageIndex, pageSize));

        app.MapPost(KindRoute + "/comments", (string kind, string id, CommentRequest body, HttpContext context) =>
        {
            lock (state.Sync)
            {
                if (state.FindContent(kind, id) is null)
                {
                    return Api.Fail(404, "内容不存在或已删除");
                }

                if (string.IsNullOrWhiteSpace(body.Content))
                {
                    return Api.Fail(400, "评论内容不能为空");
                }

                var parentId = string.IsNullOrWhiteSpace(body.ParentId) ? null : body.ParentId;
                if (parentId is not null && !state.Comments.Any(comment => comment.Id == parentId && comment.ContentId == id && comment.ParentId is null))
                {
                    return Api.Fail(404, "回复的评论不存在");
                }

                var comment = new ContentComment
                {
                    Id = Guid.NewGuid().ToString(),
                    ContentId = id,
                    ParentId = parentId,
                    AuthorId = Api.UserId(context)!.Value,
                    Content = body.Content.Trim(),
                    ImageUrls = body.ImageUrls ?? [],
                    CreatedAt = DateTimeOffset.UtcNow
                };
                state.Comments.Add(comment);
                return Api.Ok(state.ToPublic(comment));
            }
        }).SignedIn();

        var notifications = app.MapGroup("/api/app/notification").SignedIn();
        notifications.MapGet("", (int? skipCount, int? maxResultCount, bool? isRead, HttpContext context) =>
        {
            var userId = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                var items = state.NotificationsOf(userId)
                    .Where(item => isRead is null || state.NotificationReads.ContainsKey((item.Id, userId)) == isRead)
                    .ToList();
                var page = items.Skip(Math.Max(skipCount ?? 0, 0)).Take(Math.Clamp(maxResultCount ?? 100, 1, 1000));
                return Api.Ok(new { items = page.Select(item => state.ToPublic(item, userId)), totalCount = items.Count });
            }
        });

        notifications.MapGet("/unread-count", (HttpContext context) =>
        {
            var userId = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                return Api.Ok(state.NotificationsOf(userId).Count(item => !state.NotificationReads.ContainsKey((item.Id, userId))));
            }
        });

        notifications.MapPost("/{id:guid}/read", (Guid id, HttpContext context) =>
        {
            var userId = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                if (!state.NotificationsOf(userId).Any(item => item.Id == id))
                {
                    return Api.Fail(404, "通知不存在");
                }

                state.NotificationReads.TryAdd((id, userId), DateTimeOffset.UtcNow);
                return Api.Ok();
            }
        });

        notifications.MapPost("/read-all", (HttpContext context) =>
        {
            var userId = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                foreach (var item in state.NotificationsOf(userId).ToList())
                {
                    state.NotificationReads.TryAdd((item.Id, userId), DateTimeOffset.UtcNow);
                }

                return Api.Ok();
            }
        });
    }

    private static IResult CommentPage(ServerState state, string kind, string id, string? parentId, int? pageIndex, int? pageSize)
    {
        lock (state.Sync)
        {
            if (state.FindContent(kind, id) is null)
            {
                return Api.Fail(404, "内容不存在或已删除");
            }

            // Comments come newest first; the replies of a comment in the order they were written.
            var comments = state.Comments.Where(comment => comment.ContentId == id && comment.ParentId == parentId);
            var ordered = (parentId is null ? comments.OrderByDescending(comment => comment.CreatedAt) : comments.OrderBy(comment => comment.CreatedAt)).ToList();
            var index = Math.Max(pageIndex ?? 1, 1);
            var size = Math.Clamp(pageSize ?? 12, 1, 100);
            return Api.Ok(new
            {
                items = ordered.Skip((index - 1) * size).Take(size).Select(state.ToPublic),
                totalCount = ordered.Count,
                pageIndex = index,
                pageSize = size
            });
        }
    }

    private static bool Matches(ContentItem item, string keyword) =>
        item.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
        item.Content.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
        item.Tags.Any(tag => tag.Contains(keyword, StringComparison.OrdinalIgnoreCase));

    public sealed record CommentRequest(string? Content, string? ParentId, List<string>? ImageUrls);
}
