/*
 * Wraps a single ServerUsageBook behind one lock and persists it through SQLiteHelper. LoadAsync
 * runs the load once, which purges orphaned and old rows before filling the book; Tick and
 * RecordTest then change the book under the lock, and SaveAsync writes only the entries marked
 * dirty since the previous save. Database calls are awaited outside the lock after the data is
 * copied out, and failures are logged rather than thrown. Changed is raised outside the lock after
 * loads, clears and ticks that counted something.
 */
using ServiceLib.Common;
using ServiceLib.Handler.Data;
using ServiceLib.Helper;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

/// <summary>
/// Owns the server usage statistics.
/// </summary>
public sealed class ServerUsageManager
{
    private static readonly Lazy<ServerUsageManager> _instance = new(() => new());
    private static readonly string _tag = "ServerUsageManager";
    /// <summary>
    /// Days older than this are pruned at load time.
    /// </summary>
    private const int KeepDays = 90;

    private readonly object _lock = new();
    private readonly ServerUsageBook _book = new();
    /// <summary>
    /// Cached load task: the first LoadAsync call starts it and every later call returns the same
    /// task.
    /// </summary>
    private Task? _load;
    private bool _loaded;

    public static ServerUsageManager Instance => _instance.Value;

    /// <summary>Fired after the statistics change.</summary>
    public event Action? Changed;

    /// <summary>Mirrors the user setting.</summary>
    public static bool Enabled => ConfigTextHandler.Config?.UiItem?.GardarexStats == true;

    public Task LoadAsync()
    {
        lock (_lock)
        {
            return _load ??= LoadCoreAsync();
        }
    }

    private async Task LoadCoreAsync()
    {
        try
        {
            SQLiteHelper.Instance.CreateTable<ServerUsageItem>();
            SQLiteHelper.Instance.CreateTable<UsageDayItem>();
            // Drop rows for servers the user has deleted.
            await SQLiteHelper.Instance.ExecuteAsync("delete from ServerUsageItem where IndexId not in (select IndexId from ProfileItem)");

            // Read after the orphan delete, so the book never receives rows for removed servers.
            var items = await SQLiteHelper.Instance.TableAsync<ServerUsageItem>().ToListAsync();
            var days = await SQLiteHelper.Instance.TableAsync<UsageDayItem>().ToListAsync();
            List<string> stale;
            lock (_lock)
            {
                _book.Load(items, days);
                _loaded = true;
                // Pruning runs on the filled book under the lock; the row deletes for the returned
                // keys happen after it is released.
                stale = _book.PruneDays(DateTime.Now, KeepDays);
            }

            foreach (var key in stale)
            {
                // Single quotes in the key are doubled before it goes into the SQL text.
                await SQLiteHelper.Instance.ExecuteAsync($"delete from UsageDayItem where Day = '{key?.Replace("'", "''")}'");
            }
        }
        catch (Exception e)
        {
            Logging.SaveLog(_tag, e);
        }

        // Raised whether or not the load succeeded.
        Changed?.Invoke();
    }

    public ServerUsageItem? Get(string? indexId)
    {
        lock (_lock)
        {
            return _book.Get(indexId);
        }
    }

    public List<ServerUsageItem> All()
    {
        lock (_lock)
        {
            // The list is a copy, so callers can enumerate it without the lock, but its items are
            // the live entries.
            return _book.Items.ToList();
        }
    }

    public List<(DateTime day, long seconds)> LastDays(int count)
    {
        lock (_lock)
        {
            return _book.LastDays(count, DateTime.Now);
        }
    }

    public void RecordTest(string indexId, int delay)
    {
        // Nothing is recorded while statistics are disabled, and this path raises no Changed
        // event.
        if (!Enabled || delay == 0)
        {
            return;
        }

        lock (_lock)
        {
            _book.RecordTest(indexId, delay);
        }
    }

    public void Tick(string? connectedId)
    {
        bool changed;
        lock (_lock)
        {
            // When disabled, a null id is passed, which ends the tracked session so re-enabling
            // counts a new one.
            changed = _book.Tick(Enabled ? connectedId : null, DateTime.Now);
        }
        // Raised outside the lock so handlers do not run while holding it.
        if (changed)
        {
            Changed?.Invoke();
        }
    }

    public void NotifyChanged()
    {
        Changed?.Invoke();
    }

    public async Task SaveAsync()
    {
        List<UsageDayItem> days;
        List<ServerUsageItem> items;
        lock (_lock)
        {
            // Nothing is written before a successful load, or when nothing is marked dirty.
            if (!_loaded || (_book.DirtyItems.Count == 0 && _book.DirtyDays.Count == 0))
            {
                return;
            }

            // Entity clones and scalar day copies, so the writes below never touch the live book.
            items = _book.DirtyItems.Select(_book.Get).OfType<ServerUsageItem>().Select(t => t.Clone()).ToList();
            // OfType drops keys that have no current entry.
            days = _book.DirtyDays.Select(_book.Day).OfType<UsageDayItem>()
                .Select(d => new UsageDayItem { Day = d.Day, Seconds = d.Seconds })
                .ToList();
            // The marks are cleared before the writes, so changes made during the awaits are
            // marked afresh and written by the next save.
            _book.DirtyItems.Clear();
            _book.DirtyDays.Clear();
        }

        try
        {
            await SQLiteHelper.Instance.ReplaceAllAsync(items);
            await SQLiteHelper.Instance.ReplaceAllAsync(days);
        }
        catch (Exception e)
        {
            Logging.SaveLog(_tag, e);
            lock (_lock)
            {
                items.ForEach(t => _book.DirtyItems.Add(t.IndexId));
                days.ForEach(d => _book.DirtyDays.Add(d.Day));
            }
        }
    }

    public async Task ClearAsync()
    {
        lock (_lock)
        {
            // Memory is cleared first, so the book is empty even if the table deletes then fail.
            _book.Clear();
        }

        try
        {
            await SQLiteHelper.Instance.DeleteAllAsync<ServerUsageItem>();
            await SQLiteHelper.Instance.DeleteAllAsync<UsageDayItem>();
        }
        catch (Exception e)
        {
            Logging.SaveLog(_tag, e);
        }

        Changed?.Invoke();
    }
}
