using System.Net;
using System.Net.Sockets;
using System.Text;
using ServiceLib.Models.CoreConfigs;

namespace ServiceLib.Tests.Velo;

/// <summary>Tests that start velocore (the stand-in) share CoreManager, so they run one at a time.</summary>
[CollectionDefinition("CoreManager", DisableParallelization = true)]
public class CoreManagerCollection;

internal static class VeloKit
{
    /// <summary>Puts the velocore stand-in (built beside the tests) where the app looks for it.</summary>
    public static void InstallCore()
    {
        var target = Path.GetDirectoryName(Utils.GetBinPath(Utils.GetExeName("velocore"), "velocore"))!;
        foreach (var file in new[] { Utils.GetExeName("velocore"), "velocore.dll", "velocore.runtimeconfig.json", "velocore.deps.json" })
        {
            var (from, to) = (Path.Combine(AppContext.BaseDirectory, file), Path.Combine(target, file));
            if (!File.Exists(to) || File.GetLastWriteTimeUtc(to) < File.GetLastWriteTimeUtc(from))
            {
                File.Copy(from, to, true);
            }
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A copy of the app config with loopback-only settings, no remote rule lists and no system DNS.</summary>
    public static Config NewConfig(string probeUrl = "http://127.0.0.1:9/generate_204")
    {
        var config = JsonUtils.DeepCopy(AppManager.Instance.Config);
        var inbound = config.Inbound[0];
        inbound.LocalPort = FreePort();
        inbound.AllowLANConn = false;
        inbound.SecondLocalPortEnabled = false;
        config.CoreBasicItem.VeloRoutingRules = "RULE-SET,LAN,DIRECT\nFINAL,proxy";
        config.CoreBasicItem.BindInterface = "";
        config.SpeedTestItem.SpeedPingTestUrl = probeUrl;
        config.VeloDNSItem = new() { IncludeSystemDNS = false };
        config.SimpleDNSItem.UseSystemHosts = false;
        config.SimpleDNSItem.AddCommonHosts = false;
        config.SimpleDNSItem.Hosts = "";
        config.ClashUIItem.RuleMode = ERuleMode.Rule;
        config.TunModeItem.EnableTun = false;
        return config;
    }

    public static ProfileItem Node(EConfigType type, int port, string remarks = "", string address = "127.0.0.1") => new()
    {
        IndexId = Guid.NewGuid().ToString("N"),
        ConfigType = type,
        CoreType = ECoreType.velocore,
        Remarks = remarks.Length > 0 ? remarks : "velo-" + Guid.NewGuid().ToString("N")[..6],
        Address = address,
        Port = port,
        Password = "pw",
        Subid = "",
    };

    public static CoreConfigContext Context(Config config, ProfileItem node) => new()
    {
        Node = node,
        RunCoreType = ECoreType.velocore,
        AppConfig = config,
        SimpleDnsItem = config.SimpleDNSItem,
    };
}

/// <summary>
/// Loopback TCP server: accepts connections (a "proxy server" for delay tests) and answers HTTP
/// requests with the body registered for the path (204 when none).
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public readonly Dictionary<string, byte[]> Bodies = new();
    public int Requests;

    public LoopbackServer()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one) == 0) return;
                head.Append((char)one[0]);
            }
            Interlocked.Increment(ref Requests);
            var path = head.ToString().Split(' ')[1];
            var body = Bodies.GetValueOrDefault(path);
            var status = body is null ? "204 No Content" : "200 OK";
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
            if (body is not null) await stream.WriteAsync(body);
        }
        catch (IOException)
        {
        }
    }

    public void Dispose() => _listener.Stop();
}
