namespace ServiceLib.TeltaRen;

public static class TeltaRenPortAllocator
{
    /// <summary>
    /// Finds available group.
    /// </summary>
    public static int FindAvailable(int preferred, int maximumOffset, Func<int, bool> isGroupAvailable)
    {
        ArgumentNullException.ThrowIfNull(isGroupAvailable);
        if (maximumOffset is < 0 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(maximumOffset));
        // With maximumOffset at its limit of 1000, candidates run from 1024 to 64000, 62977
        // groups, so start + offset stays under 65001.
        var upperStart = checked(65_000 - maximumOffset);
        var groupCount = checked(upperStart - 1024 + 1);
        if (preferred < 1024 || preferred > upperStart)
            preferred = 11808;
        var watch = Stopwatch.StartNew();
        var candidates = new HashSet<int>();
        // Stops after 256 attempts or 3 seconds, whichever comes first; the time check also bounds
        // slow callbacks.
        for (var attempt = 0; attempt < 256 && watch.Elapsed < TimeSpan.FromSeconds(3); attempt = checked(attempt + 1))
        {
            // First scan a small contiguous neighbourhood, then jump by a large
            // stride to avoid spending all attempts on one blocked port range.
            var offset = attempt < 64 ? attempt : checked((attempt - 63) * (groupCount / 192));
            // The modulo wraps the offset back into the range, so a preferred port near the top
            // continues from 1024.
            var candidate = checked(1024 + ((preferred - 1024 + offset) % groupCount));
            // Duplicates from wrapping are skipped without calling the availability check again.
            if (!candidates.Add(candidate) || !isGroupAvailable(candidate))
                continue;
            return candidate;
        }
        throw new InvalidOperationException("未能在限定时间和候选范围内找到可用的本地端口组。请检查端口占用或系统端口权限；未使用未经验证的备用端口。");
    }
}
