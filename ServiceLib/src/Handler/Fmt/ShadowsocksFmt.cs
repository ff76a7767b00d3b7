namespace ServiceLib.Handler.Fmt;

/// <summary>
/// ss://base64(method:password)@host:port#remark, the older ss://base64(method:password@host:port)#remark,
/// and plain method:password user info.
/// </summary>
public class ShadowsocksFmt : BaseFmt
{
    public static ProfileItem? Resolve(string str, out string msg)
    {
        var scheme = Global.ProtocolShares[EConfigType.Shadowsocks];
        var parts = str[scheme.Length..].Split('#', 2);
        if (!parts[0].Contains('@') && Utils.Base64Decode(parts[0].Split('?')[0]) is { Length: > 0 } legacy && legacy.Contains('@'))
        {
            var at = legacy.LastIndexOf('@');
            str = $"{scheme}{Utils.UrlEncode(legacy[..at])}@{legacy[(at + 1)..]}" + (parts.Length > 1 ? "#" + parts[1] : string.Empty);
        }
        var item = FromUri(str, EConfigType.Shadowsocks, out var uri, out _);
        if (item is not null)
        {
            var user = UserInfo(uri);
            var credentials = (user.Contains(':') ? user : Utils.Base64Decode(user)).Split(':', 2);
            if (credentials.Length != 2)
            {
                msg = ResUI.ConfigurationFormatIncorrect;
                return null;
            }
            item.Password = credentials[1];
            item.SetProtocolExtra(new ProtocolExtraItem { SsMethod = credentials[0] });
        }
        return Valid(item, out msg);
    }

    public static string? ToUri(ProfileItem item)
    {
        var user = Utils.Base64Encode($"{item.GetProtocolExtra().SsMethod}:{item.Password}", true).Replace('+', '-').Replace('/', '_');
        return ToUri(EConfigType.Shadowsocks, item.Address, item.Port, user, null, Remark(item));
    }
}
