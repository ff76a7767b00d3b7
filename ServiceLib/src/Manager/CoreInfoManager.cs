namespace ServiceLib.Manager;

/// <summary>
/// The cores the app knows and where their programs are found.
/// </summary>
public sealed partial class CoreInfoManager
{
    private static readonly Lazy<CoreInfoManager> _instance = new(() => new());
    public static CoreInfoManager Instance => _instance.Value;

    private readonly List<CoreInfo> _coreInfo =
    [
        new()
        {
            CoreType = ECoreType.Xray, CoreExes = ["xray", "v2ray"], Arguments = "run -c {0}", Environment = AssetLocation(), VersionArg = "version",
            ReleaseApiUrl = "https://api.github.com/repos/XTLS/Xray-core/releases",
            DownloadUrlWin64 = "https://github.com/XTLS/Xray-core/releases/download/{0}/Xray-windows-64.zip",
            DownloadUrlLinux64 = "https://github.com/XTLS/Xray-core/releases/download/{0}/Xray-linux-64.zip",
        },
        new() { CoreType = ECoreType.v2fly, CoreExes = ["v2ray"], Arguments = "-config {0}" },
        new() { CoreType = ECoreType.v2fly_v5, CoreExes = ["v2ray"], Arguments = "run -c {0} -format jsonv5" },
        new()
        {
            CoreType = ECoreType.sing_box, CoreExes = ["sing-box"], Arguments = "run -c {0} --disable-color", VersionArg = "version",
            ReleaseApiUrl = "https://api.github.com/repos/SagerNet/sing-box/releases",
            DownloadUrlWin64 = "https://github.com/SagerNet/sing-box/releases/download/{0}/sing-box-{1}-windows-amd64.zip",
            DownloadUrlLinux64 = "https://github.com/SagerNet/sing-box/releases/download/{0}/sing-box-{1}-linux-amd64.tar.gz",
        },
        new() { CoreType = ECoreType.mieru, CoreExes = ["mieru"], Arguments = "run -c {0}" },
        new() { CoreType = ECoreType.velocore, CoreExes = ["velocore"], Arguments = "-f {0}" },
        new() { CoreType = ECoreType.aether, CoreExes = ["aether"], Arguments = "{0}" },
    ];

    private readonly ConcurrentDictionary<string, string> _arguments = new();

    /// <summary>
    /// Xray and v2ray look for geoip.dat/geosite.dat in the bin folder.
    /// </summary>
    private static List<KeyValuePair<string, string>> AssetLocation()
        => [new("XRAY_LOCATION_ASSET", Utils.GetBinPath(string.Empty)), new("V2RAY_LOCATION_ASSET", Utils.GetBinPath(string.Empty))];

    public IEnumerable<CoreInfo> GetCoreInfo() => _coreInfo;

    /// <summary>
    /// The argument template for the program found for a core. A v2ray 4.x program standing in
    /// for Xray takes "-config FILE" where v5 and Xray take "run -c FILE"; its "-version" answer
    /// tells them apart (asked once per program).
    /// </summary>
    public string GetCoreArguments(CoreInfo coreInfo, string exe)
    {
        if (coreInfo.CoreType != ECoreType.Xray || !Path.GetFileNameWithoutExtension(exe).Equals("v2ray", StringComparison.OrdinalIgnoreCase))
        {
            return coreInfo.Arguments;
        }
        return _arguments.GetOrAdd(exe, file =>
        {
            var version = Utils.GetCliWrapOutput(file, "-version").GetAwaiter().GetResult() ?? string.Empty;
            return version.Contains("V2Ray 4.", StringComparison.Ordinal) ? "-config {0}" : coreInfo.Arguments;
        });
    }

    public CoreInfo? GetCoreInfo(ECoreType coreType) => _coreInfo.FirstOrDefault(t => t.CoreType == coreType);

    /// <summary>
    /// The core's program: in the bin folder, in its core folder, or on the PATH; empty with a
    /// message when none is found.
    /// </summary>
    public string GetCoreExecFile(CoreInfo? coreInfo, out string msg)
    {
        msg = string.Empty;
        if (coreInfo?.CoreExes is null)
        {
            msg = ResUI.FailedToRunCore;
            return string.Empty;
        }
        foreach (var name in coreInfo.CoreExes)
        {
            var exe = Utils.GetExeName(name);
            foreach (var candidate in new[] { Utils.GetBinPath(exe, coreInfo.CoreType.ToString()), Utils.GetBinPath(exe) })
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var name in coreInfo.CoreExes)
            {
                var candidate = Path.Combine(dir, Utils.GetExeName(name));
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        msg = $"{ResUI.FailedToRunCore}: {string.Join(", ", coreInfo.CoreExes)} ({Utils.GetBinPath(string.Empty, coreInfo.CoreType.ToString())})";
        return string.Empty;
    }
}
