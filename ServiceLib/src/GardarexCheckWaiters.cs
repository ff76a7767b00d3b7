/*
 * Waiters share one completion source, created by the first WaitAsync of a round; Complete hands
 * its result to that source and clears it, so later waits start a new round.
 */
namespace ServiceLib;

/// <summary>
/// Lets callers wait, up to a limit, for the next result handed to <see cref="Complete"/>.
/// Everyone waiting at that moment receives the same result; a wait that runs out gets <c>null</c>.
/// </summary>
public sealed class GardarexCheckWaiters<T> where T : class
{
    private readonly object _gate = new();

    private TaskCompletionSource<T>? _done;

    public async Task<T?> WaitAsync(TimeSpan limit)
    {
        TaskCompletionSource<T> done;
        lock (_gate)
        {
            // Continuations run asynchronously, so waiters do not resume inside the caller of
            // Complete.
            done = _done ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        try
        {
            return await done.Task.WaitAsync(limit);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    public void Complete(T result)
    {
        TaskCompletionSource<T>? done;
        lock (_gate)
        {
            done = _done;
            _done = null;
        }

        // With nobody waiting, the result is dropped, not kept for a later wait.
        done?.TrySetResult(result);
    }
}
