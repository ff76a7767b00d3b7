/*
 * Fetches a captcha, logs in and downloads subscription text by trying each base URL in
 * RenveTraConfig.ApiUrls in order, moving to the next URL on network errors, timeouts and HTTP 5xx
 * replies. A successful LoginAsync stores an API token and a sub token in fields that
 * FetchSubscriptionAsync reads later, so that method returns null until a login has succeeded. A
 * captcha id and answer from GetCaptchaAsync can be passed into LoginAsync on a retry. One
 * HttpClient serves every call and is released by Dispose. LoginResult keeps a definitive server
 * answer apart from "no server gave a usable reply", so callers can tell bad credentials from an
 * outage.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaTix;

/// <summary>
/// One entry of the login response's packages array, bound by the JSON names in the attributes;
/// Name is empty rather than null when the field is absent.
/// </summary>
public class PackageInfo
{
    [JsonPropertyName("trafficGB")]
    public double TrafficGB { get; set; }

    [JsonPropertyName("usageGB")]
    public double UsageGB { get; set; }

    [JsonPropertyName("nodeCount")]
    public int NodeCount { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}

/// <summary>
/// Parsed /api/login body for both success and error replies; on a non-success status LoginAsync
/// reads only Error, CaptchaRequired, MinVersion and DownloadUrl from it.
/// </summary>
public class LoginResponse
{
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("packages")]
    public List<PackageInfo>? Packages { get; set; }

    /// <summary>
    /// ExtractSubToken scans these URL lists for the first "token=" query value.
    /// </summary>
    [JsonPropertyName("subUrls")]
    public Dictionary<string, List<string>>? SubUrls { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("captchaRequired")]
    public bool CaptchaRequired { get; set; }

    [JsonPropertyName("minVersion")]
    public string? MinVersion { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }
}

public class CaptchaResponse
{
    [JsonPropertyName("captchaId")]
    public string? CaptchaId { get; set; }

    [JsonPropertyName("captchaImage")]
    public string? Image { get; set; }

    /// <summary>
    /// Accepts the "image" JSON key and copies it into Image only when it is non-empty; the getter
    /// returns null, so the value is kept only in Image.
    /// </summary>
    [JsonPropertyName("image")]
    public string? ImageLegacy
    {
        set { if (!string.IsNullOrEmpty(value)) Image = value; }
        get { return null; }
    }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// On success Data holds the parsed response; on failure Data stays null and ErrorMessage,
/// CaptchaRequired and the version fields describe the failure.
/// </summary>
public class LoginResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public bool CaptchaRequired { get; set; }
    public LoginResponse? Data { get; set; }
    public string? MinVersion { get; set; }
    public string? DownloadUrl { get; set; }
    /// <summary>False only when no API URL answered with a sane response.</summary>
    public bool ServerReachable { get; set; }
}

public class ApiClient : IDisposable
{
    private readonly HttpClient _http;
    private string? _apiToken;
    private string? _subToken;

    public ApiClient()
    {
        // The 10 second connect limit lets an unreachable origin fail fast, so the loops below
        // move on to the next URL.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
        };
        // The 30 second limit covers the whole request; when it is hit, the request throws
        // TaskCanceledException, which the loops treat as a network error.
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    /// <summary>
    /// Returns the first reply that has a success status and parses as JSON;
    /// EnsureSuccessStatusCode turns other statuses into HttpRequestException, so they also move on
    /// to the next URL.
    /// </summary>
    public async Task<CaptchaResponse?> GetCaptchaAsync()
    {
        Exception? lastErr = null;
        foreach (var baseUrl in RenveTraConfig.ApiUrls)
        {
            try
            {
                var resp = await _http.GetAsync($"{baseUrl}/api/captcha");
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadFromJsonAsync<CaptchaResponse>();
            }
            catch (HttpRequestException ex)
            {
                lastErr = ex;
            }
            catch (TaskCanceledException ex)
            {
                lastErr = ex;
            }
            catch (System.Text.Json.JsonException ex)
            {
                lastErr = ex;
            }
        }
        // Reached only after every URL failed, or when the list is empty, in which case null is
        // returned instead.
        if (lastErr != null) throw lastErr;
        return null;
    }

    /// <summary>
    /// The loop returns at the first reply that parses as a LoginResponse with a status below 500,
    /// whether that reply is a success or a rejection.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password, string? captchaId = null, string? captchaAns = null)
    {
        var body = new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = password,
        };
        // The captcha fields are sent only when non-empty, so a first attempt posts just email and
        // password.
        if (!string.IsNullOrEmpty(captchaId)) body["captchaId"] = captchaId;
        if (!string.IsNullOrEmpty(captchaAns)) body["captchaAns"] = captchaAns;

        Exception? lastNetErr = null;
        // Set when a non-5xx body is not valid JSON or is the JSON literal null.
        bool sawProtocolErr = false;
        bool sawServerError = false;  // any HTTP 5xx seen anywhere?
        foreach (var baseUrl in RenveTraConfig.ApiUrls)
        {
            HttpResponseMessage resp;
            string text;
            try
            {
                resp = await _http.PostAsJsonAsync($"{baseUrl}/api/login", body);
                // The body is read before the status is checked so that error replies can still be
                // parsed for their error text.
                text = await resp.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException ex)
            {
                lastNetErr = ex;
                continue;
            }
            catch (TaskCanceledException ex)
            {
                lastNetErr = ex;
                continue;
            }

            // 5xx — keep iterating (another origin might answer), but remember:
            // "the service is broken" must not be reported as "bad credentials".
            if ((int)resp.StatusCode >= 500)
            {
                sawServerError = true;
                // Stored as the last error so the final message can read, for example, "HTTP 503".
                lastNetErr = new HttpRequestException($"HTTP {(int)resp.StatusCode}");
                continue;
            }

            LoginResponse? data;
            try
            {
                data = JsonSerializer.Deserialize<LoginResponse>(text);
            }
            catch (System.Text.Json.JsonException)
            {
                sawProtocolErr = true;
                continue;
            }

            if (data == null)
            {
                sawProtocolErr = true;
                continue;
            }

            // A definitive answer from a reachable server — never rotate to the
            // next origin after this.
            if (!resp.IsSuccessStatusCode)
            {
                // ErrorMessage prefers the server's text; a 401 reply with no "error" field gives
                // "HTTP 401".
                return new LoginResult
                {
                    ErrorMessage = data.Error ?? $"HTTP {(int)resp.StatusCode}",
                    CaptchaRequired = data.CaptchaRequired,
                    MinVersion = data.MinVersion,
                    DownloadUrl = data.DownloadUrl,
                    ServerReachable = true,
                };
            }

            // Both tokens are overwritten on each successful login; Token may be null if the reply
            // omits it.
            _apiToken = data.Token;
            // FetchSubscriptionAsync prefers this token over the API token.
            _subToken = ExtractSubToken(data.SubUrls);

            return new LoginResult
            {
                Success = true,
                Data = data,
                MinVersion = data.MinVersion,
                DownloadUrl = data.DownloadUrl,
                ServerReachable = true,
            };
        }

        // Exhausted every URL. Name the *kind* of failure so each case has a
        // fixable diagnosis.
        var msg = sawProtocolErr
            ? "Invalid server response"
            : (!sawServerError ? lastNetErr?.Message ?? "no API URLs configured" : lastNetErr?.Message);
        // A bad body from any URL outranks network errors and reports "Invalid server response".
        // Otherwise the message is from the last recorded error: a timeout followed by a 502 gives
        // "HTTP 502". "no API URLs configured" appears only when nothing was tried.
        // ServerReachable is false even if some server answered with 5xx or garbage.
        return new LoginResult { ErrorMessage = msg, ServerReachable = false };
    }

    /// <summary>
    /// Walks the dictionary values in enumeration order and returns the text after the first
    /// "token=", up to the next '&amp;' or the end; ".../sub?token=abc&amp;type=x" gives "abc" (6
    /// is the length of "token=").
    /// </summary>
    private static string? ExtractSubToken(Dictionary<string, List<string>>? subUrls)
    {
        if (subUrls == null) return null;
        foreach (var urls in subUrls.Values)
        {
            foreach (var url in urls)
            {
                var idx = url.IndexOf("token=", System.StringComparison.Ordinal);
                if (idx >= 0)
                {
                    var start = idx + 6;
                    var end = url.IndexOf('&', start);
                    return end >= 0 ? url[start..end] : url[start..];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The token comes from the last successful login; without one the method returns null before
    /// any request is made.
    /// </summary>
    public async Task<string?> FetchSubscriptionAsync(int pkgIndex, string type = "ralraria")
    {
        var token = _subToken ?? _apiToken;
        if (string.IsNullOrEmpty(token)) return null;

        var path = $"/sub?token={token}&type={type}&pkg={pkgIndex}";

        foreach (var baseUrl in RenveTraConfig.ApiUrls)
        {
            HttpResponseMessage resp;
            try
            {
                resp = await _http.GetAsync($"{baseUrl}{path}");
            }
            catch (HttpRequestException) { continue; }
            catch (TaskCanceledException) { continue; }

            // A 5xx moves on to the next URL; any other non-success status ends the search with
            // null, and a success returns the raw body.
            if ((int)resp.StatusCode >= 500) continue;
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsStringAsync();
        }
        return null;
    }

    /// <summary>
    /// Releases the handler and its pooled connections; the client must not be used afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
