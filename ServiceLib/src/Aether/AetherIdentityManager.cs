using System.Threading.Channels;

namespace ServiceLib.Aether;

/// <summary>
/// The WARP identities the core keeps as key files in its work folder: which files a protocol
/// reads, what they hold, and their renewal with <c>--register</c>. A renewal runs in its own
/// folder and its files are moved into place before the next core starts (<see cref="SettleIn"/>).
/// </summary>
public static class AetherIdentityManager
{
    /// <summary>The key files a protocol reads, the outer hop's first.</summary>
    public static IReadOnlyList<string> FilesOf(AetherProtocol protocol)
        => protocol == AetherProtocol.Masque ? [AetherPaths.MasqueFile]
            : protocol == AetherProtocol.WireGuard ? [AetherPaths.WireGuardFile]
            : protocol == AetherProtocol.Gool ? [AetherPaths.WireGuardFile, AetherPaths.WireGuardInnerFile]
            : protocol == AetherProtocol.Mim ? [AetherPaths.MasqueFile, AetherPaths.MasqueInnerFile]
            : [AetherPaths.MasqueGoolFile, AetherPaths.WireGuardFile];

    /// <summary>The key files a renewal of the kind writes.</summary>
    public static IReadOnlyList<string> FilesOf(AetherKeyKind kind)
        => kind == AetherKeyKind.AllKeys ? AetherPaths.KeyFiles : FilesOf(AetherProtocol.FromString(kind.Type));

    /// <summary>Whether two protocols read a key file in common, so one disturbs the other.</summary>
    public static bool SharesIdentity(AetherProtocol protocol, AetherProtocol other)
        => FilesOf(protocol).Intersect(FilesOf(other)).Any();

    /// <summary>Whether a renewal of the kind rewrites a key file the protocol reads.</summary>
    public static bool UsesKeysOf(AetherProtocol protocol, AetherKeyKind kind)
        => FilesOf(protocol).Intersect(FilesOf(kind)).Any();

    /// <summary>The key files a core started with these arguments needs: none for a key run or a
    /// route that reaches no WARP.</summary>
    public static IReadOnlyList<string> FilesNeededBy(IReadOnlyList<string> arguments)
        => arguments.Contains(AetherKeys.RegisterFlag) || AetherArguments.AloneOf(arguments) is not null
            ? []
            : FilesOf(AetherArguments.ProtocolOf(arguments));

    /// <summary>The files not yet there, in the work folder or waiting in the renewal folder.</summary>
    public static Task<List<string>> MissingAsync(IReadOnlyList<string> files)
        => Task.Run(() => files
            .Where(file => !File.Exists(Path.Combine(AetherPaths.WorkDir, file)) && !File.Exists(Path.Combine(AetherPaths.RenewalDir, file)))
            .ToList());

    /// <summary>Every key file and the identity it holds; null for a file not there yet.</summary>
    public static Task<List<AetherKey>> KeysAsync()
        => Task.Run(() => AetherPaths.KeyFiles
            .Select(file => new AetherKey(file, IdentityOf(Path.Combine(AetherPaths.WorkDir, file))!))
            .ToList());

    public static Task<AetherIdentityStatus> StatusAsync(AetherProtocol protocol)
        => Task.Run(() =>
        {
            var files = FilesOf(protocol).Select(file => IdentityOf(Path.Combine(AetherPaths.WorkDir, file))).ToList();
            return new AetherIdentityStatus(protocol, files[0], files.Count > 1 ? files[1] : null);
        });

    /// <summary>
    /// Runs the core's enrollment in the renewal folder and moves the keys it wrote into place:
    /// the keys then in use, or null when the run wrote none.
    /// </summary>
    public static async Task<List<AetherKey>> RenewAsync(AetherKeyKind kind, IReadOnlyList<string> arguments, AetherExit? exit,
        Action<string> onOutput, CancellationToken ct)
    {
        var renewal = AetherPaths.RenewalDir;
        Directory.CreateDirectory(renewal);
        // Keys an earlier renewal left waiting go into place first; then the folder tells what
        // this run writes.
        SettleIn(Utils.GetConfigPath());
        foreach (var file in AetherPaths.KeyFiles)
        {
            File.Delete(Path.Combine(renewal, file));
        }
        var run = new AetherStandaloneRun(arguments, AetherRole.Key) { Exit = exit, KeysDir = renewal, OnOutput = onOutput };
        var result = await AetherCoreManager.Instance.RunStandaloneAsync(run, async (lines, token) =>
        {
            // The run is over once the core ends, its output read to the last line.
            await foreach (var _ in lines.ReadAllAsync(token).ConfigureAwait(false))
            {
            }
            return AetherPaths.KeyFiles.Where(file => File.Exists(Path.Combine(renewal, file))).ToList();
        }, ct).ConfigureAwait(false);
        if (result.Outcome != AetherRunOutcome.Done || result.Value is not { Count: > 0 })
        {
            Logging.SaveLog($"AetherKeys: the {kind} key run wrote no keys ({result.Outcome})");
            return null!;
        }
        if (!SettleIn(Utils.GetConfigPath()))
        {
            return null!;
        }
        return await KeysAsync().ConfigureAwait(false);
    }

    /// <summary>Moves the renewed key files into the work folder; true when none is left behind.</summary>
    public static bool SettleIn(string configDir)
    {
        var renewal = Path.Combine(configDir, AetherPaths.RenewalDirName);
        var work = Path.Combine(configDir, AetherPaths.WorkDirName);
        var settled = true;
        foreach (var file in AetherPaths.KeyFiles)
        {
            var renewed = Path.Combine(renewal, file);
            if (!File.Exists(renewed))
            {
                continue;
            }
            try
            {
                Directory.CreateDirectory(work);
                File.Move(renewed, Path.Combine(work, file), overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logging.SaveLog($"AetherKeys: the renewed {file} could not be moved into place", ex);
                settled = false;
            }
        }
        return settled;
    }

    /// <summary>The identity a key file holds (its <c>device_id</c>, <c>ipv4</c> and <c>ipv6</c>
    /// entries), or null when there is no readable file.</summary>
    public static AetherIdentity? IdentityOf(string file)
    {
        string[] lines;
        try
        {
            if (!File.Exists(file))
            {
                return null;
            }
            lines = File.ReadAllLines(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logging.SaveLog($"AetherKeys: {file} could not be read", ex);
            return null;
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var equals = line.IndexOf('=');
            if (equals > 0 && !line.TrimStart().StartsWith('#'))
            {
                values.TryAdd(line[..equals].Trim(), line[(equals + 1)..].Trim().Trim('"'));
            }
        }
        return new AetherIdentity(values.GetValueOrDefault("device_id") ?? string.Empty,
            values.GetValueOrDefault("ipv4"), values.GetValueOrDefault("ipv6"));
    }
}
