namespace ServiceLib.Aether;

/// <summary>
/// Where an Aether run's files live, and the file names inside them.
/// </summary>
public static class AetherPaths
{
    /// <summary>
    /// These are bare names. WorkDir, RenewalDir, PsiphonStateDir and PsiphonProbeDir resolve them
    /// under the config path, so each of those four is a separate sibling directory there.
    /// </summary>
    public const string WorkDirName = "aether";
    public const string RenewalDirName = "aether-renewal";
    public const string ReadyMark = "ready";
    public const string PsiphonStateDirName = "psiphon";
    public const string PsiphonProbeDirName = "psiphon-probe";

    /// <summary>
    /// These file names are resolved under WorkDir when used, as BaseConfigFile and
    /// MasqueConfigFile do below.
    /// </summary>
    public const string BaseFile = "aether.toml";
    public const string MasqueFile = "aether-masque.toml";
    /// <summary>The secondary MASQUE config.</summary>
    public const string MasqueInnerFile = "aether-masque-secondary.toml";
    public const string WireGuardFile = "aether-wg.toml";
    /// <summary>The secondary WireGuard config.</summary>
    public const string WireGuardInnerFile = "aether-wg-secondary.toml";
    /// <summary>
    /// Only the primary MASQUE file, the base file, the Psiphon servers file and the two pid files
    /// get full paths here; other callers combine the remaining names themselves.
    /// </summary>
    public const string MasqueGoolFile = "aether-masque-gool.toml";
    public const string WireGuardLastConnectionFile = "aether-wg-lastconn.toml";
    public const string MasqueLastConnectionFile = "aether-masque-lastconn.toml";
    public const string TorStateDirName = "aether-tor";
    /// <summary>
    /// Despite the ".toml" in it, this is a directory name, placed inside WorkDir by
    /// PsiphonInsideDir.
    /// </summary>
    public const string PsiphonInsideDirName = "aether.toml-psiphon";
    public const string PsiphonServersFileName = "psiphon_servers.dat";
    public const string PsiphonServersStampFileName = "psiphon_servers.stamp";
    public const string PsiphonEntriesFileName = "psiphon-servers.txt";
    public const string PsiphonEntriesSourceFileName = "psiphon-servers.source";
    /// <summary>The per-profile session pid file under the work directory.</summary>
    public const string SessionPidFileName = "aether.pid";
    /// <summary>The whole-service pid file under the work directory.</summary>
    public const string RunPidFileName = "aether-run.pid";

    /// <summary>Aether's own state directory.</summary>
    public static string WorkDir => Utils.GetConfigPath(WorkDirName);

    /// <summary>
    /// Where a live MASQUE endpoint renewal keeps its files -- deliberately
    /// not the session paths, so a renewal cannot delete a file the
    /// connection under it is reading.
    /// </summary>
    public static string RenewalDir => Utils.GetConfigPath(RenewalDirName);

    /// <summary>The Psiphon egress state directory.</summary>
    public static string PsiphonStateDir => Utils.GetConfigPath(PsiphonStateDirName);

    /// <summary>The work directory for a Psiphon configuration test, kept apart from <see cref="WorkDirName"/> so a probe never touches a session's live work directory.</summary>
    public static string PsiphonProbeDir => Utils.GetConfigPath(PsiphonProbeDirName);

    /// <summary>The per-run Psiphon state directory inside <see cref="WorkDir"/>.</summary>
    public static string PsiphonInsideDir => Path.Combine(WorkDir, PsiphonInsideDirName);

    /// <summary>
    /// Each property recomputes its path on every read, so it follows whatever Utils.GetConfigPath
    /// returns at that moment.
    /// </summary>
    public static string BaseConfigFile => Path.Combine(WorkDir, BaseFile);

    public static string MasqueConfigFile => Path.Combine(WorkDir, MasqueFile);

    /// <summary>The Psiphon server-entry set under <see cref="WorkDir"/>.</summary>
    public static string ActivePsiphonServersFile => Path.Combine(WorkDir, PsiphonServersFileName);

    /// <summary>The session pid file under <see cref="WorkDir"/>.</summary>
    public static string SessionPidFile => Path.Combine(WorkDir, SessionPidFileName);

    /// <summary>The whole-service pid file under <see cref="WorkDir"/>.</summary>
    public static string RunPidFile => Path.Combine(WorkDir, RunPidFileName);

    /// <summary>The bundled Psiphon server-entry set. It is outside <see cref="WorkDir"/>, so
    /// nothing written there rewrites it.</summary>
    public static string BundledPsiphonServersFile
        => Path.Combine(Utils.GetBaseDirectory("bin"), PsiphonServersFileName);

    /// <summary>The stamp kept beside <see cref="BundledPsiphonServersFile"/>.</summary>
    public static string BundledPsiphonServersStampFile
        => Path.Combine(Utils.GetBaseDirectory("bin"), PsiphonServersStampFileName);

    /// <summary>The config files that carry keys.</summary>
    public static IReadOnlyList<string> KeyFiles { get; } =
    [
        WireGuardFile,
        WireGuardInnerFile,
        MasqueFile,
        MasqueInnerFile,
        MasqueGoolFile,
    ];
}
