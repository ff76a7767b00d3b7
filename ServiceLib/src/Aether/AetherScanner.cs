using System.Text.RegularExpressions;
using ServiceLib.Models.Entities;

namespace ServiceLib.Aether;

/// <summary>
/// Measures an Aether chain by running the Core once in scan mode and reading the endpoints
/// it reports.
/// </summary>
public static partial class AetherScanner
{
    /// <summary>
    /// Tags results and log lines that come from a scan run.
    /// </summary>
    public const string Source = "aether-scan";

    /// <summary>
    /// The whitespace set matched by the endpoint patterns below; a capture stops at the first
    /// space, tab, newline, vertical tab, form feed or carriage return.
    /// </summary>
    private const string NonSpace = "[^ \\t\\n\\x0B\\f\\r]";

    /// <summary>
    /// How long a scan may run before it is abandoned.
    /// </summary>
    public static readonly TimeSpan ScanTimeout = TimeSpan.FromMinutes(8);

    /// <summary>
    /// Measures one profile with the shared Core manager and the default timeout.
    /// </summary>
    public static Task<AetherRunResult<AetherScanResult>> ScanAsync(
        ProfileItem profile, Action<string>? onOutput = null, CancellationToken ct = default)
        => ScanAsync(AetherCoreManager.Instance, profile, onOutput, ScanTimeout, ct);

    /// <summary>
    /// Runs the Core once in scan mode until the matcher yields a result, the timeout passes or ct
    /// is cancelled; what comes back on timeout is decided by RunUntilAsync.
    /// </summary>
    public static async Task<AetherRunResult<AetherScanResult>> ScanAsync(
        AetherCoreManager cores, ProfileItem profile, Action<string>? onOutput,
        TimeSpan timeout, CancellationToken ct = default)
    {
        var extra = profile.GetProtocolExtra();
        var protocol = AetherProtocol.FromString(extra.AetherProtocol);

        var listenPort = cores.ListenPort;
        // ScanPort runs on the thread pool so that choosing a port does not block the caller;
        // cancelling ct before it starts abandons the scan.
        var port = await Task.Run(() => AetherPorts.ScanPort(profile, listenPort), ct)
                             .ConfigureAwait(false);
        var args = AetherArguments.Build(profile, port, scan: true);
        var run = new AetherStandaloneRun(args, AetherRole.Scan)
        {
            Exit = AetherExit.Of(profile),
            OnOutput = onOutput,
        };

        // A blank exit location means no exit rule, so the first parsed chain is accepted as it
        // stands.
        var exitRuled = !KotlinText.IsBlank(extra.AetherExitLoc);
        return await cores.RunUntilAsync(
            run, timeout, Matcher(protocol, exitRuled), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the line matcher for a scan.
    ///
    /// Where an exit location is ruled (other than for MIM and WG-over-MASQUE), a parsed chain
    /// counts only once the Core reports that exit accepted; a rejection discards it.
    /// </summary>
    public static Func<string, AetherScanResult?> Matcher(AetherProtocol protocol, bool exitRuled)
    {
        // MIM and WG-over-MASQUE take the first parsed chain even when an exit is ruled.
        if (!exitRuled || protocol == AetherProtocol.Mim || protocol == AetherProtocol.WgOverMasque)
        {
            return line => Parse(protocol, line);
        }

        // Holds the most recent chain parsed and waiting on an exit verdict; it is shared by every
        // call of the returned matcher, so each scan needs its own matcher.
        AetherScanResult? named = null;
        return line =>
        {
            var result = Parse(protocol, line);
            if (result is not null)
            {
                // A later chain line replaces an earlier one that is still unconfirmed, so
                // acceptance applies to the latest chain reported.
                named = result;
                return null;
            }

            if (ExitAcceptedRegex().IsMatch(line))
            {
                // Returns null when the accepted line arrives before any chain was parsed or after
                // a rejection, so the scan keeps waiting.
                return named;
            }

            if (ExitRejectedRegex().IsMatch(line))
            {
                // The chain is dropped but the scan goes on; a later chain line and acceptance can
                // still finish it.
                named = null;
            }

            return null;
        };
    }

    /// <summary>
    /// Extracts the chain's endpoints from one line of the Core's output.
    /// </summary>
    public static AetherScanResult? Parse(AetherProtocol protocol, string line) => protocol switch
    {
        _ when protocol == AetherProtocol.Gool => HopsOf(GoolHopsRegex(), line),
        _ when protocol == AetherProtocol.Mim => HopsOf(MimHopsRegex(), line),
        _ when protocol == AetherProtocol.Masque => OneHopOf(MasqueGatewayRegex(), line),
        _ when protocol == AetherProtocol.WireGuard => OneHopOf(WireGuardEndpointRegex(), line),
        _ => OneHopOf(GoolOverMasqueReadyRegex(), line),
    };

    /// <summary>
    /// A single-hop result carries only its first endpoint.
    /// </summary>
    private static AetherScanResult? OneHopOf(Regex regex, string line)
    {
        var match = regex.Match(line);
        if (!match.Success)
        {
            return null;
        }

        var hop = EndpointOf(match.Groups[1].Value);
        return hop is null ? null : new AetherScanResult(hop, null);
    }

    private static AetherScanResult? HopsOf(Regex hops, string line)
    {
        var match = hops.Match(line);
        if (!match.Success)
        {
            return null;
        }

        var outer = EndpointOf(match.Groups[1].Value);
        var inner = EndpointOf(match.Groups[2].Value);
        // Both hops must parse; one bad endpoint discards the whole line.
        return outer is not null && inner is not null ? new AetherScanResult(outer, inner) : null;
    }

    /// <summary>
    /// Falls back to splitting at the last colon when the text is not a parseable endpoint.
    /// </summary>
    private static AetherEndpoint? EndpointOf(string text)
    {
        var parsed = AetherEndpoint.Parse(text);
        if (parsed is not null)
        {
            return parsed;
        }

        var separator = text.LastIndexOf(':');
        // A colon at index 0 or no colon at all leaves no host, so null. For "a:b:443" the host is
        // "a:b" and the port "443".
        return separator <= 0
            ? null
            : AetherEndpoint.Of(text[..separator], text[(separator + 1)..]);
    }

    [GeneratedRegex(@"selected MASQUE gateway ([^ \t\n\x0B\f\r]+)", RegexOptions.CultureInvariant)]
    private static partial Regex MasqueGatewayRegex();

    [GeneratedRegex(@"selected WireGuard endpoint ([^ \t\n\x0B\f\r]+)", RegexOptions.CultureInvariant)]
    private static partial Regex WireGuardEndpointRegex();

    [GeneratedRegex(@"using cloudflare edge ([^ \t\n\x0B\f\r]+) \(outer\) and ([^ \t\n\x0B\f\r]+) \(inner\)", RegexOptions.CultureInvariant)]
    private static partial Regex GoolHopsRegex();

    [GeneratedRegex(@"masque-in-masque ready: ([^ \t\n\x0B\f\r]+) \(outer\) and ([^ \t\n\x0B\f\r]+) \(inner\)", RegexOptions.CultureInvariant)]
    private static partial Regex MimHopsRegex();

    [GeneratedRegex(@"gool ready: masque ([^ \t\n\x0B\f\r]+) carries wireguard ([^ \t\n\x0B\f\r]+)", RegexOptions.CultureInvariant)]
    private static partial Regex GoolOverMasqueReadyRegex();

    [GeneratedRegex(@"exit location [^ \t\n\x0B\f\r]+ accepted", RegexOptions.CultureInvariant)]
    private static partial Regex ExitAcceptedRegex();

    [GeneratedRegex(@"exit location [^ \t\n\x0B\f\r]+ rejected", RegexOptions.CultureInvariant)]
    private static partial Regex ExitRejectedRegex();
}
