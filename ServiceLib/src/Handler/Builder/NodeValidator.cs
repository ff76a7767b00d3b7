/*
 * Checks a profile against a chosen core and collects every problem as a message instead of
 * stopping at the first one. Group profiles pass at once. Other profiles are checked for address
 * and port, for whether the core supports the protocol, for sing-box transports, for a password on
 * the listed protocols, and for a Reality public key. The result is ok only when no message was
 * added.
 */
namespace ServiceLib.Handler.Builder;

/// <summary>
/// Whether a core can run a node as it stands.
/// </summary>
public static partial class NodeValidator
{
    public static ValidatorResult Validate(ProfileItem item, ECoreType coreType)
    {
        var errors = new List<string>();
        // Group types return before any check, so a group with no address or port still counts as
        // runnable.
        if (item.ConfigType.IsGroupType())
        {
            return ValidatorResult.Ok();
        }
        // Custom and Aether skip this check. A port of 0 or 70000 fails, while 1 and 65535 pass. A
        // bad address and a bad port both add the same Address message.
        if (item.ConfigType is not (EConfigType.Custom or EConfigType.Aether) && (item.Address.IsNullOrEmpty() || item.Port is <= 0 or > 65535))
        {
            errors.Add(string.Format(ResUI.MsgInvalidProperty, nameof(item.Address)));
        }
        // Any core type not listed here maps to false.
        var supported = coreType switch
        {
            ECoreType.Xray or ECoreType.v2fly or ECoreType.v2fly_v5 => Global.XraySupportConfigType.Contains(item.ConfigType),
            ECoreType.sing_box => Global.SingboxSupportConfigType.Contains(item.ConfigType),
            ECoreType.mieru => item.ConfigType == EConfigType.Mieru,
            ECoreType.aether => item.ConfigType == EConfigType.Aether,
            ECoreType.velocore => item.ConfigType is not EConfigType.Aether,
            _ => false,
        };
        // Custom, Outbound and SingboxOutbound skip this check, so for them a false support value
        // adds no message.
        if (item.ConfigType is not (EConfigType.Custom or EConfigType.Outbound or EConfigType.SingboxOutbound) && !supported)
        {
            errors.Add(string.Format(ResUI.MsgCoreNotSupportProtocol, coreType, item.ConfigType));
        }
        // The Xray-family cores carry every transport; sing-box's config builder writes only these ("tcp" and raw are none).
        if (coreType == ECoreType.sing_box
            && item.GetNetwork() is not (nameof(ETransport.raw) or "tcp" or nameof(ETransport.ws) or nameof(ETransport.httpupgrade) or nameof(ETransport.grpc)))
        {
            errors.Add(string.Format(ResUI.MsgCoreNotSupportProtocol, coreType, item.GetNetwork()));
        }
        if (item.ConfigType is EConfigType.VMess or EConfigType.VLESS or EConfigType.Trojan or EConfigType.Shadowsocks or EConfigType.Hysteria2 or EConfigType.TUIC
            && item.Password.IsNullOrEmpty())
        {
            errors.Add(string.Format(ResUI.MsgInvalidProperty, nameof(item.Password)));
        }
        if (item.StreamSecurity == Global.StreamSecurityReality && item.PublicKey.IsNullOrEmpty())
        {
            errors.Add(string.Format(ResUI.MsgInvalidProperty, nameof(item.PublicKey)));
        }
        return new ValidatorResult(errors.Count == 0, errors);
    }
}
