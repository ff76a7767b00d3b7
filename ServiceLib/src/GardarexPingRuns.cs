/*
 * Tracks overlapping ping callers, so that only the first Begin starts a run and only the last
 * tracked End reports whether any caller in the run was stopped.
 */
namespace ServiceLib;

/// <summary>Counts overlapping ping runs: the first start begins a run, and the last tracked end
/// reports whether any of the tracked callers was stopped.</summary>
public sealed class GardarexPingRuns
{
    private int _tracked;
    private bool _stopped;

    /// <summary>Tracks the caller; false when a run is already in progress.</summary>
    public bool Begin()
    {
        // With the post-increment, the first caller sees 0 and resets the stop flag, while later
        // callers only raise the count.
        if (_tracked++ > 0)
        {
            return false;
        }
        _stopped = false;
        return true;
    }

    /// <summary>Ends a tracked caller and returns the run's stop state once the last one ends;
    /// untracked calls return their own stop state only while no run is tracked.</summary>
    public bool? End(bool tracked, bool stopped)
    {
        if (!tracked)
        {
            return _tracked <= 0 ? stopped : null;
        }
        // One stopped caller marks the whole run as stopped, and the result stays null until the
        // count falls to zero.
        _stopped |= stopped;
        return --_tracked <= 0 ? _stopped : null;
    }
}
