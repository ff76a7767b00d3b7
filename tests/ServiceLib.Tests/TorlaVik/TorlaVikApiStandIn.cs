/*
 * Serves a fake account API over HTTP on a free local port for the client tests, keeping every
 * account, order, coupon and activation code in memory. One background loop takes each request,
 * reads its JSON body and query string, strips the bearer prefix from the token and passes
 * everything to Handle under a lock. Handle answers a few public paths first, then resolves the
 * token to a User and switches on the rest. The tests read and change the same public lists and
 * User objects to arrange state and check results. Dispose closes the listener, which ends the
 * loop.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceLib.Tests.TorlaVik;

/// <summary>
/// Test-only stand-in for the client's account server (/api/v1/user/*) on 127.0.0.1: keeps guest
/// and email accounts, bearer tokens, coupons, orders, balance, sign-in, devices and activation
/// codes in memory, and answers {code,msg,data} like the real service. Nothing is ever paid: orders
/// stay unpaid, balance stays what it is, and node connects are refused to accounts without VIP.
/// </summary>
public sealed class TorlaVikApiStandIn : IDisposable
{
    /// <summary>
    /// One account. Guests have an empty Email; binding an email turns the same object, with the
    /// same token, into an email account.
    /// </summary>
    public sealed class User
    {
        /// <summary>
        /// The token is a random GUID without dashes, so it is never null or empty and a missing
        /// Authorization header can never match it.
        /// </summary>
        public string Token = Guid.NewGuid().ToString("N");
        /// <summary>
        /// InviteCode is six random digits from 100000 to 999998, since the upper bound of Next is
        /// exclusive.
        /// </summary>
        public string DeviceId = "", Email = "", Password = "", InviteCode = Random.Shared.Next(100000, 999999).ToString();
        /// <summary>
        /// Vip defaults to 0, so a new guest is refused every node by connect_node.
        /// </summary>
        public int Vip;
        public double Balance;
        public bool SignedToday;
        public int SignedDays;
        /// <summary>
        /// Each coupon carries id, name, amount, use_type and status; status 1 counts as usable in
        /// user_info, sub_pay and coupon_list.
        /// </summary>
        public List<JsonObject> Coupons = [];
        public HashSet<int> ClaimedCampaigns = [];
        /// <summary>
        /// Each activation code has status 0 while unused and 1 once it has been redeemed by
        /// share_device_code_login.
        /// </summary>
        public List<JsonObject> Codes = [];
    }

    /// <summary>
    /// This field is not readonly because the constructor replaces the listener when a start
    /// attempt fails.
    /// </summary>
    private HttpListener _listener = new();
    private readonly object _lock = new();
    private int _nextId = 1000;
    public List<User> Users { get; } = [];
    public List<JsonObject> Orders { get; } = [];
    public List<(string Name, string Content)> Events { get; } = [];
    /// <summary>
    /// Redeemable codes mapped to a coupon value and use type; code_coupon removes a code once it
    /// is used, so each code works for only one redemption across all users.
    /// </summary>
    public Dictionary<string, (double Value, int UseType)> CouponCodes { get; } = [];
    /// <summary>
    /// Claimable campaigns. Campaign id 0 cannot be claimed, because claim_coupon treats 0 as not
    /// found.
    /// </summary>
    public List<(int Campaign, double Value)> Campaigns { get; } = [];
    public JsonObject BaseConfig { get; } = new() { ["website"] = "https://site.test", ["systemNotice"] = "", ["windows_version"] = 120 };
    public string Url { get; }

    public TorlaVikApiStandIn()
    {
        // GetFreePort only reports a port that was free at that moment, so another process may
        // take it before Start. Failed starts on attempts 0 to 4 are caught and retried with a new
        // listener. The exception from a sixth failure is not caught and leaves the constructor.
        for (var attempt = 0; ; attempt++)
        {
            Url = $"http://127.0.0.1:{Utils.GetFreePort()}";
            _listener.Prefixes.Clear();
            _listener.Prefixes.Add(Url + "/");
            try { _listener.Start(); break; }
            catch (HttpListenerException) when (attempt < 5) { _listener.Close(); _listener = new HttpListener(); }
        }
        _ = Task.Run(LoopAsync);
    }

    /// <summary>
    /// Holds the tick count of the last request. It is written by the loop and read by QuietAsync
    /// through Interlocked, so the 64-bit value is read whole.
    /// </summary>
    private long _lastRequest = Environment.TickCount64;

    /// <summary>Waits until no request has come for 400 ms (every earlier view model has settled).</summary>
    public async Task QuietAsync()
    {
        while (Environment.TickCount64 - Interlocked.Read(ref _lastRequest) < 400) await Task.Delay(50);
    }

    /// <summary>
    /// Takes the same lock as request handling, so tests get a consistent view of Users.
    /// </summary>
    public User? ByToken(string? token) { lock (_lock) return Users.FirstOrDefault(u => u.Token == token); }

    /// <summary>Guest registration on this machine starts a new account from now on.</summary>
    public void ForgetDevices() { lock (_lock) Users.ForEach(u => u.DeviceId = ""); }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // After Dispose closes the listener, GetContextAsync throws and the loop ends quietly.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            Interlocked.Exchange(ref _lastRequest, Environment.TickCount64);
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            // Without an Authorization header the token is null. Every non-public path then
            // answers 401.
            var auth = ctx.Request.Headers["Authorization"]?.Replace("Bearer ", "");
            var q = ctx.Request.QueryString;
            // A body that is valid JSON but not an object becomes an empty object. Query string
            // values are copied in afterwards as strings and replace body keys with the same name.
            var input = body.Length > 0 ? JsonNode.Parse(body) as JsonObject ?? [] : new JsonObject();
            foreach (var key in q.AllKeys.OfType<string>()) input[key] = q[key];
            int status; JsonNode reply;
            // Only the part after /api/v1/user/ is used as the route. Any other path, such as
            // /pay/1001, goes through unchanged and ends in the 404 default.
            lock (_lock) (status, reply) = Handle(ctx.Request.Url!.AbsolutePath.Replace("/api/v1/user/", ""), input, auth);
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// Ok and Fail both return HTTP 200 and put the result code in the body. Only the expired-token
    /// answer in Handle also sets the HTTP status to 401.
    /// </summary>
    private static (int, JsonNode) Ok(JsonNode? data = null, string msg = "ok") => (200, new JsonObject { ["code"] = 200, ["msg"] = msg, ["data"] = data });
    private static (int, JsonNode) Fail(string msg, int code = 400) => (200, new JsonObject { ["code"] = code, ["msg"] = msg });
    /// <summary>
    /// S turns a missing or null key into an empty string, so comparisons never throw on absent
    /// input.
    /// </summary>
    private static string S(JsonObject o, string k) => o[k]?.ToString() ?? "";

    private (int, JsonNode) Handle(string path, JsonObject input, string? token)
    {
        // The paths here work without a token; every later path needs a known user.
        switch (path)
        {
            case "ping": return Ok();
            case "base_config": return Ok(BaseConfig.DeepClone());
            case "tourist_register":
                var device = S(input, "android_id");
                // With is_quit true a new guest account is always created. Otherwise a guest on
                // the same device that has no email is reused, so registering repeatedly returns
                // the same token until ForgetDevices clears the device ids.
                var guest = input["is_quit"]?.GetValue<bool>() == true ? null : Users.FirstOrDefault(u => u.DeviceId == device && u.Email == "");
                if (guest == null) Users.Add(guest = new User { DeviceId = device });
                return Ok(new JsonObject { ["token"] = guest.Token });
            case "email_login":
                // The non-empty check keeps a blank email from matching guest accounts.
                var known = Users.FirstOrDefault(u => u.Email == S(input, "email") && u.Email != "");
                return known == null || known.Password != S(input, "password") ? Fail("账号或密码错误") : Ok(new JsonObject { ["token"] = known.Token }, "登录成功");
        }
        var user = Users.FirstOrDefault(u => u.Token == token);
        if (user == null) return (401, new JsonObject { ["code"] = 401, ["msg"] = "登录已失效" });
        switch (path)
        {
            case "user_device": case "guide_record": case "disconnect": return Ok();
            case "user_event_log": case "behavior_event": Events.Add((S(input, "event_name"), S(input, "event_content"))); return Ok();
            case "user_info":
                return Ok(new JsonObject
                {
                    ["email"] = user.Email, ["balance"] = user.Balance, ["vip_level"] = user.Vip, ["invite_code"] = user.InviteCode,
                    ["identity"] = user.Email == "" ? 1 : 2, ["coupon_count"] = user.Coupons.Count(c => (int)c["status"]! == 1), ["total_team"] = 0
                });
            case "node_list":
                return Ok(new JsonObject
                {
                    ["index"] = 7,
                    ["vipList"] = new JsonArray(Node(11, "香港 01"), Node(12, "日本 01")),
                    ["svipList"] = new JsonArray(Node(21, "美国 SVIP"))
                });
            case "default_node":
                // A missing, non-numeric or non-positive node_id falls back to node 11.
                var nodeId = int.TryParse(S(input, "node_id"), out var n) && n > 0 ? n : 11;
                return Ok(Node(nodeId, nodeId == 12 ? "日本 01" : nodeId == 21 ? "美国 SVIP" : "香港 01"));
            case "connect_node":
                // Node ids of 20 and above need VIP level 2, lower ids need level 1. For example,
                // id 21 with Vip 1 fails with code 403. A user with enough VIP still gets a
                // maintenance failure, so a connect never succeeds here.
                var level = int.Parse(S(input, "id")) >= 20 ? 2 : 1;
                return user.Vip < level ? Fail("当前节点需要开通会员", 403) : Fail("节点维护中");
            case "recharge_list":
                return Ok(new JsonObject
                {
                    ["vip_list"] = new JsonArray(Plan(1, "VIP 月付", 30, 30), Plan(2, "VIP 季付", 80, 90)),
                    ["svip_list"] = new JsonArray(Plan(3, "SVIP 月付", 60, 30), Plan(4, "SVIP 季付", 198, 90))
                });
            case "payment_list":
                return Ok(new JsonObject
                {
                    ["pay_domain"] = Url, ["balance"] = user.Balance,
                    ["list"] = new JsonArray(Pay(1, "微信", "wxpay"), Pay(2, "支付宝", "alipay"), Pay(3, "USDT", "usdt"), Pay(4, "TRX", "trx"))
                });
            case "sub_pay":
            case "sub_balance_recharge":
                var recharge = path == "sub_balance_recharge";
                // For a plan, every device beyond the first adds 20. For example, recharge_id 2
                // with device_num 3 gives 80 + 2 × 20 = 120, and a coupon of 5 brings it to 115.
                // Math.Max then keeps the price from going below 0.
                var price = recharge ? double.Parse(S(input, "price")) : PlanPrice(int.Parse(S(input, "recharge_id"))) + Math.Max(0, int.Parse(S(input, "device_num")) - 1) * 20;
                var coupon = user.Coupons.FirstOrDefault(c => S(c, "id") == S(input, "coupon_id") && (int)c["status"]! == 1);
                // Naming a coupon that is missing or not usable fails the order. Leaving coupon_id
                // out means no discount.
                if (input["coupon_id"] != null && coupon == null) return Fail("优惠券不可用");
                price = Math.Max(0, price - (coupon == null ? 0 : (double)coupon["amount"]!));
                // pay_id "0" is the balance payment (PayType maps it to "balance"). It only checks
                // that the balance is high enough; the balance is never reduced.
                if (S(input, "pay_id") == "0" && user.Balance < price) return Fail("余额不足");
                // Orders start with status 1 (unpaid) and are owned through the user's token.
                // order_type 2 marks a balance recharge and 1 a plan.
                var order = new JsonObject
                {
                    ["order_id"] = "T" + _nextId++, ["owner"] = user.Token, ["status"] = 1, ["order_type"] = recharge ? 2 : 1,
                    ["actual_payment"] = price, ["order_price"] = price, ["pay_type"] = PayType(S(input, "pay_id")),
                    ["recharge_name"] = recharge ? "余额充值" : "套餐", ["pay_url"] = Url + "/pay/" + _nextId, ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                Orders.Add(order);
                return Ok(new JsonObject { ["order_id"] = S(order, "order_id") });
            case "order_detail":
                var mine = MyOrder(user, S(input, "order_id"));
                // A deep clone is returned so that serialising the reply cannot detach or change
                // the stored order.
                return mine == null ? Fail("订单不存在") : Ok(mine.DeepClone());
            case "close_order":
                var open = MyOrder(user, S(input, "order_id"));
                // Only an unpaid order, status 1, can be closed; closing sets it to 4.
                if (open == null || (int)open["status"]! != 1) return Fail("订单不可取消");
                open["status"] = 4;
                return Ok();
            case "order_list":
                var type = int.Parse(S(input, "order_type"));
                return Ok(new JsonObject { ["list"] = new JsonArray(Orders.Where(o => S(o, "owner") == user.Token && (int)o["order_type"]! == type).Select(o => o.DeepClone()).ToArray()) });
            case "coupon_list":
                var state = int.Parse(S(input, "status"));
                return Ok(new JsonObject { ["list"] = new JsonArray(user.Coupons.Where(c => (int)c["status"]! == state).Select(c => c.DeepClone()).ToArray()) });
            case "code_coupon":
                if (!CouponCodes.Remove(S(input, "code"), out var reward)) return Fail("兑换码无效或已使用");
                user.Coupons.Add(new JsonObject { ["id"] = _nextId++, ["name"] = "兑换券", ["amount"] = reward.Value, ["use_type"] = reward.UseType, ["status"] = 1 });
                return Ok(new JsonObject { ["name"] = "兑换券", ["value"] = reward.Value, ["use_type"] = reward.UseType });
            case "claimable_coupon":
                return Ok(new JsonArray(Campaigns.Where(c => !user.ClaimedCampaigns.Contains(c.Campaign))
                    .Select(c => (JsonNode)new JsonObject { ["campaign_id"] = c.Campaign, ["value"] = c.Value, ["name"] = "新人券" }).ToArray()));
            case "claim_coupon":
                var campaign = Campaigns.FirstOrDefault(c => c.Campaign.ToString() == S(input, "campaign_id"));
                // FirstOrDefault on a value tuple gives (0, 0) when nothing matches, so Campaign
                // == 0 means not found. The set's Add returns false on a second claim, which makes
                // each campaign claimable once per user.
                if (campaign.Campaign == 0 || !user.ClaimedCampaigns.Add(campaign.Campaign)) return Fail("已领取");
                user.Coupons.Add(new JsonObject { ["id"] = _nextId++, ["name"] = "新人券", ["amount"] = campaign.Value, ["use_type"] = 1, ["status"] = 1 });
                return Ok();
            case "sign_list":
                return Ok(new JsonObject
                {
                    ["today_sign"] = user.SignedToday, ["signed_day"] = user.SignedDays,
                    ["list"] = new JsonArray(Enumerable.Range(1, 7).Select(d => (JsonNode)new JsonObject { ["id"] = d, ["day"] = d, ["type"] = 1, ["value"] = d * 10 }).ToArray())
                });
            case "sign_in":
                if (user.SignedToday) return Fail("今日已签到");
                user.SignedToday = true; user.SignedDays++;
                return Ok();
            case "balance_list": return Ok(new JsonObject { ["list"] = new JsonArray() });
            case "balance_recharge": return Ok(new JsonObject { ["balance"] = user.Balance, ["balance_min"] = 10, ["balance_tip"] = "充值说明" });
            case "withdraw_config":
                return Ok(new JsonObject { ["balance"] = user.Balance, ["rules"] = new JsonArray(new JsonObject { ["withdraw_type"] = "usdt", ["rate"] = 7, ["withdraw_rate"] = 2, ["withdraw_min"] = 50 }) });
            case "sub_withdraw":
                return user.Balance < double.Parse(S(input, "balance")) ? Fail("余额不足") : Ok();
            case "team_list": return Ok(new JsonObject { ["list"] = new JsonArray() });
            case "bind_email":
                // Any account already using the email blocks the bind, including the calling
                // account itself.
                if (Users.Any(u => u.Email == S(input, "email"))) return Fail("邮箱已注册");
                user.Email = S(input, "email"); user.Password = S(input, "password");
                return Ok(new JsonObject { ["token"] = user.Token }, "注册成功");
            case "edit_password":
                if (user.Password != S(input, "old_password")) return Fail("原密码错误");
                user.Password = S(input, "new_password");
                return Ok(null, "密码修改成功");
            case "device_list":
                return Ok(new JsonObject
                {
                    ["list"] = new JsonArray(new JsonObject { ["id"] = 1, ["device_name"] = "PC", ["android_id"] = user.DeviceId }),
                    ["share_code_list"] = new JsonArray(user.Codes.Select(c => c.DeepClone()).ToArray()), ["device_num"] = 2
                });
            case "share_device_code":
                // Each user can hold at most one activation code, whether or not it has been used.
                if (user.Codes.Count >= 1) return Fail("可用设备数不足");
                // The id takes the counter before the increment and the code text takes it after,
                // so the code's number is one higher than its id.
                user.Codes.Add(new JsonObject { ["id"] = _nextId++, ["code"] = "AC" + _nextId, ["status"] = 0 });
                return Ok();
            case "delete_share_device_code":
                return user.Codes.RemoveAll(c => S(c, "id") == S(input, "id")) > 0 ? Ok() : Fail("记录不存在");
            case "share_device_code_login":
                // Only codes with status 0 can be redeemed. Redeeming marks the code used and
                // returns the owner's own token, so the activating client signs in to the owner's
                // account.
                var owner = Users.FirstOrDefault(u => u.Codes.Any(c => S(c, "code") == S(input, "code") && (int)c["status"]! == 0));
                if (owner == null) return Fail("激活码无效");
                owner.Codes.First(c => S(c, "code") == S(input, "code"))["status"] = 1;
                return Ok(new JsonObject { ["token"] = owner.Token }, "激活成功");
            case "app_list": return Ok(new JsonObject { ["list"] = new JsonArray(new JsonObject { ["name"] = "Docs", ["link"] = "docs.test" }) });
            case "question_list": return Ok(new JsonArray(new JsonObject { ["title"] = "如何连接？", ["content"] = "点击一键连接" }));
            case "rich_text": return Ok(new JsonObject { ["content"] = "<p>" + S(input, "key") + "</p>" });
            default: return Fail("unknown path " + path, 404);
        }
    }

    /// <summary>
    /// An order id only matches for the user who created it, so one user cannot read or close
    /// another user's order.
    /// </summary>
    private JsonObject? MyOrder(User user, string id) => Orders.FirstOrDefault(o => S(o, "order_id") == id && S(o, "owner") == user.Token);
    private static JsonObject Node(int id, string name) => new() { ["id"] = id, ["name"] = name, ["delay"] = 80, ["free"] = 0 };
    private static JsonObject Plan(int id, string name, double price, int days) => new() { ["id"] = id, ["name"] = name, ["price"] = price, ["days"] = days, ["device_num"] = 1, ["max_extra_device_num"] = 3, ["device_price"] = 20 };
    /// <summary>
    /// Plan ids 1 to 3 have fixed prices; any other id costs 198.
    /// </summary>
    private static double PlanPrice(int id) => id switch { 1 => 30, 2 => 80, 3 => 60, _ => 198 };
    private static JsonObject Pay(int id, string name, string type) => new() { ["id"] = id, ["name"] = name, ["pay_type"] = type };
    /// <summary>
    /// "0" and any unknown id fall back to "balance".
    /// </summary>
    private static string PayType(string payId) => payId switch { "1" => "wxpay", "2" => "alipay", "3" => "usdt", "4" => "trx", _ => "balance" };

    public void Dispose() => _listener.Close();
}
