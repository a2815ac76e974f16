/*
 * Calls the Voice area to list a group's channels, fetch one channel or the user's current
 * channel, and join, leave or change mute and deafen state. All of these requests go through
 * SendAsync, which attaches the stored session. The public static MapChannel and MapDetail turn
 * channel JSON into VoiceChannel and VoiceChannelDetail without needing an instance.
 * ReadParticipants supplies the participant list both for a channel object and for a detail's
 * top-level array. Join, leave and state changes all return the refreshed detail.
 */
using System.Text.Json;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

/// <summary>
/// Voice channel calls of the Voice area, and the mapping of channel JSON that the voice hub's
/// pushes share.
/// </summary>
public sealed class VoiceService : IVoiceService
{
    private readonly IRennofenApiClient _apiClient;
    private readonly ISecureSessionStore _sessionStore;

    public VoiceService(IRennofenApiClient apiClient, ISecureSessionStore sessionStore)
    {
        _apiClient = apiClient;
        _sessionStore = sessionStore;
    }

    public async Task<IReadOnlyList<VoiceChannel>> GetChannelsAsync(string groupId, CancellationToken cancellationToken = default)
    {
        var data = await SendAsync(HttpMethod.Get, "/api/app/voice-channel/channels?groupId=" + Uri.EscapeDataString(groupId), null, cancellationToken).ConfigureAwait(false);
        // Channels with a blank id are dropped. Ordering is by SortOrder, then by name ignoring
        // case. For example, (1,"beta"), (1,"Alpha"), (0,"z") comes out as z, Alpha, beta.
        return ImJsonReader.ReadArray(data)
            .Select(MapChannel)
            .Where(channel => !string.IsNullOrWhiteSpace(channel.Id))
            .OrderBy(channel => channel.SortOrder)
            .ThenBy(channel => channel.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<VoiceChannelDetail> GetChannelAsync(string channelId, CancellationToken cancellationToken = default)
        => MapDetail(await SendAsync(HttpMethod.Get, "/api/app/voice-channel/channel?channelId=" + Uri.EscapeDataString(channelId), null, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// A null data means the user is in no channel.
    /// </summary>
    public async Task<VoiceChannelDetail?> GetCurrentChannelAsync(CancellationToken cancellationToken = default)
    {
        var data = await SendAsync(HttpMethod.Get, "/api/app/voice-channel/current", null, cancellationToken).ConfigureAwait(false);
        // Any non-object data, including a JSON null, gives null.
        return data.ValueKind == JsonValueKind.Object ? MapDetail(data) : null;
    }

    /// <summary>
    /// connectionId and the optional nickname and avatarUrl go in the body as given. Empty defaults
    /// are sent as empty strings, not omitted.
    /// </summary>
    public async Task<VoiceChannelDetail> JoinAsync(
        string channelId,
        string connectionId,
        string nickname = "",
        string avatarUrl = "",
        CancellationToken cancellationToken = default)
        => MapDetail(await SendAsync(HttpMethod.Post, "/api/app/voice-channel/join", new { channelId, connectionId, nickname, avatarUrl }, cancellationToken).ConfigureAwait(false));

    public async Task<VoiceChannelDetail> LeaveAsync(string channelId, string connectionId, CancellationToken cancellationToken = default)
        => MapDetail(await SendAsync(HttpMethod.Post, "/api/app/voice-channel/leave", new { channelId, connectionId }, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Sends both flags every time, so the caller passes the full desired state, not a single
    /// change.
    /// </summary>
    public async Task<VoiceChannelDetail> SetStateAsync(string channelId, bool isMutedBySelf, bool isDeafened, CancellationToken cancellationToken = default)
        => MapDetail(await SendAsync(HttpMethod.Post, "/api/app/voice-channel/state", new { channelId, isMutedBySelf, isDeafened }, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The channel's own participants come from a participants array inside this channel object.
    /// </summary>
    public static VoiceChannel MapChannel(JsonElement element)
    {
        return new VoiceChannel(
            ImJsonReader.ReadString(element, string.Empty, "id"),
            ImJsonReader.ReadString(element, string.Empty, "groupId"),
            ImJsonReader.ReadString(element, string.Empty, "name"),
            ImJsonReader.ReadInt(element, "sortOrder"),
            ImJsonReader.ReadBool(element, "isLocked"),
            ImJsonReader.ReadInt(element, "maxParticipants"),
            ImJsonReader.ReadString(element, string.Empty, "speakMode"),
            ImJsonReader.ReadInt(element, "onlineCount"),
            ImJsonReader.ReadBool(element, "currentUserJoined"),
            ImJsonReader.ReadString(element, string.Empty, "roomId"),
            ImJsonReader.ReadString(element, string.Empty, "sfuProvider"),
            ImJsonReader.ReadString(element, string.Empty, "sfuPublicUrl"),
            ReadParticipants(element));
    }

    /// <summary>
    /// Reads {"channel":{...},"participants":[...],"sfu":{...}}.
    /// </summary>
    public static VoiceChannelDetail MapDetail(JsonElement element)
    {
        // An absent sfu object leaves the detail's SFU access null.
        var sfu = ImJsonReader.ReadObject(element, "sfu") is { } access
            ? new VoiceSfuAccess(
                ImJsonReader.ReadString(access, string.Empty, "sfuNodeId"),
                ImJsonReader.ReadString(access, string.Empty, "nodeCode"),
                ImJsonReader.ReadString(access, string.Empty, "provider"),
                ImJsonReader.ReadString(access, string.Empty, "publicUrl"),
                ImJsonReader.ReadString(access, string.Empty, "webRtcUrl"),
                ImJsonReader.ReadString(access, string.Empty, "turnUrl"),
                ImJsonReader.ReadString(access, string.Empty, "roomId"),
                ImJsonReader.ReadString(access, string.Empty, "token"),
                ImJsonReader.ReadString(access, string.Empty, "tokenType"),
                ImJsonReader.ReadDateTime(access, "expiresAt"))
            : null;
        // The channel is mapped from the nested object, and the participants from the detail's
        // top-level array. With no channel object, default(JsonElement), an Undefined element, is
        // handed to MapChannel.
        return new VoiceChannelDetail(MapChannel(ImJsonReader.ReadObject(element, "channel") ?? default), ReadParticipants(element), sfu);
    }

    private static IReadOnlyList<VoiceParticipant> ReadParticipants(JsonElement element)
    {
        // A missing participants array gives an empty list.
        return ImJsonReader.TryGetObjectArray(element, out var items, "participants")
            ? items.Select(item => new VoiceParticipant(
                ImJsonReader.ReadString(item, string.Empty, "userId"),
                ImJsonReader.ReadString(item, string.Empty, "connectionId"),
                ImJsonReader.ReadDateTime(item, "joinedAt"),
                ImJsonReader.ReadBool(item, "isMutedBySelf"),
                ImJsonReader.ReadBool(item, "isDeafened"),
                ImJsonReader.ReadBool(item, "isMutedByAdmin"),
                ImJsonReader.ReadBool(item, "canSpeak"),
                ImJsonReader.ReadString(item, string.Empty, "displayName"),
                ImJsonReader.ReadString(item, string.Empty, "avatarUrl"))).ToList()
            : [];
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // Resolves against the Voice area. Reads and writes alike use AddSessionAsync's default
        // for the required flag.
        var request = RennofenHttp.Create(method, _apiClient.Resolve(path, RennofenApiArea.Voice), body);
        await RennofenHttp.AddSessionAsync(request, _sessionStore).ConfigureAwait(false);
        return (await RennofenHttp.SendAsync(request, cancellationToken).ConfigureAwait(false)).Data;
    }
}
