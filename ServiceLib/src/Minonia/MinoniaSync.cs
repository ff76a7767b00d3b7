/*
 * Keeps the member account and its stored routes in step with the member server, sharing state
 * through MinoniaSession. Login stores a session. RefreshInfo uses the session's auth data to
 * fetch plan status and, for a usable plan, ensures a local subscription item whose id goes into
 * the session. SyncAll then downloads the route list and passes it to ReplaceMemberRoutes, which
 * reuses the IndexIds of matching old routes. Logout removes the remote session, the subscription
 * item and the local session.
 */
namespace ServiceLib.Minonia;

public record MinoniaSyncResult(MinoniaSyncStatus Status, string? Message = null, SubscribeInfo? Info = null);

public static class MinoniaSync
{
    private const string _tag = "MinoniaSync";

    /// <summary>
    /// Everything is parsed and checked before the single storage call. An empty input, an
    /// unparseable line or a node that fails preparation throws InvalidDataException and leaves the
    /// stored routes untouched.
    /// </summary>
    public static async Task ReplaceMemberRoutes(Config config, string subId, string content)
    {
        if (string.IsNullOrWhiteSpace(content)) throw new InvalidDataException();
        var text = Utils.IsBase64String(content.Trim()) ? Utils.Base64Decode(content.Trim()) : content;
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0) throw new InvalidDataException();
        // Only IsSub routes of this subscription can lend their ids, and a null result counts as
        // none.
        var old = (await AppManager.Instance.ProfileItems(subId) ?? []).Where(static n => n.IsSub).ToList();
        var exact = old.ToLookup(RouteDiagnostics.Key);
        var endpoints = old.ToLookup(RouteDiagnostics.ConnectionKey);
        // used holds the old IndexIds already handed out, so each old route gives its id to at
        // most one new node.
        var used = new HashSet<string>();
        var nodes = new List<ProfileItem>();
        var seen = new HashSet<string>();
        // Distinct removes repeated lines, and seen then drops later nodes that differ in text but
        // share a Key.
        foreach (var line in lines.Distinct())
        {
            var node = FmtHandler.ResolveConfig(line, out _);
            if (node == null) throw new InvalidDataException();
            if (MinoniaNodeFilter.IsInfoNode(node.Remarks)) continue;
            node.IsSub = true;
            node.Subid = subId;
            if (await ConfigHandler.PrepareSubscriptionNode(config, node) != 0 || !node.IsValid())
            {
                throw new InvalidDataException();
            }

            var key = RouteDiagnostics.Key(node);
            if (!seen.Add(key)) continue;
            nodes.Add(node);
        }
        foreach (var node in nodes)
        {
            // used.Add inside FirstOrDefault both claims and filters: an old route that is already
            // claimed returns false and is passed over. Example: if new n1 takes old A's id by
            // Key, a later n2 that shares A's ConnectionKey cannot take A's id again.
            var replacement = exact[RouteDiagnostics.Key(node)].FirstOrDefault(old => used.Add(old.IndexId));
            if (replacement != null) node.IndexId = replacement.IndexId;
        }
        // The second pass covers only nodes that got no old id by Key, and matches them by
        // ConnectionKey against old routes that are still unclaimed.
        foreach (var node in nodes.Where(n => !used.Contains(n.IndexId)))
        {
            var lifecycleReplacement = endpoints[RouteDiagnostics.ConnectionKey(node)]
                .FirstOrDefault(old => used.Add(old.IndexId));
            if (lifecycleReplacement != null) node.IndexId = lifecycleReplacement.IndexId;
        }
        await SQLiteHelper.Instance.ReplaceMemberRoutes(subId, nodes);
    }

    /// <summary>
    /// The server receives the form returned by AccountName.ToLogin, while the session keeps the
    /// text as typed.
    /// </summary>
    public static async Task Login(string typedAccount, string password, CancellationToken ct = default)
    {
        var session = await XboardApi.Login(AccountName.ToLogin(typedAccount), password, ct);
        MinoniaSession.SaveLogin(session, typedAccount);
    }

    /// <summary>
    /// Session problems and failures come back as a status, not an exception. No auth data gives
    /// SessionExpired without a message, and a rejected session is cleared before returning.
    /// </summary>
    public static async Task<MinoniaSyncResult> RefreshInfo(
        CancellationToken ct = default,
        HttpClient? client = null)
    {
        var authData = MinoniaSession.AuthData;
        if (authData == null) return new MinoniaSyncResult(MinoniaSyncStatus.SessionExpired);
        SubscribeInfo info;
        try
        {
            info = await XboardApi.GetSubscribe(authData, ct, client);
        }
        catch (XboardException ex) when (ex.IsUnauthorized)
        {
            MinoniaSession.Clear();
            return new MinoniaSyncResult(MinoniaSyncStatus.SessionExpired,
                MinoniaStrings.Get("SessionExpired"));
        }
        catch (XboardException ex)
        {
            return new MinoniaSyncResult(MinoniaSyncStatus.Failed, ex.Message);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return new MinoniaSyncResult(MinoniaSyncStatus.Failed,
                MinoniaStrings.Get("ErrorNetwork"));
        }

        MinoniaSession.SaveInfo(info);
        // Info is saved whatever the plan state, but the subscription item is created or updated
        // only when UnavailableReason reports nothing at the current Unix time in seconds.
        if (info.UnavailableReason(DateTimeOffset.UtcNow.ToUnixTimeSeconds()) == null) await UpsertSubscription();
        return new MinoniaSyncResult(MinoniaSyncStatus.Ok, Info: info);
    }

    /// <summary>
    /// Returns the RefreshInfo result unchanged when it failed, when the plan is unavailable or
    /// when no subscription id is recorded, so routes are downloaded only for a usable plan.
    /// </summary>
    public static async Task<MinoniaSyncResult> SyncAll(
        Func<bool, string, Task>? progress = null,
        CancellationToken ct = default,
        PurchaseRelay? relay = null)
    {
        var result = await RefreshInfo(ct, OperatingSystem.IsWindows() ? relay?.PanelClient : null);
        if (result.Status != MinoniaSyncStatus.Ok ||
            result.Info?.UnavailableReason(DateTimeOffset.UtcNow.ToUnixTimeSeconds()) != null ||
            MinoniaSession.SubscriptionId is not { } subId) return result;

        var config = AppManager.Instance.Config;
        try
        {
            var subscriptionUrl = result.Info!.SubscribeUrl;
            var content = OperatingSystem.IsWindows() && relay != null
                ? await relay.ReadSubscription(subscriptionUrl, ct)
                : await DownloadSubscription(subscriptionUrl, ct);
            await ReplaceMemberRoutes(config, subId, content);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Any failure except one after cancellation returns Failed and keeps the plan info. A
            // cancelled sync lets its exception propagate.
            return new MinoniaSyncResult(MinoniaSyncStatus.Failed,
                MinoniaStrings.Get("RefreshFailed"), result.Info);
        }
        return result;
    }

    private static readonly HttpClient _subscriptions = new()
    {
        Timeout = TimeSpan.FromSeconds(25)
    };

    private static async Task<string> DownloadSubscription(string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (request.RequestUri?.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException();
        request.Headers.UserAgent.ParseAdd("ralraRia/7.25.6");
        using var response = await _subscriptions.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// UpsertSubscription runs first so that a subscription id exists. The info is saved only after
    /// the routes are replaced.
    /// </summary>
    public static async Task ImportPurchasedNodes(SubscribeInfo info, string content)
    {
        await UpsertSubscription();
        var config = AppManager.Instance.Config;
        if (MinoniaSession.SubscriptionId is not { } subId)
            throw new XboardException("No routes could be imported");
        await ReplaceMemberRoutes(config, subId, content);
        MinoniaSession.SaveInfo(info);
    }

    public static async Task Logout()
    {
        if (MinoniaSession.AuthData is { } authData)
        {
            try { await XboardApi.RemoveCurrentSession(authData, default); }
            catch (Exception ex) { Logging.SaveLog(_tag, ex); }
        }
        if (MinoniaSession.SubscriptionId is { } subId)
            await ConfigHandler.DeleteSubItem(AppManager.Instance.Config, subId);
        // Cleared last because the steps above read AuthData and SubscriptionId.
        MinoniaSession.Clear();
    }

    /// Clears the stored URL of the member subscription item and disables its
    /// automatic refresh.
    public static async Task MigrateSubscriptionStorage()
    {
        var subs = await AppManager.Instance.SubItems() ?? [];
        // Items that already have no URL and are disabled are skipped, so repeated runs write
        // nothing.
        foreach (var item in subs.Where(s =>
                     s.Remarks == "MinoNiaProxy"
                     && s.UserAgent == "ralraRia/7.25.6"
                     && (!string.IsNullOrEmpty(s.Url) || s.Enabled)))
        {
            item.Url = string.Empty;
            item.Enabled = false;
            await SQLiteHelper.Instance.UpdateAsync(item);
        }
    }

    /// <summary>
    /// Finds the item by the session's subscription id, or starts a new one with an empty Id, then
    /// rewrites its fields to the values that MigrateSubscriptionStorage enforces.
    /// </summary>
    private static async Task UpsertSubscription()
    {
        var config = AppManager.Instance.Config;
        var existing = MinoniaSession.SubscriptionId is { } subId ? await AppManager.Instance.GetSubItem(subId) : null;
        var item = existing ?? new SubItem() { Id = string.Empty, Sort = 1 };
        item.Remarks = "MinoNiaProxy";
        item.Url = string.Empty;
        item.Enabled = false;
        item.UserAgent = "ralraRia/7.25.6";
        item.AutoUpdateInterval = MinoniaConfig.SubscriptionUpdateMinutes;
        item.Filter = @"^(?!\s*(剩余流量：|套餐到期：|距离下次重置剩余：|过滤掉\d+条线路)).*$";
        if (await ConfigHandler.AddSubItem(config, item) != 0) throw new IOException("Subscription storage unavailable");
        // The id is recorded only when the item has one after AddSubItem, and the config is saved
        // only when SubIndexId actually changes.
        if (item.Id.IsNotEmpty())
        {
            MinoniaSession.SubscriptionId = item.Id;
            if (config.SubIndexId != item.Id)
            {
                config.SubIndexId = item.Id;
                await ConfigHandler.SaveConfig(config);
            }
        }
    }
}
