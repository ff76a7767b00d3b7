/*
 * Holds the JSON reply of an update check, mapping snake_case keys such as has_update and
 * latest_version onto properties through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace ServiceLib.Models;

public class BrametiaAppUpdateManifest
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("has_update")]
    public bool HasUpdate { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [JsonPropertyName("latest_version")]
    public string? LatestVersion { get; set; }

    /// <summary>
    /// Not nullable, so a reply without latest_build reads as 0.
    /// </summary>
    [JsonPropertyName("latest_build")]
    public int LatestBuild { get; set; }

    [JsonPropertyName("min_supported_version")]
    public string? MinSupportedVersion { get; set; }

    [JsonPropertyName("required")]
    public bool Required { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    /// <summary>
    /// Kept as text exactly as received; nothing in this class parses or compares it.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    /// <summary>
    /// Nullable, so a missing size_mb becomes null rather than 0.
    /// </summary>
    [JsonPropertyName("size_mb")]
    public double? SizeMb { get; set; }
}
