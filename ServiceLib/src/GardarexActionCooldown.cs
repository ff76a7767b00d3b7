/*
 * Rate-limits actions per string key. TryStart accepts a key only if its last accepted time is at
 * least the pause ago, and one lock serializes all checks.
 */
namespace ServiceLib;

/// <summary>
///     冷却窗口 — 同一键在冷却时长内已被接受过则拒绝，避免快速重复触发。
/// </summary>
public sealed class GardarexActionCooldown(TimeSpan pause)
{
    /// <summary>冷却窗口的默认值：<c>3 秒</c></summary>
    public static readonly TimeSpan Default = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Holds only accepted start times, so a rejected attempt does not extend the window.
    /// </summary>
    private readonly Dictionary<string, DateTime> _last = new(StringComparer.Ordinal);

    /// <summary>
    ///     试图在 <paramref name="now" /> 触发 <paramref name="key" />。若距上次接受不足
    ///     <paramref name="pause" />，返回 <c>false</c>；否则记录并返回 <c>true</c>。
    /// </summary>
    public bool TryStart(string key, DateTime now)
    {
        lock (_last)
        {
            // With a 3 s pause, a start accepted at t=0s rejects t=2s and accepts t=3s, because a
            // gap equal to the pause is not less than it. A now earlier than the stored time gives
            // a negative gap and is rejected.
            if (_last.TryGetValue(key, out var at) && now - at < pause)
            {
                return false;
            }

            _last[key] = now;
            return true;
        }
    }
}
