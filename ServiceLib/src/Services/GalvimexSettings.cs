/*
 * The Galvimex screen's own preferences (traffic mode, kill switch, protocol, theme, trial and update
 * bookkeeping), kept as a small JSON map in the config folder beside the main config. Reads come
 * from memory after the first load; every write saves the whole map at once.
 */
using System.Text.Json;

namespace ServiceLib.Services;

public static class GalvimexSettings
{
    private static readonly object _lock = new();
    private static Dictionary<string, JsonElement>? _map;

    private static string FilePath => Utils.GetConfigPath("galvimex-settings.json");

    private static Dictionary<string, JsonElement> Map()
    {
        if (_map != null)
        {
            return _map;
        }
        try
        {
            _map = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GalvimexSettings: unreadable settings file, using defaults (" + ex.GetType().Name + ")");
            _map = new();
        }
        return _map;
    }

    private static T Get<T>(string key, T fallback)
    {
        lock (_lock)
        {
            try
            {
                return Map().TryGetValue(key, out var v) && v.Deserialize<T>() is { } t ? t : fallback;
            }
            catch (JsonException)
            {
                return fallback;
            }
        }
    }

    private static void Set<T>(string key, T value)
    {
        lock (_lock)
        {
            var map = Map();
            map[key] = JsonSerializer.SerializeToElement(value);
            try
            {
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(map));
                File.Move(tmp, FilePath, true);
            }
            catch (Exception ex)
            {
                Logging.SaveLog("GalvimexSettings: save failed (" + ex.GetType().Name + ")");
            }
        }
    }

    public static bool AllTraffic { get => Get(nameof(AllTraffic), false); set => Set(nameof(AllTraffic), value); }
    public static bool KillSwitch { get => Get(nameof(KillSwitch), false); set => Set(nameof(KillSwitch), value); }
    public static bool AutoUpdate { get => Get(nameof(AutoUpdate), true); set => Set(nameof(AutoUpdate), value); }
    public static bool ConnectAfterElevation { get => Get(nameof(ConnectAfterElevation), false); set => Set(nameof(ConnectAfterElevation), value); }

    /// <summary>"auto", "tcp" or "udp".</summary>
    public static string Protocol { get => Get(nameof(Protocol), "auto"); set => Set(nameof(Protocol), value ?? "auto"); }

    /// <summary>"system", "light" or "dark".</summary>
    public static string Theme { get => Get(nameof(Theme), "system"); set => Set(nameof(Theme), value ?? "system"); }

    public static string TrialCode { get => Get(nameof(TrialCode), string.Empty); set => Set(nameof(TrialCode), value ?? string.Empty); }

    /// <summary>"days|unix-expiry" of the issued trial, shown only.</summary>
    public static string TrialInfo { get => Get(nameof(TrialInfo), string.Empty); set => Set(nameof(TrialInfo), value ?? string.Empty); }

    public static string InstallIdRaw { get => Get(nameof(InstallIdRaw), string.Empty); set => Set(nameof(InstallIdRaw), value ?? string.Empty); }

    /// <summary>"version|unix" of the last "later" on an update.</summary>
    public static string UpdateSnooze { get => Get(nameof(UpdateSnooze), string.Empty); set => Set(nameof(UpdateSnooze), value ?? string.Empty); }

    /// <summary>Saved location choice ("" = automatic).</summary>
    public static string Location { get => Get(nameof(Location), string.Empty); set => Set(nameof(Location), value ?? string.Empty); }

    /// <summary>Address of the signed update manifest ("" = the built-in feed).</summary>
    public static string UpdateFeed { get => Get(nameof(UpdateFeed), string.Empty); set => Set(nameof(UpdateFeed), value ?? string.Empty); }
}
