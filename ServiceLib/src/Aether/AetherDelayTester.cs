using System.Threading.Channels;

namespace ServiceLib.Aether;

/// <summary>
/// Tests the delay of an Aether profile: a test Xray with the profile as a SOCKS hop to the core's
/// port, the core itself — the session's when it already runs this profile, else a test run of its
/// own — and one request through the Xray, timed.
/// </summary>
public sealed class AetherDelayTester(AetherTestHost host)
{
    /// <summary>How often the core's port is probed while it comes up.</summary>
    public static TimeSpan PollInterval { get; } = TimeSpan.FromMilliseconds(250);

    public static AetherDelayTester Default() => new(AetherTestHost.Default());

    public async Task<AetherTestResult> TestAsync(ProfileItem profile, string url, CancellationToken ct = default)
    {
        if (host.MissingCore() is { } missing)
        {
            return AetherTestResult.Untested(missing);
        }
        var cores = host.Cores;
        var (context, check) = await host.Build(profile).ConfigureAwait(false);
        // A group is tested through its Aether member's core.
        var aether = AetherHop.AetherProfileOf(context);
        var core = AetherCore.Of(aether ?? profile, cores.ListenPort);
        var port = host.PickPort();
        var config = context is not null && check.Success && aether is not null ? host.Generate(AetherHop.Of(context, core.Port), port) : null;
        if (config is not { Success: true })
        {
            Logging.SaveLog($"AetherTest: no test configuration for {profile.Remarks}: {config?.Msg ?? string.Join("; ", check.Errors)}");
            return AetherTestResult.Failed;
        }
        var content = config.Data?.ToString() ?? string.Empty;

        // A session that already runs this profile is tested as it runs.
        if (cores.Session is { } session && core.RunsAs(session.Arguments) && session.ExitKey == core.Exit.Key)
        {
            return await cores.AwaitTestableAsync(ct).ConfigureAwait(false) is { } why
                ? AetherTestResult.Untested(why)
                : await MeasureAsync(content, port, url, ct).ConfigureAwait(false);
        }

        var run = new AetherStandaloneRun(core.Arguments, AetherRole.Test) { Exit = core.Exit == AetherExit.Plain ? null! : core.Exit };
        var result = await cores.RunStandaloneAsync(run, (lines, token) => ReadyThenMeasureAsync(lines, core.Port, content, port, url, token), ct)
            .ConfigureAwait(false);
        return result.Outcome switch
        {
            AetherRunOutcome.Done => result.Value ?? AetherTestResult.Failed,
            AetherRunOutcome.Busy => AetherTestResult.Untested(ResUI.MsgAetherTestBusy),
            AetherRunOutcome.Stopped => AetherTestResult.Untested(ResUI.MsgAetherCoreStopped),
            AetherRunOutcome.CannotStart => AetherTestResult.Untested(ResUI.MsgAetherCoreCannotStart),
            _ => AetherTestResult.Failed,
        };
    }

    /// <summary>Waits for the core to answer on its port within the budget, then measures; null
    /// when it did not come up.</summary>
    private async Task<AetherTestResult?> ReadyThenMeasureAsync(ChannelReader<string> lines, int corePort, string content, int port, string url, CancellationToken ct)
    {
        var exited = false;
        _ = Task.Run(async () =>
        {
            await foreach (var _ in lines.ReadAllAsync(ct).ConfigureAwait(false))
            {
            }
            exited = true;
        }, ct);
        var ready = await AetherCoreManager.AwaitReadyAsync(host.Budget, host.Poll, () => !Volatile.Read(ref exited),
            token => host.AnswersSocks(corePort, token), ct).ConfigureAwait(false);
        return ready ? await MeasureAsync(content, port, url, ct).ConfigureAwait(false) : null;
    }

    /// <summary>Starts the test Xray and times one request through it.</summary>
    private async Task<AetherTestResult> MeasureAsync(string content, int port, string url, CancellationToken ct)
    {
        var xray = await host.StartXray(content).ConfigureAwait(false);
        if (xray is null)
        {
            return AetherTestResult.Failed;
        }
        await using (xray.ConfigureAwait(false))
        {
            if (!await host.WaitForPort(port, host.Budget, ct).ConfigureAwait(false))
            {
                return AetherTestResult.Failed;
            }
            try
            {
                using var handler = new SocketsHttpHandler { Proxy = new WebProxy($"socks5://{Global.Loopback}:{port}"), UseProxy = true };
                using var client = new HttpClient(handler) { Timeout = host.Budget };
                var watch = Stopwatch.StartNew();
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                return new AetherTestResult(Math.Max(1, (int)watch.ElapsedMilliseconds));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                Logging.SaveLog($"AetherTest: the request through the test Xray failed: {ex.Message}");
                return AetherTestResult.Failed;
            }
        }
    }
}
