namespace Rennofen.WinUI.Models;

/// <summary>
/// One row of the IM list: a private conversation, a group or a contact. The constructor takes a
/// nullable time so callers can pass an optional value; an unset time reads back as
/// default(DateTime).
/// </summary>
public sealed class ImListItem(
    string Id,
    ImPanelTab Source,
    string Title,
    string Subtitle,
    string? AvatarUrl,
    int UnreadCount,
    DateTime? UpdatedAt,
    string? PeerUserId)
{
    public string Id { get; } = Id;

    public ImPanelTab Source { get; } = Source;

    public string Title { get; } = Title;

    public string Subtitle { get; } = Subtitle;

    public string? AvatarUrl { get; } = AvatarUrl;

    public int UnreadCount { get; } = UnreadCount;

    public DateTime UpdatedAt { get; } = UpdatedAt ?? default;

    /// <summary>
    /// The other user of a private conversation or the contact itself; null for groups.
    /// </summary>
    public string? PeerUserId { get; } = PeerUserId;

    public bool HasUnread => UnreadCount > 0;

    public string UnreadText => UnreadCount > 99 ? "99+" : UnreadCount.ToString();

    public bool HasAvatar => !string.IsNullOrWhiteSpace(AvatarUrl);

    public string AvatarFallback
    {
        get
        {
            var name = Title.Trim();
            return string.IsNullOrWhiteSpace(name) ? "S" : name[..1].ToUpperInvariant();
        }
    }

    /// <summary>
    /// An unset time shows nothing; otherwise the same relative text as the timeline.
    /// </summary>
    public string UpdatedText
    {
        get
        {
            if (UpdatedAt == default) return string.Empty;
            var delta = DateTimeOffset.Now - UpdatedAt.ToLocalTime();
            if (delta.TotalMinutes < 1) return "刚刚";
            if (delta.TotalHours < 1) return $"{Math.Max(1, (int)delta.TotalMinutes)} 分钟前";
            if (delta.TotalDays < 1) return $"{Math.Max(1, (int)delta.TotalHours)} 小时前";
            if (delta.TotalDays < 7) return $"{Math.Max(1, (int)delta.TotalDays)} 天前";
            return UpdatedAt.ToLocalTime().ToString("yyyy-MM-dd");
        }
    }
}
