/*
 * Exercises the IM client against the shared test server with the fixture's signed-in users
 * server.Xiaoman and server.Yiming. It covers the lists of conversations, groups and contacts, and
 * a private chat with text, images and a sticker, where one picture sent twice makes one upload.
 * It also covers the cache copy of a picture, the group member list and its refusal, realtime
 * delivery through the chat hub, and a private call from ringing to ended. The server is shared,
 * so thread checks find messages by id or content, or take the newest ones, rather than counting
 * the whole thread.
 */
using System.Security.Cryptography;
using Rennofen.WinUI.Models;
using Rennofen.WinUI.Services;

namespace Rennofen.WinUI.Tests;

[Collection(ServerCollection.Name)]
public class ImTests(ServerFixture server)
{
    /// <summary>
    /// A group seeded on the server with both fixture users as members.
    /// </summary>
    private const string HikingGroupId = "5b1e7c3d-2a4f-4e6b-8d9c-0e1f2a3b4c01";

    [Fact]
    public async Task Conversations_groups_and_contacts_are_listed()
    {
        var im = server.Xiaoman.Im!;

        var conversations = await im.GetConversationsAsync();
        var groups = await im.GetGroupsAsync();
        var contacts = await im.GetContactsAsync();

        var chat = conversations.Single(item => item.Title == "周一鸣");
        Assert.Equal((ImPanelTab.Conversations, server.Yiming.UserId), (chat.Source, chat.PeerUserId));
        Assert.Equal(new Uri(server.BaseUrl, "media/avatars/yiming.png").AbsoluteUri, chat.AvatarUrl);
        Assert.Equal(["周末徒步群", "摄影交流"], groups.Select(group => group.Title));
        // The subtitle joins the group's number and its member count.
        Assert.Equal("880001 · 3 人", groups[0].Subtitle);
        Assert.Equal(["RennoFen 运营", "周一鸣"], contacts.Select(contact => contact.Title));
        Assert.Equal("离线", contacts[1].Subtitle);
    }

    [Fact]
    public async Task A_private_chat_is_opened_with_a_contact_and_carries_text_images_and_stickers()
    {
        var me = server.Xiaoman;
        var contact = (await me.Im!.GetContactsAsync()).Single(item => item.Title == "周一鸣");
        // Opening returns the private conversation with that contact, and the peer finds it under
        // the same id.
        var chat = await me.Im.OpenPrivateConversationAsync(contact);
        var peerChat = (await server.Yiming.Im!.GetConversationsAsync()).Single(item => item.Id == chat.Id);
        await server.Yiming.Im.SendTextAsync(peerChat, "在吗？");
        Assert.True((await me.Im.GetConversationsAsync()).Single(item => item.Id == chat.Id).UnreadCount > 0);

        await me.Im.MarkReadAsync(chat);
        Assert.Equal(0, (await me.Im.GetConversationsAsync()).Single(item => item.Id == chat.Id).UnreadCount);

        // A unique file under the test data root, filled with a server image so the upload carries
        // real picture bytes.
        var image = Path.Combine(TestEnvironment.DataRoot, $"photo-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(image, await server.Phone.GetByteArrayAsync("media/content/cover1.png"));
        var text = await me.Im.SendTextAsync(chat, "你好");
        var firstImage = await me.Im.SendImageAsync(chat, image);
        var secondImage = await me.Im.SendImageAsync(chat, image);
        var pack = (await me.Im.GetStickerPacksAsync()).Single(item => item.Name == "团团");
        var sticker = await me.Im.SendStickerAsync(chat, pack.Stickers[0]);

        Assert.Equal((ImPanelTab.Conversations, server.Yiming.UserId), (chat.Source, chat.PeerUserId));
        // The same picture sent twice gives both messages one URL.
        Assert.Equal(firstImage.FileUrl, secondImage.FileUrl);
        var md5 = Convert.ToHexString(MD5.HashData(await File.ReadAllBytesAsync(image)));
        // The server holds only one upload with that MD5. The hex is compared ignoring case.
        Assert.Single(server.State.Uploads, upload => string.Equals(upload.Md5, md5, StringComparison.OrdinalIgnoreCase));
        // Asking for 3 gives the newest three, oldest first, and these must be the tail of the
        // larger read of 50.
        var newest = await me.Im.GetMessagesAsync(chat, 3);
        Assert.Equal([firstImage.Id, secondImage.Id, sticker.Id], newest.Select(message => message.Id));
        Assert.Equal([ImMessageKind.Image, ImMessageKind.Image, ImMessageKind.Sticker], newest.Select(message => message.Kind));
        Assert.All(newest, message => Assert.True(message.IsMine && message.HasMedia));
        Assert.Equal(pack.Stickers[0].Url, newest[2].FileUrl);
        var older = await me.Im.GetMessagesAsync(chat, 50);
        Assert.Equal(newest.Select(message => message.Id), older.TakeLast(3).Select(message => message.Id));
        // The text and the peer's earlier message are further back, so they are looked for in the
        // larger read.
        Assert.Contains(older, message => message.Id == text.Id && message.Content == "你好" && message.SendTime == text.SendTime);
        Assert.Contains(older, message => message.Content == "在吗？" && !message.IsMine && message.SenderName == "周一鸣");

        // The cache keeps the thread and a local copy of each picture, fetched without a token.
        var cache = new ImCacheService();
        await cache.SaveMessagesAsync(me.UserId, chat, newest);
        var cached = await cache.LoadMessagesAsync(me.UserId, chat);
        // In the cached thread the picture's FileUrl is a local path, and its bytes must equal the
        // original file.
        Assert.Equal(await File.ReadAllBytesAsync(image), await File.ReadAllBytesAsync(cached[0].FileUrl!));
    }

    [Fact]
    public async Task A_groups_members_are_listed_and_other_groups_refused()
    {
        var members = await server.Xiaoman.Im!.GetGroupMembersAsync(HikingGroupId);

        Assert.Equal(["林小满", "周一鸣", "RennoFen 运营"], members.Select(member => member.DisplayName));
        Assert.Equal(new Uri(server.BaseUrl, "media/avatars/xiaoman.png").AbsoluteUri, members[0].AvatarUrl);
        var error = await Assert.ThrowsAsync<RennofenApiException>(() => server.Xiaoman.Im.GetGroupMembersAsync(Guid.NewGuid().ToString()));
        Assert.Equal("你不是该群成员", error.Message);
    }

    [Fact]
    public async Task A_message_another_user_sends_arrives_through_the_chat_hub()
    {
        var me = server.Xiaoman;
        var chat = (await me.Im!.GetConversationsAsync()).Single(item => item.PeerUserId == server.Yiming.UserId);
        await using var realtime = new ImRealtimeService(me.Api, me.Store, me.Session, me.Media);
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises MessageReceived.
        var received = new TaskCompletionSource<ImRealtimeMessageReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        realtime.MessageReceived += (_, args) => received.TrySetResult(args);
        // A join cancelled while the connection stays up is made by the next sync.
        await realtime.SyncSubscriptionsAsync([]);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => realtime.SyncSubscriptionsAsync([chat], chat, new CancellationToken(true)));
        await realtime.SyncSubscriptionsAsync([chat], chat);

        var peerChat = (await server.Yiming.Im!.GetConversationsAsync()).Single(item => item.Id == chat.Id);
        var sent = await server.Yiming.Im.SendTextAsync(peerChat, "实时消息");
        // WaitAsync throws a TimeoutException if no message arrives within ten seconds.
        var arrived = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal((ImPanelTab.Conversations, chat.Id), (arrived.Scope, arrived.TargetId));
        Assert.Equal((sent.Id, "实时消息", "周一鸣"), (arrived.Message.Id, arrived.Message.Content, arrived.Message.SenderName));
        Assert.False(arrived.Message.IsMine);
    }

    [Fact]
    public async Task A_private_call_rings_is_accepted_by_the_callee_connects_and_ends()
    {
        var me = server.Xiaoman;
        var chat = (await me.Im!.GetConversationsAsync()).Single(item => item.PeerUserId == server.Yiming.UserId);

        var call = await me.Im.StartPrivateCallAsync(chat);
        Assert.Equal(("ringing", false), (call.Status, call.IsConnected));
        // The callee accepts through server.PhoneAsync with its own access token and the call id.
        await server.PhoneAsync(await server.Yiming.Store.ReadAccessTokenAsync(), "api/app/call/private/accept", new { callId = call.CallId });
        // After the callee accepts, the caller's status poll must see the call connected, and
        // ending it must leave it finished for later polls too.
        var connected = await me.Im.GetPrivateCallStatusAsync(call.CallId);
        var ended = await me.Im.EndPrivateCallAsync(call.CallId);

        Assert.True(connected.IsConnected);
        Assert.Equal((me.UserId, server.Yiming.UserId), (connected.CallerId, connected.CalleeId));
        Assert.True(ended.IsFinished);
        Assert.True((await me.Im.GetPrivateCallStatusAsync(call.CallId)).IsFinished);
    }
}
