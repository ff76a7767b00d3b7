/*
 * Converts between profiles and share links by dispatching on the profile's type or the link's
 * scheme to one format class each. GetShareUri switches on ConfigType. ResolveConfig trims the
 * text, offers it first to a plug-in hook when one is registered, and otherwise dispatches on the
 * lower-cased scheme. Both log any exception under one tag and return null, so callers check for
 * null instead of catching.
 */
namespace ServiceLib.Handler.Fmt;

/// <summary>
/// Share links to profiles and back, by scheme.
/// </summary>
public static partial class FmtHandler
{
    private static readonly string _tag = "FmtHandler";

    /// <summary>
    /// The share link of a profile; null for types that have none.
    /// </summary>
    public static string? GetShareUri(ProfileItem item)
    {
        try
        {
            // Types without an arm give null quietly, with nothing logged.
            return item.ConfigType switch
            {
                EConfigType.VMess => VmessFmt.ToUri(item),
                EConfigType.VLESS => VLESSFmt.ToUri(item),
                EConfigType.Shadowsocks => ShadowsocksFmt.ToUri(item),
                EConfigType.SOCKS => SocksFmt.ToUri(item),
                EConfigType.HTTP => HttpFmt.ToUri(item),
                EConfigType.Trojan => TrojanFmt.ToUri(item),
                EConfigType.Hysteria2 => Hysteria2Fmt.ToUri(item),
                EConfigType.TUIC => TuicFmt.ToUri(item),
                EConfigType.WireGuard => WireguardFmt.ToUri(item),
                EConfigType.Anytls => AnytlsFmt.ToUri(item),
                EConfigType.Naive => NaiveFmt.ToUri(item),
                EConfigType.Mieru => MieruFmt.ToUri(item),
                EConfigType.Aether => AetherFmt.ToUri(item),
                EConfigType.Masque => MasqueFmt.ToUri(item),
                _ => null,
            };
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return null;
        }
    }

    /// <summary>
    /// Parses one share link. A custom scheme registered by a plug-in is tried first: its
    /// profile wins, its message reports a malformed link of its own scheme.
    /// </summary>
    public static ProfileItem? ResolveConfig(string config, out string msg)
    {
        // Set first so that empty input, or a scheme no arm matches, returns null with the format
        // error still in msg.
        msg = ResUI.ConfigurationFormatIncorrect;
        try
        {
            var str = config.TrimEx();
            if (str.IsNullOrEmpty())
            {
                return null;
            }
            if (RenveTraHookRegistry.ResolveCustomScheme is { } hook)
            {
                var custom = hook(str, out var hookMsg);
                // The hook passes by giving null and an empty message. A non-empty message with a
                // null profile ends the parse there, so the built-in formats never see that link.
                if (custom is not null || hookMsg.IsNotEmpty())
                {
                    msg = hookMsg;
                    return custom;
                }
            }
            var scheme = str.Split("://", 2)[0].ToLowerInvariant() + "://";
            return scheme switch
            {
                "vmess://" => VmessFmt.Resolve(str, out msg),
                "vless://" => VLESSFmt.Resolve(str, out msg),
                "ss://" => ShadowsocksFmt.Resolve(str, out msg),
                "socks://" or "socks5://" => SocksFmt.Resolve(str, out msg),
                "http://" => HttpFmt.Resolve(str, out msg),
                "trojan://" => TrojanFmt.Resolve(str, out msg),
                "hysteria2://" or "hy2://" => Hysteria2Fmt.Resolve(str, out msg),
                "tuic://" => TuicFmt.Resolve(str, out msg),
                "wireguard://" => WireguardFmt.Resolve(str, out msg),
                "anytls://" => AnytlsFmt.Resolve(str, out msg),
                "naive+https://" => NaiveFmt.Resolve(str, out msg),
                "mierus://" => MieruFmt.Resolve(str, out msg),
                "aether://" => AetherFmt.Resolve(str, out msg),
                "masque://" => MasqueFmt.Resolve(str, out msg),
                _ => null,
            };
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            // Reset because a format's Resolve may have written msg before it threw.
            msg = ResUI.ConfigurationFormatIncorrect;
            return null;
        }
    }
}
