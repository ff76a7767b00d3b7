/*
 * A serializable bag of Aether settings with public getters and setters and no logic. Every string
 * starts null and both flags start false until a caller assigns them.
 */
namespace ServiceLib.Models.Configs;

/// <summary>
/// The Aether settings saved with the config.
/// </summary>
[Serializable]
public class AetherItem
{
    public string? PsiphonRegions { get; set; }

    public string? KeysKind { get; set; }

    public string? KeysApiAddress { get; set; }

    public string? KeysApiSni { get; set; }

    public string? KeysApiHost { get; set; }

    /// <summary>
    /// Nothing here ties this flag to the size and delay strings below. Each is stored on its own.
    /// </summary>
    public bool KeysFragment { get; set; }

    public string? KeysFragmentSize { get; set; }

    public string? KeysFragmentDelay { get; set; }

    public bool KeysEch { get; set; }

    public string? KeysEchDns { get; set; }

    public string? KeysEchDomain { get; set; }

    public string? KeysFingerprint { get; set; }

    public string? KeysExitNode { get; set; }

    public string? KeysFinalMask { get; set; }

    public string? KeysDialMode { get; set; }

    public string? KeysCommand { get; set; }
}
