using System.Diagnostics;
using System.Net;
using System.Text;

namespace ServiceLib.Tests.Base;

/// <summary>
/// What the base tests run against, all on 127.0.0.1: an HTTP server (ping target, a body to
/// download, a subscription) and a v2ray server core with a vmess inbound and a freedom
/// outbound, so a client core started by the app proxies for real.
/// </summary>
public sealed class LoopbackServers : IDisposable
{
    public string VmessId { get; } = Guid.NewGuid().ToString();
    public int VmessPort { get; }
    public int HttpPort { get; }
    public string Url(string path) => $"http://127.0.0.1:{HttpPort}/{path}";
    public string? LastUserAgent { get; private set; }

    /// <summary>
    /// Body served at /sub, and the subscription-userinfo header sent with it.
    /// </summary>
    public string SubBody { get; set; } = string.Empty;
    public const string UserInfo = "upload=100; download=200; total=10000; expire=4102444800";

    private readonly HttpListener _http = new();
    private readonly Process? _server;

    public LoopbackServers()
    {
        HttpPort = Utils.GetFreePort(30000);
        _http.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
        _http.Start();
        _ = Task.Run(Serve);

        VmessPort = Utils.GetFreePort(HttpPort + 1);
        var exe = CoreInfoManager.Instance.GetCoreExecFile(CoreInfoManager.Instance.GetCoreInfo(ECoreType.Xray), out _);
        if (exe.Length == 0)
        {
            return;
        }
        var file = Path.Combine(Path.GetTempPath(), $"vmess-server-{VmessPort}.json");
        File.WriteAllText(file, $$$"""
            {"inbounds":[{"listen":"127.0.0.1","port":{{{VmessPort}}},"protocol":"vmess","settings":{"clients":[{"id":"{{{VmessId}}}","alterId":0}]}}],
             "outbounds":[{"protocol":"freedom"}]}
            """);
        var args = CoreInfoManager.Instance.GetCoreArguments(CoreInfoManager.Instance.GetCoreInfo(ECoreType.Xray)!, exe);
        _server = Process.Start(new ProcessStartInfo(exe, string.Format(args, file)) { RedirectStandardOutput = true, RedirectStandardError = true });
        _server!.OutputDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        WaitForPort(VmessPort);
    }

    public static void WaitForPort(int port)
    {
        for (var i = 0; i < 50; i++)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient("127.0.0.1", port);
                return;
            }
            catch (System.Net.Sockets.SocketException)
            {
                Thread.Sleep(100);
            }
        }
    }

    private async Task Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _http.GetContextAsync();
            }
            catch
            {
                return;
            }
            var path = ctx.Request.Url!.AbsolutePath.Trim('/');
            LastUserAgent = ctx.Request.UserAgent;
            var body = path switch
            {
                "sub" => Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(SubBody))),
                "data" => new byte[256 * 1024],
                _ => [],
            };
            ctx.Response.StatusCode = path switch { "ping" => 204, "sub" or "data" => 200, _ => 404 };
            if (path == "sub")
            {
                ctx.Response.AddHeader("subscription-userinfo", UserInfo);
            }
            if (body.Length > 0)
            {
                await ctx.Response.OutputStream.WriteAsync(body);
            }
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _http.Close();
        if (_server is { HasExited: false })
        {
            _server.Kill();
        }
        _server?.Dispose();
    }
}

/// <summary>
/// Tests that run the shared core, change the shared config or a process-wide hook: they run
/// alone, after the parallel tests, so no other family's test starts or stops the core under them.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class SharedStateCollection
{
    public const string Name = "Base shared state";
}
