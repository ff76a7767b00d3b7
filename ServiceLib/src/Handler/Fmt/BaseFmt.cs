using System.Collections.Specialized;

namespace ServiceLib.Handler.Fmt;

/// <summary>
/// Shared pieces of the share-link formats.
/// </summary>
public partial class BaseFmt
{
    /// <summary>
    /// scheme://userInfo@address:port?query#remark; the remark comes already prefixed with "#".
    /// </summary>
    protected static string ToUri(EConfigType eConfigType, string address, int port, string userInfo, Dictionary<string, string>? dicQuery, string remark)
    {
        var query = dicQuery is { Count: > 0 } ? "?" + string.Join("&", dicQuery.Select(t => $"{t.Key}={t.Value}")) : string.Empty;
        var host = address.Contains(':') && !address.StartsWith('[') ? $"[{address}]" : address;
        var user = userInfo.IsNullOrEmpty() ? string.Empty : $"{Utils.UrlEncode(userInfo)}@";
        return $"{Global.ProtocolShares[eConfigType]}{user}{host}:{port}{query}{remark}";
    }

    /// <summary>
    /// JSON text compacted for a link; null when the text is not JSON.
    /// </summary>
    protected static string? ToShareJson(string? json)
        => JsonUtils.ParseJson(json)?.ToJsonString();

    /// <summary>
    /// The "#remark" tail of a link, empty when the profile has no remarks.
    /// </summary>
    protected static string Remark(ProfileItem item)
        => item.Remarks.IsNullOrEmpty() ? string.Empty : $"#{Utils.UrlEncode(item.Remarks)}";

    /// <summary>
    /// A profile of the type with address, port and remarks taken from the link; null when the
    /// link does not parse or names no port.
    /// </summary>
    protected static ProfileItem? FromUri(string str, EConfigType type, out Uri uri, out NameValueCollection query)
    {
        uri = Utils.TryUri(str)!;
        query = Utils.ParseQueryString(uri?.Query ?? string.Empty);
        if (uri is null || uri.Port <= 0)
        {
            return null;
        }
        return new ProfileItem
        {
            ConfigType = type,
            Address = uri.IdnHost.Trim('[', ']'),
            Port = uri.Port,
            Remarks = uri.GetComponents(UriComponents.Fragment, UriFormat.Unescaped),
        };
    }

    /// <summary>
    /// The user info of a link, unescaped.
    /// </summary>
    protected static string UserInfo(Uri uri) => Utils.UrlDecode(uri.UserInfo);

    protected static void AddQuery(Dictionary<string, string> query, string key, string? value)
    {
        if (value.IsNotEmpty())
        {
            query[key] = Utils.UrlEncode(value);
        }
    }

    /// <summary>
    /// The TLS and transport fields as link parameters (the form vless and trojan links share).
    /// </summary>
    protected static Dictionary<string, string> GetStdTransport(ProfileItem item, string defSecurity)
    {
        var query = new Dictionary<string, string>();
        var extra = item.GetTransportExtra();
        var network = item.GetNetwork();
        query["security"] = item.StreamSecurity.NullIfEmpty() ?? defSecurity;
        AddQuery(query, "sni", item.Sni);
        AddQuery(query, "fp", item.Fingerprint);
        AddQuery(query, "alpn", item.Alpn);
        AddQuery(query, "pbk", item.PublicKey);
        AddQuery(query, "sid", item.ShortId);
        AddQuery(query, "spx", item.SpiderX);
        if (item.GetAllowInsecure())
        {
            query["allowInsecure"] = "1";
        }
        query["type"] = network == nameof(ETransport.raw) ? "tcp" : network;
        AddQuery(query, "headerType", extra.RawHeaderType);
        AddQuery(query, "host", extra.Host ?? item.RequestHost);
        AddQuery(query, network == nameof(ETransport.grpc) ? "serviceName" : "path", network == nameof(ETransport.grpc) ? extra.GrpcServiceName ?? item.Path : extra.Path ?? item.Path);
        AddQuery(query, "authority", extra.GrpcAuthority);
        AddQuery(query, "mode", extra.XhttpMode);
        AddQuery(query, "seed", extra.KcpSeed);
        return query;
    }

    /// <summary>
    /// Reads the TLS and transport parameters of a link into the profile.
    /// </summary>
    protected static void ResolveStdTransport(NameValueCollection query, ProfileItem item, string defSecurity = "")
    {
        var security = query["security"] ?? defSecurity;
        item.StreamSecurity = security == "none" ? string.Empty : security;
        item.Sni = query["sni"] ?? query["peer"] ?? string.Empty;
        item.Fingerprint = query["fp"] ?? string.Empty;
        item.Alpn = query["alpn"] ?? string.Empty;
        item.PublicKey = query["pbk"] ?? string.Empty;
        item.ShortId = query["sid"] ?? string.Empty;
        item.SpiderX = query["spx"] ?? string.Empty;
        item.AllowInsecure = (query["allowInsecure"] ?? query["insecure"]) is "1" or "true" ? "true" : "false";
        var network = query["type"].NullIfEmpty() ?? "tcp";
        item.Network = network == "tcp" ? nameof(ETransport.raw) : network;
        item.RequestHost = query["host"] ?? string.Empty;
        item.Path = query["serviceName"] ?? query["path"] ?? string.Empty;
        item.SetTransportExtra(new TransportExtraItem
        {
            Host = query["host"].NullIfEmpty(),
            Path = query["path"].NullIfEmpty(),
            GrpcServiceName = query["serviceName"].NullIfEmpty(),
            GrpcAuthority = query["authority"].NullIfEmpty(),
            RawHeaderType = query["headerType"].NullIfEmpty(),
            XhttpMode = query["mode"].NullIfEmpty(),
            KcpSeed = query["seed"].NullIfEmpty(),
        });
    }

    /// <summary>
    /// Done when the profile is complete enough to store; the message is cleared then.
    /// </summary>
    protected static ProfileItem? Valid(ProfileItem? item, out string msg)
    {
        var ok = item?.IsValid() == true;
        msg = ok ? string.Empty : ResUI.ConfigurationFormatIncorrect;
        return ok ? item : null;
    }
}
