/*
 * Wraps the user API endpoints with one method each, putting the arguments into a string-to-object
 * dictionary and handing the path, HTTP method and payload to one shared client, which returns a
 * TorlaVikApiResponse. Nearly every call passes a bare relative path. SubPayAsync instead joins a
 * caller-supplied domain to its path. Five calls (registration, device, email login, email binding
 * and share-code login) first stamp the fixed app version into the caller's dictionary.
 * BaseConfigAsync is the only method that can await a base URL refresh before its request, and
 * InitBaseUrlAsync exposes that refresh directly.
 */
using System.Text.Json.Nodes;

namespace ServiceLib.TorlaVik;

public sealed class TorlaVikApiService
{
    /// <summary>
    /// This is the app_version value written by the five methods that stamp it. It is sent as a
    /// string, not a number.
    /// </summary>
    private const string AppVersion = "120";

    /// <summary>
    /// Every method goes through this one instance, which is created with the service and never
    /// replaced.
    /// </summary>
    private readonly TorlaVikApiClient _client = new();

    public async Task<TorlaVikApiResponse> BaseConfigAsync(bool forceRefresh = false)
    {
        // When forceRefresh is true, the refresh finishes before the request starts and its
        // returned string is discarded. When it is false, no refresh is asked for here.
        if (forceRefresh)
        {
            await _client.InitBaseUrlAsync(true);
        }

        return await _client.RequestAsync("/api/v1/user/base_config");
    }

    /// <summary>
    /// Passes straight through to the client and returns its string result unchanged.
    /// </summary>
    public Task<string> InitBaseUrlAsync(bool forceRefresh = false) => _client.InitBaseUrlAsync(forceRefresh);

    public Task<TorlaVikApiResponse> TouristRegisterAsync(Dictionary<string, object> data)
    {
        // This changes the caller's dictionary: an existing app_version entry is overwritten, and
        // a null dictionary throws before any request is made. The same holds for the other four
        // methods that set this key.
        data["app_version"] = AppVersion;
        return _client.RequestAsync("/api/v1/user/tourist_register", "POST", data);
    }

    public Task<TorlaVikApiResponse> UserDeviceAsync(Dictionary<string, object> data)
    {
        data["app_version"] = AppVersion;
        return _client.RequestAsync("/api/v1/user/user_device", "POST", data);
    }

    public Task<TorlaVikApiResponse> UserInfoAsync() => _client.RequestAsync("/api/v1/user/user_info");

    public Task<TorlaVikApiResponse> DeviceListAsync() => _client.RequestAsync("/api/v1/user/device_list");

    /// <summary>
    /// The POST payload is an empty dictionary, not null. SignInAsync does the same.
    /// </summary>
    public Task<TorlaVikApiResponse> ShareDeviceCodeAsync() =>
        _client.RequestAsync("/api/v1/user/share_device_code", "POST", new Dictionary<string, object>());

    public Task<TorlaVikApiResponse> DeleteShareDeviceCodeAsync(Dictionary<string, object> data) =>
        _client.RequestAsync("/api/v1/user/delete_share_device_code", "POST", data);

    public Task<TorlaVikApiResponse> EditPasswordAsync(Dictionary<string, object> data) =>
        _client.RequestAsync("/api/v1/user/edit_password", "POST", data);

    public Task<TorlaVikApiResponse> ClaimableCouponAsync() => _client.RequestAsync("/api/v1/user/claimable_coupon");

    public Task<TorlaVikApiResponse> ClaimCouponAsync(Dictionary<string, object> data) =>
        _client.RequestAsync("/api/v1/user/claim_coupon", "POST", data);

    public Task<TorlaVikApiResponse> BehaviorEventAsync(Dictionary<string, object> data) =>
        _client.RequestAsync("/api/v1/user/behavior_event", "POST", data);

    public Task<TorlaVikApiResponse> UserEventLogAsync(Dictionary<string, object> data) =>
        _client.RequestAsync("/api/v1/user/user_event_log", "POST", data);

    /// <summary>
    /// Arguments for GET calls go in the same payload dictionary that POST calls use for their
    /// bodies.
    /// </summary>
    public Task<TorlaVikApiResponse> GuideRecordAsync(int logType) =>
        _client.RequestAsync("/api/v1/user/guide_record", "GET", new Dictionary<string, object>
        {
            ["log_type"] = logType
        });

    public Task<TorlaVikApiResponse> AppListAsync() => _client.RequestAsync("/api/v1/user/app_list");

    public Task<TorlaVikApiResponse> NodeListAsync() => _client.RequestAsync("/api/v1/user/node_list");

    public Task<TorlaVikApiResponse> DefaultNodeAsync(int nodeId) =>
        _client.RequestAsync("/api/v1/user/default_node", "GET", new Dictionary<string, object>
        {
            ["node_id"] = nodeId
        });

    /// <summary>
    /// The id and route_mode are forwarded as given, with no check on either value.
    /// </summary>
    public Task<TorlaVikApiResponse> ConnectNodeAsync(int id, string routeMode) =>
        _client.RequestAsync("/api/v1/user/connect_node", "POST", new Dictionary<string, object>
        {
            ["id"] = id,
            ["route_mode"] = routeMode
        });

    /// <summary>
    /// This is the only call that passes a fourth argument, false, to RequestAsync. The status is
    /// always 1, and the node id goes under the key id rather than node_id as in DefaultNodeAsync.
    /// </summary>
    public Task<TorlaVikApiResponse> DisconnectAsync(int nodeId) =>
        _client.RequestAsync("/api/v1/user/disconnect", "GET", new Dictionary<string, object>
        {
            ["id"] = nodeId,
            ["status"] = 1
        }, false);

    public Task<TorlaVikApiResponse> RechargeListAsync() => _client.RequestAsync("/api/v1/user/recharge_list");

    public Task<TorlaVikApiResponse> PaymentListAsync() => _client.RequestAsync("/api/v1/user/payment_list");

    /// <summary>
    /// TrimEnd removes every trailing slash, so a domain ending in one or two slashes is joined to
    /// the path with exactly one. A null payDomain throws before the request. This is the only
    /// method whose path is not a bare relative path.
    /// </summary>
    public Task<TorlaVikApiResponse> SubPayAsync(string payDomain, Dictionary<string, object> data) =>
        _client.RequestAsync($"{payDomain.TrimEnd('/')}/api/v1/user/sub_pay", "POST", data);

    public Task<TorlaVikApiResponse> OrderDetailAsync(string orderId) =>
        _client.RequestAsync("/api/v1/user/order_detail", "GET", new Dictionary<string, object>
        {
            ["order_id"] = orderId
        });

    public Task<TorlaVikApiResponse> CloseOrderAsync(string orderId) =>
        _client.RequestAsync("/api/v1/user/close_order", "POST", new Dictionary<string, object>
        {
            ["order_id"] = orderId
        });

    public Task<TorlaVikApiResponse> RunCheckAsync(string orderId) =>
        _client.RequestAsync("/api/v1/user/run_check", "GET", new Dictionary<string, object>
        {
            ["order_id"] = orderId
        });

    /// <summary>
    /// The key pageNo is camel case while the other keys use underscores. OrderListAsync,
    /// BalanceListAsync and TeamListAsync send it the same way.
    /// </summary>
    public Task<TorlaVikApiResponse> CouponListAsync(int pageNo, int status) =>
        _client.RequestAsync("/api/v1/user/coupon_list", "GET", new Dictionary<string, object>
        {
            ["pageNo"] = pageNo,
            ["status"] = status
        });

    public Task<TorlaVikApiResponse> CodeCouponAsync(string code) =>
        _client.RequestAsync("/api/v1/user/code_coupon", "POST", new Dictionary<string, object>
        {
            ["code"] = code
        });

    public Task<TorlaVikApiResponse> QuestionListAsync() => _client.RequestAsync("/api/v1/user/question_list");

    public Task<TorlaVikApiResponse> SignListAsync() => _client.RequestAsync("/api/v1/user/sign_list");

    /// <summary>
    /// Like ShareDeviceCodeAsync, this posts an empty dictionary and sends no arguments.
    /// </summary>
    public Task<TorlaVikApiResponse> SignInAsync() =>
        _client.RequestAsync("/api/v1/user/sign_in", "POST", new Dictionary<string, object>());

    public Task<TorlaVikApiResponse> OrderListAsync(int pageNo, int orderType) =>
        _client.RequestAsync("/api/v1/user/order_list", "GET", new Dictionary<string, object>
        {
            ["pageNo"] = pageNo,
            ["order_type"] = orderType
        });

    public Task<TorlaVikApiResponse> BalanceListAsync(int pageNo) =>
        _client.RequestAsync("/api/v1/user/balance_list", "GET", new Dictionary<string, object>
        {
            ["pageNo"] = pageNo
        });

    public Task<TorlaVikApiResponse> BalanceRechargeAsync() => _client.RequestAsync("/api/v1/user/balance_recharge");

    public Task<TorlaVikApiResponse> SubBalanceRechargeAsync(Dictionary<string, object> data) =>
        _client.RequestAsync("/api/v1/user/sub_balance_recharge", "POST", data);

    public Task<TorlaVikApiResponse> WithdrawConfigAsync() => _client.RequestAsync("/api/v1/user/withdraw_config");

    public Task<TorlaVikApiResponse> SubWithdrawAsync(Dictionary<string, object> data) =>
        _client.RequestAsync("/api/v1/user/sub_withdraw", "POST", data);

    public Task<TorlaVikApiResponse> TeamListAsync(int pageNo) =>
        _client.RequestAsync("/api/v1/user/team_list", "GET", new Dictionary<string, object>
        {
            ["pageNo"] = pageNo
        });

    /// <summary>
    /// The caller's dictionary gets app_version added or overwritten here, as in
    /// TouristRegisterAsync.
    /// </summary>
    public Task<TorlaVikApiResponse> EmailLoginAsync(Dictionary<string, object> data)
    {
        data["app_version"] = AppVersion;
        return _client.RequestAsync("/api/v1/user/email_login", "POST", data);
    }

    public Task<TorlaVikApiResponse> BindEmailAsync(Dictionary<string, object> data)
    {
        data["app_version"] = AppVersion;
        return _client.RequestAsync("/api/v1/user/bind_email", "POST", data);
    }

    public Task<TorlaVikApiResponse> ShareDeviceCodeLoginAsync(Dictionary<string, object> data)
    {
        data["app_version"] = AppVersion;
        return _client.RequestAsync("/api/v1/user/share_device_code_login", "POST", data);
    }

    /// <summary>
    /// The key is sent as given. A null key is still placed in the dictionary, since the value type
    /// is object.
    /// </summary>
    public Task<TorlaVikApiResponse> RichTextAsync(string key) =>
        _client.RequestAsync("/api/v1/user/rich_text", "GET", new Dictionary<string, object>
        {
            ["key"] = key
        });
}
