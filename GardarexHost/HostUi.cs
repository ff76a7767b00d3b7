// The window's side of the control service, as small as a console host can make it: one request
// at a time (as on a UI thread), the switches of the status bar, and lines on the console.
using ServiceLib;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Data;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;

namespace GardarexHost;

public sealed class HostControlUi(Config config, StatusBarViewModel status, TextWriter log) : IV2pnControlUi, IV2pnConnectionUi
{
    private readonly SemaphoreSlim _thread = new(1, 1);

    public async Task<T> InvokeAsync<T>(Func<Task<T>> work)
    {
        await _thread.WaitAsync();
        try
        {
            return await work();
        }
        finally
        {
            _thread.Release();
        }
    }

    public GardarexConnectionSnapshot Snapshot() => new(
        config.IndexId.IsNotEmpty(),
        status.EnableTun,
        (ESysProxyType)status.SystemProxySelected,
        GardarexCoreWatch.State,
        GardarexCoreWatch.Failure,
        false,
        status.CurrentAvailability.State);

    /// <summary>The country a remark starts with: a flag, or two letters before a space or dash.</summary>
    public string CountryOf(ProfileItem profile)
    {
        var runes = profile.Remarks.EnumerateRunes().Take(2).ToList();
        if (runes.Count == 2 && runes.All(r => r.Value is >= 0x1F1E6 and <= 0x1F1FF))
        {
            return string.Concat(runes.Select(r => (char)('A' + r.Value - 0x1F1E6)));
        }
        var text = profile.Remarks.Trim();
        return text.Length >= 3 && char.IsAsciiLetter(text[0]) && char.IsAsciiLetter(text[1]) && text[2] is ' ' or '-' ? text[..2] : string.Empty;
    }

    /// <summary>The fastest by the last measured delays.</summary>
    public async Task<string?> FastestAsync(List<string> ids)
        => (await ProfileExManager.Instance.GetProfileExs()).Where(e => ids.Contains(e.IndexId) && e.Delay > 0)
            .OrderBy(e => e.Delay).FirstOrDefault()?.IndexId;

    public async Task SelectServerAsync(string id)
    {
        config.IndexId = id;
        await ConfigTextHandler.SaveConfig();
        status.ReloadRequested.Publish();
    }

    /// <summary>The preset as a routing of its own, then made the active one.</summary>
    public async Task<bool> SelectPresetAsync(EV2pnPreset preset)
    {
        var id = GardarexControlData.RouteId(preset);
        var item = await ConfigDbQuery.GetRoutingItem(id) ?? new RoutingItem { Id = id, Remarks = GardarexControlData.RouteName(id), Enabled = true };
        item.RuleSet = JsonUtils.Serialize(GardarexPresetRules.Rules(preset, false), false);
        await ConfigDbHandler.SaveRoutingItem(item);
        await ActivateRouteAsync(id);
        return true;
    }

    public async Task ActivateRouteAsync(string routingId)
    {
        status.SelectedRouting = await ConfigDbQuery.GetRoutingItem(routingId) ?? new RoutingItem { Id = routingId };
        config.RoutingBasicItem.RoutingIndexId = routingId;
        status.ReloadRequested.Publish();
    }

    public void AskForTunRights(bool fromConnect) => log.WriteLine("VPN mode needs administrator rights: start the host as administrator (root) to allow it.");

    public void ShowWindow() => log.WriteLine("(the example host has no window)");

    public void Announce(EV2pnControlNotice notice, string source, string? detail) => log.WriteLine($"{source}: {notice}{(detail is null ? string.Empty : " - " + detail)}");

    public void NoServerChosen() => log.WriteLine("No server is chosen.");

    public Task<bool> EnsureTunAllowedAsync(bool synchronous) => Task.FromResult(status.AllowEnableTun());

    public void Disconnecting() => log.WriteLine("Disconnecting.");
}
