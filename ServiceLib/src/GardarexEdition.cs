/*
 * Works out which partners this copy of the program came from: a marker read once from a file next
 * to the program, a saved history of partner sign-ins, debug ids kept for the current run only,
 * and the partner tab that is shown. A lazily built single instance reads the settings and copies
 * any marker file into them, and the file is deleted only after the settings save reports success.
 * Each mutator changes state under one lock, then calls the save delegate and raises Changed after
 * releasing it. CameFrom and Tab are rebuilt from the current lists on every read, so they always
 * reflect the latest changes.
 */
using System.Text.Json.Serialization;
using ServiceLib.Common;
using ServiceLib.Handler.Data;
using ServiceLib.Models.Configs;

namespace ServiceLib;

/// <summary>
/// The partner signature of this copy: the marker it was signed for, the partners that signed it in since,
/// and the partner tab that is shown. Kept in the settings; a marker file next to the program is adopted once.
/// </summary>
public sealed class GardarexEdition
{
    public const string FileName = "gardarex-partner.txt";
    /// <summary>
    /// Read skips a larger file without opening it, so a 2000-byte file yields null.
    /// </summary>
    private const int MaxBytes = 1024;

    /// <summary>
    /// Lazy is thread-safe by default, so FromConfig runs once, on the first read of Instance, and
    /// a marker file is adopted at most once per run.
    /// </summary>
    private static readonly Lazy<GardarexEdition> _instance = new(FromConfig);

    public static GardarexEdition Instance => _instance.Value;

    private readonly object _lock = new();
    private readonly Action<GardarexEdition>? _save;
    /// <summary>
    /// Holds only valid ids, each once, oldest first; every access goes through _lock.
    /// </summary>
    private readonly List<string> _signedIn;

    /// <summary>
    /// string.Empty once the tab has been shut, null where none was saved.
    /// </summary>
    private string? _tab;

    /// <summary>
    /// Held only in memory; the save delegate in FromConfig never writes these ids.
    /// </summary>
    private readonly List<string> _debug = new();

    /// <param name="marker">The partner the program was signed for; null or not a valid id leaves the edition unsigned.</param>
    /// <param name="signedIn">The history, oldest first; invalid ids are dropped.</param>
    /// <param name="tab">The saved tab; an empty string leaves the tab shut, an invalid id leaves no tab saved.</param>
    /// <param name="save">What a change writes out; null writes nothing.</param>
    public GardarexEdition(string? marker, IEnumerable<string>? signedIn = null, string? tab = null, Action<GardarexEdition>? save = null)
    {
        Marker = marker is not null && GardarexPartnerTrust.ValidId(marker) ? marker : null;
        // Distinct keeps the first occurrence, so ["a","b","a"] becomes ["a","b"] with order
        // intact.
        _signedIn = (signedIn ?? []).Where(GardarexPartnerTrust.ValidId).Distinct(StringComparer.Ordinal).ToList();
        // An empty string is kept as the shut state and null as nothing saved; any other value
        // must be a valid id or it becomes null.
        _tab = tab is "" or null || GardarexPartnerTrust.ValidId(tab) ? tab : null;
        _save = save;
    }

    /// <summary>
    /// Raised when the history, the debug ids or the tab change.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// The partner the program was signed for, or null.
    /// </summary>
    public string? Marker { get; }

    /// <summary>
    /// The partners that signed this program in, oldest first.
    /// </summary>
    public IReadOnlyList<string> SignedIn
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy, so callers can iterate it after the lock is released while other
                // threads change the history.
                return _signedIn.ToList();
            }
        }
    }

    /// <summary>
    /// The marker, then the history and the debug ids, each once.
    /// </summary>
    public IReadOnlyList<string> CameFrom
    {
        get
        {
            lock (_lock)
            {
                var all = new List<string>();
                if (Marker is not null)
                {
                    all.Add(Marker);
                }

                // The marker comes first, then the history, then debug ids, skipping repeats.
                // Marker "a", history ["b","a"] and debug ["c","b"] give ["a","b","c"].
                foreach (var id in _signedIn.Concat(_debug))
                {
                    if (!all.Contains(id))
                    {
                        all.Add(id);
                    }
                }

                return all;
            }
        }
    }

    /// <summary>
    /// True wherever any partner is recorded.
    /// </summary>
    public bool Any => CameFrom.Count > 0;

    /// <summary>
    /// True where partnerId is in CameFrom.
    /// </summary>
    public bool IsFrom(string? partnerId) => partnerId is not null && CameFrom.Contains(partnerId);

    /// <summary>
    /// The saved tab as it is: null where none was saved, string.Empty where it was shut.
    /// </summary>
    public string? SavedTab
    {
        get
        {
            lock (_lock)
            {
                return _tab;
            }
        }
    }

    /// <summary>
    /// The tab that is shown: the saved one, or the marker where none was saved, as long as it is in CameFrom; else none.
    /// </summary>
    public string? Tab
    {
        get
        {
            // An empty saved tab wins over the marker through ??, so a shut tab stays shut even
            // when a marker exists. A null saved tab with marker "a" gives "a", and a saved ""
            // gives null.
            var saved = SavedTab ?? Marker;
            if (saved == null || saved.Length <= 0 || !IsFrom(saved))
            {
                return null;
            }

            return saved;
        }
    }

    /// <summary>
    /// True where the shown tab is partnerId's.
    /// </summary>
    public bool IsOpen(string partnerId) => partnerId is not null && Tab == partnerId;

    /// <summary>
    /// Opens the tab of partnerId, or shuts it where the id is null. False where the id is not in CameFrom.
    /// </summary>
    public bool Open(string? partnerId)
    {
        // The membership check runs before this method takes the lock, because CameFrom takes the
        // lock itself.
        if (partnerId is not null && !IsFrom(partnerId))
        {
            return false;
        }

        lock (_lock)
        {
            // A null id is stored as string.Empty, which Tab reads as shut and which overrides the
            // marker.
            var next = partnerId ?? string.Empty;
            // Reopening the tab that is already saved returns true without saving or raising
            // Changed.
            if (_tab == next)
            {
                return true;
            }

            _tab = next;
        }

        // Saving and notifying happen outside the lock, so Changed handlers can read the edition
        // again.
        Save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Records a partner that signed this program in. False where the id is invalid or already recorded.
    /// </summary>
    public bool RecordSignIn(string partnerId)
    {
        if (!GardarexPartnerTrust.ValidId(partnerId))
        {
            return false;
        }

        lock (_lock)
        {
            // A repeat is rejected, so each partner keeps its place from its first sign-in.
            if (_signedIn.Contains(partnerId))
            {
                return false;
            }

            _signedIn.Add(partnerId);
        }

        Save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Removes a partner from the history and shuts its tab where nothing else carries it. False where it was not recorded.
    /// </summary>
    public bool ForgetSignIn(string partnerId)
    {
        lock (_lock)
        {
            if (!_signedIn.Remove(partnerId))
            {
                return false;
            }

            // The tab is shut only when no other source still lists this partner; if the marker or
            // a debug id carries it, it stays in CameFrom and its tab remains valid.
            if (_tab == partnerId && partnerId != Marker && !_debug.Contains(partnerId))
            {
                _tab = string.Empty;
            }
        }

        Save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Adds a partner id for the current run only; it is never persisted.
    /// </summary>
    public void AddDebug(string partnerId)
    {
        lock (_lock)
        {
            if (_debug.Contains(partnerId))
            {
                return;
            }

            _debug.Add(partnerId);
        }

        // Debug ids are not persisted, so Changed is raised without calling Save.
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes a debug partner id; raises Changed only where it was there.
    /// </summary>
    public void RemoveDebug(string partnerId)
    {
        bool changed;
        lock (_lock)
        {
            changed = _debug.Remove(partnerId);
        }

        if (changed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Exceptions from the delegate are logged and swallowed, so a failed write keeps the in-memory
    /// change and Changed is still raised.
    /// </summary>
    private void Save()
    {
        try
        {
            _save?.Invoke(this);
        }
        catch (Exception exception)
        {
            Logging.SaveLog(nameof(GardarexEdition), exception);
        }
    }

    /// <summary>
    /// Builds the edition from the settings, adopting a marker file next to the program first.
    /// </summary>
    private static GardarexEdition FromConfig()
    {
        var config = ConfigTextHandler.Config;
        var ui = config?.UiItem;
        var appDir = Utils.GetBaseDirectory();

        // With no settings or no readable marker file, nothing is adopted and the file is left
        // untouched.
        if (config is not null && Read(appDir) is { } offered)
        {
            config.UiItem.GardarexMarker = offered;
            // The returned task is not awaited. The file is deleted only if SaveConfig returns 0,
            // and failures are logged inside RetireMarkerFileAsync.
            RetireMarkerFileAsync(appDir, async () => await ConfigTextHandler.SaveConfig() == 0);
        }

        return new GardarexEdition(ui?.GardarexMarker, ui?.GardarexCameFrom, ui?.GardarexTab, edition =>
        {
            // Reads the current settings at save time rather than the ones captured at startup.
            var current = ConfigTextHandler.Config;
            if (current is null)
            {
                return;
            }

            // Only the history and the saved tab are written; the marker was stored at adoption
            // and debug ids are never stored.
            current.UiItem.GardarexCameFrom = edition.SignedIn.ToList();
            current.UiItem.GardarexTab = edition.SavedTab;

            ConfigTextHandler.SaveConfig();
        });
    }

    /// <summary>
    /// Deletes the marker file once the settings were saved; on false the file stays for the next start.
    /// </summary>
    public static async Task<bool> RetireMarkerFileAsync(string appDir, Func<Task<bool>> saved)
    {
        var file = Path.Combine(appDir, FileName);
        try
        {
            // The save runs first; on false or on an exception the file stays, so the next start
            // offers it again.
            if (!await saved())
            {
                Logging.SaveLog($"{nameof(GardarexEdition)}: the settings were not saved; {FileName} stays for the next start");
                return false;
            }

            File.Delete(file);
            Logging.SaveLog($"{nameof(GardarexEdition)}: {FileName} moved into the settings and deleted");
            return true;
        }
        catch (Exception exception)
        {
            Logging.SaveLog(nameof(GardarexEdition), exception);
            return false;
        }
    }

    /// <summary>
    /// The first line that is neither blank nor a comment, where it is a valid id; else null.
    /// </summary>
    public static string? Parse(string? text)
    {
        // Splitting on '\n' leaves a trailing '\r' on CRLF lines, which the trims below remove.
        foreach (var line in (text ?? string.Empty).Split('\n'))
        {
            // A BOM, a trailing \r and surrounding blanks are dropped.
            var trimmed = line.Trim().TrimStart('\uFEFF').Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#'))
            {
                continue;
            }

            // Only the first content line counts; if it is invalid, the result is null and later
            // lines are not tried.
            if (!GardarexPartnerTrust.ValidId(trimmed))
            {
                return null;
            }

            return trimmed;
        }

        return null;
    }

    /// <summary>
    /// The marker file's partner id, null where the file is missing, unreadable, over the byte cap, or without an id.
    /// </summary>
    public static string? Read(string appDir)
    {
        try
        {
            var file = Path.Combine(appDir, FileName);
            // The size is checked in bytes before the file is read, and a missing file gives null
            // without an exception.
            return File.Exists(file) && new FileInfo(file).Length <= MaxBytes ? Parse(File.ReadAllText(file)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are turned into null; any other exception reaches the
            // caller.
            return null;
        }
    }
}
