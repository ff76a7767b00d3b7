/*
 * Each test instance gets its own LoopbackServer, its own temporary root folder, and an ECDsa root
 * key made in the constructor. Publish writes the acme partner folder, publishes and signs it into
 * out/, and copies every output file into the server's Files under /feed. Loader builds a
 * GardarexPartners that reads that feed and trusts only this instance's public key. Tests then
 * vary the loader (other keys, a later date, no sources) or place API answers on the same server
 * with Put. Dispose stops the server, disposes the key and tries to remove the root folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceLib.Tests.Gardarex;

/// <summary>
/// The partner chain: a partner folder published and signed by GardarexPartnerPublisher, served on
/// loopback, loaded by GardarexPartners, its pack verified and unpacked; then its theme, locks,
/// live notes, API reads and sign-in by code against the same loopback server.
/// </summary>
[Collection("Gardarex partners")]
public sealed class PartnerTests : IDisposable
{
    private readonly LoopbackServer _server = new();
    /// <summary>
    /// A random folder name keeps concurrent or leftover runs apart. Dispose deletes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "gx-partner-" + Guid.NewGuid().ToString("N"));
    private readonly ECDsa _key = ECDsa.Create();
    private readonly string _public;
    /// <summary>
    /// The date is captured once, so the listing's term and every loader's Today agree within a
    /// test.
    /// </summary>
    private readonly DateOnly _today = DateOnly.FromDateTime(DateTime.UtcNow);

    public PartnerTests()
    {
        var (priv, pub) = GardarexPartnerSigning.NewKey();
        _key.ImportFromPem(priv);
        _public = pub;
    }

    public void Dispose()
    {
        _server.Dispose();
        _key.Dispose();
        try
        {
            // An IOException while deleting is swallowed, so a file that is still held open does
            // not turn a passing test into a failure.
            Directory.Delete(_root, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Writes the folder, publishes it into out/, and serves out/ under /feed and the API under /api.</summary>
    private GardarexPublication Publish(string until = "")
    {
        var folder = Path.Combine(_root, "partners", "acme");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "listing.json"), $$"""
            {"id":"acme","name":"Acme Net","domains":["127.0.0.1"],"grants":["edition","account","actions","lock","routing"],
             "until":"{{(until.Length > 0 ? until : _today.AddDays(30).ToString("yyyy-MM-dd"))}}"}
            """);
        File.WriteAllText(Path.Combine(folder, "routing.json"), """
            {"name":"Acme routing","default":"direct","rules":[{"domains":["youtube.com","geosite:telegram"],"to":"proxy"},{"ips":["10.1.2.0/24"],"to":"direct"}]}
            """);
        // The pack's api points at this server's /api/, so the API test reaches the answers it
        // Puts. The one server note lists the purposes "youtube" and "moon" and the country "de".
        // The first test expects Purposes ["youtube"] and Country "DE" after loading.
        GardarexPackWriter.Write(folder, new JsonObject
        {
            ["schema"] = 1,
            ["id"] = "acme",
            ["name"] = "Acme Net",
            ["brand"] = new JsonObject { ["accent"] = "#3366ff" },
            ["theme"] = new JsonObject { ["brand"] = new JsonArray("#3366ff", "#ff8800") },
            ["api"] = $"{_server.Url}/api/",
            ["login"] = true,
            ["lock"] = true,
            ["servers"] = new JsonArray(new JsonObject { ["name"] = "DE-1", ["host"] = "de1.acme.test", ["country"] = "de", ["purposes"] = new JsonArray("youtube", "moon") }),
        });
        var publication = GardarexPartnerPublisher.Publish(Path.Combine(_root, "partners"), _today, DateTimeOffset.UtcNow, local: true);
        var outDir = Path.Combine(_root, "out");
        GardarexPartnerPublisher.WriteOut(outDir, publication, _key);
        foreach (var file in Directory.GetFiles(outDir))
        {
            // Each output file is served as /feed/<name>; the index is read back below as
            // /feed/partner-index.json and its .sig.
            _server.Files["/feed/" + Path.GetFileName(file)] = File.ReadAllBytes(file);
        }
        return publication;
    }

    /// <summary>
    /// Each loader keeps its copies in a named folder under the root. Two loaders share kept data
    /// only when they use the same folder name; the offline check relies on both using "cache".
    /// </summary>
    private GardarexPartners Loader(string folder = "cache") => new()
    {
        Sources = [$"{_server.Url}/feed"],
        RootKeys = [_public],
        HubKeys = [],
        Folder = Path.Combine(_root, folder),
        Today = () => _today,
    };

    [Fact]
    public async Task APublishedFeedLoadsVerifiesAndUnpacksAndMapsSubscriptions()
    {
        var publication = Publish();
        Assert.Empty(publication.Problems);

        var partners = Loader();
        Assert.True(await partners.RefreshAsync());
        var acme = Assert.Single(partners.All);
        Assert.Equal(("acme", "Acme Net", GardarexPartnerSigner.Root), (acme.Id, acme.Name, acme.Listing.Signer));
        Assert.Equal(GardarexReviewState.Ready, acme.Features.File("routing.json")!.State);
        Assert.Equal("direct", acme.Features.Routing!.Default);
        Assert.Equal(["youtube"], acme.Pack.ServerNotes.Single().Purposes);
        Assert.Equal("DE", acme.Pack.ServerNotes.Single().Country);
        Assert.Same(acme, partners.ForSubscription(new SubItem { Url = $"{_server.Url}/sub/42" }));
        Assert.Null(partners.ForSubscription(new SubItem { Url = "https://elsewhere.test/sub" }));

        // the kept copy serves a start without the network
        var offline = Loader();
        // With no sources, LoadAsync can only find acme in what the first loader kept in the
        // shared "cache" folder.
        offline.Sources = [];
        await offline.LoadAsync();
        Assert.Equal("acme", Assert.Single(offline.All).Id);

        // a pack whose bytes are not the listed ones is refused
        var zip = publication.Partners.Single().Zip.ToArray();
        // Flipping the low bit of the last byte changes the zip, so its bytes no longer match the
        // ones the listing names.
        zip[^1] ^= 1;
        Assert.Null(GardarexPartnerTrust.Unpack(zip, acme.Listing, out _, out var error));
        Assert.Contains("not the one the partner index names", error);

        // the theme's palette keeps text readable on its grounds
        foreach (var dark in new[] { false, true })
        {
            var colors = GardarexThemePalette.Derive(acme.Pack.Theme!, dark);
            // The test requires a contrast ratio of at least 4.5:1 for ink on the ground and for
            // on-accent text on the accent, in both light and dark.
            Assert.True(GardarexColor.Contrast(GardarexColor.Parse(colors.Ink), GardarexColor.Parse(colors.Ground)) >= 4.5);
            Assert.True(GardarexColor.Contrast(GardarexColor.Parse(colors.OnAccent), GardarexColor.Parse(colors.Accent)) >= 4.5);
        }
    }

    [Fact]
    public async Task AForgedOrExpiredFeedGivesNoPartner()
    {
        Publish();
        var other = Loader("other");
        // A freshly made key did not sign this index, so the refresh fails and no partner loads.
        other.RootKeys = [GardarexPartnerSigning.NewKey().Public];
        Assert.False(await other.RefreshAsync());
        Assert.Empty(other.All);
        Assert.Contains(other.Problems, p => p.Contains("not signed by a trusted key"));

        var later = Loader("later");
        later.Today = () => _today.AddDays(31);
        // The feed itself still verifies, so RefreshAsync returns true. The partner is dropped
        // only because Today is 31 days out, past the 30-day term.
        Assert.True(await later.RefreshAsync());
        Assert.Empty(later.All);
        Assert.Contains(later.Problems, p => p.Contains("term ended"));

        var (json, sig) = (_server.Files["/feed/partner-index.json"], Encoding.UTF8.GetString(_server.Files["/feed/partner-index.json.sig"]));
        // Appending one space byte changes the signed bytes, so ReadIndex returns null and sets an
        // error.
        Assert.Null(GardarexPartnerTrust.ReadIndex([.. json, .. " "u8], sig, [_public], [], out var error));
        Assert.NotNull(error);
        // The same key passed as a hub key instead of a root key yields Signer Hub. The hub
        // listing's Until is then asserted to be at most 60 days after Published.
        var asHub = GardarexPartnerTrust.ReadIndex(json, sig, [], [_public], out _);
        Assert.Equal(GardarexPartnerSigner.Hub, asHub.Signer);
        Assert.True(asHub.Partners.Single().Until <= DateOnly.FromDateTime(asHub.Published.UtcDateTime.AddDays(60)));
    }

    [Fact]
    public async Task ApiReadsLiveNotesLocksAndSignInByCode()
    {
        Publish();
        var partners = Loader();
        await partners.RefreshAsync();
        var acme = partners.All.Single();
        // The JSON sets healthy to 12 and total to 10, and the assertion below expects Healthy to
        // come out as 10.
        _server.Put("/api/account", """{"plan":"Pro","status":"active","servers":{"healthy":12,"total":10},"devices":{"count":2,"limit":5},"until":"2031-01-02","note":"hi"}""");
        _server.Put("/api/servers", """{"servers":[{"name":"DE-1","load":40,"healthy":true,"hidden":true}]}""");
        _server.Put("/api/login/start", """{"code":"AB12","token":"t0k","expires":120}""");
        _server.Put("/api/login/poll", """{"state":"done","key":"acct-key"}""");

        var account = await GardarexPartnerApi.GetAccountAsync(acme, "user-token");
        Assert.Equal(("Pro", 10, 5), (account!.Plan, account.Healthy, account.DeviceLimit));
        Assert.Contains(_server.Asked, a => a == "/api/account Bearer user-token");
        // The server answers /api/account with 200 whatever header arrives, so this null comes
        // from how GetAccountAsync treats the token, not from the server.
        Assert.Null(await GardarexPartnerApi.GetAccountAsync(acme, "bad token"));

        Assert.True(await GardarexPartnerLive.Instance.RefreshAsync(acme, "user-token", DateTime.UtcNow, force: true));
        var note = GardarexPartnerLive.Instance.Describe(acme, "DE-1", null)!;
        Assert.Equal((40, true, true), (note.Load, note.Healthy, note.IsHidden));

        var locked = GardarexLockState.For(acme, new SubInfoItem { HideUrl = true });
        Assert.Equal((true, true, "Acme Net"), (locked.Settings, locked.HideUrl, locked.PartnerName));

        var code = await GardarexPartnerLogin.StartAsync(acme);
        Assert.Equal(("AB12", "t0k"), (code!.Code, code.Token));
        var session = new GardarexLoginSession(acme, code);
        // The delay stub returns at once, so polling runs without waiting. The canned poll answer
        // "done" ends the session with the account key.
        var answer = await session.RunAsync(delay: (_, _) => Task.CompletedTask);
        Assert.Equal((GardarexLoginState.Done, "acct-key"), (answer.State, answer.AccountToken));
        // Polling again after the session reached Done reports Used.
        Assert.Equal(GardarexLoginProblem.Used, (await session.PollOnceAsync()).Problem);
    }
}
