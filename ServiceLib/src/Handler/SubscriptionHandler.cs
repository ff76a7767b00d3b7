namespace ServiceLib.Handler;

/// <summary>
/// Downloads subscriptions and imports their servers.
/// </summary>
public static partial class SubscriptionHandler
{
    /// <summary>
    /// Updates the subscription subId, or every enabled one when subId is empty: downloads it
    /// (through the local socks proxy when blProxy), imports its servers in place of the old
    /// ones, and keeps the provider's subscription-userinfo text in Memo. updateFunc gets true
    /// with a message for each imported subscription and false for each failure.
    /// </summary>
    public static async Task UpdateProcess(Config config, string subId, bool blProxy, Func<bool, string, Task> updateFunc)
    {
        await UpdateMinoniaMember(subId, updateFunc);
        var subs = (await AppManager.Instance.SubItems() ?? [])
            .Where(t => subId.IsNullOrEmpty() ? t.Enabled : t.Id == subId)
            .Where(t => t.Url.IsNotEmpty())
            .ToList();
        foreach (var sub in subs)
        {
            var name = sub.Remarks.NullIfEmpty() ?? sub.Url;
            try
            {
                var (text, userInfo) = await Download(config, sub, blProxy);
                if (text.IsNullOrEmpty())
                {
                    await GardarexRecordAsync(sub, text, 0);
                    await updateFunc(false, $"{name}: {ResUI.OperationFailed}");
                    continue;
                }
                var count = await ConfigHandler.AddBatchServers(config, text, sub.Id, true);
                if (count <= 0)
                {
                    await GardarexRecordAsync(sub, text, count);
                    await updateFunc(false, $"{name}: {ResUI.OperationFailed}");
                    continue;
                }
                sub.UpdateTime = DateTimeOffset.Now.ToUnixTimeSeconds();
                if (userInfo is not null)
                {
                    sub.Memo = userInfo;
                }
                await ConfigHandler.AddSubItem(config, sub);
                await GardarexRecordAsync(sub, text, count);
                await updateFunc(true, $"{name}: {count}");
            }
            catch (Exception ex)
            {
                Logging.SaveLog("SubscriptionHandler", ex);
                await GardarexRecordAsync(sub, null, 0, ex);
                await updateFunc(false, $"{name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The body of the subscription URL and its subscription-userinfo header; the user agent is
    /// the subscription's own, else the configured default.
    /// </summary>
    private static async Task<(string? Text, string? UserInfo)> Download(Config config, SubItem sub, bool blProxy)
    {
        var handler = new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All };
        if (blProxy)
        {
            handler.Proxy = AppManager.Instance.GetLocalWebProxy();
            handler.UseProxy = true;
        }
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        using var request = new HttpRequestMessage(HttpMethod.Get, sub.Url);
        request.Headers.TryAddWithoutValidation("User-Agent", sub.UserAgent.NullIfEmpty() ?? config.CoreBasicItem.DefUserAgent.NullIfEmpty() ?? Global.DefaultSubUserAgent);
        foreach (var (name, value) in FamilySubscriptionHeaders(sub)) request.Headers.TryAddWithoutValidation(name, value);
        using var response = await client.SendAsync(request);
        GardarexKeepAnswer(sub, response);
        if (!response.IsSuccessStatusCode)
        {
            return (null, null);
        }
        var userInfo = response.Headers.TryGetValues(Global.SubscriptionUserInfoHeader, out var values) ? string.Join(";", values) : null;
        KeepFamilyUserInfo(sub, userInfo);
        var text = (await response.Content.ReadAsStringAsync()).Trim();
        return (Utils.IsBase64String(text) ? Utils.Base64Decode(text) : text, userInfo);
    }
}
