/*
 * Decides, on each periodic call to Next, whether to do nothing, check tunnel health, restart or
 * give up. ObserveNetwork, ObserveWake and ReportProbe record events between calls as fields that
 * Next reads and clears. A core must be seen dead on two consecutive calls before restarts begin.
 * Restarts back off 5, 15, 30 and 60 s, and after 5 attempts a single GiveUp is followed by a
 * repick retry every 2 minutes. While the core is alive, a settled network change or wake asks for
 * a health check, and a failed check leads to tunnel recovery capped at 3 within 5 minutes.
 * GalvimexWakeDetector infers sleep from long gaps between its own calls.
 */
namespace ServiceLib.Services;

public readonly record struct GalvimexGuardDecision(
    GalvimexGuardAction Action,
    GalvimexTrigger Trigger = GalvimexTrigger.None,
    int Attempt = 0,
    bool Repick = false)
{
    public static readonly GalvimexGuardDecision None = new(GalvimexGuardAction.None);
}

public sealed class GalvimexReconnectPolicy
{
    /// <summary>
    /// A single live tick resets the dead count, so one missed poll never triggers a restart.
    /// </summary>
    public const int DeadTicksToConfirm = 2;
    public const int MaxAttempts = 5;
    public const int MaxAliveAttempts = 3;

    /// <summary>
    /// Next acts on a network change only 4 s after it and on a wake only 2 s after it.
    /// </summary>
    public static readonly TimeSpan NetworkSettle = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan WakeSettle = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan CheckGap = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan AliveWindow = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan HealthyReset = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan SlowRetry = TimeSpan.FromMinutes(2);
    public static readonly IReadOnlyList<TimeSpan> Backoff =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    ];

    /// <summary>
    /// Reset leaves this untouched, so the next fingerprint after a Reset is still compared against
    /// the last one seen.
    /// </summary>
    private string? _fingerprint;
    private DateTime? _networkChangedAt;
    private DateTime? _wakeAt;
    private bool _probeFailed;
    private int _deadTicks;
    private int _attempts;
    private DateTime _nextAllowed = DateTime.MinValue;
    private DateTime _nextCheck = DateTime.MinValue;
    private DateTime _lastAttemptAt = DateTime.MinValue;
    /// <summary>
    /// Times of recoveries made while the core was alive, pruned to AliveWindow before each use.
    /// </summary>
    private readonly List<DateTime> _aliveFixes = new();

    public int Attempts => _attempts;
    public bool GaveUp { get; private set; }
    public bool NoConnection { get; private set; }

    public void Reset()
    {
        _networkChangedAt = null;
        _wakeAt = null;
        _probeFailed = false;
        _deadTicks = 0;
        _attempts = 0;
        _nextAllowed = DateTime.MinValue;
        _nextCheck = DateTime.MinValue;
        _lastAttemptAt = DateTime.MinValue;
        _aliveFixes.Clear();
        GaveUp = false;
        NoConnection = false;
    }

    /// Отпечаток сети. Повтор того же — ничего не значит. Затравка тоже не значит: первый отпечаток
    /// переменой быть не должен.
    public void ObserveNetwork(string fingerprint, DateTime now)
    {
        if (_fingerprint is null)
        {
            _fingerprint = fingerprint;
            return;
        }

        if (!string.Equals(fingerprint, _fingerprint, StringComparison.Ordinal))
        {
            _fingerprint = fingerprint;
            _networkChangedAt = now;
        }
    }

    public void ObserveWake(DateTime now) => _wakeAt = now;

    /// <summary>
    /// Success also clears NoConnection, which allows a later NoConnection decision to be emitted
    /// again. Failure sets a flag that the next Next call consumes.
    /// </summary>
    public void ReportProbe(bool ok)
    {
        if (ok)
        {
            _probeFailed = false;
            NoConnection = false;
            return;
        }

        _probeFailed = true;
    }

    public void CancelPendingProbe() => _probeFailed = false;

    /// <summary>Rank of a server when the guard picks one; the policy keeps no per-server ranking, so every server ranks equal and the list order stands.</summary>
    public int OrderOf(string indexId) => 0;

    public GalvimexGuardDecision Next(bool coreAlive, bool networkUp, DateTime now)
    {
        _deadTicks = coreAlive ? 0 : _deadTicks + 1;
        var dead = _deadTicks >= DeadTicksToConfirm;
        var networkSettled = _networkChangedAt is { } at && now - at >= NetworkSettle;
        var wokeSettled = _wakeAt is { } woke && now - woke >= WakeSettle;

        // The quiet path is taken when nothing is pending. Once the core is alive and 2 minutes
        // have passed since the last attempt, the counter and GaveUp are cleared. For example, a
        // restart at t=0 is forgotten at t=2 min.
        if (!dead && !networkSettled && !wokeSettled && !_probeFailed)
        {
            if (_attempts > 0 && coreAlive && now - _lastAttemptAt >= HealthyReset)
            {
                _attempts = 0;
                GaveUp = false;
            }

            return GalvimexGuardDecision.None;
        }

        if (!dead)
        {
            return NextWithLiveCore(networkUp, networkSettled, wokeSettled, now);
        }

        // While waiting, _deadTicks keeps growing, so the core stays confirmed dead.
        if (!networkUp || now < _nextAllowed)
        {
            return GalvimexGuardDecision.None;
        }

        // The first time past 5 attempts, GiveUp is returned without a restart. After that, a
        // repick Recover comes every 2 minutes and reports attempt 6 without raising _attempts.
        if (_attempts >= MaxAttempts)
        {
            _nextAllowed = now + SlowRetry;
            if (!GaveUp)
            {
                GaveUp = true;
                return new GalvimexGuardDecision(GalvimexGuardAction.GiveUp,
                    GalvimexTrigger.CoreDied, _attempts, false);
            }

            MarkAttempt(now);
            return new GalvimexGuardDecision(GalvimexGuardAction.Recover,
                GalvimexTrigger.CoreDied, _attempts + 1, true);
        }

        // Backoff trace: attempt 1 waits 5 s, 2 waits 15 s, 3 waits 30 s, and 4 and 5 wait 60 s
        // because the index is capped. Repick starts at attempt 2.
        _attempts++;
        _nextAllowed = now + Backoff[Math.Min(_attempts - 1, Backoff.Count - 1)];
        MarkAttempt(now);
        return new GalvimexGuardDecision(GalvimexGuardAction.Recover,
            GalvimexTrigger.CoreDied, _attempts, _attempts >= 2);
    }

    private GalvimexGuardDecision NextWithLiveCore(bool networkUp, bool networkSettled, bool wokeSettled, DateTime now)
    {
        if (!networkUp)
        {
            return GalvimexGuardDecision.None;
        }

        // With no failed probe the trigger is a settled network change or wake. A health check is
        // issued at most every 5 s, and wake takes priority as the trigger. Clearing both
        // timestamps gives one check per event.
        if (!_probeFailed)
        {
            if (now < _nextCheck)
            {
                return GalvimexGuardDecision.None;
            }

            _nextCheck = now + CheckGap;
            var trigger = wokeSettled ? GalvimexTrigger.Woke : GalvimexTrigger.NetworkChanged;
            _networkChangedAt = null;
            _wakeAt = null;
            return new GalvimexGuardDecision(GalvimexGuardAction.CheckHealth, trigger, 0, false);
        }

        _aliveFixes.RemoveAll(t => now - t >= AliveWindow);
        // After 3 fixes within 5 minutes, pending events are dropped and NoConnection is returned
        // only once, until a successful ReportProbe clears it.
        if (_aliveFixes.Count >= MaxAliveAttempts)
        {
            _probeFailed = false;
            _networkChangedAt = null;
            _wakeAt = null;
            if (NoConnection)
            {
                return GalvimexGuardDecision.None;
            }

            NoConnection = true;
            return new GalvimexGuardDecision(GalvimexGuardAction.NoConnection,
                GalvimexTrigger.TunnelDead, _aliveFixes.Count);
        }

        // _nextAllowed is shared with the core-death backoff, so either path delays the other.
        if (now < _nextAllowed)
        {
            return GalvimexGuardDecision.None;
        }

        _aliveFixes.Add(now);
        var attempt = _aliveFixes.Count;
        // The attempt number is the count of fixes in the window, so the waits are 5, 15 and 30 s.
        _nextAllowed = now + Backoff[Math.Min(attempt - 1, Backoff.Count - 1)];
        _lastAttemptAt = now;
        _networkChangedAt = null;
        _wakeAt = null;
        _probeFailed = false;
        return new GalvimexGuardDecision(GalvimexGuardAction.Recover,
            GalvimexTrigger.TunnelDead, attempt, attempt >= 2);
    }

    /// <summary>
    /// Clearing _deadTicks means the core needs two more dead ticks before it is confirmed dead
    /// again.
    /// </summary>
    private void MarkAttempt(DateTime now)
    {
        _lastAttemptAt = now;
        _networkChangedAt = null;
        _wakeAt = null;
        _probeFailed = false;
        _deadTicks = 0;
    }
}

/// Разрыв между опросами больше порога означает сон между опросами. Таймер, а не широковещательные сообщения сна/бодрствования.
public sealed class GalvimexWakeDetector
{
    public static readonly TimeSpan Threshold = TimeSpan.FromSeconds(10);

    private DateTime? _last;

    public bool Observe(DateTime now)
    {
        // The first call always returns false. Calls at 0 s and 25 s return true, because the gap
        // exceeds 10 s.
        var wokeFromSleep = _last is { } last && now - last > Threshold;
        _last = now;
        return wokeFromSleep;
    }
}
