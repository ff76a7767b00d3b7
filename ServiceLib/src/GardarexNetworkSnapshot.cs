/*
 * Produces sorted text descriptions of the adapters that are up, and reports how that list changed
 * since the previous call. Take builds the list through Describe, and Diff compares two lists as
 * sets of strings. Change links them by keeping the last list in shared static state under a lock.
 */
using System.Net;
using System.Net.NetworkInformation;
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// What the network configuration looks like right now, for the log.
/// </summary>
public static class GardarexNetworkSnapshot
{
    /// <summary>
    /// Holds the last list stored by Change. It is null until the first call, which makes Diff
    /// print the whole list instead of a delta.
    /// </summary>
    private static IReadOnlyList<string>? _last;

    /// <summary>
    /// The adapters that are up. Loopback is left out.
    /// </summary>
    public static IReadOnlyList<string> Take()
    {
        try
        {
            // Describe runs inside this try. The ordinal sort keeps the output stable between
            // calls.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(Describe)
                .OrderBy(text => text, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GardarexNetworkSnapshot), ex);
            // After a failure the empty list is stored by Change, so the next change reports every
            // earlier adapter as no longer up.
            return [];
        }
    }

    private static string Describe(NetworkInterface adapter)
    {
        var gateway = false;
        try
        {
            gateway = adapter.GetIPProperties().GatewayAddresses
                .Any(g => g.Address is { } ip && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any));
        }
        catch
        {
            // The adapter merged or went away between the two calls.
        }

        // Diff compares the whole string. If only an adapter's gateway state changes, it appears
        // once as no longer up and once as now up.
        return $"{adapter.Name} ({adapter.NetworkInterfaceType}, {(gateway ? "gateway" : "no gateway")})";
    }

    /// <summary>
    /// How the configuration changed between two snapshots.
    /// </summary>
    public static string Diff(IReadOnlyList<string>? before, IReadOnlyList<string> after)
    {
        if (before == null)
        {
            return after.Count == 0 ? "adapters up: none" : "adapters up: " + string.Join("; ", after);
        }

        // Except returns distinct items, so two adapters with identical descriptions count as one.
        var added = after.Except(before, StringComparer.Ordinal).ToList();
        var removed = before.Except(after, StringComparer.Ordinal).ToList();
        if (added.Count == 0 && removed.Count == 0)
        {
            return "the adapters up are the same as before";
        }

        var parts = new List<string>();
        if (added.Count > 0)
        {
            parts.Add("now up: " + string.Join("; ", added));
        }

        if (removed.Count > 0)
        {
            parts.Add("no longer up: " + string.Join("; ", removed));
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Delta against the last snapshot, taken under one lock so back to
    /// back callbacks do not interleave.
    /// </summary>
    public static string Change()
    {
        // Take runs before the lock is entered. Only reading, diffing and replacing _last happen
        // as one step.
        var now = Take();
        lock (Gate)
        {
            var change = Diff(_last, now);
            _last = now;
            return change;
        }
    }

    private static readonly object Gate = new();
}
