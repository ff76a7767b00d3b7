/*
 * Paces relaunches of a crashed core: each NextDelay call hands out the next wait from a fixed
 * ladder, and a run that lasted the stable period before crashing sends the ladder back to its
 * start. Started must be called when each run begins for that check to work; Reset clears both the
 * count and the start time.
 */
namespace ServiceLib;

/// <summary>
/// The decision to restart the core, kept apart from Process.Exited.
///
/// A policy is plain numbers over a clock and can be driven directly.
/// </summary>
public sealed class GardarexRestartPolicy
{
    // A short first wait, then ever longer: a momentary network drop should be recovered quickly,
    // but a core that keeps dying must not be relaunched in a hot loop.
    private static readonly int[] _delaysSeconds = [1, 2, 5, 15, 30];

    // Running this long is what makes the next crash the first crash again.
    private static readonly TimeSpan _stableAfter = TimeSpan.FromSeconds(60);

    private int _attempts;
    private DateTime? _startedUtc;

    public int MaxAttempts => _delaysSeconds.Length;

    public void Started(DateTime nowUtc) => _startedUtc = nowUtc;

    public void Reset()
    {
        _attempts = 0;
        _startedUtc = null;
    }

    /// <summary>The wait before relaunching, or null once the core has crashed too often to keep trying.</summary>
    public TimeSpan? NextDelay(DateTime nowUtc)
    {
        // For example, a run started 90 s before the crash gives 90 ≥ 60, so attempts reset and
        // the wait is 1 s; after only 20 s the count carries on.
        if (_startedUtc is { } started && nowUtc - started >= _stableAfter) _attempts = 0;
        // Cleared so that a second call with no Started in between never counts as a stable run.
        _startedUtc = null;

        // After five waits (1, 2, 5, 15 and 30 s) this returns null until Reset or a stable run.
        if (_attempts >= _delaysSeconds.Length) return null;
        return TimeSpan.FromSeconds(_delaysSeconds[_attempts++]);
    }
}
