namespace ServiceLib.TeltaRen;

/// <summary>
/// 应用版本信息
/// </summary>
public static class TeltaRenVersion
{
    /// <summary>
    /// 客户端内部版本码；服务端据此控制迁移。
    /// </summary>
    public const int Code = 125;

    public static string ApiVersion => Code.ToString(CultureInfo.InvariantCulture);
}
