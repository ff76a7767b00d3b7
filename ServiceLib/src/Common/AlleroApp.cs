/*
 * Collects the client's own helpers: a lazily loaded settings file, subscription traffic and
 * expiry read from response headers, client update checking and installing, and deep links for the
 * custom URL scheme. Settings is cached on first access and SaveSettings writes that same instance
 * back, so callers change its properties and then call SaveSettings; CheckUpdate does this with
 * LastUpdateCheck, which UpdateCheckDue reads. A deep link goes through ParseLink to a
 * subscription URL, can be parked with SavePendingImport and is read once by TakePendingImport.
 * Network calls use two proxy-bypassing HttpClient instances with different timeouts, and most
 * failures are logged and turned into null or false.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ServiceLib.Common;

public static class AlleroApp
{
    public const bool IsAllero = true;
    /// <summary>
    /// CheckUpdate passes this to Version.Parse, so it must stay a parsable version such as
    /// "1.0.0"; otherwise every check throws, is logged, and returns null.
    /// </summary>
    public const string AppVersion = "1.0.0";

    public const string SubName = "Сервис";
    public const string Site = "https://service.example";
    public const string DownloadPage = $"{Site}/download/";
    /// <summary>
    /// DownloadAndUpgrade also uses this as the required prefix for update download links.
    /// </summary>
    public const string CabinetUrl = $"{Site}/";
    public const string Bot = "https://t.me/example_service_bot";
    public const string SupportUrl = $"{Bot}?start=support";
    public const string InviteUrl = $"{Bot}?start=invite";
    /// <summary>
    /// Used both as the registry key name in RegisterScheme and as the prefix ParseLink requires
    /// before "://".
    /// </summary>
    public const string Scheme = "allero";

    public const int SubAutoUpdateMinutes = 360;
    /// <summary>
    /// The default LastUpdateCheck is DateTime.MinValue, so until a check has been recorded the
    /// difference far exceeds this and a check is due.
    /// </summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(12);

    /// <summary>
    /// Any OS other than macOS gets the windows path.
    /// </summary>
    public static string UpdateUrl { get; internal set; } = $"{Site}/download/{(OperatingSystem.IsMacOS() ? "macos" : "windows")}/latest.json";

    /// <summary>
    /// Суффикс ассета под текущую машину. Для мака на Arm64 выкладывается
    /// отдельный образ, иначе обновлятор качал бы x64.
    /// </summary>
    private static string UpdateAssetSuffix => OperatingSystem.IsMacOS()
        ? RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "-macos-arm64.dmg" : "-macos-64.dmg"
        : "-windows-64.zip";
    private static readonly string _tag = "Allero";

    // Системный прокси не используется.
    private static readonly HttpClient _http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    private static readonly HttpClient _download = new(new HttpClientHandler { UseProxy = false })
    {
        // The update archive is far larger than the JSON requests, hence the longer timeout than
        // the 60 seconds above.
        Timeout = TimeSpan.FromMinutes(15)
    };

    #region settings — свои поля в allero.json

    private static string SettingsPath => Utils.GetConfigPath("allero.json");

    /// <summary>
    /// Собственный файл allero.json.
    /// </summary>
    public class AlleroSettings
    {
        public bool FullDevice { get; set; }

        public bool PendingTun { get; set; }

        public DateTime LastUpdateCheck { get; set; }
    }

    private static AlleroSettings? _settings;

    public static AlleroSettings Settings
    {
        get
        {
            // Once cached, the file is never re-read, so later edits to it on disk are not seen.
            if (_settings != null) return _settings;
            try
            {
                if (File.Exists(SettingsPath))
                {
                    _settings = JsonSerializer.Deserialize<AlleroSettings>(File.ReadAllText(SettingsPath));
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog(_tag, ex);
            }
            // A missing or unreadable file, or one holding JSON null, leaves _settings null, so
            // fresh defaults are cached; the next SaveSettings then overwrites the file with them.
            return _settings ??= new AlleroSettings();
        }
    }

    public static void SaveSettings()
    {
        try
        {
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Settings));
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
    }

    #endregion settings

    #region подписка

    /// <summary>
    /// Expire is null when the header gives no positive expire value; Used is upload plus download.
    /// </summary>
    public sealed record SubInfo(DateTime? Expire, long Used, long Total, string? Title);

    /// <summary>
    /// Заголовки подписки: subscription-userinfo — трафик и срок,
    /// profile-title — имя аккаунта (возможно, в base64).
    /// </summary>
    public static async Task<SubInfo?> FetchSubInfo(string url)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", Utils.GetVersion());
            // Only headers are read here; the body is never consumed.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            long upload = 0, download = 0, total = 0, expire = 0;
            // A missing header becomes one empty part, which is skipped. For "upload=100;
            // download=200; total=1000" the result has Used 300, Total 1000 and Expire null.
            // Unknown keys and non-numeric values are ignored, and a repeated key keeps its last
            // value.
            foreach (var part in (Header(resp, "subscription-userinfo") ?? "").Split(';'))
            {
                var kv = part.Split('=', 2);
                if (kv.Length != 2 || !long.TryParse(kv[1].Trim(), out var n)) continue;
                switch (kv[0].Trim().ToLowerInvariant())
                {
                    case "upload": upload = n; break;
                    case "download": download = n; break;
                    case "total": total = n; break;
                    case "expire": expire = n; break;
                }
            }

            var title = Header(resp, "profile-title");
            // The 7-character "base64:" prefix is cut off; text that is not valid base64 drops the
            // title to null rather than failing the whole call.
            if (title != null && title.StartsWith("base64:"))
            {
                try { title = Encoding.UTF8.GetString(Convert.FromBase64String(title[7..])); }
                catch { title = null; }
            }

            // The checked sum throws OverflowException when upload plus download exceeds
            // long.MaxValue; the catch below then logs it and returns null.
            return new SubInfo(expire > 0 ? DateTimeOffset.FromUnixTimeSeconds(expire).LocalDateTime : null, checked(upload + download), total, title);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return null;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the terabyte unit is reached: 500 prints as
    /// the exact integer, 1536 as 1.5 with the kilobyte unit (decimal separator per current
    /// culture). Negative values stay at the first unit.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] u = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
        var v = (double)bytes;
        var i = 0;
        while (v >= 1024 && i < u.Length - 1)
        {
            v /= 1024;
            i++;
        }
        return i == 0 ? $"{bytes} {u[0]}" : $"{v:0.#} {u[i]}";
    }

    #endregion подписка

    #region обновление клиента

    public sealed record UpdateInfo(string Version, string Notes, string Url);

    /// <summary>
    /// Compares local time against the local time stored by CheckUpdate.
    /// </summary>
    public static bool UpdateCheckDue() => DateTime.Now - Settings.LastUpdateCheck > UpdateCheckInterval;

    /// <summary>
    /// Время проверки запоминается сразу после получения latest.json, до разбора
    /// ответа. Возвращает обновление, только если версия новее текущей и есть
    /// ассет под эту машину.
    /// </summary>
    public static async Task<UpdateInfo?> CheckUpdate()
    {
        try
        {
            var json = await _http.GetStringAsync(UpdateUrl);
            // A failed GetStringAsync throws before this point and leaves the check due, while a
            // fetched but malformed response still postpones the next check.
            Settings.LastUpdateCheck = DateTime.Now;
            SaveSettings();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // "v1.2.0" becomes "1.2.0", which is newer than 1.0.0; a missing tag_name throws and
            // ends in the catch, and a one-part string like "2" fails Version.TryParse and gives
            // null.
            var v = root.GetProperty("tag_name").GetString()?.TrimStart('v') ?? "";
            if (!Version.TryParse(v, out var latest) || latest <= Version.Parse(AppVersion))
            {
                return null;
            }

            var notes = root.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "";
            // The first asset whose name ends with this machine's suffix wins; with no match, no
            // update is offered.
            foreach (var asset in root.GetProperty("assets").EnumerateArray())
            {
                var name = asset.GetProperty("name").GetString() ?? "";
                if (name.EndsWith(UpdateAssetSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    return new UpdateInfo(v, notes, asset.GetProperty("browser_download_url").GetString() ?? "");
                }
            }
            return null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return null;
        }
    }

    /// <summary>
    /// Ссылка принимается только с собственного сайта.
    /// Windows: скачать архив и передать его программе обновления.
    /// macOS: открыть ссылку на образ системными средствами.
    /// </summary>
    public static async Task<bool> DownloadAndUpgrade(UpdateInfo update, Action<int> progress)
    {
        try
        {
            if (!update.Url.StartsWith(CabinetUrl, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // On macOS nothing is downloaded and progress is never reported; success only means
            // the open command was started.
            if (OperatingSystem.IsMacOS())
            {
                ProcUtils.ProcessStart("open", update.Url);
                return true;
            }
            // The GUID keeps repeated downloads of the same version from colliding in the temp
            // folder.
            var file = Utils.GetTempPath($"Allero-{update.Version}-{Utils.GetGuid()}.zip");
            using (var resp = await _download.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // With no Content-Length, total stays 0 and progress is never called.
                var total = resp.Content.Headers.ContentLength ?? 0;
                using var src = await resp.Content.ReadAsStreamAsync();
                using var dst = File.Create(file);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // Example: 40960 of 81920 bytes reports 50.
                    if (total > 0) progress((int)(done * 100 / total));
                }
            }

            // If the upgrade program is missing, the downloaded archive is left in the temp folder
            // and false is returned.
            if (!Utils.UpgradeAppExists(out var upgradeAppPath))
            {
                return false;
            }
            // The archive path is URL-encoded before being passed along with the startup path;
            // only a non-null positive result counts as launched.
            var upgraded = ProcUtils.ProcessStart(upgradeAppPath, Utils.UrlEncode(file), Utils.StartupPath());
            if (upgraded != null && upgraded > 0)
            {
                // The app exits so the upgrade program can replace its files.
                await AppManager.Instance.AppExitAsync(true);
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }

    #endregion обновление клиента

    #region диплинк allero://

    // Одноразовый файл: прочитали — удалили.
    private static string PendingImportPath => Utils.GetConfigPath("allero-import.txt");

    /// <summary>
    /// Только Windows.
    /// </summary>
    public static void RegisterScheme()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            var exe = Utils.GetExePath();
            // Written under the current user's Classes key, which Windows merges into the protocol
            // registrations, so no elevation is needed.
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            key.SetValue("", "URL:Allero");
            // The empty "URL Protocol" value is what makes Windows treat this key as a URL scheme
            // handler.
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon"))
            {
                icon.SetValue("", $"\"{exe}\",0");
            }
            using (var command = key.CreateSubKey(@"shell\open\command"))
            {
                // "%1" passes the whole clicked link to the executable as one argument, in the
                // form ParseLink accepts.
                command.SetValue("", $"\"{exe}\" \"%1\"");
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
    }

    /// <summary>
    /// Диплинк → URL подписки.
    /// </summary>
    public static string? ParseLink(string? arg)
    {
        if (arg.IsNullOrEmpty() || !arg.StartsWith($"{Scheme}://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var uri = Utils.TryUri(arg);
        if (uri == null || uri.Host != "install-sub" && uri.Host != "install-config")
        {
            return null;
        }
        var url = Utils.ParseQueryString(uri.Query)["url"];
        return url.IsNullOrEmpty() ? null : url;
    }

    public static void SavePendingImport(string url)
    {
        try
        {
            // Overwrites any earlier pending link, so only the latest one is kept.
            File.WriteAllText(PendingImportPath, url);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
    }

    public static string? TakePendingImport()
    {
        try
        {
            if (!File.Exists(PendingImportPath))
            {
                return null;
            }
            var url = File.ReadAllText(PendingImportPath).Trim();
            // Deleted right after reading so the import happens once; a blank file is still
            // deleted and yields null.
            File.Delete(PendingImportPath);
            return url.IsNullOrEmpty() ? null : url;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return null;
        }
    }

    #endregion диплинк allero://

    /// <summary>
    /// Looks in the response headers first, then the content headers, and returns the first value
    /// found.
    /// </summary>
    private static string? Header(HttpResponseMessage resp, string name)
    {
        if (resp.Headers.TryGetValues(name, out var v)) return v.FirstOrDefault();
        if (resp.Content.Headers.TryGetValues(name, out var c)) return c.FirstOrDefault();
        return null;
    }
}
