/*
 * Waits for a local port to be released by polling an injected busy check, and if it stays taken,
 * stops the holder only when it comes from the given folder, then waits once more. Probing,
 * lookup, killing and delays all come in as delegates.
 */
namespace ServiceLib;

public static class GardarexPortWait
{
    public static async Task<GardarexPortWaitResult> WaitFreeAsync(
        int port, string ownFolder,
        Func<int, bool> busy,
        Func<int, GardarexPortHolder?> find,
        Func<int, bool> kill,
        Func<TimeSpan, Task> delay,
        Action<string>? log = null, int tries = 12, TimeSpan? step = null)
    {
        // The defaults give up to 12 extra checks 250 ms apart, about 3 seconds per wait; tries of
        // zero or less means a single check.
        var pause = step ?? TimeSpan.FromMilliseconds(250);
        async Task<bool> StillBusy()
        {
            var isBusy = busy(port);
            for (var i = 0; isBusy && i < tries; i++)
            {
                await delay(pause);
                isBusy = busy(port);
            }
            return isBusy;
        }

        if (!await StillBusy())
        {
            return new GardarexPortWaitResult(true, null, false);
        }

        var holder = find(port);
        if (holder?.IsFrom(ownFolder) is true)
        {
            log?.Invoke($"Gardarex: local port {port} is still held by Gardarex's own core {holder.Describe()}; stopping it");
            // A failed kill, or a port still busy after it, ends in the failure result, which
            // still carries the holder that was found.
            if (kill(holder.Pid) && !await StillBusy())
            {
                return new GardarexPortWaitResult(true, holder, true);
            }
        }

        return new GardarexPortWaitResult(false, holder, false);
    }
}
