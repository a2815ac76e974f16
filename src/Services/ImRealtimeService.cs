/*
 * Keeps one SignalR hub connection for instant messaging, joins it to private-conversation and
 * group-chat rooms, and turns incoming message payloads into ImMessage values raised through
 * MessageReceived. The connection is built lazily by GetOrCreateConnectionAsync and started by
 * EnsureConnectedAsync under a semaphore. JoinAsync records every room it joins in one of two id
 * sets, and ResubscribeAsync replays those sets after a start or an automatic reconnect. StopAsync
 * empties the sets and stops the connection, and DisposeAsync releases it. Payload fields are read
 * under several alternative names and casings through ImJsonReader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

/// <summary>
/// IM SignalR 事件载荷。
/// </summary>
public sealed class ImRealtimeMessageReceivedEventArgs : EventArgs
{
    /// <summary>
    /// 初始化事件载荷。
    /// </summary>
    /// <param name="scope">消息范围。</param>
    /// <param name="targetId">目标会话或群聊标识。</param>
    /// <param name="message">消息。</param>
    public ImRealtimeMessageReceivedEventArgs(ImPanelTab scope, string targetId, ImMessage message)
    {
        Scope = scope;
        TargetId = targetId;
        Message = message;
    }

    /// <summary>
    /// 获取消息范围。
    /// </summary>
    public ImPanelTab Scope { get; }

    /// <summary>
    /// 获取目标会话或群聊标识。
    /// </summary>
    public string TargetId { get; }

    /// <summary>
    /// 获取消息。
    /// </summary>
    public ImMessage Message { get; }
}

/// <summary>
/// IM SignalR 实时服务。
/// </summary>
public sealed class ImRealtimeService : IImRealtimeService, IAsyncDisposable
{
    private readonly IRennofenApiClient _apiClient;
    private readonly ISecureSessionStore _sessionStore;
    private readonly IUserSessionService _sessionService;
    private readonly IMediaUrlResolver _mediaUrlResolver;
    /// <summary>
    /// Serialises connection start-up so that two concurrent EnsureConnectedAsync calls cannot both
    /// call StartAsync; the state is checked again after WaitAsync returns.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Room ids are stored as strings and compared with OrdinalIgnoreCase, so the same GUID in
    /// upper or lower case counts as one room. The sets survive reconnects and are only emptied by
    /// StopAsync.
    /// </summary>
    private readonly HashSet<string> _privateSubscriptions = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _groupSubscriptions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built once and then reused; StopAsync does not clear it, so a later EnsureConnectedAsync
    /// restarts the same instance.
    /// </summary>
    private HubConnection? _connection;
    /// <summary>
    /// Read by the Reconnected handler so that no resubscription starts once DisposeAsync has
    /// begun.
    /// </summary>
    private bool _disposing;

    /// <summary>
    /// 初始化 IM SignalR 服务。
    /// </summary>
    /// <param name="apiClient">API 客户端。</param>
    /// <param name="sessionStore">会话存储。</param>
    /// <param name="sessionService">会话服务。</param>
    /// <param name="mediaUrlResolver">媒体地址解析器。</param>
    public ImRealtimeService(
        IRennofenApiClient apiClient,
        ISecureSessionStore sessionStore,
        IUserSessionService sessionService,
        IMediaUrlResolver mediaUrlResolver)
    {
        _apiClient = apiClient;
        _sessionStore = sessionStore;
        _sessionService = sessionService;
        _mediaUrlResolver = mediaUrlResolver;
    }

    /// <inheritdoc />
    public event EventHandler<ImRealtimeMessageReceivedEventArgs>? MessageReceived;

    /// <inheritdoc />
    public async Task EnsureConnectedAsync(CancellationToken cancellationToken = default)
    {
        // When nobody is logged in, no connection is built at all.
        if (!_sessionService.CurrentSession.IsLoggedIn)
        {
            return;
        }

        var connection = await GetOrCreateConnectionAsync().ConfigureAwait(false);
        // Fast path that skips the gate when the connection is already up.
        if (connection.State == HubConnectionState.Connected)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only Disconnected triggers a start. Connecting or Reconnecting is left to the
            // attempt already running, and Connected means another caller won the race while this
            // one waited.
            if (connection.State == HubConnectionState.Disconnected)
            {
                await connection.StartAsync(cancellationToken).ConfigureAwait(false);
                await ResubscribeAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task SyncSubscriptionsAsync(
        IEnumerable<ImListItem> conversations,
        ImListItem? selectedConversation = null,
        CancellationToken cancellationToken = default)
    {
        if (!_sessionService.CurrentSession.IsLoggedIn)
        {
            return;
        }

        // If the connection is still not Connected after this call, JoinAsync returns early for
        // every item and records nothing. The next sync therefore tries those rooms again.
        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);

        foreach (var conversation in conversations)
        {
            await JoinAsync(conversation, cancellationToken).ConfigureAwait(false);
        }

        // The selected conversation is joined separately because it may be missing from the list.
        // If it is already in the list, Add returns false and no second invoke is sent.
        if (selectedConversation is not null)
        {
            await JoinAsync(selectedConversation, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // The sets are emptied before the null check, so even an unbuilt connection starts its
        // next session with no remembered rooms.
        _privateSubscriptions.Clear();
        _groupSubscriptions.Clear();

        if (_connection is null)
        {
            return;
        }

        try
        {
            await _connection.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // 停止连接失败只影响实时通道，本地订阅状态已经清空。
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Set before disposal so that a Reconnected event firing during disposal does not replay
        // subscriptions.
        _disposing = true;
        if (_connection is not null)
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
        }
        _gate.Dispose();
    }

    private Task<HubConnection> GetOrCreateConnectionAsync()
    {
        if (_connection is not null)
        {
            return Task.FromResult(_connection);
        }

        // SignalR only allows SkipNegotiation when WebSockets is the sole transport. The token
        // provider runs on each connect and reconnect and turns a missing token into an empty
        // string. Automatic reconnect makes five attempts, after 0, 2, 5, 10 and 20 seconds, and
        // then lets the connection close.
        var connection = new HubConnectionBuilder()
            .WithUrl(_apiClient.Resolve("/chat-hub", RennofenApiArea.Im), options =>
            {
                options.Transports = HttpTransportType.WebSockets;
                options.SkipNegotiation = true;
                options.AccessTokenProvider = async () =>
                    await _sessionStore.ReadAccessTokenAsync().ConfigureAwait(false) ?? string.Empty;
            })
            .WithAutomaticReconnect(
            [
                TimeSpan.Zero,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(20)
            ])
            .Build();

        // Payloads are taken as raw JsonElement so that HandleMessage can read fields under any of
        // the accepted names.
        connection.On<JsonElement>("ReceivePrivateMessage", payload => HandleMessage(payload, ImPanelTab.Conversations));
        connection.On<JsonElement>("ReceiveGroupMessage", payload => HandleMessage(payload, ImPanelTab.Groups));
        // Room membership is joined again after each automatic reconnect. CancellationToken.None
        // is used because there is no caller token here.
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

    private async Task JoinAsync(ImListItem item, CancellationToken cancellationToken)
    {
        // Ids that are not GUIDs are skipped without being recorded. For example, an item with Id
        // "abc" never reaches the hub. An item whose Source is neither Groups nor Conversations is
        // also ignored.
        if (!Guid.TryParse(item.Id, out var id) || _connection is null || _connection.State != HubConnectionState.Connected)
        {
            return;
        }

        try
        {
            // The id is recorded before the invoke. A join the hub refuses or that is cancelled
            // is taken out again, so the next sync retries it; one cut off by a dropped connection
            // stays and is retried by ResubscribeAsync. Add returning false skips rooms that were
            // already joined.
            if (item.Source == ImPanelTab.Groups && _groupSubscriptions.Add(item.Id))
            {
                await _connection.InvokeAsync("JoinGroupChat", id, cancellationToken).ConfigureAwait(false);
            }
            else if (item.Source == ImPanelTab.Conversations && _privateSubscriptions.Add(item.Id))
            {
                await _connection.InvokeAsync("JoinPrivateConversation", id, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (HubException)
        {
            // 单个房间订阅失败不阻断列表拉取或其他会话订阅。
            (item.Source == ImPanelTab.Groups ? _groupSubscriptions : _privateSubscriptions).Remove(item.Id);
        }
        catch (OperationCanceledException)
        {
            (item.Source == ImPanelTab.Groups ? _groupSubscriptions : _privateSubscriptions).Remove(item.Id);
            // Cancellation is passed up, so SyncSubscriptionsAsync stops at this item and leaves
            // the rest of the list unjoined.
            throw;
        }
        catch (InvalidOperationException)
        {
            // 连接刚好中断时，重连恢复会重新执行订阅。
        }
    }

    private async Task ResubscribeAsync(CancellationToken cancellationToken)
    {
        // The field is copied to a local once, and all invokes below go through that copy.
        var groupSubscriptions = _connection;
        if (groupSubscriptions is null || groupSubscriptions.State != HubConnectionState.Connected)
        {
            return;
        }

        // ToList takes a snapshot, so JoinAsync adding ids during an await cannot break the
        // enumeration. Groups are replayed before private conversations.
        foreach (var entry in _groupSubscriptions.ToList())
        {
            if (!Guid.TryParse(entry, out var id))
            {
                continue;
            }

            try
            {
                await groupSubscriptions.InvokeAsync("JoinGroupChat", id, cancellationToken).ConfigureAwait(false);
            }
            catch (HubException)
            {
                // 重连恢复时吞掉单项失败，保留其余订阅继续恢复。
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException means the connection dropped mid-replay. The whole
                // replay stops, and the next Reconnected or start repeats it from the recorded
                // sets.
                return;
            }
        }

        foreach (var entry in _privateSubscriptions.ToList())
        {
            if (!Guid.TryParse(entry, out var id))
            {
                continue;
            }

            try
            {
                await groupSubscriptions.InvokeAsync("JoinPrivateConversation", id, cancellationToken).ConfigureAwait(false);
            }
            catch (HubException)
            {
                // 重连恢复时吞掉单项失败，保留其余订阅继续恢复。
            }
            catch (InvalidOperationException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// A payload with no target id or no message id is dropped without raising the event. The event
    /// is raised synchronously on whichever thread runs the hub handler.
    /// </summary>
    private void HandleMessage(JsonElement payload, ImPanelTab scope)
    {
        var targetId = ReadTargetId(payload, scope);
        if (string.IsNullOrWhiteSpace(targetId))
        {
            return;
        }

        var message = MapMessage(payload, scope, targetId);
        if (string.IsNullOrWhiteSpace(message.Id))
        {
            return;
        }

        MessageReceived?.Invoke(this, new ImRealtimeMessageReceivedEventArgs(scope, targetId, message));
    }

    private ImMessage MapMessage(JsonElement element, ImPanelTab targetKind, string targetId)
    {
        // The integer is cast straight to ImMessageKind, and C# does no range check. An unknown
        // type number therefore becomes an enum value with no name.
        var typeValue = ImJsonReader.ReadInt(element, "type", "Type");
        var kind = (ImMessageKind)typeValue;
        var body = ImJsonReader.ReadString(element, string.Empty, "content", "Content", "body", "Body");
        // The preview falls back to the body when the payload has no preview field.
        var preview = ImJsonReader.ReadString(element, body, "previewText", "PreviewText", "preview", "Preview");
        var media = ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "fileUrl", "FileUrl", "imageUrl", "ImageUrl", "stickerUrl", "StickerUrl"));
        // The nested media object is only read when the top-level URL fields resolve to nothing.
        if (string.IsNullOrWhiteSpace(media))
        {
            var mediaObject = ImJsonReader.ReadObject(element, "media", "Media");
            if (mediaObject is { } mediaValue)
            {
                media = ResolveMedia(ImJsonReader.ReadString(mediaValue, string.Empty, "url", "Url", "thumbnailUrl", "ThumbnailUrl", "fileUrl", "FileUrl"));
            }
        }

        var senderId = ImJsonReader.ReadString(element, string.Empty, "senderId", "SenderId", "userId", "UserId", "fromUserId", "FromUserId");
        // When the user is missing, the id is empty. The blank check below then keeps an empty
        // senderId from counting as the user's own message.
        var currentUserId = _sessionService.CurrentSession.User?.Id ?? string.Empty;

        // Sender name defaults to "Member". IsMine is true when the payload flag says so, or when
        // senderId equals the current user id ignoring case.
        return new ImMessage(
            ImJsonReader.ReadString(element, string.Empty, "id", "Id", "messageId", "MessageId"),
            targetId,
            targetKind,
            senderId,
            ImJsonReader.ReadString(element, "Member", "senderName", "SenderName", "nickname", "Nickname", "fromNickname", "FromNickname"),
            ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "senderAvatar", "SenderAvatar", "avatarUrl", "AvatarUrl", "fromAvatarUrl", "FromAvatarUrl")),
            body,
            preview,
            kind,
            media,
            ImJsonReader.ReadDateTime(element, "sendTime", "SendTime", "creationTime", "CreationTime", "createdAt", "CreatedAt"),
            ImJsonReader.ReadBool(element, "isMine", "IsMine", "mine", "Mine") ||
            (!string.IsNullOrWhiteSpace(currentUserId) &&
             string.Equals(senderId, currentUserId, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The scope-specific key is tried first, then the generic keys. For example, a group payload
    /// carrying only "channelId":"x" gives "x".
    /// </summary>
    private static string ReadTargetId(JsonElement payload, ImPanelTab scope)
    {
        var value = scope == ImPanelTab.Groups
            ? ImJsonReader.ReadString(payload, string.Empty, "groupId", "GroupId")
            : ImJsonReader.ReadString(payload, string.Empty, "conversationId", "ConversationId");
        return string.IsNullOrWhiteSpace(value)
            ? ImJsonReader.ReadString(payload, string.Empty, "targetId", "TargetId", "channelId", "ChannelId")
            : value;
    }

    private string? ResolveMedia(string value)
    {
        // Returns the absolute URI text of the resolved address, or null when the resolver returns
        // null.
        return _mediaUrlResolver.Resolve(value)?.AbsoluteUri;
    }
}
