/*
 * Picks and keeps a working API base address, then sends JSON requests through it. Candidate bases
 * come from a remote config list whose entries are Base64-wrapped, or from bases stored in
 * TorlaVikStorage, and each is checked with a ping. The chosen base, the known list and the
 * direct-connection host list are all written back to storage. All state is static, so every
 * instance shares one base, one failure counter and one selection lock. Requests on relative paths
 * count failures and switch bases after timeouts, exceptions or five failures in a row; absolute
 * URLs skip both.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Common;

namespace ServiceLib.TorlaVik;

/// <summary>
/// Instances hold no state of their own, so creating several changes nothing about which base is in
/// use.
/// </summary>
public sealed class TorlaVikApiClient
{
    /// <summary>
    /// Used for normal API calls and the config download; a timeout on it surfaces as
    /// TaskCanceledException, which RequestAsync handles separately.
    /// </summary>
    private static readonly HttpClient Client = CreateDirectHttpClient(TimeSpan.FromSeconds(15));
    /// <summary>
    /// A shorter timeout so that checking several candidate bases does not hold up a request for
    /// long.
    /// </summary>
    private static readonly HttpClient PingClient = CreateDirectHttpClient(TimeSpan.FromSeconds(3));
    /// <summary>
    /// Ensures only one caller at a time runs the slow part of InitBaseUrlAsync (config download
    /// and candidate pinging).
    /// </summary>
    private static readonly SemaphoreSlim BaseUrlLock = new(1, 1);
    private const string ReleaseConfigUrl = "https://configs.example/configs.json";
    private const string DebugConfigUrl = "http://192.168.0.116:8000/static/configs.json";
    /// <summary>
    /// Framing text for config entries: a decoded entry must start with this value and end with its
    /// reverse, and only the text between them is kept.
    /// </summary>
    private const string SecretKey = "YOUR_SECRET_KEY";
    private const string UnauthorizedMessage = "登录已失效，请重新登录";
    private const string ConfigUrl = ReleaseConfigUrl;
    /// <summary>
    /// Held without trailing slash once chosen; null until a base is picked or after a forced
    /// refresh.
    /// </summary>
    private static string? BaseUrl;
    /// <summary>
    /// True only after SelectBaseUrlAsync, meaning BaseUrl already passed a ping or came from
    /// config; lets later calls return it without pinging again.
    /// </summary>
    private static bool BaseUrlVerified;
    /// <summary>
    /// Consecutive failed relative requests, changed only through Interlocked;
    /// RecordRequestFailureAsync resets it on the fifth.
    /// </summary>
    private static int RequestFailureCount;

    /// <summary>
    /// Raised after stored auth is cleared, with the server message or the default text when that
    /// message is empty.
    /// </summary>
    public static event Action<string>? UnauthorizedReceived;

    /// <summary>
    /// Proxy use is turned off so API and ping traffic connect directly, which is why the
    /// diagnostics log says proxy=disabled.
    /// </summary>
    private static HttpClient CreateDirectHttpClient(TimeSpan timeout)
    {
        return new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = timeout };
    }

    public async Task<string> InitBaseUrlAsync(bool forceRefresh = false)
    {
        // Fast path without the lock: a verified base is returned at once, otherwise the in-memory
        // or stored base is pinged first.
        if (!forceRefresh)
        {
            var verifiedUrl = BaseUrl;
            if (BaseUrlVerified && verifiedUrl.IsNotEmpty())
            {
                await EnsureBaseUrlInDirectDomainsAsync(verifiedUrl);
                Logging.SaveLog($"TorlaVikApiClient.BaseUrl.UsingVerified: {verifiedUrl}");
                return verifiedUrl;
            }

            // An in-memory base that is set but unverified takes priority over the stored one.
            var cached = BaseUrl.IsNotEmpty() ? BaseUrl : TorlaVikStorage.State.BaseUrl;
            if (cached.IsNotEmpty() && await TestApiAsync(cached))
            {
                await SelectBaseUrlAsync(cached, "cached");
                Logging.SaveLog($"TorlaVikApiClient.BaseUrl.UsingCached: {cached}");
                return cached;
            }

            if (cached.IsNotEmpty())
            {
                Logging.SaveLog($"TorlaVikApiClient.BaseUrl.CachedUnavailable: {cached}");
            }
        }
        else
        {
            Logging.SaveLog("TorlaVikApiClient.BaseUrl.ForceRefresh");
            // Clearing both fields means other callers also stop taking the verified fast path and
            // fall through to the lock.
            BaseUrl = null;
            BaseUrlVerified = false;
        }

        await BaseUrlLock.WaitAsync();
        try
        {
            // Checks again under the lock, since another caller may have chosen a base while this
            // one waited; without this, every waiter would download the config again.
            if (!forceRefresh)
            {
                var verifiedUrl = BaseUrl;
                if (BaseUrlVerified && verifiedUrl.IsNotEmpty())
                {
                    await EnsureBaseUrlInDirectDomainsAsync(verifiedUrl);
                    Logging.SaveLog($"TorlaVikApiClient.BaseUrl.UsingVerifiedAfterLock: {verifiedUrl}");
                    return verifiedUrl;
                }

                var cached = BaseUrl.IsNotEmpty() ? BaseUrl : TorlaVikStorage.State.BaseUrl;
                if (cached.IsNotEmpty() && await TestApiAsync(cached))
                {
                    await SelectBaseUrlAsync(cached, "cached-after-lock");
                    Logging.SaveLog($"TorlaVikApiClient.BaseUrl.UsingCachedAfterLock: {cached}");
                    return cached;
                }

                if (cached.IsNotEmpty())
                {
                    Logging.SaveLog($"TorlaVikApiClient.BaseUrl.CachedUnavailableAfterLock: {cached}");
                }
            }

            // Config download tries candidates and stores them; if it fails for any reason,
            // previously known bases are raced instead.
            try
            {
                var firstAvailable = await FetchBaseUrlFromConfigAsync();
                await SelectBaseUrlAsync(firstAvailable, "remote-config");
                Logging.SaveLog($"TorlaVikApiClient.BaseUrl.Selected: {firstAvailable}");
                return firstAvailable;
            }
            catch (Exception ex)
            {
                // 配置请求失败时，用本地缓存的域名列表兜底，避免整组接口报错。
                var fallback = await FindFirstAvailableBaseUrlAsync(GetKnownBaseUrls());
                if (fallback.IsNotEmpty())
                {
                    await SelectBaseUrlAsync(fallback, "known-fallback-after-config-failed");
                    Logging.SaveLog($"TorlaVikApiClient.BaseUrl.FallbackAfterConfigFailed: {fallback}, error={DescribeException(ex)}");
                    return fallback;
                }
                // Rethrows the config failure when no known base answers the ping, so the caller
                // sees why remote selection failed.
                throw;
            }
        }
        finally
        {
            BaseUrlLock.Release();
        }
    }

    /// <summary>
    /// Public entry point; allows one base switch and retry when a relative request times out or
    /// throws.
    /// </summary>
    public async Task<TorlaVikApiResponse> RequestAsync(
        string url,
        string method = "GET",
        object? data = null,
        bool handleUnauthorized = true)
    {
        return await RequestAsync(url, method, data, handleUnauthorized, true);
    }

    private async Task<TorlaVikApiResponse> RequestAsync(
        string url,
        string method,
        object? data,
        bool handleUnauthorized,
        bool allowBaseUrlRetry)
    {
        // Absolute URLs are sent as given: their base is taken from the URL itself, and they never
        // count failures or trigger a retry.
        var isAbsoluteUrl = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        string? baseUrl = null;
        var finalUrl = url;
        var normalizedMethod = method.ToUpperInvariant();

        try
        {
            baseUrl = isAbsoluteUrl ? ExtractBaseUrl(url) : await InitBaseUrlAsync();
            finalUrl = isAbsoluteUrl ? url : baseUrl.TrimEnd('/') + url;

            // For GET, data goes into the query string; for other methods it is serialized as the
            // JSON body further down.
            if (normalizedMethod == "GET" && data != null)
            {
                finalUrl = BuildUrlWithParams(finalUrl, data);
            }
            Logging.SaveLog($"TorlaVikApiClient.Request.Start: method={normalizedMethod}, base={baseUrl}, path={RedactUrl(finalUrl)}");

            using var request = new HttpRequestMessage(new HttpMethod(normalizedMethod), finalUrl);
            request.Headers.TryAddWithoutValidation("Content-Type", "application/json");
            // The bearer token is read from storage on every call, so a token cleared by
            // HandleUnauthorizedAsync is dropped from later requests.
            if (TorlaVikStorage.State.Token.IsNotEmpty())
            {
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {TorlaVikStorage.State.Token}");
            }
            if (normalizedMethod != "GET" && data != null)
            {
                var json = JsonSerializer.Serialize(data);
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            }

            using var response = await Client.SendAsync(request);
            var raw = await response.Content.ReadAsStringAsync();
            // An HTTP 401 always returns Code 401 and never counts as a failure; the message comes
            // from the body's "msg" field or the default text.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Logging.SaveLog($"TorlaVikApiClient.Request.Unauthorized: base={baseUrl}, url={RedactUrl(finalUrl)}");
                var errorNode = TryParseObject(raw);
                var msg = ReadString(errorNode, "msg", UnauthorizedMessage);
                if (handleUnauthorized)
                {
                    await HandleUnauthorizedAsync(msg);
                }
                return new TorlaVikApiResponse
                {
                    Code = 401,
                    Msg = msg,
                    Data = errorNode?["data"]?.DeepClone()
                };
            }

            if (!response.IsSuccessStatusCode)
            {
                Logging.SaveLog($"TorlaVikApiClient.Request.HttpError: status={(int)response.StatusCode}, base={baseUrl}, url={RedactUrl(finalUrl)}, body={Truncate(raw, 500)}");
                // Only relative requests count here; a server error is not treated as a timeout,
                // so there is no retry.
                if (!isAbsoluteUrl)
                {
                    await RecordRequestFailureAsync();
                }
                var errorNode = TryParseObject(raw);
                // When the error body is a JSON object, its own code and msg replace the HTTP
                // status, so callers see the server's code.
                if (errorNode != null)
                {
                    var code = ReadInt(errorNode, "code", (int)response.StatusCode);
                    var msg = ReadString(errorNode, "msg", $"HTTP {(int)response.StatusCode}");
                    return new TorlaVikApiResponse
                    {
                        Code = code,
                        Msg = msg,
                        Data = errorNode["data"]?.DeepClone()
                    };
                }
                return new TorlaVikApiResponse { Code = (int)response.StatusCode, Msg = $"HTTP {(int)response.StatusCode}" };
            }

            var node = TryParseObject(raw);
            if (node == null)
            {
                Logging.SaveLog($"TorlaVikApiClient.Request.InvalidJson: base={baseUrl}, url={RedactUrl(finalUrl)}, body={Truncate(raw, 500)}");
                // A 2xx reply counts as reachable even if the body cannot be parsed, so the
                // failure counter resets.
                ResetRequestFailureCount();
                return new TorlaVikApiResponse { Code = (int)response.StatusCode, Msg = "Invalid JSON" };
            }
            ResetRequestFailureCount();

            // The body's "code" field decides the result; if it is missing or not an integer, the
            // HTTP status is used, e.g. 200.
            var apiCode = ReadInt(node, "code", (int)response.StatusCode);
            var apiMsg = ReadString(node, "msg");
            // A 401 in the body is handled like an HTTP 401, but the response still goes on to
            // return the body's data.
            if (apiCode == 401)
            {
                Logging.SaveLog($"TorlaVikApiClient.Request.ApiUnauthorized: base={baseUrl}, url={RedactUrl(finalUrl)}, msg={apiMsg}");
                if (apiMsg.IsNullOrEmpty())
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
                Logging.SaveLog($"TorlaVikApiClient.Request.ApiCode: code={apiCode}, base={baseUrl}, url={RedactUrl(finalUrl)}, msg={apiMsg}");
            }
            return new TorlaVikApiResponse
            {
                Code = apiCode,
                Msg = apiMsg,
                Data = node["data"]?.DeepClone()
            };
        }
        catch (TaskCanceledException)
        {
            Logging.SaveLog($"TorlaVikApiClient.Request.Timeout: url={url}, currentBase={BaseUrl ?? TorlaVikStorage.State.BaseUrl ?? string.Empty}");
            await LogNetworkDiagnosticsAsync("Request.Timeout", finalUrl);
            // After a timeout, only the listed methods are retried on a new base; POST or PATCH
            // are not resent, because the first attempt may already have reached the server.
            if (!isAbsoluteUrl && allowBaseUrlRetry
                && normalizedMethod is "GET" or "HEAD" or "PUT" or "DELETE" or "OPTIONS")
            {
                return await RetryRequestWithFreshBaseUrlAsync(url, method, data, handleUnauthorized, "timeout");
            }
            if (!isAbsoluteUrl)
            {
                await RecordRequestFailureAsync();
            }
            // -2 marks a timeout and -1 any other exception, so callers can tell these apart from
            // server codes.
            return new TorlaVikApiResponse { Code = -2, Msg = "timeout" };
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TorlaVikApiClient.Request.Exception: method={normalizedMethod}, base={baseUrl ?? BaseUrl ?? TorlaVikStorage.State.BaseUrl ?? string.Empty}, url={RedactUrl(finalUrl)}, rawUrl={url}", ex);
            await LogNetworkDiagnosticsAsync("Request.Exception", finalUrl, ex);
            // For non-timeout exceptions, such as DNS or TLS errors, any method is retried once on
            // a new base.
            if (!isAbsoluteUrl && allowBaseUrlRetry)
            {
                return await RetryRequestWithFreshBaseUrlAsync(url, method, data, handleUnauthorized, ex.Message);
            }
            if (!isAbsoluteUrl)
            {
                await RecordRequestFailureAsync();
            }
            return new TorlaVikApiResponse { Code = -1, Msg = GetUserSafeNetworkMessage(ex) };
        }
    }

    /// <summary>
    /// Moves to another base and repeats the request once; passing allowBaseUrlRetry false stops a
    /// second failure from retrying again.
    /// </summary>
    private async Task<TorlaVikApiResponse> RetryRequestWithFreshBaseUrlAsync(
        string url,
        string method,
        object? data,
        bool handleUnauthorized,
        string reason)
    {
        Logging.SaveLog($"TorlaVikApiClient.Request.RetryWithFreshBaseUrl: url={url}, reason={reason}, oldBase={BaseUrl ?? TorlaVikStorage.State.BaseUrl ?? string.Empty}");
        // The current base is excluded from the known list so the race has to pick a different
        // one.
        var oldBaseUrl = BaseUrl ?? TorlaVikStorage.State.BaseUrl;
        try
        {
            // 请求超时/DNS 失败时，优先用已知域名快速重新选一个，找不到再完整刷新。
            var fallback = await FindFirstAvailableBaseUrlAsync(GetKnownBaseUrls(oldBaseUrl));
            if (fallback.IsNotEmpty())
            {
                await SelectBaseUrlAsync(fallback, "known-fallback-after-request-failed");
            }
            else
            {
                // A full refresh downloads the config again; its exceptions are logged below and
                // the retry still goes ahead on whatever base is current.
                await InitBaseUrlAsync(forceRefresh: true);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikApiClient.Request.RetryBaseUrlRefreshFailed", ex);
        }
        // The failed attempt is counted even though a retry follows.
        await RecordRequestFailureAsync();
        return await RequestAsync(url, method, data, handleUnauthorized, allowBaseUrlRetry: false);
    }

    private static async Task HandleUnauthorizedAsync(string message)
    {
        // Auth is cleared before the event is raised, so handlers already see signed-out state.
        await TorlaVikStorage.ClearAuthAsync();
        UnauthorizedReceived?.Invoke(message.IsNotEmpty() ? message : UnauthorizedMessage);
    }

    private async Task RecordRequestFailureAsync()
    {
        // Acts only when the increment reaches exactly 5: four failures do nothing, the fifth
        // resets the counter to 0 and forces a base refresh.
        if (Interlocked.Increment(ref RequestFailureCount) != 5)
        {
            return;
        }

        Interlocked.Exchange(ref RequestFailureCount, 0);
        // Cleared so that concurrent callers stop using the fast path while the refresh runs.
        BaseUrlVerified = false;
        try
        {
            await InitBaseUrlAsync(forceRefresh: true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikApiClient.RefreshBaseUrlAfterFailures", ex);
        }
    }

    private static void ResetRequestFailureCount()
    {
        Interlocked.Exchange(ref RequestFailureCount, 0);
    }

    /// <summary>
    /// Returns null both for invalid JSON and for valid JSON that is not an object, e.g. an array.
    /// </summary>
    private static JsonObject? TryParseObject(string raw)
    {
        try
        {
            return JsonNode.Parse(raw)?.AsObject();
        }
        catch
        {
            return null;
        }
    }

    private static async Task<string> FetchBaseUrlFromConfigAsync()
    {
        Logging.SaveLog($"TorlaVikApiClient.Config.Fetch: {ConfigUrl}");
        try
        {
            using var response = await Client.GetAsync(ConfigUrl);
            if (!response.IsSuccessStatusCode)
            {
                Logging.SaveLog($"TorlaVikApiClient.Config.HttpError: status={(int)response.StatusCode}, url={ConfigUrl}");
                throw new InvalidOperationException($"Config request failed: {(int)response.StatusCode}");
            }
            var raw = await response.Content.ReadAsStringAsync();
            var node = TryParseObject(raw);
            // Each "base_url" array entry is decoded, trimmed and deduplicated without regard to
            // case; entries that fail decoding or key checks are dropped.
            var baseUrls = node?["base_url"]?.AsArray()?
                .Select(x => DecodeUrl(x?.ToString() ?? string.Empty))
                .Where(x => x.IsNotEmpty())
                .Select(x => x!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            baseUrls ??= [];
            if (baseUrls.Count == 0)
            {
                Logging.SaveLog($"TorlaVikApiClient.Config.NoBaseUrlEntries: {ConfigUrl}");
                throw new InvalidOperationException("No base_url entries");
            }
            Logging.SaveLog("TorlaVikApiClient.Config.Candidates: " + string.Join(",", baseUrls));
            // Candidates are stored before any ping, so a later failure can still fall back to
            // this list.
            await SaveKnownBaseUrlsAsync(baseUrls);
            await SaveApiDirectDomainsAsync(baseUrls);
            // The first candidate to answer wins, not the first one listed.
            var firstAvailable = await FindFirstAvailableBaseUrlAsync(baseUrls);
            if (firstAvailable.IsNotEmpty())
            {
                return firstAvailable;
            }
            Logging.SaveLog("TorlaVikApiClient.Config.NoAvailableBaseUrl: candidates="
                + string.Join(",", baseUrls));
            throw new InvalidOperationException("No available base_url");
        }
        catch (Exception ex)
        {
            await LogNetworkDiagnosticsAsync("Config.Fetch", ConfigUrl, ex);
            Logging.SaveLog("TorlaVikApiClient.FetchBaseUrlFromConfig", ex);
            throw;
        }
    }

    /// <summary>
    /// Pings all candidates at once and returns whichever succeeds first, cancelling the rest;
    /// returns null if the list is empty or every ping fails.
    /// </summary>
    private static async Task<string?> FindFirstAvailableBaseUrlAsync(List<string> candidates)
    {
        using var cts = new CancellationTokenSource();
        var tasks = candidates.Select(candidate => TestCandidateAsync(candidate, cts.Token)).ToList();
        while (tasks.Count > 0)
        {
            var completedTask = await Task.WhenAny(tasks);
            var completed = completedTask;
            // Removed tasks are not awaited again; the loop ends when a task yields a base or none
            // remain.
            tasks.Remove(completed);
            var result = await completed;
            if (result.IsNotEmpty())
            {
                cts.Cancel();
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// Never throws: any failure becomes null so one bad candidate cannot break the race.
    /// </summary>
    private static async Task<string?> TestCandidateAsync(string candidate, CancellationToken token)
    {
        try
        {
            var available = await TestApiAsync(candidate, token);
            Logging.SaveLog($"TorlaVikApiClient.Ping.Result: base={candidate}, available={available}");
            return available ? candidate : null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TorlaVikApiClient.Ping.Exception: base={candidate}", ex);
            return null;
        }
    }

    /// <summary>
    /// Merges the in-memory base, the stored base and the stored list, trims them, drops blanks,
    /// removes the excluded base, and keeps the first copy of each regardless of case.
    /// </summary>
    private static List<string> GetKnownBaseUrls(string? exclude = null)
    {
        return new[] { BaseUrl, TorlaVikStorage.State.BaseUrl }
            .Concat(TorlaVikStorage.State.ApiBaseUrls)
            .Where(x => x.IsNotEmpty())
            .Select(x => x!.Trim().TrimEnd('/'))
            .Where(x => !string.Equals(x, exclude?.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static async Task SelectBaseUrlAsync(string baseUrl, string source)
    {
        // Stored without trailing slash so appending a path that starts with "/" gives exactly one
        // slash.
        BaseUrl = baseUrl.Trim().TrimEnd('/');
        BaseUrlVerified = true;
        TorlaVikStorage.State.BaseUrl = BaseUrl;
        // The selected base is put first in the stored list, ahead of the other known bases.
        var known = GetKnownBaseUrls().Prepend(BaseUrl).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        TorlaVikStorage.State.ApiBaseUrls = known;
        await EnsureBaseUrlInDirectDomainsAsync(BaseUrl);
        await TorlaVikStorage.SaveAsync();
        Logging.SaveLog($"TorlaVikApiClient.BaseUrl.Activated: source={source}, base={BaseUrl}, knownCount={known.Count}");
    }

    private static async Task SaveKnownBaseUrlsAsync(IEnumerable<string> candidates)
    {
        // The stored base is placed first; when it is null an empty entry is added, which
        // GetKnownBaseUrls later drops.
        var known = candidates.Where(x => x.IsNotEmpty())
            .Select(x => x.Trim().TrimEnd('/'))
            .Prepend(TorlaVikStorage.State.BaseUrl ?? string.Empty)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        TorlaVikStorage.State.ApiBaseUrls = known;
        await TorlaVikStorage.SaveAsync();
        Logging.SaveLog($"TorlaVikApiClient.Config.KnownBaseUrls: count={known.Count}");
    }

    private static string? DecodeUrl(string encoded)
    {
        if (encoded.IsNullOrEmpty())
        {
            return null;
        }

        try
        {
            // Throws FormatException on invalid Base64, which the catch below turns into null.
            var bytes = Convert.FromBase64String(encoded.Trim());
            var decoded = System.Text.Encoding.UTF8.GetString(bytes);
            var suffix = new string(SecretKey.Reverse().ToArray());
            if (!decoded.StartsWith(SecretKey, StringComparison.Ordinal) || !decoded.EndsWith(suffix, StringComparison.Ordinal))
            {
                Logging.SaveLog("TorlaVikApiClient.DecodeUrl: key mismatch");
                return null;
            }
            // Keeps only the text between the prefix and the reversed suffix; an entry made only
            // of prefix and suffix yields an empty string, which the caller drops.
            return decoded[SecretKey.Length..^suffix.Length];
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikApiClient.DecodeUrl", ex);
            return null;
        }
    }

    /// <summary>
    /// Replaces the stored direct-domain list with the candidates' hosts, sorted; when no host can
    /// be extracted the stored list is left unchanged.
    /// </summary>
    private static async Task SaveApiDirectDomainsAsync(IEnumerable<string> candidates)
    {
        var domains = candidates
            .Select(ExtractHost)
            .Where(x => x.IsNotEmpty())
            .Select(x => x!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (domains.Count == 0)
        {
            return;
        }
        TorlaVikStorage.State.ApiDirectDomains = domains;
        await TorlaVikStorage.SaveAsync();
        Logging.SaveLog("TorlaVikApiClient.Config.ApiDirectDomains: " + string.Join(",", domains));
    }

    /// <summary>
    /// Adds the base's host to the direct-domain list only if it is missing, so the common case
    /// saves nothing.
    /// </summary>
    private static async Task EnsureBaseUrlInDirectDomainsAsync(string baseUrl)
    {
        var host = ExtractHost(baseUrl);
        if (host.IsNullOrEmpty())
        {
            return;
        }
        var domains = TorlaVikStorage.State.ApiDirectDomains ?? [];
        if (domains.Any(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        // The merged list is normalized to lower case without trailing dots, then deduplicated and
        // sorted.
        domains = domains.Append(host).Where(x => x.IsNotEmpty())
            .Select(x => x.Trim().TrimEnd('.').ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
        TorlaVikStorage.State.ApiDirectDomains = domains;
        await TorlaVikStorage.SaveAsync();
        Logging.SaveLog("TorlaVikApiClient.BaseUrl.ApiDirectDomainsUpdated: " + string.Join(",", domains));
    }

    private static string? ExtractHost(string? url)
    {
        if (url.IsNullOrEmpty())
        {
            return null;
        }
        var value = url!.Trim();
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            value = $"http://{value}";
        }
        try
        {
            var host = new Uri(value).Host.Trim().TrimEnd('.');
            return host.IsNotEmpty() ? host.ToLowerInvariant() : null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TorlaVikApiClient.ExtractHost: value={url}", ex);
            return null;
        }
    }

    private static Task<bool> TestApiAsync(string baseUrl)
    {
        return TestApiAsync(baseUrl, CancellationToken.None);
    }

    private static async Task<bool> TestApiAsync(string baseUrl, CancellationToken token)
    {
        // An empty base is treated as unavailable without making a request.
        if (baseUrl.IsNullOrEmpty())
        {
            return false;
        }

        try
        {
            var url = baseUrl.TrimEnd('/') + "/api/v1/user/ping";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await PingClient.SendAsync(request, token);
            // A base is available only if it returns HTTP 200 and the JSON body's "code" is 200;
            // any other body, including invalid JSON, fails.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return false;
            }
            var raw = await response.Content.ReadAsStringAsync(token);
            return ReadInt(TryParseObject(raw), "code") == 200;
        }
        catch (Exception ex)
        {
            await LogNetworkDiagnosticsAsync("Ping.Failed", baseUrl, ex);
            Logging.SaveLog($"TorlaVikApiClient.Ping.Failed: base={baseUrl}, error={DescribeException(ex)}");
            return false;
        }
    }

    /// <summary>
    /// Never throws: logs the resolved addresses of the URL's host, or the DNS error, with the
    /// original exception attached.
    /// </summary>
    private static async Task LogNetworkDiagnosticsAsync(string context, string url, Exception? exception = null)
    {
        var host = ExtractHost(url);
        var exceptionInfo = exception == null ? string.Empty : $", error={DescribeException(exception)}";
        if (host.IsNullOrEmpty())
        {
            Logging.SaveLog($"TorlaVikApiClient.Network.{context}: invalidUrl={RedactUrl(url)}{exceptionInfo}");
            return;
        }

        try
        {
            // Resolution is cut off after two seconds so diagnostics cannot delay the caller for
            // long.
            var addresses = await Dns.GetHostAddressesAsync(host).WaitAsync(TimeSpan.FromSeconds(2));
            Logging.SaveLog($"TorlaVikApiClient.Network.{context}: host={host}, dns={string.Join(',', addresses.Select(x => x.ToString()))}, proxy=disabled{exceptionInfo}");
        }
        catch (Exception dnsException)
        {
            Logging.SaveLog($"TorlaVikApiClient.Network.{context}.DnsFailed: host={host}, proxy=disabled, dnsError={DescribeException(dnsException)}{exceptionInfo}");
        }
    }

    /// <summary>
    /// Joins the inner exception chain outer to inner, e.g. "HttpRequestException:msg =&gt;
    /// SocketException:HostNotFound:msg".
    /// </summary>
    private static string DescribeException(Exception exception)
    {
        var parts = new List<string>();
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            parts.Add(current is SocketException socketError
                ? $"SocketException:{socketError.SocketErrorCode}:{socketError.Message}"
                : $"{current.GetType().Name}:{current.Message}");
        }
        return string.Join(" => ", parts);
    }

    private static string GetUserSafeNetworkMessage(Exception exception)
    {
        // Any DNS lookup failure in the chain picks the resolution message; any other failure gets
        // the generic connection message.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain })
            {
                return "无法解析接口域名，请检查网络或 DNS 后重试";
            }
        }
        return "接口 HTTPS 连接失败，请检查网络后重试";
    }

    private static string ExtractBaseUrl(string url)
    {
        try
        {
            var uri = new Uri(url);
            return $"{uri.Scheme}://{uri.Authority}";
        }
        catch
        {
            return url;
        }
    }

    /// <summary>
    /// Hides query values in logs, e.g. "/a?token=x" is logged as "/a?..."; a URL starting with "?"
    /// or without one is returned unchanged.
    /// </summary>
    private static string RedactUrl(string url)
    {
        var queryIndex = url.IndexOf('?');
        return queryIndex <= 0 ? url : url[..queryIndex] + "?...";
    }

    /// <summary>
    /// Shorter strings are returned unchanged; a 600-character body becomes its first 500
    /// characters plus "...".
    /// </summary>
    private static string Truncate(string value, int maxLength = 500)
    {
        return value.Length <= maxLength ? value : value[..maxLength] + "...";
    }

    private static string BuildUrlWithParams(string url, object data)
    {
        var dict = ToDictionary(data);
        if (dict.Count == 0)
        {
            return url;
        }

        // Appends to an existing query when present; e.g. "/x" with a=1 and b="c d" gives
        // "/x?a=1&b=c%20d".
        var separator = url.Contains('?') ? "&" : "?";
        return url + separator + string.Join("&", dict.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value?.ToString() ?? string.Empty)));
    }

    /// <summary>
    /// A Dictionary is used directly, a read-only dictionary is copied, and any other object is
    /// serialized to JSON so its properties become string values; nested objects become JSON text.
    /// </summary>
    private static Dictionary<string, object?> ToDictionary(object data)
    {
        if (data is Dictionary<string, object?> dict)
        {
            return dict;
        }
        if (data is IReadOnlyDictionary<string, object?> readOnly)
        {
            return readOnly.ToDictionary(x => x.Key, x => x.Value);
        }
        var node = JsonNode.Parse(JsonSerializer.Serialize(data))?.AsObject();
        return node?.ToDictionary(x => x.Key, x => (object?)x.Value?.ToString()) ?? [];
    }

    /// <summary>
    /// A missing key or a JSON null gives the fallback; an object or array value is returned as its
    /// JSON text.
    /// </summary>
    internal static string ReadString(JsonObject? obj, string key, string fallback = "")
    {
        return obj?[key] is { } node && node.GetValueKind() != JsonValueKind.Null ? node.ToString() : fallback;
    }

    /// <summary>
    /// The node's text must parse as an int, so 200.5 or a value out of range gives the fallback.
    /// </summary>
    internal static int ReadInt(JsonObject? obj, string key, int fallback = 0)
    {
        return obj?[key] is { } node && int.TryParse(node.ToString(), out var value) ? value : fallback;
    }

    internal static long ReadLong(JsonObject? obj, string key, long fallback = 0)
    {
        return obj?[key] is { } node && long.TryParse(node.ToString(), out var value) ? value : fallback;
    }

    internal static double ReadDouble(JsonObject? obj, string key, double fallback = 0)
    {
        return obj?[key] is { } node && double.TryParse(node.ToString(), out var value) ? value : fallback;
    }
}
