namespace ServiceLib.Handler.Fmt;

/// <summary>
/// Share links to profiles and back, by scheme.
/// </summary>
public static partial class FmtHandler
{
    private static readonly string _tag = "FmtHandler";

    /// <summary>
    /// The share link of a profile; null for types that have none.
    /// </summary>
    public static string? GetShareUri(ProfileItem item)
    {
        try
        {
            return item.ConfigType switch
            {
                EConfigType.Mieru => MieruFmt.ToUri(item),
                EConfigType.Masque => MasqueFmt.ToUri(item),
                _ => null,
            };
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return null;
        }
    }

    /// <summary>
    /// Parses one share link. A custom scheme registered by a plug-in is tried first: its
    /// profile wins, its message reports a malformed link of its own scheme.
    /// </summary>
    public static ProfileItem? ResolveConfig(string config, out string msg)
    {
        msg = ResUI.ConfigurationFormatIncorrect;
        try
        {
            var str = config.TrimEx();
            if (str.IsNullOrEmpty())
            {
                return null;
            }
            if (RenveTraHookRegistry.ResolveCustomScheme is { } hook)
            {
                var custom = hook(str, out var hookMsg);
                if (custom is not null || hookMsg.IsNotEmpty())
                {
                    msg = hookMsg;
                    return custom;
                }
            }
            var scheme = str.Split("://", 2)[0].ToLowerInvariant() + "://";
            return scheme switch
            {
                "mierus://" => MieruFmt.Resolve(str, out msg),
                "masque://" => MasqueFmt.Resolve(str, out msg),
                _ => null,
            };
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            msg = ResUI.ConfigurationFormatIncorrect;
            return null;
        }
    }
}
