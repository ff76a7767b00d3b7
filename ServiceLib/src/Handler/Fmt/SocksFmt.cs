namespace ServiceLib.Handler.Fmt;

/// <summary>
/// socks://base64(user:pass)@host:port#remark (plain user:pass is read too); http:// links carry
/// user:pass as they are.
/// </summary>
public class SocksFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg) => Resolve(str, EConfigType.SOCKS, out msg);

    public static ProfileItem? Resolve(string str, EConfigType type, out string msg)
    {
        var item = FromUri(str, type, out var uri, out _);
        if (item is not null && uri.UserInfo.IsNotEmpty())
        {
            var user = UserInfo(uri);
            var credentials = (user.Contains(':') ? user : Utils.Base64Decode(user)).Split(':', 2);
            item.Username = credentials[0];
            item.Password = credentials.Length > 1 ? credentials[1] : string.Empty;
        }
        return Valid(item, out msg);
    }

    public static string? ToUri(ProfileItem item)
    {
        var user = item.Username.IsNullOrEmpty() ? string.Empty : Utils.Base64Encode($"{item.Username}:{item.Password}", true);
        return ToUri(EConfigType.SOCKS, item.Address, item.Port, user, null, Remark(item));
    }
}

public class HttpFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg) => SocksFmt.Resolve(str, EConfigType.HTTP, out msg);

    public static string? ToUri(ProfileItem item)
    {
        var user = item.Username.IsNullOrEmpty() ? string.Empty : $"{Utils.UrlEncode(item.Username)}:{Utils.UrlEncode(item.Password)}";
        var host = item.Address.Contains(':') ? $"[{item.Address}]" : item.Address;
        return $"{Global.ProtocolShares[EConfigType.HTTP]}{(user.IsNullOrEmpty() ? string.Empty : user + "@")}{host}:{item.Port}{Remark(item)}";
    }
}

/// <summary>
/// naive+https://user:pass@host:port#remark
/// </summary>
public class NaiveFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg)
    {
        var item = SocksFmt.Resolve(str.Replace("naive+", string.Empty, StringComparison.OrdinalIgnoreCase), EConfigType.Naive, out msg);
        if (item is not null)
        {
            item.StreamSecurity = Global.StreamSecurity;
        }
        return item;
    }

    public static string? ToUri(ProfileItem item)
        => Global.ProtocolShares[EConfigType.Naive] + HttpFmt.ToUri(item)![Global.ProtocolShares[EConfigType.HTTP].Length..];
}
