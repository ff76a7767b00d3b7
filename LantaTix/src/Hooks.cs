using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Entities;

namespace LantaTix;

public static class Hooks
{
    public static void RegisterToServiceLib()
    {
        RenveTraHookRegistry.ResolveCustomScheme = TryResolveCustomScheme;
        RenveTraHookRegistry.AugmentSingboxConfig = AugmentSingboxConfig;
    }

    public static ProfileItem? TryResolveCustomScheme(string str, out string msg)
    {
        msg = string.Empty;
        if (string.IsNullOrEmpty(str))
            return null;
        if (str.StartsWith("shadow-tls://", StringComparison.Ordinal))
            return ShadowTlsFmt.Resolve(str, out msg);
        if (str.StartsWith("ss-v2ray://", StringComparison.Ordinal))
            return SsV2rayPluginFmt.Resolve(str, out msg);
        return null;
    }

    public static void AugmentSingboxConfig(ProfileItem item, Outbound4Sbox outbound, SingboxConfig config)
    {
        if (item == null || outbound == null || config == null || config.outbounds == null)
            return;
        if (item.ConfigType != EConfigType.Shadowsocks)
            return;
        var fp = PluginParamsStore.Fingerprint(item.Address, item.Port, item.Remarks);
        var p = PluginParamsStore.Get(fp);
        if (p == null)
            return;

        // Shadow-TLS takes precedence: if both parameter sets exist, only the Shadow-TLS one is
        // applied.
        if (p.ShadowTls != null)
        {
            AugmentShadowTls(item, outbound, config, p.ShadowTls);
            return;
        }
        if (p.SsV2ray != null)
        {
            AugmentSsV2rayPlugin(outbound, p.SsV2ray);
            return;
        }
    }

    /// <summary>
    /// Adds a shadowtls outbound to the same server and port, then points the Shadowsocks
    /// outbound's detour at it so that its traffic runs through that tunnel; the plugin fields are
    /// cleared so that no plugin is set on the Shadowsocks outbound.
    /// </summary>
    private static void AugmentShadowTls(
        ProfileItem item,
        Outbound4Sbox outbound,
        SingboxConfig config,
        ShadowTlsParams p)
    {
        // An outbound tagged "proxy" gives "proxy-shadowtls"; an untagged one gives
        // "renvetra-ss-shadowtls".
        var tlsTag = (string.IsNullOrEmpty(outbound.tag) ? "renvetra-ss" : outbound.tag) + "-shadowtls";
        // Falls back to 3 when the version is missing, not a number, zero or negative: "2" gives
        // 2, while "abc" or "0" give 3.
        int version = 3;
        if (!int.TryParse(p.Version, out version) || version <= 0)
            version = 3;

        var tlsOut = new Outbound4Sbox
        {
            type = "shadowtls",
            tag = tlsTag,
            server = item.Address,
            server_port = item.Port,
            version = version,
            password = p.Password,
            tls = new Tls4Sbox
            {
                enabled = true,
                server_name = p.Host,
            },
        };

        outbound.detour = tlsTag;
        outbound.plugin = null;
        outbound.plugin_opts = null;
        config.outbounds.Add(tlsOut);
    }

    /// <summary>
    /// The mode is always websocket; for tls set, host "a.com" and path "/ws" the options are
    /// "mode=websocket;tls;host=a.com;path=/ws".
    /// </summary>
    private static void AugmentSsV2rayPlugin(Outbound4Sbox outbound, SsV2rayPluginParams p)
    {
        outbound.plugin = "v2ray-plugin";
        var optBits = new List<string> { "mode=websocket" };
        if (p.Tls) optBits.Add("tls");
        if (!string.IsNullOrEmpty(p.Host)) optBits.Add("host=" + p.Host);
        if (!string.IsNullOrEmpty(p.Path)) optBits.Add("path=" + p.Path);
        outbound.plugin_opts = string.Join(";", optBits);
    }

}
