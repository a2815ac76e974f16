/*
 * Tests the voice client and services against the shared server fixture, using two fixture users
 * and one fixed group. The first test follows one user through listing, joining, muting, deafening
 * and leaving a channel. The second covers refused joins and shows that joining a new channel
 * leaves the old one. The third checks that realtime presence pushes reach a subscriber and that
 * heartbeats follow membership. The last sets volume and mute on the local audio devices and reads
 * them back. The channel tests share server state, so each one leaves every channel it joins.
 */
using Rennofen.WinUI.Services;

namespace Rennofen.WinUI.Tests;

[Collection(ServerCollection.Name)]
public class VoiceTests(ServerFixture server)
{
    /// <summary>
    /// These tests depend on the three channels of this seeded group coming back in a fixed order:
    /// an open one, one that fills after a single join, and a locked one.
    /// </summary>
    private const string HikingGroupId = "5b1e7c3d-2a4f-4e6b-8d9c-0e1f2a3b4c01";

    [Fact]
    public async Task A_channel_is_listed_joined_muted_deafened_and_left()
    {
        var me = server.Xiaoman;
        var voice = me.Voice;

        var channels = await voice.GetChannelsAsync(HikingGroupId);
        Assert.Equal(["闲聊", "路线讨论", "管理员频道"], channels.Select(channel => channel.Name));
        Assert.False(channels[2].CanJoin);
        Assert.Null(await voice.GetCurrentChannelAsync());

        // The second argument is the realtime connection id; the third test passes a real one, and
        // an empty string here means no realtime connection.
        var joined = await voice.JoinAsync(channels[0].Id, "", "林小满");
        Assert.True(joined.CurrentUserJoined);
        Assert.Equal(me.UserId, Assert.Single(joined.Participants).UserId);
        // The SFU details returned on join must name the same room as the listing.
        Assert.Equal(("LocalSFU", channels[0].RoomId), (joined.Sfu?.Provider, joined.Sfu?.RoomId));
        Assert.Equal(joined.Id, (await voice.GetChannelsAsync(HikingGroupId)).Single(channel => channel.CurrentUserJoined).Id);

        // Each state call returns the updated channel; muted alone gives the muted state text, and
        // the second call adds deafening.
        var muted = await voice.SetStateAsync(joined.Id, isMutedBySelf: true, isDeafened: false);
        var deafened = await voice.SetStateAsync(joined.Id, isMutedBySelf: true, isDeafened: true);
        Assert.Equal("已静音", Assert.Single(muted.Participants).StateText);
        Assert.True(Assert.Single(deafened.Participants).IsDeafened);
        Assert.Equal(joined.Id, (await voice.GetCurrentChannelAsync())?.Id);

        // Leaving returns the channel without the current user, and since that user was the only
        // participant, the list is empty.
        var left = await voice.LeaveAsync(joined.Id, "");
        Assert.False(left.CurrentUserJoined);
        Assert.Empty(left.Participants);
        Assert.Null(await voice.GetCurrentChannelAsync());
    }

    [Fact]
    public async Task Locked_and_full_channels_refuse_a_join_and_a_join_leaves_the_previous_channel()
    {
        var channels = await server.Xiaoman.Voice.GetChannelsAsync(HikingGroupId);
        // The server's refusal text comes back as the exception's Message.
        var locked = await Assert.ThrowsAsync<RennofenApiException>(() => server.Xiaoman.Voice.JoinAsync(channels[2].Id, ""));
        Assert.Equal("频道已锁定", locked.Message);

        // Once the second user is in the second channel, it refuses the first user with the full
        // message.
        await server.Yiming.Voice.JoinAsync(channels[1].Id, "");
        try
        {
            var full = await Assert.ThrowsAsync<RennofenApiException>(() => server.Xiaoman.Voice.JoinAsync(channels[1].Id, ""));
            Assert.Equal("频道人数已满", full.Message);

            // Joining another channel, with no leave call in between, moves the second user out of
            // the full channel and leaves it empty.
            await server.Yiming.Voice.JoinAsync(channels[0].Id, "");
            Assert.Equal(channels[0].Id, (await server.Yiming.Voice.GetCurrentChannelAsync())?.Id);
            Assert.Empty((await server.Xiaoman.Voice.GetChannelAsync(channels[1].Id)).Participants);
        }
        finally
        {
            // This leave runs even if an assert fails, so later tests do not find the second user
            // still in the first channel.
            await server.Yiming.Voice.LeaveAsync(channels[0].Id, "");
        }
    }

    [Fact]
    public async Task Another_users_join_arrives_as_presence_and_the_heartbeat_follows_the_channel()
    {
        var me = server.Xiaoman;
        var peer = server.Yiming;
        await using var mine = new VoiceRealtimeService(me.Api, me.Store, me.Session);
        await using var theirs = new VoiceRealtimeService(peer.Api, peer.Store, peer.Session);
        var channel = (await me.Voice.GetChannelsAsync(HikingGroupId))[0];
        // Continuations run asynchronously so the awaiting test does not resume on the thread that
        // raises the event.
        var presence = new TaskCompletionSource<VoicePresenceChangedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        mine.PresenceChanged += (_, args) =>
        {
            // Events without the peer are skipped, and TrySetResult ignores any later matching
            // pushes.
            if (args.Channel.Participants.Any(participant => participant.UserId == peer.UserId))
            {
                presence.TrySetResult(args);
            }
        };
        // The subscription is made before the peer joins so the join's push is not missed.
        await mine.SubscribeGroupAsync(HikingGroupId);

        await peer.Voice.JoinAsync(channel.Id, theirs.ConnectionId ?? "", "周一鸣");
        // If no matching push arrives within ten seconds, WaitAsync throws a TimeoutException and
        // the test fails.
        var pushed = await presence.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal((channel.Id, HikingGroupId), (pushed.Channel.Id, pushed.Channel.GroupId));
        Assert.Equal("周一鸣", pushed.Channel.Participants.Single(participant => participant.UserId == peer.UserId).DisplayName);
        // The heartbeat returns true only while the peer is in the channel and false once it has
        // left.
        Assert.True(await theirs.HeartbeatAsync(channel.Id));
        await peer.Voice.LeaveAsync(channel.Id, "");
        Assert.False(await theirs.HeartbeatAsync(channel.Id));
    }

    [Fact]
    public async Task Audio_devices_are_listed_and_their_volume_and_mute_are_set_and_read_back()
    {
        var devices = new VoiceAudioDeviceService();

        var microphone = Assert.Single(await devices.GetInputDevicesAsync());
        var speakers = Assert.Single(await devices.GetOutputDevicesAsync());
        Assert.True(microphone.IsSystemDefault && speakers.IsSystemDefault);
        Assert.Equal("Stand-in Microphone（系统默认）", microphone.DisplayName);

        // Asking for 150 gives a volume of 100, both in the returned state and when read back.
        var input = await devices.SetInputVolumeAsync(microphone.Id!, 150);
        await devices.SetInputMutedAsync(microphone.Id!, true);
        // A null id targets the default output device, and 35.4 is read back as the whole number
        // 35.
        await devices.SetOutputVolumeAsync(null, 35.4);
        await devices.SetOutputMutedAsync(speakers.Id, true);

        Assert.Equal(100, input.Volume);
        var readInput = await devices.GetInputDeviceAsync(microphone.Id!);
        var readOutput = await devices.GetDefaultOutputDeviceAsync();
        Assert.Equal((true, 100d, true), (readInput.IsAvailable, readInput.Volume, readInput.IsMuted));
        Assert.Equal((speakers.Id, 35d, true, true), (readOutput.DeviceId, readOutput.Volume, readOutput.IsMuted, readOutput.IsSystemDefault));
        // An unknown device id gives an unavailable result, not an exception.
        Assert.False((await devices.GetInputDeviceAsync("missing")).IsAvailable);
    }
}
