/*
 * Runs the notification client against the shared server fixture for a newly registered user. The
 * two seeded notifications are listed in order and counted as unread. Marking one read lowers the
 * count, and the isRead filter then splits the list into one read and one unread item. Marking all
 * read brings the count to zero.
 */
namespace Rennofen.WinUI.Tests;

[Collection(ServerCollection.Name)]
public class NotificationTests(ServerFixture server)
{
    [Fact]
    public async Task Notifications_are_listed_counted_and_marked_read_one_and_all()
    {
        var client = await server.CreateClientAsync();
        // A new GUID in the email keeps registration from clashing with accounts from other runs
        // on the shared server.
        await client.Session.RegisterAsync($"reader-{Guid.NewGuid():N}@example.com", "longpassword", "读者");
        var notifications = client.Notifications;

        // A page size of 100 is large enough that Items holds every notification counted in
        // TotalCount.
        var page = await notifications.GetListAsync(0, 100);
        Assert.Equal(2, page.TotalCount);
        Assert.Equal(["官方通知", "WinUI 客户端上线"], page.Items.Select(item => item.Title));
        Assert.Equal(2, await notifications.GetUnreadCountAsync());

        // Only the second item is marked, so the unread filter must then return exactly the first
        // one, matched by Id.
        await notifications.MarkReadAsync(page.Items[1].Id);

        Assert.Equal(1, await notifications.GetUnreadCountAsync());
        var read = (await notifications.GetListAsync(isRead: true)).Items.Single();
        Assert.True(read.IsRead);
        Assert.NotNull(read.ReadAt);
        Assert.Equal(page.Items[0].Id, (await notifications.GetListAsync(isRead: false)).Items.Single().Id);

        await notifications.MarkAllReadAsync();

        Assert.Equal(0, await notifications.GetUnreadCountAsync());
        Assert.All((await notifications.GetListAsync()).Items, item => Assert.True(item.IsRead));
    }
}
