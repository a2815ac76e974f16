/*
 * Per-owner store of browsing history and favorite snapshots, plus a cache-wide summary that takes
 * no owner. Each read and write is keyed by ownerId and each load is capped by a limit. History is
 * added one item at a time, while favorites are saved as a whole set.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public interface IBrowsingCenterCacheService
{
    Task<IReadOnlyList<TimelineItem>> LoadHistoryAsync(string ownerId, int limit, CancellationToken cancellationToken = default);

    Task SaveHistoryItemAsync(string ownerId, TimelineItem item, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TimelineItem>> LoadFavoriteSnapshotsAsync(string ownerId, int limit, CancellationToken cancellationToken = default);

    Task SaveFavoriteSnapshotsAsync(string ownerId, IEnumerable<TimelineItem> items, CancellationToken cancellationToken = default);

    Task<BrowsingCenterCacheSummary> GetCacheSummaryAsync(CancellationToken cancellationToken = default);
}
