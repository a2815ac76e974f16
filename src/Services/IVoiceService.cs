/*
 * Declares voice channel operations: listing a group's channels, reading one channel or the
 * current channel, joining, leaving, and setting self-mute and deafen state.
 */
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public interface IVoiceService
{
    Task<IReadOnlyList<VoiceChannel>> GetChannelsAsync(
        string groupId,
        CancellationToken cancellationToken = default);

    Task<VoiceChannelDetail> GetChannelAsync(
        string channelId,
        CancellationToken cancellationToken = default);

    Task<VoiceChannelDetail> GetCurrentChannelAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Join and leave take a connection id as well as the channel id. The nickname and avatar URL
    /// default to empty strings.
    /// </summary>
    Task<VoiceChannelDetail> JoinAsync(
        string channelId,
        string connectionId,
        string nickname = "",
        string avatarUrl = "",
        CancellationToken cancellationToken = default);

    Task<VoiceChannelDetail> LeaveAsync(
        string channelId,
        string connectionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Like the other single-channel calls, this returns a VoiceChannelDetail.
    /// </summary>
    Task<VoiceChannelDetail> SetStateAsync(
        string channelId,
        bool isMutedBySelf,
        bool isDeafened,
        CancellationToken cancellationToken = default);
}
