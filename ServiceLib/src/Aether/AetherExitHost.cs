using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler.Builder;
using ServiceLib.Manager;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Services;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.Aether;

/// <summary>
/// An Xray that has been started.
/// </summary>
public interface IAetherExitProcess
{
    /// <summary>
    /// When the Xray has quit.
    /// </summary>
    bool HasExited { get; }

    /// <summary>
    /// Stops the Xray.
    /// </summary>
    Task StopAsync();
}

/// <summary>
/// The parts of the process that are real: a port, a configuration, an Xray.
/// </summary>
public sealed class AetherExitHost
{
    /// <summary>
    /// The host for the live process: the port from the settings, the generator of the outbound,
    /// and the real Xray.
    /// </summary>
    /// <returns>A host.</returns>
    public static AetherExitHost Default()
    {
        return new AetherExitHost
        {
            ListenPort = () => AetherPorts.ListenPortOf(AppManager.Instance.Config?.CoreBasicItem?.AetherListenPort),
            Generate = (exit, port) => GenerateAsync(exit, port, AetherUplinkBinding.Default),
            StartXray = async fileName =>
            {
                ProcessService? process = await CoreManager.Instance.RunAetherExitXrayAsync(fileName);
                return process == null ? null : new XrayProcess(process);
            }
        };
    }

    /// <summary>
    /// The profile an exit configuration is generated from: Xray, and nothing about it is read from
    /// the user's settings.
    /// </summary>
    /// <returns>The profile.</returns>
    public static ProfileItem ContextProfile()
    {
        return new ProfileItem { CoreType = ECoreType.Xray };
    }

    /// <summary>
    /// Generates the Xray configuration of an exit: the exit-node selected by name, and the
    /// component's own tunnel.
    /// </summary>
    /// <param name="exit">The exit.</param>
    /// <param name="port">The loopback port the Xray listens on.</param>
    /// <param name="uplink">The tunnel identifiers.</param>
    /// <returns>The configuration.</returns>
    public static async Task<RetResult> GenerateAsync(AetherExit exit, int port, AetherUplinkBinding uplink)
    {
        (CoreConfigContext? context, _) = await CoreConfigContextBuilder
            .Build(AppManager.Instance.Config, ContextProfile(), false, false);
        // The context is dereferenced below, so building it is taken to give one.
        Debug.Assert(context != null);

        // With no node named, the exits already in the context are left as they are; a named one
        // is looked up and stored under that name.
        if (exit.Node is { } selectedName)
        {
            context.Aether.ExitNodes[selectedName] = await CoreConfigContextBuilder
                .LookUpAetherExitNodeAsync(context, selectedName);
        }

        // The tunnel identifiers are set on the context before the configuration is generated from
        // it.
        uplink.Apply(context, "exit");
        return new CoreConfigV2rayService(context).GenerateAetherExitConfig(exit, port);
    }

    private static int PickLoopbackPort()
    {
        // Port 0 makes the system choose a free port. The listener is stopped straight away, so
        // another program may bind the port before Xray does, and that is why OpenAsync waits for
        // the port afterwards.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    private sealed class XrayProcess(ProcessService process) : IAetherExitProcess
    {
        public bool HasExited => process.HasExited;

        public async Task StopAsync()
        {
            // The process is disposed only after it has stopped; if stopping throws, it is not
            // disposed.
            await process.StopAsync();
            process.Dispose();
        }
    }

    /// <summary>
    /// The port the tunnel listens on.
    /// </summary>
    public required Func<int> ListenPort { get; init; }

    /// <summary>
    /// Picks a free port on loopback.
    /// </summary>
    public Func<int> PickPort { get; init; } = PickLoopbackPort;

    /// <summary>
    /// The path of a configuration file run by the Xray.
    /// </summary>
    public Func<string, string> ConfigPath { get; init; } = name => Utils.GetBinConfigPath(name);

    /// <summary>
    /// Generates the Xray configuration of the exit, without starting anything.
    /// </summary>
    public required Func<AetherExit, int, Task<RetResult>> Generate { get; init; }

    /// <summary>
    /// Starts the Xray with the configuration file.
    /// </summary>
    public required Func<string, Task<IAetherExitProcess?>> StartXray { get; init; }

    /// <summary>
    /// Waits until the Xray answers on the port.
    /// </summary>
    public Func<int, TimeSpan, CancellationToken, Task<bool>> WaitForPort { get; init; }
        = AetherCoreLoad.WaitForPortAsync;

    /// <summary>
    /// How long to wait for the Xray to start listening.
    /// </summary>
    public TimeSpan StartWait { get; init; } = TimeSpan.FromSeconds(5);
}
