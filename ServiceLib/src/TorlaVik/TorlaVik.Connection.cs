/*
 * Plain data holders pass a connection node's settings and the results of network checks to the
 * rest of the app. The two diagnostic result types decide whether there is an issue differently.
 * The quick network check keys it off its primary code. The pre-connection check keys it off
 * whether any evidence was recorded.
 */
using ServiceLib.Common;

namespace ServiceLib.TorlaVik;

/// <summary>
/// 连接节点数据。
/// </summary>
public sealed class TorlaVikConnectNodeData
{
    /// <summary>
    /// Every member is nullable, so a consumer has to treat an absent value as unset rather than as
    /// a default such as port zero or false.
    /// </summary>
    public string? NodeType { get; set; }

    public string? Password { get; set; }

    public string? Ip { get; set; }

    public int? Port { get; set; }

    public string? Sni { get; set; }

    public string? PublicKey { get; set; }

    public string? ShortId { get; set; }

    public string? Fingerprint { get; set; }

    public string? Security { get; set; }

    public string? Flow { get; set; }

    public string? Encryption { get; set; }

    public bool? IsEnableIpv6 { get; set; }

    public bool? IsVerifyCert { get; set; }

    public string? CertSha { get; set; }

    public string? ShareLink { get; set; }
}

/// <summary>
/// 桌面快速网络自检结果。
/// </summary>
public sealed class TorlaVikNetworkDiagnosticResult
{
    /// <summary>
    /// 首个网络问题码，空字符串表示未发现异常。
    /// </summary>
    public string PrimaryCode { get; init; } = string.Empty;
    /// <summary>
    /// 首个网络问题文案，供错误面板直接展示。
    /// </summary>
    public string PrimaryMessage { get; init; } = string.Empty;
    public bool ReportSucceeded { get; set; }
    public List<TorlaVikNetworkDiagnosticEvidence> Evidence { get; init; } = [];
    /// <summary>
    /// Only PrimaryCode decides this, so evidence rows recorded with an empty primary code still
    /// report no issue.
    /// </summary>
    public bool HasIssue => PrimaryCode.IsNotEmpty();
}

/// <summary>
/// 网络自检细项。
/// </summary>
public sealed class TorlaVikNetworkDiagnosticEvidence
{
    public string Check { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// 建连前诊断结果，向错误面板提供证据、修复动作和最终归因。
/// </summary>
public sealed class TorlaVikPreConnectionDiagnosticResult
{
    /// <summary>
    /// 进入诊断时的本地监听端口。
    /// </summary>
    public int InitialLocalPort { get; init; }
    /// <summary>
    /// Settable, unlike InitialLocalPort which is fixed at construction, so the two can be compared
    /// after diagnosis.
    /// </summary>
    public int FinalLocalPort { get; set; }
    public string PrimaryCode { get; set; } = string.Empty;
    public string PrimaryMessage { get; set; } = string.Empty;
    public bool ReportSucceeded { get; set; }
    public List<TorlaVikPreConnectionDiagnosticEvidence> Evidence { get; init; } = [];
    /// <summary>
    /// Any recorded evidence counts as an issue, whether or not its Code is set.
    /// </summary>
    public bool HasIssue => Evidence.Count > 0;
    /// <summary>
    /// The HasIssue guard is needed because All returns true on an empty list; with no evidence
    /// this yields false, not "all resolved".
    /// </summary>
    public bool AllResolved => HasIssue && Evidence.All(x => x.Resolved);
}

/// <summary>
/// 单类环境证据，记录检查结果、关联日志和是否执行过自动修复。
/// </summary>
public sealed class TorlaVikPreConnectionDiagnosticEvidence
{
    public string Check { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string LogExcerpt { get; set; } = string.Empty;
    public bool RepairAttempted { get; set; }
    public bool Resolved { get; set; }
    public string RepairAction { get; set; } = string.Empty;
    public string RepairResult { get; set; } = string.Empty;
}
