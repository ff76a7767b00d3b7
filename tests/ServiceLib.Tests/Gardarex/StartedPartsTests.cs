/*
 * Exercises the parts the app runs on its own, all through the shared AppManager config and store:
 * the main view model's due-subscription tick, the core watch restarting a killed core, a partner
 * refresh writing routings, the add-server transport check and the local backup. Tests that need a
 * partner call UsePartner. It publishes a partner pack on a loopback server and swaps the
 * GardarexPartners sources, keys and folder, saving the old values in _partners. Dispose restores
 * those values, syncs partner routes with an empty list and deletes the temp root. Tests remove
 * the servers and subscriptions they add in finally blocks, because the singletons outlive each
 * test.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using ServiceLib.Resx;
using ServiceLib.Tests.Base;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Gardarex;

/// <summary>
/// The parts the program starts itself: the subscription schedule's tick, the restart ladder on a
/// killed core, the partners' routings after a load, the add-server transport check and the
/// backup without locked subscriptions.
/// </summary>
[Collection(SharedStateCollection.Name)]
public sealed class StartedPartsTests : IDisposable
{
    /// <summary>
    /// This is read on every access, so each use sees whatever config object AppManager holds at
    /// that moment.
    /// </summary>
    private static Config Config => AppManager.Instance.Config;
    private readonly LoopbackServer _server = new();
    /// <summary>
    /// This is a unique temp folder per test instance. It is only filled, and only deleted, when
    /// UsePartner has run.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "gx-started-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds the partners' sources, root keys and folder as they were before UsePartner replaced
    /// them. Null means there is nothing to restore.
    /// </summary>
    private (IReadOnlyList<string>, IReadOnlyList<string>, string)? _partners;

    public void Dispose()
    {
        if (_partners is { } kept)
        {
            (GardarexPartners.Instance.Sources, GardarexPartners.Instance.RootKeys, GardarexPartners.Instance.Folder) = kept;
            // Syncing with an empty partner list after the restore drops the routing items the
            // test partner added. Wait is used because Dispose is synchronous.
            GardarexPartnerRoutes.SyncAsync(Config, []).Wait();
            // The folder is deleted only after the partner state no longer points into it.
            Directory.Delete(_root, true);
        }
        _server.Dispose();
    }

    /// <summary>Publishes a partner with the lock and routing grants on the loopback feed and points the app's partners at it.</summary>
    private void UsePartner()
    {
        // The partner folder holds listing.json (domains, grants and an end date) and
        // routing.json. The pack writer then packs the folder with a manifest that sets the lock.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "partners", "starter")).FullName;
        // The listing ends 30 days after today's UTC date, so the grants are current whenever the
        // test runs. The same date is handed to ServePartners.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        File.WriteAllText(Path.Combine(folder, "listing.json"), $$"""
            {"id":"starter","name":"Starter Net","domains":["gx-starter.test"],"grants":["lock","routing"],"until":"{{today.AddDays(30):yyyy-MM-dd}}"}
            """);
        File.WriteAllText(Path.Combine(folder, "routing.json"), """{"name":"Starter","default":"direct","rules":[{"domains":["youtube.com"],"to":"proxy"}]}""");
        GardarexPackWriter.Write(folder, new JsonObject { ["schema"] = 1, ["id"] = "starter", ["name"] = "Starter Net", ["lock"] = true });
        // ServePartners returns the public key the feed is signed with. That key becomes the only
        // root key below.
        var pub = _server.ServePartners(_root, today);
        var partners = GardarexPartners.Instance;
        // The old values are saved before the swap so Dispose can restore them. The kept folder
        // lies under _root, so deleting the root removes it too.
        _partners = (partners.Sources, partners.RootKeys, partners.Folder);
        (partners.Sources, partners.RootKeys, partners.Folder) = ([$"{_server.Url}/feed"], [pub], Path.Combine(_root, "kept"));
    }

    [Fact]
    public async Task TheScheduleTickUpdatesADueSubscriptionOnce()
    {
        // The subscription body is one trojan link, and its fragment is the remark checked below.
        _server.Put("/sub", "trojan://secret@127.0.0.1:8443?sni=example.org#gx-due");
        // a default server the update leaves in place: the update asks for no reload that would outlive the test
        var kept = new ProfileItem { ConfigType = EConfigType.SOCKS, Address = "127.0.0.1", Port = 1080, Remarks = "gx-kept" };
        // AddServer returning 0 is treated as success. The new server's IndexId then becomes the
        // current server.
        Assert.Equal(0, await ConfigHandler.AddServer(Config, kept));
        Config.IndexId = kept.IndexId;
        // AddSubscriptionAsync yields a nullable value; the ! asserts that the subscription was
        // added.
        var sub = (await GardarexSubs.AddSubscriptionAsync(Config, _server.Url + "/sub"))!.Value.Item;
        try
        {
            using var main = new MainWindowViewModel(null);
            // Two ticks run in a row. The single request to /sub asserted below shows that the
            // second tick does not fetch the subscription again.
            await main.UpdateDueSubscriptions();
            await main.UpdateDueSubscriptions();
            Assert.Equal("gx-due", (await AppManager.Instance.ProfileItems(sub.Id))!.Single().Remarks);
            Assert.Equal(EV2pnSubUpdateResult.Ok, SubInfoManager.Instance.Get(sub.Id)!.LastResult);
            Assert.Single(_server.Asked, a => a == "/sub");
        }
        finally
        {
            // Cleanup removes the subscription's servers, then the subscription, then the default
            // server, leaving the shared store as it was.
            await ConfigHandler.RemoveServersViaSubid(sub.Id, false);
            await ConfigHandler.DeleteSubItem(Config, sub.Id);
            await ConfigHandler.RemoveServers(Config, [kept]);
        }
    }

    [Fact]
    public async Task AKilledCoreIsStartedAgainByTheRestartLadder()
    {
        // Picks a port whose next port is also free. When the following port is taken, the search
        // resumes two above the pick, and it ends once both ports come back free.
        var port = Utils.GetFreePort(41000);
        while (Utils.GetFreePort(port + 1) != port + 1)
        {
            port = Utils.GetFreePort(port + 2);
        }
        // The first inbound listens on the chosen port, which is how the test later finds the
        // core's process.
        Config.Inbound[0].LocalPort = port;
        var node = new ProfileItem { ConfigType = EConfigType.SOCKS, Address = "127.0.0.1", Port = 1080, Remarks = "gx-ladder" };
        Assert.Equal(0, await ConfigHandler.AddServer(Config, node));
        Config.IndexId = node.IndexId;
        try
        {
            using var main = new MainWindowViewModel(null);
            await main.Reload();
            // Waits until something listens on the port before asking which process owns it.
            LoopbackServers.WaitForPort(port);
            // The process holding the port is taken to be the core, and its pid marks the first
            // run.
            var first = GardarexPortOwner.Find(port)!.Pid;
            using (var core = Process.GetProcessById(first))
            {
                core.Kill();
            }
            // True only once a different pid holds the port and the watch reports Running.
            bool Back() => GardarexPortOwner.Find(port) is { } holder && holder.Pid != first && GardarexCoreWatch.State == EV2pnCoreState.Running;
            var states = new List<EV2pnCoreState>();
            // Polls at most 100 times, 100 ms apart, which is about ten seconds. Every state seen
            // is recorded so the test can assert that Restarting appeared.
            for (var i = 0; i < 100 && !Back(); i++)
            {
                states.Add(GardarexCoreWatch.State);
                await Task.Delay(100);
            }
            Assert.Contains(EV2pnCoreState.Restarting, states);
            Assert.True(Back());
        }
        finally
        {
            await ConfigHandler.RemoveServers(Config, [node]);
        }
    }

    [Fact]
    public async Task APartnersRoutingIsInTheStoreAfterTheyLoad()
    {
        UsePartner();
        // After the refresh, the routing item is looked up by an id derived from the partner id.
        // Its remark must be the title built from the listing name.
        Assert.True(await GardarexPartners.Instance.RefreshAsync());
        var routing = await AppManager.Instance.GetRoutingItem(GardarexPartnerRoutes.Id("starter"));
        Assert.Equal(GardarexPartnerRoutes.Title("Starter Net"), routing!.Remarks);
    }

    [Fact]
    public void TheAddServerCheckWarnsOfATransportTheCoreDoesNotCarry()
    {
        // The expected message is the resource format filled with the core type and the transport.
        // Under Xray, the same VLESS and kcp pair gives null.
        Assert.Equal(string.Format(ResUI.MsgCoreNotSupportProtocol, ECoreType.sing_box, "kcp"), GardarexServerChecks.TransportError(EConfigType.VLESS, "kcp", ECoreType.sing_box));
        Assert.Null(GardarexServerChecks.TransportError(EConfigType.VLESS, "kcp", ECoreType.Xray));
    }

    [Fact]
    public async Task ABackupHoldsNoServersOfALockedSubscription()
    {
        UsePartner();
        // The URL's host is the domain named in the partner's listing, and the Guid path keeps the
        // URL unique between runs.
        var sub = (await GardarexSubs.AddSubscriptionAsync(Config, $"https://gx-starter.test/sub/{Guid.NewGuid():N}"))!.Value.Item;
        var node = new ProfileItem { ConfigType = EConfigType.SOCKS, Address = "127.0.0.1", Port = 1080, Subid = sub.Id, Remarks = "gx-locked" };
        await ConfigHandler.AddServer(Config, node);
        var zip = Path.Combine(_root, "backup.zip");
        try
        {
            // Partners are loaded before the backup is written.
            await GardarexPartners.Instance.RefreshAsync();
            var vm = new BackupAndRestoreViewModel(null);
            await vm.LocalBackup(zip);
            Assert.Equal(ResUI.OperationSuccess, vm.OperationMsg);
            var db = Path.Combine(_root, "backup.db");
            // The config database is taken out of the archive and opened with SQLite, so rows can
            // be counted directly.
            using (var archive = ZipFile.OpenRead(zip))
            {
                archive.GetEntry(Global.ConfigDbFileName)!.ExtractToFile(db);
            }
            using var store = new SQLite.SQLiteConnection(db);
            // The backup keeps the subscription row but none of its servers, while the live store
            // still holds the one server.
            Assert.Equal(0, store.ExecuteScalar<int>("SELECT COUNT(*) FROM ProfileItem WHERE Subid = ?", sub.Id));
            Assert.Equal(1, store.ExecuteScalar<int>("SELECT COUNT(*) FROM SubItem WHERE Id = ?", sub.Id));
            Assert.Single((await AppManager.Instance.ProfileItems(sub.Id))!);
        }
        finally
        {
            await ConfigHandler.RemoveServersViaSubid(sub.Id, false);
            await ConfigHandler.DeleteSubItem(Config, sub.Id);
        }
    }
}
