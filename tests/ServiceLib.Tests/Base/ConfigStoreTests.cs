/*
 * Round-trips data through the shared app's store and config file. A subscription is added, then
 * renamed and passed to AddSubItem again, and the stored record changes in place. It then gets one
 * server and is deleted together with that server. A UI colour written by SaveConfig comes back
 * through LoadConfig.
 */
namespace ServiceLib.Tests.Base;

public class ConfigStoreTests
{
    private static Config Config => AppManager.Instance.Config;

    [Fact]
    public async Task SubscriptionIsStoredUpdatedInPlaceAndDeletedWithItsServers()
    {
        var sub = new SubItem { Remarks = "store-test", Url = $"http://127.0.0.1:1/{Guid.NewGuid()}" };
        Assert.Equal(0, await ConfigHandler.AddSubItem(Config, sub));
        Assert.NotEmpty(sub.Id);

        sub.Remarks = "renamed";
        // The item already carries the Id assigned by the first call, so this call updates that
        // record instead of adding a second one; the next assertion reads the new remarks back by
        // the same Id.
        Assert.Equal(0, await ConfigHandler.AddSubItem(Config, sub));
        Assert.Equal("renamed", (await AppManager.Instance.GetSubItem(sub.Id))!.Remarks);

        var server = new ProfileItem { ConfigType = EConfigType.SOCKS, Address = "127.0.0.1", Port = 1080, Subid = sub.Id };
        Assert.Equal(0, await ConfigHandler.AddServer(Config, server));
        Assert.Single((await AppManager.Instance.ProfileItems(sub.Id))!);

        await ConfigHandler.DeleteSubItem(Config, sub.Id);
        Assert.Null(await AppManager.Instance.GetSubItem(sub.Id));
        Assert.Empty((await AppManager.Instance.ProfileItems(sub.Id))!);
    }

    [Fact]
    public async Task ConfigSurvivesSaveAndLoad()
    {
        Config.UiItem.DalbedexAccent = "#123456";
        Assert.Equal(0, await ConfigHandler.SaveConfig(Config));
        var loaded = ConfigHandler.LoadConfig();
        Assert.Equal("#123456", loaded.UiItem.DalbedexAccent);
        // Exactly one inbound must come back, so the save and load neither drop nor add inbound
        // entries.
        Assert.Single(loaded.Inbound);
    }
}
