/*
 * Switches the visible page and loads settings, routing and account data. NavigateAsync sets
 * exactly one Show flag synchronously, then starts that page's loader on a pool thread without
 * awaiting it. It therefore returns completed at once, and loader errors are only logged.
 * LoadSettingsAsync maps the default routing's remark onto the three route flags. SetRoutingAsync
 * selects a routing item by its remark and reloads the settings afterwards.
 */
using System.Diagnostics;
using System.Linq;

namespace ServiceLib.ViewModels;

partial class GalvimexHomeViewModel
{
    private Task NavigateAsync(string page)
    {
        GalvimexPerf.Mark($"nav:{page}");
        if (GalvimexTestHooks.IsTestInstance)
        {
            // Test instances log the page together with up to six calling method names.
            var stack = string.Join(" < ", new StackTrace(1, false).GetFrames().Take(6).Select(f => f.GetMethod()?.Name ?? "?"));
            Logging.SaveLog($"TER nav: {page} ({stack})");
        }
        // Flip the frame immediately: it is a cheap property change.
        ShowHome = page == "home";
        ShowPicker = page == "servers";
        ShowSettings = page == "settings";
        ShowStats = page == "stats";
        ShowRouting = page == "routing";
        ShowSupport = page == "support";
        ShowAccount = page == "account";
        ShowCheck = page == "check";
        // The page's data and its images load on a worker, after the frame has flipped.
        Func<Task>? load = page switch
        {
            "servers" => OpenPickerAsync,
            "settings" or "routing" => LoadSettingsAsync,
            "stats" => async () => { TickSession(); await RefreshStateAsync(); },
            "home" => async () => { TickSession(); await RefreshStateAsync(); },
            "account" => AccountOnOpenAsync,
            "support" => () => SupportOnOpenAsync(false),
            "check" => RunCheckAsync,
            _ => null
        };
        if (load is not null)
        {
            // Nothing awaits this task, so exceptions are caught and logged here.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var perf = GalvimexPerf.Measure($"load:{page}");
                    await load();
                }
                catch (Exception ex)
                {
                    Logging.SaveLog(_tag, ex);
                }
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>Current settings and routing for the Settings and Routing screens.</summary>
    private async Task LoadSettingsAsync()
    {
        var routing = await ConfigHandler.GetDefaultRouting(_config);
        var name = routing?.Remarks ?? string.Empty;
        var killSwitch = GalvimexSettings.KillSwitch;
        var allTraffic = GalvimexSettings.AllTraffic;
        OnUi(() =>
        {
            // _settingsLoading is raised while the flags are assigned, so SetAutoRunAsync ignores
            // these assignments instead of saving them.
            _settingsLoading = true;
            AutoRun = _config.GuiItem.AutoRun;
            AllTraffic = allTraffic;
            KillSwitch = killSwitch;
            // An empty remark, including the case with no default routing, counts as the except-RU
            // mode. The modes are matched by remark suffix.
            RouteExceptRu = name.EndsWith("Всё, кроме РФ", StringComparison.Ordinal) || name.Length == 0;
            RouteBlockedOnly = name.EndsWith("Заблокированное", StringComparison.Ordinal);
            RouteAll = name.EndsWith("-Всё", StringComparison.Ordinal);
            _settingsLoading = false;
        });
    }

    private async Task SetAutoRunAsync(bool on)
    {
        // Returns early while loading or when the value is unchanged, so the config is saved and
        // the startup task updated only on a real change.
        if (_settingsLoading || _config.GuiItem.AutoRun == on)
        {
            return;
        }
        _config.GuiItem.AutoRun = on;
        await ConfigHandler.SaveConfig(_config);
        await AutoStartupHandler.UpdateTask(_config);
    }

    /// <summary>Switch between the three routing modes from the menu.</summary>
    private async Task SetRoutingAsync(string mode)
    {
        var suffix = mode switch
        {
            "blocked" => "Заблокированное",
            "all" => "Всё",
            _ => "Всё, кроме РФ"
        };
        var list = await AppManager.Instance.RoutingItems() ?? new List<RoutingItem>();
        // The item is found by the exact remark RUv1- plus the suffix; an unknown mode falls back
        // to the default suffix.
        var item = list.FirstOrDefault(r => r.Remarks == $"RUv1-{suffix}");
        if (item is null)
        {
            NoticeManager.Instance.Enqueue(Loc.RoutingMissing);
            return;
        }
        OnUi(() => _main.StatusBarViewModel.SelectedRouting = item);
        // The handler applies the selection asynchronously; wait for it, then redraw.
        await Task.Delay(300);
        await LoadSettingsAsync();
    }

    private Task<SubItem?> CurrentSubAsync()
        => GalvimexAccount.CurrentSubscriptionAsync(_config);

    private async Task AccountOnOpenAsync()
    {
        Acct2LoadAsync(false);
        await RenderAccountAsync();
        var fetched = GalvimexAccount.LoadCache()?.LastFetchedAt;
        // The account is refetched when no fetch time is cached, when the last fetch in Unix
        // seconds is older than AccountStaleAfter, or while offline. Example: a fetch two hours
        // ago with a one-hour AccountStaleAfter triggers a refresh.
        var stale = fetched is null
            || DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(fetched.Value) > AccountStaleAfter;
        if (stale || _accountOffline)
        {
            await RefreshAccountAsync(false, false);
        }
    }
}
