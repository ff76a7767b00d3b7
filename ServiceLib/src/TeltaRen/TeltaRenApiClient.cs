/*
 * Finds a working API server address and sends JSON requests to it. Each HTTP reply becomes a
 * TeltaRenApiResponse holding a code, a message and a cloned data node. InitBaseUrlAsync takes the
 * address from, in order, the verified in-memory value, the stored value, a remote config of
 * encoded candidates, or previously known candidates, and pings each before accepting it.
 * SelectBaseUrlAsync then saves it through TeltaRenStorage together with the known-address list
 * and the direct-connect host list. RequestAsync adds the stored bearer token and, on a timeout or
 * exception, switches to another reachable address and retries once. Address state is static, so
 * all instances share it.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Common;

namespace ServiceLib.TeltaRen;

/// <summary>
/// API 客户端：管理 BaseUrl 选择、请求构建、认证头注入
/// </summary>
public sealed class TeltaRenApiClient
{
    private const string ReleaseConfigUrl = "https://config-host.example/app-config.json";
    private const string DebugConfigUrl = "http://203.0.113.10:8000/static/configs.json";
    /// <summary>
    /// Framing text for decoded base_url entries: DecodeUrl requires the decoded text to start with
    /// this value and end with its reverse.
    /// </summary>
    private const string SecretKey = "YOUR_SECRET_KEY";
    /// <summary>
    /// Default user-facing message when a 401 reply carries no usable msg.
    /// </summary>
    private const string UnauthorizedMessage = "登录已失效，请重新登录";
    /// <summary>
    /// Remote JSON document whose base_url array lists the encoded candidate addresses read by
    /// FetchBaseUrlFromConfigAsync.
    /// </summary>
    private const string ConfigUrl = "https://config-host.example/app-config.json";
    /// <summary>
    /// Client serves API and config calls with a 15 second timeout; PingClient uses 3 seconds so
    /// probing many candidates stays quick.
    /// </summary>
    private static readonly HttpClient Client = CreateDirectHttpClient(TimeSpan.FromSeconds(15));
    private static readonly HttpClient PingClient = CreateDirectHttpClient(TimeSpan.FromSeconds(3));
    /// <summary>
    /// Serializes the slow path of InitBaseUrlAsync so that concurrent callers wait for one
    /// selection instead of each fetching the config.
    /// </summary>
    private static readonly SemaphoreSlim BaseUrlLock = new(1, 1);
    /// <summary>
    /// Current address, stored without a trailing slash. BaseUrlVerified becomes true only in
    /// SelectBaseUrlAsync and is cleared by a forced refresh or after five counted failures.
    /// </summary>
    private static string? BaseUrl;
    private static bool BaseUrlVerified;
    /// <summary>
    /// Changed only through Interlocked. RecordRequestFailureAsync triggers a forced refresh when
    /// it reaches 5, and any reply that reaches the success path resets it.
    /// </summary>
    private static int RequestFailureCount;

    /// <summary>
    /// Raised after stored auth is cleared, carrying the server message or UnauthorizedMessage.
    /// </summary>
    public static event Action<string>? UnauthorizedReceived;

    /// <summary>
    /// Both shared clients are built here with UseProxy off, which is why the diagnostics log
    /// reports proxy=disabled.
    /// </summary>
    private static HttpClient CreateDirectHttpClient(TimeSpan timeout)
    {
        // Bypass the local system proxy.
        HttpClient client = new(new SocketsHttpHandler
        {
            UseProxy = false
        })
        {
            Timeout = timeout,
        };
        return client;
    }

    /// <summary>
    /// Without forceRefresh, a lock-free fast path runs first. The same checks repeat after the
    /// lock is taken, because another caller may have selected an address while this one waited.
    /// With forceRefresh, BaseUrl and the flag are cleared first, so both checks are skipped and
    /// the remote config is always consulted.
    /// </summary>
    public async Task<string> InitBaseUrlAsync(bool forceRefresh = false)
    {
        if (!forceRefresh)
        {
            var verifiedUrl = BaseUrl;
            if (BaseUrlVerified && Extension.IsNotEmpty(verifiedUrl))
            {
                // Even a verified address has its host re-ensured in ApiDirectDomains; that call
                // returns without saving when the host is already listed.
                await EnsureBaseUrlInDirectDomainsAsync(verifiedUrl!);
                Logging.SaveLog($"TeltaRenApiClient.BaseUrl.UsingVerified: {verifiedUrl}");
                return verifiedUrl!;
            }

            // Prefers the in-memory address even when unverified, otherwise the stored one; either
            // must answer the ping before it is selected again.
            var cached = Extension.IsNotEmpty(BaseUrl) ? BaseUrl! : TeltaRenStorage.State.BaseUrl;
            if (Extension.IsNotEmpty(cached) && await TestApiAsync(cached!))
            {
                await SelectBaseUrlAsync(cached!, "cached");
                Logging.SaveLog($"TeltaRenApiClient.BaseUrl.UsingCached: {cached}");
                return cached!;
            }

            if (Extension.IsNotEmpty(cached))
            {
                Logging.SaveLog($"TeltaRenApiClient.BaseUrl.CachedUnavailable: {cached}");
            }
        }
        else
        {
            Logging.SaveLog("TeltaRenApiClient.BaseUrl.ForceRefresh");
            BaseUrl = null;
            BaseUrlVerified = false;
        }

        await BaseUrlLock.WaitAsync();
        try
        {
            if (!forceRefresh)
            {
                var verifiedUrl = BaseUrl;
                if (BaseUrlVerified && Extension.IsNotEmpty(verifiedUrl))
                {
                    await EnsureBaseUrlInDirectDomainsAsync(verifiedUrl!);
                    Logging.SaveLog($"TeltaRenApiClient.BaseUrl.UsingVerifiedAfterLock: {verifiedUrl}");
                    return verifiedUrl!;
                }

                // Re-read after acquiring the lock, since a concurrent caller may have just
                // selected and saved an address.
                var cached = Extension.IsNotEmpty(BaseUrl) ? BaseUrl! : TeltaRenStorage.State.BaseUrl;
                if (Extension.IsNotEmpty(cached) && await TestApiAsync(cached!))
                {
                    await SelectBaseUrlAsync(cached!, "cached-after-lock");
                    Logging.SaveLog($"TeltaRenApiClient.BaseUrl.UsingCachedAfterLock: {cached}");
                    return cached!;
                }

                if (Extension.IsNotEmpty(cached))
                {
                    Logging.SaveLog($"TeltaRenApiClient.BaseUrl.CachedUnavailableAfterLock: {cached}");
                }
            }

            try
            {
                // Throws when the config is unreachable, has no decodable entries, or none of its
                // candidates answers the ping.
                var remote = await FetchBaseUrlFromConfigAsync();
                await SelectBaseUrlAsync(remote, "remote-config");
                Logging.SaveLog($"TeltaRenApiClient.BaseUrl.Selected: {remote}");
                return remote;
            }
            catch (Exception remoteEx)
            {
                // Pings the stored known addresses in parallel. If none answers, the config
                // exception is rethrown, so the caller sees why selection failed.
                var known = await FindFirstAvailableBaseUrlAsync(GetKnownBaseUrls());
                if (Extension.IsNotEmpty(known))
                {
                    await SelectBaseUrlAsync(known!, "known-fallback-after-config-failed");
                    Logging.SaveLog($"TeltaRenApiClient.BaseUrl.FallbackAfterConfigFailed: {known}, error={DescribeException(remoteEx)}");
                    return known!;
                }
                throw;
            }
        }
        finally
        {
            BaseUrlLock.Release();
        }
    }

    /// <summary>
    /// 统一 API 请求
    /// </summary>
    /// <param name="url">完整 URL 或路径（相对路径自动拼接 BaseUrl）</param>
    /// <param name="method">HTTP 方法</param>
    /// <param name="data">请求数据（GET 参数或 POST body）</param>
    /// <param name="handleUnauthorized">是否自动处理 401（默认 true）</param>
    public async Task<TeltaRenApiResponse> RequestAsync(string url, string method = "GET", object? data = null, bool handleUnauthorized = true)
        => await RequestAsync(url, method, data, handleUnauthorized, true);

    /// <summary>
    /// allowBaseUrlRetry is true from the public overload and false on the retry call, so a request
    /// is retried at most once.
    /// </summary>
    private async Task<TeltaRenApiResponse> RequestAsync(string url, string method, object? data, bool handleUnauthorized, bool allowBaseUrlRetry)
    {
        // Absolute URLs skip address selection: their base is used only for logging, and their
        // failures are neither retried nor counted.
        var isAbsoluteUrl = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        string? baseUrl = null;
        string finalUrl = url;
        var normalizedMethod = method.ToUpperInvariant();

        try
        {
            baseUrl = isAbsoluteUrl
                ? ExtractBaseUrl(url)
                : await InitBaseUrlAsync();
                
            finalUrl = isAbsoluteUrl ? url : baseUrl.TrimEnd('/') + url;
            // GET data becomes a query string; for every other method, non-null data is sent as a
            // JSON body.
            if (normalizedMethod == "GET" && data != null)
            {
                finalUrl = BuildUrlWithParams(finalUrl, data);
            }

            Logging.SaveLog($"TeltaRenApiClient.Request.Start: method={normalizedMethod}, base={baseUrl}, path={RedactUrl(finalUrl)}");

            using var request = new HttpRequestMessage(new HttpMethod(normalizedMethod), finalUrl);
            request.Headers.TryAddWithoutValidation("Content-Type", "application/json");
            if (Extension.IsNotEmpty(TeltaRenStorage.State.Token))
            {
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {TeltaRenStorage.State.Token}");
            }

            if (normalizedMethod != "GET" && data != null)
            {
                var jsonStr = JsonSerializer.Serialize(data);
                request.Content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
            }

            // A Client timeout surfaces as TaskCanceledException and is handled by the first catch
            // below.
            using var response = await Client.SendAsync(request);
            var raw = await response.Content.ReadAsStringAsync();

            // An HTTP 401 is always returned as Code 401 whatever the body says. Data is taken
            // from the body when it is a JSON object.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Logging.SaveLog($"TeltaRenApiClient.Request.Unauthorized: base={baseUrl}, url={RedactUrl(finalUrl)}");
                var errorNode = TryParseObject(raw);
                var unauthorizedMsg = ReadString(errorNode, "msg", UnauthorizedMessage);
                if (handleUnauthorized)
                {
                    await HandleUnauthorizedAsync(unauthorizedMsg);
                }
                return new TeltaRenApiResponse
                {
                    Code = 401,
                    Msg = unauthorizedMsg,
                    Data = errorNode?["data"]?.DeepClone()
                };
            }

            // For a non-success status, body code and msg win when the body is a JSON object. For
            // example, status 500 with {"code":5001,"msg":"x"} returns Code 5001 and Msg "x".
            if (!response.IsSuccessStatusCode)
            {
                Logging.SaveLog($"TeltaRenApiClient.Request.HttpError: status={(int)response.StatusCode}, base={baseUrl}, url={RedactUrl(finalUrl)}, body={Truncate(raw, 500)}");
                if (!isAbsoluteUrl)
                {
                    await RecordRequestFailureAsync();
                }
                var fallback = TryParseObject(raw);
                if (fallback != null)
                {
                    var code = ReadInt(fallback, "code", (int)response.StatusCode);
                    var msg = ReadString(fallback, "msg", $"HTTP {(int)response.StatusCode}");
                    return new TeltaRenApiResponse
                    {
                        Code = code,
                        Msg = msg,
                        Data = fallback["data"]?.DeepClone()
                    };
                }
                return new TeltaRenApiResponse { Code = (int)response.StatusCode, Msg = $"HTTP {(int)response.StatusCode}" };
            }

            // Any 2xx reply resets the failure counter, even a non-JSON one, which returns the
            // HTTP status with Msg "Invalid JSON".
            var node = TryParseObject(raw);
            if (node == null)
            {
                Logging.SaveLog($"TeltaRenApiClient.Request.InvalidJson: base={baseUrl}, url={RedactUrl(finalUrl)}, body={Truncate(raw, 500)}");
                ResetRequestFailureCount();
                return new TeltaRenApiResponse { Code = (int)response.StatusCode, Msg = "Invalid JSON" };
            }
            ResetRequestFailureCount();

            // The body code falls back to the HTTP status when it is missing or not an integer, so
            // a 200 reply with no code reads as success.
            var apiCode = ReadInt(node, "code", (int)response.StatusCode);
            var apiMsg = ReadString(node, "msg");
            // An API-level 401 inside a 2xx reply clears auth like an HTTP 401 but keeps the
            // body's data, and it still gets logged by the non-200 check below.
            if (apiCode == 401)
            {
                Logging.SaveLog($"TeltaRenApiClient.Request.ApiUnauthorized: base={baseUrl}, url={RedactUrl(finalUrl)}, msg={apiMsg}");
                if (Extension.IsNullOrEmpty(apiMsg))
                {
                    apiMsg = UnauthorizedMessage;
                }
                if (handleUnauthorized)
                {
                    await HandleUnauthorizedAsync(apiMsg);
                }
            }
            if (apiCode != 200)
            {
                Logging.SaveLog($"TeltaRenApiClient.Request.ApiCode: code={apiCode}, base={baseUrl}, url={RedactUrl(finalUrl)}, msg={apiMsg}");
            }

            return new TeltaRenApiResponse
            {
                Code = apiCode,
                Msg = apiMsg,
                Data = node["data"]?.DeepClone()
            };
        }
        catch (TaskCanceledException)
        {
            Logging.SaveLog($"TeltaRenApiClient.Request.Timeout: url={url}, currentBase={BaseUrl ?? TeltaRenStorage.State.BaseUrl ?? string.Empty}");
            await LogNetworkDiagnosticsAsync("Request.Timeout", finalUrl);
            // After a timeout, only these methods are retried, so a POST that may already have
            // reached the server is not resent; it is counted as a failure and returns Code -2.
            if (!isAbsoluteUrl && allowBaseUrlRetry
                && normalizedMethod is "GET" or "HEAD" or "PUT" or "DELETE" or "OPTIONS")
            {
                return await RetryRequestWithFreshBaseUrlAsync(url, method, data, handleUnauthorized, "timeout");
            }
            if (!isAbsoluteUrl)
            {
                await RecordRequestFailureAsync();
            }
            return new TeltaRenApiResponse { Code = -2, Msg = "timeout" };
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TeltaRenApiClient.Request.Exception: method={normalizedMethod}, base={baseUrl ?? BaseUrl ?? TeltaRenStorage.State.BaseUrl ?? string.Empty}, url={RedactUrl(finalUrl)}, rawUrl={url}", ex);
            await LogNetworkDiagnosticsAsync("Request.Exception", finalUrl, ex);
            // Any other exception is retried regardless of method, because the request may never
            // have left the client. Without a retry it returns Code -1 with a user-facing message.
            if (!isAbsoluteUrl && allowBaseUrlRetry)
            {
                return await RetryRequestWithFreshBaseUrlAsync(url, method, data, handleUnauthorized, ex.Message);
            }
            if (!isAbsoluteUrl)
            {
                await RecordRequestFailureAsync();
            }
            return new TeltaRenApiResponse { Code = -1, Msg = GetUserSafeNetworkMessage(ex) };
        }
    }

    /// <summary>
    /// Pings known addresses other than the failing one and falls back to a forced full refresh if
    /// none answers. Refresh errors are only logged, and the original request is then re-sent once
    /// with retries disabled.
    /// </summary>
    private async Task<TeltaRenApiResponse> RetryRequestWithFreshBaseUrlAsync(string url, string method, object? data, bool handleUnauthorized, string reason)
    {
        Logging.SaveLog($"TeltaRenApiClient.Request.RetryWithFreshBaseUrl: url={url}, reason={reason}, oldBase={BaseUrl ?? TeltaRenStorage.State.BaseUrl ?? string.Empty}");
        var oldBaseUrl = BaseUrl ?? TeltaRenStorage.State.BaseUrl;
        try
        {
            // oldBaseUrl is excluded, so a different address wins the race when one is reachable.
            var fallback = await FindFirstAvailableBaseUrlAsync(GetKnownBaseUrls(oldBaseUrl));
            if (Extension.IsNotEmpty(fallback))
            {
                await SelectBaseUrlAsync(fallback!, "known-fallback-after-request-failed");
            }
            else
            {
                await InitBaseUrlAsync(true);
            }
        }
        catch (Exception baseUrlEx)
        {
            Logging.SaveLog("TeltaRenApiClient.Request.RetryBaseUrlRefreshFailed", baseUrlEx);
        }
        // Counts the failed attempt before retrying; the retry's own outcome may reset or
        // increment the counter again.
        await RecordRequestFailureAsync();
        return await RequestAsync(url, method, data, handleUnauthorized, false);
    }

    private static async Task HandleUnauthorizedAsync(string message)
    {
        // Clears stored credentials before notifying listeners, so handlers see the logged-out
        // state.
        await TeltaRenStorage.ClearAuthAsync();
        UnauthorizedReceived?.Invoke(Extension.IsNotEmpty(message) ? message : UnauthorizedMessage);
    }

    private async Task RecordRequestFailureAsync()
    {
        // Increment returns the new value, so only the single call that reaches exactly 5 resets
        // the counter and starts a refresh.
        if (Interlocked.Increment(ref RequestFailureCount) != 5)
        {
            return;
        }

        Interlocked.Exchange(ref RequestFailureCount, 0);
        BaseUrlVerified = false;
        try
        {
            // Refresh errors are swallowed here so the calling request still returns its own
            // response.
            await InitBaseUrlAsync(true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenApiClient.RefreshBaseUrlAfterFailures", ex);
        }
    }

    private static void ResetRequestFailureCount()
    {
        Interlocked.Exchange(ref RequestFailureCount, 0);
    }

    /// <summary>
    /// Returns null for invalid JSON, a JSON null, or a non-object root such as "[1]", where
    /// AsObject throws and the exception is caught.
    /// </summary>
    private static JsonObject? TryParseObject(string raw)
    {
        try
        {
            var node = JsonNode.Parse(raw);
            return node?.AsObject();
        }
        catch
        {
            return null;
        }
    }



    /// <summary>
    /// Logs diagnostics for every failure path and rethrows, so InitBaseUrlAsync can fall back to
    /// known addresses.
    /// </summary>
    private static async Task<string> FetchBaseUrlFromConfigAsync()
    {
        try
        {
            var url = ConfigUrl;
            Logging.SaveLog($"TeltaRenApiClient.Config.Fetch: {url}");
            using var response = await Client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                Logging.SaveLog($"TeltaRenApiClient.Config.HttpError: status={(int)response.StatusCode}, url={url}");
                throw new InvalidOperationException($"Config request failed: {(int)response.StatusCode}");
            }

            var raw = await response.Content.ReadAsStringAsync();
            var obj = TryParseObject(raw);
            // base_url must be an array, otherwise AsArray throws. Entries that fail to decode
            // become null and are dropped, and duplicates are removed case-insensitively.
            var baseUrlNode = obj?["base_url"];
            var candidates = new List<string>();
            if (baseUrlNode != null)
            {
                candidates.AddRange(
                    baseUrlNode.AsArray()
                    .Select(x => DecodeUrl(x?.ToString() ?? string.Empty))
                    .Where(x => Extension.IsNotEmpty(x))
                    .Select(x => x!.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                );
            }

            if (candidates.Count == 0)
            {
                Logging.SaveLog($"TeltaRenApiClient.Config.NoBaseUrlEntries: {url}");
                throw new InvalidOperationException("No base_url entries");
            }
            Logging.SaveLog($"TeltaRenApiClient.Config.Candidates: {string.Join(",", candidates)}");
            // Candidates and their hosts are saved before pinging, so later fallbacks can use them
            // even if none answers now.
            await SaveKnownBaseUrlsAsync(candidates);
            await SaveApiDirectDomainsAsync(candidates);

            var available = await FindFirstAvailableBaseUrlAsync(candidates);
            if (Extension.IsNotEmpty(available))
            {
                return available!;
            }

            Logging.SaveLog($"TeltaRenApiClient.Config.NoAvailableBaseUrl: candidates={string.Join(",", candidates)}");
            throw new InvalidOperationException("No available base_url");
        }
        catch (Exception ex)
        {
            await LogNetworkDiagnosticsAsync("Config.Fetch", ConfigUrl, ex);
            Logging.SaveLog("TeltaRenApiClient.FetchBaseUrlFromConfig", ex);
            throw;
        }
    }

    /// <summary>
    /// Pings all candidates concurrently and returns the first to answer in completion order, not
    /// list order. An empty list returns null immediately.
    /// </summary>
    private static async Task<string?> FindFirstAvailableBaseUrlAsync(List<string> candidates)
    {
        using var cts = new CancellationTokenSource();
        var tasks = candidates.Select(candidate => TestCandidateAsync(candidate, cts.Token)).ToList();

        while (tasks.Count > 0)
        {
            var finished = await Task.WhenAny(tasks);
            tasks.Remove(finished);
            // The finished task is awaited only to read its result; TestCandidateAsync never
            // throws.
            var result = await finished;
            if (Extension.IsNotEmpty(result))
            {
                // Cancels the remaining pings; the token source is disposed when the method
                // returns.
                cts.Cancel();
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns any failure into null, so one bad candidate cannot end the race in
    /// FindFirstAvailableBaseUrlAsync.
    /// </summary>
    private static async Task<string?> TestCandidateAsync(string candidate, CancellationToken token)
    {
        try
        {
            var ok = await TestApiAsync(candidate, token);
            Logging.SaveLog($"TeltaRenApiClient.Ping.Result: base={candidate}, available={ok}");
            return ok ? candidate : null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenApiClient.Ping.Exception: base=" + candidate, ex);
            return null;
        }
    }

    private static List<string> GetKnownBaseUrls(string? exclude = null)
    {
        return new[] { BaseUrl, TeltaRenStorage.State.BaseUrl }
            .Concat(TeltaRenStorage.State.ApiBaseUrls)
            .Where(x => Extension.IsNotEmpty(x))
            .Select(x => x!.Trim().TrimEnd('/'))
            .Where(x => !string.Equals(x, exclude?.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Sets the in-memory and stored address, marks it verified, moves it to the front of the known
    /// list, ensures its host is direct-connect, then saves the state.
    /// </summary>
    private static async Task SelectBaseUrlAsync(string baseUrl, string source)
    {
        BaseUrl = baseUrl.Trim().TrimEnd('/');
        BaseUrlVerified = true;
        TeltaRenStorage.State.BaseUrl = BaseUrl;
        // Prepend followed by Distinct keeps the new address first, ahead of its earlier position.
        var known = GetKnownBaseUrls().Prepend(BaseUrl).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        TeltaRenStorage.State.ApiBaseUrls = known;
        await EnsureBaseUrlInDirectDomainsAsync(BaseUrl);
        await TeltaRenStorage.SaveAsync();
        Logging.SaveLog($"TeltaRenApiClient.BaseUrl.Activated: source={source}, base={BaseUrl}, knownCount={known.Count}");
    }

    private static async Task SaveKnownBaseUrlsAsync(IEnumerable<string> candidates)
    {
        // Replaces the known list with the stored current address followed by the normalized
        // config candidates.
        var known = candidates
            .Where(x => Extension.IsNotEmpty(x))
            .Select(x => x.Trim().TrimEnd('/'))
            .Prepend(TeltaRenStorage.State.BaseUrl ?? string.Empty)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        TeltaRenStorage.State.ApiBaseUrls = known;
        await TeltaRenStorage.SaveAsync();
        Logging.SaveLog($"TeltaRenApiClient.Config.KnownBaseUrls: count={known.Count}");
    }

    private static string? DecodeUrl(string encoded)
    {
        if (Extension.IsNullOrEmpty(encoded))
        {
            return null;
        }

        try
        {
            var decoded = Convert.FromBase64String(encoded.Trim());
            var combined = Encoding.UTF8.GetString(decoded);
            var reversedKey = new string(SecretKey.Reverse().ToArray());
            if (!combined.StartsWith(SecretKey, StringComparison.Ordinal) || !combined.EndsWith(reversedKey, StringComparison.Ordinal))
            {
                Logging.SaveLog("TeltaRenApiClient.DecodeUrl: key mismatch");
                return null;
            }
            return combined[SecretKey.Length..^reversedKey.Length];
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenApiClient.DecodeUrl", ex);
            return null;
        }
    }

    private static async Task SaveApiDirectDomainsAsync(IEnumerable<string> candidates)
    {
        // Replaces the direct-connect list with the lower-cased, sorted hosts of the candidates;
        // when none can be extracted, the existing list is kept.
        var domains = candidates
            .Select(ExtractHost)
            .Where(x => Extension.IsNotEmpty(x))
            .Select(x => x)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (domains.Count == 0)
        {
            return;
        }

        TeltaRenStorage.State.ApiDirectDomains = domains;
        await TeltaRenStorage.SaveAsync();
        Logging.SaveLog("TeltaRenApiClient.Config.ApiDirectDomains: " + string.Join(",", domains));
    }

    /// <summary>
    /// Saves only when the host is missing. On that path the existing entries are also trimmed,
    /// stripped of trailing dots, lower-cased and sorted.
    /// </summary>
    private static async Task EnsureBaseUrlInDirectDomainsAsync(string baseUrl)
    {
        var host = ExtractHost(baseUrl);
        if (Extension.IsNullOrEmpty(host))
        {
            return;
        }

        var domains = TeltaRenStorage.State.ApiDirectDomains ?? new List<string>();
        if (domains.Any(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        domains = domains.Append(host!)
            .Where(x => Extension.IsNotEmpty(x))
            .Select(x => x!.Trim().TrimEnd('.').ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
        TeltaRenStorage.State.ApiDirectDomains = domains;
        await TeltaRenStorage.SaveAsync();
        Logging.SaveLog("TeltaRenApiClient.BaseUrl.ApiDirectDomainsUpdated: " + string.Join(",", domains));
    }

    private static string? ExtractHost(string? url)
    {
        if (Extension.IsNullOrEmpty(url))
        {
            return null;
        }

        var value = url!.Trim();
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            value = "http://" + value;
        }

        try
        {
            var host = new Uri(value).Host.Trim().TrimEnd('.');
            return Extension.IsNotEmpty(host) ? host.ToLowerInvariant() : null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenApiClient.ExtractHost: value=" + url, ex);
            return null;
        }
    }

    private static Task<bool> TestApiAsync(string baseUrl)
    {
        return TestApiAsync(baseUrl, CancellationToken.None);
    }

    /// <summary>
    /// Succeeds only when GET base/api/v1/user/ping returns HTTP 200 and a body code of 200. A
    /// non-JSON body reads as code 0, and cancellation or network errors are logged and return
    /// false.
    /// </summary>
    private static async Task<bool> TestApiAsync(string baseUrl, CancellationToken token)
    {
        if (Extension.IsNullOrEmpty(baseUrl))
        {
            return false;
        }

        try
        {
            var url = baseUrl.TrimEnd('/') + "/api/v1/user/ping";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await PingClient.SendAsync(request, token);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return false;
            }

            var raw = await response.Content.ReadAsStringAsync(token);
            var obj = TryParseObject(raw);
            return ReadInt(obj!, "code", 0) == 200;
        }
        catch (Exception ex)
        {
            await LogNetworkDiagnosticsAsync("Ping.Failed", baseUrl, ex);
            Logging.SaveLog("TeltaRenApiClient.Ping.Failed: base=" + baseUrl + ", error=" + DescribeException(ex));
            return false;
        }
    }

    /// <summary>
    /// Resolves the host with a two-second cap purely for logging and catches its own DNS errors,
    /// so it never throws into the request path.
    /// </summary>
    private static async Task LogNetworkDiagnosticsAsync(string context, string? url, Exception? exception = null)
    {
        var host = ExtractHost(url);
        var exceptionInfo = exception == null ? string.Empty : $", error={DescribeException(exception)}";
        if (Extension.IsNullOrEmpty(host))
        {
            Logging.SaveLog($"TeltaRenApiClient.Network.{context}: invalidUrl={RedactUrl(url)}{exceptionInfo}");
            return;
        }

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host!).WaitAsync(TimeSpan.FromSeconds(2));
            Logging.SaveLog($"TeltaRenApiClient.Network.{context}: host={host}, dns={string.Join(',', addresses.Select(x => x.ToString()))}, proxy=disabled{exceptionInfo}");
        }
        catch (Exception diagnosticEx)
        {
            Logging.SaveLog($"TeltaRenApiClient.Network.{context}.DnsFailed: host={host}, proxy=disabled, dnsError={DescribeException(diagnosticEx)}{exceptionInfo}");
        }
    }

    /// <summary>
    /// Walks the InnerException chain and joins each level with " =&gt; ", adding SocketErrorCode
    /// for socket errors, for example "HttpRequestException:... =&gt;
    /// SocketException:HostNotFound:...".
    /// </summary>
    private static string DescribeException(Exception exception)
    {
        var parts = new List<string>();
        Exception? current = exception;
        while (current != null)
        {
            var socket = current as System.Net.Sockets.SocketException;
            parts.Add(socket == null
                ? $"{current.GetType().Name}:{current.Message}"
                : $"SocketException:{socket.SocketErrorCode}:{socket.Message}");
            current = current.InnerException;
        }
        return string.Join(" => ", parts);
    }

    /// <summary>
    /// A HostNotFound or TryAgain socket error anywhere in the chain gets the name-resolution
    /// message; every other failure gets the generic connection message.
    /// </summary>
    private static string GetUserSafeNetworkMessage(Exception exception)
    {
        Exception? current = exception;
        while (current != null)
        {
            if (current is System.Net.Sockets.SocketException socket
                && socket.SocketErrorCode is System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain)
            {
                return "无法解析接口域名，请检查网络或 DNS 后重试";
            }
            current = current.InnerException;
        }
        return "接口 HTTPS 连接失败，请检查网络后重试";
    }

    /// <summary>
    /// Keeps scheme and authority (host and port); an unparseable input is returned unchanged.
    /// </summary>
    private static string ExtractBaseUrl(string url)
    {
        try
        {
            var u = new Uri(url);
            return u.Scheme + "://" + u.Authority;
        }
        catch
        {
            return url;
        }
    }

    /// <summary>
    /// Drops the query, which may carry parameters: "/a?token=x" becomes "/a?...". A "?" at index 0
    /// leaves the string unchanged.
    /// </summary>
    private static string RedactUrl(string url)
    {
        var queryIndex = url.IndexOf('?');
        return queryIndex > 0 ? url[..queryIndex] + "?..." : url;
    }

    private static string Truncate(string value, int maxLength = 500)
    {
        // For example, with maxLength 3, "abcdef" becomes "abc...".
        return value.Length <= maxLength ? value : value[..maxLength] + "...";
    }

    /// <summary>
    /// Uses "&amp;" when the URL already has a query. Keys and values are escaped and null values
    /// become empty, so "/list" with page 2 and q "a b" gives "/list?page=2&amp;q=a%20b".
    /// </summary>
    private static string BuildUrlWithParams(string url, object data)
    {
        var dict = ToDictionary(data);
        if (dict.Count == 0)
        {
            return url;
        }
        var separator = url.Contains('?') ? "&" : "?";
        var qs = string.Join("&", dict.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value?.ToString() ?? string.Empty)));
        return url + separator + qs;
    }

    /// <summary>
    /// A Dictionary is returned as-is and a read-only dictionary is copied. Other objects go
    /// through a JSON round trip with each value converted to its string form, so nested objects
    /// become their JSON text.
    /// </summary>
    private static Dictionary<string, object?> ToDictionary(object data)
    {
        if (data is Dictionary<string, object?> d)
        {
            return d;
        }
        if (data is IReadOnlyDictionary<string, object?> rd)
        {
            return rd.ToDictionary(x => x.Key, x => x.Value);
        }
        var node = JsonNode.Parse(JsonSerializer.Serialize(data))?.AsObject();
        return node?.ToDictionary(x => x.Key, x => (object?)x.Value?.ToString()) ?? new Dictionary<string, object?>();
    }

    /// <summary>
    /// A missing key or JSON null returns fallback; otherwise the node's text form is returned, so
    /// the number 5 reads as "5".
    /// </summary>
    internal static string ReadString(JsonObject? obj, string key, string fallback = "")
    {
        if (obj == null || obj[key] == null)
        {
            return fallback;
        }
        return obj[key]!.GetValueKind() == JsonValueKind.Null ? fallback : obj[key]!.ToString();
    }

    /// <summary>
    /// Parses the node's text, so both 200 and "200" read as 200, while 200.5 or an out-of-range
    /// number returns fallback.
    /// </summary>
    internal static int ReadInt(JsonObject? obj, string key, int fallback = 0)
    {
        if (obj == null || obj[key] == null)
        {
            return fallback;
        }
        return int.TryParse(obj[key]!.ToString(), out var v) ? v : fallback;
    }

    /// <summary>
    /// Same lookup and text-parse rule as ReadInt, with the wider long range.
    /// </summary>
    internal static long ReadLong(JsonObject? obj, string key, long fallback = 0)
    {
        if (obj == null || obj[key] == null)
        {
            return fallback;
        }
        return long.TryParse(obj[key]!.ToString(), out var v) ? v : fallback;
    }

    /// <summary>
    /// Same lookup and text-parse rule, parsing the text as a double.
    /// </summary>
    internal static double ReadDouble(JsonObject? obj, string key, double fallback = 0)
    {
        if (obj == null || obj[key] == null)
        {
            return fallback;
        }
        return double.TryParse(obj[key]!.ToString(), out var v) ? v : fallback;
    }
}
