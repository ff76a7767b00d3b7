namespace ServiceLib.TeltaRen;

/// <summary>
/// 本地配置完成后，mode=0 节点服务端明确拒绝当前账号。该异常必须在 Open 前中止。
/// </summary>
public sealed class TeltaRenNodeRejectedException : InvalidOperationException
{
    /// <summary>
    /// Code keeps the numeric rejection code beside the human-readable message.
    /// </summary>
    public TeltaRenNodeRejectedException(int code, string message) : base(message) => Code = code;
    public int Code { get; }
}
