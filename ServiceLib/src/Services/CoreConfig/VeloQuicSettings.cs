/*
 * Lists the allowed QUIC-blocking policy values with their labels; Normalize maps any input onto
 * one of them.
 */
namespace ServiceLib.Services.CoreConfig;

public static class VeloQuicSettings
{
    public const string Default = "auto";

    public static List<NativePolicyChoice> Choices { get; } =
    [
        new(Default, "自动（仅代理流量）"),
        new("on", "全部拦截（含直连）"),
        new("off", "不拦截"),
    ];

    public static string Normalize(string? value)
    {
        var trimmed = value?.Trim().ToLowerInvariant();
        // For example, " ON " becomes "on", while null or unknown text falls back to "auto".
        return Choices.Any(c => c.Value == trimmed) ? trimmed! : Default;
    }
}
