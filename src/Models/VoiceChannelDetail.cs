/*
 * Pairs a channel with its fetched participant list and optional SFU access. It stores a copy of
 * the channel rebuilt with those participants, so the channel's online count is at least their
 * number, and the remaining properties read through to that copy.
 */
using System.Collections.Generic;

namespace Rennofen.WinUI.Models;

public sealed class VoiceChannelDetail
{
    public VoiceChannelDetail(VoiceChannel channel, IReadOnlyList<VoiceParticipant> participants, VoiceSfuAccess? sfu)
    {
        Participants = participants;
        Channel = channel.With(participants: participants);
        Sfu = sfu;
    }

    public VoiceChannel Channel { get; }
    public IReadOnlyList<VoiceParticipant> Participants { get; }
    public VoiceSfuAccess? Sfu { get; }
    public string Id => Channel.Id;
    public string GroupId => Channel.GroupId;
    public string Name => Channel.Name;
    public int OnlineCount => Channel.OnlineCount;
    public string OnlineText => Channel.OnlineText;
    public bool CurrentUserJoined => Channel.CurrentUserJoined;
}
