/*
 * Fetches remote files and text over one HttpClient per instance, optionally routed through the
 * local web proxy. A caller gets an instance from CreateDownloadServiceWithCheck, subscribes to
 * UpdateCompleted and Error, then calls DownloadFileAsync or TryDownloadString, and disposes the
 * service to release the client. Exceptions raised inside either download method are reported
 * through Error instead of being thrown, and TryDownloadString also returns null.
 */
namespace ServiceLib.Services;

public partial class DownloadResultEventArgs(bool success, string? msg) : EventArgs
{
    public bool Success { get; } = success;
    public string? Msg { get; } = msg;
}

/// <summary>
/// Downloads files and text, directly or through the local proxy.
/// </summary>
public sealed partial class DownloadService : IDisposable
{
    public event EventHandler<DownloadResultEventArgs>? UpdateCompleted;
    public event ErrorEventHandler? Error;

    private readonly HttpClient _client;

    private DownloadService(bool viaProxy)
    {
        var handler = new SocketsHttpHandler();
        // The proxy is set only when viaProxy is true; otherwise the handler keeps its own
        // defaults.
        if (viaProxy)
        {
            handler.Proxy = AppManager.Instance.GetLocalWebProxy();
            handler.UseProxy = true;
        }
        _client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        _client.DefaultRequestHeaders.UserAgent.TryParseAdd($"{Global.AppName}/{Utils.GetVersion(false)}");
    }

    /// <summary>
    /// A service that goes through the local proxy when asked and the core is running, else direct.
    /// </summary>
    public static Task<DownloadService> CreateDownloadServiceWithCheck(bool viaProxy)
        => Task.FromResult(new DownloadService(viaProxy && CoreManager.Instance.IsCoreRunning));

    /// <summary>
    /// Downloads the request's URL to its file, reporting "| done/total" progress and the end.
    /// </summary>
    public async Task DownloadFileAsync(FileDownloadRequest request, CancellationToken token)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed chunk
            // by chunk instead of being buffered whole in memory.
            using var response = await _client.GetAsync(request.FileUrl, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // With no Content-Length header the total is -1, so progress then reads like "|
            // 81920/-1".
            var total = response.Content.Headers.ContentLength ?? -1;
            await using var source = await response.Content.ReadAsStreamAsync(token);
            // The data goes to a .tmp file that is moved onto FilePath only after the whole body
            // has been read, so FilePath is never replaced by a partial download.
            var temp = request.FilePath + ".tmp";
            await using (var target = File.Create(temp))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    done += read;
                    // Progress is raised after every chunk with Success false; only the final
                    // event has Success true, and it carries the file path instead of a count.
                    UpdateCompleted?.Invoke(this, new DownloadResultEventArgs(false, $"| {done}/{total}"));
                }
            }
            // The overwrite flag replaces any file already at FilePath.
            File.Move(temp, request.FilePath, true);
            UpdateCompleted?.Invoke(this, new DownloadResultEventArgs(true, request.FilePath));
        }
        catch (Exception ex)
        {
            // Cancellation through the token also ends up here, reported as an error.
            Error?.Invoke(this, new ErrorEventArgs(ex));
        }
    }

    /// <summary>
    /// The text at the URL, or null on failure.
    /// </summary>
    public async Task<string?> TryDownloadString(string url, string? userAgent, CancellationToken token = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // A non-empty userAgent is added to this request only, without header validation, so
            // unusual agent strings are not rejected.
            if (userAgent.IsNotEmpty())
            {
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            }
            using var response = await _client.SendAsync(request, token);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(token);
        }
        catch (Exception ex)
        {
            Error?.Invoke(this, new ErrorEventArgs(ex));
            return null;
        }
    }

    public void Dispose() => _client.Dispose();
}
