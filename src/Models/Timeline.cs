/*
 * Immutable feed entry for video or image-text posts, with derived display text and a copy-with
 * helper, plus a page wrapper with a total count. Display defaults are applied in the constructor:
 * a blank title takes the content, a blank author name takes a default, and the image list is
 * rebuilt with the cover first. With copies every field, keeping Id, ContentNumber and Kind, and
 * passes the values back through the same constructor.
 */
namespace Rennofen.WinUI.Models;

public sealed class TimelineItem(
    string id,
    string contentNumber,
    TimelineKind kind,
    string title,
    string content,
    string authorId,
    string authorName,
    string authorAvatarUrl,
    string coverUrl,
    string videoUrl,
    IReadOnlyList<string> imageUrls,
    IReadOnlyList<string> tags,
    int viewCount,
    int likeCount,
    int commentCount,
    bool isLiked,
    bool isFavorite,
    DateTime createdAt)
{
    public string Id { get; } = id;

    public string ContentNumber { get; } = contentNumber;

    public TimelineKind Kind { get; } = kind;

    public string Title { get; } = string.IsNullOrWhiteSpace(title) ? content : title;

    public string Content { get; } = content;

    public string AuthorId { get; } = authorId;

    public string AuthorName { get; } = string.IsNullOrWhiteSpace(authorName) ? "RennoFen 用户" : authorName;

    public string AuthorAvatarUrl { get; } = authorAvatarUrl;

    public bool HasAuthorAvatar => !string.IsNullOrWhiteSpace(AuthorAvatarUrl);

    public string AuthorAvatarFallback
    {
        get
        {
            var name = AuthorName.Trim();
            // Takes the first character of the author name in upper case, e.g. "alice" gives "A".
            return string.IsNullOrWhiteSpace(name) ? "S" : name[..1].ToUpperInvariant();
        }
    }

    public string CoverUrl { get; } = coverUrl;

    public string VideoUrl { get; } = videoUrl;

    public IReadOnlyList<string> ImageUrls { get; } = NormalizeImageUrls(imageUrls, coverUrl);

    public IReadOnlyList<string> Tags { get; } = tags;

    public int ViewCount { get; } = viewCount;

    public int LikeCount { get; } = likeCount;

    public int CommentCount { get; } = commentCount;

    public bool IsLiked { get; } = isLiked;

    public bool IsFavorite { get; } = isFavorite;

    public DateTime CreatedAt { get; } = createdAt;

    public bool IsVideo => Kind == TimelineKind.Video;

    public bool HasMultipleImages => ImageUrls.Count > 1;

    /// <summary>
    /// A content number, when present, replaces the kind label.
    /// </summary>
    public string KindLabel =>
        !string.IsNullOrWhiteSpace(ContentNumber) ? ContentNumber :
        IsVideo ? "视频" : "图文";

    public string StatsText => $"{FormatCount(ViewCount)} 浏览 · {FormatCount(LikeCount)} 喜欢 · {FormatCount(CommentCount)} 评论";

    public string CreatedText
    {
        get
        {
            var delta = DateTimeOffset.Now - CreatedAt.ToLocalTime();
            if (delta.TotalMinutes < 1) return "刚刚";
            if (delta.TotalHours < 1) return $"{Math.Max(1, (int)delta.TotalMinutes)} 分钟前";
            if (delta.TotalDays < 1) return $"{Math.Max(1, (int)delta.TotalHours)} 小时前";
            if (delta.TotalDays < 7) return $"{Math.Max(1, (int)delta.TotalDays)} 天前";
            // Older than a week shows only the date, with no time of day.
            return CreatedAt.ToLocalTime().ToString("yyyy-MM-dd");
        }
    }

    public TimelineItem With(
        string? title = null,
        string? content = null,
        string? authorId = null,
        string? authorName = null,
        string? authorAvatarUrl = null,
        string? coverUrl = null,
        string? videoUrl = null,
        IReadOnlyList<string>? imageUrls = null,
        IReadOnlyList<string>? tags = null,
        int? viewCount = null,
        int? likeCount = null,
        int? commentCount = null,
        bool? isLiked = null,
        bool? isFavorite = null,
        DateTime? createdAt = null)
    {
        // ImageUrls already contains the cover and the constructor inserts it again; the
        // case-insensitive de-duplication in NormalizeImageUrls keeps it from appearing twice.
        return new TimelineItem(
            Id,
            ContentNumber,
            Kind,
            title ?? Title,
            content ?? Content,
            authorId ?? AuthorId,
            authorName ?? AuthorName,
            authorAvatarUrl ?? AuthorAvatarUrl,
            coverUrl ?? CoverUrl,
            videoUrl ?? VideoUrl,
            imageUrls ?? ImageUrls,
            tags ?? Tags,
            viewCount ?? ViewCount,
            likeCount ?? LikeCount,
            commentCount ?? CommentCount,
            isLiked ?? IsLiked,
            isFavorite ?? IsFavorite,
            createdAt ?? CreatedAt);
    }

    /// <summary>
    /// Blank entries are dropped, a non-blank cover is put at the front, then entries are trimmed
    /// and duplicates removed ignoring case: cover "a.jpg" with ["A.jpg ", "", "b.jpg"] yields
    /// "a.jpg" and "b.jpg".
    /// </summary>
    private static IReadOnlyList<string> NormalizeImageUrls(IReadOnlyList<string>? imageUrls, string coverUrl)
    {
        var result = new List<string>();
        if (imageUrls is not null)
        {
            result.AddRange(imageUrls.Where(item => !string.IsNullOrWhiteSpace(item)));
        }

        if (!string.IsNullOrWhiteSpace(coverUrl))
        {
            result.Insert(0, coverUrl);
        }

        return result
            .Select(item => item.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Values of 10000 and up are shown in units of ten thousand with at most one decimal: 12345
    /// gives 1.2 and 10000 gives 1; smaller values print as is.
    /// </summary>
    private static string FormatCount(int value) =>
        value >= 10000 ? $"{value / 10000d:0.#}万" : value.ToString();
}

public sealed class TimelinePage(IReadOnlyList<TimelineItem> items, int totalCount)
{
    public IReadOnlyList<TimelineItem> Items { get; } = items;

    public int TotalCount { get; } = totalCount;
}
