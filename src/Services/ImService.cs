/*
 * Wraps the chat backend's HTTP endpoints for conversations, groups, contacts, members, messages,
 * stickers, image upload and private calls, and turns their JSON into list items, messages,
 * profiles and call sessions. Each request gets the bearer token and an optional cookie from the
 * session store, goes out on one shared static HttpClient, and has its response passed through
 * ReadBackendDataAsync, which unwraps the envelope or throws RennofenApiException. The mapper
 * methods read each field by trying several property names in turn, and they pass media strings
 * through the URL resolver to get absolute URIs. Each send method posts to the server, then
 * returns a message built locally and marked as mine, taking the server's id and time where the
 * response has them.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public sealed class ImService : IImService
{
    /// <summary>
    /// One client serves every instance and every request in this class, including uploads to the
    /// Io area.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Used both when serializing request bodies and in every Deserialize call on response text or
    /// token payloads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IRennofenApiClient _apiClient;
    private readonly ISecureSessionStore _sessionStore;
    private readonly IMediaUrlResolver _mediaUrlResolver;

    public ImService(
        IRennofenApiClient apiClient,
        ISecureSessionStore sessionStore,
        IMediaUrlResolver mediaUrlResolver)
    {
        _apiClient = apiClient;
        _sessionStore = sessionStore;
        _mediaUrlResolver = mediaUrlResolver;
        // The client is static, so this timeout applies to requests from every ImService instance,
        // not just this one.
        HttpClient.Timeout = TimeSpan.FromSeconds(35);
    }

    /// <summary>
    /// Items that map to a blank id are dropped. The rest are ordered newest first by UpdatedAt,
    /// which MapPrivateConversation reads from lastMessageTime, updatedAt or creationTime.
    /// </summary>
    public async Task<IReadOnlyList<ImListItem>> GetConversationsAsync(CancellationToken cancellationToken = default)
    {
        var data = await GetContentAsync("/api/app/private-chat/conversations", cancellationToken).ConfigureAwait(false);
        return ImJsonReader.ReadArray(data)
            .Select(MapPrivateConversation)
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .OrderByDescending(item => item.UpdatedAt)
            .ToList();
    }

    /// <summary>
    /// Same pipeline as conversations, but each element goes through MapGroup, so the time prefers
    /// updatedAt over lastMessageTime.
    /// </summary>
    public async Task<IReadOnlyList<ImListItem>> GetGroupsAsync(CancellationToken cancellationToken = default)
    {
        var data = await GetContentAsync("/api/app/group-chat/groups", cancellationToken).ConfigureAwait(false);
        return ImJsonReader.ReadArray(data)
            .Select(MapGroup)
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .OrderByDescending(item => item.UpdatedAt)
            .ToList();
    }

    /// <summary>
    /// Contacts are ordered alphabetically by display title, ignoring case, rather than by time,
    /// because MapContact always sets unread to zero.
    /// </summary>
    public async Task<IReadOnlyList<ImListItem>> GetContactsAsync(CancellationToken cancellationToken = default)
    {
        var data = await GetContentAsync("/api/app/friend/friends", cancellationToken).ConfigureAwait(false);
        return ImJsonReader.ReadArray(data)
            .Select(MapContact)
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .OrderBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<IReadOnlyList<ImUserProfile>> GetGroupMembersAsync(string groupId, CancellationToken cancellationToken = default)
    {
        // A blank group id returns an empty list without making a request.
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return Array.Empty<ImUserProfile>();
        }

        var data = await GetContentAsync(
            $"/api/app/group-chat/members?groupId={Uri.EscapeDataString(groupId)}",
            cancellationToken).ConfigureAwait(false);
        // Members with a blank user id are dropped, and duplicates are collapsed
        // case-insensitively, keeping the first. For example, "A1" followed by "a1" yields one
        // profile, for "A1".
        return ImJsonReader.ReadArray(data)
            .Select(MapGroupMember)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.UserId))
            .GroupBy(profile => profile.UserId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// The target is the contact's PeerUserId, or its Id when that is null.
    /// </summary>
    public async Task<ImListItem> OpenPrivateConversationAsync(ImListItem contact, CancellationToken cancellationToken = default)
    {
        var result = await PostContentAsync(
            "/api/app/private-chat/conversation",
            new { targetUserId = contact.PeerUserId ?? contact.Id },
            cancellationToken).ConfigureAwait(false);
        var mapped = MapPrivateConversation(result);
        // If the response maps to no id, the original contact item is returned unchanged, still
        // with its Contacts source.
        return string.IsNullOrWhiteSpace(mapped.Id) ? contact : mapped;
    }

    public async Task<IReadOnlyList<ImMessage>> GetMessagesAsync(
        ImListItem conversation,
        int pageSize = 10,
        CancellationToken cancellationToken = default)
    {
        // Keeps the page size within 1 to 200. For example, 0 becomes 1, 500 becomes 200, and the
        // default 10 passes through.
        var resolvedPageSize = Math.Clamp(pageSize, 1, 200);
        // Only the Groups source uses the group endpoint. Any other source, including Contacts, is
        // treated as a private conversation id.
        var path = conversation.Source == ImPanelTab.Groups
            ? $"/api/app/group-chat/messages?groupId={Uri.EscapeDataString(conversation.Id)}&pageSize={resolvedPageSize}"
            : $"/api/app/private-chat/messages?conversationId={Uri.EscapeDataString(conversation.Id)}&pageSize={resolvedPageSize}";
        var data = await GetContentAsync(path, cancellationToken).ConfigureAwait(false);
        // Sorted ascending by SendTime so the list reads oldest to newest, whatever order the
        // server returned.
        return ImJsonReader.ReadArray(data)
            .Select(element => MapMessage(element, conversation.Source, conversation.Id))
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .OrderBy(item => item.SendTime)
            .ToList();
    }

    public async Task<ImMessage> SendTextAsync(
        ImListItem conversation,
        string content,
        CancellationToken cancellationToken = default)
    {
        // Text messages use type 0 and an empty fileUrl. Unlike CreateMessageBody, this body
        // carries no media or stickerId fields.
        object body = conversation.Source == ImPanelTab.Groups
            ? new { groupId = conversation.Id, content, type = 0, fileUrl = string.Empty }
            : new { conversationId = conversation.Id, content, type = 0, fileUrl = string.Empty };
        var path = conversation.Source == ImPanelTab.Groups ? "/api/app/group-chat/message" : "/api/app/private-chat/message";
        var result = await PostContentAsync(path, body, cancellationToken).ConfigureAwait(false);
        // The result is built locally from what was sent. Only the message id and send time are
        // taken from the response.
        return CreateLocalSentMessage(result, conversation, content, ImMessageKind.Text, string.Empty);
    }

    public async Task<ImMessage> SendImageAsync(
        ImListItem conversation,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // A missing file or a failed upload throws here, before any message is posted.
        var uploaded = await UploadImageAsync(filePath, cancellationToken).ConfigureAwait(false);
        // The server receives the normalized URL, while the local message below keeps the URL
        // exactly as the upload returned it.
        var normalizedUrl = _mediaUrlResolver.NormalizeLegacyImSubmissionUrl(uploaded.Url);
        var body = CreateMessageBody(conversation, string.Empty, ImMessageKind.Image, normalizedUrl, media: null, stickerId: null);
        var result = await PostContentAsync(MessagePath(conversation), body, cancellationToken).ConfigureAwait(false);
        return CreateLocalSentMessage(result, conversation, string.Empty, ImMessageKind.Image, uploaded.Url);
    }

    public async Task<ImMessage> SendStickerAsync(
        ImListItem conversation,
        ImSticker sticker,
        CancellationToken cancellationToken = default)
    {
        var normalizedUrl = _mediaUrlResolver.NormalizeLegacyImSubmissionUrl(sticker.Url);
        // Both URLs are normalized for submission, and the content type always ends up as an
        // image/ value via NormalizeStickerContentType.
        var media = new
        {
            url = normalizedUrl,
            thumbnailUrl = _mediaUrlResolver.NormalizeLegacyImSubmissionUrl(sticker.ThumbnailUrl),
            fileName = sticker.FileName ?? string.Empty,
            contentType = NormalizeStickerContentType(sticker),
            fileSize = sticker.FileSize,
            width = sticker.Width,
            height = sticker.Height
        };
        // "[Sticker]" goes as the text content. For stickers from purchased packs, sticker.Id
        // carries the "packId:itemId" form built by MapSticker.
        var body = CreateMessageBody(conversation, "[Sticker]", ImMessageKind.Sticker, normalizedUrl, media, sticker.Id);
        var result = await PostContentAsync(MessagePath(conversation), body, cancellationToken).ConfigureAwait(false);
        return CreateLocalSentMessage(result, conversation, "[Sticker]", ImMessageKind.Sticker, sticker.Url);
    }

    public async Task<IReadOnlyList<ImStickerPack>> GetStickerPacksAsync(CancellationToken cancellationToken = default)
    {
        // Both requests are started before either is awaited, so they run concurrently.
        var customTask = GetContentAsync("/api/app/user/custom-stickers", cancellationToken);
        var purchasedTask = GetContentAsync(
            "/api/app/sticker-pack/mine?SkipCount=0&MaxResultCount=50",
            cancellationToken);

        // The custom pack, if any, always comes first, followed by purchased packs in server
        // order.
        var packs = new List<ImStickerPack>();

        try
        {
            var customStickers = ReadStickerArray(await customTask.ConfigureAwait(false))
                .Select(item => MapSticker(item))
                .Where(item => !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.Url))
                .ToList();
            // No custom pack is added when no custom sticker has both an id and a URL.
            if (customStickers.Count > 0)
            {
                packs.Add(new ImStickerPack("custom", "Custom", customStickers));
            }
        }
        catch
        {
            // Custom stickers are optional.
        }

        try
        {
            var purchased = await purchasedTask.ConfigureAwait(false);
            // Packs are mapped one at a time, and MapStickerPackAsync may make a detail request
            // for each. An exception from one pack stops the loop, but packs already added are
            // kept.
            foreach (var pack in ImJsonReader.ReadArray(purchased))
            {
                var mapped = await MapStickerPackAsync(pack, cancellationToken).ConfigureAwait(false);
                if (mapped.Stickers.Count > 0)
                {
                    packs.Add(mapped);
                }
            }
        }
        catch
        {
            // Purchased sticker packs are optional.
        }

        return packs;
    }

    public async Task<PrivateCallSession> StartPrivateCallAsync(
        ImListItem conversation,
        CancellationToken cancellationToken = default)
    {
        // Only Conversations items pass, so a contact item is rejected even though it has a
        // PeerUserId.
        if (conversation.Source != ImPanelTab.Conversations)
        {
            throw new RennofenApiException("Only private conversations support voice calls.");
        }

        // For conversation items this comes from peerUserId, otherUserId or targetUserId, as read
        // in MapPrivateConversation.
        var calleeId = conversation.PeerUserId;
        if (string.IsNullOrWhiteSpace(calleeId))
        {
            throw new RennofenApiException("Cannot resolve the callee.");
        }

        var result = await PostContentAsync(
            "/api/app/call/private/start",
            new { calleeId },
            cancellationToken).ConfigureAwait(false);
        return MapPrivateCallSession(result);
    }

    public async Task<PrivateCallSession> GetPrivateCallStatusAsync(
        string callId,
        CancellationToken cancellationToken = default)
    {
        // The blank check throws before any request, as in EndPrivateCallAsync.
        if (string.IsNullOrWhiteSpace(callId))
        {
            throw new RennofenApiException("CallId is required.");
        }

        var result = await GetContentAsync(
            $"/api/app/call/private/status?callId={Uri.EscapeDataString(callId)}",
            cancellationToken).ConfigureAwait(false);
        // Status responses go through the same mapper as start and end, so a missing status field
        // reads as "ringing".
        return MapPrivateCallSession(result);
    }

    public async Task<PrivateCallSession> EndPrivateCallAsync(
        string callId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(callId))
        {
            throw new RennofenApiException("CallId is required.");
        }

        var result = await PostContentAsync(
            "/api/app/call/private/end",
            new { callId },
            cancellationToken).ConfigureAwait(false);
        return MapPrivateCallSession(result);
    }

    public Task MarkReadAsync(ImListItem conversation, CancellationToken cancellationToken = default)
    {
        // The id travels in the query string, and the request has no body.
        var path = conversation.Source == ImPanelTab.Groups
            ? $"/api/app/group-chat/mark-read?groupId={Uri.EscapeDataString(conversation.Id)}"
            : $"/api/app/private-chat/mark-read?conversationId={Uri.EscapeDataString(conversation.Id)}";
        // The response data is discarded, but HTTP errors and error codes in the envelope still
        // throw.
        return PostNoContentAsync(path, cancellationToken);
    }

    /// <summary>
    /// The path is resolved in the Im area. Auth headers are added before sending, which throws at
    /// once when no token is stored.
    /// </summary>
    private async Task<JsonElement> GetContentAsync(string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _apiClient.Resolve(path, RennofenApiArea.Im));
        await AddAuthHeadersAsync(request).ConfigureAwait(false);
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadBackendDataAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This overload is fixed to the Im area. The four-argument overload below takes the area
    /// explicitly and is used for Io.
    /// </summary>
    private async Task<JsonElement> PostContentAsync(string path, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _apiClient.Resolve(path, RennofenApiArea.Im))
        {
            Content = JsonContent.Create(body, options: JsonOptions)
        };
        await AddAuthHeadersAsync(request).ConfigureAwait(false);
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadBackendDataAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<UploadedImMedia> UploadImageAsync(string filePath, CancellationToken cancellationToken)
    {
        // The path is checked before hashing, because ComputeMd5Async opens the file directly.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new RennofenApiException("Image file does not exist.");
        }

        // The hash serves both for the pre-upload lookup and as a form field in the upload itself.
        var md5 = await ComputeMd5Async(filePath, cancellationToken).ConfigureAwait(false);
        try
        {
            var checkResult = await PostContentAsync(
                "/api/app/io/image/pre-upload?md5=" + Uri.EscapeDataString(md5),
                new { },
                cancellationToken,
                RennofenApiArea.Io).ConfigureAwait(false);
            // The stored file is reused only when the exists flag is true and a non-blank url
            // comes back. Anything else falls through to a full upload.
            if (ImJsonReader.ReadBool(checkResult, "exists") &&
                !string.IsNullOrWhiteSpace(ImJsonReader.ReadString(checkResult, string.Empty, "url", "Url")))
            {
                return new UploadedImMedia(
                    ImJsonReader.ReadString(checkResult, string.Empty, "fileId", "FileId", "id", "Id"),
                    ImJsonReader.ReadString(checkResult, string.Empty, "url", "Url"),
                    ImJsonReader.ReadString(checkResult, string.Empty, "thumbnailUrl", "ThumbnailUrl"));
            }
        }
        catch
        {
            // If the pre-check endpoint is unavailable, the upload response itself is authoritative.
        }

        // Disposing the form also disposes the parts added to it, including the file content.
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(md5), "md5");
        form.Add(new StringContent("im"), "entityType");

        // The file is opened a second time here, because the hashing stream was already closed.
        await using var stream = File.OpenRead(filePath);
        var fileContent = new StreamContent(stream);
        // The content type is guessed from the file extension only. The bytes themselves are never
        // inspected.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessImageContentType(filePath));
        form.Add(fileContent, "file", Path.GetFileName(filePath));

        using var request = new HttpRequestMessage(HttpMethod.Post, _apiClient.Resolve("/api/app/io/image/upload", RennofenApiArea.Io))
        {
            Content = form
        };
        await AddAuthHeadersAsync(request).ConfigureAwait(false);
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var data = await ReadBackendDataAsync(response, cancellationToken).ConfigureAwait(false);
        var url = ImJsonReader.ReadString(data, string.Empty, "url", "Url");
        // An HTTP success with a blank url still throws, so callers never get a media record
        // without a URL.
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new RennofenApiException("Image upload succeeded but no URL was returned.");
        }

        return new UploadedImMedia(
            ImJsonReader.ReadString(data, string.Empty, "fileId", "FileId", "id", "Id"),
            url,
            ImJsonReader.ReadString(data, string.Empty, "thumbnailUrl", "ThumbnailUrl"));
    }

    /// <summary>
    /// Same as the Im-area overload, except the path is resolved against the area the caller passes
    /// in.
    /// </summary>
    private async Task<JsonElement> PostContentAsync(
        string path,
        object body,
        CancellationToken cancellationToken,
        RennofenApiArea area)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _apiClient.Resolve(path, area))
        {
            Content = JsonContent.Create(body, options: JsonOptions)
        };
        await AddAuthHeadersAsync(request).ConfigureAwait(false);
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadBackendDataAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For endpoints whose result is unused. The body is still read so that failures turn into
    /// exceptions.
    /// </summary>
    private async Task PostNoContentAsync(string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _apiClient.Resolve(path, RennofenApiArea.Im));
        await AddAuthHeadersAsync(request).ConfigureAwait(false);
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        _ = await ReadBackendDataAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank token throws with requiresLogin set, before any network call. A missing cookie is
    /// not an error.
    /// </summary>
    private async Task AddAuthHeadersAsync(HttpRequestMessage request)
    {
        var accessToken = await _sessionStore.ReadAccessTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new RennofenApiException("请先登录后使用聊天功能。", 401, null, requiresLogin: true);
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var cookie = await _sessionStore.ReadCookieAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(cookie))
        {
            // Added without validation, so the stored cookie string is sent exactly as stored.
            request.Headers.TryAddWithoutValidation("Cookie", cookie);
        }
    }

    private static async Task<JsonElement> ReadBackendDataAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read before the status check, so the raw text can be attached to the
        // exception.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Only a 401 status sets requiresLogin. Every other failing status gets the generic
            // message.
            throw new RennofenApiException(
                response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "请先登录后使用聊天功能。" : "聊天服务暂时不可用，请稍后再试。",
                (int)response.StatusCode,
                raw,
                requiresLogin: response.StatusCode == System.Net.HttpStatusCode.Unauthorized);
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            // An empty body yields a default JsonElement, whose ValueKind is Undefined, rather
            // than throwing.
            return default;
        }

        var root = JsonSerializer.Deserialize<JsonElement>(raw, JsonOptions);
        if (root.ValueKind != JsonValueKind.Object)
        {
            // Bare arrays and scalars are not treated as envelopes and are returned as they are.
            return root;
        }

        var code = ImJsonReader.ReadString(root, string.Empty, "code", "Code");
        // A missing or blank code counts as success. A code of "401" throws with status 401 and
        // requiresLogin set, while a code such as "E1" throws with a null status.
        if (!string.IsNullOrWhiteSpace(code) && code != "200")
        {
            var message = ImJsonReader.ReadString(root, "聊天服务请求失败。", "msg", "Msg", "message", "Message");
            throw new RennofenApiException(message, int.TryParse(code, out var parsed) ? parsed : null, raw, requiresLogin: code == "401");
        }

        // An envelope whose data object is present is unwrapped. Otherwise the whole root is
        // returned.
        return ImJsonReader.ReadObject(root, "data", "Data") is { } data ? data : root;
    }

    private ImListItem MapPrivateConversation(JsonElement element)
    {
        // Some responses nest the record under a conversation property. When present, that inner
        // object is read instead.
        if (ImJsonReader.ReadObject(element, "conversation") is { } conversation)
        {
            element = conversation;
        }

        var id = ImJsonReader.ReadString(element, string.Empty, "id", "conversationId", "threadId");
        var lastMessage = ImJsonReader.ReadObject(element, "lastMessage");
        // If a lastMessage object exists but holds no text, preview stays empty and then falls
        // back to the same placeholder as a missing preview.
        var preview = lastMessage is { } last
            ? ImJsonReader.ReadString(last, string.Empty, "previewText", "preview", "content", "body")
            : ImJsonReader.ReadString(element, "暂无消息", "lastMessagePreview", "lastPreview");
        return new ImListItem(
            id,
            ImPanelTab.Conversations,
            ImJsonReader.ReadString(element, "私信", "peerName", "otherNickname", "nickname"),
            string.IsNullOrWhiteSpace(preview) ? "暂无消息" : preview,
            ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "peerAvatar", "otherAvatarUrl", "avatarUrl")),
            ImJsonReader.ReadInt(element, "unreadCount"),
            ImJsonReader.ReadDateTime(element, "lastMessageTime", "updatedAt", "creationTime"),
            ImJsonReader.ReadString(element, string.Empty, "peerUserId", "otherUserId", "targetUserId"));
    }

    /// <summary>
    /// The preview combines group number and member count. For example, number "G7" and 8 members
    /// give "G7 · 8 人", and without a number it is "8 人".
    /// </summary>
    private ImListItem MapGroup(JsonElement element)
    {
        var id = ImJsonReader.ReadString(element, string.Empty, "id", "groupId");
        var number = ImJsonReader.ReadString(element, string.Empty, "groupNumber", "number");
        var memberCount = ImJsonReader.ReadInt(element, "memberCount");
        var preview = string.IsNullOrWhiteSpace(number)
            ? $"{memberCount} 人"
            : $"{number} · {memberCount} 人";
        return new ImListItem(
            id,
            ImPanelTab.Groups,
            ImJsonReader.ReadString(element, "域群", "name", "groupName"),
            preview,
            ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "avatar", "avatarUrl")),
            ImJsonReader.ReadInt(element, "unreadCount"),
            ImJsonReader.ReadDateTime(element, "updatedAt", "lastMessageTime", "creationTime"),
            null);
    }

    private ImListItem MapContact(JsonElement element)
    {
        // userId is preferred over the generic id, because the same value is also stored as the
        // peer id for opening chats.
        var id = ImJsonReader.ReadString(element, string.Empty, "userId", "targetUserId", "friendUserId", "id");
        var online = ImJsonReader.ReadBool(element, "isOnline");
        // The preview shows online state instead of a message, and unread is fixed at zero.
        return new ImListItem(
            id,
            ImPanelTab.Contacts,
            ImJsonReader.ReadString(element, "好友", "userName", "nickname", "nickName", "name"),
            online ? "在线" : "离线",
            ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "avatar", "avatarUrl", "userAvatar")),
            0,
            ImJsonReader.ReadDateTime(element, "lastOnlineTime", "lastActiveTime", "becomeFriendTime", "creationTime"),
            id);
    }

    private ImUserProfile MapGroupMember(JsonElement element)
    {
        // With a nested user object, each field is looked up on the outer element first, then on
        // the nested object. For example, an outer userId with no name, plus a nested nickname,
        // gives that id with that nickname.
        if (ImJsonReader.ReadObject(element, "user", "User", "member", "Member") is { } user)
        {
            var userId = ImJsonReader.ReadString(element, string.Empty,
                "userId", "UserId", "targetUserId", "TargetUserId", "memberUserId", "MemberUserId");
            if (string.IsNullOrWhiteSpace(userId))
            {
                userId = ImJsonReader.ReadString(user, string.Empty, "id", "Id", "userId", "UserId");
            }

            var name = ImJsonReader.ReadString(element, string.Empty,
                "userName", "UserName", "nickname", "Nickname", "nickName", "NickName", "name", "Name", "displayName", "DisplayName");
            if (string.IsNullOrWhiteSpace(name))
            {
                name = ImJsonReader.ReadString(user, string.Empty,
                    "userName", "UserName", "nickname", "Nickname", "nickName", "NickName", "name", "Name", "displayName", "DisplayName");
            }

            var avatar = ImJsonReader.ReadString(element, string.Empty,
                "avatar", "Avatar", "avatarUrl", "AvatarUrl", "userAvatar", "UserAvatar");
            if (string.IsNullOrWhiteSpace(avatar))
            {
                avatar = ImJsonReader.ReadString(user, string.Empty,
                    "avatar", "Avatar", "avatarUrl", "AvatarUrl", "userAvatar", "UserAvatar");
            }

            return new ImUserProfile(userId, name, ResolveMedia(avatar));
        }

        // Flat records read all three fields from the element alone, with no fallback to another
        // object.
        var flatUserId = ImJsonReader.ReadString(element, string.Empty,
            "userId", "UserId", "targetUserId", "TargetUserId", "memberUserId", "MemberUserId");
        var flatName = ImJsonReader.ReadString(element, string.Empty,
            "userName", "UserName", "nickname", "Nickname", "nickName", "NickName", "name", "Name", "displayName", "DisplayName");
        var flatAvatar = ImJsonReader.ReadString(element, string.Empty,
            "avatar", "Avatar", "avatarUrl", "AvatarUrl", "userAvatar", "UserAvatar");
        return new ImUserProfile(flatUserId, flatName, ResolveMedia(flatAvatar));
    }

    private ImMessage MapMessage(JsonElement element, ImPanelTab targetKind, string fallbackTargetId, bool forceMine = false)
    {
        // The numeric type is cast without range checks, so an unknown number produces an enum
        // value with no name.
        var type = (ImMessageKind)ImJsonReader.ReadInt(element, "type");
        var content = ImJsonReader.ReadString(element, string.Empty, "content", "body");
        // The preview falls back to the message content when no preview field is present.
        var preview = ImJsonReader.ReadString(element, content, "previewText", "preview");
        var media = ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "fileUrl", "imageUrl", "stickerUrl"));
        // Flat media fields take priority. A nested media object is consulted only when none of
        // them resolve to a URL.
        if (string.IsNullOrWhiteSpace(media) && ImJsonReader.ReadObject(element, "media") is { } mediaObject)
        {
            media = ResolveMedia(ImJsonReader.ReadString(mediaObject, string.Empty, "url", "thumbnailUrl", "fileUrl", "imageUrl"));
        }

        var senderId = ImJsonReader.ReadString(element, string.Empty, "senderId", "userId", "fromUserId");
        // The token is read and decoded for each message mapped.
        var currentUserId = TryGetCurrentUserIdFromToken();
        return new ImMessage(
            ImJsonReader.ReadString(element, string.Empty, "id", "messageId"),
            ImJsonReader.ReadString(element, fallbackTargetId, "targetId", targetKind == ImPanelTab.Groups ? "groupId" : "conversationId"),
            targetKind,
            senderId,
            ImJsonReader.ReadString(element, "成员", "senderName", "nickname", "fromNickname"),
            ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "senderAvatar", "avatarUrl", "fromAvatarUrl")),
            content,
            preview,
            type,
            media,
            ImJsonReader.ReadDateTime(element, "sendTime", "creationTime", "createdAt"),
            forceMine || ImJsonReader.ReadBool(element, "isMine", "mine") ||
            (!string.IsNullOrWhiteSpace(currentUserId) && string.Equals(senderId, currentUserId, StringComparison.OrdinalIgnoreCase)));
    }

    private static PrivateCallSession MapPrivateCallSession(JsonElement element)
    {
        // A missing status defaults to "ringing". Missing ids and the token become empty strings.
        return new PrivateCallSession(
            ImJsonReader.ReadString(element, string.Empty, "callId", "CallId", "id", "Id"),
            ImJsonReader.ReadString(element, string.Empty, "callerId", "CallerId"),
            ImJsonReader.ReadString(element, string.Empty, "calleeId", "CalleeId"),
            ImJsonReader.ReadString(element, string.Empty, "roomId", "RoomId"),
            ImJsonReader.ReadString(element, string.Empty, "token", "Token"),
            ImJsonReader.ReadString(element, "ringing", "status", "Status"),
            ImJsonReader.ReadDateTime(element, "createdAt", "CreatedAt", "creationTime", "CreationTime"),
            ImJsonReader.ReadDateTime(element, "expiresAt", "ExpiresAt"));
    }

    private ImMessage CreateLocalSentMessage(
        JsonElement result,
        ImListItem conversation,
        string content,
        ImMessageKind kind,
        string fileUrl)
    {
        // Falls back to an empty sender id when no user id can be taken from the token.
        var currentUserId = TryGetCurrentUserIdFromToken() ?? string.Empty;
        var senderName = "Me";
        return new ImMessage(
            ImJsonReader.ReadString(result, Guid.NewGuid().ToString(), "messageId", "MessageId", "id", "Id"),
            conversation.Id,
            conversation.Source,
            currentUserId,
            senderName,
            null,
            content,
            content,
            kind,
            ResolveMedia(fileUrl),
            ImJsonReader.ReadDateTime(result, "sendTime", "SendTime", "creationTime", "CreationTime"),
            true);
    }

    /// <summary>
    /// Blocks on the async token read so the synchronous mappers can call it. Any exception yields
    /// null instead of propagating.
    /// </summary>
    private string? TryGetCurrentUserIdFromToken()
    {
        try
        {
            var token = _sessionStore.ReadAccessTokenAsync().GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            return TryGetUserIdFromToken(token);
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetUserIdFromToken(string token)
    {
        // Fewer than two dot-separated parts means there is no payload segment to read.
        var parts = token.Split('.');
        if (parts.Length < 2)
        {
            return null;
        }

        try
        {
            // Converts the base64url alphabet to standard base64 before decoding.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four. A 10-character payload gets (4 - 10 % 4) % 4 = 2 '='
            // signs, and a 12-character one gets (4 - 0) % 4 = 0.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(payload);
            var json = Encoding.UTF8.GetString(bytes);
            var root = JsonSerializer.Deserialize<JsonElement>(json, JsonOptions);

            // Claims are tried in this order, and the first non-blank value wins.
            foreach (var key in new[]
            {
                "sub",
                "userId",
                "UserId",
                "nameid",
                "nameId",
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"
            })
            {
                if (root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty(key, out var value))
                {
                    // Non-string claims, such as a numeric id, are returned as their raw JSON
                    // text.
                    var text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text.Trim();
                    }
                }
            }
        }
        catch
        {
            // Token decoding is best-effort only.
        }

        return null;
    }

    /// <summary>
    /// Returns null when the resolver cannot produce a URI, which mappers treat as no media.
    /// </summary>
    private string? ResolveMedia(string? value)
        => _mediaUrlResolver.Resolve(value)?.AbsoluteUri;

    private static string MessagePath(ImListItem conversation)
        => conversation.Source == ImPanelTab.Groups
            ? "/api/app/group-chat/message"
            : "/api/app/private-chat/message";

    /// <summary>
    /// The kind goes out as its integer value, and a null stickerId is sent as an empty string.
    /// Media is sent as given, including null.
    /// </summary>
    private static object CreateMessageBody(
        ImListItem conversation,
        string content,
        ImMessageKind kind,
        string? fileUrl,
        object? media,
        string? stickerId)
    {
        return conversation.Source == ImPanelTab.Groups
            ? new { groupId = conversation.Id, content, type = (int)kind, fileUrl, media, stickerId = stickerId ?? string.Empty }
            : new { conversationId = conversation.Id, content, type = (int)kind, fileUrl, media, stickerId = stickerId ?? string.Empty };
    }

    private async Task<ImStickerPack> MapStickerPackAsync(JsonElement element, CancellationToken cancellationToken)
    {
        var id = ImJsonReader.ReadString(element, string.Empty, "id", "packId");
        var name = ImJsonReader.ReadString(element, "Stickers", "name", "packName", "title");
        // Stickers embedded in the list entry are used first. Only those with both an id and a
        // resolved URL are kept.
        var stickers = ReadStickerArray(element)
            .Select(item => MapSticker(item, id, name))
            .Where(item => !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.Url))
            .ToList();

        // The detail endpoint is called only when the list entry has no usable stickers and the
        // pack has an id.
        if (stickers.Count == 0 && !string.IsNullOrWhiteSpace(id))
        {
            try
            {
                var detail = await GetContentAsync("/api/app/sticker-pack/" + Uri.EscapeDataString(id), cancellationToken).ConfigureAwait(false);
                stickers = ReadStickerArray(detail)
                    .Select(item => MapSticker(item, id, name))
                    .Where(item => !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.Url))
                    .ToList();
                // A name in the detail replaces the list entry's name. Otherwise the earlier name
                // is kept.
                name = ImJsonReader.ReadString(detail, name, "name", "packName", "title");
            }
            catch
            {
                // Keep pack metadata even if detail lookup fails.
            }
        }

        // The stickers come either from the list entry or from the detail response, never both.
        return new ImStickerPack(id, name, stickers);
    }

    private ImSticker MapSticker(JsonElement element, string? packId = null, string? packName = null)
    {
        var id = ImJsonReader.ReadString(element, string.Empty, "id", "itemId");
        var rawUrl = ImJsonReader.ReadString(element, string.Empty, "url", "imageUrl", "fileUrl");
        var url = ResolveMedia(rawUrl);
        return new ImSticker(
            string.IsNullOrWhiteSpace(packId) || string.IsNullOrWhiteSpace(id) ? id : packId + ":" + id,
            ImJsonReader.ReadString(element, packName ?? "Sticker", "name", "title"),
            url ?? string.Empty,
            ResolveMedia(ImJsonReader.ReadString(element, string.Empty, "thumbnailUrl")),
            ImJsonReader.ReadString(element, string.Empty, "fileName"),
            ImJsonReader.ReadString(element, string.Empty, "contentType"),
            ImJsonReader.ReadInt(element, "fileSize", "size"),
            ImJsonReader.ReadInt(element, "width"),
            ImJsonReader.ReadInt(element, "height"));
    }

    private static IReadOnlyList<JsonElement> ReadStickerArray(JsonElement element)
    {
        // Objects holding a stickers or items array yield that array. Anything else is passed to
        // ImJsonReader.ReadArray as it is.
        if (element.ValueKind == JsonValueKind.Object &&
            ImJsonReader.TryGetObjectArray(element, out var nested, "stickers", "items"))
        {
            return nested;
        }

        return ImJsonReader.ReadArray(element);
    }

    private static string NormalizeStickerContentType(ImSticker sticker)
    {
        var value = sticker.ContentType?.Trim();
        // An existing value is kept only when it starts with image/, ignoring case. Any other
        // value is replaced by a guess.
        if (!string.IsNullOrWhiteSpace(value) && value.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        // The file name is preferred over the URL for the guess. For example, "a.JPG" becomes
        // ".jpg" and then "image/jpeg", while an unknown extension falls back to image/png.
        var source = !string.IsNullOrWhiteSpace(sticker.FileName) ? sticker.FileName : sticker.Url;
        return Path.GetExtension(source).ToLowerInvariant() switch
        {
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            _ => "image/png"
        };
    }

    private static async Task<string> ComputeMd5Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await System.Security.Cryptography.MD5.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Produces 32 lowercase hex characters, the form sent both in the pre-upload query and in
        // the md5 form field.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string GuessImageContentType(string filePath)
    {
        // Unlike the sticker mapping, this table also maps .bmp. Any unlisted extension is sent as
        // image/png.
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "image/png"
        };
    }

    /// <summary>
    /// Holds what either the pre-upload check or the upload returned. Only Url is read by
    /// SendImageAsync.
    /// </summary>
    private sealed record UploadedImMedia(string Id, string Url, string ThumbnailUrl);
}
