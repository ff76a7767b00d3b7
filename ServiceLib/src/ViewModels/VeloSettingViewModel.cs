/*
 * Backs a settings form for the built-in core's DNS, split DNS, interface binding and core
 * preference. The constructor copies values from the shared AppManager config, filling defaults
 * when VeloDNSItem is absent. It also builds the interface list and derives a live system DNS
 * summary. SaveAsync validates the edits through the normalizers, writes them into the config and
 * persists it. If saving fails it restores the previous values; if it succeeds it asks the view to
 * close.
 */
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Resx;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class VeloSettingViewModel : MyReactiveObject
{
    private readonly string _debugConfigPath;

    [Reactive] public partial bool PreferVelo { get; set; }
    [Reactive] public partial string Servers { get; set; }
    [Reactive] public partial string BootstrapDNS { get; set; }
    [Reactive] public partial bool IncludeSystemDNS { get; set; }
    [Reactive] public partial NetworkInterfaceChoice SelectedBindInterface { get; set; }
    [Reactive] public partial bool SplitDnsEnabled { get; set; }
    [Reactive] public partial string DomesticServers { get; set; }
    [Reactive] public partial string ForeignServers { get; set; }
    [Reactive] public partial string CustomDnsRules { get; set; }
    public string AutoDnsRules { get; }
    [ObservableAsProperty] public partial string SystemDnsServers { get; }
    public List<NetworkInterfaceChoice> BindInterfaceChoices { get; }
    public ReactiveCommand<RxVoid, RxVoid> SaveCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> ResetDnsCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> QuickSplitDnsCmd { get; }

    public VeloSettingViewModel(Func<EViewAction, object?, Task<bool>> updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;

        PreferVelo = _config.CoreBasicItem.PreferVelo;
        // These default strings are repeated in ResetDnsCmd and QuickSplitDnsCmd, so a change must
        // be made in every place.
        Servers = _config.VeloDNSItem?.Servers ?? "tcp://119.29.29.29, 223.5.5.5, 119.29.29.29";
        BootstrapDNS = _config.VeloDNSItem?.BootstrapDNS ?? string.Empty;
        IncludeSystemDNS = _config.VeloDNSItem?.IncludeSystemDNS ?? true;
        SplitDnsEnabled = _config.VeloDNSItem?.SplitDnsEnabled ?? false;
        DomesticServers = _config.VeloDNSItem?.DomesticServers.NullIfEmpty() ?? "223.5.5.5, 119.29.29.29";
        ForeignServers = _config.VeloDNSItem?.ForeignServers.NullIfEmpty() ?? "https://dns.google/dns-query, https://1.1.1.1/dns-query";
        CustomDnsRules = _config.VeloDNSItem?.SplitDnsCustomRules ?? string.Empty;
        try
        {
            // A FormatException from the routing rules shows a fixed notice in place of the auto
            // rules, so the window still opens.
            AutoDnsRules = string.Join(Environment.NewLine, VeloSplitDns.AutoRules(_config));
        }
        catch (FormatException)
        {
            AutoDnsRules = "（路由规则格式有误，无法生成自动规则）";
        }

        var binding = _config.CoreBasicItem.BindInterface?.Trim() ?? string.Empty;
        BindInterfaceChoices = NetworkInterfaceBinding.Choices(binding);
        // A saved binding that matches no choice falls back to the first entry.
        SelectedBindInterface = BindInterfaceChoices.FirstOrDefault(n => n.Name == binding) ?? BindInterfaceChoices[0];
        // Recomputed whenever the selected interface or IncludeSystemDNS changes. It shows the
        // disabled notice, the servers found for that interface name, or the unavailable notice
        // when none are found.
        _systemDnsServersHelper = this.WhenAnyValue(
                x => x.SelectedBindInterface,
                x => x.IncludeSystemDNS,
                (iface, includeSystem) =>
                {
                    if (!includeSystem)
                    {
                        return ResUI.VeloSystemDnsDisabled;
                    }

                    return string.Join(", ", SystemDnsDiscovery.GetServers(iface?.Name))
                               .NullIfEmpty()
                           ?? ResUI.VeloSystemDnsUnavailable;
                })
            .ToProperty(this, x => x.SystemDnsServers);
        SaveCmd = ReactiveCommand.CreateFromTask(SaveAsync);
        // Resets only the main DNS fields; split DNS, custom rules and the binding are left as
        // edited.
        ResetDnsCmd = ReactiveCommand.Create(() =>
        {
            Servers = "tcp://119.29.29.29, 223.5.5.5, 119.29.29.29";
            BootstrapDNS = string.Empty;
            IncludeSystemDNS = true;
        });
        QuickSplitDnsCmd = ReactiveCommand.Create(() =>
        {
            SplitDnsEnabled = true;
            DomesticServers = "223.5.5.5, 119.29.29.29";
            ForeignServers = "https://dns.google/dns-query, https://1.1.1.1/dns-query";
        });
    }

    private async Task SaveAsync()
    {
        // A fresh VeloDNSItem replaces the stored one on save, so any of its fields not set here
        // take their defaults rather than the old values.
        var settings = new VeloDNSItem
        {
            Servers = Servers,
            BootstrapDNS = BootstrapDNS,
            IncludeSystemDNS = IncludeSystemDNS,
            SplitDnsEnabled = SplitDnsEnabled,
            DomesticServers = DomesticServers,
            ForeignServers = ForeignServers,
            SplitDnsCustomRules = CustomDnsRules ?? string.Empty
        };
        var bind = SelectedBindInterface?.Name ?? string.Empty;
        // The normalizers double as validation: any FormatException is shown and the save stops
        // before the config is touched. Normalized server lists are stored, while the rule and
        // interface results are discarded, so those are saved as entered.
        try
        {
            (settings.Servers, settings.BootstrapDNS) = VeloDnsSettings.Normalize(settings);
            (settings.DomesticServers, settings.ForeignServers) =
                VeloSplitDns.Normalize(DomesticServers, ForeignServers);
            _ = VeloSplitDns.NormalizeCustomRules(CustomDnsRules);
            _ = NetworkInterfaceBinding.VeloInterface(bind, Utils.IsWindows());
        }
        catch (FormatException ex)
        {
            NoticeManager.Instance.Enqueue(ex.Message);
            return;
        }

        // The old values are kept so a failed save can restore the shared in-memory config.
        var previousDns = _config.VeloDNSItem;
        var previousBinding = _config.CoreBasicItem.BindInterface;
        var previousPreference = _config.CoreBasicItem.PreferVelo;
        _config.VeloDNSItem = settings;
        _config.CoreBasicItem.BindInterface = bind;
        _config.CoreBasicItem.PreferVelo = PreferVelo;
        var result = await ConfigHandler.SaveConfig(_config);
        if (result != 0)
        {
            _config.VeloDNSItem = previousDns;
            _config.CoreBasicItem.BindInterface = previousBinding;
            _config.CoreBasicItem.PreferVelo = previousPreference;
            NoticeManager.Instance.Enqueue(ResUI.OperationFailed);
            return;
        }

        // The window closes only after a successful save.
        if (_updateView != null)
        {
            await _updateView(EViewAction.CloseWindow, null);
        }
    }
}
