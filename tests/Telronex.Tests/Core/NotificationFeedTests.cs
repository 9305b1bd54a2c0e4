using Telronex.Core.Panel;
using Telronex.Tests.Support;

namespace Telronex.Tests.Core;

// The desktop's notification poll (J23) through the core's feed against the stand-in server: each notification is
// handed out once, oldest first, from where the last run stopped; the unread count is the server's.
public class NotificationFeedTests
{
    [Fact]
    public async Task EachNotificationOnceFromWhereTheLastRunStopped()
    {
        TestServer.EnsureStarted();
        var api = await DeskProgram.ApiAsAsync("feed@example.com", "secret-pass-1");
        // The second argument is the point to read from; with 0, every notification is handed out.
        var feed = new NotificationFeed(api, 0);
        Assert.Equal(new[] { "Feed one", "Feed two", "Feed three" }, (await feed.PollAsync()).Select(n => n.Title));   // no dismissed one
        Assert.Equal((2, 1765000304L), (feed.Unread, feed.SeenUntil));
        // SeenUntil has moved forward, so a second poll on the same feed finds nothing new.
        Assert.Empty(await feed.PollAsync());
        // A feed started from a later point hands out only the notifications after it.
        Assert.Equal(new[] { "Feed two", "Feed three" }, (await new NotificationFeed(api, 1765000301).PollAsync()).Select(n => n.Title));
    }
}
