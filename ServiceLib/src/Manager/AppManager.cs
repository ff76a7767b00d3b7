namespace ServiceLib.Manager;

/// <summary>
/// The app's state: the config and the store's queries.
/// </summary>
public sealed partial class AppManager
{
    private static readonly Lazy<AppManager> _instance = new(() => new());
    public static AppManager Instance => _instance.Value;

    private Config? _config;

    /// <summary>
    /// The app config, loaded from the data folder on first use.
    /// </summary>
    public Config Config
    {
        get
        {
            // Loaded once under a lock: callers on several threads at start must share one object.
            if (_config is null)
            {
                lock (_configLock)
                {
                    _config ??= ConfigHandler.LoadConfig();
                }
            }
            return _config;
        }
    }

    private readonly object _configLock = new();

    /// <summary>
    /// Reads the config file again (after a restore replaced it).
    /// </summary>
    public void ReloadConfig() => _config = ConfigHandler.LoadConfig();

    /// <summary>
    /// The core type of the running core, null while none runs.
    /// </summary>
    public ECoreType? RunningCoreType { get; set; }

    private AppManager()
    {
        SQLiteHelper.Instance.CreateTable<SubItem>();
        SQLiteHelper.Instance.CreateTable<ProfileItem>();
        SQLiteHelper.Instance.CreateTable<ProfileExItem>();
        SQLiteHelper.Instance.CreateTable<RoutingItem>();
        SQLiteHelper.Instance.CreateTable<DNSItem>();
    }

    /// <summary>
    /// Stops the core, restores the system proxy and saves the config before the app quits.
    /// </summary>
    public async Task AppExitAsync(bool needShutdown)
    {
        try
        {
            Logging.SaveLog("AppExitAsync Begin");
            await SysProxyHandler.UpdateSysProxy(Config, true);
            await ConfigHandler.SaveConfig(Config);
            await ProfileExManager.Instance.SaveTo();
            await CoreManager.Instance.CoreStop();
            Logging.SaveLog("AppExitAsync End");
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(AppExitAsync), ex);
        }
        finally
        {
            if (needShutdown)
            {
                Environment.Exit(0);
            }
        }
    }

    public int GetLocalPort(EInboundProtocol protocol)
    {
        var localPort = Config.Inbound.FirstOrDefault(t => t.Protocol == nameof(EInboundProtocol.socks))?.LocalPort ?? 10808;
        return localPort + (int)protocol;
    }

    /// <summary>
    /// The local socks inbound as the proxy of the app's own requests, with the inbound's
    /// credentials when it has them.
    /// </summary>
    public WebProxy GetLocalWebProxy()
    {
        var inbound = Config.Inbound.FirstOrDefault();
        var proxy = new WebProxy($"socks5://{Global.Loopback}:{GetLocalPort(EInboundProtocol.socks)}");
        if (inbound?.User.IsNotEmpty() == true)
        {
            proxy.Credentials = new NetworkCredential(inbound.User, inbound.Pass);
        }
        return proxy;
    }

    #region SqliteHelper

    public async Task<List<SubItem>?> SubItems()
        => await SQLiteHelper.Instance.TableAsync<SubItem>().OrderBy(t => t.Sort).ToListAsync();

    public async Task<SubItem?> GetSubItem(string? subid)
        => await SQLiteHelper.Instance.TableAsync<SubItem>().FirstOrDefaultAsync(t => t.Id == subid);

    public async Task<List<ProfileItem>?> ProfileItems(string subid)
    {
        if (subid.IsNullOrEmpty())
        {
            return await SQLiteHelper.Instance.TableAsync<ProfileItem>().ToListAsync();
        }
        return await SQLiteHelper.Instance.TableAsync<ProfileItem>().Where(t => t.Subid == subid).ToListAsync();
    }

    /// <summary>
    /// The server rows of a subscription ("" = all), filtered by remarks or address, with their
    /// last delays.
    /// </summary>
    public async Task<List<ProfileItemModel>> ProfileModels(string subid, string filter)
    {
        var sql = "select a.*, b.Remarks SubRemarks, ifnull(c.Delay, 0) Delay from ProfileItem a"
                  + " left join SubItem b on a.Subid = b.Id left join ProfileExItem c on a.IndexId = c.IndexId where 1=1";
        var args = new List<object>();
        if (subid.IsNotEmpty())
        {
            sql += " and a.Subid = ?";
            args.Add(subid);
        }
        if (filter.IsNotEmpty())
        {
            sql += " and (a.Remarks like ? or a.Address like ?)";
            args.Add($"%{filter}%");
            args.Add($"%{filter}%");
        }
        return await SQLiteHelper.Instance.QueryAsync<ProfileItemModel>(sql + " order by b.Sort, a.rowid", args.ToArray());
    }

    public async Task<ProfileItem?> GetProfileItem(string indexId)
    {
        if (indexId.IsNullOrEmpty())
        {
            return null;
        }
        return await SQLiteHelper.Instance.TableAsync<ProfileItem>().FirstOrDefaultAsync(it => it.IndexId == indexId);
    }

    public async Task<List<ProfileItem>> GetProfileItemsOrderedByIndexIds(List<string> indexIds)
    {
        var ids = indexIds.Where(id => id.IsNotEmpty()).Distinct().ToList();
        if (ids.Count == 0)
        {
            return [];
        }
        var items = await SQLiteHelper.Instance.TableAsync<ProfileItem>().Where(it => ids.Contains(it.IndexId)).ToListAsync();
        var byId = items.ToDictionary(it => it.IndexId);
        return ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    public async Task<List<RoutingItem>?> RoutingItems()
        => await SQLiteHelper.Instance.TableAsync<RoutingItem>().OrderBy(t => t.Sort).ToListAsync();

    public async Task<RoutingItem?> GetRoutingItem(string? id)
        => await SQLiteHelper.Instance.TableAsync<RoutingItem>().FirstOrDefaultAsync(it => it.Id == id);

    public async Task<List<DNSItem>?> DNSItems()
        => await SQLiteHelper.Instance.TableAsync<DNSItem>().ToListAsync();

    public async Task<DNSItem?> GetDNSItem(ECoreType coreType)
        => await SQLiteHelper.Instance.TableAsync<DNSItem>().FirstOrDefaultAsync(it => it.CoreType == coreType);

    #endregion SqliteHelper

    #region Core Type

    /// <summary>
    /// The core that runs a profile: its own core type when set, else the one configured for
    /// its config type, else Xray where Xray can carry it and sing-box otherwise.
    /// </summary>
    public ECoreType GetCoreType(ProfileItem? profileItem, EConfigType eConfigType)
    {
        if (PrefersVelo(profileItem)) return ECoreType.velocore;
        if (profileItem?.CoreType is { } own)
        {
            return own;
        }
        var item = Config.CoreTypeItem?.FirstOrDefault(it => it.ConfigType == eConfigType);
        if (item is not null)
        {
            return item.CoreType;
        }
        return eConfigType switch
        {
            EConfigType.Masque => ECoreType.velocore,
            EConfigType.Mieru => ECoreType.mieru,
            EConfigType.Aether => ECoreType.aether,
            _ when Global.XraySupportConfigType.Contains(eConfigType) || eConfigType.IsComplexType() => ECoreType.Xray,
            _ => ECoreType.sing_box,
        };
    }

    #endregion Core Type
}
