/*
 * Keeps the JSON config file and the SQLite store in step. LoadConfig and SaveConfig read and
 * write the file, while servers, subscriptions, routings and DNS items are written through
 * SQLiteHelper and read back through AppManager. Choosing a default server or routing sets a
 * config field and then calls SaveConfig. Batch import tries plain lines, then base64-decoded
 * lines, then a whole JSON config, and stops at the first that yields anything. A subscription's
 * old servers are deleted only after new ones have parsed.
 */
namespace ServiceLib.Handler;

/// <summary>
/// Reads and writes the config file and the store: servers, subscriptions, routings, DNS.
/// Methods returning int answer 0 for success and -1 for failure, unless they return a count.
/// </summary>
public static partial class ConfigHandler
{
    private static readonly string _tag = "ConfigHandler";
    /// <summary>
    /// Holds the temp-file write and the rename together, so two SaveConfig calls in this process
    /// cannot interleave them.
    /// </summary>
    private static readonly object _configLock = new();

    #region Config

    /// <summary>
    /// Loads the config file from the data folder, or a fresh config when there is none, and
    /// fills what a config must have: one socks inbound and the default URLs.
    /// </summary>
    public static Config LoadConfig()
    {
        var file = Utils.GetConfigPath(Global.ConfigFileName);
        // A missing file, or JSON that deserialises to null, falls through to a fresh Config.
        var config = File.Exists(file) ? JsonUtils.Deserialize<Config>(File.ReadAllText(file)) : null;
        config ??= new Config();

        // An empty inbound list gets a socks inbound on port 10808 with UDP and sniffing on.
        if (config.Inbound.Count == 0)
        {
            config.Inbound.Add(new InItem { Protocol = nameof(EInboundProtocol.socks), LocalPort = 10808, UdpEnabled = true, SniffingEnabled = true });
        }
        // NullIfEmpty makes an empty string take the first default URL as well. The ??= lines
        // below replace only null, so an empty language or user agent stays as it is.
        config.SpeedTestItem.SpeedPingTestUrl = config.SpeedTestItem.SpeedPingTestUrl.NullIfEmpty() ?? Global.SpeedPingTestUrls.First();
        config.SpeedTestItem.SpeedTestUrl = config.SpeedTestItem.SpeedTestUrl.NullIfEmpty() ?? Global.SpeedTestUrls.First();
        config.UiItem.CurrentLanguage ??= Global.LanguageOptions.First();
        config.CoreBasicItem.DefUserAgent ??= Global.DefaultSubUserAgent;
        VeloDnsSettings.Initialize(config);
        return config;
    }

    public static async Task<int> SaveConfig(Config config)
    {
        try
        {
            var text = JsonUtils.Serialize(config);
            // An empty serialisation returns -1 without touching the file.
            if (text.IsNullOrEmpty())
            {
                return -1;
            }
            var file = Utils.GetConfigPath(Global.ConfigFileName);
            // Writes the whole text to a side file and then moves it over the real one with
            // overwrite. If the write throws, the old file is left as it was.
            var temp = $"{file}_temp";
            lock (_configLock)
            {
                File.WriteAllText(temp, text);
                File.Move(temp, file, true);
            }
            return await Task.FromResult(0);
        }
        catch (Exception ex)
        {
            // Any exception is logged and answered with -1.
            Logging.SaveLog(_tag, ex);
            return -1;
        }
    }

    #endregion Config

    #region Server

    public static async Task<ProfileItem?> GetDefaultServer(Config config)
    {
        // When the stored IndexId finds no profile, the first item ProfileItems returns for an
        // empty subid becomes the default and is saved. Null is returned when there is none.
        var item = await AppManager.Instance.GetProfileItem(config.IndexId);
        if (item is null)
        {
            var first = (await AppManager.Instance.ProfileItems(string.Empty))?.FirstOrDefault();
            if (first is null)
            {
                return null;
            }
            await SetDefaultServerIndex(config, first.IndexId);
            return first;
        }
        return item;
    }

    public static async Task<int> SetDefaultServerIndex(Config config, string? indexId)
    {
        // A null or empty id returns -1 and leaves the config unchanged.
        if (indexId.IsNullOrEmpty())
        {
            return -1;
        }
        config.IndexId = indexId;
        // Returns 0 whatever SaveConfig answers.
        await SaveConfig(config);
        return 0;
    }

    /// <summary>
    /// Adds or replaces a server of any type after normalising its fields.
    /// </summary>
    public static async Task<int> AddServer(Config config, ProfileItem profileItem)
    {
        // Trojan and VLESS are normalised first. With toFile true, every branch ends in a stored
        // row.
        return profileItem.ConfigType switch
        {
            EConfigType.Trojan => await AddTrojanServer(config, profileItem, true),
            EConfigType.VLESS => await AddVlessServer(config, profileItem, true),
            _ => await AddServerCommon(config, profileItem, true),
        };
    }

    public static async Task<int> AddTrojanServer(Config config, ProfileItem profileItem, bool toFile = true)
    {
        // The type is forced, the address and password are trimmed, and an empty StreamSecurity
        // gets Global.StreamSecurity. An empty password after trimming returns -1 and nothing is
        // stored.
        profileItem.ConfigType = EConfigType.Trojan;
        profileItem.Address = profileItem.Address.TrimEx();
        profileItem.Password = profileItem.Password.TrimEx();
        if (profileItem.StreamSecurity.IsNullOrEmpty())
        {
            profileItem.StreamSecurity = Global.StreamSecurity;
        }
        if (profileItem.Password.IsNullOrEmpty())
        {
            return -1;
        }
        return await AddServerCommon(config, profileItem, toFile);
    }

    public static async Task<int> AddVlessServer(Config config, ProfileItem profileItem, bool toFile = true)
    {
        profileItem.ConfigType = EConfigType.VLESS;
        profileItem.Address = profileItem.Address.TrimEx();
        profileItem.Password = profileItem.Password.TrimEx();
        // An empty VLESS encryption becomes "none", written back as a changed copy of the extra
        // record.
        var extra = profileItem.GetProtocolExtra();
        if (extra.VlessEncryption.IsNullOrEmpty())
        {
            profileItem.SetProtocolExtra(extra with { VlessEncryption = "none" });
        }
        if (profileItem.Password.IsNullOrEmpty())
        {
            return -1;
        }
        return await AddServerCommon(config, profileItem, toFile);
    }

    /// <summary>
    /// Stores the server: a new IndexId when it has none, then insert or replace.
    /// </summary>
    public static async Task<int> AddServerCommon(Config config, ProfileItem profileItem, bool toFile = true)
    {
        // Every server passing through here is stamped ConfigVersion 4, and a missing IndexId gets
        // a new GUID.
        profileItem.ConfigVersion = 4;
        if (profileItem.IndexId.IsNullOrEmpty())
        {
            profileItem.IndexId = Utils.GetGuid(false);
        }
        // With toFile false the profile is only normalised, as PrepareSubscriptionNode uses it.
        if (toFile)
        {
            await SQLiteHelper.Instance.ReplaceAsync(profileItem);
        }
        return 0;
    }

    public static async Task<int> RemoveServers(Config config, List<ProfileItem> indexes)
    {
        foreach (var item in indexes)
        {
            // Deletes the profile row and its ProfileExItem row for each item.
            await SQLiteHelper.Instance.ExecuteAsync("delete from ProfileItem where IndexId = ?", item.IndexId);
            await SQLiteHelper.Instance.ExecuteAsync("delete from ProfileExItem where IndexId = ?", item.IndexId);
        }
        // If the current default was removed, the config's IndexId is cleared and saved, so
        // GetDefaultServer picks the first server next time.
        if (indexes.Any(t => t.IndexId == config.IndexId))
        {
            config.IndexId = string.Empty;
            await SaveConfig(config);
        }
        return 0;
    }

    /// <summary>
    /// Moves servers into a subscription group; they become the user's own (IsSub false), so a
    /// subscription update keeps them.
    /// </summary>
    public static async Task<int> MoveToGroup(Config config, List<ProfileItem> lstProfile, string subId)
    {
        // The passed objects are changed in place before being written back.
        foreach (var item in lstProfile)
        {
            item.Subid = subId;
            item.IsSub = false;
        }
        await SQLiteHelper.Instance.UpdateAllAsync(lstProfile);
        return 0;
    }

    #endregion Server

    #region Batch add servers

    /// <summary>
    /// Imports servers from text: share links one per line, a base64 list of them, or a whole
    /// core config. With isSub, the subscription's previous servers are replaced. Returns the
    /// number imported.
    /// </summary>
    public static async Task<int> AddBatchServers(Config config, string strData, string subid, bool isSub)
    {
        // Empty input returns -1, which is distinct from a count of 0.
        if (strData.IsNullOrEmpty())
        {
            return -1;
        }
        var counter = await AddBatchServersCommon(config, strData, subid, isSub);
        // Base64 decoding is tried only when the plain pass imported nothing, and the JSON config
        // form only after both.
        if (counter < 1 && Utils.IsBase64String(strData))
        {
            counter = await AddBatchServersCommon(config, Utils.Base64Decode(strData), subid, isSub);
        }
        if (counter < 1)
        {
            counter = await AddCustomServerFromText(config, strData, subid, isSub);
        }
        return counter;
    }

    private static async Task<int> AddBatchServersCommon(Config config, string strData, string subid, bool isSub)
    {
        // Splitting on both CR and LF with empty entries removed means CRLF text yields no blank
        // lines.
        var lines = strData.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var profiles = new List<ProfileItem>();
        foreach (var line in lines)
        {
            // Lines ResolveConfig cannot read give null and are skipped, as are profiles that fail
            // IsValid.
            var profile = FmtHandler.ResolveConfig(line, out _);
            if (profile is null)
            {
                continue;
            }
            profile.Subid = subid;
            profile.IsSub = isSub;
            if (profile.IsValid())
            {
                profiles.Add(profile);
            }
        }
        // Nothing valid returns 0 before any removal, so a failed refresh keeps the old
        // subscription servers.
        if (profiles.Count == 0)
        {
            return 0;
        }
        // Old servers are removed only for a subscription refresh with a non-empty subid.
        if (isSub && subid.IsNotEmpty())
        {
            await RemoveServersViaSubid(subid, isSub);
        }
        foreach (var profile in profiles)
        {
            // The count returned is of valid parsed profiles, not of AddServer results. A Trojan
            // link with an empty password, for example, is counted but not stored.
            await AddServer(config, profile);
        }
        return profiles.Count;
    }

    /// <summary>
    /// A whole core config (JSON with outbounds) becomes one Custom server stored as a file.
    /// </summary>
    private static async Task<int> AddCustomServerFromText(Config config, string strData, string subid, bool isSub)
    {
        // Text that is not a JSON object, or has neither outbounds nor inbounds, returns 0.
        var node = JsonUtils.ParseJson(strData) as JsonObject;
        if (node is null || (node["outbounds"] is null && node["inbounds"] is null))
        {
            return 0;
        }
        // The JSON is saved under a GUID file name, and the profile's Address holds that file
        // name.
        var fileName = $"{Utils.GetGuid(false)}.json";
        await File.WriteAllTextAsync(Utils.GetConfigPath(fileName), strData);
        // A log.loglevel key marks the config as Xray; anything else is taken as sing-box.
        var coreType = node["log"]?["loglevel"] is not null ? ECoreType.Xray : ECoreType.sing_box;
        var profile = new ProfileItem
        {
            ConfigType = EConfigType.Custom,
            CoreType = coreType,
            Address = fileName,
            Remarks = node["remarks"]?.GetValue<string>() ?? $"custom-{DateTime.Now:yyyyMMddHHmmss}",
            Subid = subid,
            IsSub = isSub,
        };
        if (isSub && subid.IsNotEmpty())
        {
            await RemoveServersViaSubid(subid, isSub);
        }
        await AddServerCommon(config, profile, true);
        return 1;
    }

    public static async Task<int> RemoveServersViaSubid(string subid, bool isSub)
    {
        if (subid.IsNullOrEmpty())
        {
            return -1;
        }
        // A null list is treated as empty.
        var items = await AppManager.Instance.ProfileItems(subid) ?? [];
        // With isSub, only ProfileExItem rows of subscription-made servers are deleted. The SQL
        // below applies the same filter, so servers moved in by MoveToGroup (IsSub false) survive
        // a refresh.
        foreach (var item in items.Where(t => !isSub || t.IsSub))
        {
            await SQLiteHelper.Instance.ExecuteAsync("delete from ProfileExItem where IndexId = ?", item.IndexId);
        }
        await SQLiteHelper.Instance.ExecuteAsync(isSub ? "delete from ProfileItem where Subid = ? and IsSub = 1" : "delete from ProfileItem where Subid = ?", subid);
        return 0;
    }

    #endregion Batch add servers

    #region Sub & Group

    /// <summary>
    /// Adds a subscription, or updates it in place when its Id is already stored.
    /// </summary>
    public static async Task<int> AddSubItem(Config config, SubItem subItem)
    {
        // An already stored Id is replaced as given, with no Id or Sort filled in.
        var item = await AppManager.Instance.GetSubItem(subItem.Id);
        if (item is not null)
        {
            await SQLiteHelper.Instance.ReplaceAsync(subItem);
            return 0;
        }
        if (subItem.Id.IsNullOrEmpty())
        {
            subItem.Id = Utils.GetGuid(false);
        }
        // Sort becomes the highest stored Sort plus 1. For example, stored sorts 1 and 3 give 4,
        // and no subscriptions give 1.
        if (subItem.Sort <= 0)
        {
            var maxSort = (await AppManager.Instance.SubItems())?.Select(t => t.Sort).DefaultIfEmpty(0).Max() ?? 0;
            subItem.Sort = maxSort + 1;
        }
        // Returns 0 when ReplaceAsync reports at least one row, otherwise -1.
        return await SQLiteHelper.Instance.ReplaceAsync(subItem) > 0 ? 0 : -1;
    }

    public static async Task<int> AddSubItem(Config config, string url)
    {
        // An unparsable URL returns -1.
        var uri = Utils.TryUri(url);
        if (uri is null)
        {
            return -1;
        }
        // The remarks query parameter names the subscription, falling back to the URL host when it
        // is empty.
        var queryVars = Utils.ParseQueryString(uri.Query);
        var subItem = new SubItem
        {
            Url = url,
            Remarks = queryVars["remarks"].NullIfEmpty() ?? uri.Host,
        };
        return await AddSubItem(config, subItem);
    }

    /// <summary>
    /// Deletes a subscription with its servers.
    /// </summary>
    public static async Task<int> DeleteSubItem(Config config, string id)
    {
        // An unknown id is not an error and returns 0.
        var item = await AppManager.Instance.GetSubItem(id);
        if (item is null)
        {
            return 0;
        }
        await SQLiteHelper.Instance.DeleteAsync(item);
        // isSub false removes every server with this subid, including ones moved in by hand.
        await RemoveServersViaSubid(id, false);
        return 0;
    }

    #endregion Sub & Group

    #region Routing

    public static async Task<RoutingItem?> GetDefaultRouting(Config config)
    {
        var items = await AppManager.Instance.RoutingItems() ?? [];
        // Tries the configured routing id first, then any active item, then the first item.
        // Returns null on an empty store.
        return items.FirstOrDefault(it => it.Id == config.RoutingBasicItem.RoutingIndexId)
               ?? items.FirstOrDefault(it => it.IsActive)
               ?? items.FirstOrDefault();
    }

    /// <summary>
    /// Makes the routing the active one; 0 when it is stored.
    /// </summary>
    public static async Task<int> SetDefaultRouting(Config config, RoutingItem routingItem)
    {
        // Only a stored routing can be made active.
        if (await AppManager.Instance.GetRoutingItem(routingItem.Id) is null)
        {
            return -1;
        }
        // All rows are cleared before one is set, so at most the rows with this Id remain active.
        await SQLiteHelper.Instance.ExecuteAsync("update RoutingItem set IsActive = 0");
        await SQLiteHelper.Instance.ExecuteAsync("update RoutingItem set IsActive = 1 where Id = ?", routingItem.Id);
        routingItem.IsActive = true;
        config.RoutingBasicItem.RoutingIndexId = routingItem.Id;
        await SaveConfig(config);
        return 0;
    }

    public static async Task<int> SaveRoutingItem(Config config, RoutingItem item)
    {
        if (item.Id.IsNullOrEmpty())
        {
            item.Id = Utils.GetGuid(false);
        }
        // RuleNum is the count of deserialised rules; a null or unparsable RuleSet gives 0.
        item.RuleNum = JsonUtils.Deserialize<List<RulesItem>>(item.RuleSet)?.Count ?? 0;
        await SQLiteHelper.Instance.ReplaceAsync(item);
        return 0;
    }

    /// <summary>
    /// Stores the built-in routing presets when the store has none, and activates the first.
    /// </summary>
    public static async Task<int> InitRouting(Config config, bool blImportAdvancedRules = false)
    {
        var items = await AppManager.Instance.RoutingItems() ?? [];
        // Presets are added on an empty store or on request. Presets whose Remarks already exist
        // are skipped, so a repeat import adds no duplicates.
        if (blImportAdvancedRules || items.Count == 0)
        {
            // Sort numbers continue after the existing count. For example, two stored routings
            // give the new presets 3, 4 and 5.
            var sort = items.Count;
            foreach (var preset in BuiltinRoutings())
            {
                if (items.Any(t => t.Remarks == preset.Remarks))
                {
                    continue;
                }
                preset.Sort = ++sort;
                await SaveRoutingItem(config, preset);
            }
        }
        // Activates the routing GetDefaultRouting picks when it is not already marked active.
        if (await GetDefaultRouting(config) is { } active && !active.IsActive)
        {
            await SetDefaultRouting(config, active);
        }
        return 0;
    }

    private static List<RoutingItem> BuiltinRoutings()
    {
        // Each Rule call gets a fresh GUID.
        static RulesItem Rule(string outbound, List<string>? domain = null, List<string>? ip = null, string? port = null)
            => new() { Id = Utils.GetGuid(false), OutboundTag = outbound, Domain = domain, Ip = ip, Port = port, Enabled = true };

        // The block and lan rules are shared by several presets, so the same rule ids are
        // serialised into more than one RuleSet.
        var block = Rule(Global.BlockTag, domain: ["geosite:category-ads-all"]);
        var lan = Rule(Global.DirectTag, ip: ["geoip:private"]);
        RoutingItem Item(string remarks, params RulesItem[] rules) => new()
        {
            Remarks = remarks,
            DomainStrategy = "IPIfNonMatch",
            RuleSet = JsonUtils.Serialize(rules.ToList(), false),
        };
        // Each preset ends with a rule for ports 0-65535, which matches any port and sends
        // whatever the earlier rules leave to the proxy.
        return
        [
            Item("V4-Iran direct (Dalbedex)", block, lan,
                Rule(Global.DirectTag, domain: ["regexp:.*\\.ir$", "geosite:category-ir"]),
                Rule(Global.DirectTag, ip: ["geoip:ir"]),
                Rule(Global.ProxyTag, port: "0-65535")),
            Item("V4-China direct (Whitelist)", block, lan,
                Rule(Global.DirectTag, domain: ["geosite:cn"]),
                Rule(Global.DirectTag, ip: ["geoip:cn"]),
                Rule(Global.ProxyTag, port: "0-65535")),
            Item("V4-All proxy (Global)", lan,
                Rule(Global.ProxyTag, port: "0-65535")),
        ];
    }

    #endregion Routing

    #region DNS

    /// <summary>
    /// Stores a DNS item per core when the store has none.
    /// </summary>
    public static async Task<int> InitBuiltinDNS(Config config)
    {
        var items = await AppManager.Instance.DNSItems() ?? [];
        // Adds a DNS item for Xray and for sing-box only when that core has none.
        foreach (var coreType in new[] { ECoreType.Xray, ECoreType.sing_box })
        {
            if (items.Any(t => t.CoreType == coreType))
            {
                continue;
            }
            await SaveDNSItems(config, new DNSItem { Remarks = coreType.ToString(), CoreType = coreType, UseSystemHosts = false });
        }
        return 0;
    }

    /// <summary>
    /// The config builders here merge no full-config template, so there is nothing to store.
    /// </summary>
    public static Task<int> InitBuiltinFullConfigTemplate(Config config) => Task.FromResult(0);

    /// <summary>
    /// A missing Id gets a new GUID before the row is inserted or replaced.
    /// </summary>
    public static async Task<int> SaveDNSItems(Config config, DNSItem item)
    {
        if (item.Id.IsNullOrEmpty())
        {
            item.Id = Utils.GetGuid(false);
        }
        await SQLiteHelper.Instance.ReplaceAsync(item);
        return 0;
    }

    #endregion DNS
}
