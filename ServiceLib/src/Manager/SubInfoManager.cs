/*
 * Keeps the last known state of each subscription in memory and in a JSON file. LoadAsync reads
 * the file once. Every change goes through ChangeAsync, which loads first, edits or creates the
 * entry, rewrites the whole file and then raises Changed. The SemaphoreSlim serialises loading and
 * file writes, while the lock on _items guards the dictionary for the synchronous Get, which does
 * not load the file itself.
 */
namespace ServiceLib.Manager;

/// <summary>
/// Keeps a <see cref="SubInfoItem"/> per subscription in <c>gardarex-subinfo.json</c> in the config
/// folder. The subscription update records each outcome with <see cref="RecordAsync"/>; every change
/// raises <see cref="Changed"/> with the subscription id.
/// </summary>
public sealed class SubInfoManager
{
    private static readonly Lazy<SubInfoManager> _instance = new(() => new());
    public static SubInfoManager Instance => _instance.Value;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private Dictionary<string, SubInfoItem> _items = new(StringComparer.Ordinal);
    private bool _loaded;

    /// <summary>The file; settable so a test keeps its own.</summary>
    public string FilePath { get; set; } = Utils.GetConfigPath("gardarex-subinfo.json");

    public event Action<string>? Changed;

    /// <summary>A name for a subscription that has none: its host, without "www.".</summary>
    public static string? FallbackName(string url)
    {
        var host = Utils.TryUri(url)?.Host;
        return host.IsNullOrEmpty() ? null : host!.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    public SubInfoItem? Get(string? subId)
    {
        if (subId.IsNullOrEmpty())
        {
            return null;
        }
        lock (_items)
        {
            return _items.GetValueOrDefault(subId!);
        }
    }

    /// <summary>Reads the file once; later calls return at once.</summary>
    public async Task LoadAsync()
    {
        if (_loaded)
        {
            return;
        }
        await _gate.WaitAsync();
        try
        {
            // Checked again under the gate, so two callers waiting at once read the file only
            // once.
            if (_loaded)
            {
                return;
            }
            if (File.Exists(FilePath))
            {
                var items = JsonUtils.Deserialize<Dictionary<string, SubInfoItem>>(await File.ReadAllTextAsync(FilePath));
                // A file that deserialises to null leaves the current entries, and the load still
                // counts as done.
                if (items != null)
                {
                    lock (_items)
                    {
                        _items = new(items, StringComparer.Ordinal);
                    }
                }
            }
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Records one update of a subscription: the panel's headers when it answered, and the outcome.</summary>
    public Task RecordAsync(string subId, SubPanelInfo? panel, EV2pnSubUpdateResult result, string? detail = null)
        => ChangeAsync(subId, item =>
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            item.LastAttemptTime = now;
            item.LastResult = result;
            item.LastResultDetail = detail;
            // FailedInRow counts consecutive failures: Ok resets it, NotNetwork leaves it as it
            // was, and any other result adds one.
            if (result == EV2pnSubUpdateResult.Ok)
            {
                item.LastGoodTime = now;
                item.FailedInRow = 0;
            }
            else if (result != EV2pnSubUpdateResult.NotNetwork)
            {
                item.FailedInRow++;
            }
            // Without panel headers, the values from the last update that had them are kept.
            if (panel != null)
            {
                item.PanelName = panel.Title;
                item.Announce = panel.Announce;
                item.WebPageUrl = panel.WebPageUrl;
                item.HasUserInfo = panel.HasUserInfo;
                item.Upload = panel.Upload;
                item.Download = panel.Download;
                item.Total = panel.Total;
                item.Expire = panel.Expire;
                // A tri-state kept as an int: true gives 1, false gives -1 and not sent gives 0.
                item.ExpiryNotice = panel.ExpiryNotice switch { true => 1, false => -1, null => 0 };
                item.ExpiryText = panel.ExpiryText;
                item.ExpiryButtonText = panel.ExpiryButtonText;
                item.ExpiryButtonUrl = panel.ExpiryButtonUrl;
                item.InfoText = panel.InfoText;
                item.InfoButtonText = panel.InfoButtonText;
                item.InfoButtonUrl = panel.InfoButtonUrl;
                item.InfoTone = panel.InfoTone;
                item.Autoconnect = panel.Autoconnect;
                item.AutoconnectType = panel.AutoconnectType;
                item.SortType = panel.SortType;
                item.UpdateOnOpen = panel.UpdateOnOpen;
                item.PingOnOpen = panel.PingOnOpen;
                item.HideSettings = panel.HideSettings;
                item.HideUrl = panel.HideUrl;
            }
            // Always true, so every recorded attempt is saved and raises Changed.
            return true;
        });

    public Task<bool> SetProviderRulesAsync(string subId, bool on)
        => ChangeAsync(subId, item =>
        {
            // Reports a change only when the value differs, so setting the same value neither
            // writes the file nor raises Changed.
            var changed = item.ProviderRules != on;
            item.ProviderRules = on;
            return changed;
        });

    public Task<bool> SetPartnerConnectionOffAsync(string subId, bool off)
        => ChangeAsync(subId, item =>
        {
            var changed = item.PartnerConnectionOff != off;
            item.PartnerConnectionOff = off;
            return changed;
        });

    /// <summary>Applies a change under the gate; saves and raises Changed only when it changed something.</summary>
    private async Task<bool> ChangeAsync(string subId, Func<SubInfoItem, bool> change)
    {
        if (subId.IsNullOrEmpty())
        {
            return false;
        }
        await LoadAsync();
        bool changed;
        await _gate.WaitAsync();
        try
        {
            string json;
            lock (_items)
            {
                if (!_items.TryGetValue(subId, out var item))
                {
                    // A missing entry is created even if the change then reports nothing; it stays
                    // in memory and is written with the next save.
                    item = _items[subId] = new SubInfoItem { SubId = subId };
                }
                changed = change(item);
                // Serialised inside the lock so the JSON matches the dictionary at this point; the
                // file is written outside the lock but still under the gate.
                json = JsonUtils.Serialize(_items, false);
            }
            if (changed)
            {
                await File.WriteAllTextAsync(FilePath, json);
            }
        }
        finally
        {
            _gate.Release();
        }
        if (changed)
        {
            // Raised after the gate is released, so a handler may call back into this class
            // without waiting on a gate that would otherwise still be held.
            Changed?.Invoke(subId);
        }
        return changed;
    }
}
