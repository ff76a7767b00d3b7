namespace ServiceLib.Handler.Fmt;

/// <summary>
/// trojan://password@host:port?security=tls&amp;sni=&amp;type=...#remark
/// </summary>
public class TrojanFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg)
    {
        var item = FromUri(str, EConfigType.Trojan, out var uri, out var query);
        if (item is not null)
        {
            item.Password = UserInfo(uri);
            ResolveStdTransport(query, item, Global.StreamSecurity);
            item.SetProtocolExtra(new ProtocolExtraItem { Flow = query["flow"].NullIfEmpty() });
        }
        return Valid(item, out msg);
    }

    public static string? ToUri(ProfileItem item)
    {
        var query = GetStdTransport(item, Global.StreamSecurity);
        AddQuery(query, "flow", item.GetProtocolExtra().Flow);
        return ToUri(EConfigType.Trojan, item.Address, item.Port, item.Password, query, Remark(item));
    }
}
