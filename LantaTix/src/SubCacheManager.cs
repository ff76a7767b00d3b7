using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaTix;

/// <summary>
/// Caches subscription data for all packages so they survive proxy disconnect.
/// </summary>
public static class SubCacheManager
{
    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        RenveTraConfig.AppDataSubdir, "renvetra_cache.json");

    /// <summary>
    /// Load cached data. Returns null if no cache exists.
    /// </summary>
    public static CachedData? Load()
    {
        // A missing, unreadable or malformed file all return null, so callers cannot tell them
        // apart.
        if (!File.Exists(CachePath))
            return null;
        try
        {
            var json = File.ReadAllText(CachePath);
            return JsonSerializer.Deserialize<CachedData>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Save data to cache. Only saves if data is valid (has at least one package with nodes).
    /// </summary>
    public static bool Save(CachedData data)
    {
        if (!IsValid(data))
            return false;

        // This stamps the caller's object itself, in Unix seconds.
        data.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        // IO exceptions are not caught here and reach the caller.
        File.WriteAllText(CachePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        return true;
    }

    /// <summary>
    /// A cache is valid if it has at least one package with actual subscription node data.
    /// </summary>
    public static bool IsValid(CachedData? data)
    {
        // Null data makes the Count comparison false, so null is invalid. The data must hold at
        // least one package with NodeCount above 0.
        return data?.Packages.Count > 0 && data.Packages.Any(p => p.NodeCount > 0);
    }

    /// <summary>
    /// Whether a cache file exists on disk (without deserializing it). Used by OnClosing
    /// to decide whether to nag the user about exiting without ever importing a subscription.
    /// </summary>
    public static bool HasCache
    {
        get
        {
            // Files of 2 bytes or fewer, such as "{}", count as no cache. Contents are not
            // checked.
            try { return File.Exists(CachePath) && new FileInfo(CachePath).Length > 2; }
            catch { return false; }
        }
    }
}

/// <summary>
/// Cached data model for all subscription packages.
/// </summary>
public class CachedData
{
    [JsonPropertyName("updatedAt")]
    public long UpdatedAt { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("packages")]
    public List<CachedPackage> Packages { get; set; } = new();
}

public class CachedPackage
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("trafficGB")]
    public double TrafficGB { get; set; }

    [JsonPropertyName("usageGB")]
    public double UsageGB { get; set; }

    [JsonPropertyName("nodeCount")]
    public int NodeCount { get; set; }

    [JsonPropertyName("subRalraRia")]
    public string SubRalraRia { get; set; } = "";

    [JsonPropertyName("subClash")]
    public string SubClash { get; set; } = "";
}
