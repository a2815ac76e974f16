/*
 * Notification records built from JSON whose fields arrive under varying names, plus a page
 * wrapper carrying the items and a total. FromJson reads every field through ReadOptionalString,
 * so numbers and booleans become text and blank strings become null. The constructor then fills a
 * default title and body from the type and target type when those are blank. Dates that fail to
 * parse leave CreatedAt at the current time and ReadAt null.
 */
using System.Text.Json;

namespace Rennofen.WinUI.Models;

public sealed class NotificationItem(
    string id,
    string title,
    string content,
    string type,
    string targetType,
    string targetId,
    string actorUserId,
    string actorAvatarUrl,
    bool isRead,
    DateTime createdAt,
    DateTime? readAt)
{
    public string Id { get; } = id;

    /// <summary>
    /// The default is chosen in the initializer, so a title of only spaces is replaced just like a
    /// missing one.
    /// </summary>
    public string Title { get; } = string.IsNullOrWhiteSpace(title)
        ? DefaultTitle(type, targetType)
        : title;

    public string Content { get; } = string.IsNullOrWhiteSpace(content)
        ? DefaultContent(type, targetType)
        : content;

    public string Type { get; } = type;

    public string TargetType { get; } = targetType;

    public string TargetId { get; } = targetId;

    public string ActorUserId { get; } = actorUserId;

    public string ActorAvatarUrl { get; } = actorAvatarUrl;

    /// <summary>
    /// A notification counts as read when the flag says so or a read time was parsed, even if the
    /// flag is false.
    /// </summary>
    public bool IsRead { get; } = isRead || readAt.HasValue;

    public bool IsUnread => !IsRead;

    public DateTime CreatedAt { get; } = createdAt;

    public DateTime? ReadAt { get; } = readAt;

    public string CreatedText
    {
        get
        {
            // ToLocalTime treats an unspecified kind as UTC. A future timestamp gives a negative
            // delta and shows the just-now label; 90 minutes shows one hour, and eight days shows
            // the full date and time.
            var delta = DateTimeOffset.Now - CreatedAt.ToLocalTime();
            if (delta.TotalMinutes < 1) return "刚刚";
            if (delta.TotalHours < 1) return $"{Math.Max(1, (int)delta.TotalMinutes)} 分钟前";
            if (delta.TotalDays < 1) return $"{Math.Max(1, (int)delta.TotalHours)} 小时前";
            if (delta.TotalDays < 7) return $"{Math.Max(1, (int)delta.TotalDays)} 天前";
            return CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
    }

    public static NotificationItem FromJson(JsonElement json)
    {
        var type = ReadString(json, "type", "Type");
        var targetType = ReadString(json, "targetType", "TargetType");
        return new NotificationItem(
            ReadString(json, "id", "Id"),
            ReadString(json, "title", "Title"),
            ReadString(json, "content", "Content", "body", "Body", "message", "Message"),
            type,
            targetType,
            ReadOptionalString(json, "targetId", "TargetId"),
            ReadOptionalString(json, "actorUserId", "ActorUserId"),
            ReadOptionalString(json, "actorAvatar", "ActorAvatar", "actorAvatarUrl", "ActorAvatarUrl"),
            ReadBool(json, "isRead", "IsRead", "read", "Read"),
            ReadDateTime(json, DateTime.Now, "createdAt", "CreatedAt"),
            ReadOptionalDateTime(json, "readAt", "ReadAt"));
    }

    private static string DefaultTitle(string type, string targetType)
    {
        if (type == "admin_announcement" || targetType == "admin_notification")
        {
            return "官方通知";
        }

        // Video is checked before image-text: targetType "video_comment" or type "like.video"
        // gives the video title. Only otherwise are the image-text markers checked, and anything
        // else gets the generic title.
        return targetType.StartsWith("video_", StringComparison.OrdinalIgnoreCase) ||
               type.Contains(".video", StringComparison.OrdinalIgnoreCase)
            ? "视频通知"
            : targetType.StartsWith("image_text_", StringComparison.OrdinalIgnoreCase) ||
              type.Contains(".image-text", StringComparison.OrdinalIgnoreCase)
                ? "图文通知"
                : "消息通知";
    }

    private static string DefaultContent(string type, string targetType)
    {
        return type == "admin_announcement" || targetType == "admin_notification"
            ? "查看最新公告"
            : "查看详情";
    }

    private static string ReadString(JsonElement json, params string[] names) =>
        ReadOptionalString(json, names) ?? string.Empty;

    private static string? ReadOptionalString(JsonElement json, params string[] names)
    {
        if (json.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var name in names)
        {
            if (!json.TryGetProperty(name, out var value))
            {
                continue;
            }

            // The first name present as a string decides the result: a blank string returns null
            // at once without trying later names, while null, object or array values fall through
            // to the next name.
            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString()?.Trim();
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }

            if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            {
                return value.ToString();
            }
        }

        return null;
    }

    private static bool ReadBool(JsonElement json, params string[] names)
    {
        var text = ReadOptionalString(json, names);
        // Accepts "true" in any case or "1", so a JSON true, the number 1 and the string "1" all
        // count as read.
        return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1";
    }

    private static DateTime ReadDateTime(JsonElement json, DateTime fallback, params string[] names) =>
        ReadOptionalDateTime(json, names) ?? fallback;

    private static DateTime? ReadOptionalDateTime(JsonElement json, params string[] names)
    {
        // Only text that DateTime.TryParse accepts is used; a numeric value is read as its digits
        // and parsed as text.
        return DateTime.TryParse(ReadOptionalString(json, names), out var value)
            ? value
            : null;
    }
}

public sealed class NotificationPage(IReadOnlyList<NotificationItem> items, long totalCount)
{
    public IReadOnlyList<NotificationItem> Items { get; } = items;

    public long TotalCount { get; } = totalCount;
}
