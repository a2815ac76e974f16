// Part of the replacement for the app's backend (stubs/Rennofen.Server).
namespace Rennofen.Server;

/// <summary>
/// The content part of the state: feed items, their comments and replies, favourites,
/// notifications and the client release.
/// </summary>
public sealed partial class ServerState
{
    public List<ContentItem> Contents { get; } = [];

    public List<ContentComment> Comments { get; } = [];

    public HashSet<(Guid UserId, string ContentId)> Favorites { get; } = [];

    public List<Notification> Notifications { get; } = [];

    /// <summary>
    /// When each user read a notification; an announcement (no recipient) is read per user.
    /// </summary>
    public Dictionary<(Guid NotificationId, Guid UserId), DateTimeOffset> NotificationReads { get; } = [];

    public ClientRelease? Release { get; set; }

    public ContentItem? FindContent(string kind, string id) =>
        Contents.FirstOrDefault(item => item.Id == id && item.KindPath == kind);

    /// <summary>
    /// The item as the client reads it, with counts taken from the comments and the favourite flag
    /// of the caller. Call under Sync.
    /// </summary>
    public object ToPublic(ContentItem item, Guid? viewerId)
    {
        var author = FindUser(item.AuthorId);
        return new
        {
            id = item.Id,
            contentNumber = item.ContentNumber,
            kind = item.Kind,
            title = item.Title,
            content = item.Content,
            authorId = item.AuthorId,
            authorName = author?.Nickname ?? string.Empty,
            authorAvatarUrl = author?.AvatarUrl ?? string.Empty,
            coverUrl = item.CoverUrl,
            videoUrl = item.VideoUrl,
            imageUrls = item.ImageUrls,
            tags = item.Tags,
            viewCount = item.ViewCount,
            likeCount = item.LikeCount,
            commentCount = Comments.Count(comment => comment.ContentId == item.Id),
            isLiked = false,
            isFavorite = viewerId is { } id && Favorites.Contains((id, item.Id)),
            createdAt = item.CreatedAt
        };
    }

    public object ToPublic(ContentComment comment)
    {
        var author = FindUser(comment.AuthorId);
        return new
        {
            id = comment.Id,
            contentId = comment.ContentId,
            content = comment.Content,
            authorId = comment.AuthorId,
            authorName = author?.Nickname ?? string.Empty,
            authorAvatarUrl = author?.AvatarUrl ?? string.Empty,
            imageUrls = comment.ImageUrls,
            parentId = comment.ParentId,
            likeCount = comment.LikeCount,
            replyCount = Comments.Count(reply => reply.ParentId == comment.Id),
            isLiked = false,
            createdAt = comment.CreatedAt
        };
    }

    /// <summary>
    /// The notifications one user sees: announcements and those sent to the user, newest first.
    /// </summary>
    public IEnumerable<Notification> NotificationsOf(Guid userId) =>
        Notifications.Where(item => item.RecipientId is null || item.RecipientId == userId).OrderByDescending(item => item.CreatedAt);

    public object ToPublic(Notification item, Guid userId)
    {
        var readAt = NotificationReads.TryGetValue((item.Id, userId), out var read) ? read : (DateTimeOffset?)null;
        return new
        {
            id = item.Id,
            title = item.Title,
            content = item.Content,
            type = item.Type,
            targetType = item.TargetType,
            targetId = item.TargetId,
            actorUserId = item.ActorUserId,
            actorAvatar = item.ActorAvatar,
            isRead = readAt is not null,
            createdAt = item.CreatedAt.ToString("O"),
            readAt = readAt?.ToString("O")
        };
    }
}

public sealed class ContentItem
{
    public string Id { get; set; } = string.Empty;
    public string ContentNumber { get; set; } = string.Empty;
    /// <summary>0 image-text, 1 video.</summary>
    public int Kind { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public Guid AuthorId { get; set; }
    public string CoverUrl { get; set; } = string.Empty;
    public string VideoUrl { get; set; } = string.Empty;
    public List<string> ImageUrls { get; set; } = [];
    public List<string> Tags { get; set; } = [];
    public int ViewCount { get; set; }
    public int LikeCount { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    public string KindPath => Kind == 1 ? "video" : "image-text";
}

public sealed class ContentComment
{
    public string Id { get; set; } = string.Empty;
    public string ContentId { get; set; } = string.Empty;
    public string? ParentId { get; set; }
    public Guid AuthorId { get; set; }
    public string Content { get; set; } = string.Empty;
    public List<string> ImageUrls { get; set; } = [];
    public int LikeCount { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class Notification
{
    public Guid Id { get; set; }
    /// <summary>Null for an announcement to everyone.</summary>
    public Guid? RecipientId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string TargetType { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public string ActorUserId { get; set; } = string.Empty;
    public string ActorAvatar { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class ClientRelease
{
    public string Version { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    /// <summary>The installer's path under media/.</summary>
    public string File { get; set; } = string.Empty;
}
