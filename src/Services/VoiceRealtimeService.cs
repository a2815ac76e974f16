/*
 * Keeps one lazily built SignalR connection to the voice hub and turns its four server messages
 * into .NET events, but only when each payload carries the ids that event needs. Callers go
 * through EnsureConnectedAsync, which does nothing while logged out; otherwise it starts a
 * disconnected connection under a one-slot semaphore and replays the recorded group subscriptions.
 * The set of subscribed groups is shared state: SubscribeGroupAsync adds to it, StopAsync clears
 * it, and both a fresh start and the Reconnected handler resend every entry. DisposeAsync sets a
 * flag that stops the reconnect handler from resubscribing.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

/// <summary>
/// 语音频道 SignalR 客户端,连接 <c>/voice-hub</c>。
/// 设计要点:
/// - 仅在登录后建立连接;
/// - 重连后由客户端按 <see cref="_groupSubscriptions"/> 自动重订阅;
/// - 频道删除走独立的 VoiceChannelDeleted 消息。
/// </summary>
public sealed class VoiceRealtimeService : IVoiceRealtimeService, IAsyncDisposable
{
    private readonly IRennofenApiClient _apiClient;
    private readonly ISecureSessionStore _sessionStore;
    private readonly IUserSessionService _sessionService;
    /// <summary>
    /// Compares case-insensitively, so upper- and lower-case spellings of one Guid count as one
    /// group; entries stay strings and are parsed again on resubscribe.
    /// </summary>
    private readonly HashSet<string> _groupSubscriptions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One-slot lock around the state check and StartAsync, so two concurrent callers cannot both
    /// start the same connection.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private HubConnection? _connection;
    /// <summary>
    /// Set only by DisposeAsync and read only by the Reconnected handler.
    /// </summary>
    private bool _disposing;

    public VoiceRealtimeService(
        IRennofenApiClient apiClient,
        ISecureSessionStore sessionStore,
        IUserSessionService sessionService)
    {
        _apiClient = apiClient;
        _sessionStore = sessionStore;
        _sessionService = sessionService;
    }

    public event EventHandler<VoiceChannelChangedEventArgs>? ChannelChanged;
    public event EventHandler<VoiceChannelDeletedEventArgs>? ChannelDeleted;
    public event EventHandler<VoicePresenceChangedEventArgs>? PresenceChanged;
    public event EventHandler<VoiceParticipantKickedEventArgs>? ParticipantKicked;

    public string? ConnectionId => _connection?.ConnectionId;

    public async Task EnsureConnectedAsync(CancellationToken cancellationToken = default)
    {
        // When logged out no connection is built, so SubscribeGroupAsync then returns quietly and
        // HeartbeatAsync returns null.
        if (!_sessionService.CurrentSession.IsLoggedIn)
        {
            return;
        }

        var connection = await GetOrCreateConnectionAsync().ConfigureAwait(false);
        // Fast path without taking the lock.
        if (connection.State == HubConnectionState.Connected)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the lock because another caller may already have started it; a
            // Connecting or Reconnecting connection is left alone and this method returns without
            // waiting for it.
            if (connection.State == HubConnectionState.Disconnected)
            {
                await connection.StartAsync(cancellationToken).ConfigureAwait(false);
                // Replays groups still recorded from before, for example after automatic
                // reconnection gave up and the connection fell back to Disconnected.
                await ResubscribeAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SubscribeGroupAsync(string groupId, CancellationToken cancellationToken = default)
    {
        // A blank or non-Guid id is ignored without error.
        if (string.IsNullOrWhiteSpace(groupId) || !Guid.TryParse(groupId, out var groupGuid))
        {
            return;
        }

        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
        var connection = _connection;
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            return;
        }

        // The group is recorded before the hub call. If InvokeAsync then throws, the group is taken
        // out again, so a later call retries it.
        if (!_groupSubscriptions.Add(groupId))
        {
            return;
        }

        try
        {
            // The hub gets the parsed Guid, not the original string.
            await connection.InvokeAsync("SubscribeVoiceGroup", groupGuid, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            _groupSubscriptions.Remove(groupId);
            throw;
        }
    }

    /// <summary>
    /// Returns false for a malformed id, null when no connected hub is available, and otherwise the
    /// hub's own answer.
    /// </summary>
    public async Task<bool?> HeartbeatAsync(string channelId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(channelId) || !Guid.TryParse(channelId, out var channelGuid))
        {
            return false;
        }

        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
        var connection = _connection;
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            return null;
        }

        return await connection.InvokeAsync<bool>("HeartbeatVoice", channelGuid, cancellationToken).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Cleared even when no connection exists, so a later session starts with no groups to
        // replay.
        _groupSubscriptions.Clear();
        var connection = _connection;
        if (connection is null)
        {
            return;
        }

        try
        {
            // The connection object is kept; a later EnsureConnectedAsync finds it Disconnected
            // and starts it again.
            await connection.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // 登出/退出时的关闭失败不影响主流程。
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set before disposing so a Reconnected event raised meanwhile skips resubscribing.
        _disposing = true;
        if (_connection is not null)
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
        }

        _gate.Dispose();
    }

    /// <summary>
    /// Builds the connection once and caches it in _connection; later calls return the same
    /// instance.
    /// </summary>
    private Task<HubConnection> GetOrCreateConnectionAsync()
    {
        if (_connection is not null)
        {
            return Task.FromResult(_connection);
        }

        // Reconnect attempts run at once, then after 2, 5, 10 and 20 seconds; after the fifth
        // failure the connection closes and stays Disconnected until EnsureConnectedAsync restarts
        // it.
        var connection = new HubConnectionBuilder()
            .WithUrl(_apiClient.Resolve("/voice-hub", RennofenApiArea.Voice), options =>
            {
                options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets;
                // Skipping negotiation is only allowed with the WebSockets transport, which is why
                // it is the sole transport here.
                options.SkipNegotiation = true;
                // The token is read again on every connect and reconnect; a missing token is sent
                // as an empty string.
                options.AccessTokenProvider = async () => await _sessionStore.ReadAccessTokenAsync().ConfigureAwait(false) ?? string.Empty;
            })
            .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20) })
            .Build();

        // Each handler drops the message when the mapped id is blank, so subscribers never see an
        // event without ids.
        connection.On<JsonElement>("VoiceChannelChanged", payload =>
        {
            var channel = VoiceService.MapChannel(payload);
            if (!string.IsNullOrWhiteSpace(channel.Id))
            {
                ChannelChanged?.Invoke(this, new VoiceChannelChangedEventArgs(channel));
            }
        });

        connection.On<JsonElement>("VoiceChannelDeleted", payload =>
        {
            // Reads the camelCase key first and the PascalCase key second, with an empty default;
            // both ids must be present.
            var groupId = ImJsonReader.ReadString(payload, string.Empty, "groupId", "GroupId");
            var channelId = ImJsonReader.ReadString(payload, string.Empty, "channelId", "ChannelId");
            if (!string.IsNullOrWhiteSpace(groupId) && !string.IsNullOrWhiteSpace(channelId))
            {
                ChannelDeleted?.Invoke(this, new VoiceChannelDeletedEventArgs(groupId, channelId));
            }
        });

        connection.On<JsonElement>("VoicePresenceChanged", payload =>
        {
            var detail = VoiceService.MapDetail(payload);
            if (!string.IsNullOrWhiteSpace(detail.Id))
            {
                PresenceChanged?.Invoke(this, new VoicePresenceChangedEventArgs(detail));
            }
        });

        connection.On<JsonElement>("VoiceParticipantKicked", payload =>
        {
            var groupId = ImJsonReader.ReadString(payload, string.Empty, "groupId", "GroupId");
            var channelId = ImJsonReader.ReadString(payload, string.Empty, "channelId", "ChannelId");
            // A kick needs all three ids or it is dropped.
            var targetUserId = ImJsonReader.ReadString(payload, string.Empty, "userId", "UserId");
            if (!string.IsNullOrWhiteSpace(groupId)
                && !string.IsNullOrWhiteSpace(channelId)
                && !string.IsNullOrWhiteSpace(targetUserId))
            {
                ParticipantKicked?.Invoke(this, new VoiceParticipantKickedEventArgs(groupId, channelId, targetUserId));
            }
        });

        // A reconnected SignalR connection gets a new connection id and loses its server-side
        // group memberships, so every recorded group is sent again.
        connection.Reconnected += async _ =>
        {
            if (!_disposing)
            {
                await ResubscribeAsync(CancellationToken.None).ConfigureAwait(false);
            }
        };

        _connection = connection;
        return Task.FromResult(connection);
    }

    private async Task ResubscribeAsync(CancellationToken cancellationToken)
    {
        var connection = _connection;
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            return;
        }

        // Iterates a copy because the set can change during the awaits below; a failing call
        // throws and leaves the remaining groups unsent.
        foreach (var groupId in _groupSubscriptions.ToList())
        {
            if (!Guid.TryParse(groupId, out var groupGuid))
            {
                continue;
            }

            await connection.InvokeAsync("SubscribeVoiceGroup", groupGuid, cancellationToken).ConfigureAwait(false);
        }
    }
}
