namespace ServiceLib.Handler.Fmt;

/// <summary>
/// vless://uuid@host:port?encryption=&amp;flow=&amp;security=&amp;type=...#remark
/// </summary>
public class VLESSFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg)
    {
        var item = FromUri(str, EConfigType.VLESS, out var uri, out var query);
        if (item is not null)
        {
            item.Password = UserInfo(uri);
            item.SetProtocolExtra(new ProtocolExtraItem
            {
                VlessEncryption = query["encryption"].NullIfEmpty() ?? "none",
                Flow = query["flow"].NullIfEmpty(),
            });
            ResolveStdTransport(query, item);
        }
        return Valid(item, out msg);
    }

    public static string? ToUri(ProfileItem item)
    {
        var extra = item.GetProtocolExtra();
        var query = new Dictionary<string, string> { ["encryption"] = Utils.UrlEncode(extra.VlessEncryption ?? "none") };
        AddQuery(query, "flow", extra.Flow);
        foreach (var (key, value) in GetStdTransport(item, "none"))
        {
            query[key] = value;
        }
        return ToUri(EConfigType.VLESS, item.Address, item.Port, item.Password, query, Remark(item));
    }
}
