/*
 * Keeps a rolling latency history and a last-measured time per server id in memory, backed by a
 * JSON file. Every public instance method takes the lock on _history and calls Load first, so the
 * file is read at most once per instance, on first access. Record appends a sample and schedules a
 * delayed Save, while Retain prunes ids and saves at once. Flaky works only on the list passed to
 * it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>
///     实测延迟历史 — 按条目保留最近 10 次（超时记 <c>-1</c>）与最后一次测量时刻。
///     持久化后重启仍在；写盘延后 5 秒，期间的多次记录只排一次写盘。
/// </summary>
public sealed partial class GardarexDelayHistory
{
    /// <summary>每个条目保留的样本上限：超过此数 <c>Record</c> 即截去最旧的</summary>
    public const int Keep = 10;
    /// <summary>
    /// Reserved file key whose object maps ids to Unix-second timestamps; every array-valued key is
    /// one id's sample list.
    /// </summary>
    private const string TimesKey = "@at";

    /// <summary>惰性初始化的进程级单例实例，首次访问时按默认配置路径构造。</summary>
    public static GardarexDelayHistory Instance => _instance.Value;

    /// <summary>
    /// The path delegate runs when the file is read, not when the instance is built.
    /// </summary>
    private static readonly Lazy<GardarexDelayHistory> _instance = new(() => new GardarexDelayHistory(() => Utils.GetConfigPath("gardarex-delays.json")));
    private readonly Func<string> _file;
    /// <summary>
    /// Also serves as the lock object guarding _history, _measuredAt, _loaded and _saveQueued.
    /// </summary>
    private readonly Dictionary<string, List<int>> _history = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _measuredAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Set before reading, so a missing, oversized or unreadable file is never retried and the
    /// instance carries on with what it has.
    /// </summary>
    private bool _loaded;
    private bool _saveQueued;

    /// <summary>构造实例，<paramref name="file" /> 返回的路径作为持久化目标。</summary>
    public GardarexDelayHistory(Func<string> file) => _file = file;

    /// <summary>登记一次测量结果：<paramref name="delay" /> 为 <c>0</c> 及以下时记为超时（<c>-1</c>）。</summary>
    public void Record(string? indexId, int delay, DateTime? now = null)
    {
        if (indexId.IsNullOrEmpty())
        {
            return;
        }

        lock (_history)
        {
            Load();
            if (!_history.TryGetValue(indexId, out var list))
            {
                _history[indexId] = list = [];
            }

            // A zero or negative delay is stored as -1, so every timeout looks the same whatever
            // the caller passed.
            list.Add(delay > 0 ? delay : -1);
            // Stored as whole Unix seconds. DateTimeOffset treats a DateTime of unspecified kind
            // as local time.
            _measuredAt[indexId] = new DateTimeOffset(now ?? DateTime.UtcNow).ToUnixTimeSeconds();
            if (list.Count > Keep)
            {
                // For example, the 11th sample makes Count 11, and RemoveRange(0, 1) drops the
                // oldest, leaving the newest 10.
                list.RemoveRange(0, list.Count - Keep);
            }

            // Only the record that sets the flag schedules a save; later records only update
            // memory.
            if (_saveQueued)
            {
                return;
            }

            _saveQueued = true;
        }

        // Scheduled outside the lock on the default scheduler, so Record returns without waiting
        // for disk I/O.
        _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => Save(), TaskScheduler.Default);
    }

    /// <summary>返回 <paramref name="indexId" /> 的全部历史延迟样本（按记录顺序）。</summary>
    public IReadOnlyList<int> Get(string? indexId)
    {
        lock (_history)
        {
            Load();
            // A copy is returned so callers cannot change the stored list. Null or unknown ids
            // give an empty list.
            return indexId != null && _history.TryGetValue(indexId, out var list)
                ? list.ToList()
                : [];
        }
    }

    /// <summary>最后一次测量的时刻 — 没测过则 null。</summary>
    public DateTime? MeasuredAt(string? indexId)
    {
        lock (_history)
        {
            Load();
            return indexId != null && _measuredAt.TryGetValue(indexId, out var at)
                ? DateTimeOffset.FromUnixTimeSeconds(at).UtcDateTime
                : null;
        }
    }

    /// <summary>
    ///     至少 4 个样本且非超时命中率低于一半即判定为不稳定。
    /// </summary>
    public static bool Flaky(IReadOnlyList<int> history) => history.Count >= 4 && history.Count(d => d > 0) * 2 < history.Count;

    /// <summary>
    ///     只保留给定 <paramref name="indexIds" /> 中的历史条目，随后立即写盘。
    /// </summary>
    public void Retain(IEnumerable<string> indexIds)
    {
        // Ordinal comparison matches the dictionaries' keys exactly.
        var keep = indexIds.ToHashSet(StringComparer.Ordinal);
        lock (_history)
        {
            Load();
            // The keys are copied with ToList because removing from a dictionary while enumerating
            // it throws.
            foreach (var id in _history.Keys.Where(id => !keep.Contains(id)).ToList())
            {
                _history.Remove(id);
            }

            foreach (var id in _measuredAt.Keys.Where(id => !keep.Contains(id)).ToList())
            {
                _measuredAt.Remove(id);
            }
        }

        // Saved at once, outside the lock, bypassing the delayed queue.
        Save();
    }

    private void Load()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        try
        {
            var file = _file();
            // A file over 4 MiB is skipped entirely rather than parsed.
            if (!File.Exists(file) || new FileInfo(file).Length > 4 * 1024 * 1024)
            {
                return;
            }

            // A root that is not a JSON object leaves the history empty.
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject obj)
            {
                return;
            }

            foreach (var prop in obj)
            {
                if (prop.Value is JsonArray arr)
                {
                    // Non-integer entries become -1, and only the last Keep samples are kept, so a
                    // longer list trims the same way Record does.
                    _history[prop.Key] = arr.Select(n => (n as JsonValue)?.TryGetValue(out int v) == true ? v : -1).TakeLast(Keep).ToList();
                }
                else if (prop.Key == TimesKey && prop.Value is JsonObject times)
                {
                    foreach (var at in times)
                    {
                        // Timestamps that are not integral numbers are skipped.
                        if ((at.Value as JsonValue)?.TryGetValue(out long v) == true)
                        {
                            _measuredAt[at.Key] = v;
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Read and parse errors are only logged; the instance stays loaded with whatever was
            // read.
            Logging.SaveLog(nameof(GardarexDelayHistory), ex);
        }
    }
}
