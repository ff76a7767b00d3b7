/*
 * Records local proxy ports this process registered and checks whether the system proxy settings
 * point only at those ports. Remember, Matches and Clear share one port set and lock on it.
 * MatchesPorts is a stateless check that works with any port list.
 */
namespace ServiceLib.TeltaRen;

/// <summary>
/// 代理归属
/// </summary>
public sealed class TeltaRenProxyOwnership
{
    private readonly HashSet<int> _ports = [];

    /// <summary>
    /// Remembers value.
    /// </summary>
    public void Remember(int port)
    {
        // Only port numbers from 1 to 65535 are stored.
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        lock (_ports) _ports.Add(port);
    }

    /// <summary>
    /// Matches value.
    /// </summary>
    public bool Matches(int enabled, string server, string pac)
    {
        // 只清理能证明由本进程启动的代理；PAC 与用户手工代理无端口归属。
        if (enabled != 1 || !string.IsNullOrWhiteSpace(pac)) return false;
        lock (_ports) return MatchesPorts(server, _ports);
    }

    /// <summary>
    /// Matches ports.
    /// </summary>
    public static bool MatchesPorts(string server, IEnumerable<int> ports)
    {
        var endpoints = TeltaRenDiagnosticProbes.ParseProxyEndpoints(server);
        // An unparseable server string is never treated as owned.
        if (endpoints == null) return false;
        var known = ports.ToHashSet();
        // Hosts are ignored and every parsed endpoint's port must be known, so endpoints on ports
        // 10808 and 10809 with only 10808 remembered give false.
        return endpoints.All(endpoint => known.Contains(endpoint.port));
    }

    /// <summary>
    /// Clears value.
    /// </summary>
    public void Clear()
    {
        lock (_ports) _ports.Clear();
    }
}
