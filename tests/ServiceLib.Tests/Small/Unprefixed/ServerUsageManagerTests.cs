/*
 * Checks that ServerUsageManager counts delay tests and session ticks only while
 * UiItem.GardarexStats is on, raises Changed, and writes the counts to the ServerUsageItem table.
 * A throwaway SOCKS server with a unique remark is added first, so the records have a real
 * IndexId. The finally block restores the flag, calls Tick(null), deletes the usage row and
 * removes the server.
 */
using ServiceLib.Helper;

namespace ServiceLib.Tests.Small.Unprefixed;

public class ServerUsageManagerTests
{
    private static UIItem Ui => AppManager.Instance.Config.UiItem;

    [Fact]
    public async Task TicksAndTestsAreCountedWhileEnabledAndSavedToTheStore()
    {
        var enabled = Ui.GardarexStats;
        var server = new ProfileItem { ConfigType = EConfigType.SOCKS, Address = "127.0.0.1", Port = 1080, Remarks = "usage-" + Guid.NewGuid().ToString("N") };
        Assert.Equal(0, await ConfigHandler.AddServer(AppManager.Instance.Config, server));
        var usage = ServerUsageManager.Instance;
        await usage.LoadAsync();
        var changes = 0;
        void Count() => Interlocked.Increment(ref changes);
        usage.Changed += Count;
        try
        {
            Ui.GardarexStats = false;
            usage.RecordTest(server.IndexId, 90);
            // With the flag off, the recorded test leaves no item behind.
            Assert.Null(usage.Get(server.IndexId));

            Ui.GardarexStats = true;
            usage.RecordTest(server.IndexId, 120);
            usage.RecordTest(server.IndexId, 80);
            usage.RecordTest(server.IndexId, -1);
            usage.Tick(server.IndexId);
            var item = usage.Get(server.IndexId)!;
            // Worked numbers: three tests are recorded, and -1 is no answer, so Answers is 2 and
            // BestDelay is the smaller of 120 and 80. The single Tick gives one session, and
            // Changed fires once across these calls.
            Assert.Equal((3, 2, 80, 1, 1), (item.Tests, item.Answers, item.BestDelay, item.Sessions, changes));

            await usage.SaveAsync();
            var saved = (await SQLiteHelper.Instance.TableAsync<ServerUsageItem>().ToListAsync()).Single(s => s.IndexId == server.IndexId);
            // DelaySum is 120 + 80 = 200; the failed -1 is not added.
            Assert.Equal((3, 200L), (saved.Tests, saved.DelaySum));
        }
        finally
        {
            usage.Changed -= Count;
            Ui.GardarexStats = enabled;
            usage.Tick(null);
            await SQLiteHelper.Instance.ExecuteAsync("delete from ServerUsageItem where IndexId = ?", server.IndexId);
            await ConfigHandler.RemoveServers(AppManager.Instance.Config, [server]);
        }
    }
}
