/*
 * Connects the editor's interface to shared app services. Most members pass straight through to
 * the core manager singleton, the identity manager, the scanner and the config handler. Blocking
 * file and binary checks run on the thread pool through Task.Run. The config given at construction
 * is used for the Psiphon regions already saved in settings, for exit node lookups and for saving.
 */
namespace ServiceLib.Aether;

public sealed class AetherEditorSource : IAetherEditorSource
{
    private static AetherCoreManager Cores => AetherCoreManager.Instance;

    public AetherEditorSource(Config config)
    {
        _config = config;
    }

    private Config _config;

    public int ListenPort => Cores.ListenPort;

    /// <summary>
    /// Combines the local ports derived from the socks inbound port with the secondary socks port
    /// derived from the listen port. The HashSet removes any duplicates.
    /// </summary>
    public IReadOnlyCollection<int> TakenPorts =>
        AetherPorts.LocalPortsOf(AppManager.Instance.GetLocalPort(EInboundProtocol.socks))
            .Append(AetherPorts.SecondarySocksPortOf(ListenPort))
            .ToHashSet();

    public AetherProtocol? SessionProtocol => Cores.Session?.Protocol;

    /// <summary>
    /// Handlers are attached to the core manager singleton, so they stay referenced there until
    /// they are removed.
    /// </summary>
    public event Action? SessionChanged
    {
        add => Cores.SessionChanged += value;
        remove => Cores.SessionChanged -= value;
    }

    public Task<AetherEditorAvailability> AvailabilityAsync() =>
        Task.Run(() => new AetherEditorAvailability(
            AetherBinaries.IsCoreAvailable(),
            AetherBinaries.IsPsiphonAvailable(),
            AetherBinaries.IsLyrebirdAvailable()));

    public Task<List<string>> PsiphonRegionsAsync() =>
        Task.Run(() =>
        {
            // With ordinal ordering the result is sorted and has no duplicates, even though
            // regions come from two sources.
            var regions = new SortedSet<string>(StringComparer.Ordinal);

            try
            {
                var dir = AetherPaths.WorkDir;
                // Makes sure the work directory exists before the server list file is looked for
                // in it.
                Directory.CreateDirectory(dir);

                var entries = PsiphonServerList.EntriesFile(dir, dir, "MIICIDANBgkqhkiG9w0BAQEFAAOCAg0AMIICCAKCAgEAt7Ls+/39r+T6zNW7GiVpJfzq/xvL9SBH5rIFnk0RXYEYavax3WS6HOD35eTAqn8AniOwiH+DOkvgSKF2caqk/y1dfq47Pdymtwzp9ikpB1C5OfAysXzBiwVJlCdajBKvBZDerV1cMvRzCKvKwRmvDmHgphQQ7WfXIGbRbmmk6opMBh3roE42KcotLFtqp0RRwLtcBRNtCdsrVsjiI1Lqz/lH+T61sGjSjQ3CHMuZYSQJZo/KrvzgQXpkaCTdbObxHqb6/+i1qaVOfEsvjoiyzTxJADvSytVtcTjijhPEV6XskJVHE1Zgl+7rATr/pDQkw6DPCNBS1+Y6fy7GstZALQXwEDN/qhQI9kWkHijT8ns+i1vGg00Mk/6J75arLhqcodWsdeG/M/moWgqQAnlZAGVtJI1OgeF5fsPpXu4kctOfuZlGjVZXQNW34aOzm8r8S0eVZitPlbhcPiR4gT/aSMz/wd8lZlzZYsje/Jr8u/YtlwjjreZrGRmG8KMOzukV3lLmMppXFMvl4bxv6YFEmIuTsOhbLTwFgh7KYNjodLj/LsqRVfwz31PgWQFTEPICV7GCvgVlPRxnofqKSjgTWI4mxDhBpVcATvaoBl1L/6WLbFvBsoAUBItWwctO2xalKxF5szhGm8lccoc5MZr8kfE0uxMgsxz4er68iCID+rsCAQM=", problem =>
                    Logging.SaveLog("AetherEditor: psiphon_servers.dat is not a usable Psiphon list", problem));
                // A null result means there is no usable list. The callback above logs the reason,
                // and only the saved regions are returned.
                if (entries is not null)
                {
                    regions.UnionWith(PsiphonServerList.Regions(File.ReadAllText(entries)));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Logging.SaveLog("AetherEditor: the Psiphon server list could not be read", exception);
            }

            // Runs even when the file could not be read, so regions saved in settings are still
            // offered.
            regions.UnionWith(PsiphonServerList.Remembered(_config.AetherItem));

            return regions.ToList();
        });

    public async Task<List<AetherExitNode>> ExitNodesAsync() =>
        AetherExit.NodesOf(await AppManager.Instance.ProfileItems(string.Empty) ?? []);

    public async Task<ExitNodeLookup> FindExitNodeAsync(string name)
    {
        // Builds a context from the exit host's context profile and ignores the second tuple
        // element. The node is then looked up by name in that context.
        var (context, _) = await CoreConfigContextBuilder.Build(_config, AetherExitHost.ContextProfile(), false, false);
        return await CoreConfigContextBuilder.LookUpAetherExitNodeAsync(context, name);
    }

    public Task<List<string>> MissingKeysAsync(IReadOnlyList<string> files) =>
        AetherIdentityManager.MissingAsync(files);

    public Task<AetherIdentityStatus> IdentityStatusAsync(AetherProtocol protocol) =>
        AetherIdentityManager.StatusAsync(protocol);

    public Task<AetherRunResult<AetherScanResult>> ScanAsync(ProfileItem profile, Action<string>? onOutput,
        CancellationToken ct) =>
        AetherScanner.ScanAsync(profile, onOutput, ct);

    public Task<AetherPsiphonClear> ClearPsiphonDataAsync() => Task.Run(Cores.ClearPsiphonData);

    /// <summary>
    /// AddServer reports success here only as 0. Any other result gives false.
    /// </summary>
    public async Task<bool> SaveAsync(ProfileItem profile) =>
        await ConfigHandler.AddServer(_config, profile) == 0;
}
