/*
 * Fetches a paged, filtered and searchable feed of timeline items, then one item's detail,
 * comments and replies, and posts comments. Each call after the feed takes the TimelineItem itself
 * rather than an id. SendCommentAsync takes an optional parentId, as GetRepliesAsync does, plus
 * optional image URLs, and returns the created comment.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public interface IContentFeedService
{
    Task<TimelinePage> GetFeedAsync(ContentFeedFilter filter, string query, int page, int pageSize, CancellationToken cancellationToken = default);

    Task<TimelineItem> GetDetailAsync(TimelineItem item, CancellationToken cancellationToken = default);

    Task<CommentPage> GetCommentsAsync(TimelineItem item, int pageIndex, int pageSize, CancellationToken cancellationToken = default);

    Task<CommentPage> GetRepliesAsync(TimelineItem item, string parentId, int pageIndex, int pageSize, CancellationToken cancellationToken = default);

    Task<TimelineComment> SendCommentAsync(TimelineItem item, string content, string? parentId = null, IReadOnlyList<string>? imageUrls = null, CancellationToken cancellationToken = default);
}
