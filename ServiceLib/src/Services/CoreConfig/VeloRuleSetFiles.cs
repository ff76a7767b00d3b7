/*
 * Keeps a local copy of each remote RULE-SET list named in the routing rules, so the core can read
 * them from disk. RemoteUrls collects those URLs. UpdateAsync downloads, checks and stores each
 * one under a directory named after a hash of its content, and records the directory and time per
 * URL in a JSON index file. Translate then rewrites rules to point at the stored files via
 * LocalPath. Cleanup deletes hash directories the index no longer names. Only UpdateAsync holds
 * Gate, so two updates never interleave their index read-modify-write.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models;

namespace ServiceLib.Services.CoreConfig;

public static class VeloRuleSetFiles
{
    /// <summary>
    /// 64 MiB upper bound enforced by Validate.
    /// </summary>
    private const long MaxBytes = 64L * 1024 * 1024;
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static string RootOverride { get; set; }

    /// <summary>
    /// Recomputed on each access, so setting RootOverride takes effect at once; otherwise it is a
    /// "rulesets" folder beside the core binary.
    /// </summary>
    public static string Root => RootOverride ?? Path.Combine(Path.GetDirectoryName(Utils.GetBinPath("velocore.exe", "velocore")), "rulesets");

    private static string IndexPath => Path.Combine(Root, "client-index.json");

    /// <summary>
    /// A list last fetched longer ago than this counts as stale for IsStale and is fetched again by
    /// a non-forced update.
    /// </summary>
    public static TimeSpan MaxAge { get; } = TimeSpan.FromDays(1);

    public static bool AutoRefresh { get; set; } = true;

    /// <summary>
    /// Only absolute http or https URLs count as remote; local paths and other schemes are left
    /// alone.
    /// </summary>
    public static bool IsRemote(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";

    public static string FileName(string url)
    {
        var name = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
        {
            throw new FormatException($"Invalid rule set name: {url}");
        }

        return name + ".list";
    }

    /// <summary>
    /// Read fresh on every call; a missing or unreadable index is logged and treated as empty
    /// rather than thrown.
    /// </summary>
    private static Dictionary<string, Entry> LoadIndex()
    {
        try
        {
            if (File.Exists(IndexPath))
            {
                return JsonUtils.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(IndexPath)) ?? [];
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Velo rule set index", ex);
        }

        return [];
    }

    /// <summary>
    /// Writing to a temp file and then moving it over the index means readers never see a
    /// half-written file.
    /// </summary>
    private static void SaveIndex(Dictionary<string, Entry> index)
    {
        Directory.CreateDirectory(Root);
        var temp = $"{IndexPath}.tmp";
        File.WriteAllText(temp, JsonUtils.Serialize(index));
        File.Move(temp, IndexPath, true);
    }

    /// <summary>
    /// Prefers the hashed copy the index names, then a file directly under Root; returns null when
    /// neither exists.
    /// </summary>
    public static string LocalPath(string url)
    {
        var name = FileName(url);
        if (LoadIndex().TryGetValue(url, out var entry))
        {
            var shared = Path.Combine(Root, entry.Dir, name);
            if (File.Exists(shared))
            {
                return shared;
            }
        }

        var legacy = Path.Combine(Root, name);
        return File.Exists(legacy) ? legacy : null;
    }

    /// <summary>
    /// Non-RULE-SET rules and local rule sets pass through unchanged. A remote rule set with a
    /// stored copy becomes a quoted absolute path with forward slashes plus its remaining fields. A
    /// remote one with no copy is dropped.
    /// </summary>
    public static List<string> Translate(IEnumerable<string> rules)
    {
        List<string> result = [];
        foreach (var rule in rules)
        {
            var parts = VeloRoutingConfig.SplitRule(rule);
            if (parts.Length < 3 || parts[0] != "RULE-SET" || !IsRemote(parts[1]))
            {
                result.Add(rule);
                continue;
            }

            var local = LocalPath(parts[1]);
            if (local is not null)
            {
                result.Add($"RULE-SET,{VeloRoutingConfig.Quote(Path.GetFullPath(local).Replace('\\', '/'))},{string.Join(",", parts[2..])}");
            }
        }

        return result;
    }

    /// <summary>
    /// Uses the configured rules, or the defaults when they are empty; skips blank lines, lines
    /// starting with # or ;, and lines SplitRule rejects; then de-duplicates the URLs.
    /// </summary>
    public static List<string> RemoteUrls(ServiceLib.Models.Configs.Config config)
    {
        return (config.CoreBasicItem.VeloRoutingRules.NullIfEmpty() ?? VeloRoutingConfig.DefaultRules)
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#') && !line.StartsWith(';'))
            .Select(line =>
            {
                try { return VeloRoutingConfig.SplitRule(line); }
                catch (FormatException) { return []; }
            })
            .Where(parts => parts.Length >= 3 && parts[0] == "RULE-SET" && IsRemote(parts[1]))
            .Select(parts => parts[1])
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Takes the index time when its file still exists, else the modification time of a file
    /// directly under Root, else null.
    /// </summary>
    private static DateTime? UpdatedUtc(string url, Dictionary<string, Entry> index)
    {
        if (index.TryGetValue(url, out var entry) && File.Exists(Path.Combine(Root, entry.Dir, FileName(url))))
        {
            return entry.UpdatedUtc;
        }

        var name = Path.Combine(Root, FileName(url));
        return File.Exists(name) ? File.GetLastWriteTimeUtc(name) : null;
    }

    /// <summary>
    /// True if any remote list has never been fetched or is older than MaxAge.
    /// </summary>
    public static bool IsStale(ServiceLib.Models.Configs.Config config)
    {
        var index = LoadIndex();
        return RemoteUrls(config)
            .Any(url => UpdatedUtc(url, index) is not { } updated || DateTime.UtcNow - updated > MaxAge);
    }

    public static bool HasMissing(ServiceLib.Models.Configs.Config config) => RemoteUrls(config).Any(url => LocalPath(url) is null);

    public static async Task<UpdateResult> UpdateAsync(
        ServiceLib.Models.Configs.Config config,
        bool force,
        CancellationToken token = default,
        Func<string, CancellationToken, Task<byte[]>> download = null)
    {
        // Acquired before the try, so a wait cancelled by the token never reaches the Release in
        // finally.
        await Gate.WaitAsync(token);
        try
        {
            var index = LoadIndex();
            var updated = 0;
            var unchanged = 0;
            List<string> failed = [];
            foreach (var url in RemoteUrls(config))
            {
                string name;
                try
                {
                    name = FileName(url);
                }
                catch (FormatException ex)
                {
                    // A URL with no usable file name is reported by its full URL, since there is
                    // no name to show.
                    failed.Add(url);
                    Logging.SaveLog("Velo rule set download", ex);
                    continue;
                }

                // Without force, a list fetched within MaxAge is counted unchanged and not
                // downloaded.
                if (!force && UpdatedUtc(url, index) is { } updatedAt && DateTime.UtcNow - updatedAt <= MaxAge)
                {
                    unchanged++;
                    continue;
                }

                try
                {
                    var data = await (download ?? DownloadAsync)(url, token);
                    Validate(data, name);
                    // The directory name is the first 12 lowercase hex digits of the SHA-256, so
                    // identical content from any URL shares one directory; Cleanup recognises
                    // these names.
                    var hash = Convert.ToHexString(SHA256.HashData(data))[..12].ToLowerInvariant();
                    var target = Path.Combine(Root, hash, name);
                    // An existing file at this path already has the same content, so it is reused
                    // rather than rewritten.
                    if (!File.Exists(target))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        var temp = $"{target}.tmp";
                        await File.WriteAllBytesAsync(temp, data, token);
                        File.Move(temp, target, true);
                    }

                    // Read before the index changes, so comparing it with target shows whether the
                    // content actually changed.
                    var current = LocalPath(url);
                    index[url] = new Entry(hash, DateTime.UtcNow);
                    // Saved after each success so completed downloads stay recorded even if a
                    // later one fails.
                    SaveIndex(index);
                    if (current is not null && Path.GetFullPath(current) == Path.GetFullPath(target))
                    {
                        unchanged++;
                    }
                    else
                    {
                        updated++;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
                {
                    failed.Add(Path.GetFileNameWithoutExtension(name));
                    Logging.SaveLog($"Velo rule set download: {name}", ex);
                }
            }

            return new UpdateResult(updated, unchanged, failed);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Rejects empty or oversized data, content whose first non-BOM, non-whitespace character is
    /// '&lt;' (such as an HTML page), and lists with no line other than comments.
    /// </summary>
    private static void Validate(byte[] data, string name)
    {
        if (data.Length == 0 || data.Length > MaxBytes)
        {
            throw new InvalidDataException($"规则集大小异常：{name}");
        }

        var text = Encoding.UTF8.GetString(data);
        if (text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith('<'))
        {
            throw new InvalidDataException($"规则集内容不是 LIST（可能是网页）：{name}");
        }

        if (!text.Split('\n').Select(line => line.Trim()).Any(line => line.Length > 0 && line[0] is not ('#' or ';')))
        {
            throw new InvalidDataException($"规则集为空：{name}");
        }
    }

    /// <summary>
    /// Tries the local SOCKS inbound first when its port accepts a connection, then a direct
    /// connection, and rethrows the last error if both fail.
    /// </summary>
    private static async Task<byte[]> DownloadAsync(string url, CancellationToken token)
    {
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        List<IWebProxy> routes = [];
        if (await PortOpen(port))
        {
            routes.Add(new WebProxy($"socks5://{IPAddress.Loopback}:{port}"));
        }

        // A null route means a direct connection with the proxy turned off.
        routes.Add(null);
        Exception last = null;
        foreach (var route in routes)
        {
            try
            {
                using HttpClient client = new(new SocketsHttpHandler
                {
                    Proxy = route,
                    UseProxy = route is not null,
                })
                {
                    Timeout = TimeSpan.FromSeconds(60),
                };
                client.DefaultRequestHeaders.UserAgent.TryParseAdd(Utils.GetVersion(false));
                return await client.GetByteArrayAsync(url, token);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                last = ex;
            }
        }

        throw last ?? new IOException($"规则集下载失败：{url}");
    }

    /// <summary>
    /// A 2-second connect probe to loopback; any failure, timeout included, reports the port as
    /// closed.
    /// </summary>
    private static async Task<bool> PortOpen(int port)
    {
        try
        {
            using TcpClient socket = new();
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
            await socket.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes only 12-hex-digit directories the index does not reference. It returns early when
    /// the index is empty, so an unreadable index deletes nothing. Errors are logged, not thrown.
    /// </summary>
    public static void Cleanup()
    {
        try
        {
            if (!Directory.Exists(Root))
            {
                return;
            }

            var referenced = LoadIndex().Values.Select(entry => entry.Dir).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (referenced.Count == 0)
            {
                return;
            }

            foreach (var directory in Directory.GetDirectories(Root))
            {
                var hash = Path.GetFileName(directory);
                if (hash.Length != 12 || !hash.All(Uri.IsHexDigit) || referenced.Contains(hash))
                {
                    continue;
                }

                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Keep a file in use by another session until the next update.
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Velo rule set cleanup", ex);
        }
    }

    /// <summary>
    /// Dir is the hash directory name; UpdatedUtc is when the list was last fetched successfully.
    /// </summary>
    public sealed record Entry(string Dir, DateTime UpdatedUtc);

    /// <summary>
    /// Failed holds the URL for lists with an unusable name and the file name without ".list" for
    /// lists that failed to download or validate.
    /// </summary>
    public sealed record UpdateResult(int Updated, int Unchanged, List<string> Failed);
}
