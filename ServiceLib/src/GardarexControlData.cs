/*
 * Turns the client's runtime state into JSON rows and objects for the headless control commands,
 * and resolves a user's server query to a single id. Status, Servers and Subs each build a fresh
 * node from the values passed in and keep no state between calls. The private helpers carry the
 * shared rules: Country normalises codes, Time formats Unix seconds, and ServerName, SubName and
 * StripFlags keep addresses, ports, keys and flag emoji out of display names. FindServer returns a
 * machine code plus localised text instead of throwing when nothing or too much matches.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;

namespace ServiceLib;

/// <summary>
/// Shaping for the headless control API: raw runtime state in, the documented JSON out.
/// </summary>
public static class GardarexControlData
{
    #region first-run

    /// <summary>The machine-readable verdict of an action's settled result.</summary>
    public static string Verdict(EV2pnVerdict verdict)
    {
        // The discard arm catches CheckProblem and any other value, so an unlisted verdict reads
        // as "check-problem".
        return verdict switch
        {
            EV2pnVerdict.KillSwitch => "kill-switch",
            EV2pnVerdict.CoreStopped => "core-stopped",
            EV2pnVerdict.CoreFailed => "core-failed",
            EV2pnVerdict.Off => "off",
            EV2pnVerdict.Reconnecting => "reconnecting",
            EV2pnVerdict.Connecting => "connecting",
            EV2pnVerdict.Checking => "checking",
            EV2pnVerdict.LocalOnly => "local-only",
            EV2pnVerdict.VpnConnected => "vpn-connected",
            EV2pnVerdict.ProxyConnected => "proxy-connected",
            _ => "check-problem",
        };
    }

    /// <summary>
    /// Maps a routing id to the display name of the matching known route, with "none" for no
    /// routing and "custom" for an id that has no named route.
    /// </summary>
    public static string RouteName(string routingId)
    {
        if (routingId.IsNullOrEmpty())
        {
            return "none";
        }
        // A null Name, as when no entry of Routes has this id, falls back to "custom".
        return GardarexControlProtocol.Routes.FirstOrDefault(r => r.Setting == routingId).Wire ?? "custom";
    }

    /// <summary>
    /// The reverse direction for presets: any preset besides the two named ones selects the
    /// all-traffic route id.
    /// </summary>
    public static string RouteId(EV2pnPreset preset)
    {
        return preset switch
        {
            EV2pnPreset.RussiaDirect => "gardarex-ru-direct",
            EV2pnPreset.BlockedOnly => "gardarex-blocked-only",
            _ => "gardarex-all",
        };
    }

    /// <summary>
    /// The documented <c>status</c> shape. <paramref name="check"/> may disagree with
    /// <paramref name="snapshot"/> mid-transition: <see cref="GardarexConnectionVerdict"/>'s
    /// rules decide which one gets to speak.
    /// </summary>
    public static JsonObject Status(
        GardarexConnectionSnapshot snapshot,
        AvailabilityCheckResult check,
        DateTime? checkedAt,
        bool preferTun,
        ProfileItem? server,
        string country,
        string routingId,
        GardarexCoreError? coreError = null)
    {
        // Both kind and verdict come from the snapshot alone; the separate check result only adds
        // the optional check node below.
        var (kind, verdict) = GardarexConnectionVerdict.Of(snapshot);
        // Anything but Unprotected counts as connected, so this stays true at every protected
        // level, not just a full connection.
        var connected = GardarexConnectionVerdict.Protection(snapshot) != EV2pnProtection.Off;
        var o = new JsonObject
        {
            ["connected"] = connected,
            ["verdict"] = Verdict(verdict),
            ["kind"] = kind.ToString().ToLowerInvariant(),
            // TUN only once the platform actually brought it up; before that the
            // service's intent speaks, like the settled result says it will.
            ["mode"] = (connected ? snapshot.EnableTun : preferTun) ? "vpn" : "proxy",
            ["server"] = server is null ? null : new JsonObject
            {
                ["id"] = server.IndexId,
                ["name"] = ServerName(server),
                ["country"] = Country(country),
                ["protocol"] = server.ConfigType.ToString(),
            },
            ["route"] = RouteName(routingId),
            ["killSwitchHolding"] = snapshot.KillSwitchHolding,
            ["core"] = snapshot.Core.ToString(),
            ["settled"] = verdict switch
            {
                EV2pnVerdict.Reconnecting or EV2pnVerdict.Connecting or EV2pnVerdict.Checking => false,
                EV2pnVerdict.CheckProblem => snapshot.Check != default,
                _ => true,
            },
        };

        // failureReason is nested under failure, so a core error code alone, with no failure
        // recorded, is never reported.
        if (snapshot.Failure != EV2pnFailure.None)
        {
            o["failure"] = snapshot.Failure.ToString();
            if (coreError?.Code is { } code)
            {
                o["failureReason"] = code;
            }
        }
        // An Unknown check is left out completely rather than sent as an empty object.
        if (check.State != AvailabilityState.Unknown)
        {
            var checkNode = new JsonObject
            {
                ["state"] = check.State.ToString(),
            };
            // Latency is sent only for an available result; a failed check carries its state and
            // any HTTP status, never a time.
            if (check.IsAvailable)
            {
                checkNode["ms"] = check.Time;
            }
            if (check.HttpStatus is { } httpStatus)
            {
                checkNode["httpStatus"] = httpStatus;
            }
            if (checkedAt is { } at)
            {
                // Converted to UTC first so the literal Z suffix is accurate, for example 2:05 PM
                // local at UTC+3 is written as 11:05 UTC.
                checkNode["at"] = at.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            }
            o["check"] = checkNode;
        }

        return o;
    }

    #endregion

    #region servers

    /// <summary>
    /// One row per profile. Friendly names are derived from the node's own remarks
    /// rather than trusted blindly, so the rows do not advertise the user's exit addresses.
    /// </summary>
    public static JsonArray Servers(
        IEnumerable<ProfileItem> servers,
        IReadOnlyDictionary<string, ProfileExItem> tests,
        IReadOnlyDictionary<string, string> subNames,
        Func<ProfileItem, string> country,
        string activeId,
        string? onlyCountry)
    {
        var rows = new JsonArray();
        foreach (var s in servers)
        {
            // Normalised before filtering, so a server whose country can't be resolved gives null
            // and never matches a non-null onlyCountry.
            var c = Country(country(s));
            // The filter compares case-insensitively, so "de" matches a server normalised to "DE".
            if (onlyCountry is not null && !string.Equals(c, onlyCountry, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var ex = tests.GetValueOrDefault(s.IndexId);
            // A server with no test entry gets 0 and is shown as untested; a negative delay means
            // the last test failed, and only a positive one is sent as delayMs.
            var delay = ex?.Delay ?? 0;
            rows.Add(new JsonObject
            {
                ["id"] = s.IndexId,
                ["name"] = ServerName(s),
                ["country"] = c,
                ["protocol"] = s.ConfigType.ToString(),
                ["delayMs"] = delay > 0 ? delay : null,
                ["test"] = delay > 0 ? "ok" : delay < 0 ? "failed" : "untested",
                ["favorite"] = ex?.IsFavorite ?? false,
                ["subscription"] = s.Subid.IsNotEmpty() ? subNames.GetValueOrDefault(s.Subid) : null,
                ["active"] = s.IndexId == activeId,
            });
        }
        return rows;
    }

    /// <summary>
    /// One row per subscription, named by <see cref="SubName"/>. Traffic is typed by
    /// provenance: panel numbers only when the panel reported them, an explicit
    /// <c>Total=0</c> answer reading as null (unlimited), never invented.
    /// </summary>
    public static JsonArray Subs(
        IReadOnlyList<SubItem> subs,
        Func<string, SubInfoItem?> info,
        IReadOnlyDictionary<string, int> counts)
    {
        var rows = new JsonArray();
        // An index loop because SubName needs the position for its "Subscription N" fallback.
        for (var i = 0; i < subs.Count; i++)
        {
            var s = subs[i];
            var si = info(s.Id);
            // The most recent update attempt is preferred, and the stored UpdateTime is used only
            // when no attempt time is recorded; Time turns 0 into null.
            var at = si?.LastAttemptTime > 0 ? si.LastAttemptTime : s.UpdateTime;
            var row = new JsonObject
            {
                ["id"] = s.Id,
                ["name"] = SubName(s, si, i),
                ["servers"] = counts.GetValueOrDefault(s.Id),
                ["enabled"] = s.Enabled,
                ["updated"] = Time(at),
                ["lastResult"] = (si?.LastResult ?? EV2pnSubUpdateResult.None).ToString(),
            };
            // Expiry and traffic fields appear only when the panel sent user info, so their
            // absence means not reported, not zero.
            if (si?.HasUserInfo == true)
            {
                row["expires"] = Time(si.Expire);
                // checked makes an overflowing sum throw OverflowException instead of wrapping to
                // a negative byte count.
                row["trafficUsedBytes"] = checked(si.Upload + si.Download);
                // A Total of 0 or below reads as unlimited and is sent as null.
                row["trafficTotalBytes"] = si.Total > 0 ? si.Total : null;
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// The server named by <paramref name="query"/>: an id, or a name compared
    /// case-insensitively — exact names win, a substring is taken only when it is
    /// unambiguous (a guess between two servers could connect somewhere unintended).
    /// On success the third item carries the server's name.
    /// </summary>
    public static (string? Id, string? Code, string? Text) FindServer(
        IReadOnlyList<(string Id, string Name)> servers, string query, GardarexControlText t = default)
    {
        // After trimming, an empty query is a substring of every name, so it picks the only server
        // when there is just one and is ambiguous otherwise.
        var q = query.Trim();
        var byId = servers.FirstOrDefault(s => s.Id == q);
        // With no id match FirstOrDefault yields the default tuple, whose Id is null.
        if (byId.Id is not null)
        {
            return (byId.Id, null, byId.Name);
        }
        var exact = servers.Where(s => string.Equals(s.Name, q, StringComparison.OrdinalIgnoreCase)).ToList();
        // Substring matching is tried only when no exact name exists, so a query of "DE" picks the
        // server named "DE" even when "DE-2" also exists, while several identical exact names stay
        // ambiguous.
        var matches = exact.Count > 0
            ? exact
            : servers.Where(s => s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 1)
        {
            return (matches[0].Id, null, matches[0].Name);
        }
        if (matches.Count == 0)
        {
            return (null, "not_found",
                t.T($"No server is called \"{q}\". \"v2pnctl servers\" lists them.",
                    $"Сервера «{q}» нет. Список серверов: v2pnctl servers."));
        }
        // Lists at most five candidates with their ids; for example, seven matches print five and
        // then an ellipsis.
        var names = string.Join(", ", matches.Take(5).Select(s => s.Name + " (" + s.Id + ")"))
            + (matches.Count > 5 ? ", …" : string.Empty);
        return (null, "ambiguous",
            t.T($"{matches.Count} servers fit \"{q}\": {names}. Give the id or the whole name.",
                $"Под «{q}» подходят несколько серверов ({matches.Count}): {names}. Укажите id или полное название."));
    }

    #endregion

    #region shaping

    private static string? Time(long unixSeconds)
    {
        // Zero or a negative value means unknown and becomes null; otherwise the result is a UTC
        // ISO-8601 stamp with second precision.
        return unixSeconds <= 0
            ? null
            : DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ",
                CultureInfo.InvariantCulture);
    }

    /// <summary>A two-letter code, or null — the "unresolved" marker, never an invented flag.</summary>
    private static string? Country(string code)
    {
        // Only exactly two ASCII letters pass: "us" becomes "US", while "USA", "" or null become
        // null.
        return code != null && code.Length == 2 && code.All(char.IsAsciiLetter) ? code.ToUpperInvariant() : null;
    }

    /// <summary>
    /// A remark with every address-like token removed, or a generated label when the
    /// node named itself after its own exit. Never empty: rows need something to show.
    /// </summary>
    public static string ServerName(ProfileItem server)
    {
        var name = StripFlags(server.Remarks);
        var extra = server.GetTransportExtra();
        // Every secret or endpoint field that could be echoed in the remark, including the port as
        // text, is replaced longest first, so Address "cdn.example.com" is removed whole before a
        // shorter Sni "example.com" could leave "cdn.…" behind.
        foreach (var s in new[]
                 {
                     server.Address, server.Password, server.Username, server.Sni, server.PublicKey,
                     server.ShortId, server.RequestHost, server.Path, extra.Host, extra.Path,
                     extra.GrpcAuthority, extra.GrpcServiceName, extra.KcpSeed,
                     server.Port > 0 ? server.Port.ToString(CultureInfo.InvariantCulture) : null,
                 }.Where(s => !string.IsNullOrEmpty(s))
                  .OrderByDescending(s => s!.Length))
        {
            name = name.Replace(s!, "…", StringComparison.OrdinalIgnoreCase);
        }
        name = name.Trim();
        return name.Length == 0 || name == "…" ? $"{server.ConfigType} server" : name;
    }

    /// <summary>
    /// The subscription's display name: the user's remark, then the panel's name, each
    /// skipped when it is or contains an address; otherwise "Subscription N" by position.
    /// </summary>
    public static string SubName(SubItem sub, SubInfoItem? info, int index)
    {
        var url = sub.Url?.Trim();
        var schemeAt = url?.IndexOf("://", StringComparison.Ordinal) ?? -1;
        var address = schemeAt >= 0 ? url![(schemeAt + 3)..] : url;
        foreach (var candidate in new[] { sub.Remarks, info?.PanelName })
        {
            var name = candidate?.Trim();
            // A candidate is rejected if it holds a scheme, any host-shaped token matched by
            // BareUrl, or the subscription's own address, so a remark that simply repeats the URL
            // falls through to the panel name.
            if (!string.IsNullOrEmpty(name) && !name.Contains("://", StringComparison.Ordinal) &&
                !BareUrl.IsMatch(name) && (string.IsNullOrEmpty(address) || !name.Contains(address, StringComparison.OrdinalIgnoreCase)))
            {
                return name;
            }
        }
        // The position is zero-based, so the first subscription reads "Subscription 1".
        return $"Subscription {index + 1}";
    }

    /// <summary>
    /// A server name is the remark with every regional-indicator symbol (flag emoji)
    /// removed — "US - Los Angeles" and "🇺🇸 US - Los Angeles" are the same node.
    /// </summary>
    private static string StripFlags(string? remarks)
    {
        if (remarks.IsNullOrEmpty())
        {
            return string.Empty;
        }
        var sb = new StringBuilder(remarks!.Length);
        // Runes are walked so each flag symbol, a surrogate pair in UTF-16, is judged and dropped
        // as one code point.
        foreach (var rune in remarks.EnumerateRunes())
        {
            // 0x1F1E6 to 0x1F1FF are the regional-indicator letters that pair up into flag emoji.
            if (rune.Value is < 0x1F1E6 or > 0x1F1FF)
            {
                sb.Append(rune.ToString());
            }
        }
        // Removing the flag can leave a leading separator, so "🇺🇸 | US" becomes "US" once the bar
        // and spaces are trimmed.
        return sb.ToString().Trim().TrimStart('|', '-', '·', ' ').Trim();
    }

    // A host-shaped token: dotted names ("example.com/path", "sub.a.io:8443"),
    // bracketed IPv6, dotted IPv4, and localhost. Deliberately conservative (TLD of
    // 2+ letters) so a remark like "DE-Premium-2" keeps its number.
    private static readonly System.Text.RegularExpressions.Regex BareUrl = new(
        @"(?<![\p{L}\p{N}-])(?:(?:[\p{L}\p{N}-]+\.)+[\p{L}]{2,}|(?:[0-9]{1,3}\.){3}[0-9]{1,3}|\[[0-9a-f:.]*:[0-9a-f:.]*\]|localhost(?=[:/]))(?![\p{L}\p{N}-])",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    #endregion
}
