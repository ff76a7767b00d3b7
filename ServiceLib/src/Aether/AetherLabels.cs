/*
 * Supplies the caption lists for the connection and keys dropdowns. Protocol captions come from
 * one mapping, and the other option lists are fixed English or resource strings in a set order.
 * Each list property is expression-bodied, so every read builds a fresh list.
 */
using System.Linq;
using ServiceLib.Resx;

namespace ServiceLib.Aether;

/// <summary>The captions the connection and keys forms put on their dropdowns: fixed English for the protocol
/// names and option ids, the translated resources for the rest.</summary>
public static class AetherLabels
{
    /// <summary>The protocol's caption.</summary>
    public static string ProtocolLabel(AetherProtocol protocol) =>
        protocol == AetherProtocol.Masque ? "MASQUE"
        : protocol == AetherProtocol.WireGuard ? "WireGuard"
        : protocol == AetherProtocol.Gool ? "WARP-in-WARP"
        : protocol == AetherProtocol.Mim ? "MASQUE-in-MASQUE"
        : "WireGuard over MASQUE";

    /// <summary>
    /// The order follows `AetherProtocol.All`, with each entry captioned by `ProtocolLabel`. Any
    /// protocol outside the four named cases is captioned "WireGuard over MASQUE".
    /// </summary>
    public static IReadOnlyList<string> Protocols => AetherProtocol.All.Select(ProtocolLabel).ToList();

    /// <summary>
    /// The fixed English lists are rebuilt on each read and hold the same values every time.
    /// </summary>
    public static IReadOnlyList<string> Transports => ["HTTP/3", "HTTP/2"];

    public static IReadOnlyList<string> Fingerprints => ["Chrome", "Chrome 120", "Firefox", "Semi-Python", "Go"];

    public static IReadOnlyList<string> IpVersions => ["IPv4", "IPv6", "IPv4 + IPv6"];

    /// <summary>
    /// The resource strings are read each time the property is accessed, so the captions are
    /// whatever the resources return at that moment.
    /// </summary>
    public static IReadOnlyList<string> ScanModes =>
    [
        ResUI.TbAetherScanTurbo, ResUI.TbAetherScanBalanced, ResUI.TbAetherScanThorough,
        ResUI.TbAetherScanVerified, ResUI.TbAetherScanIronclad
    ];

    public static IReadOnlyList<string> Obfuscations =>
    [
        ResUI.TbAetherNoizeAuto, ResUI.TbAetherNoizeOff, ResUI.TbAetherNoizeLight, ResUI.TbAetherNoizeFirewall,
        ResUI.TbAetherNoizeBalanced, ResUI.TbAetherNoizeGfw, ResUI.TbAetherNoizeAggressive
    ];

    public static IReadOnlyList<string> Psiphons =>
    [
        ResUI.TbAetherPsiphonOff, ResUI.TbAetherPsiphonChain, ResUI.TbAetherPsiphonReverse, ResUI.TbAetherPsiphonOnly
    ];

    public static IReadOnlyList<string> PsiphonModes =>
    [
        ResUI.TbAetherPsiphonModeAuto, ResUI.TbAetherPsiphonModeCdn, ResUI.TbAetherPsiphonModeDirect
    ];

    /// <summary>
    /// The order of these nine sets is fixed as written here. Code that maps a dropdown position
    /// back to an option has to keep to this order.
    /// </summary>
    public static IReadOnlyList<string> PsiphonCdnSets =>
    [
        ResUI.TbAetherCdnSetCloudflare, ResUI.TbAetherCdnSetFastly, ResUI.TbAetherCdnSetCloudfront,
        ResUI.TbAetherCdnSetAkamai, ResUI.TbAetherCdnSetBunny, ResUI.TbAetherCdnSetVercel,
        ResUI.TbAetherCdnSetGithub, ResUI.TbAetherCdnSetCurated, ResUI.TbAetherCdnSetLegacy
    ];

    public static IReadOnlyList<string> Tors =>
    [ResUI.TbAetherTorOff, ResUI.TbAetherTorChain, ResUI.TbAetherTorReverse, ResUI.TbAetherTorOnly];

    public static IReadOnlyList<string> TorBridges =>
    [ResUI.TbAetherTorBridgesAuto, ResUI.TbAetherTorBridgesFirst, ResUI.TbAetherTorBridgesNever, ResUI.TbAetherTorBridgesOwn];

    /// <summary>
    /// Like the other resource lists, it is rebuilt on every access rather than cached.
    /// </summary>
    public static IReadOnlyList<string> TorRelays =>
    [ResUI.TbAetherTorRelaysAuto, ResUI.TbAetherTorRelaysOnly, ResUI.TbAetherTorRelaysOff];
}
