namespace ServiceLib.Minonia;

/// <summary>
/// Xboard API 业务异常：Message 即后端消息，UI 层可直接展示。
/// </summary>
public class XboardException(string message, int httpCode = 0) : Exception(message)
{
    /// <summary>HTTP 状态码（如 403、422）。</summary>
    public int HttpCode { get; } = httpCode;

    /// <summary>会话已失效（403）。</summary>
    public bool IsUnauthorized => HttpCode == 403;
}

/// <summary>登录成功后的会话数据。</summary>
public record LoginResult(string AuthData, bool IsAdmin);

/// <summary>订阅信息。</summary>
public record SubscribeInfo
{
    /// <summary>订阅地址（客户端订阅 URL）。</summary>
    public string SubscribeUrl { get; init; } = string.Empty;

    /// <summary>账户邮箱。</summary>
    public string Email { get; init; } = string.Empty;

    /// <summary>套餐 ID。</summary>
    public long? PlanId { get; init; }

    /// <summary>套餐名。</summary>
    public string? PlanName { get; init; }

    /// <summary>已上传字节。</summary>
    public long Upload { get; init; }

    /// <summary>已下载字节。</summary>
    public long Download { get; init; }

    /// <summary>总流量额度（字节）。</summary>
    public long Total { get; init; }

    /// <summary>到期时间戳（秒）；null 表示永不过期。</summary>
    public long? ExpiredAt { get; init; }

    /// <summary>重置日（每月流量重置日）。</summary>
    public int? ResetDay { get; init; }

    /// <summary>订阅 Token。</summary>
    public string Token { get; init; } = string.Empty;

    /// <summary>剩余字节 = 总额度 − 上传 − 下载，不小于 0。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long Remaining => Math.Max(0L, checked(Total - Upload - Download));

    /// <summary>订阅不可用的原因。
    /// <c>NoPlan</c>：无套餐；<c>Expired</c>：已过到期时间；
    /// <c>UsedUp</c>：剩余流量耗尽；<c>NoNodes</c>：无订阅链接；可用时为 null。</summary>
    public string? UnavailableReason(long now) =>
        ((PlanId is not > 0L) && string.IsNullOrWhiteSpace(PlanName)) ? "NoPlan"
        : (ExpiredAt <= now) ? "Expired"
        : Remaining == 0 ? "UsedUp"
        : string.IsNullOrWhiteSpace(SubscribeUrl) ? "NoNodes"
        : null;
}
