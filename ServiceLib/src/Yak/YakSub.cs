using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Models.Dto;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib.Yak;

/// <summary>
/// Helpers for the Yak subscription: main and fallback URLs, stored subscription-userinfo, ping endpoints and separator detection.
/// </summary>
public static class YakSub
{
    /// <summary>Failover origin serving the same paths as the main subscription host.</summary>
    private const string FallbackPrefix = "https://s.fallback.example/";

    /// <summary>
    /// Also used as the listen address in UseLocalPort.
    /// </summary>
    private const string SeparatorAddress = "127.0.0.1";
    private const int SeparatorPort = 1;

    public static string? FallbackUrl(string? url)
    {
        var current = YakPay.CurrentSubUrl(url);
        return current is null || !current.StartsWith(YakPay.SubPrefix, StringComparison.OrdinalIgnoreCase) ? null
            : FallbackPrefix + current[YakPay.SubPrefix.Length..];
    }

    /// <summary>Canonical source URL: fallback URLs map back to the main host with the same path;<br/>
    /// others go through <c>YakPay.CurrentSubUrl</c> and stay unchanged when it yields nothing.</summary>
    public static string MainUrl(string url)
    {
        string main;
        // Fallback URLs skip CurrentSubUrl, and the prefix match ignores case.
        if (url.StartsWith(FallbackPrefix, StringComparison.OrdinalIgnoreCase))
        {
            main = YakPay.SubPrefix + url[FallbackPrefix.Length..];
        }
        else
        {
            var current = YakPay.CurrentSubUrl(url);
            if (current is null)
            {
                return url;
            }
            main = current;
        }
        return main;
    }

    /// <summary>Reply timeout for the main host.</summary>
    public static readonly TimeSpan MainTimeout = TimeSpan.FromSeconds(9);

    /// <summary>Parsed <c>subscription-userinfo</c> header: traffic bytes and expiry.<br/>
    /// Stored device-locally, keyed by subscription url.</summary>
    public sealed record UserInfo(long Upload, long Download, long Total, long Expire)
    {
        public long Used => Upload + Download;
        /// <summary>
        /// A total of zero or below means no traffic cap.
        /// </summary>
        public bool Unlimited => Total <= 0;
        /// <summary>
        /// An expire of zero or below means no expiry date.
        /// </summary>
        public DateTime? ExpireAt => Expire > 0 ? DateTimeOffset.FromUnixTimeSeconds(Expire).UtcDateTime : null;
    }

    public static UserInfo? ParseUserInfo(string header)
    {
        if (header.IsNullOrEmpty())
        {
            return null;
        }
        // Each part is split at its first '=' only. Keys are trimmed and lowercased, and a value
        // that isn't a number becomes 0. For example, "upload=10; download=20; total=0" gives Used
        // 30 and Unlimited.
        var parts = header.Split(';').Select(p => p.Split('=', 2))
            .Where(kv => kv.Length == 2)
            .ToDictionary(kv => kv[0].Trim().ToLowerInvariant(), kv => long.TryParse(kv[1].Trim(), out var v) ? v : 0L);
        // A header with no key=value pair gives null. A missing key reads as 0.
        return parts.Count == 0 ? null : new UserInfo(
            parts.GetValueOrDefault("upload"), parts.GetValueOrDefault("download"), parts.GetValueOrDefault("total"), parts.GetValueOrDefault("expire"));
    }

    private static readonly object UserInfoLock = new();

    private static string UserInfoFile => Utils.GetConfigPath("yak_subinfo.json");

    public static void StoreUserInfo(string url, string? header)
    {
        // Only headers that parse are kept. The raw header is stored and parsed again on load.
        if (ParseUserInfo(header ?? "") is null)
        {
            return;
        }
        try
        {
            // The lock keeps the read-modify-write of the file whole between threads of this
            // process.
            lock (UserInfoLock)
            {
                var map = ReadUserInfos();
                // Keying by MainUrl lets the main and fallback URLs of one subscription share an
                // entry.
                map[MainUrl(url.TrimEx())] = header!;
                File.WriteAllText(UserInfoFile, System.Text.Json.JsonSerializer.Serialize(map));
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakSub userinfo", ex);
        }
    }

    public static UserInfo? LoadUserInfo(string? url)
    {
        if (url.IsNullOrEmpty())
        {
            return null;
        }
        lock (UserInfoLock)
        {
            return ReadUserInfos().TryGetValue(MainUrl(url.TrimEx()), out var header) ? ParseUserInfo(header) : null;
        }
    }

    private static Dictionary<string, string> ReadUserInfos()
    {
        try
        {
            // A missing or unreadable file gives an empty map. The next store then rewrites the
            // file holding only the new entry.
            return File.Exists(UserInfoFile)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(UserInfoFile)) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>Human-readable size with Russian units, e.g. "18,4 ГБ".</summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        var value = (double)bytes;
        var index = 0;
        // Scaling stops at ТБ. For example, 1536 gives "1,5 КБ", and values under 1024 print as
        // whole bytes.
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        // The ru-RU culture puts a comma before the decimal digit.
        return index == 0 ? $"{bytes} {units[0]}" : string.Format(new System.Globalization.CultureInfo("ru-RU"), "{0:0.0} {1}", value, units[index]);
    }

    /// <summary>Endpoint to probe for a profile: its own address and port, or for a custom config<br/>
    /// the server of the first proxy outbound that has both.</summary>
    public static (string Address, int Port)? Endpoint(ProfileItemModel item)
    {
        if (item.ConfigType != EConfigType.Custom)
        {
            return item.Address.IsNotEmpty() && item.Port > 0 ? (item.Address, item.Port) : null;
        }
        try
        {
            // For custom profiles Address is a file path. It is tried as given, then under the
            // config folder. Any read or parse error ends in null.
            var text = File.ReadAllText(File.Exists(item.Address) ? item.Address : Utils.GetConfigPath(item.Address));
            if (JsonUtils.ParseJson(text) is JsonObject config && config["outbounds"] is JsonArray outbounds)
            {
                foreach (var outbound in outbounds.OfType<JsonObject>())
                {
                    var protocol = outbound["protocol"]?.ToString();
                    // Outbounds with no protocol, and the non-proxy kinds listed here, are
                    // skipped.
                    if (protocol is not (null or "freedom" or "blackhole" or "dns" or "loopback"))
                    {
                        var settings = outbound["settings"];
                        // The server is taken from the first vnext entry, else the first servers
                        // entry, else the settings object itself.
                        var endpoint = settings?["vnext"]?[0] ?? settings?["servers"]?[0] ?? settings;
                        var address = endpoint?["address"]?.ToString();
                        var port = endpoint?["port"] is JsonValue pv && pv.TryGetValue<int>(out var p) ? p : 0;
                        if (address.IsNotEmpty() && port > 0)
                        {
                            return (address, port);
                        }
                    }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Country names (Russian and English) to ISO codes.</summary>
    private static readonly Dictionary<string, string> NameIso = new()
    {
        ["германия"] = "DE", ["финляндия"] = "FI", ["эстония"] = "EE", ["нидерланды"] = "NL", ["польша"] = "PL", ["сша"] = "US", ["швеция"] = "SE",
        ["germany"] = "DE", ["finland"] = "FI", ["estonia"] = "EE", ["netherlands"] = "NL", ["poland"] = "PL", ["usa"] = "US", ["sweden"] = "SE",
    };

    /// <summary>Upstream status from a map keyed by country code: the leading flag or the name after '·' gives the<br/>
    /// country; "Auto" names are up when any country is. null ⇒ unknown (no status map, or a name the map<br/>
    /// doesn't recognize)</summary>
    public static bool? IsUp(string? remarks, Dictionary<string, bool>? status)
    {
        if (status is not { Count: > 0 } || string.IsNullOrWhiteSpace(remarks))
        {
            return null;
        }
        var name = remarks.Trim();
        string? regional = null;
        // The name may start with a flag emoji (two regional-indicator symbols), which gives the country code directly.
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(name);
        // A flag is two regional-indicator symbols, each a surrogate pair, so it is 4 UTF-16 chars
        // in one text element.
        if (enumerator.MoveNext() && enumerator.Current is string leading && leading.Length == 4 && char.IsSurrogatePair(leading, 0) && char.IsSurrogatePair(leading, 2))
        {
            // 0x1F1E6 is regional indicator A. For example, the flag for Germany gives 3 and 4,
            // which make "DE".
            var hi = char.ConvertToUtf32(leading, 0) - 0x1F1E6;
            var lo = char.ConvertToUtf32(leading, 2) - 0x1F1E6;
            if (hi is >= 0 and < 26 && lo is >= 0 and < 26)
            {
                regional = $"{(char)('A' + hi)}{(char)('A' + lo)}";
                name = name[leading.Length..].Trim();
            }
        }
        var split = name.IndexOf('·');
        var city = (split >= 0 ? name[(split + 1)..] : name).Trim().ToLowerInvariant();
        // A flag reading "FM" is treated like no flag, so the name decides. For example, "X ·
        // Германия" gives "DE".
        var iso = regional is null or "FM" ? (NameIso.TryGetValue(city, out var code) ? code : null) : regional;
        if (iso is not null)
        {
            // A recognised country that is absent from the status map gives null, not false.
            return status.TryGetValue(iso, out var up) ? up : null;
        }
        // "Auto" is matched on the text after '·', or on a whole name starting with "авто".
        return city.StartsWith("авто") || city.StartsWith("auto") || name.ToLowerInvariant().StartsWith("авто") ? status.Values.Any(v => v) : null;
    }

    /// <summary>TCP connect time to the profile's endpoint in ms; -1 when the upstream is known down,
    /// there is no endpoint, or the connect fails within 2 seconds.</summary>
    public static async Task<int> PingAsync(ProfileItemModel item, Dictionary<string, bool>? status = null)
    {
        // Only a known-down upstream skips the probe. An unknown status still probes.
        if ((IsUp(item.Remarks, status) is false) || Endpoint(item) is not { } endpoint)
        {
            return -1;
        }
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            // The 2-second cancel surfaces as an exception, which the catch turns into -1.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await tcp.ConnectAsync(endpoint.Address, endpoint.Port, cts.Token);
            // The result is at least 1, so success never reads as 0.
            return (int)Math.Max(1, sw.ElapsedMilliseconds);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Entries are never removed here, so a config changed after its first check keeps its cached
    /// answer.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> SeparatorFiles = new();
    public const string UserInfoHeader = "subscription-userinfo";

    /// <summary>The separator signature: 127.0.0.1:1</summary>
    public static bool IsSeparator(string address, int port) => address == SeparatorAddress && port == SeparatorPort;

    /// <summary>A full config is a separator when it has proxy outbounds and all of them point at the separator endpoint</summary>
    public static bool IsSeparatorConfig(JsonObject config) =>
        config["outbounds"] is JsonArray outbounds
        && outbounds.OfType<JsonObject>().Where(o => o["protocol"]?.ToString() is not (null or "freedom" or "blackhole" or "dns" or "loopback")).ToList() is { Count: > 0 } real
        && real.All(o => (o["settings"]?["vnext"]?[0] ?? o["settings"]?["servers"]?[0] ?? o["settings"])?["port"] is JsonValue pv && pv.TryGetValue<int>(out var p) && IsSeparator((o["settings"]?["vnext"]?[0] ?? o["settings"]?["servers"]?[0] ?? o["settings"])?["address"]?.ToString() ?? "", p));

    /// <summary>Whether the profile is a separator: by its address and port, or for a custom profile by the config<br/>
    /// file its Address names (a raw path, else relative to the config folder; cached per file)</summary>
    public static bool IsSeparator(ProfileItemModel item)
    {
        if (item.ConfigType != EConfigType.Custom)
        {
            return IsSeparator(item.Address, item.Port);
        }
        // A null Address is cached under "".
        return SeparatorFiles.GetOrAdd(item.Address ?? "", file =>
        {
            try
            {
                var full = File.Exists(file) ? file : Utils.GetConfigPath(file);
                // A missing file gives false, and that false is cached too.
                return File.Exists(full) && JsonUtils.ParseJson(File.ReadAllText(full)) is JsonObject config && IsSeparatorConfig(config);
            }
            catch
            {
                return false;
            }
        });
    }

    /// <summary>Turns the config's first socks/http/mixed inbound into a no-auth mixed inbound on 127.0.0.1 at the app's<br/>
    /// local socks port and removes the other such inbounds</summary>
    public static void UseLocalPort(string fileName)
    {
        try
        {
            var text = File.ReadAllText(fileName);
            if (JsonUtils.ParseJson(text) is not JsonObject config || config["inbounds"] is not JsonArray inbounds)
            {
                return;
            }
            // The inbound kept is the first of these in array order.
            var all = inbounds.OfType<JsonObject>().Where(i => i["protocol"]?.ToString() is "socks" or "http" or "mixed").ToList();
            if (all.Count == 0)
            {
                return;
            }
            var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
            var openInbound = all[0];
            // The inbound listens on loopback only.
            openInbound["listen"] = SeparatorAddress;
            openInbound["port"] = port;
            openInbound["protocol"] = "mixed";
            // This replaces the old settings, so any accounts on the inbound are dropped.
            openInbound["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true };
            foreach (var extra in all.Skip(1))
            {
                inbounds.Remove(extra);
            }
            File.WriteAllText(fileName, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakSub local port", ex);
        }
    }
}
