// Part of the replacement for the app's backend (stubs/Rennofen.Server).
namespace Rennofen.Server;

/// <summary>
/// The IM part of the state: friendships, groups, private conversations, messages with each
/// user's read mark, stickers, uploaded images, private calls and who is connected to the chat hub.
/// </summary>
public sealed partial class ServerState
{
    public List<Friendship> Friendships { get; } = [];

    public List<ChatGroup> Groups { get; } = [];

    public List<PrivateConversation> Conversations { get; } = [];

    public List<ChatMessage> Messages { get; } = [];

    /// <summary>
    /// When each user last read a conversation or group; messages from others after it are unread.
    /// </summary>
    public Dictionary<(Guid TargetId, Guid UserId), DateTimeOffset> ReadMarks { get; } = [];

    public List<StickerPack> StickerPacks { get; } = [];

    public Dictionary<Guid, List<Sticker>> CustomStickers { get; } = [];

    /// <summary>
    /// Uploaded images; the pre-upload check finds one by the MD5 of its bytes.
    /// </summary>
    public List<UploadedImage> Uploads { get; } = [];

    public List<PrivateCall> Calls { get; } = [];

    public Dictionary<Guid, int> ChatConnections { get; } = [];

    /// <summary>
    /// The group, when the user is one of its members.
    /// </summary>
    public ChatGroup? MemberGroup(Guid groupId, Guid userId) =>
        Groups.FirstOrDefault(group => group.Id == groupId && group.MemberIds.Contains(userId));

    public bool AreFriends(Guid left, Guid right) =>
        Friendships.Any(item => (item.UserId == left && item.FriendId == right) || (item.UserId == right && item.FriendId == left));

    public int UnreadCount(Guid targetId, Guid userId)
    {
        var readAt = ReadMarks.TryGetValue((targetId, userId), out var mark) ? mark : DateTimeOffset.MinValue;
        return Messages.Count(message => message.TargetId == targetId && message.SenderId != userId && message.SendTime > readAt);
    }

    public ChatMessage? LastMessage(Guid targetId) =>
        Messages.Where(message => message.TargetId == targetId).MaxBy(message => message.SendTime);

    /// <summary>
    /// A message as both the REST calls and the hub push send it; isMine only when a viewer is
    /// given.
    /// </summary>
    public object ToPublic(ChatMessage message, Guid? viewerId = null)
    {
        var sender = FindUser(message.SenderId);
        var isGroup = message.Scope == "group";
        return new
        {
            id = message.Id,
            targetId = message.TargetId,
            groupId = isGroup ? message.TargetId : (Guid?)null,
            conversationId = isGroup ? (Guid?)null : message.TargetId,
            senderId = message.SenderId,
            senderName = sender?.Nickname ?? "成员",
            senderAvatar = sender?.AvatarUrl ?? string.Empty,
            type = message.Type,
            content = message.Content,
            previewText = message.PreviewText,
            fileUrl = message.FileUrl,
            sendTime = message.SendTime,
            isMine = viewerId is { } id ? id == message.SenderId : (bool?)null
        };
    }
}

public sealed record Friendship(Guid UserId, Guid FriendId, DateTimeOffset Since);

public sealed class ChatGroup
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string GroupNumber { get; set; } = string.Empty;
    public string Avatar { get; set; } = string.Empty;
    public List<Guid> MemberIds { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class PrivateConversation
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid PeerId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    public bool Has(Guid userId) => UserId == userId || PeerId == userId;

    public Guid Other(Guid userId) => UserId == userId ? PeerId : UserId;
}

public sealed class ChatMessage
{
    public Guid Id { get; set; }
    /// <summary>"private" or "group".</summary>
    public string Scope { get; set; } = "private";
    public Guid TargetId { get; set; }
    public Guid SenderId { get; set; }
    /// <summary>0 text, 1 image, 6 sticker.</summary>
    public int Type { get; set; }
    public string Content { get; set; } = string.Empty;
    public string PreviewText { get; set; } = string.Empty;
    public string FileUrl { get; set; } = string.Empty;
    public DateTimeOffset SendTime { get; set; }
}

public sealed class StickerPack
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<Sticker> Stickers { get; set; } = [];
}

public sealed class Sticker
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string ThumbnailUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "image/png";
    public int FileSize { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public sealed record UploadedImage(string FileId, string Md5, string FileName, string ContentType, byte[] Bytes);

public sealed class PrivateCall
{
    public Guid CallId { get; set; }
    public Guid CallerId { get; set; }
    public Guid CalleeId { get; set; }
    public string RoomId { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    /// <summary>ringing, connected or ended.</summary>
    public string Status { get; set; } = "ringing";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }

    public bool IsActive => Status is "ringing" or "connected";

    public object ToPublic() => new { callId = CallId, callerId = CallerId, calleeId = CalleeId, roomId = RoomId, token = Token, status = Status, createdAt = CreatedAt, expiresAt = ExpiresAt };
}
