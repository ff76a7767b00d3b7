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
}
