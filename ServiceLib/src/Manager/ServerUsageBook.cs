/*
 * Holds per-server usage records and per-day connected-second totals in two dictionaries, keyed by
 * server id and by a yyyy-MM-dd day key. Tick and RecordTest create entries on demand and add
 * their keys to DirtyItems or DirtyDays, which record what changed since those sets were last
 * cleared; Remove and PruneDays drop keys from both the data and the dirty sets. Tick keeps
 * session state in _upId and _lastTick between calls, so one connection's ticks must arrive in
 * time order. MostUsed and MostReliable are static rankings over any item sequence.
 */
using ServiceLib.Common;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

/// <summary>
/// In-memory usage book. Mutated only under the owner's lock.
/// </summary>
public sealed class ServerUsageBook
{
    /// <summary>A reconnect after a gap beyond this counts as a new session.</summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Keyed by server id; Get and Items hand out these same entry objects, not copies.
    /// </summary>
    private readonly Dictionary<string, ServerUsageItem> _items = new();
    private readonly Dictionary<string, UsageDayItem> _days = new();
    /// <summary>
    /// _upId is the server seen on the previous Tick and _lastTick is the instant counted up to;
    /// together they decide whether a call continues a session.
    /// </summary>
    private string? _upId;
    private DateTime _lastTick;

    public HashSet<string> DirtyItems { get; } = new();
    public HashSet<string> DirtyDays { get; } = new();

    public IReadOnlyCollection<ServerUsageItem> Items => _items.Values;

    public ServerUsageItem? Get(string? indexId)
    {
        return indexId != null && _items.TryGetValue(indexId, out var t) ? t : null;
    }

    public void Load(IEnumerable<ServerUsageItem> items, IEnumerable<UsageDayItem> days)
    {
        foreach (var item in items)
        {
            _items[item.IndexId] = item;
        }

        foreach (var day in days)
        {
            _days[day.Day] = day;
        }
    }

    public void Clear()
    {
        _items.Clear();
        _days.Clear();
        DirtyItems.Clear();
        DirtyDays.Clear();
        _upId = null;
    }

    public void Remove(string indexId)
    {
        _items.Remove(indexId);
        DirtyItems.Remove(indexId);
    }

    public void RecordTest(string indexId, int delay)
    {
        // A delay of zero is ignored entirely; a negative delay counts as a test with no answer.
        if (indexId.IsNullOrEmpty() || delay == 0)
        {
            return;
        }

        var item = GetOrAdd(indexId);
        item.Tests += 1;
        if (delay > 0)
        {
            item.Answers += 1;
            item.DelaySum += delay;
            // A BestDelay of zero means unset: from 0, a delay of 120 gives 120, and a later 90
            // gives 90.
            item.BestDelay = item.BestDelay > 0 ? Math.Min(item.BestDelay, delay) : delay;
        }

        DirtyItems.Add(indexId);
    }

    /// <summary>
    /// Accumulates connected time while <paramref name="connectedId"/> stays connected.
    /// </summary>
    public bool Tick(string? connectedId, DateTime now)
    {
        if (connectedId.IsNullOrEmpty())
        {
            // Forgetting the server means the next connected tick, even for the same id, opens a
            // new session.
            _upId = null;
            return false;
        }

        var item = GetOrAdd(connectedId);
        var gap = now - _lastTick;

        // A negative gap, as when the clock moves back, or one longer than MaxGap falls to the
        // else branch and counts a new session.
        if (_upId == connectedId && gap >= TimeSpan.Zero && gap <= MaxGap)
        {
            var added = (long)gap.TotalSeconds;
            // Under one whole second nothing is counted and _lastTick stays put, so the time
            // builds up until a later tick.
            if (added <= 0)
            {
                return false;
            }

            item.ConnectedSeconds += added;
            // All added seconds go to the day of now, even when the gap crossed midnight.
            var key = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            if (!_days.TryGetValue(key, out var day))
            {
                day = _days[key] = new UsageDayItem { Day = key };
            }

            day.Seconds += added;
            DirtyDays.Add(key);

            // Advance by whole seconds only, so the fractional remainder carries into the next tick.
            _lastTick += TimeSpan.FromSeconds(added);
        }
        else
        {
            item.Sessions += 1;
            _lastTick = now;
        }

        item.LastConnected = new DateTimeOffset(now).ToUnixTimeSeconds();
        _upId = connectedId;
        DirtyItems.Add(connectedId);
        return true;
    }

    public List<(DateTime day, long seconds)> LastDays(int count, DateTime today)
    {
        // Returns count entries oldest first, ending with today, and days with no record give
        // zero; for count 3 the days are today minus two, today minus one, then today.
        var result = new List<(DateTime, long)>(count);
        for (var i = count - 1; i >= 0; i--)
        {
            var d = today.Date.AddDays(-i);
            var key = d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            result.Add((d, _days.TryGetValue(key, out var day) ? day.Seconds : 0));
        }

        return result;
    }

    public UsageDayItem? Day(string key)
    {
        return _days.TryGetValue(key, out var d) ? d : null;
    }

    /// <summary>
    /// Removes days older than the retention window.
    /// </summary>
    public List<string> PruneDays(DateTime today, int keepDays)
    {
        var oldest = today.Date.AddDays(-keepDays).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Ordinal comparison works because yyyy-MM-dd keys sort in date order; with keepDays 90
        // the day exactly 90 days back is kept and earlier ones go.
        var stale = _days.Keys.Where(k => string.CompareOrdinal(k, oldest) < 0).ToList();
        foreach (var k in stale)
        {
            _days.Remove(k);
            // Unmarking keeps a later save from writing the pruned day back; the returned keys let
            // the caller delete stored rows.
            DirtyDays.Remove(k);
        }

        return stale;
    }

    private ServerUsageItem GetOrAdd(string indexId)
    {
        if (!_items.TryGetValue(indexId, out var item))
        {
            item = _items[indexId] = new ServerUsageItem { IndexId = indexId };
        }

        return item;
    }

    public static List<ServerUsageItem> MostUsed(IEnumerable<ServerUsageItem> items, int count)
    {
        // Only servers with at least 60 connected seconds qualify; ties on time go to the one with
        // more sessions.
        return items
            .Where(t => t.ConnectedSeconds >= 60)
            .OrderByDescending(t => t.ConnectedSeconds)
            .ThenByDescending(t => t.Sessions)
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// Servers probed often enough to mean something, by answer rate.
    /// </summary>
    public static List<ServerUsageItem> MostReliable(IEnumerable<ServerUsageItem> items, int count, int minTests = 3)
    {
        // Requires minTests tests and at least one answer, then ranks by AnswerRate descending,
        // with lower AverageDelay first on ties.
        return items
            .Where(t => t.Tests >= minTests && t.Answers > 0)
            .OrderByDescending(t => t.AnswerRate)
            .ThenBy(t => t.AverageDelay)
            .Take(count)
            .ToList();
    }
}
