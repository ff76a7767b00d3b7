/*
 * Holds the outcome of a TCP ping and a real-connection probe, and derives pass/fail text, a
 * two-line summary and one diagnostic evidence entry for each check. The two checks pass under
 * different rules: TCP passes on any non-null delay of zero or more, while the real check needs a
 * delay above zero.
 */
namespace ServiceLib.TeltaRen;

/// <summary>
/// 连接页短时保活后的两个可独立呈现的初检事实。超时、端口限制或光墙页必须保持为未通过，不能伪造成延迟 0。
/// </summary>
public sealed record TeltaRenConnectionCheckResult(
    int? TcpDelay,
    int RealDelay,
    string TcpError = "",
    string RealError = "")
{
    public bool TcpPassed => TcpDelay is not null and >= 0;
    public bool RealPassed => RealDelay > 0;
    public bool RequiresDiagnostic => !TcpPassed || !RealPassed;
    public string TcpText => TcpPassed ? $"通过（{TcpDelay} ms）" : "未通过";
    public string RealText => RealPassed ? $"通过（{RealDelay} ms）" : "未通过";
    public string Summary => $"TCP Ping：{TcpText}\n真实连接：{RealText}";

    public IEnumerable<TeltaRenDiagnosticCheck> ToEvidence()
    {
        // The TCP entry is yielded first and the real entry last, and RunAsync depends on this
        // order through First() and Last().
        yield return new TeltaRenDiagnosticCheck(
            "connection_precheck_tcp",
            TcpPassed ? "pass" : "fail",
            TcpPassed ? "TCP_PRECHECK_OK" : "TCP_PRECHECK_FAILED",
            "初检 TCP Ping",
            TcpText + (TcpError.Length == 0 ? "" : "；" + TcpError),
            Math.Max(0, TcpDelay ?? 0));
        yield return new TeltaRenDiagnosticCheck(
            "connection_precheck_real",
            RealPassed ? "pass" : "fail",
            RealPassed ? "REAL_PRECHECK_OK" : "REAL_PRECHECK_FAILED",
            "初检真实连接",
            RealText + (RealError.Length == 0 ? "" : "；" + RealError),
            Math.Max(0, RealDelay));
    }
}
