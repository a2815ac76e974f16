namespace Rennofen.WinUI.Models;

/// <summary>
/// One chat message of a private conversation or a group; FileUrl holds the image or sticker of a
/// media message.
/// </summary>
public sealed record ImMessage(
    string Id,
    string TargetId,
    ImPanelTab TargetKind,
    string SenderId,
    string SenderName,
    string? SenderAvatarUrl,
    string Content,
    string PreviewText,
    ImMessageKind Kind,
    string? FileUrl,
    DateTime SendTime,
    bool IsMine)
{
    /// <summary>
    /// Only images and stickers with a file are shown as a picture.
    /// </summary>
    public bool HasMedia => Kind is ImMessageKind.Image or ImMessageKind.Sticker && !string.IsNullOrWhiteSpace(FileUrl);

    public bool IsOther => !IsMine;

    public bool HasSenderAvatar => !string.IsNullOrWhiteSpace(SenderAvatarUrl);

    public string AvatarFallback
    {
        get
        {
            var name = SenderName.Trim();
            return string.IsNullOrWhiteSpace(name) ? "S" : name[..1].ToUpperInvariant();
        }
    }

    /// <summary>
    /// A shown picture needs no text; other kinds without text get a bracketed label.
    /// </summary>
    public string BubbleText => HasMedia
        ? string.Empty
        : Kind switch
        {
            ImMessageKind.Image => "[Image]",
            ImMessageKind.Sticker => "[Sticker]",
            ImMessageKind.Video => "[Video]",
            ImMessageKind.Voice => "[Voice]",
            ImMessageKind.File => "[File]",
            _ => string.IsNullOrWhiteSpace(Content) ? PreviewText : Content
        };

    public bool HasBubbleText => !string.IsNullOrWhiteSpace(BubbleText);

    public string SendTimeText
    {
        get
        {
            var delta = DateTimeOffset.Now - SendTime.ToLocalTime();
            if (delta.TotalMinutes < 1) return "刚刚";
            if (delta.TotalHours < 1) return $"{Math.Max(1, (int)delta.TotalMinutes)} 分钟前";
            if (delta.TotalDays < 1) return $"{Math.Max(1, (int)delta.TotalHours)} 小时前";
            if (delta.TotalDays < 7) return $"{Math.Max(1, (int)delta.TotalDays)} 天前";
            return SendTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
    }
}
