/*
 * Tests the encrypted local IM cache without a server. Recent conversations and message threads
 * are kept per owner id and read back by a new instance. They are cleared for one owner only. At
 * the end the key file is overwritten, and the cache must start over empty and still accept new
 * data.
 */
using Rennofen.WinUI.Models;
using Rennofen.WinUI.Services;

namespace Rennofen.WinUI.Tests;

public class ImCacheServiceTests
{
    [Fact]
    public async Task Conversations_and_messages_are_kept_per_owner_and_cleared_per_owner()
    {
        var cache = new ImCacheService();
        var alice = Guid.NewGuid().ToString();
        var bob = Guid.NewGuid().ToString();
        var chat = new ImListItem(Guid.NewGuid().ToString(), ImPanelTab.Conversations, "Bob", "hi", null, 2, DateTime.Now.AddMinutes(-5), bob);
        var group = new ImListItem(Guid.NewGuid().ToString(), ImPanelTab.Groups, "Team", "3 人", null, 0, DateTime.Now, null);
        var first = Message(chat, "m1", "first", DateTime.Now.AddMinutes(-2));
        var second = Message(chat, "m2", "second", DateTime.Now.AddMinutes(-1));

        await cache.SaveRecentConversationAsync(alice, chat);
        await cache.SaveRecentConversationAsync(alice, group);
        await cache.SaveRecentConversationAsync(bob, chat);
        // Saving the second message and then appending the first must still load as first, second,
        // so the thread comes back in send-time order.
        await cache.SaveMessagesAsync(alice, chat, [second]);
        await cache.AppendMessageAsync(alice, chat, first);
        await cache.SaveMessagesAsync(bob, chat, [first]);

        // A new instance reads the same encrypted database back.
        var reopened = new ImCacheService();
        var recent = await reopened.LoadRecentConversationsAsync(alice);
        // The group was saved after the chat, so it is listed first.
        Assert.Equal([group.Id, chat.Id], recent.Select(item => item.Id));
        Assert.Equal(ImPanelTab.Conversations, recent[1].Source);
        Assert.Equal(bob, recent[1].PeerUserId);
        Assert.Equal(2, recent[1].UnreadCount);
        var messages = await reopened.LoadMessagesAsync(alice, chat);
        Assert.Equal(["first", "second"], messages.Select(message => message.Content));
        // IsMine comes from the helper below, which marks every message as the user's own.
        Assert.True(messages[0].IsMine);

        // Clearing alice must leave bob's conversation and messages, as the two asserts after the
        // alice checks show.
        await reopened.ClearUserAsync(alice);

        Assert.Empty(await reopened.LoadRecentConversationsAsync(alice));
        Assert.Empty(await reopened.LoadMessagesAsync(alice, chat));
        Assert.Single(await reopened.LoadRecentConversationsAsync(bob));
        Assert.Single(await reopened.LoadMessagesAsync(bob, chat));

        // A key file this user can no longer unprotect, as after a profile reset, leaves a new,
        // empty cache that works.
        await File.WriteAllBytesAsync(Path.Combine(TestEnvironment.DataRoot, "RennoFen", "WinUI", "rennofen_im_cache.key"), new byte[64]);
        var reset = new ImCacheService();
        // The reset cache holds nothing, including bob's messages saved before the reset.
        Assert.Empty(await reset.LoadMessagesAsync(bob, chat));
        await reset.SaveMessagesAsync(alice, chat, [first]);
        Assert.Single(await new ImCacheService().LoadMessagesAsync(alice, chat));
    }

    /// <summary>
    /// Builds a text message sent by "me", with the same string as both texts and IsMine true.
    /// </summary>
    private static ImMessage Message(ImListItem chat, string id, string content, DateTime sendTime) =>
        new(id, chat.Id, chat.Source, "me", "Me", null, content, content, ImMessageKind.Text, null, sendTime, true);
}
