/*
 * Backs a detail window for one timeline item. It covers an image gallery, an optional video
 * source, a paged comment list with one-level reply threads, and comment submission. Load shows
 * the passed item at once and then starts, without awaiting, a detail fetch and a first comment
 * page fetch; the detail result replaces Item and the images. Comments, _commentsPage and the
 * loading flags are shared by refresh, load-more, submit and reply loading. Each changed comment
 * is swapped in whole through With. Setters re-raise dependent computed properties and command
 * CanExecute states, and all failures are written to CommentStatusText.
 */
using System.Collections.ObjectModel;
using Rennofen.WinUI.Models;
using Rennofen.WinUI.Services;
using Windows.Media.Core;

namespace Rennofen.WinUI.ViewModels;

public sealed class ContentDetailWindowViewModel : ObservableObject
{
    private const int CommentPageSize = 12;
    /// <summary>
    /// Used both as the reply request size and as the divisor that turns the number of loaded
    /// replies into the next reply page number.
    /// </summary>
    private const int ReplyPageSize = 10;

    private readonly IContentFeedService _contentFeedService;
    private TimelineItem? _item;
    private string? _selectedImageUrl;
    /// <summary>
    /// -1 means no gallery image is selected; ImageCounterText ignores it because it only reads the
    /// index when HasImages is true.
    /// </summary>
    private int _selectedImageIndex = -1;
    private string _commentText = string.Empty;
    private string _commentStatusText = string.Empty;
    private bool _isDetailLoading;
    private bool _isCommentsLoading;
    private bool _isCommentsLoadingMore;
    private bool _hasMoreComments;
    /// <summary>
    /// Page index last reported by the service. It is 0 after a reset, and load-more asks for this
    /// value plus one.
    /// </summary>
    private int _commentsPage;
    private int _commentsTotalCount;
    private bool _isSubmittingComment;
    private TimelineComment? _replyTarget;

    public ObservableCollection<string> ImageUrls { get; } = [];
    public ObservableCollection<TimelineComment> Comments { get; } = [];
    /// <summary>
    /// Holds the ids of comments whose replies are being fetched. Only key presence is checked, so
    /// the stored value plays no part; a present key blocks CanLoadReplies for that comment.
    /// </summary>
    private readonly Dictionary<string, bool> _replyLoadingStates = new(StringComparer.Ordinal);

    public ContentDetailWindowViewModel(IContentFeedService contentFeedService)
    {
        _contentFeedService = contentFeedService;
        NextImageCommand = new RelayCommand(NextImage, () => HasMultipleImages);
        PreviousImageCommand = new RelayCommand(PreviousImage, () => HasMultipleImages);
        SelectImageCommand = new RelayCommand<string>(SelectImage, image => !string.IsNullOrWhiteSpace(image));
        RefreshCommentsCommand = new RelayCommand(async () => await LoadCommentsAsync(loadMore: false), () => Item is not null && !IsCommentsLoading);
        LoadMoreCommentsCommand = new RelayCommand(async () => await LoadCommentsAsync(loadMore: true), () => HasMoreComments && !IsCommentsLoadingMore);
        SubmitCommentCommand = new RelayCommand(async () => await SubmitCommentAsync(), CanSubmitComment);
        StartReplyCommand = new RelayCommand<TimelineComment>(StartReply);
        CancelReplyCommand = new RelayCommand(CancelReply, () => ReplyTarget is not null);
        LoadRepliesCommand = new RelayCommand<TimelineComment>(async comment => await LoadRepliesAsync(comment), CanLoadReplies);
    }

    public TimelineItem? Item
    {
        get => _item;
        private set
        {
            // Every computed property and command condition that reads Item is refreshed only when
            // the stored item actually changes.
            if (SetProperty(ref _item, value))
            {
                RaiseItemProperties();
                RefreshCommands();
            }
        }
    }

    public string Title => Item?.Title ?? "RennoFen";

    public string Subtitle => Item is null
        ? string.Empty
        : $"{Item.KindLabel} · {Item.AuthorName} · {Item.CreatedText}";

    public string KindGlyph => Item?.IsVideo == true ? "\uF5B0" : "\uE70F";

    public string? SelectedImageUrl
    {
        get => _selectedImageUrl;
        private set
        {
            if (SetProperty(ref _selectedImageUrl, value))
            {
                RaisePropertyChanged(nameof(HasCover));
                RaisePropertyChanged(nameof(ShowImage));
                RaisePropertyChanged(nameof(ShowMediaPlaceholder));
                RaisePropertyChanged(nameof(ImageCounterText));
            }
        }
    }

    public int SelectedImageIndex
    {
        get => _selectedImageIndex;
        private set
        {
            if (SetProperty(ref _selectedImageIndex, value))
            {
                RaisePropertyChanged(nameof(ImageCounterText));
            }
        }
    }

    public bool HasCover => !string.IsNullOrWhiteSpace(SelectedImageUrl);
    public bool HasVideo => !string.IsNullOrWhiteSpace(VideoUrl);
    /// <summary>
    /// A video takes priority over the cover image, and the placeholder shows only when neither
    /// exists.
    /// </summary>
    public bool ShowImage => HasCover && !HasVideo;
    public bool ShowMediaPlaceholder => !HasCover && !HasVideo;
    public bool HasTags => Item?.Tags.Count > 0;
    public bool HasImages => ImageUrls.Count > 0;
    public bool HasMultipleImages => ImageUrls.Count > 1;
    public bool HasComments => Comments.Count > 0;
    public bool HasStatusText => !string.IsNullOrWhiteSpace(CommentStatusText);
    /// <summary>
    /// For example, index 0 with three images gives "1 / 3".
    /// </summary>
    public string ImageCounterText => HasImages ? $"{SelectedImageIndex + 1} / {ImageUrls.Count}" : string.Empty;
    public string? VideoUrl => Item?.VideoUrl;

    /// <summary>
    /// A new MediaSource is built on every read; it is null when the URL is blank or not an
    /// absolute URI.
    /// </summary>
    public MediaSource? VideoSource => string.IsNullOrWhiteSpace(VideoUrl)
        ? null
        : Uri.TryCreate(VideoUrl, UriKind.Absolute, out var uri)
            ? MediaSource.CreateFromUri(uri)
            : null;

    /// <summary>
    /// Prepending an empty string puts the separator before every tag: ["a","b"] joins to "  #a
    /// #b", and Trim leaves "#a  #b".
    /// </summary>
    public string TagsText => Item?.Tags is { Count: > 0 } tags
        ? string.Join("  #", tags.Prepend(string.Empty)).Trim()
        : string.Empty;

    public string CommentText
    {
        get => _commentText;
        set
        {
            if (SetProperty(ref _commentText, value))
            {
                SubmitCommentCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string CommentStatusText
    {
        get => _commentStatusText;
        private set
        {
            if (SetProperty(ref _commentStatusText, value))
            {
                RaisePropertyChanged(nameof(HasStatusText));
            }
        }
    }

    public bool IsDetailLoading
    {
        get => _isDetailLoading;
        private set => SetProperty(ref _isDetailLoading, value);
    }

    public bool IsCommentsLoading
    {
        get => _isCommentsLoading;
        private set
        {
            if (SetProperty(ref _isCommentsLoading, value))
            {
                RefreshCommentsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsCommentsLoadingMore
    {
        get => _isCommentsLoadingMore;
        private set
        {
            if (SetProperty(ref _isCommentsLoadingMore, value))
            {
                LoadMoreCommentsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasMoreComments
    {
        get => _hasMoreComments;
        private set
        {
            if (SetProperty(ref _hasMoreComments, value))
            {
                LoadMoreCommentsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public int CommentsTotalCount
    {
        get => _commentsTotalCount;
        private set
        {
            if (SetProperty(ref _commentsTotalCount, value))
            {
                RaisePropertyChanged(nameof(CommentsTitle));
            }
        }
    }

    public string CommentsTitle => CommentsTotalCount > 0
        ? $"评论 · {CommentsTotalCount}"
        : "评论";

    public bool IsSubmittingComment
    {
        get => _isSubmittingComment;
        private set
        {
            if (SetProperty(ref _isSubmittingComment, value))
            {
                SubmitCommentCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public TimelineComment? ReplyTarget
    {
        get => _replyTarget;
        private set
        {
            if (SetProperty(ref _replyTarget, value))
            {
                RaisePropertyChanged(nameof(IsReplying));
                RaisePropertyChanged(nameof(ReplyHintText));
                CancelReplyCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsReplying => ReplyTarget is not null;

    public string ReplyHintText => ReplyTarget is null
        ? "写下你的评论"
        : "回复 " + ReplyTarget.AuthorName;

    public RelayCommand NextImageCommand { get; }
    public RelayCommand PreviousImageCommand { get; }
    public RelayCommand<string> SelectImageCommand { get; }
    public RelayCommand RefreshCommentsCommand { get; }
    public RelayCommand LoadMoreCommentsCommand { get; }
    public RelayCommand SubmitCommentCommand { get; }
    public RelayCommand<TimelineComment> StartReplyCommand { get; }
    public RelayCommand CancelReplyCommand { get; }
    public RelayCommand<TimelineComment> LoadRepliesCommand { get; }

    /// <summary>
    /// Item is set first so the Item null check in LoadCommentsAsync passes, and the previous
    /// item's comments are cleared before the new ones arrive. Both fetches then run concurrently
    /// and are not awaited; each one catches its own errors.
    /// </summary>
    public void Load(TimelineItem item)
    {
        Item = item;
        ApplyImages(item);
        ResetComments();
        _ = LoadDetailAsync(item);
        _ = LoadCommentsAsync(loadMore: false);
    }

    private async Task LoadDetailAsync(TimelineItem initialItem)
    {
        try
        {
            IsDetailLoading = true;
            // The fetched item replaces the initial one, and ApplyImages resets the gallery to the
            // first image.
            var item = await _contentFeedService.GetDetailAsync(initialItem);
            Item = item;
            ApplyImages(item);
        }
        catch (Exception ex)
        {
            // On failure the initial item stays displayed, and the message lands in the same
            // status text used by the comments.
            CommentStatusText = ex is RennofenApiException apiEx ? apiEx.Message : "详情加载失败，已显示当前内容。";
        }
        finally
        {
            IsDetailLoading = false;
        }
    }

    /// <summary>
    /// Copies the item's image list and selects the first image. With no images the index is -1 and
    /// the cover URL is shown instead, so HasCover can be true while HasImages is false.
    /// </summary>
    private void ApplyImages(TimelineItem item)
    {
        ImageUrls.Clear();
        foreach (var image in item.ImageUrls)
        {
            ImageUrls.Add(image);
        }

        SelectedImageIndex = ImageUrls.Count > 0 ? 0 : -1;
        SelectedImageUrl = ImageUrls.Count > 0 ? ImageUrls[0] : item.CoverUrl;
        // The collection raises its own change events; these notifications refresh the computed
        // properties derived from its count.
        RaisePropertyChanged(nameof(ImageUrls));
        RaisePropertyChanged(nameof(HasImages));
        RaisePropertyChanged(nameof(HasMultipleImages));
        RaisePropertyChanged(nameof(ImageCounterText));
        RaisePropertyChanged(nameof(ShowImage));
        RaisePropertyChanged(nameof(ShowMediaPlaceholder));
        NextImageCommand.RaiseCanExecuteChanged();
        PreviousImageCommand.RaiseCanExecuteChanged();
    }

    private void NextImage()
    {
        if (!HasMultipleImages)
        {
            return;
        }

        // Wraps around: from index 2 of 3 it moves to 0.
        SelectImageByIndex((SelectedImageIndex + 1) % ImageUrls.Count);
    }

    private void PreviousImage()
    {
        if (!HasMultipleImages)
        {
            return;
        }

        // Index 0, or -1 when nothing is selected, wraps to the last image.
        SelectImageByIndex(SelectedImageIndex <= 0 ? ImageUrls.Count - 1 : SelectedImageIndex - 1);
    }

    private void SelectImage(string? imageUrl)
    {
        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            return;
        }

        // An unknown URL yields -1, which SelectImageByIndex ignores, so the selection stays as it
        // was.
        SelectImageByIndex(FindImageIndex(imageUrl));
    }

    private void SelectImageByIndex(int index)
    {
        if (index < 0 || index >= ImageUrls.Count)
        {
            return;
        }

        SelectedImageIndex = index;
        SelectedImageUrl = ImageUrls[index];
    }

    private int FindImageIndex(string imageUrl)
    {
        for (var index = 0; index < ImageUrls.Count; index++)
        {
            // Case-insensitive match; with duplicate URLs the first one is selected.
            if (string.Equals(ImageUrls[index], imageUrl, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// A refresh reloads page 1 and replaces the list, while load-more appends the next page. Each
    /// mode has its own busy flag, so one refresh and one load-more can be in flight together.
    /// </summary>
    private async Task LoadCommentsAsync(bool loadMore)
    {
        if (Item is null)
        {
            return;
        }

        if (loadMore)
        {
            // A second load-more while one runs, or one after the last page, does nothing.
            if (IsCommentsLoadingMore || !HasMoreComments)
            {
                return;
            }
        }
        else if (IsCommentsLoading)
        {
            return;
        }

        try
        {
            if (loadMore)
            {
                IsCommentsLoadingMore = true;
            }
            else
            {
                IsCommentsLoading = true;
                // Only a refresh clears the status text; load-more leaves earlier messages
                // visible.
                CommentStatusText = string.Empty;
            }

            // After page 2 has been loaded, load-more requests page 3; a refresh always requests
            // page 1.
            var nextPage = loadMore ? _commentsPage + 1 : 1;
            var pageResult = await _contentFeedService.GetCommentsAsync(Item, nextPage, CommentPageSize);
            // A later page that no longer follows the loaded ones, because a refresh finished in
            // between, is dropped.
            if (loadMore && nextPage != _commentsPage + 1)
            {
                return;
            }

            if (!loadMore)
            {
                // The list is cleared only after the response arrives, so the old comments stay
                // visible while a refresh runs.
                Comments.Clear();
            }

            foreach (var comment in pageResult.Items)
            {
                Comments.Add(comment);
            }

            // The page index comes from the service result rather than from nextPage.
            _commentsPage = pageResult.PageIndex;
            CommentsTotalCount = pageResult.TotalCount;
            HasMoreComments = pageResult.HasMore;
            RaisePropertyChanged(nameof(HasComments));
            RaisePropertyChanged(nameof(Comments));
        }
        catch (Exception ex)
        {
            // Service errors show their own message; any other exception shows a fixed generic
            // message.
            CommentStatusText = ex is RennofenApiException apiEx ? apiEx.Message : "评论加载失败，请稍后重试。";
        }
        finally
        {
            // Only the flag of the mode that ran is cleared, as the other mode may still be in
            // flight.
            if (loadMore)
            {
                IsCommentsLoadingMore = false;
            }
            else
            {
                IsCommentsLoading = false;
            }
        }
    }

    private bool CanSubmitComment() =>
        Item is not null && !IsSubmittingComment && !string.IsNullOrWhiteSpace(CommentText);

    private async Task SubmitCommentAsync()
    {
        // Repeats the CanExecute check because the command can be run without it being evaluated
        // again.
        if (Item is null || !CanSubmitComment())
        {
            return;
        }

        var content = CommentText.Trim();
        // The target is captured before the await, so a cancel or a new reply target chosen during
        // the request does not change where the reply is attached.
        var replyTarget = ReplyTarget;
        try
        {
            IsSubmittingComment = true;
            CommentStatusText = string.Empty;
            var parentId = replyTarget is null ? null : ResolveReplyParentId(replyTarget);
            var comment = await _contentFeedService.SendCommentAsync(Item, content, parentId);
            if (replyTarget is null)
            {
                // A new top-level comment is shown first and the total is bumped locally instead
                // of reloading the list.
                Comments.Insert(0, comment);
                CommentsTotalCount += 1;
            }
            else
            {
                // The reply goes under the resolved parent. When the target was itself a reply,
                // that parent is the target's own parent, not the target.
                AddReply(parentId ?? replyTarget.Id, comment);
                ReplyTarget = null;
            }

            CommentText = string.Empty;
            // Both top-level comments and replies raise the item's comment count, and setting Item
            // refreshes the item-derived properties.
            Item = Item.With(commentCount: Item.CommentCount + 1);
            RaisePropertyChanged(nameof(HasComments));
        }
        catch (Exception ex)
        {
            CommentStatusText = ex is RennofenApiException apiEx ? apiEx.Message : "发送失败，请稍后重试。";
        }
        finally
        {
            IsSubmittingComment = false;
        }
    }

    private void StartReply(TimelineComment? comment)
    {
        if (comment is not null)
        {
            ReplyTarget = comment;
        }
    }

    /// <summary>
    /// Keeps threads one level deep. A reply with ParentId "p" resolves to "p", while a top-level
    /// comment with a blank ParentId resolves to its own Id.
    /// </summary>
    private static string? ResolveReplyParentId(TimelineComment comment)
    {
        return string.IsNullOrWhiteSpace(comment.ParentId) ? comment.Id : comment.ParentId;
    }

    private void CancelReply()
    {
        ReplyTarget = null;
    }

    /// <summary>
    /// Enabled only while the reported reply count exceeds the loaded replies and no fetch for that
    /// comment is in flight.
    /// </summary>
    private bool CanLoadReplies(TimelineComment? comment)
    {
        return Item is not null && comment is not null && comment.ReplyCount > comment.Replies.Count && !_replyLoadingStates.ContainsKey(comment.Id);
    }

    private async Task LoadRepliesAsync(TimelineComment? comment)
    {
        if (comment is null || Item is null || !CanLoadReplies(comment))
        {
            return;
        }

        // With 0 replies loaded it asks for page 1, with 10 for page 2, and with 13 also for page
        // 2. A partly loaded page is therefore requested again, and MergeReplies drops the
        // repeated ids.
        var nextReplyPage = Math.Max(1, (comment.Replies.Count / ReplyPageSize) + 1);
        try
        {
            // The marker is set before the await and removed in finally, so a failed fetch can be
            // retried.
            _replyLoadingStates[comment.Id] = true;
            LoadRepliesCommand.RaiseCanExecuteChanged();
            var replyPage = await _contentFeedService.GetRepliesAsync(Item, comment.Id, nextReplyPage, ReplyPageSize);
            MergeReplies(comment.Id, replyPage.Items, replyPage.HasMore);
        }
        catch (Exception ex)
        {
            CommentStatusText = ex is RennofenApiException apiEx ? apiEx.Message : "回复加载失败，请稍后重试。";
        }
        finally
        {
            _replyLoadingStates.Remove(comment.Id);
            LoadRepliesCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The parent comment is replaced at its index with an updated copy rather than changed in
    /// place. If the parent is no longer in the list, the reply is not shown locally.
    /// </summary>
    private void AddReply(string parentId, TimelineComment reply)
    {
        var index = FindCommentIndex(parentId);
        if (index < 0 || index >= Comments.Count)
        {
            return;
        }

        var parent = Comments[index];
        var replies = parent.Replies.Concat([reply])
            .DistinctBy(item => item.Id)
            .ToList();
        // The count grows by one but never falls below the loaded replies: a count of 5 with 2
        // loaded becomes 6.
        Comments[index] = parent.With(
            replyCount: Math.Max(parent.ReplyCount + 1, replies.Count),
            replies: replies);
        RaisePropertyChanged(nameof(Comments));
    }

    private void MergeReplies(string parentId, IReadOnlyList<TimelineComment> incoming, bool hasMore)
    {
        var index = FindCommentIndex(parentId);
        if (index < 0 || index >= Comments.Count)
        {
            return;
        }

        var parent = Comments[index];
        var replies = parent.Replies.Concat(incoming)
            .DistinctBy(item => item.Id)
            .ToList();
        // While more replies exist, the count is kept at least one above the loaded replies so
        // CanLoadReplies stays true; with 10 loaded, a reported 4 becomes 11. Otherwise the count
        // is set to the loaded number, which disables further loading.
        Comments[index] = parent.With(
            replyCount: hasMore ? Math.Max(parent.ReplyCount, replies.Count + 1) : replies.Count,
            replies: replies);
        RaisePropertyChanged(nameof(Comments));
        LoadRepliesCommand.RaiseCanExecuteChanged();
    }

    private int FindCommentIndex(string commentId)
    {
        for (var index = 0; index < Comments.Count; index++)
        {
            if (string.Equals(Comments[index].Id, commentId, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the comment state to its pre-load values, including the page counter, reply target
    /// and in-flight reply markers, so nothing from a previous item carries over.
    /// </summary>
    private void ResetComments()
    {
        Comments.Clear();
        _commentsPage = 0;
        CommentsTotalCount = 0;
        HasMoreComments = false;
        CommentStatusText = string.Empty;
        ReplyTarget = null;
        _replyLoadingStates.Clear();
        RaisePropertyChanged(nameof(HasComments));
        RaisePropertyChanged(nameof(Comments));
    }

    private void RaiseItemProperties()
    {
        RaisePropertyChanged(nameof(Title));
        RaisePropertyChanged(nameof(Subtitle));
        RaisePropertyChanged(nameof(KindGlyph));
        RaisePropertyChanged(nameof(HasCover));
        RaisePropertyChanged(nameof(HasVideo));
        RaisePropertyChanged(nameof(ShowImage));
        RaisePropertyChanged(nameof(ShowMediaPlaceholder));
        RaisePropertyChanged(nameof(HasTags));
        RaisePropertyChanged(nameof(HasImages));
        RaisePropertyChanged(nameof(HasMultipleImages));
        RaisePropertyChanged(nameof(VideoUrl));
        RaisePropertyChanged(nameof(VideoSource));
        RaisePropertyChanged(nameof(TagsText));
    }

    /// <summary>
    /// Re-evaluates the commands whose conditions read Item; the image commands are refreshed by
    /// ApplyImages instead.
    /// </summary>
    private void RefreshCommands()
    {
        RefreshCommentsCommand.RaiseCanExecuteChanged();
        SubmitCommentCommand.RaiseCanExecuteChanged();
        LoadMoreCommentsCommand.RaiseCanExecuteChanged();
        LoadRepliesCommand.RaiseCanExecuteChanged();
    }
}
