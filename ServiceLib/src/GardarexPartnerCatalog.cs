/*
 * Validates partner-supplied JSON one element at a time: each public entry point takes a parsed
 * node or raw API bytes and passes each array element to a per-item parser, keeping only the
 * elements that pass. Every string goes through Plain (single line) or Lines (multi-line), which
 * strip control characters and enforce the character limits declared below. Action links go
 * through ActionLink, which admits only tg links, t.me, and hosts that GardarexPartnerTrust accepts.
 * The byte-array entry points return null for an unusable answer and a possibly empty list for a
 * valid one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// Строгая разборка partner.json. В файл умещаются сервера с подписями и четыре кнопки,
/// и он всё равно остаётся обычным статическим JSON, который поднимает любой сервер.
/// Что не прошло проверку, то отбрасывается по одному пункту, файл целиком не пропадает.
///
/// Стороннему JSON не верим ничему: длины границ, символы, схемы ссылок, множество действий.
/// </summary>
public static partial class GardarexPartnerCatalog
{
    /// <summary>
    /// Limits are counted in characters after control characters are stripped and the text is
    /// trimmed; some are also reused as scan caps on input arrays.
    /// </summary>
    public const int MaxServers = 300;
    public const int MaxActions = 4;
    public const int MaxGroup = 24;
    public const int MaxCity = 32;
    public const int MaxNote = 60;
    public const int MaxLabel = 24;
    public const int MaxScopeServers = 50;
    public const int MaxRecommended = 50;
    public const int MaxCardTitle = 60;
    public const int MaxCardText = 600;

    private const int MaxName = 128;
    private const int MaxHost = 253;
    private const int MaxPriority = 1000;

    /// <summary>
    /// An id starts with a lowercase ASCII letter or digit, followed by up to 31 lowercase letters,
    /// digits, underscores or hyphens, so it is at most 32 characters.
    /// </summary>
    private static readonly Regex ActionId = new("^[a-z0-9][a-z0-9_-]{0,31}$", RegexOptions.CultureInvariant);
    private static readonly Regex CountryCode = new("^[A-Za-z]{2}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Разбор массива серверов. live — живой ответ API, false — файл каталога.
    /// Просматривается не больше 600 пунктов, в результат идет не больше MaxServers.
    /// </summary>
    public static IReadOnlyList<GardarexServerNote> ParseServers(JsonNode node, bool live)
    {
        // A missing or non-array node yields an empty list, not null.
        if (node is not JsonArray servers)
        {
            return Array.Empty<GardarexServerNote>();
        }

        var notes = new List<GardarexServerNote>();
        // At most MaxCardText (600) elements are scanned, and non-object elements are skipped
        // silently; the count check stops at MaxServers accepted entries, so rejected entries use
        // no result slots.
        foreach (var item in servers.Take(MaxCardText).OfType<JsonObject>())
        {
            if (notes.Count >= MaxServers)
            {
                break;
            }
            if (ParseServer(item, live) is { } note)
            {
                notes.Add(note);
            }
        }

        return notes;
    }

    /// <summary>
    /// Каноничный ответ api/vpn/servers: JSON-объект с массивом "servers". Не объект,
    /// нет массива или битый JSON — null.
    /// </summary>
    public static IReadOnlyList<GardarexServerNote>? ParseServersAnswer(byte[] json)
    {
        try
        {
            // Null covers a non-object root, a missing or non-array "servers" key, and the three
            // listed exception kinds; other exceptions propagate, and an array with no valid
            // entries still gives an empty list.
            return (JsonNode.Parse(json) as JsonObject)?["servers"] is JsonArray servers
                ? ParseServers(servers, live: true)
                : null;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or System.InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Каноничный ответ api/vpn/recommend: "servers" — массив имен. Просматривается не больше
    /// 100 пунктов, в результат идет не больше 50; пустые, длинные и повторы отбрасываются
    /// поштучно.
    /// </summary>
    public static IReadOnlyList<string>? ParseRecommendAnswer(byte[] json)
    {
        try
        {
            if ((JsonNode.Parse(json) as JsonObject)?["servers"] is not JsonArray servers)
            {
                return null;
            }

            // Only the first 100 raw elements are considered, invalid ones included; duplicates
            // are removed by ordinal comparison before the final Take, so for example 100 elements
            // holding 70 distinct valid names yield the first 50 in order.
            return servers
                .Take(100)
                .Select(n => Plain(n, MaxHost))
                .Where(s => s is not null)
                .Select(s => s!)
                .Distinct(StringComparer.Ordinal)
                .Take(MaxRecommended)
                .ToList();
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or System.InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Каноничный ответ api/vpn/card: одна карточка. Текст обязателен, без него ответ не
    /// считается карточкой; переносы сохраняются, длинный текст сокращается. Заголовок
    /// необязателен.
    /// </summary>
    public static GardarexPartnerCard? ParseCardAnswer(byte[] json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject item)
            {
                return null;
            }
            // Missing or blank text rejects the whole card, whereas a bad or absent title only
            // becomes null.
            if (Lines(item["text"], MaxCardText) is not { } text)
            {
                return null;
            }
            // With cut, a 75-character title becomes its first 59 characters plus an ellipsis, 60
            // in total.
            return new GardarexPartnerCard(Plain(item["title"], MaxCardTitle, cut: true), text);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or System.InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// До четырех кнопок, повторы по id отбрасываются. info.card и connect.recommend без api
    /// отбрасываются поштучно.
    /// </summary>
    public static IReadOnlyList<GardarexPartnerAction> ParseActions(JsonNode node, GardarexPartnerListing listing, bool hasApi)
    {
        if (node is not JsonArray actions)
        {
            return Array.Empty<GardarexPartnerAction>();
        }

        var result = new List<GardarexPartnerAction>();
        // Only the first MaxCity (32) elements are examined; the loop stops at four accepted
        // actions, and a later action reusing an accepted id is dropped, so the first occurrence
        // wins.
        foreach (var item in actions.Take(MaxCity).OfType<JsonObject>())
        {
            if (result.Count >= MaxActions)
            {
                break;
            }
            if (ParseAction(item, listing, hasApi) is { } action &&
                result.All(existing => existing.Id != action.Id))
            {
                result.Add(action);
            }
        }

        return result;
    }

    /// <summary>
    /// url кнопки: tg-ссылка, https только для доверенного хоста (тот же gate, что у новостей),
    /// либо t.me. Без логина в ссылке.
    /// </summary>
    public static string? ActionLink(GardarexPartnerListing listing, string? url)
    {
        var uri = Utils.TryUri(url?.Trim() ?? string.Empty);
        // Any link that TryUri cannot parse is refused, and so is any link that carries user info
        // before the host.
        if (uri is null || uri.UserInfo.Length > 0)
        {
            return null;
        }

        // tg links are returned as the trimmed input text, not re-serialized from the parsed Uri.
        if (uri.Scheme == "tg")
        {
            return (url ?? string.Empty).Trim();
        }
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        // The t.me comparison ignores case and a trailing dot; any other host is decided by
        // DomainAllowed on the full normalized URI.
        if (uri.IdnHost.TrimEnd('.').ToLowerInvariant() != "t.me" && !GardarexPartnerTrust.DomainAllowed(listing, uri.ToString()))
        {
            return null;
        }

        // The result is the Uri's own string form, not the caller's raw text.
        return uri.ToString();
    }

    private static GardarexPartnerAction? ParseAction(JsonObject item, GardarexPartnerListing listing, bool hasApi)
    {
        var id = Plain(item["id"], MaxCity);
        var label = Plain(item["label"], MaxLabel);
        var kind = Plain(item["do"], MaxCity);
        // Id, label and kind are mandatory, and kind must be listed in GardarexActionKinds.All; if any
        // of these fails, the whole action is dropped.
        if (id is null || !ActionId.IsMatch(id) || label is null || kind is null || !GardarexActionKinds.All.Contains(kind))
        {
            return null;
        }
        // An unknown or overlong icon is cleared rather than rejecting the action.
        var icon = Plain(item["icon"], 16);
        if (icon is not null && !GardarexActionIcons.All.Contains(icon))
        {
            icon = null;
        }

        var action = new GardarexPartnerAction(id, label, icon, kind);
        switch (kind)
        {
            case "connect.best":
                // A missing strategy defaults to "ping"; an unknown strategy or a malformed scope
                // rejects the action.
                var strategy = Plain(item["strategy"], 16) ?? "ping";
                if (!GardarexStrategies.All.Contains(strategy) || !Scope(item["scope"], out var scope))
                {
                    return null;
                }
                return action with { Strategy = strategy, Scope = scope };

            case "connect.recommend":
                // This kind needs hasApi and a purpose listed in GardarexPurposes.All.
                if (!hasApi || Plain(item["purpose"], 16) is not { } purpose || !GardarexPurposes.All.Contains(purpose))
                {
                    return null;
                }
                return action with { Purpose = purpose };

            case "connect.server":
                return Plain(item["server"], MaxHost) is { } server ? action with { Server = server } : null;

            case "connect.group":
                return Plain(item["group"], MaxGroup) is { } group ? action with { Group = group } : null;

            case "open.link":
                // A URL longer than 2048 characters fails Plain, so the action is dropped before
                // ActionLink runs.
                return ActionLink(listing, Plain(item["url"], 2048)) is { } link ? action with { Url = link } : null;

            case "info.card":
                return hasApi ? action : null;

            // The remaining allowed kinds need no extra fields and are kept as parsed.
            default:
                return action;
        }
    }

    private static bool Scope(JsonNode? node, out GardarexActionScope? scope)
    {
        scope = null;
        // An absent scope is accepted and leaves scope null; a present but non-object scope
        // returns false and rejects the action.
        if (node is null)
        {
            return true;
        }
        if (node is not JsonObject item)
        {
            return false;
        }

        var group = Plain(item["group"], MaxGroup);
        var purpose = Plain(item["purpose"], 16);
        // A listed purpose must be known, while an overlong or blank group just becomes null
        // without failing.
        if (purpose is not null && !GardarexPurposes.All.Contains(purpose))
        {
            return false;
        }
        // Names come from an array or a single string; each is trimmed and kept only if it is 1 to
        // 253 characters, then duplicates are dropped and the list is capped at 50.
        var servers = Strings(item["servers"])
            .Select(s => s.Trim())
            .Where(s => s.Length is > 0 and <= MaxHost)
            .Distinct()
            .Take(MaxScopeServers)
            .ToList();
        scope = new GardarexActionScope(group, purpose, servers);
        // When the record reports IsEmpty, the scope collapses to null, so an empty object ends up
        // the same as an absent scope.
        if (scope.IsEmpty)
        {
            scope = null;
        }

        return true;
    }

    /// <summary>
    /// Однострочное поле: управляющие символы убираются, пустое и слишком длинное — отказ.
    /// cut=true — длиннее max сокращается с многоточием, а не отбрасывается.
    /// </summary>
    private static string? Plain(JsonNode? node, int max, bool cut = false)
    {
        // Non-string JSON values such as numbers or booleans fail TryGetValue and count as
        // missing.
        if (node is not JsonValue value || !value.TryGetValue(out string? raw))
        {
            return null;
        }

        // Control characters are removed before trimming and measuring, so an inner tab simply
        // disappears; with max 24, a 30-character value gives null, or 23 characters plus "…" when
        // cut is set.
        raw = new string(raw.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (raw.Length == 0)
        {
            return null;
        }
        // max — порог в символах (как maxLength в схеме), не в байтах.
        return raw.Length <= max
            ? raw
            : cut ? string.Concat(raw.AsSpan(0, max - 1), "…") : null;
    }

    /// <summary>
    /// Многострочный текст: переносы сохраняются, переносы CRLF нормализуются, длины режутся.
    /// </summary>
    private static string? Lines(JsonNode? node, int max)
    {
        if (node is not JsonValue value || !value.TryGetValue(out string? raw))
        {
            return null;
        }

        // Of all control characters only \n is kept, so a lone \r vanishes instead of becoming a
        // line break.
        var body = new string(raw.Replace("\r\n", "\n").Where(c => c == '\n' || !char.IsControl(c)).ToArray()).Trim();
        // Runs of three or more newlines shrink to one blank line, for example "a\n\n\n\nb"
        // becomes "a\n\nb".
        body = Regex.Replace(body, "\n{3,}", "\n\n").Trim();
        if (body.Length == 0)
        {
            return null;
        }

        // An overlong body keeps max−1 characters plus an ellipsis, so 700 characters at max 600
        // become 599 plus "…".
        return body.Length <= max ? body : string.Concat(body.AsSpan(0, max - 1), "…");
    }

    /// <summary>
    /// Строки из JSON: массив (не больше 64 элементов) или одна строка; пустые отбрасываются.
    /// </summary>
    private static IEnumerable<string> Strings(JsonNode? node) => node switch
    {
        JsonArray array => array.Take(64).Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).Where(s => s.IsNotEmpty()).Cast<string>(),
        JsonValue v when v.TryGetValue(out string? s) && s.IsNotEmpty() => [s],
        _ => []
    };

    private static int? Int(JsonNode? node)
    {
        if (node is not JsonValue value || !value.TryGetValue(out int result))
        {
            return null;
        }
        return result;
    }

    private static bool? Bool(JsonNode? node)
    {
        if (node is not JsonValue value || !value.TryGetValue(out bool result))
        {
            return null;
        }
        return result;
    }
}
