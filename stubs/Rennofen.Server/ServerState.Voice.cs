// Part of the replacement for the app's backend (stubs/Rennofen.Server).
namespace Rennofen.Server;

/// <summary>
/// The voice part of the state: each group's channels and who is in which channel. Presence is
/// kept by user, so a user is in one channel at most.
/// </summary>
public sealed partial class ServerState
{
    public List<VoiceChannel> VoiceChannels { get; } = [];

    public Dictionary<Guid, VoicePresence> VoicePresences { get; } = [];

    /// <summary>
    /// A channel with its participants and, when a viewer is given, whether the viewer is in it;
    /// the SFU access is added for a viewer inside the channel. Call under Sync.
    /// </summary>
    public object ToDetail(VoiceChannel channel, Guid? viewerId)
    {
        var joined = viewerId is { } id && VoicePresences.TryGetValue(id, out var own) && own.ChannelId == channel.Id;
        return new
        {
            channel = ToPublic(channel, viewerId),
            participants = ParticipantsOf(channel),
            sfu = joined
                ? new
                {
                    sfuNodeId = "node-1",
                    nodeCode = "local",
                    provider = channel.SfuProvider,
                    publicUrl = channel.SfuPublicUrl,
                    webRtcUrl = channel.SfuPublicUrl,
                    turnUrl = string.Empty,
                    roomId = channel.RoomId,
                    token = ServerState.NewSecret(),
                    tokenType = "Bearer",
                    expiresAt = DateTimeOffset.UtcNow.AddHours(2)
                }
                : null
        };
    }

    public object ToPublic(VoiceChannel channel, Guid? viewerId)
    {
        var participants = ParticipantsOf(channel);
        return new
        {
            id = channel.Id,
            groupId = channel.GroupId,
            name = channel.Name,
            sortOrder = channel.SortOrder,
            isLocked = channel.IsLocked,
            maxParticipants = channel.MaxParticipants,
            speakMode = channel.SpeakMode,
            onlineCount = participants.Count,
            currentUserJoined = viewerId is { } id && VoicePresences.TryGetValue(id, out var own) && own.ChannelId == channel.Id,
            roomId = channel.RoomId,
            sfuProvider = channel.SfuProvider,
            sfuPublicUrl = channel.SfuPublicUrl,
            participants
        };
    }

    private List<object> ParticipantsOf(VoiceChannel channel) =>
        VoicePresences.Values.Where(presence => presence.ChannelId == channel.Id).OrderBy(presence => presence.JoinedAt)
            .Select(presence => (object)new
            {
                userId = presence.UserId,
                connectionId = presence.ConnectionId,
                joinedAt = presence.JoinedAt,
                isMutedBySelf = presence.IsMutedBySelf,
                isDeafened = presence.IsDeafened,
                isMutedByAdmin = false,
                canSpeak = !presence.IsMutedBySelf,
                displayName = presence.Nickname,
                avatarUrl = presence.AvatarUrl
            }).ToList();
}

public sealed class VoiceChannel
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>Zero or less means no limit.</summary>
    public int MaxParticipants { get; set; }
    public string SpeakMode { get; set; } = "free";
    public string RoomId { get; set; } = string.Empty;
    public string SfuProvider { get; set; } = "LocalSFU";
    public string SfuPublicUrl { get; set; } = string.Empty;
}

public sealed class VoicePresence
{
    public Guid UserId { get; set; }
    public Guid ChannelId { get; set; }
    public string ConnectionId { get; set; } = string.Empty;
    public DateTimeOffset JoinedAt { get; set; }
    public bool IsMutedBySelf { get; set; }
    public bool IsDeafened { get; set; }
    public string Nickname { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
}
