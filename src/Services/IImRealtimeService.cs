/*
 * Live messaging: MessageReceived raises incoming messages, EnsureConnectedAsync and StopAsync
 * open and close the link, and SyncSubscriptionsAsync subscribes to a list of conversations plus
 * an optional selected one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public interface IImRealtimeService
{
    event EventHandler<ImRealtimeMessageReceivedEventArgs> MessageReceived;

    Task EnsureConnectedAsync(CancellationToken cancellationToken = default);

    Task SyncSubscriptionsAsync(IEnumerable<ImListItem> conversations, ImListItem? selectedConversation = null, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
