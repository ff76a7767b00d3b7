using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace LantaTix;

/// <summary>
/// Decodes <c>ss-v2ray://...</c> strings into a ralraRia profile shape: the inner Shadowsocks node
/// (method/password from userinfo) with <c>coreType</c> = <see cref="ECoreType.sing_box"/> and the
/// sibling plugin parameters (host/path/tls) stashed in <see cref="PluginParamsStore"/>,
/// keyed by the returned item's fingerprint.
/// </summary>
public static class SsV2rayPluginFmt
{
    public const string ProtocolPrefix = "ss-v2ray://";

    /// <summary>
    /// Decode a <c>ss-v2ray://...</c> string. Returns null on any malformed input (including a
    /// missing userinfo method/password), with <paramref name="msg"/> explaining why as best it can.
    /// </summary>
    public static ProfileItem? Resolve(string str, out string msg)
    {
        msg = string.Empty;

        // A foreign scheme returns null with msg left empty, which tells "not this format" apart
        // from a malformed link.
        if (string.IsNullOrEmpty(str) || !str.StartsWith(ProtocolPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        // The URL has the same shape as an ss:// link; rewrite the scheme so System.Uri can parse it.
        var urlString = "ss://" + str.Substring(ProtocolPrefix.Length);

        Uri url;
        try
        {
            url = new Uri(urlString);
        }
        catch (UriFormatException)
        {
            msg = "ss-v2ray: malformed URL";
            return null;
        }

        var item = new ProfileItem
        {
            ConfigType = EConfigType.Shadowsocks,
            CoreType = ECoreType.sing_box,
            Address = url.IdnHost,
            Port = url.Port,
            Remarks = url.GetComponents(UriComponents.Fragment, UriFormat.Unescaped),
        };

        // userinfo: base64url(method:password) — the inner Shadowsocks config. A missing field
        // (no ':') means the link is incomplete, so reject the node.
        var userInfo = url.GetComponents(UriComponents.UserInfo, UriFormat.UriEscaped);
        string userInfoPlain;
        try
        {
            userInfoPlain = Utils.Base64Decode(userInfo);
        }
        catch
        {
            msg = "ss-v2ray: userinfo not valid base64";
            return null;
        }

        // The split limit of 2 lets the password contain ':'. "aes-128-gcm:a:b" gives method
        // "aes-128-gcm" and password "a:b".
        var split = userInfoPlain.Split([':'], 2);
        if (split.Length != 2)
        {
            msg = "ss-v2ray: userinfo missing method:password";
            return null;
        }

        item.SetProtocolExtra(item.GetProtocolExtra() with { SsMethod = split[0] });
        item.Password = split[1];

        // Final guard against anything that decoded to empty between the checks above.
        if (string.IsNullOrEmpty(item.Address) || item.Port == 0 || string.IsNullOrEmpty(item.GetProtocolExtra().SsMethod) || string.IsNullOrEmpty(item.Password))
        {
            msg = "ss-v2ray: missing required field";
            return null;
        }

        // Plugin parameters stash, keyed by the fingerprint.
        var query = Utils.ParseQueryString(url.Query);
        var sv = new SsV2rayPluginParams
        {
            Host = query["host"] ?? string.Empty,
            Path = query["path"] ?? string.Empty,
            Tls = string.Equals(query["tls"], "true", StringComparison.OrdinalIgnoreCase),
        };
        // The key covers only address, port and remarks. Links differing only in userinfo or query
        // share an entry, and the last one resolved wins.
        var fingerprint = PluginParamsStore.Fingerprint(item.Address, item.Port, item.Remarks);
        // This replaces the whole entry for the fingerprint, so any ShadowTls parameters stored
        // under it are dropped.
        PluginParamsStore.Save(fingerprint, new PluginParams { SsV2ray = sv });

        return item;
    }
}
