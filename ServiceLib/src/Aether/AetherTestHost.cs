using ServiceLib.Common;
using ServiceLib.Handler.Builder;
using ServiceLib.Manager;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Services;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.Aether;

/// <summary>
/// The result of testing one profile: its delay, and why it was not tested if it wasn't.
/// </summary>
public sealed record AetherTestResult(int Delay, string Reason = null)
{
    /// <summary>
    /// The profile could not be run at all.
    /// </summary>
    public static readonly AetherTestResult Failed = new(-1);

    /// <summary>
    /// The profile was never run, for the given reason.
    /// </summary>
    public static AetherTestResult Untested(string reason) => new(0, reason);

    /// <summary>
    /// Failed uses -1, so a delay of zero is reserved for a profile that never ran, and IsUntested
    /// tells the two apart.
    /// </summary>
    public bool IsUntested => Delay == 0;
}

/// <summary>
/// The things that touch the machine or the network, as one value.
///
/// Every step that reaches a core or a port goes through one of these, so each can be
/// replaced.
/// </summary>
public sealed class AetherTestHost
{
    public required AetherCoreManager       Cores   { get; init; }
    public required Func<ProfileItem, Task<CoreConfigContextBuilderResult>>         Build   { get; init; }
    public required Func<CoreConfigContext, int, RetResult>      Generate            { get; init; }
    public required Func<string, Task<IAsyncDisposable>>         StartXray           { get; init; }
    public AetherUplinkBinding   Uplink            { get; init; }

    /// <summary>
    /// Unset steps fall back to the application's own port, wait and probe methods, so a
    /// replacement host only needs to give the required members.
    /// </summary>
    public Func<int>                                                              PickPort    { get; init; } = AetherPorts.PickLoopbackPort;
    public Func<int, TimeSpan, CancellationToken, Task<bool>>                     WaitForPort { get; init; } = AetherCoreLoad.WaitForPortAsync;
    public Func<int, CancellationToken, Task<bool>>                               AnswersSocks
        { get; init; } = AetherCoreManager.AnswersSocksAsync;
    /// <summary>
    /// By default no core is reported missing.
    /// </summary>
    public Func<string>                                                           MissingCore { get; init; } = () => null;
    public TimeSpan                                                               Budget      { get; init; } = AetherCoreManager.TestBudget;
    public TimeSpan                                                               Poll        { get; init; } = AetherDelayTester.PollInterval;

    /// <summary>
    /// The same steps the application runs on, each one a small method on its owner.
    /// </summary>
    public static AetherTestHost Default() => new()
    {
        Cores   = AetherCoreManager.Instance,
        Build   = AetherTestHost.BuildContext,
        Generate = AetherTestHost.GenerateConfig,
        StartXray = AetherTestHost.StartTestXrayAsync,
        Uplink  = AetherUplinkBinding.Default,
        MissingCore = AetherCoreLoad.MissingCoreMessage
    };

    private static Task<CoreConfigContextBuilderResult> BuildContext(ProfileItem profile)
    {
        return CoreConfigContextBuilder.Build(AppManager.Instance.Config, profile, false, false);
    }

    /// <summary>
    /// The port is the one the generated test configuration is built for, so it should come from
    /// PickPort.
    /// </summary>
    private static RetResult GenerateConfig(CoreConfigContext context, int port)
    {
        return new CoreConfigV2rayService(context).GenerateClientSpeedtestConfig(port);
    }

    /// <summary>
    /// Writes a test configuration and runs a core on it.
    /// </summary>
    private static async Task<IAsyncDisposable> StartTestXrayAsync(string content)
    {
        // A fresh GUID per test keeps concurrent tests from writing to, or deleting, each other's
        // configuration file.
        var fileName = string.Format("configTest{0}.json", Utils.GetGuid(false));
        var file = Utils.GetBinConfigPath(fileName);
        try
        {
            // A write failure is logged and reported as null, the same as a core that did not
            // start, so callers see one failure shape; the partly written file is still removed.
            await File.WriteAllTextAsync(file, content).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logging.SaveLog("AetherTest: the test configuration could not be written", ex);
            TestXray.DeleteFile(file);
            return null;
        }

        // The core is given the bare file name, while the path is kept only for writing and
        // removing the file.
        var process = await CoreManager.Instance.RunAetherExitXrayAsync(fileName).ConfigureAwait(false);
        if (process == null)
        {
            TestXray.DeleteFile(file);
            return null;
        }

        return new TestXray(process, file);
    }

    private sealed class TestXray : IAsyncDisposable
    {
        private ProcessService _process;
        private string _file;
        private int    _stopped;

        public TestXray(ProcessService process, string file)
        {
            _process = process;
            _file    = file;
        }

        public async ValueTask DisposeAsync()
        {
            // Only the first dispose stops the core and removes the file; any later or concurrent
            // call returns at once.
            if (Interlocked.Exchange(ref _stopped, 1) != 0)
            {
                return;
            }

            try
            {
                // The file is removed even when stopping fails, since the catch only logs.
                await _process.StopAsync().ConfigureAwait(false);
                _process.Dispose();
            }
            catch (Exception ex)
            {
                Logging.SaveLog("AetherTest: the Xray of a test could not be stopped", ex);
            }

            DeleteFile(_file);
        }

        public static void DeleteFile(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logging.SaveLog("AetherTest: a test configuration could not be removed", ex);
            }
        }
    }
}
