/*
 * Decides whether a profile node can run on the velocore backend and, when it can't, which other
 * core should run it. IsAvailable checks the platform, the process architecture and that the
 * velocore executable is present. Supports runs an ordered chain of rules, and the first rule that
 * fails writes the reason. Mode and MasqueTransport supply the defaults that the MASQUE rule
 * tests. Fallback picks the replacement core, and HasSubscriptionChain looks up the node's
 * subscription to see whether it links a previous or next profile.
 */
using System.Runtime.InteropServices;

namespace ServiceLib.Services;

/// <summary>Capability bridge between the ralraRia model and the optional Velo backend.</summary>
public static class VeloCoreSupport
{
    /// <summary>
    /// True only on Windows, in an x64 process, with the velocore executable present under its bin
    /// folder.
    /// </summary>
    public static bool IsAvailable => Utils.IsWindows()
                                      && RuntimeInformation.ProcessArchitecture == Architecture.X64
                                      && File.Exists(Utils.GetBinPath(Utils.GetExeName("velocore"), "velocore"));

    /// <summary>
    /// A node with no stored MASQUE mode is treated as "ip".
    /// </summary>
    public static string Mode(ProfileItem node) => node.GetProtocolExtra().MasqueMode ?? "ip";

    /// <summary>
    /// A non-empty Alpn always wins; otherwise "flow" gets "h3" and every other mode gets "h2". For
    /// example, an empty Alpn with mode "flow" gives "h3".
    /// </summary>
    public static string MasqueTransport(ProfileItem node)
        => node.Alpn.IsNullOrEmpty() ? Mode(node) == "flow" ? "h3" : "h2" : node.Alpn;

    /// <summary>Returns false when the original core should be used for correctness.</summary>
    public static bool Supports(ProfileItem node, out string reason)
    {
        reason = "";
        // Proxy chains are accepted without inspecting their members.
        if (node.ConfigType == EConfigType.ProxyChain)
        {
            return true;
        }
        if (node.ConfigType == EConfigType.PolicyGroup)
        {
            // A null MultipleLoad counts as supported; any value outside this list is rejected.
            if (node.GetProtocolExtra().MultipleLoad is null or EMultipleLoad.LeastPing or EMultipleLoad.Fallback
                or EMultipleLoad.RoundRobin or EMultipleLoad.Manual or EMultipleLoad.ConsistentHash)
            {
                return true;
            }
            reason = "Velo has no equivalent random/least-load policy; retain the original core.";
            return false;
        }

        var extra = node.GetProtocolExtra();
        var transport = node.GetTransportExtra();
        var network = node.GetNetwork();
        var supportedProtocol = node.ConfigType switch
        {
            EConfigType.Shadowsocks or EConfigType.SOCKS or EConfigType.VLESS or EConfigType.Trojan
                or EConfigType.Hysteria2 or EConfigType.Anytls or EConfigType.Masque or EConfigType.Mieru => true,
            _ => false,
        };
        // The rules form one else-if chain, so only the first failing rule sets the reason and the
        // later rules are skipped.
        if (!supportedProtocol)
        {
            reason = "Protocol is not implemented by velocore.";
        }
        else if (!node.Cert.IsNullOrEmpty() || !node.CertSha.IsNullOrEmpty()
                                            || !node.VerifyPeerCertByName.IsNullOrEmpty()
                                            || !node.Finalmask.IsNullOrEmpty())
        {
            reason = node.ConfigType == EConfigType.Mieru
                ? "Velo 的 Mieru 节点暂不支持自定义证书／证书固定／finalmask；不会改用官方客户端。"
                : "Custom certificate / pinning / finalmask requires the original core.";
        }
        else if (node.MuxEnabled == true && node.ConfigType is EConfigType.Shadowsocks or EConfigType.VLESS or EConfigType.Trojan)
        {
            reason = "Configured multiplexing requires the original core.";
        }
        else if (node.StreamSecurity == "reality" && node.ConfigType != EConfigType.VLESS)
        {
            reason = "REALITY is supported only for VLESS in velocore.";
        }
        else if (node.EchConfigList is "true" or "dns")
        {
            reason = "ECH DNS discovery is not implemented by velocore.";
        }
        else if (node.ConfigType == EConfigType.VLESS
                 && (!extra.VlessEncryption.IsNullOrEmpty() && extra.VlessEncryption != "none"
                     || (network != "raw" && network != "tcp" && network != "ws" && network != "xhttp")
                     || !transport.RawHeaderType.IsNullOrEmpty() && transport.RawHeaderType != "none"
                     || !VeloXhttpOptions.Supports(transport.XhttpExtra)))
        {
            reason = "VLESS transport, encryption or advanced XHTTP options require the original core.";
        }
        else if (node.ConfigType == EConfigType.Trojan && network is not ("raw" or "tcp" or "ws"))
        {
            reason = "Trojan transport is not implemented by velocore.";
        }
        else if (node.ConfigType == EConfigType.Shadowsocks
                 && ((network is not ("raw" or "tcp" or "ws") || extra.Uot == true)
                     || extra.SsMethod is not ("aes-128-gcm" or "aes-192-gcm" or "aes-256-gcm"
                         or "chacha20-ietf-poly1305" or "xchacha20-ietf-poly1305"
                         or "2022-blake3-aes-128-gcm" or "2022-blake3-aes-256-gcm"
                         or "2022-blake3-chacha20-poly1305")))
        {
            reason = "Shadowsocks cipher or transport requires the original core.";
        }
        else if (node.ConfigType == EConfigType.Mieru && (extra.MieruTransport ?? "TCP") != "TCP")
        {
            reason = "当前 Velo 尚未实现 Mieru 的 UDP 服务器传输；不会改用官方客户端，也不会自动改成 TCP。TCP 传输可承载 TCP 和 UDP 流量。";
        }
        else if (node.ConfigType == EConfigType.Masque
                 && (Mode(node) is not ("ip" or "flow") || MasqueTransport(node) is not ("h2" or "h3")
                     || (Mode(node) == "flow" && MasqueTransport(node) != "h3")))
        {
            reason = "MASQUE flow requires h3; ip supports h2 or h3.";
        }
        else if (new[]
                 {
                     node.Address, node.Username, node.Password, node.Sni, node.PublicKey,
                     node.ShortId, node.Alpn, node.Fingerprint, node.EchConfigList, transport.Path,
                     transport.Host, extra.Ports, extra.MasquePath, extra.MieruTrafficPattern,
                     extra.SalamanderPass,
                 }.Any(static v => v is not null && v.IndexOfAny(['"', '\r', '\n', '\0']) >= 0))
        {
            reason = "Node contains characters not representable by Velo's configuration syntax.";
        }
        // Success is signalled only by the reason still being empty.
        return reason.Length == 0;
    }

    /// <summary>
    /// Mieru always maps to velocore and MASQUE always to Xray. Otherwise the node keeps its own
    /// core when that core supports its type (group types always count). If not, Xray is used when
    /// it supports the type, and sing_box in every remaining case.
    /// </summary>
    public static ECoreType Fallback(ProfileItem node)
    {
        if (node.ConfigType == EConfigType.Mieru) return ECoreType.velocore;
        if (node.ConfigType == EConfigType.Masque) return ECoreType.Xray;
        if (node.CoreType == ECoreType.Xray
            && (node.ConfigType.IsGroupType() || Global.XraySupportConfigType.Contains(node.ConfigType)))
        {
            return ECoreType.Xray;
        }

        if (node.CoreType == ECoreType.sing_box
            && (node.ConfigType.IsGroupType() || Global.SingboxSupportConfigType.Contains(node.ConfigType)))
        {
            return ECoreType.sing_box;
        }

        return Global.XraySupportConfigType.Contains(node.ConfigType)
            ? ECoreType.Xray
            : ECoreType.sing_box;
    }

    public static async Task<bool> HasSubscriptionChain(ProfileItem node)
    {
        // A node without a subscription id, or whose subscription isn't found, reports no chain.
        if (node.Subid.IsNullOrEmpty()) return false;
        var sub = await AppManager.Instance.GetSubItem(node.Subid);
        return sub is not null && (!sub.PrevProfile.IsNullOrEmpty() || !sub.NextProfile.IsNullOrEmpty());
    }
}
