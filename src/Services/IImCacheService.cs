/*
 * Per-owner cache of recent conversations and their messages. Every call is keyed by ownerId, and
 * the message calls are also keyed by the conversation. Messages can be saved as a batch or
 * appended one at a time. ClearUserAsync takes only the owner, so it works on a whole user at
 * once.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public interface IImCacheService
{
    Task<IReadOnlyList<ImListItem>> LoadRecentConversationsAsync(string ownerId, CancellationToken cancellationToken = default);

    Task SaveRecentConversationAsync(string ownerId, ImListItem conversation, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ImMessage>> LoadMessagesAsync(string ownerId, ImListItem conversation, CancellationToken cancellationToken = default);

    Task SaveMessagesAsync(string ownerId, ImListItem conversation, IEnumerable<ImMessage> messages, CancellationToken cancellationToken = default);

    Task AppendMessageAsync(string ownerId, ImListItem conversation, ImMessage message, CancellationToken cancellationToken = default);

    Task ClearUserAsync(string ownerId, CancellationToken cancellationToken = default);
}
