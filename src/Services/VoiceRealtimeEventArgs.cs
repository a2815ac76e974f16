/*
 * Defines immutable event-argument types for voice realtime notifications. Each type stores the
 * constructor values in get-only properties: a changed channel, a deleted channel's group and
 * channel ids, a channel's presence detail, or the group, channel and user ids of a kicked
 * participant.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public sealed class VoiceChannelChangedEventArgs : EventArgs
{
    public VoiceChannelChangedEventArgs(VoiceChannel channel)
    {
        Channel = channel;
    }

    public VoiceChannel Channel { get; }
}

/// <summary>
/// Only the ids are carried, because the deleted channel itself is not included.
/// </summary>
public sealed class VoiceChannelDeletedEventArgs : EventArgs
{
    public VoiceChannelDeletedEventArgs(string groupId, string channelId)
    {
        GroupId = groupId;
        ChannelId = channelId;
    }

    public string GroupId { get; }

    public string ChannelId { get; }
}

public sealed class VoicePresenceChangedEventArgs : EventArgs
{
    public VoicePresenceChangedEventArgs(VoiceChannelDetail channel)
    {
        Channel = channel;
    }

    public VoiceChannelDetail Channel { get; }
}

/// <summary>
/// All three ids are stored exactly as passed, with no checks for null or blank values.
/// </summary>
public sealed class VoiceParticipantKickedEventArgs : EventArgs
{
    public VoiceParticipantKickedEventArgs(string groupId, string channelId, string userId)
    {
        GroupId = groupId;
        ChannelId = channelId;
        UserId = userId;
    }

    public string GroupId { get; }

    public string ChannelId { get; }

    public string UserId { get; }
}
