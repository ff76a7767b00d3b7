namespace ServiceLib.Services;

/// <summary>
/// Updates cores and geo files; the callback gets success and a message or the downloaded file.
/// </summary>
public partial class UpdateService(Config config, Func<bool, string, Task> updateFunc)
{
    private readonly Config _config = config;
    private readonly Func<bool, string, Task> _updateFunc = updateFunc;

    /// <summary>
    /// Looks up the core's newest release (pre-releases too when asked) and, unless the
    /// installed program already has that version or checkOnly is set, downloads its archive for
    /// this system into the temp folder; the callback then gets true and the archive's path.
    /// The app's own row (Dalbedex) reads the list CheckUpdateItem.AppReleaseApiUrl names, is
    /// compared with the app's version, and downloads its release's first asset.
    /// </summary>
    public async Task CheckUpdateCore(ECoreType type, bool preRelease, bool checkOnly = false)
    {
        var app = type == ECoreType.Dalbedex;
        var info = CoreInfoManager.Instance.GetCoreInfo(type);
        var template = Utils.IsWindows() ? info?.DownloadUrlWin64 : info?.DownloadUrlLinux64;
        var releaseApiUrl = app ? _config.CheckUpdateItem.AppReleaseApiUrl.NullIfEmpty() : info?.ReleaseApiUrl;
        if (releaseApiUrl is null || (template is null && !app))
        {
            await _updateFunc(false, $"{type}: {(app ? ResUI.dalbedex_update_no_source : ResUI.OperationFailed)}");
            return;
        }
        using var downloader = await DownloadService.CreateDownloadServiceWithCheck(_config.CheckUpdateItem.UpdateViaProxy);
        var releases = JsonUtils.ParseJson(await downloader.TryDownloadString(releaseApiUrl, null)) as JsonArray;
        var release = releases?.FirstOrDefault(r => preRelease || r?["prerelease"]?.GetValue<bool>() != true);
        var tag = release?["tag_name"]?.ToString();
        if (tag.IsNullOrEmpty())
        {
            await _updateFunc(false, $"{type}: {ResUI.OperationFailed}");
            return;
        }
        var current = app ? Utils.GetVersionInfo().Split('+')[0] : await GetCoreVersion(info!);
        if (checkOnly || current == tag.TrimStart('v'))
        {
            await _updateFunc(false, $"{type}: {current ?? "-"} -> {tag}");
            return;
        }
        var url = app ? release!["assets"]?.AsArray().FirstOrDefault()?["browser_download_url"]?.ToString() : string.Format(template!, tag, tag.TrimStart('v'));
        if (url.IsNullOrEmpty())
        {
            await _updateFunc(false, $"{type}: {ResUI.OperationFailed}");
            return;
        }
        await Download(downloader, url, Utils.GetTempPath(Path.GetFileName(new Uri(url).AbsolutePath)));
    }

    /// <summary>
    /// Downloads geosite.dat and geoip.dat into the bin folder (ConstItem.GeoSourceUrl, or the
    /// default source, names the URL with {0} for the file's base name).
    /// </summary>
    public async Task UpdateGeoFileAll()
    {
        var template = _config.ConstItem.GeoSourceUrl.NullIfEmpty() ?? Global.GeoFilesUrl;
        using var downloader = await DownloadService.CreateDownloadServiceWithCheck(_config.CheckUpdateItem.UpdateViaProxy);
        foreach (var name in new[] { "geosite", "geoip" })
        {
            await Download(downloader, string.Format(template, name), Utils.GetBinPath($"{name}.dat"));
        }
    }

    private async Task Download(DownloadService downloader, string url, string file)
    {
        var done = new TaskCompletionSource<(bool, string)>();
        downloader.UpdateCompleted += (_, e) =>
        {
            if (e.Success)
            {
                done.TrySetResult((true, file));
            }
        };
        downloader.Error += (_, e) => done.TrySetResult((false, e.GetException().Message));
        await downloader.DownloadFileAsync(new FileDownloadRequest { FileUrl = url, FilePath = file }, CancellationToken.None);
        var (success, msg) = done.Task.IsCompleted ? await done.Task : (false, ResUI.OperationFailed);
        await _updateFunc(success, msg);
    }

    /// <summary>
    /// The version the installed core program reports, or null.
    /// </summary>
    private static async Task<string?> GetCoreVersion(CoreInfo info)
    {
        var exe = CoreInfoManager.Instance.GetCoreExecFile(info, out _);
        if (exe.IsNullOrEmpty() || info.VersionArg is null)
        {
            return null;
        }
        var output = await Utils.GetCliWrapOutput(exe, info.VersionArg);
        return output is null ? null : Regex.Match(output, @"\d+\.\d+\.\d+").Value.NullIfEmpty();
    }
}
