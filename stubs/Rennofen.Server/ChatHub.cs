// Part of the replacement for the app's backend (stubs/Rennofen.Server).
using Microsoft.AspNetCore.SignalR;

namespace Rennofen.Server;

/// <summary>
/// /chat-hub: a signed-in user joins the threads they belong to and receives their new messages
/// as ReceivePrivateMessage or ReceiveGroupMessage.
/// </summary>
public sealed class ChatHub(ServerState state) : SignedInHub
{
    public static string GroupName(string scope, Guid targetId) => scope + ":" + targetId;

    public override Task OnConnectedAsync()
    {
        lock (state.Sync)
        {
            state.ChatConnections[UserId] = state.ChatConnections.GetValueOrDefault(UserId) + 1;
        }

        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (state.Sync)
        {
            state.ChatConnections[UserId] = state.ChatConnections.GetValueOrDefault(UserId) - 1;
        }

        return base.OnDisconnectedAsync(exception);
    }

    public Task JoinGroupChat(Guid groupId)
    {
        lock (state.Sync)
        {
            if (state.MemberGroup(groupId, UserId) is null)
            {
                throw new HubException("你不是该群成员");
            }
        }

        return Groups.AddToGroupAsync(Context.ConnectionId, GroupName("group", groupId));
    }

    public Task JoinPrivateConversation(Guid conversationId)
    {
        lock (state.Sync)
        {
            if (!state.Conversations.Any(conversation => conversation.Id == conversationId && conversation.Has(UserId)))
            {
                throw new HubException("无权加入该会话");
            }
        }

        return Groups.AddToGroupAsync(Context.ConnectionId, GroupName("private", conversationId));
    }
}
