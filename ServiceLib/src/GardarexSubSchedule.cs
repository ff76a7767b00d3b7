/*
 * Decides whether a subscription's automatic update is due, using its interval in minutes, its
 * last success time and the failure record in its SubInfoItem; all times are seconds. Arithmetic
 * is checked, so overflow throws instead of wrapping. CountFailures turns a count of 2 into 3 on
 * any result except Ok, which resets it to 0.
 */
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;
using System.Numerics;

namespace ServiceLib;

/// <summary>
/// Failure-aware subscription polling. The schedule state is kept per row in
/// <see cref="SubInfoItem"/>.
///
/// Backoff uses one consecutive-failure counter that resets only on an Ok outcome.
/// While failing, the retry delay is measured from the last attempt; otherwise the
/// interval is measured from the later of the last success and the last scheduled time.
/// </summary>
public static class GardarexSubSchedule
{
    /// <summary>
    /// These are the waits after the first and second consecutive failures; from the third failure
    /// on, the wait is the full interval.
    /// </summary>
    static readonly long[] RetrySeconds = [900, 3600];

    /// <summary>Each address row due once its interval elapsed — or its retry delay, while failing.
    /// No retry delay exceeds the interval itself.</summary>
    public static bool IsDue(SubItem sub, SubInfoItem? info, long scheduled, long now)
    {
        // Disabled rows, non-positive intervals and URLs that are not http(s) links are never due.
        if (sub.AutoUpdateInterval <= 0 || !sub.Enabled || !GardarexSubs.IsHttpLink(sub.Url?.Trim()))
        {
            return false;
        }

        // An interval of 720 minutes is 43200 seconds. For 30 seconds after a scheduled run the
        // row is not due at all, guarded by min(900, interval); a 10-minute interval gives
        // min(900, 600) = 600.
        long interval = checked(sub.AutoUpdateInterval * 60L);

        // Right after a scheduled update, wait the first retry step, capped to the interval.
        if (scheduled > 0 && checked(now - scheduled) < Math.Min(RetrySeconds[0], interval))
        {
            return false;
        }

        if (Failed(sub, info))
        {
            // A FailedInRow of 1 waits 900 seconds, 2 waits 3600, and 3 or more waits the
            // interval, each capped by the interval. A count of 0 is treated as 1.
            int steps = checked(Math.Max(info!.FailedInRow, 1) - 1);
            long wait = steps < RetrySeconds.Length ? Math.Min(RetrySeconds[steps], interval) : interval;
            return checked(now - info.LastAttemptTime) >= wait;
        }

        // Measuring from the later of the last success and the last scheduled time keeps a
        // scheduled run that did not succeed from being repeated right away.
        return checked(now - Math.Max(sub.UpdateTime, scheduled)) >= interval;
    }

    /// <summary>The row's last recorded attempt failed and has not yet succeeded.</summary>
    static bool Failed(SubItem sub, SubInfoItem? info)
    {
        // NotNetwork and Ok never count as failures, and a failed attempt older than the last
        // success is ignored.
        bool attempted = info is { LastAttemptTime: > 0 }
            && info.LastResult is not (EV2pnSubUpdateResult.NotNetwork or EV2pnSubUpdateResult.Ok);
        return attempted && info!.LastAttemptTime >= sub.UpdateTime;
    }

    /// <summary>
    /// The consecutive-failure count after one update outcome: Ok resets it, any other outcome
    /// adds one.
    /// </summary>
    public static int CountFailures(int before, EV2pnSubUpdateResult result)
        => result == EV2pnSubUpdateResult.Ok ? 0 : checked(before + 1);
}
