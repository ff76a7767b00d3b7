/*
 * Holds a profile's Aether settings as nullable strings and flags, next to the other
 * ProtocolExtraItem members. Unlike those members, which are init-only, these have set accessors,
 * so they can be assigned on an instance after it is created, such as the copy a with expression
 * returns.
 */
namespace ServiceLib.Models.Entities;

/// <summary>
/// The Aether settings of a profile (EConfigType.Aether); set after a `with` by AetherFmt.
/// </summary>
public partial record ProtocolExtraItem
{
    public string? AetherProtocol { get; set; }
    public string? AetherTransport { get; set; }
    public string? AetherMasqueSni { get; set; }
    public string? AetherScanMode { get; set; }
    public string? AetherObfuscation { get; set; }
    public string? AetherFingerprint { get; set; }
    public string? AetherIpVersion { get; set; }
    public string? AetherWiwOuter { get; set; }
    public string? AetherWiwInner { get; set; }
    /// <summary>
    /// The bool? flags here and on the ECH and bundled-list settings have three states: true,
    /// false, or null when no value was set.
    /// </summary>
    public bool? AetherFragment { get; set; }
    public string? AetherFragmentSize { get; set; }
    public string? AetherFragmentDelay { get; set; }
    public bool? AetherEch { get; set; }
    public string? AetherEchDns { get; set; }
    public string? AetherEchDomain { get; set; }
    public string? AetherDns { get; set; }
    public string? AetherExitLoc { get; set; }
    public string? AetherExitNode { get; set; }
    public string? AetherPsiphon { get; set; }
    public string? AetherPsiphonMode { get; set; }
    public string? AetherPsiphonCdnIps { get; set; }
    public string? AetherPsiphonCdnSni { get; set; }
    public string? AetherPsiphonCdnSets { get; set; }
    public string? AetherPsiphonRegion { get; set; }
    public bool? AetherPsiphonBundledList { get; set; }
    public string? AetherTor { get; set; }
    public string? AetherTorBridges { get; set; }
    public string? AetherTorBridgeLines { get; set; }
    public string? AetherTorRelays { get; set; }
    public string? AetherCommand { get; set; }
}
