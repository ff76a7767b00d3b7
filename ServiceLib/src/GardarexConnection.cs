/*
 * Static checks used before and while connecting: whether the client is switched off, whether a
 * loopback port is served, whether the macOS or Windows system proxy points only at the client's
 * own ports, and whether any server is stored; it also kills leftover core processes from the
 * app's bin directory. The proxy checks differ on failure: macOS answers ours, Windows answers not
 * ours, so a Windows proxy that cannot be read is left alone.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler.Data;
using ServiceLib.ViewModels;

namespace ServiceLib;

public static class GardarexConnection
{
    private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>
    /// Off means both switches are down: the tunnel is disabled and the system proxy is forcibly
    /// cleared; any other proxy type counts as on.
    /// </summary>
    public static bool IsOff(Config config)
        => !config.TunModeItem.EnableTun && config.SystemProxyItem.SysProxyType == ESysProxyType.ForcedClear;

    /// <summary>Whether something accepts connections on the given loopback port. A connection
    /// attempt that runs out of time counts as busy only when a holder of the port can be found.</summary>
    public static bool LocalPortBusy(int port)
    {
        if (port <= 0 || port > 65535)
        {
            return false;
        }

        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);
            using var tooLong = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
            // Blocks the calling thread for up to 200 ms; cancellation of the token surfaces as
            // OperationCanceledException.
            socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), tooLong.Token)
                .AsTask().GetAwaiter().GetResult();
            return true; // something accepted
        }
        catch (OperationCanceledException)
        {
            // No answer in time: busy only if some process is found holding the port.
            return GardarexPortOwner.Find(port) is not null;
        }
        catch
        {
            return false; // refused, or unreachable: nobody serves it
        }
    }

    /// <summary>Stops every known core process whose executable lies under the app's own bin
    /// directory, without touching cores started from anywhere else. Safe when nothing is running.</summary>
    public static void StopLeftoverCores()
    {
        // Only processes whose path starts with this root are killed; the ordinal prefix test is
        // case-sensitive.
        var binRoot = Utils.GetBinPath(string.Empty);
        if (binRoot.IsNullOrEmpty())
        {
            return;
        }

        foreach (var coreInfo in CoreInfoManager.Instance.GetCoreInfo())
        {
            foreach (var exe in coreInfo.CoreExes ?? [])
            {
                Process[] found;
                try
                {
                    // Looked up by the executable names listed for each known core; a lookup
                    // failure skips just that name.
                    found = Process.GetProcessesByName(exe);
                }
                catch (Exception ex)
                {
                    Logging.SaveLog("GardarexConnection", ex);
                    continue;
                }

                foreach (var process in found)
                {
                    try
                    {
                        // Reading MainModule can throw for processes this user may not inspect;
                        // that lands in the catch below and the process is left running.
                        var file = process.MainModule?.FileName;
                        if (file?.StartsWith(binRoot, StringComparison.Ordinal) == true)
                        {
                            Logging.SaveLog($"Gardarex: stopping a leftover core, {file} (pid {process.Id})");
                            process.Kill();
                            // Waits up to 3 s per process, so several leftovers can delay the
                            // caller by several seconds.
                            process.WaitForExit(3000);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.SaveLog($"Gardarex: a leftover {exe} (pid {process.Id}) could not be stopped: {ex.Message}");
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>Whether the macOS system proxy points only at our local port.
    /// Answers <c>true</c> when it cannot be inspected.</summary>
    [SupportedOSPlatform("macos")]
    public static async Task<bool> MacProxyIsOursAsync(int port)
    {
        try
        {
            var scutil = await Utils.GetCliWrapOutput("/usr/sbin/scutil", "--proxy");
            return MacProxyIsOurs(scutil, port);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GardarexConnection", ex);
            return true;
        }
    }

    /// <summary>
    /// Parses scutil --proxy output lines of the form 'HTTPEnable : 1' into a map, splitting at the
    /// first ' : ' and trimming both sides; a repeated key keeps its last value.
    /// </summary>
    public static bool MacProxyIsOurs(string scutilProxy, int port)
    {
        Dictionary<string, string> keys = new(StringComparer.Ordinal);
        foreach (var line in (scutilProxy ?? string.Empty).Split('\n'))
        {
            var colon = line.IndexOf(" : ", StringComparison.Ordinal);
            if (colon > 0)
            {
                keys[line[..colon].Trim()] = line[(colon + 3)..].Trim();
            }
        }

        foreach (var third in new[] { "HTTP", "HTTPS", "SOCKS" })
        {
            // Only enabled kinds are checked, so with none enabled the answer is true.
            if (keys.TryGetValue(third + "Enable", out var enabled) && enabled == "1")
            {
                keys.TryGetValue(third + "Proxy", out var host);
                keys.TryGetValue(third + "Port", out var onPort);
                if (host is not ("127.0.0.1" or "localhost" or "::1") || onPort != port.ToString())
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>True when the profile list holds at least one server.</summary>
    public static async Task<bool> HasAnyServerAsync()
    {
        // Counts rows of the profile table, so any stored profile counts, whatever its kind.
        var profiles = await SQLiteHelper.Instance.TableAsync<ProfileItem>().CountAsync();
        return profiles > 0;
    }

    [SupportedOSPlatform("windows")]
    public static bool WindowsProxyIsOurs(int socksPort, int pacPort)
    {
        try
        {
            // Reads the current user's Internet Settings key; a missing key is answered as ours.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath);
            if (key is null)
            {
                return true;
            }

            // ProxyEnable is read as a DWORD; any non-zero value counts as enabled, and a missing
            // or non-integer value counts as disabled.
            var enabled = key.GetValue("ProxyEnable") is int on && on != 0;
            var server = key.GetValue("ProxyServer") as string;
            var pac = key.GetValue("AutoConfigURL") as string;
            var ours = IsOurs(enabled, server, pac, socksPort, pacPort);
            // The extra check runs only when the settings point at us but the core is not alive
            // and something still answers on the SOCKS port.
            if (ours && !CoreManager.Instance.IsCoreAlive && LocalPortBusy(socksPort))
            {
                // The proxy points at our port, yet our core is not alive while the port is held:
                // it is ours only if the holder is a core from our own bin directory.
                var holder = GardarexPortOwner.Find(socksPort);
                // A holder outside the bin directory means another program now serves the port, so
                // the proxy is not claimed.
                if (holder is not null && holder.IsFrom(Utils.GetBinPath(string.Empty)))
                {
                    Logging.SaveLog($"Gardarex: port {socksPort} is held by Gardarex's own core {holder.Describe()}, " +
                                    "which is going down; the system proxy is Gardarex's");
                    return true;
                }

                Logging.SaveLog($"Gardarex: the system proxy points at port {socksPort}, which another program serves; left as is");
                return false;
            }

            return ours;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GardarexConnection", ex);
            return false; // cannot inspect: do not touch it
        }
    }

    public static bool IsOurs(bool enabled, string? server, string? pac, int socksPort, int pacPort)
    {
        // A disabled proxy passes whatever server string is left stored; an enabled one must name
        // the SOCKS port.
        if (enabled && !PointsAt(server, socksPort))
        {
            return false;
        }

        // a PAC address that points anywhere but our PAC port is not Gardarex's
        if (pac.IsNotEmpty() && !PointsAt(pac, pacPort))
        {
            return false;
        }

        return true;
    }

    // Whether the value names 127.0.0.1 or localhost with exactly this port - never a bare
    // substring, which would misread :10808 as :108080. An unknown port (0) matches nothing.
    private static bool PointsAt(string? value, int port) =>
        port > 0 && value.IsNotEmpty()
        && Regex.IsMatch(value!, $@"(?:{Regex.Escape("127.0.0.1")}|localhost):{port}(?!\d)", RegexOptions.IgnoreCase);
}
