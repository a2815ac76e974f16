/*
 * Declares the async contract for notifications: a paged list, an unread count, and marking one
 * item or all items as read.
 */
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public interface INotificationService
{
    /// <summary>
    /// All filters are optional, with defaults of 0, 100 and null.
    /// </summary>
    Task<NotificationPage> GetListAsync(
        int skipCount = 0,
        int maxResultCount = 100,
        bool? isRead = null,
        CancellationToken cancellationToken = default);

    Task<int> GetUnreadCountAsync(CancellationToken cancellationToken = default);

    Task MarkReadAsync(string id, CancellationToken cancellationToken = default);

    Task MarkAllReadAsync(CancellationToken cancellationToken = default);
}
