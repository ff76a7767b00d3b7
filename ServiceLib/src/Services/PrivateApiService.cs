/*
 * Acts as the client for a private HTTP API that has several interchangeable base URLs. It logs in
 * with email and password and keeps the returned access token and ticket both in memory and in the
 * saved Config. It also fetches a runtime URL config, reads user info, and checks for app versions
 * against a separate list of update nodes. Requests walk ordered candidate lists, so a preferred
 * or last-working node is tried first, and CurrentUrl or CurrentUpdateUrl is updated whenever a
 * node gives a usable answer. GetUserInfo and EnsureLoginTicket fall back to a fresh Login with
 * the stored credentials. Exception messages pass through MaskPrivateUrls before logging, so
 * configured base URLs appear in the log only as numbered placeholders.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;

namespace ServiceLib.Services;

/// <summary>
/// 私有接口服务 - 适配新 API v4/v7 协议
/// Auth: POST /api/client/v4/login body=email/password
/// Bootstrap nodes: multiple swappable, runtime config via /api/client/v3/getconfig
/// </summary>
public sealed class PrivateApiService
{
    /// <summary>
    /// Lazy&lt;T&gt; runs the private constructor once, on the first read of Instance, so every
    /// caller shares the same HttpClient, login item and current-node state.
    /// </summary>
    private static readonly Lazy<PrivateApiService> _instance = new(() => new PrivateApiService());
    public static PrivateApiService Instance => _instance.Value;

    /// <summary>
    /// Holds the result of the latest successful Login. RequestUserInfo and EnsureLoginTicket check
    /// its token and ticket before falling back to the copies saved in Config.
    /// </summary>
    private ServiceLib.Models.Dto.LoginItemModel? _loginItem;

    // Swap URLs here before release; use multiple nodes and mirrored domains for active/standby failover.
    public List<string> Urls { get; } =
    [
        "https://api-node-a.example",
        "https://api-node-b.example",
        "https://api-node-c.example",
        "https://api-node-d.example",
        "https://api-node-e.example"
    ];

    /// <summary>
    /// Used only for version checks: RaceUpdateUrls pings these nodes in parallel and
    /// GetOrderedUpdateUrls walks them in order.
    /// </summary>
    public List<string> UpdateUrls { get; } =
    [
        "https://update-node-a.example",
        "https://update-node-b.example",
        "https://update-node-c.example",
        "http://203.0.113.10:8090"
    ];

    public int CurrentSubServer { get; private set; }
    /// <summary>
    /// Stays empty until CheckUrlStatus, Login, RequestUserInfo or FetchUrlConfig records a node
    /// that answered. The re-login paths call CheckUrlStatus only while it is still empty.
    /// </summary>
    public string CurrentUrl { get; private set; } = string.Empty;
    public string CurrentUpdateUrl { get; private set; } = string.Empty;
    public ServiceLib.Models.Dto.LoginItemModel? LoginItem => _loginItem;
    /// <summary>
    /// Serves as the per-node timeout for version and user-info requests and as the overall
    /// deadline of the update-node race. Other requests fall back to HttpClient's own timeout.
    /// </summary>
    private static readonly TimeSpan UpdateRequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Disabling the proxy makes every call go straight to the node, whatever the system proxy
    /// settings are.
    /// </summary>
    private readonly HttpClient _httpClient = new(new SocketsHttpHandler { UseProxy = false });

    /// <summary>
    /// Gives a 1-based label, so the second entry of Urls becomes "备用 2". The == match is ordinal
    /// and case-sensitive, so a URL that differs only in case gets the generic label.
    /// </summary>
    public string GetNodeLabel(string baseUrl) =>
        Urls.FindIndex(t => t == baseUrl) is var index && index >= 0
            ? $"备用 {index + 1}"
            : "私有接口";

    private string MaskPrivateUrls(string? text)
    {
        // A null message becomes an empty string. Each exact, case-sensitive occurrence of a
        // configured base URL is then replaced, so the first Urls entry turns into
        // private-api-node-1.
        var value = text ?? string.Empty;
        for (var i = 0; i < Urls.Count; i++)
        {
            value = value.Replace(Urls[i], $"private-api-node-{i + 1}");
        }

        for (var i = 0; i < UpdateUrls.Count; i++)
        {
            value = value.Replace(UpdateUrls[i], $"update-api-node-{i + 1}");
        }

        return value;
    }

    /// <summary>
    /// The constructor is private, so Instance is the only way to get this object.
    /// </summary>
    private PrivateApiService() { }

    public void SetSubServer(int index) => CurrentSubServer = index;

    /// <summary>
    /// Yields the preferred URL first, then CurrentUrl, then Urls in list order, skipping any
    /// repeat case-insensitively. For example, preferred = third node and CurrentUrl = first node
    /// yields nodes 3, 1, 2, 4, 5. As an iterator it reads CurrentUrl only when enumeration reaches
    /// that step.
    /// </summary>
    private IEnumerable<string> GetOrderedUrls(string? preferredUrl = null)
    {
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (preferredUrl.IsNotEmpty() && yielded.Add(preferredUrl))
        {
            yield return preferredUrl;
        }

        if (CurrentUrl.IsNotEmpty() && yielded.Add(CurrentUrl))
        {
            yield return CurrentUrl;
        }

        foreach (var url in Urls)
        {
            if (yielded.Add(url))
            {
                yield return url;
            }
        }
    }

    /// <summary>
    /// Works the same way as GetOrderedUrls, but over CurrentUpdateUrl and UpdateUrls.
    /// </summary>
    private IEnumerable<string> GetOrderedUpdateUrls(string? preferredUrl = null)
    {
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (preferredUrl.IsNotEmpty() && yielded.Add(preferredUrl))
        {
            yield return preferredUrl;
        }

        if (CurrentUpdateUrl.IsNotEmpty() && yielded.Add(CurrentUpdateUrl))
        {
            yield return CurrentUpdateUrl;
        }

        foreach (var url in UpdateUrls)
        {
            if (yielded.Add(url))
            {
                yield return url;
            }
        }
    }

    /// <summary>
    /// Probes nodes one at a time in list order and stops at the first available one. When none
    /// answers it returns false and leaves CurrentUrl unchanged.
    /// </summary>
    public async Task<bool> CheckUrlStatus()
    {
        for (var i = 0; i < Urls.Count; i++)
        {
            var baseUrl = Urls[i];
            if (await IsApiNodeAvailable(baseUrl, i))
            {
                CurrentUrl = baseUrl;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A successful Ping is enough. If Ping fails or throws, the node still counts when getconfig
    /// returns a success status and a body whose Data deserialises to non-null.
    /// </summary>
    private async Task<bool> IsApiNodeAvailable(string baseUrl, int index)
    {
        try
        {
            using var pingResponse = await _httpClient.GetAsync($"{baseUrl}/api/client/v3/Ping");
            if (pingResponse.IsSuccessStatusCode)
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"Failed to ping private API node {index + 1}: {MaskPrivateUrls(ex.Message)}");
        }

        try
        {
            using var response = await _httpClient.GetAsync($"{baseUrl}/api/client/v3/getconfig");
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var config = JsonUtils.Deserialize<ServiceLib.Models.Dto.ApiResponse<ServiceLib.Models.Dto.PrivateUrlConfig>>(
                await response.Content.ReadAsStringAsync());

            return config?.Data != null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"Failed to probe private API node {index + 1}: {MaskPrivateUrls(ex.Message)}");
            return false;
        }
    }

    /// <summary>
    /// 登录 — 使用 v4 协议, 自动获取运行时 URL 配置
    /// </summary>
    /// <returns>(ret, msg)</returns>
    public async Task<(int, string)> Login(
        Config config,
        string baseUrl,
        string username,
        string password,
        bool preserveLoginStateOnFailure = false)
    {
        // The server expects a JSON body with the keys email and password; the username argument
        // is sent as email.
        var content = new StringContent(
            JsonUtils.Serialize(new Dictionary<string, string>
            {
                ["email"] = username,
                ["password"] = password,
            }),
            System.Text.Encoding.UTF8,
            "application/json");

        // A non-success status returns 0 without touching CurrentUrl or Config. Network exceptions
        // are not caught here and reach the caller; the re-login paths catch them.
        using var response = await _httpClient.PostAsync($"{baseUrl}/api/client/v4/login", content);
        if (!response.IsSuccessStatusCode)
        {
            return (0, $"网络错误：{response.StatusCode}");
        }

        // The node is recorded as soon as it answers with a success status, even if the login is
        // later rejected at the API level.
        CurrentUrl = baseUrl;
        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonUtils.Deserialize<ServiceLib.Models.Dto.ApiResponse<ServiceLib.Models.Dto.LoginItemModel>>(responseContent);

        if (result is null)
        {
            return (0, "网络错误");
        }

        config.PrivateApiItem ??= new();

        // Ret 1 means success. Credentials, token and ticket are stored, and the URL config is
        // fetched from this same node first. FetchUrlConfig also saves Config when it succeeds, so
        // one login can save twice.
        if (result.Ret == 1)
        {
            _loginItem = result.Data;
            config.PrivateApiItem.Username = username;
            config.PrivateApiItem.Password = password;
            config.PrivateApiItem.AccessToken = result.Data?.AccessToken;
            config.PrivateApiItem.Ticket = result.Data?.Ticket;
            config.PrivateApiItem.IsLoggedIn = true;
            config.PrivateApiItem.LastLoginTime = DateTime.Now;

            // Fetch runtime config from this endpoint
            await FetchUrlConfig(config, baseUrl);

            await ConfigHandler.SaveConfig(config);
            return (result.Ret, "登录成功");
        }

        // The re-login paths pass true here, so a failed background refresh does not clear
        // IsLoggedIn.
        if (!preserveLoginStateOnFailure)
        {
            config.PrivateApiItem.IsLoggedIn = false;
            await ConfigHandler.SaveConfig(config);
        }
        return (result.Ret, result.Msg ?? "登录失败");
    }

    public async Task<bool> EnsureLoginTicket(Config config)
    {
        var item = config.PrivateApiItem;
        // A known ticket, from memory first and then from Config, counts as success without
        // contacting login. The URL config is still refreshed, but its result is ignored.
        if (_loginItem is not null && _loginItem.Ticket.IsNotEmpty())
        {
            await FetchUrlConfig(config);
            return true;
        }

        if (item?.Ticket.IsNotEmpty() == true)
        {
            await FetchUrlConfig(config);
            return true;
        }

        // Logging in again needs IsLoggedIn plus a stored username and password; without them the
        // method gives up.
        if (item?.IsLoggedIn != true || item.Username.IsNullOrEmpty() || item.Password.IsNullOrEmpty())
        {
            return false;
        }

        try
        {
            if (CurrentUrl.IsNullOrEmpty() && !await CheckUrlStatus())
            {
                return false;
            }

            var (ret, _) = await Login(config, CurrentUrl, item.Username, item.Password, preserveLoginStateOnFailure: true);
            // Ret 1 alone is not enough: a non-empty ticket must also exist in memory or in Config
            // after the login.
            return ret == 1 && (_loginItem?.Ticket.IsNotEmpty() == true || config.PrivateApiItem?.Ticket.IsNotEmpty() == true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"Failed to refresh private login ticket: {MaskPrivateUrls(ex.Message)}");
            return false;
        }
    }

    /// <summary>
    /// 检查更新版本 — GET /api/client/v3/version
    /// </summary>
    public async Task<ServiceLib.Models.Dto.PrivateVersionModel?> CheckVersion(string appVersion)
    {
        // The race winner is tried first. If the race returns null, the order starts with
        // CurrentUpdateUrl and then the list.
        var firstAvailableUrl = await RaceUpdateUrls();
        foreach (var baseUrl in GetOrderedUpdateUrls(firstAvailableUrl))
        {
            var url = $"{baseUrl}/api/client/v3/version" +
                      $"?tag=v2&appverion={Utils.UrlEncode(appVersion)}";

            try
            {
                // Each node gets its own 10-second limit. A timeout throws, is logged below, and
                // the loop moves on to the next node.
                using var cts = new CancellationTokenSource(UpdateRequestTimeout);
                using var response = await _httpClient.GetAsync(url, cts.Token);
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }

                var content = await response.Content.ReadAsStringAsync();
                var result = JsonUtils.Deserialize<ServiceLib.Models.Dto.ApiResponse<ServiceLib.Models.Dto.PrivateVersionModel>>(content);
                // A nonzero Ret with Data returns that version. A parsed reply without version
                // data ends the search with null, but still records the node as current.
                if (result?.Ret != 0 && result!.Data != null)
                {
                    CurrentUpdateUrl = baseUrl;
                    return result.Data;
                }

                if (result != null)
                {
                    CurrentUpdateUrl = baseUrl;
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The log shows the 1-based position in UpdateUrls, or 0 when the URL came only
                // from CurrentUpdateUrl and is not in the list.
                var index = UpdateUrls.FindIndex(t => string.Equals(t, baseUrl, StringComparison.OrdinalIgnoreCase));
                Logging.SaveLog($"Failed to check private version from update node {index + 1}: {MaskPrivateUrls(ex.Message)}");
            }
        }

        return null;
    }

    private async Task<string?> RaceUpdateUrls()
    {
        // All update nodes are pinged at once under one shared 10-second deadline. The first
        // success wins and the rest are cancelled; the result is null when every ping fails or the
        // deadline passes.
        using var cts = new CancellationTokenSource(UpdateRequestTimeout);
        var pending = UpdateUrls
            .Select((baseUrl, index) => PingUpdateUrl(baseUrl, index, cts.Token))
            .ToList();

        while (pending.Count > 0)
        {
            var completed = await Task.WhenAny(pending);
            pending.Remove(completed);
            // Awaiting the finished task never throws here, because PingUpdateUrl turns every
            // failure into null.
            var baseUrl = await completed;
            if (baseUrl.IsNotEmpty())
            {
                // Cancelling the shared token makes the pings still running end with null through
                // the filtered catch, without writing log entries.
                await cts.CancelAsync();
                return baseUrl;
            }
        }

        return null;
    }

    private async Task<string?> PingUpdateUrl(string baseUrl, int index, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.GetAsync($"{baseUrl}/api/client/v3/Ping", cancellationToken);
            return response.IsSuccessStatusCode ? baseUrl : null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This branch handles only cancellation caused by the race's own token. Other timeouts
            // or errors fall through to the logged branch.
            return null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"Failed to ping update API node {index + 1}: {MaskPrivateUrls(ex.Message)}");
            return null;
        }
    }

    /// <summary>
    /// 获取用户信息 — GET /api/client/v7/userinfo
    /// </summary>
    public async Task<PrivateUserInfoResult> GetUserInfo(Config config)
    {
        var item = config.PrivateApiItem;
        // Without IsLoggedIn the method returns NotLoggedIn without any network call.
        if (item?.IsLoggedIn != true)
        {
            return new PrivateUserInfoResult
            {
                State = EPrivateAccountState.NotLoggedIn,
                Message = "未登录"
            };
        }

        var result = await RequestUserInfo(config);
        // Only an Unauthorized result with stored credentials leads to one re-login and one more
        // request. Every other state is returned unchanged.
        if (result.State != EPrivateAccountState.Unauthorized ||
            item.Username.IsNullOrEmpty() ||
            item.Password.IsNullOrEmpty())
        {
            return result;
        }

        try
        {
            if (CurrentUrl.IsNullOrEmpty()
                && !await CheckUrlStatus())
            {
                return result;
            }

            var (ret, _) = await Login(
                config,
                CurrentUrl,
                item.Username,
                item.Password,
                preserveLoginStateOnFailure: true);
            // If the re-login fails, the caller gets the original Unauthorized result rather than
            // the login message.
            return ret == 1
                ? await RequestUserInfo(config)
                : result;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"Failed to refresh private login for user info: {MaskPrivateUrls(ex.Message)}");
            return result;
        }
    }

    private async Task<PrivateUserInfoResult> RequestUserInfo(Config config)
    {
        // A non-empty in-memory token wins over the one saved in Config. With neither, the method
        // returns Unauthorized without calling the server.
        var token = _loginItem?.AccessToken.IsNotEmpty() == true
            ? _loginItem.AccessToken
            : config.PrivateApiItem?.AccessToken;

        if (token.IsNullOrEmpty())
        {
            return new PrivateUserInfoResult
            {
                State = EPrivateAccountState.Unauthorized,
                Message = "登录已失效，请重新登录"
            };
        }

        // Walks the nodes in order. A 401 is treated as a real answer and parsed, so the parser
        // can report it; any other failing status moves on to the next node.
        foreach (var baseUrl in GetOrderedUrls())
        {
            try
            {
                using var cts = new CancellationTokenSource(UpdateRequestTimeout);
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/client/v7/userinfo");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _httpClient.SendAsync(request, cts.Token);

                var statusCode = (int)response.StatusCode;
                if (!response.IsSuccessStatusCode && statusCode != (int)HttpStatusCode.Unauthorized)
                {
                    continue;
                }

                var json = await response.Content.ReadAsStringAsync(cts.Token);
                CurrentUrl = baseUrl;
                return PrivateUserInfoParser.Parse(statusCode, json);
            }
            catch (Exception ex)
            {
                Logging.SaveLog(
                    $"Failed to get private user info from {GetNodeLabel(baseUrl)}: {MaskPrivateUrls(ex.Message)}");
            }
        }

        // Failed is reached only when every node threw or returned a non-401 failure.
        return new PrivateUserInfoResult
        {
            State = EPrivateAccountState.Failed,
            Message = "无法连接服务器"
        };
    }

    /// <summary>
    /// 从远程获取运行时 URL 配置
    /// </summary>
    public async Task<PrivateUrlConfig?> FetchUrlConfig(Config config, string? preferredUrl = null)
    {
        // The first node that returns config data becomes CurrentUrl, and the data is stored in
        // Config and saved. When no node gives data, nothing changes and the result is null.
        foreach (var baseUrl in GetOrderedUrls(preferredUrl))
        {
            try
            {
                using var response = await _httpClient.GetAsync($"{baseUrl}/api/client/v3/getconfig");
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }

                var content = await response.Content.ReadAsStringAsync();
                var result = JsonUtils.Deserialize<ServiceLib.Models.Dto.ApiResponse<ServiceLib.Models.Dto.PrivateUrlConfig>>(content);
                if (result?.Ret != 0 && result!.Data != null)
                {
                    CurrentUrl = baseUrl;
                    config.PrivateApiItem ??= new();
                    config.PrivateApiItem.UrlConfig = result.Data;
                    await ConfigHandler.SaveConfig(config);
                    return result.Data;
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog($"Failed to fetch private API config from {GetNodeLabel(baseUrl)}: {MaskPrivateUrls(ex.Message)}");
            }
        }

        return null;
    }
}
