/*
 * Browses the feed seeded on the shared test server through the client's content service. Filters
 * and a search word are used while signed out. An item's detail is opened with its comments and
 * replies paged, and a comment and a reply are posted and counted. An anonymous comment is
 * refused. The assertions rest on the server's seed of five items, with two videos and three
 * image-text items.
 */
using Rennofen.WinUI.Models;
using Rennofen.WinUI.Services;

namespace Rennofen.WinUI.Tests;

[Collection(ServerCollection.Name)]
public class ContentTests(ServerFixture server)
{
    [Fact]
    public async Task The_feed_is_browsed_signed_out_by_filter_and_by_search_word()
    {
        var feed = (await server.CreateClientAsync()).Content;

        var all = await feed.GetFeedAsync(ContentFeedFilter.All, "", 1, 36);
        var videos = await feed.GetFeedAsync(ContentFeedFilter.Video, "", 1, 36);
        var imageTexts = await feed.GetFeedAsync(ContentFeedFilter.ImageText, "", 1, 36);
        var found = await feed.GetFeedAsync(ContentFeedFilter.All, "海边", 1, 36);
        // Page 2 with size 3 must hold the items after the first three of the full list, for
        // example the 4th and 5th of five, so paging keeps the same order as page 1.
        var secondPage = await feed.GetFeedAsync(ContentFeedFilter.All, "", 2, 3);

        Assert.Equal(5, all.TotalCount);
        // The ids are sorted before comparing because only membership is checked here, not the
        // feed's order.
        Assert.Equal(["1001", "1002"], videos.Items.Select(item => item.Id).Order());
        Assert.All(videos.Items, item => Assert.True(item.IsVideo));
        Assert.Equal(["2001", "2002", "2003"], imageTexts.Items.Select(item => item.Id).Order());
        Assert.Equal("周末的海边", Assert.Single(found.Items).Title);
        Assert.Equal(all.Items.Skip(3).Select(item => item.Id), secondPage.Items.Select(item => item.Id));
        var video = videos.Items.First(item => item.Id == "1001");
        // Media paths become absolute URLs on the test server's base address.
        Assert.Equal(new Uri(server.BaseUrl, "media/videos/city-walk.mp4").AbsoluteUri, video.VideoUrl);
    }

    [Fact]
    public async Task An_items_detail_is_opened_then_its_comments_and_a_comments_replies_are_paged()
    {
        var feed = (await server.CreateClientAsync()).Content;
        var item = (await feed.GetFeedAsync(ContentFeedFilter.ImageText, "海边", 1, 36)).Items.Single();

        var detail = await feed.GetDetailAsync(item);
        // The item has three top-level comments. Pages of 2 give two comments and HasMore on page
        // 1, then the last comment alone on page 2.
        var first = await feed.GetCommentsAsync(detail, 1, 2);
        var second = await feed.GetCommentsAsync(detail, 2, 2);
        var parent = second.Items.Single();
        // The last comment has three replies, split 2 and 1 over the two reply pages.
        var replies = await feed.GetRepliesAsync(detail, parent.Id, 1, 2);
        var moreReplies = await feed.GetRepliesAsync(detail, parent.Id, 2, 2);

        Assert.Equal(["周末的海边", "旅行  #海边"], [detail.Title, string.Join("  #", detail.Tags)]);
        Assert.Equal(3, detail.ImageUrls.Count);
        Assert.Equal((3, true, 2), (first.TotalCount, first.HasMore, second.PageIndex));
        Assert.False(second.HasMore);
        Assert.Equal((3, 3), (parent.ReplyCount, replies.TotalCount));
        Assert.True(replies.HasMore);
        Assert.All(replies.Items.Concat(moreReplies.Items), reply => Assert.Equal(parent.Id, reply.ParentId));
        // Three distinct ids over both reply pages show that the pages do not overlap.
        Assert.Equal(3, replies.Items.Concat(moreReplies.Items).Select(reply => reply.Id).Distinct().Count());
    }

    [Fact]
    public async Task A_comment_and_a_reply_are_listed_and_counted()
    {
        var reader = await server.SignInAsync(ServerFixture.XiaomanEmail);
        // Page size 36 is enough to get every match, and Single requires that only one item
        // matches the word.
        var item = (await reader.Content.GetFeedAsync(ContentFeedFilter.ImageText, "读书", 1, 36)).Items.Single();

        var comment = await reader.Content.SendCommentAsync(item, "写得真好");
        var reply = await reader.Content.SendCommentAsync(item, "再补充一句", comment.Id);

        // The top-level comment has no parent, and the reply points at it and carries the
        // signed-in user's nickname.
        Assert.Equal((null, comment.Id, "林小满"), (comment.ParentId, reply.ParentId, reply.AuthorName));
        var listed = (await reader.Content.GetCommentsAsync(item, 1, 12)).Items.Single(entry => entry.Id == comment.Id);
        Assert.Equal(1, listed.ReplyCount);
        Assert.Equal(reply.Id, (await reader.Content.GetRepliesAsync(item, comment.Id, 1, 10)).Items.Single().Id);
        // Both the comment and the reply raise the item's count by one each, so replies are
        // counted too.
        Assert.Equal(item.CommentCount + 2, (await reader.Content.GetDetailAsync(item)).CommentCount);
    }

    [Fact]
    public async Task Posting_a_comment_needs_a_signed_in_user()
    {
        var feed = (await server.CreateClientAsync()).Content;
        // Page size 1 picks any one item, because only the refusal matters.
        var item = (await feed.GetFeedAsync(ContentFeedFilter.All, "", 1, 1)).Items.Single();

        var error = await Assert.ThrowsAsync<RennofenApiException>(() => feed.SendCommentAsync(item, "匿名评论"));

        Assert.True(error.Unauthorized);
    }
}
