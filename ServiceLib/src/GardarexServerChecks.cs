/*
 * Finds the validation error that a chosen transport network adds for a protocol and core. It does
 * this by validating two otherwise identical dummy profiles and comparing their errors.
 */
using ServiceLib.Handler.Builder;

namespace ServiceLib;

public static class GardarexServerChecks
{
    // Core type chosen in the form, falls back to the default core.
    public static ECoreType EffectiveCore(EConfigType configType, string? formCoreType)
        => Enum.TryParse(formCoreType, out ECoreType ct)
            ? ct
            : AppManager.Instance.GetCoreType(null, configType);

    // The first error a network choice introduces (probe switches over only the network field).
    public static string? TransportError(EConfigType configType, string? network, ECoreType core)
    {
        // Raw is the baseline, so choosing it, or leaving the network empty, can add no error.
        if (network.IsNullOrEmpty()
            || network == "raw"
            || configType.IsGroupType()
            || configType is EConfigType.Custom or EConfigType.Outbound)
        {
            return null;
        }

        var chosen = NodeValidator.Validate(Probe(configType, network), core).Errors;
        var raw = NodeValidator.Validate(Probe(configType, "raw"), core).Errors;
        // Errors that also appear with raw come from the probe itself, not the network, so they
        // are removed.
        return chosen.Except(raw).FirstOrDefault();
    }

    private static ProfileItem Probe(EConfigType configType, string network) => new()
    {
        ConfigType = configType,
        Address = "example.com",
        Port = 443,
        Network = network
    };
}
