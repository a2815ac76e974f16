/*
 * Comment model for a post, where a top-level comment may carry a partial list of its replies,
 * plus a page of comments with a more-pages check. ReplyCount is the total reply count given,
 * while Replies holds only the loaded ones, and the difference drives the reply summary. With
 * returns a copy that can change only the text, images, counts, like state and replies; identity,
 * author, parent and time stay fixed.
 */
namespace Rennofen.WinUI.Models;

public sealed class TimelineComment(
    string id,
    string contentId,
    string content,
    string authorId,
    string authorName,
    string authorAvatarUrl,
    IReadOnlyList<string> imageUrls,
    string? parentId,
    int likeCount,
    int replyCount,
    bool isLiked,
    DateTime createdAt,
    IReadOnlyList<TimelineComment>? replies = null)
{
    public string Id { get; } = id;

    public string ContentId { get; } = contentId;

    public string Content { get; } = content;

    public string AuthorId { get; } = authorId;

    public string AuthorName { get; } = string.IsNullOrWhiteSpace(authorName) ? "RennoFen 用户" : authorName;

    public string AuthorAvatarUrl { get; } = authorAvatarUrl;

    public string AuthorAvatarFallback
    {
        get
        {
            var name = AuthorName.Trim();
            return string.IsNullOrWhiteSpace(name) ? "S" : name[..1].ToUpperInvariant();
        }
    }

    public IReadOnlyList<string> ImageUrls { get; } = imageUrls;

    public string? ParentId { get; } = parentId;

    public int LikeCount { get; } = likeCount;

    public int ReplyCount { get; } = replyCount;

    public bool IsLiked { get; } = isLiked;

    public DateTime CreatedAt { get; } = createdAt;

    /// <summary>
    /// A null reply list becomes an empty array, so Replies is never null and HasReplies just
    /// checks the count.
    /// </summary>
    public IReadOnlyList<TimelineComment> Replies { get; } = replies ?? Array.Empty<TimelineComment>();

    /// <summary>
    /// Any non-blank parent id marks this as a reply.
    /// </summary>
    public bool IsReply => !string.IsNullOrWhiteSpace(ParentId);

    public bool HasImages => ImageUrls.Count > 0;

    public bool HasReplies => Replies.Count > 0;

    public bool HasMoreReplies => ReplyCount > Replies.Count;

    /// <summary>
    /// With ReplyCount 5 and two loaded replies the label asks to view 3 more; once all are loaded
    /// it shows the generic view-replies text.
    /// </summary>
    public string ReplySummaryText => HasMoreReplies
        ? $"查看 {ReplyCount - Replies.Count} 条回复"
        : "查看回复";

    public string CreatedText
    {
        get
        {
            var delta = DateTimeOffset.Now - CreatedAt.ToLocalTime();
            if (delta.TotalMinutes < 1) return "刚刚";
            if (delta.TotalHours < 1) return $"{Math.Max(1, (int)delta.TotalMinutes)} 分钟前";
            if (delta.TotalDays < 1) return $"{Math.Max(1, (int)delta.TotalHours)} 小时前";
            if (delta.TotalDays < 7) return $"{Math.Max(1, (int)delta.TotalDays)} 天前";
            return CreatedAt.ToLocalTime().ToString("yyyy-MM-dd");
        }
    }

    public TimelineComment With(
        string? content = null,
        IReadOnlyList<string>? imageUrls = null,
        int? likeCount = null,
        int? replyCount = null,
        bool? isLiked = null,
        IReadOnlyList<TimelineComment>? replies = null)
    {
        return new TimelineComment(
            Id,
            ContentId,
            content ?? Content,
            AuthorId,
            AuthorName,
            AuthorAvatarUrl,
            imageUrls ?? ImageUrls,
            ParentId,
            likeCount ?? LikeCount,
            replyCount ?? ReplyCount,
            isLiked ?? IsLiked,
            CreatedAt,
            replies ?? Replies);
    }
}

public sealed class CommentPage(IReadOnlyList<TimelineComment> items, int pageIndex, int pageSize, int totalCount)
{
    public IReadOnlyList<TimelineComment> Items { get; } = items;

    public int PageIndex { get; } = pageIndex;

    public int PageSize { get; } = pageSize;

    public int TotalCount { get; } = totalCount;

    /// <summary>
    /// More pages remain while the items covered so far are fewer than the total: page 2 of size 20
    /// with 45 total gives 40 &lt; 45, so true. A page size of 0 always reports no more.
    /// </summary>
    public bool HasMore => PageSize > 0 && PageIndex * PageSize < TotalCount;
}
