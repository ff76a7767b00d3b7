namespace ServiceLib.Handler.Fmt;

/// <summary>
/// vmess:// links: base64 of a JSON object (v2 form), or the plain uuid@host:port?query form.
/// </summary>
public class VmessFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg)
    {
        var body = str[Global.ProtocolShares[EConfigType.VMess].Length..].Split('#')[0];
        if (JsonUtils.ParseJson(Utils.Base64Decode(body)) is not JsonObject json)
        {
            var std = FromUri(str, EConfigType.VMess, out var uri, out var query);
            if (std is not null)
            {
                std.Password = UserInfo(uri);
                std.SetProtocolExtra(new ProtocolExtraItem { VmessSecurity = query["encryption"] ?? "auto", AlterId = 0 });
                ResolveStdTransport(query, std);
            }
            return Valid(std, out msg);
        }
        string S(string key) => json[key]?.ToString() ?? string.Empty;
        var network = S("net").NullIfEmpty() ?? "tcp";
        var item = new ProfileItem
        {
            ConfigType = EConfigType.VMess,
            Remarks = S("ps"),
            Address = S("add"),
            Port = int.TryParse(S("port"), out var port) ? port : 0,
            Password = S("id"),
            Network = network == "tcp" ? nameof(ETransport.raw) : network,
            StreamSecurity = S("tls") == "none" ? string.Empty : S("tls"),
            Sni = S("sni"),
            Alpn = S("alpn"),
            Fingerprint = S("fp"),
            AllowInsecure = S("allowInsecure") is "1" or "true" ? "true" : "false",
            RequestHost = S("host"),
            Path = S("path"),
        };
        item.SetProtocolExtra(new ProtocolExtraItem
        {
            AlterId = int.TryParse(S("aid"), out var aid) ? aid : 0,
            VmessSecurity = S("scy").NullIfEmpty() ?? "auto",
        });
        var grpc = network == nameof(ETransport.grpc);
        item.SetTransportExtra(new TransportExtraItem
        {
            Host = S("host").NullIfEmpty(),
            Path = grpc ? null : S("path").NullIfEmpty(),
            GrpcServiceName = grpc ? S("path").NullIfEmpty() : null,
            RawHeaderType = S("type") is "" or "none" ? null : S("type"),
        });
        return Valid(item, out msg);
    }

    public static string? ToUri(ProfileItem item)
    {
        var extra = item.GetProtocolExtra();
        var transport = item.GetTransportExtra();
        var network = item.GetNetwork();
        var json = new JsonObject
        {
            ["v"] = "2",
            ["ps"] = item.Remarks,
            ["add"] = item.Address,
            ["port"] = item.Port.ToString(),
            ["id"] = item.Password,
            ["aid"] = (extra.AlterId ?? 0).ToString(),
            ["scy"] = extra.VmessSecurity ?? "auto",
            ["net"] = network == nameof(ETransport.raw) ? "tcp" : network,
            ["type"] = transport.RawHeaderType ?? "none",
            ["host"] = transport.Host ?? item.RequestHost,
            ["path"] = (network == nameof(ETransport.grpc) ? transport.GrpcServiceName : transport.Path) ?? item.Path,
            ["tls"] = item.StreamSecurity,
            ["sni"] = item.Sni,
            ["alpn"] = item.Alpn,
            ["fp"] = item.Fingerprint,
        };
        if (item.GetAllowInsecure())
        {
            json["allowInsecure"] = "1";
        }
        return Global.ProtocolShares[EConfigType.VMess] + Utils.Base64Encode(json.ToJsonString());
    }
}
