using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LantaTix;

/// <summary>
/// Persisted plugin-specific parameters for non-xray profile types (shadow-tls, ss-v2ray).
/// ralraRia renders ProfileItem natively but has no column for plugin params like shadow-tls host/password.
/// We stash them here keyed by a stable fingerprint so they can be looked up at config-build time.
/// </summary>
public class ShadowTlsParams
{
    public string Host { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}

public class SsV2rayPluginParams
{
    public string Host { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public bool Tls { get; set; }  // default false
}

public class PluginParams
{
    public ShadowTlsParams? ShadowTls { get; set; }
    public SsV2rayPluginParams? SsV2ray { get; set; }
}

public static class PluginParamsStore
{
    private static readonly object _lock = new();
    /// <summary>
    /// Loaded once per process, so later edits to the file on disk are not seen.
    /// </summary>
    private static Dictionary<string, PluginParams>? _cache;
    private const string StoreFileName = "renvetra_plugin_params.json";

    private static string StorePath
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            RenveTraConfig.AppDataSubdir,
            StoreFileName);

    /// <summary>
    /// "a.com", 443, "x" hashes "a.com:443:x" to 32 uppercase hex characters. The hash is only a
    /// lookup key.
    /// </summary>
    public static string Fingerprint(string? address, int port, string? remarks)
    {
        var input = $"{address ?? string.Empty}:{port}:{remarks ?? string.Empty}";
        using var md5 = MD5.Create();
        return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(input)));
    }

    public static void Save(string fingerprint, PluginParams p)
    {
        lock (_lock)
        {
            EnsureLoadedLocked();
            // Every save overwrites the key and rewrites the whole file.
            _cache![fingerprint] = p;
            PersistLocked();
        }
    }

    public static PluginParams? Get(string fingerprint)
    {
        lock (_lock)
        {
            try { EnsureLoadedLocked(); } catch { return null; }
            // Returns the cached instance itself, so changing it alters the cache without
            // persisting.
            return _cache!.TryGetValue(fingerprint, out var p) ? p : null;
        }
    }

    private static void EnsureLoadedLocked()
    {
        if (_cache != null) return;
        // Set before any file read, so a parse failure leaves an empty store for the rest
        // of the process; a read failure resets it so the next call tries again.
        _cache = new Dictionary<string, PluginParams>();
        if (!File.Exists(StorePath)) return;
        string json;
        try { json = File.ReadAllText(StorePath); } catch { _cache = null; throw; }

        // Try new format first: Dictionary<string, PluginParams>
        try
        {
            var loaded = JsonSerializer.Deserialize<Dictionary<string, PluginParams>>(json);
            if (loaded != null)
            {
                // Sanity-check: if at least one value actually deserialized as PluginParams
                // with a non-null ShadowTls/SsV2ray branch, treat it as new format.
                bool looksNew = false;
                foreach (var v in loaded.Values)
                    if (v?.ShadowTls != null || v?.SsV2ray != null) { looksNew = true; break; }
                // Legacy entries deserialize as PluginParams with both branches null, because
                // unknown properties are ignored. So looksNew is false for them, and an empty map
                // counts as the new format.
                if (looksNew || loaded.Count == 0)
                {
                    _cache = loaded;
                    return;
                }
            }
        }
        catch { /* fall through to legacy */ }

        // Fall back to legacy format: Dictionary<string, ShadowTlsParams>
        try
        {
            // A new-format file whose entries all have null branches also ends up here, and each
            // entry becomes an empty ShadowTlsParams.
            var legacy = JsonSerializer.Deserialize<Dictionary<string, ShadowTlsParams>>(json);
            if (legacy != null)
            {
                foreach (var kv in legacy)
                    _cache[kv.Key] = new PluginParams { ShadowTls = kv.Value };
                // This rewrites the file in the new format, so the legacy path runs only once.
                PersistLocked(); // migrate to new format on first load
            }
        }
        catch { /* leave empty */ }
    }

    private static void PersistLocked()
    {
        // A failed write reaches the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
        // Atomic write: temp + move
        var tmp = StorePath + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, StorePath, overwrite: true);
    }
}
