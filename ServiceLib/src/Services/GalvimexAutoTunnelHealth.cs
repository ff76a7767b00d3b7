/*
 * Runs periodic health checks for one connection identity and asks for reconnection only after two
 * consecutive failed checks. A check is due thirty seconds after the identity was first seen or
 * last checked, or five seconds after a single failure to confirm it. Changing identity, passing
 * null, or Invalidate resets state and cancels any check in flight. State changes happen under one
 * lock, while the health probe runs outside it with a cancellable lease.
 */
namespace ServiceLib.Services;

/// <summary>Verifies the exact Galvimex Auto pair before user traffic lands. <para>.</para>Ports can be reused after handover; the answering account is the only primary identity accepted.</summary>
public sealed class GalvimexAutoTunnelHealth
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ConfirmationGap = TimeSpan.FromSeconds(5);
    private readonly TimeProvider _clock;
    private readonly object _gate;
    private string? _identity;
    private long _since;
    private TimeSpan _gap = Interval;
    private bool _failed;
    private CancellationTokenSource? _running;

    public GalvimexAutoTunnelHealth(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _gate = new object();
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            _identity = null;
            _failed = false;
            _running?.Cancel();
        }
    }

    /// <summary>Returns true once after two consecutive non-cancelled failures. Missing, Unknown, cancelled, and stale results remain inconclusive.</summary>
    public async Task<bool> CheckAsync(string? identity, Func<CancellationToken, Task<bool>> pairHealthy, Func<bool> stillCurrent)
    {
        CancellationTokenSource lease;
        lock (_gate)
        {
            // A null identity clears state and cancels, never requesting reconnection.
            if (identity is null) { _identity = null; _failed = false; _running?.Cancel(); return false; }
            if (_identity != identity)
            {
                // Never reuse post-swap health — most importantly the
                // healthy-looking pre-join result during the attempt after a
                // handover failure.
                _running?.Cancel();
                _identity = identity;
                _since = _clock.GetTimestamp();
                _gap = Interval;
                _failed = false;
                // First sight of an identity only starts its timer; its first check comes a full
                // interval later.
                return false;
            }
            // Only one check may run at a time.
            if (_running is not null || _clock.GetElapsedTime(_since) < _gap) return false;
            lease = _running = new CancellationTokenSource();
        }
        try
        {
            var healthy = await pairHealthy(lease.Token);
            lock (_gate)
            {
                // Results from a cancelled lease, a changed identity or a no-longer-current state
                // are dropped without touching the failure flag.
                if (lease.IsCancellationRequested || _identity != identity || !stillCurrent()) return false;
                // Fail then fail gives reconnect true and clears the flag; fail then healthy also
                // clears it and restores the thirty-second interval.
                var reconnect = !healthy && _failed;
                _failed = !healthy && !reconnect;
                _gap = _failed ? ConfirmationGap : Interval;
                // Even a degraded health request consumes the budget; otherwise
                // an unreachable local admin can be stacked unbounded.
                _since = _clock.GetTimestamp();
                return reconnect;
            }
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            lock (_gate)
            {
                // Clears the slot only if it still holds this lease, since a newer check may
                // already own it.
                if (ReferenceEquals(_running, lease)) _running = null;
                lease.Dispose();
            }
        }
    }
}
