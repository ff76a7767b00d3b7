/*
 * Plain data carriers with no logic: a success/message/data result, the entries of server tests
 * and speed counters, a server row, an IP lookup result, a download request and the launch
 * description of a core.
 */
namespace ServiceLib.Models.Dto;

public partial class RetResult
{
    public RetResult()
    {
    }

    /// <summary>
    /// Sets only Success; Msg and Data stay null.
    /// </summary>
    public RetResult(bool success)
    {
        Success = success;
    }

    public bool Success { get; set; }
    public string? Msg { get; set; }
    /// <summary>
    /// Untyped, so a reader must know what the producer stored and cast it.
    /// </summary>
    public object? Data { get; set; }
}

public partial class ServerTestItem
{
    public string IndexId { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
    public EConfigType ConfigType { get; set; }
    public ECoreType? CoreType { get; set; }
    public bool AllowTest { get; set; }
    public int QueueNum { get; set; }
    public ProfileItem? Profile { get; set; }
}

public partial class ServerSpeedItem
{
    public long ProxyUp { get; set; }
    public long ProxyDown { get; set; }
    public long DirectUp { get; set; }
    public long DirectDown { get; set; }
}

public partial class SpeedTestResult
{
    public string IndexId { get; set; } = string.Empty;
    /// <summary>
    /// A string, unlike the int Delay of ProfileItemModel, so it can carry text as well as a
    /// number.
    /// </summary>
    public string Delay { get; set; } = string.Empty;
    public string? Speed { get; set; }
}

/// <summary>
/// A server row: the ProfileItem fields plus its last delay.
/// </summary>
public partial class ProfileItemModel : ProfileItem
{
    public int Delay { get; set; }
    public string? SubRemarks { get; set; }
}

/// <summary>
/// A positional record: the properties are Country and Ip, and equality compares both values.
/// </summary>
public record IpInfoResult(string Country, string Ip);

public partial class FileDownloadRequest
{
    public string FileUrl { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}

public partial class CoreInfo
{
    public ECoreType CoreType { get; set; }
    public List<string>? CoreExes { get; set; }
    /// <summary>
    /// A format string in which {0} is replaced when the core is launched; the default gives run -c
    /// followed by that value.
    /// </summary>
    public string Arguments { get; set; } = "run -c {0}";
    public string? Url { get; set; }
    public string? ReleaseApiUrl { get; set; }
    public string? DownloadUrlWin64 { get; set; }
    public string? DownloadUrlLinux64 { get; set; }
    public string? Match { get; set; }
    public string? VersionArg { get; set; }
    public bool AbsolutePath { get; set; }
    /// <summary>
    /// Empty by default, so nothing is added to the core's environment unless set.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> Environment { get; set; } = [];
}
