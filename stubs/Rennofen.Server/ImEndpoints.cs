// Part of the replacement for the app's backend (stubs/Rennofen.Server).
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;

namespace Rennofen.Server;

/// <summary>
/// IM calls: conversations, groups, friends, members, messages (pushed to the chat hub), read
/// marks, stickers, image uploads and private calls. Every call needs a signed-in user.
/// </summary>
public static class ImEndpoints
{
    public static void Map(WebApplication app, ServerState state)
    {
        var hub = app.Services.GetRequiredService<IHubContext<ChatHub>>();
        var im = app.MapGroup("/api/app").SignedIn();

        im.MapGet("/private-chat/conversations", (HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                return Api.Ok(new { items = state.Conversations.Where(item => item.Has(me)).Select(item => ToPublic(state, item, me)).ToList() });
            }
        });

        im.MapGet("/group-chat/groups", (HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                return Api.Ok(new
                {
                    items = state.Groups.Where(group => group.MemberIds.Contains(me)).Select(group => new
                    {
                        id = group.Id,
                        name = group.Name,
                        groupNumber = group.GroupNumber,
                        memberCount = group.MemberIds.Count,
                        avatar = group.Avatar,
                        unreadCount = state.UnreadCount(group.Id, me),
                        updatedAt = state.LastMessage(group.Id)?.SendTime ?? group.CreatedAt
                    }).ToList()
                });
            }
        });

        im.MapGet("/friend/friends", (HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                return Api.Ok(new
                {
                    items = state.Friendships
                        .Where(item => item.UserId == me || item.FriendId == me)
                        .Select(item => (Friend: state.FindUser(item.UserId == me ? item.FriendId : item.UserId)!, item.Since))
                        .Select(item => new
                        {
                            userId = item.Friend.Id,
                            userName = item.Friend.Nickname,
                            isOnline = state.ChatConnections.GetValueOrDefault(item.Friend.Id) > 0,
                            avatar = item.Friend.AvatarUrl,
                            becomeFriendTime = item.Since
                        }).ToList()
                });
            }
        });

        im.MapGet("/group-chat/members", (Guid groupId, HttpContext context) =>
        {
            lock (state.Sync)
            {
                if (state.MemberGroup(groupId, Api.UserId(context)!.Value) is not { } group)
                {
                    return NotMember();
                }

                return Api.Ok(new
                {
                    items = group.MemberIds.Select(state.FindUser).OfType<UserAccount>()
                        .Select(user => new { userId = user.Id, userName = user.Nickname, avatar = user.AvatarUrl }).ToList()
                });
            }
        });

        im.MapPost("/private-chat/conversation", (OpenConversationRequest body, HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                if (body.TargetUserId is not { } peer || peer == me || !state.AreFriends(me, peer))
                {
                    return Api.Fail(403, "只能与好友发起私信");
                }

                var conversation = state.Conversations.FirstOrDefault(item => item.Has(me) && item.Has(peer));
                if (conversation is null)
                {
                    conversation = new PrivateConversation { Id = Guid.NewGuid(), UserId = me, PeerId = peer, CreatedAt = DateTimeOffset.UtcNow };
                    state.Conversations.Add(conversation);
                }

                return Api.Ok(ToPublic(state, conversation, me));
            }
        });

        im.MapGet("/private-chat/messages", (Guid conversationId, int? pageSize, HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                var conversation = state.Conversations.FirstOrDefault(item => item.Id == conversationId);
                if (conversation is not null && !conversation.Has(me))
                {
                    return Api.Fail(403, "无权查看该会话");
                }

                // An unknown id (the client sometimes passes a contact's user id) has no messages.
                return Api.Ok(new { items = Newest(state, conversationId, pageSize, me) });
            }
        });

        im.MapGet("/group-chat/messages", (Guid groupId, int? pageSize, HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                return state.MemberGroup(groupId, me) is null ? NotMember() : Api.Ok(new { items = Newest(state, groupId, pageSize, me) });
            }
        });

        im.MapPost("/private-chat/message", (SendMessageRequest body, HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                if (state.Conversations.FirstOrDefault(item => item.Id == body.ConversationId && item.Has(me)) is null)
                {
                    return Api.Fail(403, "会话不存在或无权发送");
                }
            }

            return Send(state, hub, "private", body.ConversationId!.Value, me, body);
        });

        im.MapPost("/group-chat/message", (SendMessageRequest body, HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                if (body.GroupId is not { } groupId || state.MemberGroup(groupId, me) is null)
                {
                    return NotMember();
                }
            }

            return Send(state, hub, "group", body.GroupId.Value, me, body);
        });

        im.MapPost("/private-chat/mark-read", (Guid conversationId, HttpContext context) => MarkRead(state, conversationId, Api.UserId(context)!.Value));

        im.MapPost("/group-chat/mark-read", (Guid groupId, HttpContext context) => MarkRead(state, groupId, Api.UserId(context)!.Value));

        im.MapGet("/user/custom-stickers", (HttpContext context) =>
        {
            lock (state.Sync)
            {
                return Api.Ok(new { items = state.CustomStickers.GetValueOrDefault(Api.UserId(context)!.Value) ?? [] });
            }
        });

        im.MapGet("/sticker-pack/mine", (int? skipCount, int? maxResultCount) =>
        {
            lock (state.Sync)
            {
                return Api.Ok(new { items = state.StickerPacks.Skip(skipCount ?? 0).Take(maxResultCount ?? 50).ToList(), totalCount = state.StickerPacks.Count });
            }
        });

        im.MapGet("/sticker-pack/{packId}", (string packId) =>
        {
            lock (state.Sync)
            {
                return state.StickerPacks.FirstOrDefault(pack => pack.Id == packId) is { } pack
                    ? Api.Ok(pack)
                    : Api.Fail(404, "表情包不存在");
            }
        });

        im.MapPost("/io/image/pre-upload", (string md5) =>
        {
            lock (state.Sync)
            {
                return state.Uploads.FirstOrDefault(image => string.Equals(image.Md5, md5, StringComparison.OrdinalIgnoreCase)) is { } image
                    ? Api.Ok(new { exists = true, fileId = image.FileId, url = UploadUrl(image), thumbnailUrl = UploadUrl(image) })
                    : Api.Ok(new { exists = false });
            }
        });

        im.MapPost("/io/image/upload", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            if (form.Files["file"] is not { Length: > 0 } file || !(file.ContentType ?? string.Empty).StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return Api.Fail(400, "请选择图片文件");
            }

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var md5 = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
            if (!string.Equals(form["md5"], md5, StringComparison.OrdinalIgnoreCase))
            {
                return Api.Fail(400, "文件校验失败，请重新上传");
            }

            lock (state.Sync)
            {
                var fileId = Guid.NewGuid().ToString("N");
                var image = new UploadedImage(fileId, md5, fileId + Path.GetExtension(file.FileName).ToLowerInvariant(), file.ContentType!, bytes);
                state.Uploads.Add(image);
                return Api.Ok(new { fileId = image.FileId, url = UploadUrl(image), thumbnailUrl = UploadUrl(image) });
            }
        });

        // Uploaded images are public, like the other media.
        app.MapGet("/media/uploads/{name}", (string name) =>
        {
            lock (state.Sync)
            {
                return state.Uploads.FirstOrDefault(image => image.FileName == name) is { } image
                    ? Results.Bytes(image.Bytes, image.ContentType)
                    : Results.NotFound();
            }
        });

        im.MapPost("/call/private/start", (CallRequest body, HttpContext context) =>
        {
            var me = Api.UserId(context)!.Value;
            lock (state.Sync)
            {
                if (body.CalleeId is not { } callee || !state.AreFriends(me, callee))
                {
                    return Api.Fail(403, "只能呼叫好友");
                }

                if (state.Calls.Any(call => call.IsActive && (call.CallerId == callee || call.CalleeId == callee || call.CallerId == me || call.CalleeId == me)))
                {
                    return Api.Fail(409, "对方正在通话中");
                }

                var now = DateTimeOffset.UtcNow;
                var call = new PrivateCall
                {
                    CallId = Guid.NewGuid(),
                    CallerId = me,
                    CalleeId = callee,
                    Token = ServerState.NewSecret(),
                    CreatedAt = now,
                    ExpiresAt = now.AddHours(2)
                };
                call.RoomId = "call-" + call.CallId.ToString("N");
                state.Calls.Add(call);
                return Api.Ok(call.ToPublic());
            }
        });

        im.MapGet("/call/private/status", (Guid callId, HttpContext context) =>
            ChangeCall(state, callId, Api.UserId(context)!.Value, call => null));

        im.MapPost("/call/private/end", (CallRequest body, HttpContext context) =>
            ChangeCall(state, body.CallId, Api.UserId(context)!.Value, call => call.IsActive ? "ended" : null));

        // The callee's side, answered by the other user's phone.
        im.MapPost("/call/private/accept", (CallRequest body, HttpContext context) =>
            ChangeCall(state, body.CallId, Api.UserId(context)!.Value, call => call.Status == "ringing" ? "connected" : throw new InvalidOperationException(), calleeOnly: true));
    }

    private static object ToPublic(ServerState state, PrivateConversation conversation, Guid me)
    {
        var peer = state.FindUser(conversation.Other(me))!;
        var last = state.LastMessage(conversation.Id);
        return new
        {
            id = conversation.Id,
            peerUserId = peer.Id,
            peerName = peer.Nickname,
            peerAvatar = peer.AvatarUrl,
            lastMessage = last is null ? null : new { previewText = last.PreviewText, content = last.Content },
            unreadCount = state.UnreadCount(conversation.Id, me),
            lastMessageTime = last?.SendTime ?? conversation.CreatedAt
        };
    }

    private static IResult NotMember() => Api.Fail(403, "你不是该群成员");

    /// <summary>
    /// The newest pageSize messages of a thread, oldest first.
    /// </summary>
    private static List<object> Newest(ServerState state, Guid targetId, int? pageSize, Guid me) =>
        state.Messages.Where(message => message.TargetId == targetId)
            .OrderByDescending(message => message.SendTime)
            .Take(Math.Clamp(pageSize ?? 10, 1, 200))
            .Reverse()
            .Select(message => state.ToPublic(message, me))
            .ToList();

    private static IResult Send(ServerState state, IHubContext<ChatHub> hub, string scope, Guid targetId, Guid me, SendMessageRequest body)
    {
        var type = body.Type ?? 0;
        var fileUrl = body.FileUrl?.Trim() ?? string.Empty;
        if (type == 0 ? string.IsNullOrWhiteSpace(body.Content) : type is not (1 or 6) || fileUrl.Length == 0)
        {
            return Api.Fail(400, "消息内容不能为空");
        }

        var message = new ChatMessage
        {
            Id = Guid.NewGuid(),
            Scope = scope,
            TargetId = targetId,
            SenderId = me,
            Type = type,
            Content = body.Content ?? string.Empty,
            PreviewText = type switch { 1 => "[Image]", 6 => "[Sticker]", _ => body.Content!.Trim() },
            FileUrl = fileUrl,
            SendTime = DateTimeOffset.UtcNow
        };
        object payload;
        lock (state.Sync)
        {
            state.Messages.Add(message);
            // Sending reads the thread up to this message.
            state.ReadMarks[(targetId, me)] = message.SendTime;
            payload = state.ToPublic(message);
        }

        // Everyone who joined the thread on the chat hub gets the message with the same id.
        _ = hub.Clients.Group(ChatHub.GroupName(scope, targetId))
            .SendAsync(scope == "group" ? "ReceiveGroupMessage" : "ReceivePrivateMessage", payload);
        lock (state.Sync)
        {
            return Api.Ok(state.ToPublic(message, me));
        }
    }

    private static IResult MarkRead(ServerState state, Guid targetId, Guid me)
    {
        lock (state.Sync)
        {
            state.ReadMarks[(targetId, me)] = DateTimeOffset.UtcNow;
            return Api.Ok();
        }
    }

    /// <summary>
    /// Reads a call of the caller or callee and applies the change the step returns (null keeps
    /// the status); a step that throws means the call is not in a state for it.
    /// </summary>
    private static IResult ChangeCall(ServerState state, Guid? callId, Guid me, Func<PrivateCall, string?> step, bool calleeOnly = false)
    {
        lock (state.Sync)
        {
            var call = state.Calls.FirstOrDefault(item => item.CallId == callId && (item.CalleeId == me || (!calleeOnly && item.CallerId == me)));
            if (call is null)
            {
                return Api.Fail(404, "通话不存在");
            }

            try
            {
                call.Status = step(call) ?? call.Status;
            }
            catch (InvalidOperationException)
            {
                return Api.Fail(409, "通话状态已变化");
            }

            return Api.Ok(call.ToPublic());
        }
    }

    private static string UploadUrl(UploadedImage image) => "/media/uploads/" + image.FileName;

    public sealed record OpenConversationRequest(Guid? TargetUserId);

    public sealed record SendMessageRequest(Guid? ConversationId, Guid? GroupId, string? Content, int? Type, string? FileUrl);

    public sealed record CallRequest(Guid? CalleeId, Guid? CallId);
}
