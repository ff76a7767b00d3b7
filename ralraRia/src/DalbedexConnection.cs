using System.Net.NetworkInformation;
using System.Windows;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.ViewModels;

namespace ralraRia.Views;

/// <summary>
/// Where Dalbedex connects traffic: either the system proxy becomes the local
/// proxy, or TUN is enabled so every app is captured without a proxy-aware app.
/// Listeners react to connection changes through the Changed event.
/// </summary>
public static class DalbedexConnection
{
    public const string ModeProxy = "Proxy";
    public const string ModeTun = "Tun";

    private static Config _config => AppManager.Instance.Config;

    /// <summary>
    /// Raised on connect, disconnect, or mode change.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Any stored value other than "Tun", including null, is treated as proxy mode.
    /// </summary>
    public static string Mode =>
        _config.UiItem.DalbedexMode == ModeTun ? ModeTun : ModeProxy;

    /// <summary>
    /// System proxy carries our proxy, or TUN is active.
    /// </summary>
    public static bool IsConnected
    {
        get
        {
            var type = _config.SystemProxyItem.SysProxyType;
            // Only ForcedChange and Pac mean the system proxy points at us; other proxy types
            // count as disconnected unless TUN is on.
            var systemProxy = type == ESysProxyType.ForcedChange || type == ESysProxyType.Pac;
            return systemProxy || StatusBarViewModel.Instance.EnableTun;
        }
    }

    /// <summary>
    /// Switch the connection target and connect through it.
    /// </summary>
    public static async Task ConnectAsync()
    {
        var mode = Mode;
        // TUN is turned off first when leaving TUN mode, so proxy mode never runs with TUN still
        // capturing traffic.
        if (mode != ModeTun && StatusBarViewModel.Instance.EnableTun)
        {
            StatusBarViewModel.Instance.EnableTun = false;
        }

        // In TUN mode the system proxy is forcibly cleared, so the two routes are never active
        // together.
        await SetSystemProxyAsync(mode == ModeProxy ? ESysProxyType.ForcedChange : ESysProxyType.ForcedClear);

        if (mode == ModeTun && !StatusBarViewModel.Instance.EnableTun)
        {
            StatusBarViewModel.Instance.EnableTun = true;
            // Started without awaiting so ConnectAsync returns at once; the watcher stops TUN
            // later if no adapter shows up.
            _ = WatchTunAsync();
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// If no TUN interface appears, stop TUN instead of pretending it is running.
    /// </summary>
    private static async Task WatchTunAsync()
    {
        // Polls once a second for up to 25 seconds; it stops early if TUN is switched off
        // elsewhere or "xray_tun" comes up.
        for (var i = 0; i < 25; i++)
        {
            await Task.Delay(1000);
            if (!StatusBarViewModel.Instance.EnableTun)
            {
                return;
            }

            if (NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == "xray_tun" && n.OperationalStatus == OperationalStatus.Up))
            {
                return;
            }
        }

        // Disconnect runs on the UI dispatcher because it changes view-model state and raises
        // Changed; Unwrap makes the await cover the async lambda too.
        await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await DisconnectAsync();
            NoticeManager.Instance.Enqueue("TUN could not start: Windows did not create the TUN adapter (wintun). Restart Windows or use System proxy.");
        }).Task.Unwrap();
    }

    /// <summary>
    /// Drop the system proxy and stop TUN.
    /// </summary>
    public static async Task DisconnectAsync()
    {
        if (StatusBarViewModel.Instance.EnableTun)
        {
            StatusBarViewModel.Instance.EnableTun = false;
        }

        await SetSystemProxyAsync(ESysProxyType.ForcedClear);
        Changed?.Invoke();
    }

    /// <summary>
    /// Remember the target and move the live connection to it.
    /// </summary>
    public static async Task SetModeAsync(string mode)
    {
        // The mode is saved even while disconnected, so the next ConnectAsync uses it.
        _config.UiItem.DalbedexMode = mode;
        await ConfigHandler.SaveConfig(_config);

        // A live connection is reconnected through the new mode; otherwise listeners are only told
        // the mode changed.
        if (IsConnected)
        {
            await ConnectAsync();
        }
        else
        {
            Changed?.Invoke();
        }
    }

    private static async Task SetSystemProxyAsync(ESysProxyType type)
    {
        // The config is updated before the status bar applies the change, then saved again
        // afterward.
        _config.SystemProxyItem.SysProxyType = type;
        await StatusBarViewModel.Instance.ChangeSystemProxyAsync(type, true);
        await ConfigHandler.SaveConfig(_config);
    }
}
