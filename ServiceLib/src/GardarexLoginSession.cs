/*
 * Drives one sign-in attempt by code. The expiry is fixed when the session is built. PollOnceAsync
 * asks the partner once and treats answerless reads as waiting until MaxFailures of them come in a
 * row. RunAsync repeats that on a fixed interval until some other answer arrives. After any final
 * answer or expiry, every later poll fails as used.
 */
namespace ServiceLib;

public sealed class GardarexLoginSession
{
    public const int MaxFailures = 5;

    private readonly Func<DateTime> _now;
    private int _failures;
    private bool _over;

    public GardarexLoginSession(GardarexPartner partner, GardarexLoginCode code, Func<DateTime>? now = null)
    {
        _now = now ?? (() => DateTime.UtcNow);
        Partner = partner;
        Code = code;
        ExpiresAt = _now() + code.Expires;
    }

    public GardarexPartner Partner { get; }
    public GardarexLoginCode Code { get; }
    public DateTime ExpiresAt { get; }

    public TimeSpan Left
    {
        get
        {
            var left = ExpiresAt - _now();
            // Clamped so a session past its expiry reports zero rather than a negative span.
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// True once an answerless read has been counted since the last answer that was not a failure.
    /// </summary>
    public bool Unanswered => _failures > 0;

    public async Task<GardarexLoginAnswer> PollOnceAsync(CancellationToken cancellationToken = default)
    {
        if (_over)
        {
            return GardarexLoginAnswer.Fail(GardarexLoginProblem.Used);
        }

        if (Left <= TimeSpan.Zero)
        {
            _over = true;
            return GardarexLoginAnswer.Expired;
        }

        var answer = await GardarexPartnerLogin.PollAsync(Partner, Code.Token, cancellationToken);

        // A read that answers nothing is treated as still waiting, so polling keeps going.
        // Yet a login that never completes would then wait out its whole lifetime, so after
        // enough answerless reads in a row the attempt is called off.
        if (answer is { State: GardarexLoginState.Failed, Problem: GardarexLoginProblem.NoAnswer })
        {
            // The fifth answerless read in a row is not turned into waiting: it falls through,
            // keeps the count and ends the session with the no-answer failure.
            if (++_failures < MaxFailures)
            {
                return GardarexLoginAnswer.Waiting;
            }
        }

        if (answer.State != GardarexLoginState.Failed)
        {
            _failures = 0;
        }

        _over = answer.State != GardarexLoginState.Waiting;
        return answer;
    }

    public async Task<GardarexLoginAnswer> RunAsync(
        Action? waiting = null,
        CancellationToken cancellationToken = default,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        delay ??= Task.Delay;
        while (true)
        {
            // The wait comes before each poll, so the first poll happens one interval after start,
            // and cancellation reaches both the wait and the poll.
            await delay(GardarexPartnerLogin.Interval, cancellationToken);

            var answer = await PollOnceAsync(cancellationToken);
            if (answer.State != GardarexLoginState.Waiting)
            {
                return answer;
            }

            waiting?.Invoke();
        }
    }
}
