/*
 * Holds the core's lifecycle state and the reason for its latest failure as shared static state
 * behind one lock. Callers mark Starting, then Running; when the core exits, TryBeginRestart moves
 * Running to Restarting with a wait from the restart policy, and MarkFailed or MarkStopped end the
 * run. Problem lines and parsed start errors noted during a run are collected and folded into one
 * failure record when the core is marked failed. Every state change goes through Set, which
 * publishes it on StateChanged.
 */
using ServiceLib.Events;

namespace ServiceLib;

/// <summary>
/// How far the core has got. Lives beside the exit codes (and carries one) so the state and the
/// reason are never tracked apart. It is a log, not a process: anything may publish, anybody subscribes.
/// </summary>
public static class GardarexCoreWatch
{
    /// <summary>
    /// Set publishes here while holding Gate, so states are published in the order they were set.
    /// </summary>
    public static readonly EventChannel<EV2pnCoreState> StateChanged = new();

    private static int? _lastExitCode;

    /// <summary>The exit code of the core that just stopped; null before any core has run.</summary>
    public static int? LastExitCode
    {
        get { lock (Gate) return _lastExitCode; }
        set { lock (Gate) _lastExitCode = value; }
    }
    public static readonly EventChannel<int> CoreExited = new();

    private static readonly Lock Gate = new();

    /// <summary>
    /// Volatile so State can be read without the lock; every write goes through Set under Gate.
    /// </summary>
    private static volatile EV2pnCoreState _state = EV2pnCoreState.Stopped;
    public static EV2pnCoreState State => _state;

    /// <summary>
    /// Replaced as a whole and never mutated, so any single property below reads one consistent
    /// record.
    /// </summary>
    private static volatile FailureInfo _failure = new();
    private sealed record FailureInfo(EV2pnFailure Failure = EV2pnFailure.None,
                                      string? Detail = null,
                                      GardarexCoreError? Error = null,
                                      EV2pnFailureCause Cause = EV2pnFailureCause.Unknown);

    public static EV2pnFailure Failure => _failure.Failure;
    public static string? FailureDetail => _failure.Detail;
    public static GardarexCoreError? CoreError => _failure.Error;
    public static EV2pnFailureCause FailureCause => _failure.Cause;

    /// <summary>
    /// This and the next two fields collect evidence during a run: MarkStarting clears them and
    /// MarkFailed reads them.
    /// </summary>
    private static string? _lastProblem;

    private static GardarexCoreError? _startError;

    private static EV2pnFailureCause _lastCause = EV2pnFailureCause.Unknown;

    /// <summary>
    /// The cause of the current failure, whether or not the core has had a chance to write it out.
    /// </summary>
    internal static EV2pnFailureCause ObservedCause
    {
        get { lock (Gate) return _lastCause; }
    }

    /// <summary>
    /// Record a problem line the core reported, and its cause when known.
    /// An Unknown cause never erases one already seen.
    /// </summary>
    public static void NoteProblem(string message, EV2pnFailureCause cause = EV2pnFailureCause.Unknown)
    {
        if (message.IsNotEmpty())
        {
            lock (Gate)
            {
                _lastProblem = message;
                if (cause != EV2pnFailureCause.Unknown) _lastCause = cause;
            }
        }
    }

    public static void NoteCoreError(GardarexCoreError error)
    {
        if (error != null)
        {
            lock (Gate) _startError = error;
        }
    }

    public static void MarkStarting()
    {
        lock (Gate)
        {
            _startError = null;
            _lastProblem = null;
            _lastCause = EV2pnFailureCause.Unknown;
            // Clears the previous failure, so a new start never reports an old reason.
            _failure = new();

            // A restart keeps its state and attempt count; only normal startup gets a fresh attempt budget.
            if (State != EV2pnCoreState.Restarting)
            {
                // A fresh start forgets earlier crashes, so the first crash after it waits the
                // shortest delay again.
                Restarts.Reset();
                Set(EV2pnCoreState.Starting);
            }
        }
    }

    private static readonly GardarexRestartPolicy Restarts = new();

    public static void MarkRunning()
    {
        lock (Gate)
        {
            // Records when the run began, so NextDelay can tell whether this run lasted long
            // enough to earn a fresh attempt budget.
            Restarts.Started(DateTime.UtcNow);
            Set(EV2pnCoreState.Running);
        }
    }

    /// <summary>True when the core should be relaunched, and how long to wait before doing so.</summary>
    internal static bool TryBeginRestart(out TimeSpan? delay)
    {
        lock (Gate)
        {
            // Only a running core is relaunched; a core that is Starting, already Restarting,
            // Stopped or Failed gets false and a null delay.
            if (State != EV2pnCoreState.Running)
            {
                delay = null;
                return false;
            }
            // NextDelay returns null once every wait is used up, yet true is still returned, so
            // callers must check the delay before relaunching.
            delay = Restarts.NextDelay(DateTime.UtcNow);
            Set(EV2pnCoreState.Restarting);
            return true;
        }
    }

    /// <summary>
    /// Forget the last failure; a core left in Failed falls back to Stopped.
    /// </summary>
    public static void ClearFailure()
    {
        lock (Gate)
        {
            _failure = new();
            if (State == EV2pnCoreState.Failed) Set(EV2pnCoreState.Stopped);
        }
    }

    public static void MarkStopped()
    {
        lock (Gate) Set(EV2pnCoreState.Stopped);
    }

    public static void MarkFailed(EV2pnFailure failure, string? detail = null, GardarexCoreError? error = null)
    {
        lock (Gate)
        {
            // A parsed start error wins; the given error is used only when the core keeps stopping
            // or no problem line was noted.
            var parsed = _startError ?? (failure == EV2pnFailure.KeepsStopping || _lastProblem == null ? error : null);
            // Detail prefers the chosen error's line, then a non-empty detail argument, then the
            // last problem line; the cause is whatever was observed, possibly Unknown.
            _failure = new(failure, parsed?.Line ?? (detail.IsNotEmpty() ? detail : _lastProblem), parsed, _lastCause);
            Set(EV2pnCoreState.Failed);
        }
    }

    private static void Set(EV2pnCoreState state) { _state = state; StateChanged.Publish(state); }
}
