/*
 * Lists usable network interfaces as choices for binding outbound traffic, and turns a saved
 * choice into the value a routing config expects. VeloInterface calls Choices to get the list when
 * the caller passes none. NetworkTransitionGate shares a revision counter between MarkChanged
 * callers and WaitForStableAsync, which keeps repeating its wait until no change has been recorded
 * during it.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace ServiceLib.Services;

public static class NetworkInterfaceBinding
{
    public static List<NetworkInterfaceChoice> Choices(string? saved = null)
    {
        // The empty-name entry with index 0 stands for automatic selection and is always first in
        // the result.
        var list = new List<NetworkInterfaceChoice> { new(string.Empty, ResUI.TbSettingsBindInterfaceAuto, 0) };
        try
        {
            var internet = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    && n.OperationalStatus == OperationalStatus.Up)
                .ToList();
            var actual = new List<(NetworkInterfaceChoice Choice, bool HasGateway)>();
            foreach (var network in internet)
            {
                try
                {
                    var properties = network.GetIPProperties();
                    // Interfaces whose only addresses are loopback addresses are skipped.
                    if (!properties.UnicastAddresses.Any(a => !IPAddress.IsLoopback(a.Address)))
                    {
                        continue;
                    }
                    // The IPv4 index is used first. The IPv6 index is used only when the IPv4
                    // index is not positive, and an interface with neither is dropped.
                    var index = network.Supports(NetworkInterfaceComponent.IPv4)
                        ? properties.GetIPv4Properties()?.Index ?? 0
                        : 0;
                    if (index <= 0 && network.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        index = properties.GetIPv6Properties()?.Index ?? 0;
                    }
                    if (index <= 0)
                    {
                        continue;
                    }
                    actual.Add((new(network.Name, network.Name, index), properties.GatewayAddresses.Count > 0));
                }
                catch (NetworkInformationException)
                {
                }
            }
            // Interfaces with a gateway sort first, then by name ignoring case. DistinctBy keeps
            // the first entry per index, so a gateway interface wins over another entry that
            // shares its index.
            list.AddRange(actual.OrderByDescending(n => n.HasGateway).ThenBy(n => n.Choice.Name, StringComparer.OrdinalIgnoreCase)
                .DistinctBy(n => n.Choice.Index).Select(n => n.Choice));
        }
        catch (NetworkInformationException ex)
        {
            Logging.SaveLog("Enumerating network interfaces", ex);
        }
        // A saved name that no current interface matches is added with index 0 and an
        // "unavailable" label, so the selection still appears.
        if (!string.IsNullOrWhiteSpace(saved) && saved != "auto" && !list.Any(n => n.Name == saved))
        {
            list.Add(new(saved, string.Format(ResUI.TbSettingsBindInterfaceUnavailable, saved), 0));
        }
        return list;
    }

    public static string VeloInterface(string? name, bool windows, IEnumerable<NetworkInterfaceChoice>? interfaces = null)
    {
        name = name?.Trim();
        if (string.IsNullOrEmpty(name) || name == "auto")
        {
            return "auto";
        }
        _ = CoreConfig.VeloRoutingConfig.Quote(name);
        if (!windows)
        {
            return name;
        }
        // On Windows a positive number is taken as the index itself; for example, "012" becomes
        // "12".
        if (uint.TryParse(name, out var index) && index > 0)
        {
            return index.ToString();
        }
        var choice = (interfaces ?? Choices()).FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        // An unavailable entry carries index 0, so it falls through to the exception.
        if (choice?.Index > 0)
        {
            return choice.Index.ToString();
        }
        throw new FormatException($"找不到绑定的出口网卡“{name}”，请在设置中重新选择网卡。");
    }
}

public sealed class NetworkTransitionGate
{
    private readonly Func<TimeSpan, Task> _delay;
    private long _revision;

    public NetworkTransitionGate(Func<TimeSpan, Task>? delay = null)
    {
        // The delay can be injected; the default is Task.Delay.
        _delay = delay ?? (duration => Task.Delay(duration));
    }

    public void MarkChanged()
    {
        Interlocked.Increment(ref _revision);
    }

    /// <summary>
    /// The revision is read after the first idle wait. If MarkChanged runs during the two-second
    /// pause or the second idle wait, the whole sequence repeats.
    /// </summary>
    public async Task WaitForStableAsync(Func<Task> waitForIdle)
    {
        long revision;
        do
        {
            await waitForIdle();
            revision = Interlocked.Read(ref _revision);
            await _delay(TimeSpan.FromSeconds(2));
            await waitForIdle();
        }
        while (revision != Interlocked.Read(ref _revision));
    }
}
