/*
 * Each method hands a path, an HTTP verb, an optional parameter dictionary and sometimes an
 * explicit auth flag to one shared client, and returns that client's response as is. Most methods
 * pass straight through. Some build their parameter dictionary from typed arguments. Five methods
 * first write an app_version entry into the dictionary the caller passed in. BaseConfigAsync can
 * force the client's base URL initialization before its request, and SubPayAsync builds its target
 * from a caller-supplied domain instead of a plain relative path.
 */
using System.Text.Json.Nodes;

namespace ServiceLib.TeltaRen;

/// <summary>
/// Thin wrapper over TeltaRenApiClient: one method per endpoint under /api/v1/user, each returning
/// the client's uniform code/message/data response.
/// </summary>
public sealed class TeltaRenApiService
{
    /// <summary>
    /// Every method here goes through this one client, so anything it keeps between calls, such as
    /// the result of InitBaseUrlAsync, affects every later request from this service instance. Each
    /// service instance creates its own client.
    /// </summary>
    private readonly TeltaRenApiClient _client = new();
    /// <summary>
    /// This value is sent as the string "120", not a number, by the five methods that stamp
    /// app_version.
    /// </summary>
    private const string AppVersion = "120";

    /// <summary>
    /// When forceRefresh is true, the re-initialization is awaited before the request, so the
    /// request runs only after the refresh has finished. When it is false, the request is sent at
    /// once and the client keeps its existing setup.
    /// </summary>
    public async Task<TeltaRenApiResponse> BaseConfigAsync(bool forceRefresh = false)
    {
        if (forceRefresh)
        {
            await _client.InitBaseUrlAsync(forceRefresh: true);
        }

        return await _client.RequestAsync("/api/v1/user/base_config", "GET", null, requireAuth: true);
    }

    /// <summary>
    /// Returns the client's string result unchanged; passing forceRefresh false leaves it to the
    /// client whether any work is redone.
    /// </summary>
    public Task<string?> InitBaseUrlAsync(bool forceRefresh = false)
    {
        return _client.InitBaseUrlAsync(forceRefresh);
    }

    /// <summary>
    /// This adds or overwrites the app_version key in the caller's own dictionary, so the caller
    /// sees the key afterwards. A null or read-only dictionary throws here, before any request is
    /// made. UserDevice, EmailLogin, BindEmail and ShareDeviceCodeLogin do the same.
    /// </summary>
    public Task<TeltaRenApiResponse> TouristRegisterAsync(Dictionary<string, object?> data)
    {
        data["app_version"] = AppVersion;
        return _client.RequestAsync("/api/v1/user/tourist_register", "POST", data);
    }

    public Task<TeltaRenApiResponse> UserDeviceAsync(Dictionary<string, object?> data)
    {
        data["app_version"] = AppVersion;
        return _client.RequestAsync("/api/v1/user/user_device", "POST", data);
    }

    public Task<TeltaRenApiResponse> UserInfoAsync()
    {
        return _client.RequestAsync("/api/v1/user/user_info", "GET");
    }

    public Task<TeltaRenApiResponse> DeviceListAsync()
    {
        return _client.RequestAsync("/api/v1/user/device_list", "GET");
    }

    public Task<TeltaRenApiResponse> ShareDeviceCodeAsync()
    {
        // An empty dictionary is passed instead of leaving the data argument out, as the
        // parameterless GET methods do; SignInAsync does the same.
        return _client.RequestAsync("/api/v1/user/share_device_code", "POST", new Dictionary<string, object?>());
    }

    public Task<TeltaRenApiResponse> DeleteShareDeviceCodeAsync(Dictionary<string, object?> data)
    {
        return _client.RequestAsync("/api/v1/user/delete_share_device_code", "POST", data);
    }

    public Task<TeltaRenApiResponse> EditPasswordAsync(Dictionary<string, object?> data)
    {
        return _client.RequestAsync("/api/v1/user/edit_password", "POST", data);
    }

    public Task<TeltaRenApiResponse> ClaimableCouponAsync()
    {
        return _client.RequestAsync("/api/v1/user/claimable_coupon", "GET");
    }

    public Task<TeltaRenApiResponse> ClaimCouponAsync(Dictionary<string, object?> data)
    {
        return _client.RequestAsync("/api/v1/user/claim_coupon", "POST", data);
    }

    public Task<TeltaRenApiResponse> BehaviorEventAsync(Dictionary<string, object?> data)
    {
        return _client.RequestAsync("/api/v1/user/behavior_event", "POST", data);
    }

    public Task<TeltaRenApiResponse> UserEventLogAsync(Dictionary<string, object?> data)
    {
        return _client.RequestAsync("/api/v1/user/user_event_log", "POST", data);
    }

    public Task<TeltaRenApiResponse> GuideRecordAsync(int logType)
    {
        // GET parameters go through the same dictionary argument as POST bodies; how they reach
        // the server is left to the client.
        return _client.RequestAsync("/api/v1/user/guide_record", "GET", new Dictionary<string, object?> { ["log_type"] = logType });
    }

    public Task<TeltaRenApiResponse> AppListAsync()
    {
        return _client.RequestAsync("/api/v1/user/app_list", "GET");
    }

    public Task<TeltaRenApiResponse> NodeListAsync()
    {
        return _client.RequestAsync("/api/v1/user/node_list", "GET");
    }

    public Task<TeltaRenApiResponse> DefaultNodeAsync(int nodeId)
    {
        return _client.RequestAsync("/api/v1/user/default_node", "GET", new Dictionary<string, object?> { ["node_id"] = nodeId });
    }

    /// <summary>
    /// The node id is sent under the key "id", not "node_id" as DefaultNodeAsync uses, so the two
    /// keys must stay as written.
    /// </summary>
    public Task<TeltaRenApiResponse> ConnectNodeAsync(int id, string routeMode)
    {
        return _client.RequestAsync("/api/v1/user/connect_node", "POST", new Dictionary<string, object?>
        {
            ["id"] = id,
            ["route_mode"] = routeMode
        });
    }

    /// <summary>
    /// Only this call sets requireAuth to false; BaseConfigAsync and RichTextAsync set it to true,
    /// and every other call uses the client's default. The status value is always 1, and only the
    /// node id changes between calls.
    /// </summary>
    public Task<TeltaRenApiResponse> DisconnectAsync(int nodeId)
    {
        return _client.RequestAsync("/api/v1/user/disconnect", "GET", new Dictionary<string, object?> { ["id"] = nodeId, ["status"] = 1 }, requireAuth: false);
    }

    public Task<TeltaRenApiResponse> RechargeListAsync()
    {
        return _client.RequestAsync("/api/v1/user/recharge_list", "GET");
    }

    public Task<TeltaRenApiResponse> PaymentListAsync()
    {
        return _client.RequestAsync("/api/v1/user/payment_list", "GET");
    }

    /// <summary>
    /// Unlike every other method, the path is prefixed with a caller-supplied domain. TrimEnd
    /// removes all trailing slashes, so a domain "p//" gives "p/api/v1/user/sub_pay" with exactly
    /// one separator. A null payDomain throws a NullReferenceException before any request.
    /// </summary>
    public Task<TeltaRenApiResponse> SubPayAsync(string payDomain, Dictionary<string, object?> data)
    {
        return _client.RequestAsync($"{payDomain.TrimEnd('/')}/api/v1/user/sub_pay", "POST", data);
    }

    public Task<TeltaRenApiResponse> OrderDetailAsync(string orderId)
    {
        return _client.RequestAsync("/api/v1/user/order_detail", "GET", new Dictionary<string, object?> { ["order_id"] = orderId });
    }

    public Task<TeltaRenApiResponse> CloseOrderAsync(string orderId)
    {
        return _client.RequestAsync("/api/v1/user/close_order", "POST", new Dictionary<string, object?> { ["order_id"] = orderId });
    }

    public Task<TeltaRenApiResponse> RunCheckAsync(string orderId)
    {
        return _client.RequestAsync("/api/v1/user/run_check", "GET", new Dictionary<string, object?> { ["order_id"] = orderId });
    }

    /// <summary>
    /// "pageNo" is camelCase while other keys are snake_case; the server expects the keys exactly
    /// as written, so they must not be normalized.
    /// </summary>
    public Task<TeltaRenApiResponse> CouponListAsync(int pageNo, int status)
    {
        return _client.RequestAsync("/api/v1/user/coupon_list", "GET", new Dictionary<string, object?> { ["pageNo"] = pageNo, ["status"] = status });
    }

    public Task<TeltaRenApiResponse> CodeCouponAsync(string code)
    {
        return _client.RequestAsync("/api/v1/user/code_coupon", "POST", new Dictionary<string, object?> { ["code"] = code });
    }

    public Task<TeltaRenApiResponse> QuestionListAsync()
    {
        return _client.RequestAsync("/api/v1/user/question_list", "GET");
    }

    public Task<TeltaRenApiResponse> SignListAsync()
    {
        return _client.RequestAsync("/api/v1/user/sign_list", "GET");
    }

    public Task<TeltaRenApiResponse> SignInAsync()
    {
        return _client.RequestAsync("/api/v1/user/sign_in", "POST", new Dictionary<string, object?>());
    }

    /// <summary>
    /// Both values are passed through without checks; any range rules for pageNo or orderType are
    /// left to the server.
    /// </summary>
    public Task<TeltaRenApiResponse> OrderListAsync(int pageNo, int orderType)
    {
        return _client.RequestAsync("/api/v1/user/order_list", "GET", new Dictionary<string, object?> { ["pageNo"] = pageNo, ["order_type"] = orderType });
    }

    public Task<TeltaRenApiResponse> BalanceListAsync(int pageNo)
    {
        return _client.RequestAsync("/api/v1/user/balance_list", "GET", new Dictionary<string, object?> { ["pageNo"] = pageNo });
    }

    public Task<TeltaRenApiResponse> BalanceRechargeAsync()
    {
        return _client.RequestAsync("/api/v1/user/balance_recharge", "GET");
    }

    public Task<TeltaRenApiResponse> SubBalanceRechargeAsync(Dictionary<string, object?> data)
    {
        return _client.RequestAsync("/api/v1/user/sub_balance_recharge", "POST", data);
    }

    public Task<TeltaRenApiResponse> WithdrawConfigAsync()
    {
        return _client.RequestAsync("/api/v1/user/withdraw_config", "GET");
    }

    public Task<TeltaRenApiResponse> SubWithdrawAsync(Dictionary<string, object?> data)
    {
        return _client.RequestAsync("/api/v1/user/sub_withdraw", "POST", data);
    }

    public Task<TeltaRenApiResponse> TeamListAsync(int pageNo)
    {
        return _client.RequestAsync("/api/v1/user/team_list", "GET", new Dictionary<string, object?> { ["pageNo"] = pageNo });
    }

    public Task<TeltaRenApiResponse> EmailLoginAsync(Dictionary<string, object?> data)
    {
        data["app_version"] = AppVersion;
        return _client.RequestAsync("/api/v1/user/email_login", "POST", data);
    }

    public Task<TeltaRenApiResponse> BindEmailAsync(Dictionary<string, object?> data)
    {
        data["app_version"] = AppVersion;
        return _client.RequestAsync("/api/v1/user/bind_email", "POST", data);
    }

    public Task<TeltaRenApiResponse> ShareDeviceCodeLoginAsync(Dictionary<string, object?> data)
    {
        data["app_version"] = AppVersion;
        return _client.RequestAsync("/api/v1/user/share_device_code_login", "POST", data);
    }

    public Task<TeltaRenApiResponse> RichTextAsync(string key)
    {
        // Auth is requested explicitly here, like BaseConfigAsync; the key string selects which
        // text the server returns.
        return _client.RequestAsync("/api/v1/user/rich_text", "GET", new Dictionary<string, object?> { ["key"] = key }, requireAuth: true);
    }
}
