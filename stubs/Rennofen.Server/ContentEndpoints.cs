namespace Rennofen.Server;

/// <summary>
/// The feed (signed out too), an item's detail, its comments and a comment's replies, posting a
/// comment or a reply (which tells the content's author), and the notifications.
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
                    return Api.Fail(404, "内容不存在或已删除", "CONTENT_NOT_FOUND");
                }

                item.ViewCount++;
                return Api.Ok(state.ToPublic(item, Api.UserId(context)));
            }
        });

        app.MapGet(KindRoute + "/comments", (string kind, string id, int? pageIndex, int? pageSize) =>
            CommentPage(state, kind, id, null, pageIndex, pageSize));

        app.MapGet(KindRoute + "/comments/{parentId}/replies", (string kind, string id, string parentId, int? pageIndex, int? pageSize) =>
            CommentPage(state, kind, id, parentId, pageIndex, pageSize));

        app.MapPost(KindRoute + "/comments", (string kind, string id, CommentRequest body, HttpContext context) =>
        {
            if (Api.UserId(context) is not { } userId)
            {
                return Api.Unauthorized();
            }

            lock (state.Sync)
            {
                if (state.FindContent(kind, id) is not { } item)
                {
                    return Api.Fail(404, "内容不存在或已删除", "CONTENT_NOT_FOUND");
                }

                if (string.IsNullOrWhiteSpace(body.Content))
                {
                    return Api.Fail(400, "评论内容不能为空", "EMPTY_COMMENT");
                }

                var parentId = string.IsNullOrWhiteSpace(body.ParentId) ? null : body.ParentId;
                if (parentId is not null && !state.Comments.Any(comment => comment.Id == parentId && comment.ContentId == id && comment.ParentId is null))
                {
                    return Api.Fail(404, "回复的评论不存在", "COMMENT_NOT_FOUND");
                }

                var comment = new ContentComment
                {
                    Id = Guid.NewGuid().ToString(),
                    ContentId = id,
                    ParentId = parentId,
                    AuthorId = userId,
                    Content = body.Content.Trim(),
                    ImageUrls = body.ImageUrls ?? [],
                    CreatedAt = DateTimeOffset.UtcNow
                };
                state.Comments.Add(comment);
                if (item.AuthorId != userId)
                {
                    var actor = state.FindUser(userId)!;
                    var label = item.Kind == 1 ? "视频" : "图文";
                    state.Notifications.Add(new Notification
                    {
                        Id = Guid.NewGuid(),
                        RecipientId = item.AuthorId,
                        Title = parentId is null ? "新评论" : "新回复",
                        Content = $"{actor.Nickname} {(parentId is null ? "评论" : "回复")}了你的{label}「{item.Title}」：{comment.Content}",
                        Type = (parentId is null ? "comment." : "reply.") + kind,
                        TargetType = (item.Kind == 1 ? "video_" : "image_text_") + "comment",
                        TargetId = item.Id,
                        ActorUserId = userId.ToString(),
                        ActorAvatar = actor.AvatarUrl,
                        CreatedAt = comment.CreatedAt
                    });
                }

                return Api.Ok(state.ToPublic(comment));
            }
        });

        app.MapGet("/api/app/notification", (int? skipCount, int? maxResultCount, bool? isRead, HttpContext context) =>
        {
            if (Api.UserId(context) is not { } userId)
            {
                return Api.Unauthorized();
            }

            lock (state.Sync)
            {
                var items = state.NotificationsOf(userId)
                    .Where(item => isRead is null || state.NotificationReads.ContainsKey((item.Id, userId)) == isRead)
                    .ToList();
                var page = items.Skip(Math.Max(skipCount ?? 0, 0)).Take(Math.Clamp(maxResultCount ?? 100, 1, 1000));
                return Api.Ok(new { items = page.Select(item => state.ToPublic(item, userId)), totalCount = items.Count });
            }
        });

        app.MapGet("/api/app/notification/unread-count", (HttpContext context) =>
        {
            if (Api.UserId(context) is not { } userId)
            {
                return Api.Unauthorized();
            }

            lock (state.Sync)
            {
                return Api.Ok(state.NotificationsOf(userId).Count(item => !state.NotificationReads.ContainsKey((item.Id, userId))));
            }
        });

        app.MapPost("/api/app/notification/{id:guid}/read", (Guid id, HttpContext context) =>
        {
            if (Api.UserId(context) is not { } userId)
            {
                return Api.Unauthorized();
            }

            lock (state.Sync)
            {
                if (!state.NotificationsOf(userId).Any(item => item.Id == id))
                {
                    return Api.Fail(404, "通知不存在", "NOTIFICATION_NOT_FOUND");
                }

                state.NotificationReads.TryAdd((id, userId), DateTimeOffset.UtcNow);
                return Api.Ok();
            }
        });

        app.MapPost("/api/app/notification/read-all", (HttpContext context) =>
        {
            if (Api.UserId(context) is not { } userId)
            {
                return Api.Unauthorized();
            }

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
                return Api.Fail(404, "内容不存在或已删除", "CONTENT_NOT_FOUND");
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
