/*
 * Holds one extras record per IndexId in a ConcurrentBag that Init loads from the SQLite store.
 * Reads and writes work on memory, and SaveTo writes the whole list back, replacing the stored
 * rows.
 */
namespace ServiceLib.Manager;

/// <summary>
/// The per-profile extras (delays, favourites), kept in memory and saved to the store.
/// </summary>
public sealed partial class ProfileExManager
{
    private static readonly Lazy<ProfileExManager> _instance = new(() => new());
    public static ProfileExManager Instance => _instance.Value;

    private ConcurrentBag<ProfileExItem> _lstProfileEx = [];

    public async Task Init()
    {
        _lstProfileEx = new(await SQLiteHelper.Instance.TableAsync<ProfileExItem>().ToListAsync());
    }

    public async Task<List<ProfileExItem>> GetProfileExs()
    {
        // An empty bag triggers a reload from the store before the copy is returned.
        if (_lstProfileEx.IsEmpty)
        {
            await Init();
        }
        return _lstProfileEx.ToList();
    }

    public async Task SaveTo()
    {
        await SQLiteHelper.Instance.ReplaceAllAsync(_lstProfileEx.ToList());
    }

    public ProfileExItem GetProfileExItem(string indexId)
    {
        // A missing record is created and added, so even a lookup leaves an entry that the next
        // SaveTo stores.
        var item = _lstProfileEx.FirstOrDefault(t => t.IndexId == indexId);
        if (item is null)
        {
            item = new ProfileExItem { IndexId = indexId };
            _lstProfileEx.Add(item);
        }
        return item;
    }

    public void SetTestDelay(string indexId, int delay)
    {
        GetProfileExItem(indexId).Delay = delay;
    }

    /// <summary>
    /// Unlike GetProfileExItem, this adds nothing; an unknown id gives 0.
    /// </summary>
    public int GetTestDelay(string indexId) => _lstProfileEx.FirstOrDefault(t => t.IndexId == indexId)?.Delay ?? 0;
}
