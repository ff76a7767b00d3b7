using ServiceLib.Helper;

namespace ServiceLib.Tests.Small.Unprefixed;

public class ServerUsageManagerTests
{
    [Fact]
    public async Task TicksAndTestsAreCountedWhileEnabledAndSavedToTheStore()
    {
        var ui = AppManager.Instance.Config.UiItem;
        var enabled = ui.GardarexStats;
        var server = new ProfileItem { ConfigType = EConfigType.SOCKS, Address = "127.0.0.1", Port = 1080, Remarks = "usage-" + Guid.NewGuid().ToString("N") };
        Assert.Equal(0, await ConfigHandler.AddServer(AppManager.Instance.Config, server));
        var usage = ServerUsageManager.Instance;
        await usage.LoadAsync();
        var changes = 0;
        void Count() => Interlocked.Increment(ref changes);
        usage.Changed += Count;
        try
        {
            ui.GardarexStats = false;
            usage.RecordTest(server.IndexId, 90);
            Assert.Null(usage.Get(server.IndexId));

            ui.GardarexStats = true;
            usage.RecordTest(server.IndexId, 120);
            usage.RecordTest(server.IndexId, 80);
            usage.RecordTest(server.IndexId, -1);
            usage.Tick(server.IndexId);
            var item = usage.Get(server.IndexId)!;
            Assert.Equal((3, 2, 80, 1, 1), (item.Tests, item.Answers, item.BestDelay, item.Sessions, changes));

            await usage.SaveAsync();
            var saved = (await SQLiteHelper.Instance.TableAsync<ServerUsageItem>().ToListAsync()).Single(s => s.IndexId == server.IndexId);
            Assert.Equal((3, 200L), (saved.Tests, saved.DelaySum));
        }
        finally
        {
            usage.Changed -= Count;
            ui.GardarexStats = enabled;
            usage.Tick(null);
            await SQLiteHelper.Instance.ExecuteAsync("delete from ServerUsageItem where IndexId = ?", server.IndexId);
            await ConfigHandler.RemoveServers(AppManager.Instance.Config, [server]);
        }
    }
}
