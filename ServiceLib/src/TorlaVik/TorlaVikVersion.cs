/*
 * Exposes a fixed integer version code and its invariant-culture string for API and report
 * metadata.
 */
namespace ServiceLib.TorlaVik;

/// <summary>内部 API 和诊断元数据使用的写死版本；本次热更新显示标准语义版本 1.2.7。</summary>
public static class TorlaVikVersion
{
    public const int Code = 127;
    public static string ApiVersion => Code.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
