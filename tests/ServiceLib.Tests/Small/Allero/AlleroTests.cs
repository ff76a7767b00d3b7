/*
 * Tests the Allero app helpers against an in-process Loopback server whose reply function is set
 * per test. The update test points AlleroApp.UpdateUrl at the server and changes the captured
 * release text between calls. It resets the remembered check time first, so UpdateCheckDue starts
 * out true. Other tests cover deep links, the one-time pending import, and traffic, expiry and
 * title read from subscription headers.
 */
using System.Text;

namespace ServiceLib.Tests.Small.Allero;

/// <summary>Allero against a loopback release site (AlleroApp.UpdateUrl) and subscription server.</summary>
public class AlleroTests
{
    [Fact]
    public async Task UpdateCheckOffersANewerReleaseWithThisMachinesAssetAndRemembersTheCheck()
    {
        var release = "";
        // The reply reads release when each request arrives, so reassigning release below changes
        // what the next check sees.
        using var site = new Loopback(_ => Reply.Json(release));
        AlleroApp.UpdateUrl = site.Url + "/download/windows/latest.json";
        // Picks the asset name for this machine: the macOS dmg, or otherwise the Windows zip.
        var suffix = OperatingSystem.IsMacOS() ? "-macos-64.dmg" : "-windows-64.zip";

        release = $$"""{"tag_name":"v9.1.0","body":"fixes","assets":[{"name":"a.txt","browser_download_url":"x"},{"name":"app{{suffix}}","browser_download_url":"https://service.example/dl/app.zip"}]}""";
        AlleroApp.Settings.LastUpdateCheck = default;
        Assert.True(AlleroApp.UpdateCheckDue());
        // The v is dropped from the tag, and only the matching asset's link is returned. After the
        // check, it is no longer due.
        Assert.Equal(new AlleroApp.UpdateInfo("9.1.0", "fixes", "https://service.example/dl/app.zip"), await AlleroApp.CheckUpdate());
        Assert.False(AlleroApp.UpdateCheckDue());

        release = """{"tag_name":"v1.0.0","assets":[]}""";
        // An older tag gives null, and so does a newer tag with no asset for this machine.
        Assert.Null(await AlleroApp.CheckUpdate());
        release = """{"tag_name":"v9.1.0","assets":[{"name":"app-linux.tar.gz","browser_download_url":"https://service.example/x"}]}""";
        Assert.Null(await AlleroApp.CheckUpdate());

        // A download link off the service's own site is refused before anything is fetched.
        var before = site.Requests.Count;
        // The link points at the loopback host, not the service's site, so the call returns false
        // and the request count does not change.
        Assert.False(await AlleroApp.DownloadAndUpgrade(new("9.1.0", "", site.Url + "/app.zip"), _ => { }));
        Assert.Equal(before, site.Requests.Count);
    }

    [Fact]
    public void DeepLinkGivesTheSubscriptionUrlAndAPendingImportIsTakenOnce()
    {
        var url = "https://sub.example.test/s/" + Guid.NewGuid().ToString("N");
        // Scheme matching ignores case. install-sub and install-config give the url parameter,
        // while other actions and other schemes give null.
        Assert.Equal(url, AlleroApp.ParseLink("allero://install-sub?url=" + Uri.EscapeDataString(url)));
        Assert.Equal(url, AlleroApp.ParseLink("ALLERO://install-config?url=" + Uri.EscapeDataString(url)));
        Assert.Null(AlleroApp.ParseLink("allero://open?url=" + Uri.EscapeDataString(url)));
        Assert.Null(AlleroApp.ParseLink("https://install-sub?url=x"));

        AlleroApp.SavePendingImport(url);
        // The saved URL is returned once and then cleared.
        Assert.Equal(url, AlleroApp.TakePendingImport());
        Assert.Null(AlleroApp.TakePendingImport());
    }

    [Fact]
    public async Task SubscriptionHeadersGiveTrafficExpiryAndTitle()
    {
        var title = "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Мой аккаунт"));
        using var sub = new Loopback(_ => new Reply(200, "vless://x", "text/plain",
            ("subscription-userinfo", "upload=100; download=2048; total=10737418240; expire=1893456000"), ("profile-title", title)));
        var info = (await AlleroApp.FetchSubInfo(sub.Url + "/s/1"))!;
        // Used is upload plus download, 100 + 2048 = 2148. The base64: title is decoded back to
        // its UTF-8 text.
        Assert.Equal((2148L, 10737418240L, "Мой аккаунт"), (info.Used, info.Total, info.Title));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1893456000).LocalDateTime, info.Expire);
        // Byte counts use Russian unit names. Humanize turns a remark made of protocol, flag, city
        // and address into city and country.
        Assert.Equal("2 КБ", AlleroApp.FormatBytes(2048));
        Assert.Equal("Сервер: Хельсинки · Финляндия", AlleroCountries.Humanize("[shadowsocks] 🇫🇮 Хельсинки (1.2.3.4:1922)"));
    }
}
