/*
 * Keeps a login session for a remote XBoard-style panel and turns it into a built-in subscription
 * entry. ResolvePanelUrlAsync finds the panel's base URL by walking remote config files, falling
 * back to a cached URL and then a built-in one. LoginAsync stores the returned auth_data with that
 * URL, and GetSubscriptionUrlAsync reuses them through SendAsync. Session and panel URL are each
 * cached in a static field backed by a JSON file under the config path. SyncSubscriptionAsync
 * needs a prior successful login, because GetSubscriptionUrlAsync throws when there is no session.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceLib.Handler;

/// <summary>
/// Persisted as JSON in the session file; PanelUrl records which panel issued AuthData so later
/// calls go back to it.
/// </summary>
public class PanelSession
{
    public string Email { get; set; } = string.Empty;
    public string AuthData { get; set; } = string.Empty;
    public string PanelUrl { get; set; } = string.Empty;
}

public static class PanelHandler
{
    #region 常量

    public const string BuiltInPanelUrl = "https://panel.example";
    /// <summary>
    /// Starting point of the config search in ResolvePanelUrlAsync; code in the same assembly can
    /// point it elsewhere.
    /// </summary>
    public static string RemoteConfigUrl { get; internal set; } = "https://panel.example/app-config.json";
    /// <summary>
    /// Fixed id of the built-in subscription, so each sync overwrites one entry and logout removes
    /// it.
    /// </summary>
    public const string SubId = "zennomex-panel";
    public const string SubRemarks = "无限";

    private const string SessionFileName = "panel_session.json";
    private const string RemoteCacheFileName = "panel_remote.json";
    private static readonly string _tag = "PanelHandler";
    /// <summary>
    /// One client shared by every request in this class, so the 20-second timeout covers config
    /// fetches and panel API calls alike.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    #endregion

    #region 会话管理

    private static PanelSession? _session;

    private static string SessionPath => Utils.GetConfigPath(SessionFileName);
    private static string RemoteCachePath => Utils.GetConfigPath(RemoteCacheFileName);

    /// <summary>
    /// Lazily loads the session from disk. If the file is missing or fails to parse, the result is
    /// null and the field stays null, so the next access tries the file again.
    /// </summary>
    public static PanelSession? Session
    {
        get
        {
            if (_session is not null)
            {
                return _session;
            }
            try
            {
                if (File.Exists(SessionPath))
                {
                    _session = JsonUtils.Deserialize<PanelSession>(File.ReadAllText(SessionPath));
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog(_tag, ex);
            }
            return _session;
        }
    }

    /// <summary>
    /// An empty or missing AuthData gives a null or zero length, so a session without a token
    /// counts as logged out.
    /// </summary>
    public static bool IsLoggedIn => Session?.AuthData?.Length > 0;
    public static string? CurrentEmail => Session?.Email;

    /// <summary>
    /// Updates memory before writing the file, so a failed write is logged but the session still
    /// works until the process ends.
    /// </summary>
    private static void SaveSession(PanelSession session)
    {
        _session = session;
        try
        {
            File.WriteAllText(SessionPath, JsonUtils.Serialize(session, false));
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
    }

    /// <summary>
    /// Clears memory even when deleting the file fails, so the current process is logged out either
    /// way.
    /// </summary>
    private static void ClearSession()
    {
        _session = null;
        try
        {
            if (File.Exists(SessionPath))
            {
                File.Delete(SessionPath);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
    }

    #endregion

    #region 远程配置（域名轮换）

    private static string? _cachedPanelUrl;

    private sealed class RemoteCache
    {
        public string PanelUrl { get; set; } = string.Empty;
        public int Version { get; set; }
    }

    /// <summary>
    /// Lookup order is memory, then the cache file, then the URL saved with the session. The last
    /// may be empty, which the caller then rejects.
    /// </summary>
    private static string? LoadCachedPanelUrl()
    {
        if (_cachedPanelUrl.IsNotEmpty())
        {
            return _cachedPanelUrl;
        }
        try
        {
            if (File.Exists(RemoteCachePath))
            {
                var cache = JsonUtils.Deserialize<RemoteCache>(File.ReadAllText(RemoteCachePath));
                if (cache is not null && cache.PanelUrl.IsNotEmpty())
                {
                    _cachedPanelUrl = cache.PanelUrl;
                    return _cachedPanelUrl;
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
        return Session?.PanelUrl;
    }

    private static void SaveCachedPanelUrl(string panelUrl, int version)
    {
        _cachedPanelUrl = panelUrl;
        try
        {
            File.WriteAllText(RemoteCachePath, JsonUtils.Serialize(new RemoteCache { PanelUrl = panelUrl, Version = version }, false));
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
    }

    /// <summary>
    /// Accepts only absolute http or https URLs. A relative path or another scheme makes callers
    /// fall back.
    /// </summary>
    private static bool IsValidPanelUrl(string? url)
    {
        return url.IsNotEmpty()
            && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    private static string NormalizeUrl(string url)
    {
        return url.Trim().TrimEnd('/');
    }

    /// <summary>
    /// 解析当前应使用的面板地址（远程配置 → 缓存 → 内置兜底）
    /// </summary>
    public static async Task<string> ResolvePanelUrlAsync()
    {
        // Any exception outside the inner try, such as panel_url or version having the wrong JSON
        // type, ends the whole search and goes to the cached or built-in URL.
        try
        {
            var visited = new HashSet<string>();
            var queue = new Queue<string>();
            queue.Enqueue(RemoteConfigUrl);

            // Breadth-first over config files: the first valid panel_url wins, otherwise listed
            // config_urls are queued. At most five distinct URLs are fetched, and failed fetches
            // count toward that limit.
            while (queue.Count > 0 && visited.Count < 5)
            {
                var url = queue.Dequeue();
                // Skips URLs already seen, so config files that point at each other cannot loop.
                if (!visited.Add(url))
                {
                    continue;
                }

                // A network or parse failure here skips only this URL, so the remaining queued
                // fallbacks are still tried.
                JsonNode? root;
                try
                {
                    var json = await _http.GetStringAsync(url);
                    root = JsonUtils.ParseJson(json);
                }
                catch (Exception ex)
                {
                    Logging.SaveLog(_tag, ex);
                    continue;
                }
                if (root is null)
                {
                    continue;
                }

                var panelUrl = root["panel_url"]?.GetValue<string>();
                if (IsValidPanelUrl(panelUrl))
                {
                    var normalized = NormalizeUrl(panelUrl!);
                    // A missing version is stored as 0.
                    var version = root["version"]?.GetValue<int>() ?? 0;
                    SaveCachedPanelUrl(normalized, version);
                    return normalized;
                }

                var fallbacks = root["config_urls"];
                if (fallbacks is not null)
                {
                    foreach (var node in fallbacks.AsArray())
                    {
                        var fb = node?.GetValue<string>();
                        if (fb.IsNotEmpty())
                        {
                            queue.Enqueue(fb!);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }

        // Reached when no config gave a valid URL. The cached value is checked again because the
        // session-stored URL may be empty or malformed.
        var cached = LoadCachedPanelUrl();
        return IsValidPanelUrl(cached) ? NormalizeUrl(cached!) : BuiltInPanelUrl;
    }

    #endregion

    #region HTTP 请求

    /// <summary>
    /// Returns either data with a null error, or null data with an error text. A successful
    /// response with no data field gives both null, so callers must check data as well.
    /// </summary>
    private static async Task<(JsonNode? data, string? error)> SendAsync(HttpMethod method, string url, string? jsonBody, string? authData)
    {
        try
        {
            using var request = new HttpRequestMessage(method, url);
            request.Headers.UserAgent.TryParseAdd($"Zennomex/{Utils.GetVersionInfo()}");
            if (authData.IsNotEmpty())
            {
                // XBoard 约定：Authorization 请求头直传 auth_data
                request.Headers.TryAddWithoutValidation("Authorization", authData);
            }
            if (jsonBody is not null)
            {
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            }

            using var response = await _http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            var root = JsonUtils.ParseJson(body);

            if (!response.IsSuccessStatusCode || root is null)
            {
                var message = root?["message"]?.GetValue<string>();
                // Prefers the server's message field. If there is none, a 401 response gives the
                // error "HTTP 401".
                return (null, message.IsNotEmpty() ? message : $"HTTP {(int)response.StatusCode}");
            }

            // XBoard API 统一格式：{ "data": ..., ... }
            return (root["data"], null);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            // Network and parsing exceptions come back as an error string instead of being thrown.
            return (null, ex.Message);
        }
    }

    #endregion

    #region 登录 / 订阅 / 同步

    public static async Task<(bool ok, string? error)> LoginAsync(string email, string password)
    {
        // Resolves the URL fresh on each login and stores it in the session, so later calls keep
        // talking to the panel that issued the token.
        var panelUrl = await ResolvePanelUrlAsync();
        var body = JsonUtils.Serialize(new { email, password }, false);
        var (data, error) = await SendAsync(HttpMethod.Post, panelUrl + "/api/v1/passport/auth/login", body, null);

        var authData = data?["auth_data"]?.GetValue<string>();
        if (error is not null || authData.IsNullOrEmpty())
        {
            // A success response without auth_data has no error text, so a generic failure message
            // is returned.
            return (false, error ?? "登录失败，请检查账号和密码");
        }

        SaveSession(new PanelSession
        {
            Email = email,
            AuthData = authData!,
            PanelUrl = panelUrl
        });
        return (true, null);
    }

    /// <summary>
    /// 获取当前用户的订阅链接
    /// </summary>
    public static async Task<string> GetSubscriptionUrlAsync()
    {
        // Throws when no session exists. An existing session with empty AuthData still sends the
        // request, just without an Authorization header.
        var session = Session ?? throw new InvalidOperationException("尚未登录");
        var panelUrl = IsValidPanelUrl(session.PanelUrl) ? NormalizeUrl(session.PanelUrl) : await ResolvePanelUrlAsync();
        var (data, error) = await SendAsync(HttpMethod.Get, panelUrl + "/api/v1/user/getSubscribe", null, session.AuthData);

        if (error is not null || data is null)
        {
            throw new InvalidOperationException(error ?? "获取订阅失败");
        }

        // A token is preferred and built into panelUrl + "/s/" + token. For panel P and token
        // "abc" that gives "P/s/abc". subscribe_url is used only when no token is returned.
        var token = data["token"]?.GetValue<string>();
        if (token.IsNotEmpty())
        {
            return panelUrl + "/s/" + token;
        }

        var subscribeUrl = data["subscribe_url"]?.GetValue<string>();
        if (subscribeUrl.IsNotEmpty())
        {
            return subscribeUrl!;
        }

        throw new InvalidOperationException("面板未返回订阅信息");
    }

    /// <summary>
    /// 拉取订阅并更新内置订阅项
    /// </summary>
    public static async Task<bool> SyncSubscriptionAsync(Config config, Func<bool, string, Task> updateFunc)
    {
        // Exceptions from fetching the subscription URL propagate to the caller instead of
        // returning false.
        var subUrl = await GetSubscriptionUrlAsync();

        var item = new SubItem
        {
            Id = SubId,
            Remarks = SubRemarks,
            Url = subUrl,
            Enabled = true
        };

        // A non-zero result means the item was not stored, so the selected index and the saved
        // config stay unchanged.
        var ret = await ConfigHandler.AddSubItem(config, item);
        if (ret != 0)
        {
            return false;
        }

        // Selects and saves the built-in subscription before updating it, so the update works on a
        // persisted entry.
        config.SubIndexId = SubId;
        await ConfigHandler.SaveConfig(config);
        await SubscriptionHandler.UpdateProcess(config, SubId, false, updateFunc);
        return true;
    }

    /// <summary>
    /// 退出登录：移除本客户端内置订阅并清除会话
    /// </summary>
    public static async Task LogoutAsync(Config config)
    {
        // Removes the subscription entry before the session, so the token is still on disk if
        // deletion throws.
        await ConfigHandler.DeleteSubItem(config, SubId);
        ClearSession();
    }

    #endregion
}
