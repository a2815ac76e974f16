// Part of the replacement for the app's backend (stubs/Rennofen.Server).
using Microsoft.AspNetCore.SignalR;

namespace Rennofen.Server;

/// <summary>
/// Group voice channels: listing, the caller's current channel, join (leaving the previous
/// channel), leave and mute/deafen state. Every change is pushed to the group's subscribers on the
/// voice hub as VoicePresenceChanged.
/// </summary>
public static class VoiceEndpoints
{
    public static void Map(WebApplication app, ServerState state)
    {
        var hub = app.Services.GetRequiredService<IHubContext<VoiceHub>>();
        var voice = app.MapGroup("/api/app/voice-channel").SignedIn();

        voice.MapGet("/channels", (Guid groupId, HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                if (state.MemberGroup(groupId, me) is null)
                {
                    return Api.Fail(403, "你不是该群成员");
                }

                return Api.Ok(new
                {
                    items = state.VoiceChannels.Where(channel => channel.GroupId == groupId)
                        .OrderBy(channel => channel.SortOrder).Select(channel => state.ToPublic(channel, me)).ToList()
                });
            }
        });

        voice.MapGet("/channel", (Guid channelId, HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                return Find(state, channelId, me) is { } channel ? Api.Ok(state.ToDetail(channel, me)) : NotFound();
            }
        });

        voice.MapGet("/current", (HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                return state.VoicePresences.TryGetValue(me, out var presence)
                    ? Api.Ok(state.ToDetail(state.VoiceChannels.First(channel => channel.Id == presence.ChannelId), me))
                    : Api.Ok();
            }
        });

        voice.MapPost("/join", (JoinRequest body, HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            var changed = new List<VoiceChannel>();
            IResult result;
            lock (state.Sync)
            {
                if (Find(state, body.ChannelId, me) is not { } channel)
                {
                    return NotFound();
                }

                var already = state.VoicePresences.TryGetValue(me, out var previous) && previous.ChannelId == channel.Id;
                if (!already && channel.IsLocked)
                {
                    return Api.Fail(403, "频道已锁定");
                }

                if (!already && channel.MaxParticipants > 0 &&
                    state.VoicePresences.Values.Count(presence => presence.ChannelId == channel.Id) >= channel.MaxParticipants)
                {
                    return Api.Fail(409, "频道人数已满");
                }

                if (previous is not null && !already)
                {
                    changed.Add(state.VoiceChannels.First(item => item.Id == previous.ChannelId));
                }

                var user = state.FindUser(me)!;
                state.VoicePresences[me] = new VoicePresence
                {
                    UserId = me,
                    ChannelId = channel.Id,
                    ConnectionId = body.ConnectionId ?? string.Empty,
                    JoinedAt = already ? previous!.JoinedAt : DateTimeOffset.UtcNow,
                    IsMutedBySelf = already && previous!.IsMutedBySelf,
                    IsDeafened = already && previous!.IsDeafened,
                    Nickname = string.IsNullOrWhiteSpace(body.Nickname) ? user.Nickname : body.Nickname,
                    AvatarUrl = string.IsNullOrWhiteSpace(body.AvatarUrl) ? user.AvatarUrl : body.AvatarUrl
                };
                changed.Add(channel);
                result = Api.Ok(state.ToDetail(channel, me));
            }

            Push(state, hub, changed);
            return result;
        });

        voice.MapPost("/leave", (LeaveRequest body, HttpContext context) =>
            Change(state, hub, body.ChannelId, Api.UserId(context)!.Value, (channel, me) =>
            {
                if (state.VoicePresences.TryGetValue(me, out var presence) && presence.ChannelId == channel.Id)
                {
                    state.VoicePresences.Remove(me);
                }

                return null;
            }));

        voice.MapPost("/state", (StateRequest body, HttpContext context) =>
            Change(state, hub, body.ChannelId, Api.UserId(context)!.Value, (channel, me) =>
            {
                if (!state.VoicePresences.TryGetValue(me, out var presence) || presence.ChannelId != channel.Id)
                {
                    return Api.Fail(409, "你不在该频道中");
                }

                presence.IsMutedBySelf = body.IsMutedBySelf;
                presence.IsDeafened = body.IsDeafened;
                return null;
            }));
    }

    /// <summary>
    /// Finds the user's channel and applies the change under Sync; a change that returns a result
    /// refuses with it. Otherwise the caller gets the channel's detail and its group the push.
    /// </summary>
    private static IResult Change(ServerState state, IHubContext<VoiceHub> hub, Guid? channelId, Guid me, Func<VoiceChannel, Guid, IResult?> change)
    {
        IResult result;
        VoiceChannel? channel;
        lock (state.Sync)
        {
            if ((channel = Find(state, channelId, me)) is null)
            {
                return NotFound();
            }

            if (change(channel, me) is { } refused)
            {
                return refused;
            }

            result = Api.Ok(state.ToDetail(channel, me));
        }

        Push(state, hub, [channel]);
        return result;
    }

    /// <summary>
    /// A channel of a group the user belongs to. Call under Sync.
    /// </summary>
    private static VoiceChannel? Find(ServerState state, Guid? channelId, Guid userId) =>
        state.VoiceChannels.FirstOrDefault(channel => channel.Id == channelId && state.MemberGroup(channel.GroupId, userId) is not null);

    private static IResult NotFound() => Api.Fail(404, "频道不存在");

    /// <summary>
    /// Sends each changed channel's detail to its group's subscribers, seen by no one in particular.
    /// </summary>
    private static void Push(ServerState state, IHubContext<VoiceHub> hub, IEnumerable<VoiceChannel> channels)
    {
        foreach (var channel in channels)
        {
            object detail;
            lock (state.Sync)
            {
                detail = state.ToDetail(channel, null);
            }

            _ = hub.Clients.Group(VoiceHub.GroupName(channel.GroupId)).SendAsync("VoicePresenceChanged", detail);
        }
    }

    public sealed record JoinRequest(Guid? ChannelId, string? ConnectionId, string? Nickname, string? AvatarUrl);

    public sealed record LeaveRequest(Guid? ChannelId, string? ConnectionId);

    public sealed record StateRequest(Guid? ChannelId, bool IsMutedBySelf, bool IsDeafened);
}
