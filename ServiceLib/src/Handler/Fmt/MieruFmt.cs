using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using System.Collections.Specialized;

namespace ServiceLib.Handler.Fmt;

public class MieruFmt : BaseFmt
{
    public static ProfileItem Resolve(string str, out string msg)
    {
        msg = ResUI.ConfigurationFormatIncorrect;
        var uri = Utils.TryUri(str);
        // The authority must carry no port and the path must be empty or a slash, because the port
        // is read from the port query parameter instead.
        if (uri == null || !uri.Scheme.Equals("mierus", StringComparison.OrdinalIgnoreCase)
            || uri.Port != -1 || uri.AbsolutePath is not ("" or "/"))
        {
            return null;
        }
        // Splitting only at the first colon lets the password contain colons; a user-info with no
        // colon yields one part and is rejected below.
        var credentials = uri.UserInfo.Split(':', 2);
        var query = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        // Query keys match case-insensitively, pairs without an equals sign are dropped, and only
        // the first value of a repeated key is used.
        foreach (var item in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = item.Split('=', 2);
            if (pair.Length == 2)
            {
                query.Add(Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair[1]));
            }
        }
        if (credentials.Length != 2 || !int.TryParse(query.GetValues("port")?.FirstOrDefault(), out var port))
        {
            return null;
        }

        // A fragment longer than the bare '#' takes precedence over the profile parameter as the
        // remark.
        var item2 = new ProfileItem
        {
            ConfigType = EConfigType.Mieru,
            CoreType = ECoreType.velocore,
            Address = uri.IdnHost.Trim('[', ']'),
            Port = port,
            Username = Uri.UnescapeDataString(credentials[0]),
            Password = Uri.UnescapeDataString(credentials[1]),
            Remarks = uri.Fragment.Length > 1
                ? uri.GetComponents(UriComponents.Fragment, UriFormat.Unescaped)
                : query.GetValues("profile")?.FirstOrDefault() ?? string.Empty,
            Network = "raw"
        };
        item2.SetProtocolExtra(new ProtocolExtraItem
        {
            MieruTransport = query.GetValues("protocol")?.FirstOrDefault() ?? "TCP",
            MieruTrafficPattern = query.GetValues("traffic-pattern")?.FirstOrDefault().NullIfEmpty()
        });
        if (!item2.IsValid())
        {
            return null;
        }
        msg = string.Empty;
        return item2;
    }

    public static string? ToUri(ProfileItem? item)
    {
        if (item?.IsValid() != true)
        {
            return null;
        }

        // Addresses containing a colon are treated as IPv6 and wrapped in brackets, so ::1 becomes
        // [::1].
        var address = item.Address.Contains(':')
            ? $"[{item.Address.Trim('[', ']')}]"
            : item.Address;
        var extra = item.GetProtocolExtra();
        var appendQuery = $"profile={Utils.UrlEncode(item.Remarks)}&port={item.Port}&protocol={extra.MieruTransport ?? "TCP"}";
        if (!extra.MieruTrafficPattern.IsNullOrEmpty())
        {
            appendQuery += $"&traffic-pattern={Utils.UrlEncode(extra.MieruTrafficPattern)}";
        }
        return $"mierus://{Utils.UrlEncode(item.Username)}:{Utils.UrlEncode(item.Password)}@{address}?{appendQuery}";
    }
}
