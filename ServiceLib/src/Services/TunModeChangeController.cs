/*
 * Coordinates switching TUN mode. ChangeAsync lets overlapping requests each run prepare, then
 * applies them one at a time after the initial core load, skipping any request superseded by a
 * newer one. PreserveForAdminRestartAsync persists TUN as enabled before an admin restart and
 * restores and persists the previous value if the restart returns false or throws.
 */
using ServiceLib.Models.Configs;

namespace ServiceLib.Services;

public sealed class TunModeChangeController
{
    private readonly SemaphoreSlim _changes = new(1, 1);
    private long _version;
    private int _pending;

    public bool IsPending => Volatile.Read(ref _pending) > 0;

    /// Admin relaunches, but the preference must already be durable.
    public static async Task PreserveForAdminRestartAsync(
        Config config,
        Task initialCoreLoad,
        Func<Task<bool>> restart,
        Func<Task> persist)
    {
        await initialCoreLoad;
        var previous = config.TunModeItem.EnableTun;
        config.TunModeItem.EnableTun = true;
        try
        {
            await persist();
            if (await restart())
            {
                return;
            }
        }
        catch
        {
            config.TunModeItem.EnableTun = previous;
            await persist();
            throw;
        }

        config.TunModeItem.EnableTun = previous;
        await persist();
    }

    public async Task ChangeAsync(
        bool enabled,
        Task initialCoreLoad,
        Func<Task<bool>> prepare,
        Func<bool, Task> apply)
    {
        // Versions rise per call, so if A and then B both wait on the semaphore, A sees B's newer
        // version and skips apply. _pending spans the whole call, prepare included, for IsPending.
        var version = Interlocked.Increment(ref _version);
        Interlocked.Increment(ref _pending);
        try
        {
            if (!await prepare())
            {
                return;
            }

            await initialCoreLoad;
            await _changes.WaitAsync();
            try
            {
                if (version == Volatile.Read(ref _version))
                {
                    await apply(enabled);
                }
            }
            finally
            {
                _changes.Release();
            }
        }
        finally
        {
            Interlocked.Decrement(ref _pending);
        }
    }
}
