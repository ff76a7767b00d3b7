/*
 * Static helpers used across the app: folder paths under the startup directory, version and id
 * strings, OS and privilege checks, text, URL and base64 conversions, free-port search, hosts-file
 * parsing and running external programs. The data-folder helpers go through InFolder, which
 * creates the folder on each call, so the returned path's directory exists. Base64Decode,
 * GetSystemHosts and GetCliWrapOutput log failures and return empty text, a partial result or null
 * instead of throwing.
 */
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using CliWrap;
using CliWrap.Buffered;

namespace ServiceLib.Common;

/// <summary>
/// Paths, versions, platform checks and the small text and network helpers every part uses.
/// </summary>
public static partial class Utils
{
    /// <summary>
    /// Labels the log entries this class writes.
    /// </summary>
    private static readonly string _tag = "Utils";

    #region Paths

    /// <summary>
    /// The folder the app runs from.
    /// </summary>
    public static string StartupPath() => AppContext.BaseDirectory;

    /// <summary>
    /// Environment.ProcessPath can be null; the fallback builds the path from the startup folder
    /// and the platform's executable name.
    /// </summary>
    public static string GetExePath() => Environment.ProcessPath ?? Path.Combine(StartupPath(), GetExeName(Global.AppName));

    /// <summary>
    /// Unlike InFolder, this creates no folder; an empty name gives the startup folder itself.
    /// </summary>
    public static string GetBaseDirectory(string fileName = "") => Path.Combine(StartupPath(), fileName);

    /// <summary>
    /// The app's data folder: config, database and state files.
    /// </summary>
    public static string GetConfigPath(string fileName = "") => InFolder(Global.ConfigDirName, fileName);

    /// <summary>
    /// A core or resource file in the bin folder; with a core type, in that core's sub-folder.
    /// </summary>
    public static string GetBinPath(string fileName, string? coreType = null)
    {
        // An empty file name makes InFolder return the bin folder, created if missing.
        var dir = InFolder(Global.BinDirName, string.Empty);
        if (coreType.IsNotEmpty())
        {
            // coreType is known to be non-empty here; the per-core sub-folder is created as well.
            dir = Path.Combine(dir, coreType!);
            Directory.CreateDirectory(dir);
        }
        return fileName.IsNullOrEmpty() ? dir : Path.Combine(dir, fileName);
    }

    /// <summary>
    /// The folder of the generated core configs.
    /// </summary>
    public static string GetBinConfigPath(string? fileName = null) => InFolder(Path.Combine(Global.BinDirName, Global.BinConfigDirName), fileName ?? string.Empty);

    public static string GetLogPath(string? fileName = null) => InFolder(Global.LogDirName, fileName ?? string.Empty);

    public static string GetTempPath(string? fileName = null) => InFolder(Global.TempDirName, fileName ?? string.Empty);

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so calling this repeatedly is
    /// harmless; fileName is appended only when non-empty.
    /// </summary>
    private static string InFolder(string folder, string fileName)
    {
        var dir = Path.Combine(StartupPath(), folder);
        Directory.CreateDirectory(dir);
        return fileName.IsNullOrEmpty() ? dir : Path.Combine(dir, fileName);
    }

    /// <summary>
    /// Only Windows appends ".exe"; elsewhere the name is used as is.
    /// </summary>
    public static string GetExeName(string name) => IsWindows() ? $"{name}.exe" : name;

    /// <summary>
    /// True when the updater program ships beside the app.
    /// </summary>
    public static bool UpgradeAppExists(out string upgradeAppPath)
    {
        // The out path is set even when the file is missing.
        upgradeAppPath = GetBaseDirectory(GetExeName(Global.UpgradeAppName));
        return File.Exists(upgradeAppPath);
    }

    #endregion Paths

    #region Version and ids

    public static string GetVersion(bool blFull = true)
    {
        // Drops any build suffix after '+', so "1.2.3+abc" becomes "1.2.3".
        var version = GetVersionInfo().Split('+')[0];
        return blFull ? $"{Global.AppName} - V{version}" : version;
    }

    /// <summary>
    /// The informational version of the app; may carry "+build".
    /// </summary>
    public static string GetVersionInfo()
        => typeof(Utils).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
           ?? typeof(Utils).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The third component of the assembly version, or 0 when there is none.
    /// </summary>
    public static int GetBuildNumber() => typeof(Utils).Assembly.GetName().Version?.Build ?? 0;

    public static string GetGuid(bool full = true)
    {
        var guid = Guid.NewGuid();
        // The short form reads the GUID's first 8 bytes as a signed 64-bit integer, so the text
        // may begin with '-'.
        return full ? guid.ToString("D") : BitConverter.ToInt64(guid.ToByteArray(), 0).ToString();
    }

    /// <summary>
    /// Lower-case hex of the MD5 of the UTF-8 bytes, always 32 characters.
    /// </summary>
    public static string GetMd5(string str)
        => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(str))).ToLowerInvariant();

    public static string GetPunycode(string url)
    {
        var uri = TryUri(url);
        // Nothing to convert when the URL doesn't parse or the host is already ASCII, in which
        // case Host equals IdnHost.
        if (uri is null || uri.Host == uri.IdnHost)
        {
            return url;
        }
        // Replaces every occurrence of the host text anywhere in the URL, not only in the host
        // part.
        return url.Replace(uri.Host, uri.IdnHost);
    }

    public static List<string> GetEnumNames<T>() where T : Enum => Enum.GetNames(typeof(T)).ToList();

    #endregion Version and ids

    #region Platform

    public static bool IsWindows() => OperatingSystem.IsWindows();

    public static bool IsMacOS() => OperatingSystem.IsMacOS();

    public static bool IsLinux() => OperatingSystem.IsLinux();

    public static bool IsNonWindows() => !OperatingSystem.IsWindows();

    public static bool IsAdministrator()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        // Off Windows, only a process running as the user named root counts as administrator.
        return Environment.UserName == "root";
    }

    /// <summary>
    /// True when the app was installed as a package (Windows app package or a system folder),
    /// not unpacked by the user.
    /// </summary>
    public static bool IsPackagedInstall()
    {
        // Matches on the startup path: any path containing "WindowsApps" in any case, or one
        // starting with "/usr/" or "/opt/", which is checked case-sensitively.
        var dir = StartupPath();
        return dir.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase)
               || dir.StartsWith("/usr/", StringComparison.Ordinal)
               || dir.StartsWith("/opt/", StringComparison.Ordinal);
    }

    #endregion Platform

    #region Text and links

    /// <summary>
    /// The text is trimmed first; relative URLs and null give null.
    /// </summary>
    public static Uri? TryUri(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) ? uri : null;

    public static NameValueCollection ParseQueryString(string query)
    {
        // Keys compare case-insensitively, and a repeated key keeps only its last value because
        // the indexer overwrites it.
        var result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        if (query.IsNullOrEmpty())
        {
            return result;
        }
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first '=' only, so values may contain '='; a part with no '=' maps to
            // an empty value.
            var kv = part.Split('=', 2);
            // '+' becomes a space before percent-decoding, as in form encoding, so an encoded %2B
            // still decodes to a literal plus.
            var key = Uri.UnescapeDataString(kv[0].Replace('+', ' '));
            var value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : string.Empty;
            result[key] = value;
        }
        return result;
    }

    public static string UrlEncode(string? url) => Uri.EscapeDataString(url ?? string.Empty);

    public static string UrlDecode(string? url) => Uri.UnescapeDataString(url ?? string.Empty);

    public static bool IsBase64String(string? plainText)
    {
        if (plainText.IsNullOrEmpty())
        {
            return false;
        }
        // Maps URL-safe '-' and '_' to '+' and '/' and drops line breaks; the padding then brings
        // the length to a multiple of 4, so length 10 gets two '='.
        var text = plainText!.Trim().Replace("\n", "").Replace("\r", "").Replace('-', '+').Replace('_', '/');
        if (text.Length % 4 != 0)
        {
            text = text.PadRight(text.Length + 4 - (text.Length % 4), '=');
        }
        // Decoded bytes never outnumber the text's characters, so the buffer is large enough; only
        // the success flag matters.
        var buffer = new byte[text.Length];
        return Convert.TryFromBase64String(text, buffer, out _);
    }

    /// <summary>
    /// Decodes standard or URL-safe base64, with or without padding; empty on bad input.
    /// </summary>
    public static string Base64Decode(string? plainText)
    {
        try
        {
            if (plainText.IsNullOrEmpty())
            {
                return string.Empty;
            }
            // Unlike IsBase64String, this also removes spaces.
            var text = plainText!.Trim().Replace(Environment.NewLine, "").Replace("\n", "").Replace("\r", "").Replace(" ", "")
                .Replace('_', '/').Replace('-', '+');
            // A length of 6 leaves 6 % 4 = 2 and is padded to 8; a length 1 more than a multiple
            // of 4 stays invalid and ends in the catch.
            if (text.Length % 4 > 0)
            {
                text = text.PadRight(text.Length + 4 - (text.Length % 4), '=');
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return string.Empty;
        }
    }

    public static string Base64Encode(string plainText, bool removePadding = false)
    {
        var text = Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        // Trailing '=' are removed only when asked.
        return removePadding ? text.TrimEnd('=') : text;
    }

    /// <summary>
    /// With wrap, a newline follows each comma; null gives empty text.
    /// </summary>
    public static string List2String(List<string>? lst, bool wrap = false)
        => lst is null ? string.Empty : string.Join(wrap ? "," + Environment.NewLine : ",", lst);

    /// <summary>
    /// Byte count as text: B, KB, MB, GB, TB.
    /// </summary>
    public static string HumanFy(long amount)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = amount;
        var unit = 0;
        // Divides by 1024 until the value is below 1024 or the unit is PB; Math.Abs lets negatives
        // scale too. For example, 1536 gives "1.5 KB" and 500 gives "500 B" with no decimals.
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return $"{value.ToString(unit == 0 ? "0" : "0.##", CultureInfo.InvariantCulture)} {units[unit]}";
    }

    /// <summary>
    /// Surrounding brackets are trimmed, so "[::1]" counts as an address.
    /// </summary>
    public static bool IsIpAddress(string? ip) => ip.IsNotEmpty() && IPAddress.TryParse(ip!.Trim('[', ']'), out _);

    #endregion Text and links

    #region Network, hosts and processes

    /// <summary>
    /// The first port from <paramref name="defaultPort"/> up that no local TCP listener holds.
    /// </summary>
    public static int GetFreePort(int defaultPort = 0)
    {
        // Scanning happens only for a positive defaultPort, starts at no lower than 1024, and
        // stops before 65535, so 80 starts the scan at 1024. With 0, or when no port is free, the
        // fallback below runs.
        for (var port = Math.Max(defaultPort, 1024); defaultPort > 0 && port < 65535; port++)
        {
            if (!IsPortInUse(port))
            {
                return port;
            }
        }
        // Binding port 0 lets the OS choose a free port; the listener is stopped at once and only
        // its number is returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return free;
    }

    /// <summary>
    /// Tests only IPv4 loopback, and any SocketException from the bind counts as in use, not only
    /// an address-in-use error.
    /// </summary>
    private static bool IsPortInUse(int port)
    {
        try
        {
            using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
            return false;
        }
        catch (SocketException)
        {
            return true;
        }
    }

    /// <summary>
    /// The OS hosts file as host -> address.
    /// </summary>
    public static Dictionary<string, string> GetSystemHosts()
    {
        // On Windows the hosts file lives under the system folder in drivers\etc.
        var path = IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts")
            : "/etc/hosts";
        var result = new Dictionary<string, string>();
        try
        {
            if (!File.Exists(path))
            {
                return result;
            }
            foreach (var (host, addresses) in ParseHostsToDictionary(File.ReadAllText(path)))
            {
                // Keeps only the first address listed for each host.
                result[host] = addresses[0];
            }
        }
        catch (Exception ex)
        {
            // Errors are logged, and whatever was gathered before them is returned.
            Logging.SaveLog(_tag, ex);
        }
        return result;
    }

    /// <summary>
    /// Hosts text ("address host [host...]" per line, # comments) as host -> addresses.
    /// </summary>
    public static Dictionary<string, List<string>> ParseHostsToDictionary(string? hostsContent)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in (hostsContent ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Text after '#' is dropped; a line needs an address and at least one host, or it is
            // skipped.
            var line = raw.Split('#')[0].Trim();
            var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                continue;
            }
            // Every host on a line maps to that line's address; a host named on several lines
            // collects all their addresses in file order.
            foreach (var host in parts.Skip(1))
            {
                if (!result.TryGetValue(host, out var list))
                {
                    result[host] = list = [];
                }
                list.Add(parts[0]);
            }
        }
        return result;
    }

    /// <summary>
    /// Runs a program and returns its standard output, or null when it could not run.
    /// </summary>
    public static async Task<string?> GetCliWrapOutput(string filePath, string? args)
    {
        try
        {
            // Validation is off, so a non-zero exit code still returns the output instead of
            // throwing.
            var cmd = Cli.Wrap(filePath).WithValidation(CommandResultValidation.None);
            if (args is not null)
            {
                // Arguments go in as one string, so quoting is up to the caller.
                cmd = cmd.WithArguments(args);
            }
            var result = await cmd.ExecuteBufferedAsync();
            return result.StandardOutput;
        }
        catch (Exception ex)
        {
            // Any launch or run failure is logged and gives null.
            Logging.SaveLog(_tag, ex);
            return null;
        }
    }

    #endregion Network, hosts and processes
}
