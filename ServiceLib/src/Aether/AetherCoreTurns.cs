namespace ServiceLib.Aether;

/// <summary>
/// Runs the core's lifecycle steps one at a time and counts their generations.
/// </summary>
public sealed class AetherCoreTurns
{
    private readonly SemaphoreSlim _turn = new(1, 1);
    private long _generation;

    /// <summary>
    /// Read atomically since it may be read outside the turn while another thread bumps it.
    /// </summary>
    public long Generation => Interlocked.Read(ref _generation);

    /// <summary>
    /// Runs the stop, the load, the start or the status check: one at a time.
    /// </summary>
    public async Task RunAsync(Func<Task> action)
    {
        await _turn.WaitAsync().ConfigureAwait(false);
        try
        {
            await action().ConfigureAwait(false);
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>
    /// Starts a new generation, so every step scheduled at the old one does nothing.
    /// </summary>
    public long NewGeneration()
    {
        return Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// Runs the stop only if no newer generation has started, starting a new one before it.
    /// </summary>
    public async Task<bool> EndIfCurrentAsync(long generation, Func<Task> stop)
    {
        await _turn.WaitAsync().ConfigureAwait(false);
        try
        {
            if (generation != Generation)
            {
                return false;
            }

            // The generation is bumped before stopping, so steps scheduled during the stop see
            // they are stale.
            NewGeneration();
            await stop().ConfigureAwait(false);
            return true;
        }
        finally
        {
            _turn.Release();
        }
    }
}
