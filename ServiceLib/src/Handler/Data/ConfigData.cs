/*
 * Thin static wrappers that supply AppManager.Instance.Config so callers need not pass it. Reads
 * go through ConfigDbQuery, store writes through ConfigDbHandler, and saving the config file
 * through ConfigTextHandler. Each call reads the config at call time, so it sees whatever
 * AppManager holds then.
 */
namespace ServiceLib.Handler.Data;

/// <summary>
/// The app-wide config as a text file: the same object AppManager holds.
/// </summary>
public static class ConfigTextHandler
{
    public static Config? Config => AppManager.Instance.Config;

    public static Task<int> SaveConfig() => ConfigHandler.SaveConfig(AppManager.Instance.Config);
}

/// <summary>
/// Read queries over the store.
/// </summary>
public static class ConfigDbQuery
{
    public static Task<ProfileItem?> GetProfileItem(string indexId) => AppManager.Instance.GetProfileItem(indexId);

    public static Task<List<ProfileItem>?> ProfileItems(string subid) => AppManager.Instance.ProfileItems(subid);

    public static Task<List<SubItem>?> SubItems() => AppManager.Instance.SubItems();

    public static Task<SubItem?> GetSubItem(string? subid) => AppManager.Instance.GetSubItem(subid);

    public static Task<List<RoutingItem>?> RoutingItems() => AppManager.Instance.RoutingItems();

    public static Task<RoutingItem?> GetRoutingItem(string? id) => AppManager.Instance.GetRoutingItem(id);

    public static Task<DNSItem?> GetDNSItem(ECoreType coreType) => AppManager.Instance.GetDNSItem(coreType);
}

/// <summary>
/// Writes to the store, with the app-wide config.
/// </summary>
public static class ConfigDbHandler
{
    /// <summary>
    /// Read on each access, not cached.
    /// </summary>
    private static Config Config => AppManager.Instance.Config;

    public static Task<int> SaveRoutingItem(RoutingItem item) => ConfigHandler.SaveRoutingItem(Config, item);

    /// <summary>
    /// Returns 0 when at least one row was deleted, otherwise -1. RoutingIndexId is left unchanged,
    /// so GetDefaultRouting falls back if it pointed here.
    /// </summary>
    public static async Task<int> RemoveRoutingItem(RoutingItem item) => await SQLiteHelper.Instance.DeleteAsync(item) > 0 ? 0 : -1;

    public static Task<int> SetDefaultRouting(RoutingItem item) => ConfigHandler.SetDefaultRouting(Config, item);

    public static Task<int> SaveDNSItems(DNSItem item) => ConfigHandler.SaveDNSItems(Config, item);

    /// <summary>
    /// With toFile false the profile gets its version and IndexId but is not written.
    /// </summary>
    public static Task<int> AddServerCommon(ProfileItem profileItem, bool toFile) => ConfigHandler.AddServerCommon(Config, profileItem, toFile);

    public static Task<int> AddSubItem(SubItem subItem) => ConfigHandler.AddSubItem(Config, subItem);
}
