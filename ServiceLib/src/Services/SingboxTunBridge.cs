/*
 * Launches a helper process and drives it over a named pipe to run a TUN bridge, asking for
 * elevation through the shell only when the current process is not an administrator. StartAsync
 * serializes the options to JSON and creates a pipe only the current user can open. It checks that
 * the connected client is the launched process, sends the options as one line and requires a
 * one-line JSON reply with "ready" true. A background watcher raises UnexpectedlyStopped if that
 * process exits without StopAsync. StopAsync sends "stop", keeps the reply's "logs" in LastOutput,
 * then tears everything down. CreateOptions builds the options from config.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalraRia.TunBridge;

namespace ServiceLib.Services;

public sealed class SingboxTunBridge
{
    /// <summary>
    /// Injectable so callers can replace process creation; defaults to Process.Start.
    /// </summary>
    private readonly Func<ProcessStartInfo, Process> _launch;
    private readonly Func<bool> _isAdministrator;
    private NamedPipeServerStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private Process? _broker;
    /// <summary>
    /// JSON of the options the running bridge was started with, compared in StartAsync to skip an
    /// identical restart; cleared once the helper has been waited for.
    /// </summary>
    private string? _options;
    /// <summary>
    /// Set by every StopAsync so the exit watcher can tell a requested stop from a crash.
    /// </summary>
    private bool _stopping;

    public SingboxTunBridge(Func<ProcessStartInfo, Process>? launch = null, Func<bool>? isAdministrator = null)
    {
        _launch = launch ?? Process.Start;
        _isAdministrator = isAdministrator ?? Utils.IsAdministrator;
    }

    public event Action? UnexpectedlyStopped;

    /// <summary>
    /// Both the pipe connection and the helper process must be alive.
    /// </summary>
    public bool IsRunning => _pipe?.IsConnected == true && _broker is { HasExited: false };
    public int? BrokerId => IsRunning ? _broker?.Id : null;
    public string? LastOutput { get; private set; }

    public static bool UseFor(ServiceLib.Models.Configs.Config config, bool windows) =>
        windows && !config.TunModeItem.UseNativeVeloTun;

    public static TunBridgeOptions CreateOptions(
        ServiceLib.Models.Configs.Config config,
        int port,
        string workingDirectory,
        IEnumerable<string>? realDomains = null)
    {
        var raw = VeloDnsSettings.ForConfig(config, false).Item1;
        // Keeps the non-DoH entries of the comma-separated DNS list.
        var remotes = raw.Split(',', StringSplitOptions.TrimEntries).Where(s => !s.StartsWith("https://", StringComparison.Ordinal)).ToArray();
        var primary = remotes.FirstOrDefault(s => s.StartsWith("tcp://", StringComparison.Ordinal))?? remotes.FirstOrDefault() ?? "tcp://119.29.29.29";
        var type = primary.StartsWith("tcp://", StringComparison.Ordinal) ? "tcp" : "udp";
        var hostText = primary.Replace("tcp://", "").Replace("udp://", "");
        var dns = IPAddress.TryParse(hostText, out var address) ? new IPEndPoint(address, 53) : IPEndPoint.Parse(hostText);
        // Hosts of the DoH URLs are passed on as RealDomains.
        var doh = raw.Split(',', StringSplitOptions.TrimEntries).Where(s => s.StartsWith("https://", StringComparison.Ordinal)).Select(s => new Uri(s).Host);
        // MTU falls back to 1500 when not positive and the stack to "mixed" when empty;
        // RealDomains is de-duplicated and sorted case-insensitively so equal inputs serialize
        // identically for StartAsync's comparison.
        return new TunBridgeOptions
        {
            SocksPort = port,
            WorkingDirectory = Path.GetFullPath(workingDirectory),
            Mtu = config.TunModeItem.Mtu > 0 ? config.TunModeItem.Mtu : 1500,
            Stack = config.TunModeItem.Stack.NullIfEmpty() ?? "mixed",
            AutoRoute = config.TunModeItem.AutoRoute,
            StrictRoute = config.TunModeItem.StrictRoute,
            Ipv6 = config.TunModeItem.EnableIPv6Address,
            Sniff = config.Inbound[0].SniffingEnabled,
            ExcludeAddresses = config.TunModeItem.RouteExcludeAddress?.ToArray() ?? [],
            DnsServer = dns.Address.ToString(),
            DnsPort = dns.Port,
            DnsType = type,
            RealDomains = (realDomains ?? []).Concat(doh)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    /// <summary>
    /// Returns the process id of the client connected to the server end of the pipe handle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint pid);

    public async Task StartAsync(TunBridgeOptions options, string? helperPath = null)
    {
        var optionsJson = JsonSerializer.Serialize(options);
        if (IsRunning && _options == optionsJson)
        {
            return;
        }
        // StopAsync sets _stopping, so it is reset afterwards for the new session.
        await StopAsync();
        _stopping = false;
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }
        helperPath ??= Utils.GetBaseDirectory("AmazTool.exe");
        if (!File.Exists(helperPath))
        {
            throw new FileNotFoundException("TUN 提权助手不存在。");
        }
        // A fresh random pipe name per start keeps sessions apart.
        var pipeName = "ralraria-tun-" + Guid.NewGuid().ToString("N");
        // One instance only, restricted to the current user.
        _pipe = new(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            var start = new ProcessStartInfo(helperPath)
            {
                UseShellExecute = true,
                Verb = _isAdministrator() ? "" : "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(helperPath)!,
                Arguments = $"tun-bridge {pipeName} {Environment.ProcessId}"
            };
            // Runs the launch off the caller's thread; a null process becomes an IOException.
            _broker = await Task.Run(() => _launch(start)) ?? throw new IOException("TUN 提权助手未启动。");
            UInt32 actualPipeProcessId;
            // One 20-second budget covers both the connection and the ready reply.
            using(var startupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                await _pipe.WaitForConnectionAsync(startupTimeout.Token);
                // Rejects any client whose process id differs from the launched helper.
                if (!GetNamedPipeClientProcessId(_pipe.SafePipeHandle.DangerousGetHandle(), out actualPipeProcessId) ||
                    actualPipeProcessId != _broker.Id)
                {
                    throw new IOException("TUN 提权助手身份不匹配。");
                }
                // leaveOpen keeps the pipe alive when these streams are disposed; the pipe is
                // disposed separately in StopAsync.
                _reader = new(_pipe, new UTF8Encoding(false), true, -1, true);
                _writer = new(_pipe, new UTF8Encoding(false), -1, true) { AutoFlush = true };
                await _writer.WriteLineAsync(optionsJson);
                var readyLine = await _reader.ReadLineAsync(startupTimeout.Token);
                var ready = readyLine == null ? null : JsonNode.Parse(readyLine);
                // A missing line, a reply without ready true, or unparseable JSON all fail, with
                // the helper's "error" text used when present.
                if (ready?["ready"]?.GetValue<bool>() != true)
                {
                    throw new IOException(ready?["error"]?.GetValue<string>() ?? "TUN 中转未就绪。");
                }
            }
            _options = optionsJson;
            Logging.SaveLog("TUN bridge: sing-box ready; GUI and main core retained.");
            // The watcher compares against this captured instance, so a helper replaced by a later
            // start raises nothing.
            var broker = _broker;
            _ = Task.Run(async () =>
            {
                try
                {
                    await broker.WaitForExitAsync();
                    if (!_stopping && _broker == broker)
                    {
                        UnexpectedlyStopped?.Invoke();
                    }
                }
                catch(InvalidOperationException) { }
            });
        }
        catch (Exception ex)
        {
            // Tears down partial state, then rethrows with the original stack trace.
            await StopAsync();
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }

    public async Task StopAsync()
    {
        _stopping = true;
        try
        {
            // Graceful stop: the helper has 8 seconds to answer; any failure here is ignored so
            // teardown continues.
            if (_writer != null && _pipe?.IsConnected == true)
            {
                await _writer.WriteLineAsync("stop");
                using var output = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var line = _reader == null ? null : await _reader.ReadLineAsync(output.Token);
                LastOutput = line == null ? null : JsonNode.Parse(line)?["logs"]?.ToJsonString();
            }
        }
        catch { }
        try
        {
            // Disposal errors from a broken pipe are ignored.
            _writer?.Dispose();
        }
        catch(IOException) { }
        try
        {
            _reader?.Dispose();
        }
        catch(IOException) { }
        _writer = null;
        _reader = null;
        _pipe?.Dispose();
        _pipe = null;
        if (_broker != null)
        {
            try
            {
                // On timeout an IOException is thrown, but the finally still disposes the helper
                // and clears the options so a later start is not skipped.
                using var exit = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await _broker.WaitForExitAsync(exit.Token);
            }
            catch (OperationCanceledException) { throw new IOException("TUN 助手退出超时，请勿重复开启。"); }
            finally
            {
                _broker.Dispose();
                _broker = null;
                _options = null;
            }
        }
    }
}
