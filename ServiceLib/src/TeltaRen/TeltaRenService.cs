/*
 * Connects an account-based proxy client to its remote API. User, node, plan, payment and device
 * data come back as JSON, are mirrored into TeltaRenStorage.State and persisted with SaveAsync,
 * and list calls fall back to the JSON string cached from the last success. A connection runs in
 * this order: ConnectNodeAsync fetches an encrypted node record, DecryptConnectData decodes it,
 * UpsertProfileAsync stores it as a profile tagged with a fixed subscription id, a routing preset
 * is chosen, the core is loaded, the local socks port is probed, and the system proxy is set and
 * then watched by a background guard. The disconnect and failure paths stop that guard before
 * clearing the system proxy and stopping the core. Login and registration identify the machine by
 * WMI hardware serials or the registry MachineGuid, or else by a random id persisted on first use.
 * Most readers accept several alternative key names and take the first one present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Management;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Builder;
using ServiceLib.Handler.Fmt;
using ServiceLib.Handler.SysProxy;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

namespace ServiceLib.TeltaRen;

public sealed partial class TeltaRenService
{
    /// <summary>
    /// Subscription id stamped on every profile this service writes. The cleanup delete in
    /// ConnectNodeAsync matches on it, so changing it would orphan profiles written under the old
    /// value.
    /// </summary>
    private const string TeltaRenSubId = "teltaren-current";
    /// <summary>
    /// Key for DecryptConnectData, turned into bytes with UTF-8. Its byte length must be a valid
    /// AES key size, or assigning aes.Key throws inside the decryption try block and every connect
    /// fails with the node-fault message.
    /// </summary>
    private const string AesKey = "AES_KEY_PLACEHOLDER_32_BYTES_000";
    /// <summary>
    /// IV for DecryptConnectData, also UTF-8 encoded; AES needs it to be exactly 16 bytes. The same
    /// IV is used for every payload.
    /// </summary>
    private const string AesIv = "AES_IV_PLACEHOLD";

    /// <summary>
    /// Shared application config. ConnectNodeAsync changes its proxy type and TUN flag, and
    /// ConfigHandler and SysProxyHandler read it on every call.
    /// </summary>
    private readonly Config _config;
    private readonly TeltaRenApiService _api = new();
    /// <summary>
    /// Cancellation source of the running proxy guard, or null when no guard runs. Only
    /// StartSystemProxyGuard creates it, and only StopSystemProxyGuard cancels, disposes and clears
    /// it.
    /// </summary>
    private CancellationTokenSource? _systemProxyGuardCts;

    public TeltaRenService(Config config)
    {
        _config = config;
    }

    /// <summary>
    /// Same as the overload below with isQuit set to false.
    /// </summary>
    public async Task InitializeAccountAsync()
    {
        await InitializeAccountAsync(false);
    }

    /// <summary>
    /// Base config is applied and saved first, and only when Data is an object. A stored token then
    /// selects the branch: with one, the device is reported and the method returns; without one, a
    /// tourist account is registered and its token saved. If registration returns no object, Token
    /// stays empty and the next call registers again.
    /// </summary>
    public async Task InitializeAccountAsync(bool isQuit)
    {
        var res = await _api.BaseConfigAsync(false);
        if (res.Data is JsonObject data)
        {
            ApplyBaseConfig(data);
            await TeltaRenStorage.SaveAsync();
        }

        if (TeltaRenStorage.State.Token.IsNotEmpty())
        {
            // The known-token path never registers a tourist, and the isQuit flag is not sent
            // here.
            await _api.UserDeviceAsync(await BuildDevicePayloadAsync());
            return;
        }

        var tourist = await _api.TouristRegisterAsync(await BuildDevicePayloadAsync(isQuit));
        if (tourist.Data is JsonObject tok)
        {
            // Stored even when the key is missing; the empty fallback leaves the service
            // unauthenticated for the next start.
            TeltaRenStorage.State.Token = ReadString(tok, "token", "");
            await TeltaRenStorage.SaveAsync();
        }
    }

    public async Task ReportGuideRecordAsync(int logType)
    {
        await _api.GuideRecordAsync(logType);
    }

    /// <summary>
    /// Returns null and leaves state untouched when the call fails or Data is not an object. On
    /// success every cached user field is overwritten, so a key missing from the reply resets that
    /// field to its fallback (source_type to 1, the others to 0 or "") instead of keeping the old
    /// value.
    /// </summary>
    public async Task<TeltaRenUserProfile?> RefreshUserInfoAsync()
    {
        var res = await _api.UserInfoAsync();
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            return null;
        }

        TeltaRenStorage.State.UserEmail = ReadString(data, "email", "");
        TeltaRenStorage.State.UserBalance = ReadDouble(data, "balance", 0);
        TeltaRenStorage.State.UserTotalTeam = ReadInt(data, "total_team", 0);
        // The count comes from whichever coupon-count key is present; see ExtractCouponCount.
        TeltaRenStorage.State.UserCouponCount = ExtractCouponCount(data);
        TeltaRenStorage.State.UserVipLevel = ReadInt(data, "vip_level", 0);
        TeltaRenStorage.State.UserExpiredAt = ReadLong(data, "expired_at", 0);
        TeltaRenStorage.State.UserSourceType = ReadInt(data, "source_type", 1);
        TeltaRenStorage.State.UserPaidVipLevel = ReadInt(data, "paid_vip_level", 0);
        TeltaRenStorage.State.UserPaidExpiredAt = ReadLong(data, "paid_expired_at", 0);
        TeltaRenStorage.State.UserTrialVipLevel = ReadInt(data, "trial_vip_level", 0);
        TeltaRenStorage.State.UserTrialExpiredAt = ReadLong(data, "trial_expired_at", 0);
        TeltaRenStorage.State.UserIdentity = ReadInt(data, "identity", 0);
        TeltaRenStorage.State.UserInviteCode = ReadString(data, "invite_code", "");
        await TeltaRenStorage.SaveAsync();

        // Built from the state just saved, so callers and later state reads agree. Only a subset
        // of the stored fields is exposed.
        return new TeltaRenUserProfile
        {
            Email = TeltaRenStorage.State.UserEmail ?? string.Empty,
            Balance = TeltaRenStorage.State.UserBalance,
            TotalTeam = TeltaRenStorage.State.UserTotalTeam,
            CouponCount = TeltaRenStorage.State.UserCouponCount,
            VipLevel = TeltaRenStorage.State.UserVipLevel,
            ExpiredAt = TeltaRenStorage.State.UserExpiredAt,
            InviteCode = TeltaRenStorage.State.UserInviteCode ?? string.Empty
        };
    }

    /// <summary>
    /// The cache is parsed before the request so it can serve as the fallback if the request fails.
    /// A fresh list is parsed and cached only when the server's index changed, is 0, or the cache
    /// is empty.
    /// </summary>
    public async Task<List<TeltaRenNodeItem>> GetNodeListAsync()
    {
        var cached = ParseNodeListCache(TeltaRenStorage.State.NodeListCache);
        var res = await _api.NodeListAsync();
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            return cached;
        }

        var index = ReadLong(data, "index", 0);
        // Example: stored index 7, server returns 7, and the cache holds 12 nodes; the 12 cached
        // nodes come back and nothing is written. An index of 0 always forces a reparse.
        if (index != 0 && index == TeltaRenStorage.State.NodeListIndex && cached.Count > 0)
        {
            return cached;
        }

        var nodes = ParseNodeList(data);
        TeltaRenStorage.State.NodeListIndex = index;
        // The whole response object is stored raw, so ParseNodeListCache can rebuild both vip
        // tiers from it later.
        TeltaRenStorage.State.NodeListCache = data.ToJsonString();
        await TeltaRenStorage.SaveAsync();
        return nodes;
    }

    /// <summary>
    /// Sends the stored NodeId and adopts whatever node the server names, writing its raw fields to
    /// state before merging. An id of 0 or less, or a failed call, returns null and keeps the old
    /// state.
    /// </summary>
    public async Task<TeltaRenNodeItem?> RefreshDefaultNodeAsync(IReadOnlyCollection<TeltaRenNodeItem>? nodes = null)
    {
        var res = await _api.DefaultNodeAsync(TeltaRenStorage.State.NodeId);
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            return null;
        }

        var id = ReadInt(data, "id", 0);
        if (id <= 0)
        {
            return null;
        }

        // The optional list supplies fallbacks for fields the server leaves blank; without it,
        // match is null and only server values and the user's vip level are used.
        var match = nodes?.FirstOrDefault(x => x.Id == id);
        var name = ReadString(data, "name", "");
        var flagUrl = ReadString(data, "flag_url", "");
        var delay = ReadInt(data, "delay", 0);
        var free = ReadInt(data, "free", 0);

        TeltaRenStorage.State.NodeId = id;
        TeltaRenStorage.State.NodeName = name;
        TeltaRenStorage.State.NodeFlagUrl = flagUrl;
        TeltaRenStorage.State.NodeDelay = delay;
        TeltaRenStorage.State.NodeFree = free;
        await TeltaRenStorage.SaveAsync();

        // Example: the server sends an empty name and delay 0, and the list entry has name "A" and
        // delay 80; the result has Name "A" and DelayMs 80, while state keeps the empty name. Free
        // is true if either source marks the node free.
        return new TeltaRenNodeItem
        {
            Id = id,
            Name = name.IsNotEmpty() ? name : match?.Name ?? string.Empty,
            DelayMs = delay > 0 ? delay : (match?.DelayMs ?? 0),
            Free = free == 1 || (match?.Free ?? false),
            FlagUrl = flagUrl.IsNotEmpty() ? flagUrl : match?.FlagUrl,
            Level = match?.Level ?? TeltaRenStorage.State.UserVipLevel
        };
    }

    /// <summary>
    /// Same cache pattern as the node list but with no index check, so every successful call
    /// rewrites the cache.
    /// </summary>
    public async Task<List<TeltaRenPlanItem>> GetPlansAsync()
    {
        var cached = ParsePlansCache(TeltaRenStorage.State.RechargeListCache);
        var res = await _api.RechargeListAsync();
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            return cached;
        }

        TeltaRenStorage.State.RechargeListCache = data.ToJsonString();
        await TeltaRenStorage.SaveAsync();
        return ParsePlans(data);
    }

    /// <summary>
    /// Coupons are not cached; a failed call returns an empty list.
    /// </summary>
    public async Task<List<TeltaRenCouponItem>> GetCouponsAsync(int pageNo = 1, int status = 1)
    {
        var res = await _api.CouponListAsync(pageNo, status);
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            return new List<TeltaRenCouponItem>();
        }

        return ParseCoupons(data);
    }

    /// <summary>
    /// A failed call throws with the server message or a fallback text. A success without an object
    /// payload returns an empty reward instead of throwing.
    /// </summary>
    public async Task<TeltaRenCouponReward> RedeemCouponCodeAsync(string code)
    {
        var res = await _api.CodeCouponAsync(code);
        if (!res.IsSuccess)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "提交失败");
        }

        if (res.Data is JsonObject data)
        {
            return ParseCouponReward(data);
        }

        return new TeltaRenCouponReward();
    }

    /// <summary>
    /// An array payload is parsed and filtered by CanClaim. A single object is accepted only when
    /// it has a positive target_id or campaign_id. Every other case, including failure, yields an
    /// empty list.
    /// </summary>
    public async Task<List<TeltaRenCouponReward>> GetClaimableCouponsAsync()
    {
        var res = await _api.ClaimableCouponAsync();
        if (!res.IsSuccess)
        {
            return new List<TeltaRenCouponReward>();
        }

        if (res.Data is JsonArray arr)
        {
            return arr.OfType<JsonObject>()
                .Select(ParseCouponReward)
                .Where(x => x.CanClaim)
                .ToList();
        }

        if (res.Data is JsonObject single && (ReadInt(single, "target_id", 0) > 0 || ReadInt(single, "campaign_id", 0) > 0))
        {
            return new List<TeltaRenCouponReward> { ParseCouponReward(single) };
        }

        return new List<TeltaRenCouponReward>();
    }

    /// <summary>
    /// Exactly one identifier is sent, and target_id wins when both are positive. With neither, the
    /// method throws before any request is made.
    /// </summary>
    public async Task ClaimCouponAsync(TeltaRenCouponReward reward)
    {
        var payload = new Dictionary<string, object>();
        if (reward.TargetId > 0)
        {
            payload["target_id"] = reward.TargetId;
        }
        else if (reward.CampaignId > 0)
        {
            payload["campaign_id"] = reward.CampaignId;
        }
        else
        {
            throw new InvalidOperationException("卡券信息异常");
        }

        var res = await _api.ClaimCouponAsync(payload);
        if (!res.IsSuccess)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "领取失败");
        }
    }

    /// <summary>
    /// The pay domain passes through the ResolvePayDomainAsync fallback chain and is saved. Balance
    /// falls back to the stored value, so a reply without that key keeps the old balance.
    /// </summary>
    public async Task<TeltaRenPaymentConfig> GetPaymentConfigAsync()
    {
        var res = await _api.PaymentListAsync();
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            return new TeltaRenPaymentConfig();
        }

        var payDomain = await ResolvePayDomainAsync(ReadString(data, "pay_domain", ""));
        TeltaRenStorage.State.PayDomain = payDomain;
        TeltaRenStorage.State.UserBalance = ReadDouble(data, "balance", TeltaRenStorage.State.UserBalance);
        await TeltaRenStorage.SaveAsync();

        return new TeltaRenPaymentConfig
        {
            PayDomain = payDomain,
            Balance = TeltaRenStorage.State.UserBalance,
            Items = ParsePaymentItems(data["list"]?.AsArray())
        };
    }

    /// <summary>
    /// Same cache-then-refresh pattern as GetPlansAsync, using the app list cache.
    /// </summary>
    public async Task<List<TeltaRenHotSiteItem>> GetHotSitesAsync()
    {
        var cached = ParseHotSitesCache(TeltaRenStorage.State.AppListCache);
        var res = await _api.AppListAsync();
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            return cached;
        }

        TeltaRenStorage.State.AppListCache = data.ToJsonString();
        await TeltaRenStorage.SaveAsync();
        return ParseHotSites(data);
    }

    /// <summary>
    /// Unlike the other cached lists, Data does not have to be an object. On success the cache is
    /// set even when Data is null, which leaves the next failed call with an empty fallback.
    /// </summary>
    public async Task<List<TeltaRenQuestionItem>> GetQuestionsAsync()
    {
        var cached = ParseQuestionsCache(TeltaRenStorage.State.QuestionListCache);
        var res = await _api.QuestionListAsync();
        if (!res.IsSuccess)
        {
            return cached;
        }

        TeltaRenStorage.State.QuestionListCache = res.Data?.ToJsonString();
        await TeltaRenStorage.SaveAsync();
        return ParseQuestions(res.Data);
    }

    /// <summary>
    /// Returns null on failure. Sign items are sorted by day ascending, and a missing list becomes
    /// an empty one.
    /// </summary>
    public async Task<TeltaRenSignState?> GetSignStateAsync()
    {
        var res = await _api.SignListAsync();
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            return null;
        }

        var list = ((data["list"] as JsonArray)?.OfType<JsonObject>()
            .Select(x => new TeltaRenSignItem
            {
                Id = ReadInt(x, "id", 0),
                Day = ReadInt(x, "day", 0),
                Type = ReadInt(x, "type", 0),
                Value = ReadInt(x, "value", 0)
            })
            .OrderBy(x => x.Day)
            .ToList()) ?? new List<TeltaRenSignItem>();

        return new TeltaRenSignState
        {
            List = list,
            TodaySign = ReadBool(data, "today_sign"),
            SignedDay = ReadInt(data, "signed_day", 0),
            RewardValue = ReadInt(data, "reward_value", 0)
        };
    }

    public async Task<bool> SignInAsync()
    {
        var res = await _api.SignInAsync();
        return res.IsSuccess;
    }

    /// <summary>
    /// The parameters arrive as (orderType, pageNo) but are passed to the API as (pageNo,
    /// orderType). Data may be a bare array or an object holding "list".
    /// </summary>
    public async Task<List<TeltaRenOrderItem>> GetOrdersAsync(int orderType = 1, int pageNo = 1)
    {
        var res = await _api.OrderListAsync(pageNo, orderType);
        if (!res.IsSuccess)
        {
            return new List<TeltaRenOrderItem>();
        }

        JsonArray? arr = res.Data switch
        {
            JsonArray a => a,
            JsonObject o => o["list"] as JsonArray,
            _ => null
        };
        if (arr is null)
        {
            return new List<TeltaRenOrderItem>();
        }

        // Rows with neither an order id nor a recharge name are dropped. A row without its own
        // order_type takes the type that was requested.
        return arr.OfType<JsonObject>().Select(x => new TeltaRenOrderItem
        {
            OrderId = ReadString(x, "order_id", ""),
            Status = ReadInt(x, "status", 0),
            ActualPayment = ReadDouble(x, "actual_payment", 0),
            UsedBalance = ReadDouble(x, "used_balance", 0),
            CreatedAt = TeltaRenFormat.FormatTimestamp(ReadLong(x, "created_at", 0)),
            VipLevel = ReadInt(x, "vip_level", 1),
            RechargeName = ReadString(x, "recharge_name", ""),
            PayType = ReadString(x, "pay_type", ""),
            OrderType = ReadInt(x, "order_type", orderType)
        }).Where(x => x.OrderId.IsNotEmpty() || x.RechargeName.IsNotEmpty()).ToList();
    }

    /// <summary>
    /// Returns an empty list unless Data is an object whose "list" is an array.
    /// </summary>
    public async Task<List<TeltaRenBalanceItem>> GetBalanceItemsAsync(int pageNo = 1)
    {
        var res = await _api.BalanceListAsync(pageNo);
        if (!res.IsSuccess || res.Data is not JsonObject data || data["list"] is not JsonArray arr)
        {
            return new List<TeltaRenBalanceItem>();
        }

        return arr.OfType<JsonObject>().Select(x =>
        {
            var type = ReadInt(x, "type", 0);
            return new TeltaRenBalanceItem
            {
                Name = ReadString(x, "name", ""),
                Type = type,
                Content = ReadString(x, "content", ""),
                ChangeType = ReadString(x, "change_type", type == 1 ? "decrease" : "increase"),
                Price = ReadDouble(x, "price", 0),
                CreatedAt = ReadLong(x, "created_at", 0)
            };
        }).ToList();
    }

    /// <summary>
    /// Returns an empty state on failure. The payload may be wrapped once more in "data"; source
    /// uses that inner object when present and the root otherwise.
    /// </summary>
    public async Task<TeltaRenDeviceState> GetDeviceStateAsync()
    {
        var res = await _api.DeviceListAsync();
        if (!res.IsSuccess)
        {
            return new TeltaRenDeviceState();
        }

        var root = res.Data as JsonObject;
        var source = root?["data"] as JsonObject ?? root;
        // Computed once and compared with every row in IsCurrentDevice.
        var localDeviceId = await BuildLocalDeviceIdAsync();
        // Devices are dropped when both name and id are blank. Activations are not filtered.
        var devices = ExtractArray(source, "list", "device_list", "devices")
            .OfType<JsonObject>()
            .Select(item =>
            {
                var deviceId = ReadDeviceIdentifier(item);
                return new TeltaRenDeviceItem
                {
                    Id = ReadInt(item, "id", 0),
                    DeviceId = deviceId,
                    DeviceName = ReadString(item, "device_name", "Unknown Device"),
                    UpdatedAt = BuildDeviceUpdatedText(item),
                    IsCurrent = IsCurrentDevice(item, deviceId, localDeviceId)
                };
            })
            .Where(x => x.DeviceName.IsNotEmpty() || x.DeviceId.IsNotEmpty())
            .ToList();

        var activations = ExtractArray(source, "share_code_list", "activation_list", "activate_list", "code_list", "device_code_list")
            .OfType<JsonObject>()
            .Select(item => new TeltaRenActivationItem
            {
                Id = ReadInt(item, "id", 0),
                Code = ReadString(item, "code", ReadString(item, "activation_code", ReadString(item, "activate_code", ""))),
                CreatedAt = ReadActivationTimeString(item, "created_at", "create_time"),
                ActivatedAt = ReadActivationTimeString(item, "activated_at"),
                Status = ReadInt(item, "status", 0),
                UsedBy = ReadString(item, "bind_user_invite_code", ReadString(item, "used_by", ReadString(item, "invite_code", ReadString(item, "user_invite_code", "")))),
            })
            .ToList();

        // Each count tries several keys and ends at a figure computed from the activations.
        // Example: no count keys and 3 activations, 1 of them used, gives a summary of 3 bought
        // and 1 used.
        var deviceCount = ReadInt(source, "device_num", ReadInt(source, "buy_device_num", ReadInt(source, "total_device_num", activations.Count)));
        var usedCount = ReadInt(source, "used_share_code_num", ReadInt(source, "used_device_num", activations.Count(x => x.IsUsed)));

        return new TeltaRenDeviceState
        {
            Devices = devices,
            Activations = activations,
            SummaryText = $"已购买设备数 {deviceCount} / 已用设备数 {usedCount}",
            RuleText = ReadStringList(source, "device_tip")
        };
    }

    /// <summary>
    /// Throws with the server message when the code cannot be created; nothing is returned on
    /// success.
    /// </summary>
    public async Task CreateActivationCodeAsync()
    {
        var res = await _api.ShareDeviceCodeAsync();
        if (!res.IsSuccess)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "创建失败");
        }
    }

    /// <summary>
    /// The local machine id travels with the row id and status on every delete.
    /// </summary>
    public async Task DeleteDeviceOrCodeAsync(int id, int status)
    {
        var payload = new Dictionary<string, object>
        {
            ["id"] = id,
            ["status"] = status
        };
        payload["device_id"] = await BuildLocalDeviceIdAsync();

        var res = await _api.DeleteShareDeviceCodeAsync(payload);
        if (!res.IsSuccess)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "删除失败");
        }
    }

    /// <summary>
    /// Returns the server message on success, which may be empty.
    /// </summary>
    public async Task<string> EditPasswordAsync(string oldPassword, string newPassword)
    {
        var res = await _api.EditPasswordAsync(new Dictionary<string, object>
        {
            ["old_password"] = oldPassword,
            ["new_password"] = newPassword
        });
        if (!res.IsSuccess)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "修改失败");
        }

        return res.Msg ?? string.Empty;
    }

    /// <summary>
    /// On failure the cached balance is returned and nothing is saved. On success "balance" is read
    /// first, then "ballance", then 0, and the result is saved.
    /// </summary>
    public async Task<TeltaRenBalanceRechargeConfig> GetBalanceRechargeConfigAsync()
    {
        var res = await _api.BalanceRechargeAsync();
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            return new TeltaRenBalanceRechargeConfig
            {
                Balance = TeltaRenStorage.State.UserBalance
            };
        }

        var balance = ReadDouble(data, "balance", ReadDouble(data, "ballance", 0));
        TeltaRenStorage.State.UserBalance = balance;
        await TeltaRenStorage.SaveAsync();
        return new TeltaRenBalanceRechargeConfig
        {
            Balance = balance,
            BalanceMin = ReadInt(data, "balance_min", 0),
            Tip = ReadStringList(data, "balance_tip")
        };
    }

    /// <summary>
    /// Rules come from the "rules" array, minus those with a blank withdraw type. If none remain, a
    /// single rule is built from top-level fields with the type defaulting to "usdt"; its ratio is
    /// read from usdt_rate, whereas ParseWithdrawRule reads "rate".
    /// </summary>
    public async Task<TeltaRenWithdrawConfig> GetWithdrawConfigAsync()
    {
        var res = await _api.WithdrawConfigAsync();
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            return new TeltaRenWithdrawConfig
            {
                Balance = TeltaRenStorage.State.UserBalance
            };
        }

        var ruleList = data["rules"] as JsonArray;
        var rules = ruleList != null
            ? ruleList.OfType<JsonObject>().Select(ParseWithdrawRule).Where(x => x.WithdrawType.IsNotEmpty()).ToList()
            : new List<TeltaRenWithdrawRule>();

        if (rules.Count == 0)
        {
            rules.Add(new TeltaRenWithdrawRule
            {
                WithdrawType = ReadString(data, "withdraw_type", "usdt").ToLowerInvariant(),
                Ratio = ReadDouble(data, "usdt_rate", 0),
                WithdrawRate = ReadDouble(data, "withdraw_rate", 0),
                WithdrawMin = ReadDouble(data, "withdraw_min", 0),
                WithdrawTip = ReadDisplayString(data, "withdraw_tip")
            });
        }

        // Unlike GetPaymentConfigAsync, a missing balance key stores 0 rather than keeping the
        // previous value.
        var balance = ReadDouble(data, "balance", 0);
        TeltaRenStorage.State.UserBalance = balance;
        await TeltaRenStorage.SaveAsync();

        return new TeltaRenWithdrawConfig
        {
            Balance = balance,
            Rules = rules
        };
    }

    /// <summary>
    /// alipay_name is sent as null when it is blank, and the key is always present in the payload.
    /// </summary>
    public async Task SubmitWithdrawAsync(double amount, string type, string account, string? alipayName)
    {
        var res = await _api.SubWithdrawAsync(new Dictionary<string, object>
        {
            ["balance"] = amount,
            ["withdraw_type"] = type,
            ["withdraw_account"] = account,
            ["alipay_name"] = alipayName.IsNotEmpty() ? alipayName! : null!
        });
        if (!res.IsSuccess)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "提交失败");
        }
    }

    /// <summary>
    /// Returns the new order id, or an empty string when the success reply carries no object.
    /// </summary>
    public async Task<string> SubmitBalanceRechargeAsync(double price, TeltaRenPaymentItem payment)
    {
        var res = await _api.SubBalanceRechargeAsync(new Dictionary<string, object>
        {
            ["price"] = price,
            ["pay_id"] = payment.Id
        });
        if (!res.IsSuccess)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "支付失败");
        }

        if (res.Data is not JsonObject data)
        {
            return string.Empty;
        }

        return ReadString(data, "order_id", "");
    }

    /// <summary>
    /// A failed call throws, and a success without an object returns null.
    /// </summary>
    public async Task<TeltaRenOrderDetail?> GetOrderDetailAsync(string orderId)
    {
        var res = await _api.OrderDetailAsync(orderId);
        if (!res.IsSuccess)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "订单详情获取失败");
        }
        if (res.Data is not JsonObject data)
        {
            return null;
        }

        // A token amount of 0 or less falls back to usdt_amount.
        var tokenAmount = ReadDouble(data, "token_amount", 0);
        if (tokenAmount <= 0)
        {
            tokenAmount = ReadDouble(data, "usdt_amount", 0);
        }

        return new TeltaRenOrderDetail
        {
            OrderId = orderId,
            Status = ReadInt(data, "status", 0),
            PayType = ReadString(data, "pay_type", ""),
            OpenType = ReadInt(data, "open_type", 0),
            PayUrl = ReadString(data, "pay_url", ""),
            Trc20Address = ReadString(data, "trc20_address", ReadString(data, "pay_url", "")),
            PayTip = ReadString(data, "pay_tip", ""),
            Name = ReadString(data, "name", "套餐名称"),
            Days = ReadInt(data, "days", 0),
            OrderType = ReadInt(data, "order_type", 0),
            ActualPayment = ReadDouble(data, "actual_payment", 0),
            OrderPrice = ReadDouble(data, "order_price", 0),
            TokenAmount = tokenAmount,
            CouponAmount = ReadDouble(data, "coupon_amount", 0),
            DifferencePrice = ReadDouble(data, "difference_price", 0),
            DevicePrice = ReadDouble(data, "device_price", 0),
            ExtraDeviceNum = Math.Max(ReadInt(data, "extra_device_num", 0), ReadInt(data, "device_num", 0)),
            DeviceUnitPrice = ReadDouble(data, "device_unit_price", 0),
            CreatedAt = ReadTimeString(data, "created_at")
        };
    }

    /// <summary>
    /// Either returns true or throws; it never returns false.
    /// </summary>
    public async Task<bool> CloseOrderAsync(string orderId)
    {
        var res = await _api.CloseOrderAsync(orderId);
        if (!res.IsSuccess)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "取消订单失败");
        }
        return true;
    }

    /// <summary>
    /// Members without an email are dropped.
    /// </summary>
    public async Task<List<TeltaRenTeamItem>> GetTeamItemsAsync(int pageNo = 1)
    {
        var res = await _api.TeamListAsync(pageNo);
        if (!res.IsSuccess || res.Data is not JsonObject data || data["list"] is not JsonArray arr)
        {
            return new List<TeltaRenTeamItem>();
        }

        return arr.OfType<JsonObject>().Select(x => new TeltaRenTeamItem
        {
            Email = ReadString(x, "email", ""),
            RegisterTime = ReadLong(x, "register_time", 0),
            VipLevel = ReadInt(x, "vip_level", 0)
        }).Where(x => x.Email.IsNotEmpty()).ToList();
    }

    /// <summary>
    /// Device fields from BuildLoginPayloadAsync are sent with the credentials. AuthAndRefreshAsync
    /// stores the token and reloads the profile.
    /// </summary>
    public async Task<string> EmailLoginAsync(string email, string password)
    {
        var payload = await BuildLoginPayloadAsync();
        payload["email"] = email;
        payload["password"] = password;
        var res = await _api.EmailLoginAsync(payload);
        return await AuthAndRefreshAsync(res, "登录失败");
    }

    /// <summary>
    /// Goes through BindEmailAsync; a blank invite code is sent as null.
    /// </summary>
    public async Task<string> RegisterAsync(string email, string password, string inviteCode)
    {
        var payload = await BuildLoginPayloadAsync();
        payload["email"] = email;
        payload["password"] = password;
        payload["invite_code"] = inviteCode.IsNotEmpty() ? inviteCode : null!;
        var res = await _api.BindEmailAsync(payload);
        return await AuthAndRefreshAsync(res, "注册失败");
    }

    /// <summary>
    /// More lenient than AuthAndRefreshAsync: a success without an object does not throw, and state
    /// is saved and the profile refreshed even when no token came back.
    /// </summary>
    public async Task<string> ActivationLoginAsync(string code)
    {
        var payload = await BuildLoginPayloadAsync();
        payload["code"] = code;

        var res = await _api.ShareDeviceCodeLoginAsync(payload);
        if (!res.IsSuccess)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "登录失败");
        }

        if (res.Data is JsonObject data)
        {
            var token = ReadString(data, "token", "");
            if (token.IsNotEmpty())
            {
                TeltaRenStorage.State.Token = token;
            }
        }

        await TeltaRenStorage.SaveAsync();
        await RefreshUserInfoAsync();
        return res.Msg.IsNotEmpty() ? res.Msg! : "登录成功";
    }

    /// <summary>
    /// Returns an empty string on failure; see ReadRichTextContent for how the payload is read.
    /// </summary>
    public async Task<string> GetRichTextAsync(string key)
    {
        var res = await _api.RichTextAsync(key);
        if (!res.IsSuccess)
        {
            return string.Empty;
        }

        return ReadRichTextContent(res.Data);
    }

    /// <summary>
    /// The pay domain is resolved from the stored PayDomain. An empty result throws before any
    /// request is made.
    /// </summary>
    public async Task<string> SubmitPlanOrderAsync(TeltaRenPlanItem plan, int deviceNum, TeltaRenCouponItem? coupon, TeltaRenPaymentItem? payment)
    {
        var payDomain = await ResolvePayDomainAsync(TeltaRenStorage.State.PayDomain);
        if (payDomain.IsNullOrEmpty())
        {
            throw new InvalidOperationException("支付域名错误");
        }

        // pay_id is 0 when no payment item is given, and coupon_id is added only for a positive
        // id.
        var payload = new Dictionary<string, object>
        {
            ["recharge_id"] = plan.Id,
            ["pay_id"] = payment?.Id ?? 0,
            ["device_num"] = deviceNum
        };
        if (coupon?.Id > 0)
        {
            payload["coupon_id"] = coupon.Id;
        }

        var res = await _api.SubPayAsync(payDomain, payload);
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : "支付失败");
        }

        // A success reply without an order id is still treated as failure.
        var orderId = ReadString(data, "order_id", "");
        if (orderId.IsNullOrEmpty())
        {
            throw new InvalidOperationException("订单创建失败");
        }

        return orderId;
    }

    /// <summary>
    /// Fallback order: the argument, then the stored PayDomain, then BaseUrl, then a fresh
    /// InitBaseUrlAsync call. The first non-blank value is normalized. Nothing is saved here;
    /// callers decide whether to persist the result.
    /// </summary>
    private async Task<string> ResolvePayDomainAsync(string? domain)
    {
        var fromResponse = domain?.Trim() ?? string.Empty;
        if (fromResponse.IsNotEmpty())
        {
            return NormalizePayDomain(fromResponse);
        }

        var fromState = TeltaRenStorage.State.PayDomain?.Trim() ?? string.Empty;
        if (fromState.IsNotEmpty())
        {
            return NormalizePayDomain(fromState);
        }

        var fromBaseUrl = TeltaRenStorage.State.BaseUrl?.Trim() ?? string.Empty;
        if (fromBaseUrl.IsNotEmpty())
        {
            return NormalizePayDomain(fromBaseUrl);
        }

        var init = await _api.InitBaseUrlAsync(false);
        return NormalizePayDomain(init);
    }

    private static string NormalizePayDomain(string? domain)
    {
        var value = domain?.Trim().TrimEnd('/') ?? string.Empty;
        if (value.IsNullOrEmpty())
        {
            return string.Empty;
        }

        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return "http://" + value;
        }

        return value;
    }

    /// <summary>
    /// Devices beyond the plan's included count (at least 1) cost DevicePrice each. A UseType 2
    /// coupon is a rate in tenths; any other coupon is a fixed amount. The discount is clamped to
    /// between 0 and the base total.
    /// </summary>
    public double CalculatePlanTotal(TeltaRenPlanItem plan, int deviceNum, TeltaRenCouponItem? coupon)
    {
        var extraDevice = Math.Max(0, deviceNum - Math.Max(1, plan.PlanDeviceNum));
        var baseTotal = plan.Price + extraDevice * plan.DevicePrice;
        var discount = coupon == null
            ? 0
            : coupon.UseType == 2
                ? baseTotal * (10 - coupon.Value) / 10
                : coupon.Value;
        // Example: price 30, 2 included devices, DevicePrice 5 and 4 devices chosen give 2 extra
        // and a base of 40. A type-2 coupon of 8 takes off 40*2/10=8 for a total of 32; a fixed
        // coupon of 50 is clamped to 40, for a total of 0.
        return Math.Max(0, baseTotal - Math.Max(0, Math.Min(baseTotal, discount)));
    }

    /// <summary>
    /// Profile creation, routing and the default-server switch happen before the core loads. Only
    /// the load, port probe and proxy steps are guarded by the rollback. Node state is saved and
    /// the guard started only after all of them succeed.
    /// </summary>
    public async Task ConnectNodeAsync(TeltaRenNodeItem node, string routeMode, Func<bool, string, Task> updateHandler)
    {
        Logging.SaveLog($"TeltaRenService.Connect.Start: nodeId={node.Id}, nodeName={node.Name}, routeMode={routeMode}, baseUrl={TeltaRenStorage.State.BaseUrl}");
        var res = await _api.ConnectNodeAsync(node.Id, routeMode);
        if (!res.IsSuccess)
        {
            Logging.SaveLog($"TeltaRenService.Connect.ApiFailed: nodeId={node.Id}, code={res.Code}, msg={res.Msg}, baseUrl={TeltaRenStorage.State.BaseUrl}");
            throw new InvalidOperationException(res.Msg ?? "connect_node failed");
        }

        // The encrypted record is the string under "data" inside the response's own data object.
        var encryptedData = (res.Data as JsonObject)?["data"]?.ToString();
        if (encryptedData.IsNullOrEmpty())
        {
            Logging.SaveLog($"TeltaRenService.Connect.MissingEncryptedNodeData: nodeId={node.Id}, dataType={res.Data?.GetType().Name ?? "null"}");
            throw new InvalidOperationException("当前节点配置故障");
        }
        var decodedData = DecryptConnectData(encryptedData);
        var profile = await UpsertProfileAsync(node.Name, decodedData);
        Logging.SaveLog($"TeltaRenService.Connect.ProfileReady: index={profile.IndexId}, type={profile.ConfigType}, core={AppManager.Instance.GetCoreType(profile, profile.ConfigType)}, routeMode={routeMode}");

        // Proxy mode is forced and TUN turned off in the shared config. These changes persist
        // after the call, including on the failure path.
        _config.SystemProxyItem.SysProxyType = ESysProxyType.ForcedChange;
        _config.TunModeItem.EnableTun = false;
        await ApplyRoutingModeAsync(routeMode);
        // The previous default is captured before switching so the catch block can put it back.
        var previousProfile = await ConfigHandler.GetDefaultServer(_config);
        await ConfigHandler.SetDefaultServerIndex(_config, profile.IndexId);

        try
        {
            Logging.SaveLog($"TeltaRenService.Connect.LoadCore.Begin: index={profile.IndexId}, localSocksPort={AppManager.Instance.GetLocalPort(EInboundProtocol.socks)}");
            await LoadCoreWithProfileAsync(profile);
            Logging.SaveLog($"TeltaRenService.Connect.LoadCore.Done: isCoreRunning={CoreManager.Instance.IsCoreRunning}");
            await EnsureLocalProxyListeningAsync();
            Logging.SaveLog($"TeltaRenService.Connect.LocalProxyReady: port={AppManager.Instance.GetLocalPort(EInboundProtocol.socks)}");
            await EnsureSystemProxyEnabledAsync();
            Logging.SaveLog($"TeltaRenService.Connect.SystemProxyReady: port={AppManager.Instance.GetLocalPort(EInboundProtocol.socks)}");
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TeltaRenService.Connect.Failed: nodeId={node.Id}, profile={profile.IndexId}, routeMode={routeMode}, localSocksPort={AppManager.Instance.GetLocalPort(EInboundProtocol.socks)}", ex);
            // Teardown order matters: the guard must stop before the proxy is cleared, or it could
            // re-apply the proxy. Restoring the previous default is best-effort and logged, and
            // the original exception is always rethrown.
            await SafeStopConnectionAsync();
            try
            {
                if (previousProfile != null && previousProfile.IndexId != profile.IndexId)
                {
                    await ConfigHandler.SetDefaultServerIndex(_config, previousProfile.IndexId);
                }
            }
            catch (Exception restoreEx)
            {
                Logging.SaveLog("TeltaRenService.Connect.RestoreDefaultServer", restoreEx);
            }
            throw;
        }

        // Node details are persisted only after a successful connect, so a failed attempt leaves
        // the last good node in state.
        TeltaRenStorage.State.NodeId = node.Id;
        TeltaRenStorage.State.NodeName = node.Name;
        TeltaRenStorage.State.NodeDelay = node.DelayMs;
        TeltaRenStorage.State.NodeFree = node.Free ? 1 : 0;
        TeltaRenStorage.State.NodeFlagUrl = node.FlagUrl;
        TeltaRenStorage.State.RouteMode = routeMode;
        await TeltaRenStorage.SaveAsync();
        // Once the connection succeeds, older profiles of the same config type under this
        // subscription id are deleted, so each type keeps only the profile just written. The new
        // IndexId is excluded, so the active profile survives. Single quotes in the id are doubled
        // because the statement is built as a string.
        await SQLiteHelper.Instance.ExecuteAsync($"delete from ProfileItem where Subid = '{TeltaRenSubId}' and ConfigType = {(int)profile.ConfigType} and IndexId <> '{profile.IndexId?.Replace("'", "''")}'");
        // Restarting the guard replaces any guard still running from an earlier connection.
        StartSystemProxyGuard();

        // Fire-and-forget; the event log is neither awaited nor checked.
        _ = _api.UserEventLogAsync(new Dictionary<string, object>
        {
            ["event_name"] = "Windows连接",
            ["event_content"] = node.Name
        });
        // The first argument is true after a connect; the route-mode methods pass false.
        await updateHandler.Invoke(true, "已连接 " + node.Name);
    }

    /// <summary>
    /// Any value other than "global" (case-insensitive) becomes "smart". When a default profile
    /// exists, the core is reloaded and the proxy re-applied even if nothing was connected before.
    /// Without one, only the preset is applied and reported.
    /// </summary>
    public async Task ApplyRouteModeAsync(string routeMode, Func<bool, string, Task> updateHandler)
    {
        var normalizedMode = routeMode.Equals("global", StringComparison.OrdinalIgnoreCase) ? "global" : "smart";
        TeltaRenStorage.State.RouteMode = normalizedMode;
        await TeltaRenStorage.SaveAsync();
        await ApplyRoutingModeAsync(normalizedMode);

        var profile = await ConfigHandler.GetDefaultServer(_config);
        if (profile == null)
        {
            await updateHandler.Invoke(false, normalizedMode == "global" ? "已切换全局模式" : "已切换智能模式");
            return;
        }

        await LoadCoreWithProfileAsync(profile);
        await EnsureLocalProxyListeningAsync();
        await EnsureSystemProxyEnabledAsync();
        StartSystemProxyGuard();
        await updateHandler.Invoke(false, normalizedMode == "global" ? "已切换全局模式" : "已切换智能模式");
    }

    /// <summary>
    /// Saves and applies the preset without touching the core, the system proxy or the guard.
    /// </summary>
    public async Task ApplyRoutePresetOnlyAsync(string routeMode)
    {
        var normalizedMode = routeMode.Equals("global", StringComparison.OrdinalIgnoreCase) ? "global" : "smart";
        TeltaRenStorage.State.RouteMode = normalizedMode;
        await TeltaRenStorage.SaveAsync();
        await ApplyRoutingModeAsync(normalizedMode);
    }

    /// <summary>
    /// The guard stops first so it cannot restore the proxy mid-teardown. The API disconnect runs
    /// in the background with the NodeId captured now. Proxy clearing and core stop each swallow
    /// and log their errors. NodeId stays in state.
    /// </summary>
    public async Task DisconnectAsync()
    {
        StopSystemProxyGuard();
        var nodeId = TeltaRenStorage.State.NodeId;
        if (nodeId > 0)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await _api.DisconnectAsync(nodeId);
                }
                catch (Exception ex)
                {
                    Logging.SaveLog("TeltaRenService.DisconnectAsync.Api", ex);
                }
            });
        }

        try
        {
            await SysProxyHandler.UpdateSysProxy(_config, true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenService.DisconnectAsync.SysProxy", ex);
        }

        try
        {
            await CoreManager.Instance.CoreStop();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenService.DisconnectAsync.CoreStop", ex);
        }
    }

    /// <summary>
    /// Throws unless the core is running; it never starts the core.
    /// </summary>
    public async Task StartSystemProxyForCurrentConnectionAsync()
    {
        if (!CoreManager.Instance.IsCoreRunning)
        {
            throw new InvalidOperationException("请先连接节点");
        }

        await EnsureSystemProxyEnabledAsync();
        StartSystemProxyGuard();
    }

    /// <summary>
    /// Clears the system proxy but leaves the core running.
    /// </summary>
    public async Task ClearSystemProxyOnlyAsync()
    {
        StopSystemProxyGuard();
        await SysProxyHandler.UpdateSysProxy(_config, true);
    }

    public bool IsCoreRunning()
    {
        return CoreManager.Instance.IsCoreRunning;
    }

    /// <summary>
    /// Keeps the first and last four characters of values longer than eight. Example: "abcdefghij"
    /// gives "abcd***ghij"; eight characters or fewer give "***".
    /// </summary>
    private static string MaskSecret(string? value)
    {
        if (value.IsNullOrEmpty())
        {
            return string.Empty;
        }

        var text = value.Trim();
        if (text.Length <= 8)
        {
            return "***";
        }

        return $"{text[..4]}***{text[^4..]}";
    }

    private static string MaskHost(string? value)
    {
        if (value.IsNullOrEmpty())
        {
            return string.Empty;
        }

        var text = value.Trim();
        if (IPAddress.TryParse(text, out var ip))
        {
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var parts = text.Split('.');
                // IPAddress.TryParse also accepts shortened IPv4 forms such as "10.1"; those do
                // not split into four parts and are returned unchanged.
                if (parts.Length != 4)
                {
                    return text;
                }

                return $"{parts[0]}.{parts[1]}.*.{parts[3]}";
            }

            return text[..Math.Min(6, text.Length)] + "***";
        }

        var labels = text.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length >= 2)
        {
            return "*." + string.Join('.', labels.Skip(Math.Max(0, labels.Length - 2)));
        }

        return MaskSecret(text);
    }

    private static string ResolveShareLinkType(string? shareLink)
    {
        if (shareLink.IsNullOrEmpty())
        {
            return string.Empty;
        }

        var schemeIndex = shareLink.IndexOf("://", StringComparison.Ordinal);
        return schemeIndex > 0 ? shareLink[..schemeIndex] : "custom";
    }

    /// <summary>
    /// Tries to connect to the socks port on loopback up to 40 times, each with a 500 ms timeout
    /// followed by a 150 ms wait. That is at most about 40*(500+150)=26 s before it gives up. Only
    /// the last error is logged before throwing.
    /// </summary>
    private async Task EnsureLocalProxyListeningAsync()
    {
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        Exception? lastError = null;
        for (var i = 0; i < 40; i++)
        {
            try
            {
                using var client = new TcpClient();
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                await client.ConnectAsync(IPAddress.Loopback, port, timeoutCts.Token);
                if (client.Connected)
                {
                    Logging.SaveLog($"TeltaRenService.LocalProxyListening: port={port}, attempt={i + 1}");
                    return;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
            }

            await Task.Delay(150);
        }

        if (lastError != null)
        {
            Logging.SaveLog("TeltaRenService.EnsureLocalProxyListening", lastError);
        }

        throw new InvalidOperationException($"本地代理端口 {port} 未启动，连接失败");
    }

    /// <summary>
    /// Same teardown as DisconnectAsync without the API call. Each failure is logged so the
    /// caller's original exception stays the one rethrown.
    /// </summary>
    private async Task SafeStopConnectionAsync()
    {
        StopSystemProxyGuard();
        try
        {
            await SysProxyHandler.UpdateSysProxy(_config, true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenService.SafeStopConnection.SysProxy", ex);
        }

        try
        {
            await CoreManager.Instance.CoreStop();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenService.SafeStopConnection.CoreStop", ex);
        }
    }

    /// <summary>
    /// On Windows only, a background loop checks every 2 s. While the core runs and the Windows
    /// proxy does not point at the local socks port, it re-applies the system proxy. Cancelling the
    /// token ends the loop through the OperationCanceledException from Task.Delay. Other errors are
    /// logged and the loop continues.
    /// </summary>
    private void StartSystemProxyGuard()
    {
        StopSystemProxyGuard();
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        _systemProxyGuardCts = new CancellationTokenSource();
        var token = _systemProxyGuardCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), token);
                    if (token.IsCancellationRequested)
                    {
                        continue;
                    }

                    if (!CoreManager.Instance.IsCoreRunning)
                    {
                        continue;
                    }

                    if (!OperatingSystem.IsWindows())
                    {
                        break;
                    }

                    var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
                    if (!IsWindowsProxyUsingPort(port))
                    {
                        Logging.SaveLog($"TeltaRenService.SystemProxyGuard.Restore, expectedPort={port}");
                        await SysProxyHandler.UpdateSysProxy(_config, false);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Logging.SaveLog("TeltaRenService.SystemProxyGuard", ex);
                }
            }
        }, token);
    }

    /// <summary>
    /// The field is cleared in finally, so a later Start always creates a fresh source even if
    /// Cancel or Dispose threw.
    /// </summary>
    private void StopSystemProxyGuard()
    {
        try
        {
            _systemProxyGuardCts?.Cancel();
            _systemProxyGuardCts?.Dispose();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenService.StopSystemProxyGuard", ex);
        }
        finally
        {
            _systemProxyGuardCts = null;
        }
    }

    /// <summary>
    /// Up to 5 attempts. When UpdateSysProxy reports no change, the loop waits 200 ms and retries.
    /// Off Windows, the first applied result is accepted without checking. On Windows it waits 300
    /// ms and then checks the registry state for the expected port. If every attempt fails it
    /// throws.
    /// </summary>
    private async Task EnsureSystemProxyEnabledAsync()
    {
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var applied = await SysProxyHandler.UpdateSysProxy(_config, false);
            if (!applied)
            {
                await Task.Delay(200);
                continue;
            }

            if (!Utils.IsWindows())
            {
                return;
            }

            await Task.Delay(300);
            if (IsWindowsProxyUsingPort(port))
            {
                Logging.SaveLog($"TeltaRenService.SystemProxyEnabled: port={port}, attempt={attempt + 1}");
                return;
            }

            Logging.SaveLog($"TeltaRenService.SystemProxyRetry, attempt={attempt + 1}, expectedPort={port}");
        }

        throw new InvalidOperationException(BuildSystemProxyError(port));
    }

    /// <summary>
    /// Matches only when the proxy is enabled, no auto-config URL is set, and the server string
    /// contains ":" followed by the port.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsWindowsProxyUsingPort(int port)
    {
        var (enabled, server, _, autoConfigUrl) = SysProxyHandler.GetWindowsProxyState();
        return enabled == 1
            && autoConfigUrl.IsNullOrEmpty()
            && server.Contains($":{port}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Off Windows the message is generic. On Windows the current registry state is logged, and the
    /// message includes the active server when there is one.
    /// </summary>
    private static string BuildSystemProxyError(int port)
    {
        if (!Utils.IsWindows())
        {
            return "系统代理设置失败，请检查系统代理权限";
        }

        var (enabled, server, _, autoConfigUrl) = SysProxyHandler.GetWindowsProxyState();
        Logging.SaveLog($"TeltaRenService.SystemProxyMismatch, expectedPort={port}, ProxyEnable={enabled}, ProxyServer={server}, AutoConfigURL={autoConfigUrl}");

        return server.IsNotEmpty()
            ? $"系统代理未切换到云帆端口 {port}，当前为 {server}"
            : $"系统代理未切换到云帆端口 {port}";
    }

    /// <summary>
    /// Returns null when there is no default profile, address or port. Otherwise the TCP connect
    /// time to the node, or -1.
    /// </summary>
    public async Task<int?> TestCurrentNodeTcpAsync()
    {
        var profile = await ConfigHandler.GetDefaultServer(_config);
        if (profile == null || profile.Address.IsNullOrEmpty() || profile.Port <= 0)
        {
            return null;
        }

        return await TcpPingAsync(profile.Address, profile.Port);
    }

    public async Task<int> TestCurrentNodeRealPingAsync()
    {
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        var proxy = new WebProxy($"socks5://127.0.0.1:{port}");
        return await ConnectionHandler.GetRealPingTime(proxy, 10);
    }

    /// <summary>
    /// A non-IP address is resolved and its first DNS address used. Only the socket connect is
    /// timed, so DNS time is excluded. Any failure, including the 5 s timeout, gives -1.
    /// </summary>
    private static async Task<int> TcpPingAsync(string address, int port)
    {
        var delay = -1;
        try
        {
            if (!IPAddress.TryParse(address, out var ipAddress))
            {
                ipAddress = (await Dns.GetHostEntryAsync(address)).AddressList.FirstOrDefault();
                if (ipAddress == null)
                {
                    return -1;
                }
            }

            var endPoint = new IPEndPoint(ipAddress, port);
            using var clientSocket = new System.Net.Sockets.Socket(endPoint.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var timer = Stopwatch.StartNew();
            await clientSocket.ConnectAsync(endPoint, cts.Token).ConfigureAwait(false);
            timer.Stop();
            delay = (int)timer.ElapsedMilliseconds;
        }
        catch
        {
            delay = -1;
        }

        return delay;
    }

    /// <summary>
    /// Validates, builds a profile by node type, tags it with the service's subscription id and
    /// saves it through the add method for its config type. A non-zero return from ConfigHandler
    /// counts as failure.
    /// </summary>
    private async Task<ProfileItem> UpsertProfileAsync(string remarks, TeltaRenConnectNodeData data)
    {
        if (!IsValidConnectNodeData(data))
        {
            var issue = DescribeConnectNodeDataIssue(data);
            Logging.SaveLog("TeltaRenService.Connect.InvalidNodeData: type=" + ResolveNodeType(data) + ", issue=" + issue);
            throw new InvalidOperationException("当前节点配置故障");
        }

        var type = ResolveNodeType(data);
        ProfileItem? profile = type switch
        {
            "custom" => ResolveCustomProfile(remarks, data),
            "trojan" or "trojan-go" => BuildTrojanProfile(remarks, data),
            "vless" => BuildVlessProfile(remarks, data),
            _ => null
        };
        if (profile == null)
        {
            throw new InvalidOperationException("当前节点配置故障");
        }

        // Tagging every profile with the fixed subscription id is what lets the cleanup query
        // in ConnectNodeAsync find and prune earlier profiles from this service.
        profile.Subid = TeltaRenSubId;
        profile.IsSub = false;

        var ret = profile.ConfigType switch
        {
            EConfigType.Trojan => await ConfigHandler.AddTrojanServer(_config, profile, true),
            EConfigType.VLESS => await ConfigHandler.AddVlessServer(_config, profile, true),
            EConfigType.Custom => await ConfigHandler.AddServerCommon(_config, profile, true),
            _ => await ConfigHandler.AddServer(_config, profile)
        };

        if (ret != 0)
        {
            Logging.SaveLog($"TeltaRenService.UpsertProfile.Failed: ret={ret}, type={profile.ConfigType}");
            throw new InvalidOperationException("当前节点配置故障");
        }

        Logging.SaveLog($"TeltaRenService.UpsertProfile.Done: index={profile.IndexId}, type={profile.ConfigType}");
        return profile;
    }

    /// <summary>
    /// Ports must fall between 1 and 65535. VLESS also needs a password that parses as a GUID, plus
    /// security and public key. Unknown node types are always invalid.
    /// </summary>
    private static bool IsValidConnectNodeData(TeltaRenConnectNodeData data)
    {
        var type = ResolveNodeType(data);
        return type switch
        {
            "custom" => data.ShareLink.IsNotEmpty(),
            "trojan" or "trojan-go" =>
                data.Ip.IsNotEmpty() &&
                data.Port is > 0 and < 65536 &&
                data.Password.IsNotEmpty(),
            "vless" =>
                data.Ip.IsNotEmpty() &&
                data.Port is > 0 and < 65536 &&
                data.Password.IsNotEmpty() &&
                Guid.TryParse(data.Password.Trim(), out _) &&
                data.Security.IsNotEmpty() &&
                data.PublicKey.IsNotEmpty(),
            _ => false
        };
    }

    /// <summary>
    /// Returns the first failing check, in the same order the validation uses. The "unknown" texts
    /// mean every listed check passed for that type.
    /// </summary>
    private static string DescribeConnectNodeDataIssue(TeltaRenConnectNodeData data)
    {
        var type = ResolveNodeType(data);
        if (type == "custom")
        {
            return data.ShareLink.IsNotEmpty() ? "unknown custom validation issue" : "custom shareLink is blank";
        }

        if (data.Ip.IsNullOrEmpty())
        {
            return "ip is blank";
        }

        if (data.Port == null)
        {
            return "port is null";
        }

        if (data.Port is <= 0 or >= 65536)
        {
            return "port is invalid";
        }

        if (data.Password.IsNullOrEmpty())
        {
            return "password is blank";
        }

        return type switch
        {
            "trojan" or "trojan-go" => "unknown trojan validation issue",
            "vless" when !Guid.TryParse(data.Password.Trim(), out _) => "vless password is not uuid",
            "vless" when data.Security.IsNullOrEmpty() => "vless security is blank",
            "vless" when data.PublicKey.IsNullOrEmpty() => "vless publicKey is blank",
            "vless" => "unknown vless validation issue",
            _ => "unsupported nodeType=" + data.NodeType
        };
    }

    /// <summary>
    /// Picks the routing item by remarks first and by its rule contents second. When nothing
    /// matches, the current routing is left unchanged without any error.
    /// </summary>
    private async Task ApplyRoutingModeAsync(string routeMode)
    {
        // Ensure routing items exist before switching.
        await ConfigHandler.InitRouting(_config, false);
        var items = await AppManager.Instance.RoutingItems() ?? new List<RoutingItem>();
        var useGlobal = routeMode.Equals("global", StringComparison.OrdinalIgnoreCase);
        var target = items.FirstOrDefault(x => IsRoutingModeMatch(x, useGlobal))
            ?? items.FirstOrDefault(x => RoutingRulesMatch(x, useGlobal));
        if (target != null)
        {
            await ConfigHandler.SetDefaultRouting(_config, target);
        }
    }
    /// <summary>
    /// Smart mode looks for "Whitelist" in the remarks and global mode looks for "Global", both
    /// case-insensitive.
    /// </summary>
    private static bool IsRoutingModeMatch(RoutingItem item, bool useGlobal)
    {
        var remarks = item.Remarks ?? string.Empty;
        if (!useGlobal)
        {
            return remarks.Contains("Whitelist", StringComparison.OrdinalIgnoreCase);
        }

        return remarks.Contains("Global", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Global mode needs a proxy rule covering ports "0-65535". Smart mode needs a direct rule for
    /// geoip:cn or geosite:cn. An empty rule set matches neither.
    /// </summary>
    private static bool RoutingRulesMatch(RoutingItem item, bool useGlobal)
    {
        if (item.RuleSet.IsNullOrEmpty())
        {
            return false;
        }

        var rules = JsonUtils.Deserialize<List<RulesItem>>(item.RuleSet);
        if (rules == null || rules.Count <= 0)
        {
            return false;
        }

        if (useGlobal)
        {
            return rules.Any(rule =>
                string.Equals(rule.OutboundTag, "proxy", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(rule.Port, "0-65535", StringComparison.OrdinalIgnoreCase));
        }

        return rules.Any(rule =>
            string.Equals(rule.OutboundTag, "direct", StringComparison.OrdinalIgnoreCase) &&
            ((rule.Ip?.Any(x => x.Equals("geoip:cn", StringComparison.OrdinalIgnoreCase)) ?? false) ||
             (rule.Domain?.Any(x => x.Equals("geosite:cn", StringComparison.OrdinalIgnoreCase)) ?? false)));
    }

    /// <summary>
    /// Order: make sure the core binary exists, then the geo files, then build the config, stop any
    /// running core, wait 100 ms and load the new one. The final IsCoreRunning check turns a silent
    /// start failure into an exception.
    /// </summary>
    private async Task LoadCoreWithProfileAsync(ProfileItem profile)
    {
        var coreType = AppManager.Instance.GetCoreType(profile, profile.ConfigType);
        Logging.SaveLog($"TeltaRenService.LoadCore.Profile: index={profile.IndexId}, configType={profile.ConfigType}, coreType={coreType}");
        await EnsureCoreAvailableAsync(coreType);
        await EnsureGeoAssetsAvailableAsync(coreType);

        var result = await CoreConfigContextBuilder.BuildAll(_config, profile);
        if (!result.Success)
        {
            var errors = result.CombinedValidatorResult?.Errors;
            Logging.SaveLog($"TeltaRenService.LoadCore.BuildConfigFailed: index={profile.IndexId}, errors={string.Join("; ", errors ?? new List<string>())}");
            throw new InvalidOperationException(errors is { Count: > 0 } ? string.Join("; ", errors) : "Core config build failed");
        }
        Logging.SaveLog($"TeltaRenService.LoadCore.ConfigBuilt: index={profile.IndexId}, socksPort={AppManager.Instance.GetLocalPort(EInboundProtocol.socks)}");

        await CoreManager.Instance.CoreStop();
        await Task.Delay(100);
        await CoreManager.Instance.LoadCore(result.MainResult.Context, result.PreSocksResult?.Context);

        if (!CoreManager.Instance.IsCoreRunning)
        {
            throw new InvalidOperationException("核心启动失败，请检查节点配置后重试");
        }
    }

    /// <summary>
    /// Only v2fly, Xray and v2fly_v5 need the geo files. Missing root files trigger a download, and
    /// both files are then copied into the core's own folder. The existence check repeats after
    /// copying, because the download may not have produced them.
    /// </summary>
    private async Task EnsureGeoAssetsAvailableAsync(ECoreType coreType)
    {
        if (coreType is not (ECoreType.v2fly or ECoreType.Xray or ECoreType.v2fly_v5))
        {
            return;
        }

        var rootGeosite = Utils.GetBinPath("geosite.dat");
        var rootGeoip = Utils.GetBinPath("geoip.dat");
        if (!File.Exists(rootGeosite) || !File.Exists(rootGeoip))
        {
            var updateService = new UpdateService(_config, static (_, _) => Task.CompletedTask);
            await updateService.UpdateGeoFileAll();
        }

        var coreDir = Utils.GetBinPath("", coreType.ToString());
        CopyGeoAssetToCoreDir(rootGeosite, Path.Combine(coreDir, "geosite.dat"));
        CopyGeoAssetToCoreDir(rootGeoip, Path.Combine(coreDir, "geoip.dat"));

        if (!File.Exists(rootGeosite) || !File.Exists(rootGeoip))
        {
            throw new InvalidOperationException("核心路由资源缺失，请检查网络后重试");
        }
    }

    /// <summary>
    /// Copies with overwrite, creating the target folder when needed. A missing source is skipped
    /// without error.
    /// </summary>
    private static void CopyGeoAssetToCoreDir(string source, string target)
    {
        if (!File.Exists(source))
        {
            return;
        }

        var dir = Path.GetDirectoryName(target);
        if (dir.IsNotEmpty() && !Directory.Exists(dir!))
        {
            Directory.CreateDirectory(dir!);
        }

        File.Copy(source, target, true);
    }

    /// <summary>
    /// Returns at once if the executable exists. Otherwise CheckUpdateCore runs, and its callback
    /// records the reported message as the downloaded file when success is true and that path
    /// exists. The archive is then installed and the executable checked again.
    /// </summary>
    private async Task EnsureCoreAvailableAsync(ECoreType coreType)
    {
        var coreInfo = CoreInfoManager.Instance.GetCoreInfo(coreType);
        var execPath = CoreInfoManager.Instance.GetCoreExecFile(coreInfo, out _);
        if (execPath.IsNotEmpty() && File.Exists(execPath))
        {
            return;
        }

        string? downloadedFile = null;
        var updateService = new UpdateService(_config, (success, message) =>
        {
            if (success && File.Exists(message))
            {
                downloadedFile = message;
            }

            return Task.CompletedTask;
        });

        await updateService.CheckUpdateCore(coreType, false);

        if (downloadedFile.IsNullOrEmpty() || !File.Exists(downloadedFile))
        {
            var coreDir = Utils.GetBinPath("", coreType.ToString());
            var execName = Utils.GetExeName(coreInfo?.CoreExes?.LastOrDefault() ?? coreType.ToString().ToLowerInvariant());
            throw new InvalidOperationException($"未找到核心文件，请检查网络后重试，或手动将 {execName} 放到 {coreDir}");
        }

        InstallCoreArchive(downloadedFile, coreType);
        execPath = CoreInfoManager.Instance.GetCoreExecFile(coreInfo, out _);
        if (execPath.IsNullOrEmpty() || !File.Exists(execPath))
        {
            throw new InvalidOperationException("核心文件安装失败，请重试连接");
        }
    }

    /// <summary>
    /// ".tar.gz" anywhere in the name means the tar is extracted and any subfolders are flattened
    /// into the core folder. A plain ".gz" is decompressed to a single file named after the core.
    /// Anything else is zip-extracted. The archive is deleted afterwards; a delete failure is only
    /// logged.
    /// </summary>
    private static void InstallCoreArchive(string fileName, ECoreType coreType)
    {
        var coreName = coreType.ToString();
        var coreDir = Utils.GetBinPath("", coreName);

        if (fileName.Contains(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            FileUtils.DecompressTarFile(fileName, coreDir);
            var nestedCoreDir = new DirectoryInfo(coreDir);
            if (nestedCoreDir.Exists)
            {
                foreach (var dir in nestedCoreDir.GetDirectories())
                {
                    FileUtils.CopyDirectory(dir.FullName, coreDir, false, true, null);
                    dir.Delete(true);
                }
            }
        }
        else if (fileName.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
        {
            FileUtils.DecompressFile(fileName, coreDir, coreName);
        }
        else
        {
            FileUtils.ZipExtractToFile(fileName, coreDir, "geo");
        }

        try
        {
            File.Delete(fileName);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenService.InstallCoreArchive.DeleteTemp", ex);
        }
    }

    /// <summary>
    /// Parses the share link. The link's own remark is kept, and the node name is used only when it
    /// is blank.
    /// </summary>
    private static ProfileItem? ResolveCustomProfile(string remarks, TeltaRenConnectNodeData data)
    {
        if (data.ShareLink.IsNullOrEmpty())
        {
            return null;
        }

        var profile = FmtHandler.ResolveConfig(data.ShareLink!, out var msg);
        if (profile == null)
        {
            Logging.SaveLog("TeltaRenService.Connect.CustomParseFailed: msg=" + msg);
            return null;
        }

        if (profile.Remarks.IsNullOrEmpty())
        {
            profile.Remarks = remarks;
        }

        return profile;
    }

    /// <summary>
    /// Uses raw transport with TLS. AllowInsecure is "true" only when IsVerifyCert is explicitly
    /// false; a missing value gives "false".
    /// </summary>
    private static ProfileItem? BuildTrojanProfile(string remarks, TeltaRenConnectNodeData data)
    {
        if (data.Password.IsNullOrEmpty() || data.Ip.IsNullOrEmpty() || data.Port is null or <= 0)
        {
            return null;
        }

        return new ProfileItem
        {
            ConfigType = EConfigType.Trojan,
            Remarks = remarks,
            Address = data.Ip!,
            Port = data.Port.Value,
            Password = data.Password!,
            Network = ETransport.raw.ToString(),
            StreamSecurity = "tls",
            Sni = data.Sni ?? string.Empty,
            AllowInsecure = (!(data.IsVerifyCert ?? true)).ToString().ToLowerInvariant()
        };
    }

    /// <summary>
    /// Security comes from the node record. Fingerprint defaults to "chrome" and encryption to
    /// "none". Flow is copied as is, even when empty.
    /// </summary>
    private static ProfileItem? BuildVlessProfile(string remarks, TeltaRenConnectNodeData data)
    {
        if (data.Password.IsNullOrEmpty()
            || !Guid.TryParse(data.Password.Trim(), out _)
            || data.Ip.IsNullOrEmpty()
            || data.Port is null or <= 0
            || data.Security.IsNullOrEmpty()
            || data.PublicKey.IsNullOrEmpty())
        {
            return null;
        }

        var profile = new ProfileItem
        {
            ConfigType = EConfigType.VLESS,
            Remarks = remarks,
            Address = data.Ip!,
            Port = data.Port.Value,
            Password = data.Password!,
            Network = ETransport.raw.ToString(),
            StreamSecurity = data.Security!,
            Sni = data.Sni ?? string.Empty,
            PublicKey = data.PublicKey ?? string.Empty,
            ShortId = data.ShortId ?? string.Empty,
            Fingerprint = data.Fingerprint.IsNotEmpty() ? data.Fingerprint : "chrome"
        };
        profile.SetProtocolExtra(profile.GetProtocolExtra() with
        {
            Flow = data.Flow,
            VlessEncryption = data.Encryption.IsNotEmpty() ? data.Encryption : "none"
        });
        return profile;
    }

    /// <summary>
    /// Base64 decode, then AES-CBC with PKCS7, then UTF-8 JSON object. The fingerprint is the first
    /// 16 hex characters of the SHA-256 of the ciphertext string; logs use it to tie together
    /// attempts on the same payload. The success log lists field names only. Any failure is
    /// rethrown as the node-fault message with the cause attached.
    /// </summary>
    private static TeltaRenConnectNodeData DecryptConnectData(string encryptedData)
    {
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(encryptedData)))[..16];
        try
        {
            var cipherBytes = Convert.FromBase64String(encryptedData);
            using var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Encoding.UTF8.GetBytes(AesKey);
            aes.IV = Encoding.UTF8.GetBytes(AesIv);
            using var decryptor = aes.CreateDecryptor();
            var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            var json = Encoding.UTF8.GetString(plainBytes);
            var root = JsonNode.Parse(json)?.AsObject() ?? throw new InvalidOperationException("Invalid node payload");
            Logging.SaveLog($"TeltaRenService.DecryptConnectData.Success: encryptedLength={encryptedData.Length}, plainLength={json.Length}, fingerprint={fingerprint}, fields={string.Join(',', root.Select(x => x.Key))}");
            return new TeltaRenConnectNodeData
            {
                NodeType = ReadString(root, "nodeType", ReadString(root, "node_type", "")),
                Password = ReadString(root, "password", ""),
                Ip = ReadString(root, "ip", ""),
                Port = ReadIntNullable(root, "port"),
                Sni = ReadString(root, "sni", ""),
                PublicKey = ReadString(root, "publicKey", ReadString(root, "public_key", "")),
                ShortId = ReadString(root, "shortId", ReadString(root, "short_id", "")),
                Fingerprint = ReadString(root, "fingerprint", ""),
                Security = ReadString(root, "security", ""),
                Flow = ReadString(root, "flow", ""),
                Encryption = ReadString(root, "encryption", ""),
                IsEnableIpv6 = ReadBoolNullable(root, "isEnableIpv6") ?? ReadBoolNullable(root, "is_enable_ipv6"),
                IsVerifyCert = ReadBoolNullable(root, "isVerifyCert") ?? ReadBoolNullable(root, "is_verify_cert"),
                ShareLink = ReadString(root, "shareLink", ReadString(root, "share_link", ""))
            };
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TeltaRenService.DecryptConnectData: encryptedLength={encryptedData.Length}, fingerprint={fingerprint}", ex);
            throw new InvalidOperationException("当前节点配置故障", ex);
        }
    }

    /// <summary>
    /// An explicit nodeType wins, lowercased. Otherwise a share link means "custom", a public key
    /// means "vless", and anything else is "trojan".
    /// </summary>
    private static string ResolveNodeType(TeltaRenConnectNodeData data)
    {
        if (data.NodeType.IsNotEmpty())
        {
            return data.NodeType!.Trim().ToLowerInvariant();
        }

        if (data.ShareLink.IsNotEmpty())
        {
            return "custom";
        }

        return data.PublicKey.IsNullOrEmpty() ? "trojan" : "vless";
    }

    /// <summary>
    /// Used for tourist registration and device reports. admin_id is fixed at 1, invite_code and
    /// from_ad are sent as null, and android_id carries the machine id.
    /// </summary>
    private static async Task<Dictionary<string, object>> BuildDevicePayloadAsync(bool isQuit = false)
    {
        var machineId = await BuildMachineIdAsync();
        return new Dictionary<string, object>
        {
            ["admin_id"] = 1,
            ["invite_code"] = null!,
            ["from_ad"] = null!,
            ["is_quit"] = isQuit,
            ["android_id"] = machineId,
            ["oaid"] = string.Empty,
            ["device_platform"] = "windows",
            ["device_version"] = Environment.OSVersion.VersionString,
            ["device_name"] = Environment.MachineName
        };
    }

    /// <summary>
    /// The same device fields as BuildDevicePayloadAsync, without the registration-only keys.
    /// </summary>
    private static async Task<Dictionary<string, object>> BuildLoginPayloadAsync()
    {
        return new Dictionary<string, object>
        {
            ["android_id"] = await BuildMachineIdAsync(),
            ["oaid"] = string.Empty,
            ["device_platform"] = "windows",
            ["device_version"] = Environment.OSVersion.VersionString,
            ["device_name"] = Environment.MachineName
        };
    }

    /// <summary>
    /// All five sources are read before the first usable one is chosen, in the order disk, board,
    /// BIOS, product UUID, registry. Example: a disk serial "AB-12 34" gives "win-ab1234". With
    /// none usable, a random installation id is created once, saved and reused from then on.
    /// </summary>
    private static async Task<string> BuildMachineIdAsync()
    {
        var hardwareId = new[]
        {
            ReadWmiValue("Win32_DiskDrive", "SerialNumber"),
            ReadWmiValue("Win32_BaseBoard", "SerialNumber"),
            ReadWmiValue("Win32_BIOS", "SerialNumber"),
            ReadWmiValue("Win32_ComputerSystemProduct", "UUID"),
            ReadWindowsMachineGuid()
        }.FirstOrDefault(IsUsableHardwareId);

        if (hardwareId.IsNotEmpty())
        {
            return "win-" + NormalizeHardwareId(hardwareId!);
        }

        var state = TeltaRenStorage.State;
        if (state.InstallationDeviceId.IsNullOrEmpty())
        {
            state.InstallationDeviceId = $"install-{Guid.NewGuid():N}";
            await TeltaRenStorage.SaveAsync();
            Logging.SaveLog("TeltaRenService.DeviceId.FallbackInstallationIdCreated");
        }

        return "win-" + state.InstallationDeviceId;
    }

    /// <summary>
    /// Returns the first usable value across all WMI instances. Off Windows, or on error, it
    /// returns "".
    /// </summary>
    private static string ReadWmiValue(string className, string propertyName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return string.Empty;
        }

        try
        {
            using var searcher = new ManagementObjectSearcher($"select {propertyName} from {className}");
            foreach (var item in searcher.Get())
            {
                var value = item[propertyName]?.ToString();
                if (IsUsableHardwareId(value))
                {
                    return value!;
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TeltaRenService.ReadWmiValue.{className}.{propertyName}", ex);
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads MachineGuid from the local machine's Cryptography key. A missing key or value, or any
    /// error, gives "".
    /// </summary>
    private static string ReadWindowsMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return string.Empty;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenService.ReadWindowsMachineGuid", ex);
        }

        return string.Empty;
    }

    /// <summary>
    /// Rejects values shorter than 4 characters after normalization, and known filler values.
    /// Example: "To Be Filled By O.E.M." normalizes to "tobefilledbyoem" and is rejected, as is
    /// "0000-0000", which becomes "00000000".
    /// </summary>
    private static bool IsUsableHardwareId(string? value)
    {
        if (value.IsNullOrEmpty())
        {
            return false;
        }

        var normalized = NormalizeHardwareId(value!);
        if (normalized.Length < 4)
        {
            return false;
        }

        return normalized is not ("none" or "unknown" or "defaultstring" or "tobefilledbyoem" or "00000000" or "0000000000000000" or "ffffffffffffffff");
    }

    /// <summary>
    /// Lowercases and removes every run of whitespace, '-', '_', ':' or '.'.
    /// </summary>
    private static string NormalizeHardwareId(string value)
    {
        return System.Text.RegularExpressions.Regex.Replace(value.Trim().ToLowerInvariant(), @"[\s\-_:.]+", string.Empty);
    }

    /// <summary>
    /// Throws on failure or when no object comes back. The token is replaced only when a new
    /// non-empty one arrives. A failed profile refresh returns null rather than throwing, so login
    /// still succeeds.
    /// </summary>
    private async Task<string> AuthAndRefreshAsync(TeltaRenApiResponse res, string fallback)
    {
        if (!res.IsSuccess || res.Data is not JsonObject data)
        {
            throw new InvalidOperationException(res.Msg.IsNotEmpty() ? res.Msg : fallback);
        }

        var token = ReadString(data, "token", "");
        if (token.IsNotEmpty())
        {
            TeltaRenStorage.State.Token = token;
            await TeltaRenStorage.SaveAsync();
        }

        await RefreshUserInfoAsync();
        return res.Msg.IsNotEmpty() ? res.Msg! : "操作成功";
    }

    /// <summary>
    /// A scalar payload is returned as text. An object gives the first non-empty of content, html
    /// and value. Any other shape gives "".
    /// </summary>
    private static string ReadRichTextContent(JsonNode? data)
    {
        if (data is null)
        {
            return string.Empty;
        }

        if (data is JsonValue value)
        {
            return value.ToString();
        }

        if (data is not JsonObject obj)
        {
            return string.Empty;
        }

        return new[] { "content", "html", "value" }
            .Select(key => ReadString(obj, key, ""))
            .FirstOrDefault(x => x.IsNotEmpty()) ?? string.Empty;
    }

    /// <summary>
    /// Some fields reset when their key is missing: recharge tip, banners to "[]", invite URL and
    /// the tips. Website, customer, version and update fields keep their old values, and PayDomain
    /// changes only when a non-empty one arrives. Windows keys are read before Android ones.
    /// </summary>
    private static void ApplyBaseConfig(JsonObject data)
    {
        var state = TeltaRenStorage.State;
        state.RechargeTip = ReadString(data, "recharge_tip", "");
        // "rechare_current" is checked first, then "recharge_current", as the server may send
        // either spelling.
        state.RechargeCurrent = ReadInt(data, "rechare_current", ReadInt(data, "recharge_current", 0));
        state.Banners = data["banners"]?.ToJsonString() ?? "[]";
        state.Website = ReadString(data, "website", state.Website ?? string.Empty);
        state.Customer = ReadString(data, "customer", state.Customer ?? string.Empty);
        state.InviteUrl = ReadString(data, "invite_url", "");

        var payDomain = ReadString(data, "pay_domain", "");
        if (payDomain.IsNotEmpty())
        {
            state.PayDomain = payDomain;
        }

        state.SignTip = ReadString(data, "sign_tip", "");
        state.ShareTip = ReadString(data, "share_tip", "");
        state.SystemNotice = ReadString(data, "systemNotice", "");
        state.LatestVersion = ReadInt(data, "windows_version", ReadInt(data, "android_version", state.LatestVersion));
        state.UpdateUrl = ReadString(data, "windows_update", ReadString(data, "android_update", state.UpdateUrl ?? string.Empty));
        state.UpdateNote = ReadString(data, "windows_note", ReadString(data, "android_note", state.UpdateNote ?? string.Empty));
    }

    /// <summary>
    /// Unparseable cache text yields an empty list without logging.
    /// </summary>
    private static List<TeltaRenNodeItem> ParseNodeListCache(string? cache)
    {
        if (cache.IsNullOrEmpty())
        {
            return new List<TeltaRenNodeItem>();
        }

        try
        {
            return ParseNodeList(JsonNode.Parse(cache)?.AsObject());
        }
        catch
        {
            return new List<TeltaRenNodeItem>();
        }
    }

    /// <summary>
    /// vipList entries get level 1 and come first; svipList entries get level 2.
    /// </summary>
    private static List<TeltaRenNodeItem> ParseNodeList(JsonObject? data)
    {
        if (data == null)
        {
            return new List<TeltaRenNodeItem>();
        }

        return ParseNodeArray(data["vipList"]?.AsArray(), 1)
            .Concat(ParseNodeArray(data["svipList"]?.AsArray(), 2))
            .ToList();
    }

    /// <summary>
    /// Lazy enumeration that skips entries with an id of 0 or less.
    /// </summary>
    private static IEnumerable<TeltaRenNodeItem> ParseNodeArray(JsonArray? arr, int level)
    {
        if (arr == null)
        {
            yield break;
        }

        foreach (var item in arr.OfType<JsonObject>())
        {
            var id = ReadInt(item, "id", 0);
            if (id <= 0)
            {
                continue;
            }

            yield return new TeltaRenNodeItem
            {
                Id = id,
                Name = ReadString(item, "name", ""),
                DelayMs = ReadInt(item, "delay", 0),
                Free = ReadInt(item, "free", 0) == 1,
                FlagUrl = ReadString(item, "flag_url", ""),
                Level = level
            };
        }
    }

    private static List<TeltaRenPlanItem> ParsePlansCache(string? cache)
    {
        if (cache.IsNullOrEmpty())
        {
            return new List<TeltaRenPlanItem>();
        }

        try
        {
            return ParsePlans(JsonNode.Parse(cache)?.AsObject());
        }
        catch
        {
            return new List<TeltaRenPlanItem>();
        }
    }

    private static List<TeltaRenPlanItem> ParsePlans(JsonObject? data)
    {
        if (data == null)
        {
            return new List<TeltaRenPlanItem>();
        }

        return ParsePlanArray(data["vip_list"]?.AsArray(), 1)
            .Concat(ParsePlanArray(data["svip_list"]?.AsArray(), 2))
            .ToList();
    }

    /// <summary>
    /// Included devices fall back through plan_device_num, base_device_num and device_num, then 1.
    /// Example: device_num 2 with max_extra_device_num 3 and no max_device_num gives PlanDeviceNum
    /// 2 and MaxDeviceNum 5.
    /// </summary>
    private static IEnumerable<TeltaRenPlanItem> ParsePlanArray(JsonArray? arr, int level)
    {
        if (arr == null)
        {
            yield break;
        }

        foreach (var item in arr.OfType<JsonObject>())
        {
            var id = ReadInt(item, "id", 0);
            if (id <= 0)
            {
                continue;
            }

            var planDeviceNum = ReadInt(item, "plan_device_num", ReadInt(item, "base_device_num", ReadInt(item, "device_num", 1)));
            var maxExtraDeviceNum = ReadInt(item, "max_extra_device_num", 0);

            yield return new TeltaRenPlanItem
            {
                Id = id,
                Name = ReadString(item, "name", ""),
                OriginalPrice = ReadDouble(item, "original_price", ReadDouble(item, "originalPrice", 0)),
                Price = ReadDouble(item, "price", 0),
                Days = ReadInt(item, "days", 0),
                Recommend = ReadInt(item, "recommend", 0) == 1,
                Content = ReadString(item, "content", ReadString(item, "introduce", "")),
                DeviceNum = ReadInt(item, "min_device_num", planDeviceNum),
                PlanDeviceNum = planDeviceNum,
                MaxDeviceNum = ReadInt(item, "max_device_num", planDeviceNum + Math.Max(0, maxExtraDeviceNum)),
                DevicePrice = ReadDouble(item, "device_price", 0),
                Level = level
            };
        }
    }

    /// <summary>
    /// The list is looked for under list, items, data.list and data, in that order. IsUsable means
    /// status (or state) equals 1. Coupons without a positive id are dropped.
    /// </summary>
    private static List<TeltaRenCouponItem> ParseCoupons(JsonObject data)
    {
        var arr = data["list"] as JsonArray
                  ?? data["items"] as JsonArray
                  ?? (data["data"] as JsonObject)?["list"] as JsonArray
                  ?? data["data"] as JsonArray;
        if (arr == null)
        {
            return new List<TeltaRenCouponItem>();
        }

        return arr.OfType<JsonObject>().Select(item => new TeltaRenCouponItem
        {
            Id = ReadInt(item, "id", 0),
            Name = ReadString(item, "name", ReadString(item, "title", "优惠券")),
            Value = ReadDouble(item, "amount", ReadDouble(item, "price", ReadDouble(item, "money", ReadDouble(item, "value", ReadDouble(item, "deduct_price", 0))))),
            RuleValue = ReadDouble(item, "rule_value", ReadDouble(item, "ruleValue", 0)),
            UseType = ReadInt(item, "use_type", ReadInt(item, "useType", 1)),
            PlanIds = ParsePlanIds(item),
            ExpireText = ReadCouponTimeString(item, "expired_at", "expire_at", "valid_at", "end_time"),
            Status = ReadInt(item, "status", ReadInt(item, "state", 1)),
            IsUsable = ReadInt(item, "status", ReadInt(item, "state", 1)) == 1,
            UsedAtText = ReadCouponTimeString(item, "used_at", "use_at", "used_time"),
            RuleContent = ReadString(item, "rule_content", ReadString(item, "rule", ReadString(item, "desc", ReadString(item, "description", ReadString(item, "remark", ""))))),
        }).Where(x => x.Id > 0).ToList();
    }

    /// <summary>
    /// use_type 2 selects the discount label and unit; any other value selects the amount label.
    /// The amount is formatted with "0.##", so 8.5 stays "8.5" and 10 becomes "10". The rule text
    /// gets a label prefix unless it already starts with one, and a blank rule gets a default line.
    /// </summary>
    private static TeltaRenCouponReward ParseCouponReward(JsonObject data)
    {
        var useType = ReadInt(data, "use_type", ReadInt(data, "useType", 1));
        var label = useType == 2 ? "折扣券" : "优惠券";
        var unit = useType == 2 ? "折" : "元";
        var amount = ReadDouble(data, "value", ReadDouble(data, "amount", ReadDouble(data, "price", ReadDouble(data, "money", 0))));
        var rule = ReadString(data, "rule_content", ReadString(data, "rrule_content", ReadString(data, "rule", "")));
        return new TeltaRenCouponReward
        {
            BadgeText = ReadString(data, "campaign_name", ReadString(data, "activity_name", "限定优惠福利")),
            Title = "恭喜获得1张" + label,
            Amount = amount.ToString("0.##"),
            Unit = unit,
            TypeLabel = label,
            Name = ReadString(data, "name", label),
            RuleContent = rule.IsNotEmpty() ? (rule.StartsWith("使用规则：", StringComparison.Ordinal) || rule.StartsWith("使用规则:", StringComparison.Ordinal) ? rule : "使用规则：" + rule) : "使用规则：购买时使用",
            TargetId = ReadInt(data, "target_id", 0),
            CampaignId = ReadInt(data, "campaign_id", 0)
        };
    }

    /// <summary>
    /// Reads the ratio from "rate"; GetWithdrawConfigAsync's fallback rule uses usdt_rate instead.
    /// </summary>
    private static TeltaRenWithdrawRule ParseWithdrawRule(JsonObject item)
    {
        return new TeltaRenWithdrawRule
        {
            WithdrawType = ReadString(item, "withdraw_type", "").ToLowerInvariant(),
            Ratio = ReadDouble(item, "rate", 0),
            WithdrawRate = ReadDouble(item, "withdraw_rate", 0),
            WithdrawMin = ReadDouble(item, "withdraw_min", 0),
            WithdrawTip = ReadStringList(item, "withdraw_tip")
        };
    }

    /// <summary>
    /// Returns the first value that is an array among the keys. Otherwise a new empty array, never
    /// null.
    /// </summary>
    private static JsonArray ExtractArray(JsonObject? obj, params string[] keys)
    {
        if (obj == null)
        {
            return new JsonArray();
        }

        foreach (var key in keys)
        {
            if (obj[key] is JsonArray arr)
            {
                return arr;
            }
        }

        return new JsonArray();
    }

    /// <summary>
    /// Joins province or region, city and the update date with spaces, skipping blanks. A "--" date
    /// sent by the server is dropped.
    /// </summary>
    private static string BuildDeviceUpdatedText(JsonObject item)
    {
        var parts = new[]
        {
            ReadString(item, "province", ReadString(item, "region", "")),
            ReadString(item, "city", ""),
        }.Where(x => x.IsNotEmpty()).ToList();

        var time = ReadDateString(item, "updated_at");
        if (time == "--")
        {
            time = string.Empty;
        }

        parts.Add(time);
        return string.Join(" ", parts.Where(x => x.IsNotEmpty()));
    }

    /// <summary>
    /// The local id is the machine id used for login, so device rows can be compared with it.
    /// </summary>
    private static Task<string> BuildLocalDeviceIdAsync()
    {
        return BuildMachineIdAsync();
    }

    /// <summary>
    /// The Android-style keys are tried before device_id and deviceId.
    /// </summary>
    private static string ReadDeviceIdentifier(JsonObject item)
    {
        var androidId = ReadStringAny(item, "android_id", "oaid", "androidId", "device_no", "deviceNo");
        return androidId.IsNotEmpty() ? androidId : ReadStringAny(item, "device_id", "deviceId");
    }

    /// <summary>
    /// Explicit flags are checked first, then text markers, and last an id comparison.
    /// </summary>
    private static bool IsCurrentDevice(JsonObject item, string? deviceId, string? localDeviceId)
    {
        if (ReadBoolAny(item, "is_current", "is_local", "current"))
        {
            return true;
        }

        var currentText = ReadStringAny(item, "current", "type", "label", "tag");
        if (currentText.Contains("本机", StringComparison.OrdinalIgnoreCase)
            || currentText.Equals("local", StringComparison.OrdinalIgnoreCase)
            || currentText.Equals("current", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var sourceDeviceId = deviceId.IsNotEmpty() ? deviceId : ReadDeviceIdentifier(item);
        return SameDeviceIdentifier(sourceDeviceId, localDeviceId);
    }

    /// <summary>
    /// Matches either the raw local id or its lowercase MD5 hex, both case-insensitively. Two blank
    /// ids never match.
    /// </summary>
    private static bool SameDeviceIdentifier(string? deviceId, string? localDeviceId)
    {
        if (deviceId.IsNullOrEmpty() || localDeviceId.IsNullOrEmpty())
        {
            return false;
        }

        var left = deviceId!.Trim();
        var right = localDeviceId!.Trim();
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase)
            || string.Equals(left, Md5Hex(right), StringComparison.OrdinalIgnoreCase);
    }

    private static string Md5Hex(string value)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// Takes the first present key. A positive integer is formatted as a timestamp. Other non-empty
    /// text that is not "null" is returned as is, so "0" comes back as "0".
    /// </summary>
    private static string ReadTimeString(JsonObject? obj, params string[] keys)
    {
        if (obj == null)
        {
            return string.Empty;
        }

        foreach (var key in keys)
        {
            var node = obj[key];
            if (node is null)
            {
                continue;
            }

            if (long.TryParse(node.ToString().Trim('"'), out var raw) && raw > 0)
            {
                return TeltaRenFormat.FormatTimestamp(raw);
            }

            var text = node.ToString().Trim('"');
            if (text.IsNotEmpty() && text != "null")
            {
                return text;
            }
        }

        return string.Empty;
    }

    private static string ReadCouponTimeString(JsonObject? obj, params string[] keys)
    {
        if (obj == null)
        {
            return string.Empty;
        }

        foreach (var key in keys)
        {
            var node = obj[key];
            if (node is null)
            {
                continue;
            }

            if (long.TryParse(node.ToString().Trim('"'), out var raw) && raw > 0)
            {
                return FormatCouponTimestamp(raw);
            }

            var text = node.ToString().Trim('"');
            if (text.IsNotEmpty() && text != "null")
            {
                return text;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Values of 1000000000000 or more are read as milliseconds and smaller ones as seconds:
    /// 1700000000 is seconds and 1700000000000 is milliseconds. Output is in local time.
    /// </summary>
    private static string FormatCouponTimestamp(long raw)
    {
        var time = raw >= 1000000000000
            ? DateTimeOffset.FromUnixTimeMilliseconds(raw)
            : DateTimeOffset.FromUnixTimeSeconds(raw);
        return time.LocalDateTime.ToString("yyyy.MM.dd HH:mm");
    }

    private static string ReadDateString(JsonObject? obj, params string[] keys)
    {
        return ReadFormattedTimeString(obj, "yyyy-MM-dd", keys);
    }

    private static string ReadActivationTimeString(JsonObject? obj, params string[] keys)
    {
        return ReadFormattedTimeString(obj, "yyyy.MM.dd HH:mm", keys);
    }

    /// <summary>
    /// Same key walk as ReadTimeString, with the seconds-or-milliseconds rule and a caller-chosen
    /// format.
    /// </summary>
    private static string ReadFormattedTimeString(JsonObject? obj, string format, params string[] keys)
    {
        if (obj == null)
        {
            return string.Empty;
        }

        foreach (var key in keys)
        {
            var node = obj[key];
            if (node is null)
            {
                continue;
            }

            if (long.TryParse(node.ToString().Trim('"'), out var raw) && raw > 0)
            {
                var time = raw >= 1000000000000
                    ? DateTimeOffset.FromUnixTimeMilliseconds(raw)
                    : DateTimeOffset.FromUnixTimeSeconds(raw);
                return time.LocalDateTime.ToString(format);
            }

            var text = node.ToString().Trim('"');
            if (text.IsNotEmpty() && text != "null")
            {
                return text;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// An array is joined with newlines after dropping empty entries. A scalar is returned with its
    /// quotes trimmed, and a missing key gives "".
    /// </summary>
    private static string ReadStringList(JsonObject? obj, string key)
    {
        var node = obj?[key];
        if (node is JsonArray arr)
        {
            return string.Join("\n", arr.Select(x => x?.ToString().Trim('"')).Where(x => x.IsNotEmpty()));
        }

        return node?.ToString().Trim('"') ?? string.Empty;
    }

    private static string ReadDisplayString(JsonObject? obj, string key)
    {
        return ReadStringList(obj, key);
    }

    /// <summary>
    /// The first non-null key among plan_ids, planIds and recharge_ids is used. It may be an array
    /// or a comma-separated string. Example: "3, x, 5" gives [3, 5]; entries that are not numbers,
    /// or are 0 or less, are dropped.
    /// </summary>
    private static List<int> ParsePlanIds(JsonObject item)
    {
        var node = item["plan_ids"] ?? item["planIds"] ?? item["recharge_ids"];
        if (node is JsonArray arr)
        {
            return arr.Select(x => int.TryParse(x?.ToString(), out var v) ? v : 0).Where(x => x > 0).ToList();
        }

        var raw = node?.ToString();
        if (raw.IsNullOrEmpty())
        {
            return new List<int>();
        }

        return raw!.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, out var v) ? v : 0)
            .Where(x => x > 0)
            .ToList();
    }

    /// <summary>
    /// An item is kept only with a positive id, a name and a pay type.
    /// </summary>
    private static List<TeltaRenPaymentItem> ParsePaymentItems(JsonArray? arr)
    {
        if (arr == null)
        {
            return new List<TeltaRenPaymentItem>();
        }

        return arr.OfType<JsonObject>().Select(item => new TeltaRenPaymentItem
        {
            Id = ReadInt(item, "id", 0),
            Name = ReadString(item, "name", ""),
            PayType = ReadString(item, "pay_type", ReadString(item, "payType", "")),
        }).Where(x => x.Id > 0 && x.Name.IsNotEmpty() && x.PayType.IsNotEmpty()).ToList();
    }

    /// <summary>
    /// "list" may be an array or a string holding JSON array text. Invalid text makes
    /// JsonNode.Parse throw to the caller. Rows with neither name nor link are dropped.
    /// </summary>
    private static List<TeltaRenHotSiteItem> ParseHotSites(JsonObject data)
    {
        var arr = data["list"] switch
        {
            JsonArray arrList => arrList,
            JsonValue valueNode => valueNode.ToString() is var raw ? JsonNode.Parse(raw) as JsonArray : null,
            _ => null
        };
        if (arr == null)
        {
            return new List<TeltaRenHotSiteItem>();
        }

        return arr.OfType<JsonObject>().Select(x => new TeltaRenHotSiteItem
        {
            Name = ReadString(x, "name", ""),
            Icon = ReadString(x, "icon", ""),
            Content = ReadString(x, "content", ""),
            Link = ReadString(x, "link", ""),
        }).Where(x => x.Name.IsNotEmpty() || x.Link.IsNotEmpty()).ToList();
    }

    private static List<TeltaRenHotSiteItem> ParseHotSitesCache(string? cache)
    {
        if (cache.IsNullOrEmpty())
        {
            return new List<TeltaRenHotSiteItem>();
        }

        try
        {
            if (JsonNode.Parse(cache) is not JsonObject data)
            {
                return new List<TeltaRenHotSiteItem>();
            }

            return ParseHotSites(data);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenService.ParseHotSitesCache", ex);
            return new List<TeltaRenHotSiteItem>();
        }
    }

    /// <summary>
    /// Accepts a bare array or an object holding "list". Rows with neither title nor content are
    /// dropped.
    /// </summary>
    private static List<TeltaRenQuestionItem> ParseQuestions(JsonNode? data)
    {
        var arr = data switch
        {
            JsonArray v => v,
            JsonObject o => o["list"] as JsonArray,
            _ => null
        };
        if (arr == null)
        {
            return new List<TeltaRenQuestionItem>();
        }

        return arr.OfType<JsonObject>().Select(x => new TeltaRenQuestionItem
        {
            Title = ReadString(x, "title", ""),
            Content = ReadString(x, "content", ""),
        }).Where(x => x.Title.IsNotEmpty() || x.Content.IsNotEmpty()).ToList();
    }

    private static List<TeltaRenQuestionItem> ParseQuestionsCache(string? cache)
    {
        if (cache.IsNullOrEmpty())
        {
            return new List<TeltaRenQuestionItem>();
        }

        try
        {
            return ParseQuestions(JsonNode.Parse(cache));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenService.ParseQuestionsCache", ex);
            return new List<TeltaRenQuestionItem>();
        }
    }

    /// <summary>
    /// Returns the first count key holding a non-negative integer; the -1 fallback marks a missing
    /// key. Otherwise the length of a "coupons" array, or 0.
    /// </summary>
    private static int ExtractCouponCount(JsonObject data)
    {
        foreach (var key in new[] { "coupon_count", "coupon_num", "coupon_nums", "coupons_count" })
        {
            var count = ReadInt(data, key, -1);
            if (count >= 0)
            {
                return count;
            }
        }

        return data["coupons"] is JsonArray arr ? arr.Count : 0;
    }

    private static string ReadString(JsonObject? obj, string key, string fallback = "")
    {
        return TeltaRenApiClient.ReadString(obj, key, fallback);
    }

    /// <summary>
    /// Returns the first non-empty value across the keys, or "".
    /// </summary>
    private static string ReadStringAny(JsonObject? obj, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = ReadString(obj, key, "");
            if (value.IsNotEmpty())
            {
                return value;
            }
        }

        return string.Empty;
    }

    private static int ReadInt(JsonObject? obj, string key, int fallback = 0)
    {
        return TeltaRenApiClient.ReadInt(obj, key, fallback);
    }

    private static long ReadLong(JsonObject? obj, string key, long fallback = 0)
    {
        return TeltaRenApiClient.ReadLong(obj, key, fallback);
    }

    private static double ReadDouble(JsonObject? obj, string key, double fallback = 0)
    {
        return TeltaRenApiClient.ReadDouble(obj, key, fallback);
    }

    /// <summary>
    /// Null when the key is missing or its text is not an integer.
    /// </summary>
    private static int? ReadIntNullable(JsonObject? obj, string key)
    {
        if (obj?[key] is null)
        {
            return null;
        }

        return int.TryParse(obj[key]!.ToString(), out var value) ? value : null;
    }

    /// <summary>
    /// Tries "true"/"false" first, then any integer, where non-zero means true. Anything else gives
    /// null.
    /// </summary>
    private static bool? ReadBoolNullable(JsonObject? obj, string key)
    {
        if (obj?[key] is null)
        {
            return null;
        }

        if (bool.TryParse(obj[key]!.ToString(), out var boolValue))
        {
            return boolValue;
        }

        if (int.TryParse(obj[key]!.ToString(), out var intValue))
        {
            return intValue != 0;
        }

        return null;
    }

    /// <summary>
    /// When the value is not a recognizable bool, ReadInt decides, with non-zero meaning true.
    /// </summary>
    private static bool ReadBool(JsonObject? obj, string key)
    {
        var value = ReadBoolNullable(obj, key);
        return value ?? ReadInt(obj, key, 0) != 0;
    }

    /// <summary>
    /// True when any one of the keys reads as true.
    /// </summary>
    private static bool ReadBoolAny(JsonObject? obj, params string[] keys)
    {
        return keys.Any(key => ReadBool(obj, key));
    }
}
