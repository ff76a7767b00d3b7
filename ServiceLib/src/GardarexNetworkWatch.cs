/*
 * Turns bursts of network events and detected resumes from sleep into single calls of the settled
 * callback. Start subscribes to address and availability events and starts a timer whose ticks go
 * to CheckForWake. Every source ends in SignalAsync, which restarts a quiet-period delay by
 * replacing the pending CancellationTokenSource. When a delay finishes without being cancelled,
 * RunAfterQuietAsync runs the callback, and signals that settle while it runs fold into one
 * follow-up run. All mutable fields are guarded by _gate, and Dispose unsubscribes, stops the
 * timer and cancels the pending delay.
 */
using System.Net.NetworkInformation;
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// Reconciles gardarex when the network changes while the user is away.
/// </summary>
public sealed class GardarexNetworkWatch : IDisposable
{
    /// <summary>
    /// How long the configuration must stop changing before one settle
    /// check runs.
    /// </summary>
    public static readonly TimeSpan DefaultQuiet = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The timer fires every Tick. A gap longer than WakeGap between two ticks is treated as a
    /// resume from sleep.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WakeGap = TimeSpan.FromSeconds(30);

    private readonly Func<string, Task> _settled;
    private readonly TimeSpan _quiet;
    /// <summary>
    /// Defaults to Task.Delay and can be replaced so the quiet period can be driven without real
    /// time.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly object _gate = new();

    /// <summary>
    /// True while the callback loop runs. A second settled signal then sets _followUp instead of
    /// starting another loop.
    /// </summary>
    private bool _checking;
    private bool _followUp;
    private string _followUpReason = string.Empty;
    private CancellationTokenSource? _pending;
    private Timer? _timer;
    /// <summary>
    /// Holds the reason of the first signal in the current burst. RunAfterQuietAsync hands it to
    /// the callback.
    /// </summary>
    private string _reason = string.Empty;
    private DateTime _lastTick;
    private bool _subscribed;
    private bool _disposed;

    public GardarexNetworkWatch(
        Func<string, Task> settled,
        TimeSpan? quiet = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _settled = settled;
        _quiet = quiet ?? DefaultQuiet;
        _delay = delay ?? Task.Delay;
        _lastTick = DateTime.UtcNow;
    }

    /// <summary>
    /// Begins listening. A second call does nothing.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _subscribed)
            {
                return;
            }

            NetworkChange.NetworkAddressChanged += OnAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
            _subscribed = true;
            // The reset keeps time spent before Start from being counted as a gap on the first
            // tick.
            _lastTick = DateTime.UtcNow;
            _timer = new Timer(_ => CheckForWake(DateTime.UtcNow), null, Tick, Tick);
        }
    }

    private void OnAddressChanged(object? sender, EventArgs e) => Signal("network address changed");

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        Signal(e.IsAvailable ? "network is back" : "network lost");

    /// <summary>
    /// The poll. <paramref name="now"/> is injectable so the wake branch can
    /// be driven without a Timer.
    /// </summary>
    internal void CheckForWake(DateTime now)
    {
        TimeSpan ran;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // With ticks at 0 s and then 10 minutes later, ran is 10 min, which is greater than 30
            // s, so a wake signal is raised. Normal ticks give about 5 s.
            ran = now - _lastTick;
            _lastTick = now;
        }

        if (ran > WakeGap)
        {
            // The "0" format rounds, so a 45 s gap logs "woke after 1 min".
            Signal($"woke after {ran.TotalMinutes:0} min");
        }
    }

    /// <summary>
    /// Public signal entry. Fires the debounce without waiting for it, so
    /// an event handler can call it and return immediately.
    /// </summary>
    public void Signal(string reason) => _ = SignalAsync(reason);

    /// <summary>
    /// The same as <see cref="Signal"/> but returns the running debounce for
    /// callers that await it.
    /// </summary>
    internal Task SignalAsync(string reason)
    {
        CancellationTokenSource previous;
        CancellationTokenSource next;
        CancellationToken token;
        lock (_gate)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            previous = _pending;

            // Only the first reason in a burst is kept.
            if (previous == null)
            {
                _reason = reason;
            }

            next = _pending = new CancellationTokenSource();
            token = next.Token;
        }

        // The superseded delay is cancelled and disposed after the lock is released. Its task then
        // finds it is no longer pending and exits.
        CancelPending(previous);
        return RunAfterQuietAsync(next, token);
    }

    private async Task RunAfterQuietAsync(CancellationTokenSource source, CancellationToken token)
    {
        string reason;
        bool stillPending;
        try
        {
            await _delay(_quiet, token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled task still runs the finally block below before returning.
            return;
        }
        finally
        {
            lock (_gate)
            {
                // The reason is read under the same lock that clears _pending. A signal arriving
                // afterwards therefore starts a new burst with its own reason.
                reason = _reason;

                // The reference identifies this task as the still-pending
                // one. If a newer signal or Dispose replaced it, disposal is
                // theirs, not this task's.
                stillPending = ReferenceEquals(_pending, source);
                if (stillPending)
                {
                    _pending = null;
                    source.Dispose();
                }
            }
        }

        if (!stillPending)
        {
            return;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // An event that lands during a check merges into one follow-up
            // for the reason that landed, instead of a second check.
            if (_checking)
            {
                _followUp = true;
                _followUpReason = reason;
                return;
            }

            _checking = true;
        }

        // Runs the callback, then repeats for each follow-up queued meanwhile, so at most one
        // callback runs at a time.
        var current = reason;
        while (true)
        {
            try
            {
                // Callback failures are logged and never propagate. The loop always reaches the
                // reset of _checking below.
                await _settled(current);
            }
            catch (Exception ex)
            {
                Logging.SaveLog(nameof(GardarexNetworkWatch), ex);
            }

            lock (_gate)
            {
                // Disposal ends the loop even when a follow-up is queued.
                if (_disposed || !_followUp)
                {
                    _checking = false;
                    break;
                }

                _followUp = false;
                // The follow-up uses the reason that settled most recently during the check.
                current = _followUpReason;
            }
        }
    }

    public void Dispose()
    {
        CancellationTokenSource? pending;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Setting the flag under the lock makes later signals, timer ticks and queued
            // follow-ups all return early.
            _disposed = true;

            if (_subscribed)
            {
                NetworkChange.NetworkAddressChanged -= OnAddressChanged;
                NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
            }

            _timer?.Dispose();

            pending = _pending;
            _pending = null;
        }

        CancelPending(pending);
    }

    /// <summary>
    /// Accepts null: the using statement skips disposing a null resource, and ?. skips the cancel.
    /// </summary>
    private static void CancelPending(CancellationTokenSource? source)
    {
        using (source)
        {
            source?.Cancel();
        }
    }
}
