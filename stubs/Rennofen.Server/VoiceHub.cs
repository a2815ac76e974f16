// Part of the replacement for the app's backend (stubs/Rennofen.Server).
using Microsoft.AspNetCore.SignalR;

namespace Rennofen.Server;

/// <summary>
/// /voice-hub: a signed-in user subscribes to the voice events of their groups and confirms with
/// a heartbeat that they are still in their channel.
/// </summary>
public sealed class VoiceHub(ServerState state) : SignedInHub
{
    public static string GroupName(Guid groupId) => "voice:" + groupId;

    public Task SubscribeVoiceGroup(Guid groupId)
    {
        lock (state.Sync)
        {
            if (state.MemberGroup(groupId, UserId) is null)
            {
                throw new HubException("你不是该群成员");
            }
        }

        return Groups.AddToGroupAsync(Context.ConnectionId, GroupName(groupId));
    }

    /// <summary>
    /// True while the caller is in that channel.
    /// </summary>
    public bool HeartbeatVoice(Guid channelId)
    {
        lock (state.Sync)
        {
            return state.VoicePresences.TryGetValue(UserId, out var presence) && presence.ChannelId == channelId;
        }
    }
}
