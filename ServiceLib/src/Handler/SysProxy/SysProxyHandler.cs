using Microsoft.Win32;
using static ServiceLib.Handler.SysProxy.ProxySettingWindows;

namespace ServiceLib.Handler.SysProxy;

/// <summary>
/// Points the system proxy at the local port, or clears it.
/// </summary>
public static partial class SysProxyHandler
{
    private const string _defaultBypass = "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*";
    private const string _internetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>
    /// Applies the configured mode (cleared when forceDisable): Windows through WinINet on the
    /// LAN settings and every dial-up connection, Linux desktops through gsettings. Unchanged
    /// leaves the system alone. True when the system now has the mode asked for.
    /// </summary>
    public static async Task<bool> UpdateSysProxy(Config config, bool forceDisable)
    {
        var type = forceDisable ? ESysProxyType.ForcedClear : config.SystemProxyItem.SysProxyType;
        if (type is ESysProxyType.Unchanged or ESysProxyType.Pac)
        {
            return type == ESysProxyType.Unchanged;
        }
        var port = (config.Inbound.FirstOrDefault()?.LocalPort ?? 10808) + (int)EInboundProtocol.socks;
        try
        {
            if (Utils.IsWindows())
            {
                var (server, bypass) = GetWindowsProxyString(config, port);
                var set = type == ESysProxyType.ForcedChange;
                var ok = true;
                foreach (var connection in EnumerateRasEntries().Prepend(null))
                {
                    ok &= set
                        ? SetProxy(connection, PerConnFlags.PROXY_TYPE_DIRECT | PerConnFlags.PROXY_TYPE_PROXY, server, bypass, null)
                        : SetProxy(connection, PerConnFlags.PROXY_TYPE_DIRECT, null, null, null);
                }
                return ok;
            }
            if (Utils.IsLinux())
            {
                return await SetGnomeProxy(type == ESysProxyType.ForcedChange, port, config);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("SysProxyHandler", ex);
        }
        return false;
    }

    /// <summary>
    /// The LAN proxy as the system has it: enabled (0/1), server, bypass list and auto-config URL.
    /// </summary>
    public static (int Enabled, string Server, string Bypass, string AutoConfigUrl) GetWindowsProxyState()
    {
        if (!Utils.IsWindows())
        {
            return (0, string.Empty, string.Empty, string.Empty);
        }
        using var key = Registry.CurrentUser.OpenSubKey(_internetSettings);
        return (key?.GetValue("ProxyEnable") is int enabled ? enabled : 0,
            key?.GetValue("ProxyServer")?.ToString() ?? string.Empty,
            key?.GetValue("ProxyOverride")?.ToString() ?? string.Empty,
            key?.GetValue("AutoConfigURL")?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// The proxy server text for the local port and the bypass list: the user's exceptions, or
    /// the private ranges, plus &lt;local&gt; when local names go direct.
    /// </summary>
    public static (string Server, string Bypass) GetWindowsProxyString(Config config, int port)
    {
        var item = config.SystemProxyItem;
        var bypass = item.SystemProxyExceptions.NullIfEmpty() ?? _defaultBypass;
        if (item.NotProxyLocalAddress && !bypass.Contains("<local>", StringComparison.OrdinalIgnoreCase))
        {
            bypass += ";<local>";
        }
        return ($"{Global.Loopback}:{port}", bypass);
    }

    private static async Task<bool> SetGnomeProxy(bool set, int port, Config config)
    {
        var exe = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, "gsettings")).FirstOrDefault(File.Exists);
        if (exe is null)
        {
            return false;
        }
        List<string> commands = set
            ? [
                "set org.gnome.system.proxy mode manual",
                $"set org.gnome.system.proxy.socks host {Global.Loopback}", $"set org.gnome.system.proxy.socks port {port}",
                $"set org.gnome.system.proxy.http host {Global.Loopback}", $"set org.gnome.system.proxy.http port {port}",
                $"set org.gnome.system.proxy.https host {Global.Loopback}", $"set org.gnome.system.proxy.https port {port}",
                $"set org.gnome.system.proxy ignore-hosts \"[{string.Join(", ", GetWindowsProxyString(config, port).Bypass.Split(';').Where(t => t != "<local>").Select(t => $"'{t}'"))}]\"",
            ]
            : ["set org.gnome.system.proxy mode none"];
        foreach (var args in commands)
        {
            if (await Utils.GetCliWrapOutput(exe, args) is null)
            {
                return false;
            }
        }
        return true;
    }
}
