using System.Net;
using System.Text;

namespace ServiceLib.Tests.App;

/// <summary>
/// A loopback HTTP server for the app tests: each path answers with the body (and headers) the
/// test put there, everything else 404.
/// </summary>
public sealed class AppLoopback : IDisposable
{
    private readonly HttpListener _http = new();
    public Dictionary<string, (string Body, Dictionary<string, string>? Headers)> Routes { get; } = [];
    public int Port { get; }

    public AppLoopback()
    {
        Port = Utils.GetFreePort(31000 + Random.Shared.Next(2000));
        _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _http.Start();
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                try
                {
                    var ctx = await _http.GetContextAsync();
                    var found = Routes.TryGetValue(ctx.Request.Url!.AbsolutePath, out var route);
                    ctx.Response.StatusCode = found ? 200 : 404;
                    foreach (var (k, v) in route.Headers ?? [])
                    {
                        ctx.Response.AddHeader(k, v);
                    }
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(found ? route.Body : ""));
                    ctx.Response.Close();
                }
                catch
                {
                }
            }
        });
    }

    public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

    public void Dispose() => _http.Close();
}

/// <summary>
/// The app tests change the app-wide config, the default server, the active routing and the
/// status bar's reload requests: they run alone, after the parallel tests.
/// </summary>
[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection;
