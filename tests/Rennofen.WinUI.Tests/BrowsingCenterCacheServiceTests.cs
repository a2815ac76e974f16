/*
 * Exercises the local browsing-center cache without a server. History and favourite snapshots are
 * stored per owner id and read back newest first up to a limit. They survive a new service
 * instance and show up in the cache summary under the test data root. The test ends by holding the
 * key file open without sharing, which makes construction throw while the stored history stays
 * readable.
 */
using Rennofen.WinUI.Models;
using Rennofen.WinUI.Services;

namespace Rennofen.WinUI.Tests;

public class BrowsingCenterCacheServiceTests
{
    [Fact]
    public async Task History_and_favourites_are_kept_per_owner_newest_first_within_the_limit()
    {
        var cache = new BrowsingCenterCacheService();
        var owner = Guid.NewGuid().ToString();
        var other = Guid.NewGuid().ToString();

        foreach (var id in new[] { "a", "b", "c" })
        {
            await cache.SaveHistoryItemAsync(owner, Item(id, isFavorite: false));
            // The short delay gives each save a later time, which the newest-first order depends
            // on.
            await Task.Delay(5);
        }

        // Viewing "a" again moves it to the top.
        await cache.SaveHistoryItemAsync(owner, Item("a", isFavorite: false));
        await cache.SaveHistoryItemAsync(other, Item("z", isFavorite: false));
        // Only items marked favourite are kept from a snapshot.
        await cache.SaveFavoriteSnapshotsAsync(owner, [Item("f1", isFavorite: true), Item("not-favourite", isFavorite: false)]);
        await Task.Delay(5);
        // The second snapshot adds f2 without removing f1, as the read below expects both with f2
        // first.
        await cache.SaveFavoriteSnapshotsAsync(owner, [Item("f2", isFavorite: true)]);

        // The order is a, c, b, because a was saved last, and a limit of 2 cuts it to a, c. A
        // fresh instance is used to read what was written.
        var history = await new BrowsingCenterCacheService().LoadHistoryAsync(owner, 2);
        Assert.Equal(["a", "c"], history.Select(item => item.Id));
        Assert.Equal(["tag"], history[0].Tags);
        Assert.Equal(["z"], (await cache.LoadHistoryAsync(other, 10)).Select(item => item.Id));
        Assert.Equal(["f2", "f1"], (await cache.LoadFavoriteSnapshotsAsync(owner, 10)).Select(item => item.Id));

        var summary = await cache.GetCacheSummaryAsync();
        Assert.True(File.Exists(Path.Combine(summary.RootPath, "rennofen_browsing_center.db")));
        Assert.StartsWith(TestEnvironment.DataRoot, summary.RootPath);
        // There are at least two files, the database and its key file.
        Assert.True(summary.FileCount >= 2);
        Assert.True(summary.TotalBytes > 0);

        // A key file another instance holds open is not replaced: this open fails and the history
        // is still there afterwards.
        using (File.Open(Path.Combine(summary.RootPath, "rennofen_browsing_center.key"), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Throws<IOException>(() => new BrowsingCenterCacheService());
        }

        Assert.Equal(2, (await new BrowsingCenterCacheService().LoadHistoryAsync(owner, 2)).Count);
    }

    /// <summary>
    /// Every item gets the tag list with one "tag" and fixed counts, so only the id and the
    /// favourite flag differ.
    /// </summary>
    private static TimelineItem Item(string id, bool isFavorite) =>
        new(id, "", TimelineKind.ImageText, "Title " + id, "Body", "author", "Author", "", "", "",
            [], ["tag"], 1, 2, 3, false, isFavorite, DateTime.Now);
}
