using System;
using System.Threading;
using System.Threading.Tasks;

namespace Rennofen.WinUI.Services;

/// <summary>
/// Declares a realtime voice connection that exposes a ConnectionId, which may be null. It raises
/// events for channel changes, channel deletions, presence changes and kicked participants.
/// </summary>
public interface IVoiceRealtimeService
{
    string? ConnectionId { get; }

    event EventHandler<VoiceChannelChangedEventArgs>? ChannelChanged;

    event EventHandler<VoiceChannelDeletedEventArgs>? ChannelDeleted;

    event EventHandler<VoicePresenceChangedEventArgs>? PresenceChanged;

    event EventHandler<VoiceParticipantKickedEventArgs>? ParticipantKicked;

    Task EnsureConnectedAsync(CancellationToken cancellationToken = default);

    Task SubscribeGroupAsync(string groupId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable bool result allows a third outcome, null, besides true and false.
    /// </summary>
    Task<bool?> HeartbeatAsync(string channelId, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
