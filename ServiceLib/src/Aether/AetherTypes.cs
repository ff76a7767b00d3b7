using System.Diagnostics;
using System.Globalization;

namespace ServiceLib.Aether;

// The small types the Aether family is written against: outcomes, settings records and the
// interfaces through which the editors, the runs and the route readers reach the machine.

/// <summary>Why a profile's Aether settings cannot be saved (AetherFmt.Normalize).</summary>
public enum AetherProblem
{
    InvalidMasqueSni, InvalidFragment, InvalidPeer, InvalidHop, SharedHop, InvalidDns, InvalidExitLoc,
    InvalidEchDns, InvalidEchDomain, PsiphonNeedsMasque, TorNeedsMasque, TorPsiphonConflict, TorBridgesMissing,
    ListenPortTaken, NextPortTaken, ListenPortInvalid, ListenPortShared, ListenAddressInvalid,
    ListenAddressUnreachable, InvalidCommand,
}

/// <summary>Why the settings of the WARP keys window cannot be run (AetherKeys.Problem).</summary>
public enum AetherKeysProblem
{
    InvalidFinalMask, InvalidCommand, InvalidEnrollAddress, InvalidApiSni, InvalidApiHost, InvalidFragment,
    InvalidEchDns, InvalidEchDomain,
}

/// <summary>What a core runs for: the session, or a standalone test, scan or key run.</summary>
public enum AetherRole { Session, Test, Scan, Key }

/// <summary>How a standalone run ended.</summary>
public enum AetherRunOutcome { Done, Busy, Stopped, NoExit, CannotStart, NotStarted }

public enum AetherWarmUpOutcome { Listening, CoreExited, Abandoned }

public enum AetherPsiphonClear { Cleared, Blocked, Failed }

public enum AetherCoreLoadOutcome { NoCore, XrayDown, AetherFailed, Started }

public enum AetherListenPortProblem { NotAPort, LocalProxy }

/// <summary>The answers to the missing-keys question of the profile editor.</summary>
public enum EAetherKeysChoice { Cancel, Anyway, GetKeys }

/// <summary>The rank of a log line; the order matters (Error and above count as errors).</summary>
public enum AetherLogPriority { Debug, Info, Warn, Error }

/// <summary>What a scan found: the endpoint, and the inner hop of a two-hop protocol.</summary>
public sealed record AetherScanResult(AetherEndpoint Endpoint, AetherEndpoint? InnerHop);

/// <summary>One use of the shared listener: the core it needs, and the chain it rides if any.</summary>
public sealed record AetherUse(AetherCore NeededCore, string? ChainTag);

/// <summary>
/// A whole-number range "N" or "N-M" within fixed bounds; ToString gives the stored and linked text.
/// </summary>
public sealed record AetherRange(int Min, int Max)
{
    /// <summary>Bytes per fragment of the TLS hello: up to one TLS record.</summary>
    public static AetherRange FragmentSize { get; } = new(1, 16384);

    /// <summary>Milliseconds between fragments.</summary>
    public static AetherRange FragmentDelay { get; } = new(0, 1000);

    /// <summary>The range the text names, or null when it names none within the bounds.</summary>
    public static AetherRange? Parse(string? text, AetherRange bounds)
    {
        var parts = (KotlinText.TrimOrNull(text) ?? string.Empty).Split('-');
        if (parts.Length > 2)
        {
            return null;
        }
        var low = AetherDigits.ToIntOrNull(KotlinText.Trim(parts[0]));
        var high = parts.Length == 2 ? AetherDigits.ToIntOrNull(KotlinText.Trim(parts[1])) : low;
        return low is { } min && high is { } max && min <= max && min >= bounds.Min && max <= bounds.Max
            ? new AetherRange(min, max)
            : null;
    }

    public override string ToString() => Min == Max
        ? Min.ToString(CultureInfo.InvariantCulture)
        : string.Create(CultureInfo.InvariantCulture, $"{Min}-{Max}");
}

/// <summary>The settings of the WARP keys window, saved in Config.AetherItem.Keys*.</summary>
public sealed record AetherKeysSettings
{
    public AetherKeyKind Kind { get; init; } = AetherKeyKind.AllKeys;
    public string EnrollAddress { get; init; } = string.Empty;
    public string ApiSni { get; init; } = string.Empty;
    public string ApiHost { get; init; } = string.Empty;
    public bool Fragment { get; init; }
    public string FragmentSize { get; init; } = string.Empty;
    public string FragmentDelay { get; init; } = string.Empty;
    public bool Ech { get; init; }
    public string EchDns { get; init; } = AetherArguments.DefaultEchDns;
    public string EchDomain { get; init; } = AetherArguments.DefaultEchDomain;
    public AetherFingerprint Fingerprint { get; init; } = AetherFingerprint.Chrome;
    public string ExitNode { get; init; } = string.Empty;
    public string FinalMask { get; init; } = string.Empty;
    public string DialMode { get; init; } = string.Empty;
    public string Command { get; init; } = string.Empty;

    /// <summary>The exit a key run leaves through: the named node, else the mask and dial mode.</summary>
    public AetherExit Exit => KotlinText.NullIfBlank(ExitNode) is { } node
        ? new AetherExit(Node: KotlinText.Trim(node))
        : new AetherExit(KotlinText.NullIfBlank(FinalMask), KotlinText.NullIfBlank(DialMode));
}

/// <summary>A started core process.</summary>
public interface IAetherCoreProcess : IDisposable
{
    /// <summary>The process id; throws InvalidOperationException once there is none.</summary>
    int Id { get; }

    /// <summary>Completes with the exit code once the process and its output have ended.</summary>
    Task<int> Exited { get; }

    /// <summary>Kills the process with what it started; true when it ended within the wait.</summary>
    Task<bool> KillAsync(TimeSpan wait);
}

/// <summary>An opened exit: the loopback SOCKS port a core dials out through.</summary>
public interface IAetherExit : IAsyncDisposable
{
    int Port { get; }
}

/// <summary>Reads the default routes, one tier per address family, best first.</summary>
public interface IAetherUplinkReader
{
    IEnumerable<IReadOnlyList<AetherUplinkRoute>> DefaultRoutes();
}

/// <summary>What the WARP keys window reads and runs.</summary>
public interface IAetherKeysSource
{
    AetherProtocol? SessionProtocol { get; }
    event Action? SessionChanged;
    Task<bool> IsCoreAvailableAsync();
    AetherKeysSettings LoadSettings();
    Task SaveSettingsAsync(AetherKeysSettings settings);
    Task<List<AetherKey>> KeysAsync();

    /// <summary>Runs a key enrollment; the keys then in use, or null when it failed.</summary>
    Task<List<AetherKey>> RenewAsync(AetherKeyKind kind, IReadOnlyList<string> arguments, AetherExit? exit,
        Action<string> onOutput, CancellationToken ct);

    Task<List<AetherExitNode>> ExitNodesAsync();
    Task<ExitNodeLookup> FindExitNodeAsync(string name);
}

/// <summary>What the Aether profile editor reads, runs and saves.</summary>
public interface IAetherEditorSource
{
    int ListenPort { get; }
    IReadOnlyCollection<int> TakenPorts { get; }
    AetherProtocol? SessionProtocol { get; }
    event Action? SessionChanged;
    Task<AetherEditorAvailability> AvailabilityAsync();
    Task<List<string>> PsiphonRegionsAsync();
    Task<List<AetherExitNode>> ExitNodesAsync();
    Task<ExitNodeLookup> FindExitNodeAsync(string name);
    Task<List<string>> MissingKeysAsync(IReadOnlyList<string> files);
    Task<AetherIdentityStatus> IdentityStatusAsync(AetherProtocol protocol);
    Task<AetherRunResult<AetherScanResult>> ScanAsync(ProfileItem profile, Action<string>? onOutput, CancellationToken ct);
    Task<AetherPsiphonClear> ClearPsiphonDataAsync();
    Task<bool> SaveAsync(ProfileItem profile);
}
