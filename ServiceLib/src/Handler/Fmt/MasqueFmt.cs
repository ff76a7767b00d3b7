using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services;

namespace ServiceLib.Handler.Fmt;

public class MasqueFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg)
    {
        // The error message is set first and cleared only on the success path, so every early null
        // return reports a format error.
        msg = ResUI.ConfigurationFormatIncorrect;
        var uri = Utils.TryUri(str);
        if (uri is null || !uri.Scheme.Equals("masque", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var query = Utils.ParseQueryString(uri.Query);
        // ALPN comes from the network parameter when it is non-empty; otherwise mode=flow picks h3
        // and anything else picks h2, so ?mode=ip gives h2. The password is the unescaped
        // user-info part, and IPv6 brackets are stripped from the host.
        var item = new ProfileItem
        {
            ConfigType = EConfigType.Masque,
            CoreType = null,
            Address = uri.IdnHost.Trim('[', ']'),
            Port = uri.Port,
            Username = query["user"] ?? string.Empty,
            Password = Uri.UnescapeDataString(uri.UserInfo),
            Remarks = uri.GetComponents(UriComponents.Fragment, UriFormat.Unescaped),
            Sni = query["sni"] ?? string.Empty,
            StreamSecurity = "tls",
            Network = "raw",
            Alpn = query["network"].NullIfEmpty() ?? (query["mode"] == "flow" ? "h3" : "h2"),
            AllowInsecure = query["insecure"] == "1" ? "true" : "false",
            CertSha = query["pcs"] ?? string.Empty,
            EchConfigList = query["ech"] ?? string.Empty,
            MuxEnabled = false
        };
        // UDP stays enabled unless the link says exactly udp=0, and mode defaults to ip.
        item.SetProtocolExtra(new()
        {
            MasqueMode = query["mode"].NullIfEmpty() ?? "ip",
            MasquePath = query["path"].NullIfEmpty(),
            MasqueUdp = query["udp"] != "0",
            Ports = query["ports"].NullIfEmpty()
        });
        // A link such as network=http/1.1 parses but is rejected here, because only h2 and h3 are
        // accepted.
        if (!item.IsValid() || VeloCoreSupport.Mode(item) is not ("ip" or "flow")
            || item.Alpn is not ("h2" or "h3"))
        {
            return null;
        }
        msg = string.Empty;
        return item;
    }

    public static string? ToUri(ProfileItem? item)
    {
        if (item is null) return null;

        Dictionary<string, string> dicQuery = new()
        {
            ["user"] = Utils.UrlEncode(item.Username),
            ["sni"] = Utils.UrlEncode(item.Sni ?? string.Empty),
            ["insecure"] = item.GetAllowInsecure() ? "1" : "0"
        };
        var extra = item.GetProtocolExtra();
        dicQuery["mode"] = extra.MasqueMode ?? "ip";
        dicQuery["network"] = VeloCoreSupport.MasqueTransport(item);
        if (!extra.MasquePath.IsNullOrEmpty()) dicQuery["path"] = Utils.UrlEncode(extra.MasquePath);
        if (!item.CertSha.IsNullOrEmpty()) dicQuery["pcs"] = Utils.UrlEncode(item.CertSha);
        if (!item.EchConfigList.IsNullOrEmpty()) dicQuery["ech"] = Utils.UrlEncode(item.EchConfigList);
        if (!extra.Ports.IsNullOrEmpty()) dicQuery["ports"] = Utils.UrlEncode(extra.Ports);
        // The network value from VeloCoreSupport.MasqueTransport is overwritten with h2 when the
        // item's ALPN is h2.
        if (item.Alpn == "h2") dicQuery["network"] = "h2";
        // udp is written only when disabled, matching Resolve's default of enabled.
        if (extra.MasqueUdp == false) dicQuery["udp"] = "0";

        var remark = item.Remarks.IsNullOrEmpty() ? string.Empty : $"#{Utils.UrlEncode(item.Remarks)}";
        return ToUri(EConfigType.Masque, item.Address, item.Port, item.Password, dicQuery, remark);
    }
}
