/*
 * Importing and startup share `_config`, `_connected` and `_delays` through two entry points.
 * `ImportUrlAsync` stages profiles, makes the first one the default so the state refresh shows
 * them, then re-selects by measured delay. When a tunnel was up, it reloads the core and accepts
 * the switch only after the probe. `Init` stores the routing presets, derives the location choice
 * and the connected flag from saved settings, then starts the background startup tasks.
 */
using System.Net.Http;
using System.Text.Json;
using ReactiveUI.SourceGenerators;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Models.Configs;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services;
using Timer = System.Timers.Timer;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    /// <summary>Imports a subscription URL, selects its fastest profile and, when a connection
    /// was active, reloads the core and verifies the replacement tunnel. If anything fails, the
    /// previously selected profile is restored.</summary>
    public async Task<bool> ImportUrlAsync(string url, bool fromLogin = false)
    {
        // This return comes before `SetBusy(true)` and the `try`, so a call made during an import
        // is rejected and leaves the busy flag alone.
        if (_busy)
        {
            return false;
        }
        SetBusy(true);
        OnUi(() => FirstRunStatus = Loc.Importing, nameof(ImportUrlAsync), 1483);
        try
        {
            // These values are captured before staging changes `_config.IndexId`, because the
            // catch block needs them to restore the earlier profile.
            var previousIndex = _config.IndexId;
            var wasConnected = _connected;
            try
            {
                // Only login-triggered imports pass the empty-subscription retry schedule; other
                // callers pass an empty list.
                var retries = fromLogin ? GalvimexLogin.EmptySubscriptionRetries : [];
                var profiles = await GalvimexTargetImport.StageAsync(
                    _config, url, _connected, retries, wait => Task.Delay(wait), false);
                if (profiles.Count == 0)
                {
                    NoticeManager.Instance.Enqueue(Loc.ImportNoServers);
                    OnUi(() => FirstRunStatus = Loc.ImportNoServers, nameof(ImportUrlAsync), 1497);
                    return false;
                }
                await ConfigHandler.SetDefaultServerIndex(_config, profiles[0].IndexId);
                OnUi(() =>
                {
                    SubscriptionInput = string.Empty;
                    FirstRunStatus = string.Empty;
                }, nameof(ImportUrlAsync), 1502);
                await RefreshStateAsync();
                OnUi(() => StatusText = Loc.FindingBestServer, nameof(ImportUrlAsync), 1512);
                await TestAllAsync();
                // A missing or non-positive delay sorts as `long.MaxValue`. For example, delays
                // A:-1, B:120, C:80 pick C. Because `OrderBy` is stable, `profiles[0]` is kept
                // when no profile responded.
                var best = profiles
                    .OrderBy(p => _delays.TryGetValue(p.IndexId, out var delay) && delay > 0 ? delay : long.MaxValue)
                    .First();
                await ConfigHandler.SetDefaultServerIndex(_config, best.IndexId);
                // The import still succeeds in this case; only a warning is shown.
                if (!_delays.Values.Any(v => v > 0))
                {
                    OnUi(() => SubStatusText = Loc.NoServerResponds, nameof(ImportUrlAsync), 1518);
                }
                if (wasConnected)
                {
                    await _main.Reload();
                    await Task.Delay(500);
                    var core = CoreManager.Instance;
                    // The core run for `best` is captured before the probe. The second group of
                    // checks confirms that the connection, the selected profile and that same run
                    // still hold after it, and any mismatch throws into the restore path.
                    var runFor = core.GalvimexCoreRunFor(best.IndexId);
                    if (!(_connected && _config.IndexId == best.IndexId && runFor is not null)
                        || !await ProbeTunnelAsync()
                        || !_connected || _config.IndexId != best.IndexId
                        || !core.GalvimexCoreRunMatches(best.IndexId, runFor.Value))
                    {
                        throw new InvalidOperationException("Replacement tunnel unavailable");
                    }
                }
                // This call is not awaited, so the import reports success without waiting for the
                // account refresh.
                RefreshAccountAsync(false, false);
                return true;
            }
            catch (Exception ex)
            {
                // Return to the profile that was active before the import.
                if (wasConnected && previousIndex.IsNotEmpty()
                    && await AppManager.Instance.GetProfileItem(previousIndex) != null)
                {
                    // The earlier profile is restored only if a tunnel was active and that profile
                    // still exists.
                    await ConfigHandler.SetDefaultServerIndex(_config, previousIndex);
                    await _main.Reload();
                }
                Logging.SaveLog("GalvimexHome: import failed (" + ex.GetType().Name + ")");
                NoticeManager.Instance.Enqueue(Loc.ImportFailed);
                OnUi(() => FirstRunStatus = Loc.ImportFailed, nameof(ImportUrlAsync), 1545);
                return false;
            }
        }
        finally
        {
            // This block runs on every exit after busy was set, including the early `return false`
            // paths.
            SetBusy(false);
            await RefreshStateAsync();
        }
    }

    private async Task Init()
    {
        try
        {
            _choice = GalvimexLocations.LoadChoice();
            // An empty saved choice means automatic location selection.
            var auto = _choice == string.Empty;
            OnUi(() =>
            {
                IsAutoChoice = auto;
            }, nameof(Init), 505);
            try
            {
                // A failure here is logged and startup continues.
                await GalvimexSubscriptionRefresh.UpgradeExistingAsync(_config);
            }
            catch (Exception ex)
            {
                Logging.SaveLog("GalvimexHome: subscription refresh setup failed (" + ex.GetType().Name + ")");
            }
            var hasProfiles = await HasProfilesAsync();
            await GalvimexSecurity.ApplyHardenedDefaults(_config, !hasProfiles);
            await EnsureRoutingPresetsAsync();
            // The connection state is inferred from the saved settings (a forced system proxy or
            // TUN), and only when profiles exist. `_connectedAt` is therefore the load time, not
            // the real start time.
            _connected = hasProfiles && (_config.SystemProxyItem?.SysProxyType == ESysProxyType.ForcedChange
                || _config.TunModeItem?.EnableTun == true);
            if (_connected)
            {
                _connectedAt = DateTime.Now;
            }
            await RefreshStateAsync();
            if (GalvimexHandoverStore.Load() != null)
            {
                OnUi(() => TrialBindStatus = Loc.LoginWaiting, nameof(Init), 532);
            }
            // `TunStartupAsync` is not awaited, and the crash prompt runs on a continuation 2.5 s
            // later, so `Init` finishes first.
            TunStartupAsync();
            _ = Task.Delay(2500).ContinueWith(_ => AskAboutCrashAsync());
        }
        catch (Exception ex)
        {
            // Any other startup failure is logged here, so `Init` never throws.
            Logging.SaveLog(_tag, ex);
        }
    }

    /// <summary>
    /// Stores the three routings SetRoutingAsync switches between, each only when missing:
    /// everything through the proxy; Russian sites and addresses direct; only the blocked lists
    /// through the proxy. Private addresses stay direct in all three.
    /// </summary>
    private async Task EnsureRoutingPresetsAsync()
    {
        RulesItem Rule(string outbound, List<string>? domain = null, List<string>? ip = null, string? port = null)
            => new() { Id = Utils.GetGuid(false), OutboundTag = outbound, Domain = domain, Ip = ip, Port = port };
        var items = await AppManager.Instance.RoutingItems() ?? [];
        var sort = items.Count;
        foreach (var (remarks, rules) in new (string, List<RulesItem>)[]
        {
            ("RUv1-Всё", [Rule(Global.DirectTag, ip: ["geoip:private"]), Rule(Global.ProxyTag, port: "0-65535")]),
            ("RUv1-Всё, кроме РФ", [Rule(Global.DirectTag, ip: ["geoip:private"]), Rule(Global.DirectTag, domain: ["geosite:category-ru"]),
                Rule(Global.DirectTag, ip: ["geoip:ru"]), Rule(Global.ProxyTag, port: "0-65535")]),
            ("RUv1-Заблокированное", [Rule(Global.DirectTag, ip: ["geoip:private"]), Rule(Global.ProxyTag, domain: ["geosite:ru-blocked"]),
                Rule(Global.ProxyTag, ip: ["geoip:ru-blocked"]), Rule(Global.DirectTag, port: "0-65535")]),
        })
        {
            if (items.All(r => r.Remarks != remarks))
            {
                await ConfigHandler.SaveRoutingItem(_config, new RoutingItem
                {
                    Remarks = remarks, DomainStrategy = "IPIfNonMatch", Sort = ++sort, RuleSet = JsonUtils.Serialize(rules, false),
                });
            }
        }
    }
}
