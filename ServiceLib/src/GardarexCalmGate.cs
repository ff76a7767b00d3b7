/*
 * Runs each test through gates in a fixed order: first the per-address door, then the pause since
 * that address's last test, then one of the shared slots, which is released as soon as the test
 * ends. A test waiting for its address's turn or pause holds no slot, so it never blocks tests to
 * other addresses.
 */
namespace ServiceLib;

/// <summary>
/// Keeps at most <c>atOnce</c> connectivity tests running, and keeps at least <c>pause</c>
/// between the end of one test to an address and the start of the next test to the same
/// address. Two tests to the same address never run at once.
/// </summary>
public sealed class GardarexCalmGate
{
    /// <summary>One turnstile per address: a second test to the same place waits,
    /// so the two probes never run at the same time.</summary>
    private sealed class Door
    {
        /// <summary>
        /// A Stopwatch timestamp, set even when the test throws; it is read and written only while
        /// Turn is held.
        /// </summary>
        public long? Left; // when the previous test to this address ended
        public readonly SemaphoreSlim Turn = new(1, 1);
    }

    private readonly SemaphoreSlim _slots;
    private TimeSpan _pause;
    private readonly ConcurrentDictionary<string, Door> _doors;

    public GardarexCalmGate(int atOnce, TimeSpan pause)
    {
        _pause = pause;
        // atOnce must be at least one, as SemaphoreSlim rejects a maximum of zero.
        _slots = new(atOnce, atOnce);
        // Addresses that differ only in case share one door.
        _doors = new(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<T> RunAsync<T>(string address, Func<Task<T>> test, CancellationToken ct = default)
    {
        var key = address?.Trim() ?? string.Empty;
        // A null or blank address gets no door, so it skips the pause and is limited only by the
        // slots.
        var door = key.Length == 0 ? null : _doors.GetOrAdd(key, _ => new Door());

        // taken first, held through the wait and the test: two to the same address
        // queue here instead of each measuring while the other is already probing
        if (door is not null)
        {
            await door.Turn.WaitAsync(ct).ConfigureAwait(false);
        }

        try
        {
            if (door?.Left is { } left)
            {
                // Example: with a pause of 2 s and the last test ended 0.5 s ago, this waits 1.5
                // s; a negative result means no wait.
                var wait = _pause - Stopwatch.GetElapsedTime(left);
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                }
            }

            await _slots.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await test().ConfigureAwait(false);
            }
            finally
            {
                if (door is not null)
                {
                    door.Left = Stopwatch.GetTimestamp();
                }
                _slots.Release();
            }
        }
        finally
        {
            door?.Turn.Release();
        }
    }
}
