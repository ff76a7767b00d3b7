// The bounded HTTP reads Gardarex makes to outside servers (update sources, IP lookup, partner
// API, update reports): a size cap on every answer, time limits, and the local proxy as a route.
using System.Net.Http;
using System.Net.Http.Headers;

namespace ServiceLib;

public static class GardarexHttp
{
    /// <summary>How long a connection may take, and the whole request.</summary>
    public sealed record Limits(TimeSpan Connect, TimeSpan Total);

    /// <summary>For probes that should give way quickly to the next source.</summary>
    public static readonly Limits Quick = new(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(12));

    public static readonly Limits Normal = new(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(60));

    /// <summary>
    /// Status is null when no HTTP answer came at all. Body holds what the server sent, within the
    /// cap, whatever the status; Ok needs a 2xx status and a body.
    /// </summary>
    public sealed record Result(HttpStatusCode? Status, byte[]? Body, string? Error)
    {
        public bool Ok => Status is >= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices && Body != null;
        public bool NotFound => Status == HttpStatusCode.NotFound;
    }

    /// <param name="refusedOnly">the direct try of a route that has a fallback: a short connect limit, so a blocked route gives way quickly</param>
    public static Task<Result> GetAsync(string url, IWebProxy? proxy, int maxBytes, CancellationToken cancellationToken = default,
        string? bearerToken = null, bool refusedOnly = false, Limits? limits = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (bearerToken.IsNotEmpty())
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }
        var use = limits ?? Normal;
        return SendAsync(request, proxy, maxBytes, refusedOnly ? use with { Connect = TimeSpan.FromSeconds(Math.Min(5, use.Connect.TotalSeconds)) } : use, cancellationToken);
    }

    public static Task<Result> PostJsonAsync(string url, string json, int maxBytes, CancellationToken cancellationToken)
        => SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") },
            null, maxBytes, Normal, cancellationToken);

    /// <summary>The local proxy of the running core (its SOCKS port answers on 127.0.0.1), or null.</summary>
    public static async Task<IWebProxy?> LocalProxyAsync(CancellationToken cancellationToken)
    {
        var port = AppManager.Instance.Config?.Inbound.FirstOrDefault()?.LocalPort ?? 0;
        if (port <= 0 || !CoreManager.Instance.IsCoreAlive)
        {
            return null;
        }
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(TimeSpan.FromMilliseconds(500));
            await socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), limit.Token);
            return new WebProxy($"socks5://127.0.0.1:{port}");
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return null;
        }
    }

    private static async Task<Result> SendAsync(HttpRequestMessage request, IWebProxy? proxy, int maxBytes, Limits limits, CancellationToken cancellationToken)
    {
        using var _ = request;
        using var handler = new SocketsHttpHandler
        {
            Proxy = proxy,
            UseProxy = proxy != null,
            ConnectTimeout = limits.Connect,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 3,
        };
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Gardarex/{GardarexInfo.Version}");
        using var total = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        total.CancelAfter(limits.Total);
        try
        {
            using var answer = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, total.Token);
            if (answer.Content.Headers.ContentLength > maxBytes)
            {
                return new Result(answer.StatusCode, null, $"the answer is larger than {maxBytes} bytes");
            }
            await using var stream = await answer.Content.ReadAsStreamAsync(total.Token);
            using var body = new MemoryStream();
            var buffer = new byte[16384];
            int read;
            while ((read = await stream.ReadAsync(buffer, total.Token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    return new Result(answer.StatusCode, null, $"the answer is larger than {maxBytes} bytes");
                }
                body.Write(buffer, 0, read);
            }
            return new Result(answer.StatusCode, body.ToArray(), answer.IsSuccessStatusCode ? null : $"HTTP {(int)answer.StatusCode}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new Result(null, null, "no answer in time");
        }
        catch (HttpRequestException ex)
        {
            return new Result(ex.StatusCode, null, ex.Message);
        }
    }
}
