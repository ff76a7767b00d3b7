/*
 * Coalesces reload requests so that one reload runs at a time and the last run starts after the
 * latest request. Callers call Request and then RunAsync. A caller that finds a reload already
 * running returns immediately and relies on the running loop to see its increment. The counter is
 * only compared for equality, so an increment that wraps past int.MaxValue still registers as a
 * change.
 */
namespace ServiceLib;

/// <summary>Keeps asking until a reload has covered every request, and asks at most one at a time.</summary>
/// <remarks>
/// A flag cleared after the reload returns erases an answer given while the reload was running.
/// The counter lands after the reload has read its choice, so an answer given before is kept.
/// </remarks>
public sealed class GardarexReloadGate
{
    private int _requests;
    private readonly SemaphoreSlim _hold = new(1, 1);

    /// <summary>Answers given so far.</summary>
    public int Requests => Volatile.Read(ref _requests);

    /// <summary>Whether a reload is running right now.</summary>
    public bool Busy => _hold.CurrentCount == 0;

    /// <summary>Records an answer.</summary>
    public void Request() => Interlocked.Increment(ref _requests);

    /// <summary>Runs <paramref name="reload"/> until no answer has arrived while it ran. Concurrent callers return at once rather than reloading in parallel.</summary>
    public async Task RunAsync(Func<Task> reload, Action<Exception>? failed = null)
    {
        while (await _hold.WaitAsync(0))
        {
            var seen = 0;
            try
            {
                do
                {
                    // The snapshot is taken before the reload starts. Example: seen is 3, a
                    // request during the reload makes the counter 4, so the loop runs again with
                    // seen at 4.
                    seen = Volatile.Read(ref _requests);
                    try
                    {
                        await reload();
                    }
                    catch (Exception ex)
                    {
                        // A failed reload still counts as covering the requests seen before it. It
                        // runs again only if a new request arrives.
                        failed?.Invoke(ex);
                    }
                }
                while (Volatile.Read(ref _requests) != seen);
            }
            finally
            {
                _hold.Release();
            }

            // Checked again because the reload above can finish after a caller has read Busy as true.
            if (Volatile.Read(ref _requests) == seen)
            {
                // Otherwise the outer loop tries the semaphore again. If another caller already
                // holds it, this call returns and that caller's loop takes over.
                return;
            }
        }
    }

    /// <summary>Returns once <see cref="RunAsync"/> is not in progress.</summary>
    public async Task WhenIdleAsync()
    {
        // This only waits out the run in progress; another run can start right after it returns.
        await _hold.WaitAsync();
        _ = _hold.Release();
    }
}
