namespace ServiceLib.Handler.Fmt;

/// <summary>
/// hysteria2:// (or hy2://) password@host:port?sni=&amp;insecure=&amp;obfs=salamander&amp;obfs-password=&amp;mport=#remark
/// </summary>
public class Hysteria2Fmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg)
    {
        var item = FromUri(str, EConfigType.Hysteria2, out var uri, out var query);
        if (item is not null)
        {
            item.Password = UserInfo(uri);
            item.StreamSecurity = Global.StreamSecurity;
            item.Network = nameof(ETransport.raw);
            item.Sni = query["sni"] ?? string.Empty;
            item.Alpn = query["alpn"] ?? string.Empty;
            item.AllowInsecure = query["insecure"] is "1" or "true" ? "true" : "false";
            item.SetProtocolExtra(new ProtocolExtraItem
            {
                SalamanderPass = query["obfs"] == "salamander" ? query["obfs-password"].NullIfEmpty() : null,
                Ports = query["mport"].NullIfEmpty(),
            });
        }
        return Valid(item, out msg);
    }

    public static string? ToUri(ProfileItem item)
    {
        var extra = item.GetProtocolExtra();
        var query = new Dictionary<string, string>();
        AddQuery(query, "sni", item.Sni);
        AddQuery(query, "alpn", item.Alpn);
        query["insecure"] = item.GetAllowInsecure() ? "1" : "0";
        if (extra.SalamanderPass.IsNotEmpty())
        {
            query["obfs"] = "salamander";
            AddQuery(query, "obfs-password", extra.SalamanderPass);
        }
        AddQuery(query, "mport", extra.Ports);
        return ToUri(EConfigType.Hysteria2, item.Address, item.Port, item.Password, query, Remark(item));
    }
}

/// <summary>
/// anytls://password@host:port?sni=&amp;insecure=#remark
/// </summary>
public class AnytlsFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg)
    {
        var item = FromUri(str, EConfigType.Anytls, out var uri, out var query);
        if (item is not null)
        {
            item.Password = UserInfo(uri);
            ResolveStdTransport(query, item, Global.StreamSecurity);
        }
        return Valid(item, out msg);
    }

    public static string? ToUri(ProfileItem item)
        => ToUri(EConfigType.Anytls, item.Address, item.Port, item.Password, GetStdTransport(item, Global.StreamSecurity), Remark(item));
}

/// <summary>
/// tuic://uuid:password@host:port?congestion_control=&amp;alpn=&amp;sni=&amp;allow_insecure=#remark
/// </summary>
public class TuicFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg)
    {
        var item = FromUri(str, EConfigType.TUIC, out var uri, out var query);
        if (item is not null)
        {
            var credentials = UserInfo(uri).Split(':', 2);
            item.Username = credentials[0];
            item.Password = credentials.Length > 1 ? credentials[1] : string.Empty;
            item.StreamSecurity = Global.StreamSecurity;
            item.Network = nameof(ETransport.raw);
            item.Sni = query["sni"] ?? string.Empty;
            item.Alpn = query["alpn"] ?? string.Empty;
            item.AllowInsecure = (query["allow_insecure"] ?? query["insecure"]) is "1" or "true" ? "true" : "false";
            item.SetProtocolExtra(new ProtocolExtraItem { CongestionControl = query["congestion_control"].NullIfEmpty() });
        }
        return Valid(item, out msg);
    }

    public static string? ToUri(ProfileItem item)
    {
        var query = new Dictionary<string, string>();
        AddQuery(query, "congestion_control", item.GetProtocolExtra().CongestionControl);
        AddQuery(query, "alpn", item.Alpn);
        AddQuery(query, "sni", item.Sni);
        query["allow_insecure"] = item.GetAllowInsecure() ? "1" : "0";
        var user = $"{Utils.UrlEncode(item.Username)}:{Utils.UrlEncode(item.Password)}";
        var host = item.Address.Contains(':') ? $"[{item.Address}]" : item.Address;
        return $"{Global.ProtocolShares[EConfigType.TUIC]}{user}@{host}:{item.Port}?{string.Join("&", query.Select(t => $"{t.Key}={t.Value}"))}{Remark(item)}";
    }
}

/// <summary>
/// wireguard://privateKey@host:port?publickey=&amp;presharedkey=&amp;address=&amp;reserved=&amp;mtu=#remark
/// </summary>
public class WireguardFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg)
    {
        var item = FromUri(str, EConfigType.WireGuard, out var uri, out var query);
        if (item is not null)
        {
            item.Password = UserInfo(uri);
            item.SetProtocolExtra(new ProtocolExtraItem
            {
                WgPublicKey = query["publickey"].NullIfEmpty(),
                WgPresharedKey = query["presharedkey"].NullIfEmpty(),
                WgInterfaceAddress = query["address"].NullIfEmpty(),
                WgReserved = query["reserved"].NullIfEmpty(),
                WgMtu = int.TryParse(query["mtu"], out var mtu) ? mtu : null,
            });
        }
        return Valid(item, out msg);
    }

    public static string? ToUri(ProfileItem item)
    {
        var extra = item.GetProtocolExtra();
        var query = new Dictionary<string, string>();
        AddQuery(query, "publickey", extra.WgPublicKey);
        AddQuery(query, "presharedkey", extra.WgPresharedKey);
        AddQuery(query, "address", extra.WgInterfaceAddress);
        AddQuery(query, "reserved", extra.WgReserved);
        AddQuery(query, "mtu", extra.WgMtu?.ToString());
        return ToUri(EConfigType.WireGuard, item.Address, item.Port, item.Password, query, Remark(item));
    }
}
