namespace ServiceLib;

/// <summary>
/// The pure half of decisions that are otherwise tied to the machine, so a fixture can exercise them.
/// </summary>
public static class GardarexTun
{
    /// <summary>
    /// Whether this machine uses IPv6: either the setting asks for it or the machine has a global
    /// IPv6 address.
    /// </summary>
    public static bool UsesIPv6(ServiceLib.Models.Configs.Config config, bool hasGlobalIPv6Address)
        => config.TunModeItem.EnableIPv6Address || hasGlobalIPv6Address;
}
