using ObleLor.Launcher.Services;

namespace ObleLor.Tests;

public class LauncherApiClientTests
{
    [Fact]
    public async Task NewsAndRealmStatusAreReadFromThePortal()
    {
        await using var portal = new TestPortal();
        // TestPortal writes text as UTF-8, so the Cyrillic title and summary must come back
        // unchanged.
        portal.Write("news.json", """{"items":[{"id":7,"type":"news","title":"Открытие","summary":"Сервер открыт","publishedAt":"2026-12-01T10:00:00Z","url":"https://portal.test/news/7"}]}""");
        portal.Write("realm_status.json", """{"weekly":120,"realms":[{"id":1,"name":"Frost","type":"PvP","state":"online","onlineNow":0},{"id":2,"name":"Test","type":"PvE","state":"offline"}]}""");
        await portal.StartAsync();
        using var api = new LauncherApiClient();

        var news = await api.GetNewsAsync(portal.Url + "/api/launcher_news.php", CancellationToken.None);
        var status = await api.GetRealmStatusAsync(portal.Url + "/api/realm_status.php", CancellationToken.None);

        var item = Assert.Single(news!.Items);
        Assert.Equal((7, "Открытие", "Сервер открыт", "https://portal.test/news/7"), (item.Id, item.Title, item.Summary, item.Url));
        Assert.Equal(120, status!.Weekly);
        // The first realm gives onlineNow as 0 and the second leaves it out, so 0 must stay 0
        // while the missing value reads as null.
        Assert.Equal([(int?)0, null], status.Realms.Select(realm => realm.OnlineNow));
        Assert.Equal("online", status.Realms[0].State);
    }
}
