/*
 * Turns the per-subscription info a server sends into what the server list shows and what start-up
 * does. Banner combines the expiry and info notes, with expiry first. Preference helpers merge the
 * server's flags with the user's own settings unless the subscription is locked. StartPlan and
 * PickServer decide the start-up connection, and MovedUrl with WithHost accepts a subscription
 * move only to a new host the partner allows. NaturalComparer supplies the name order for the
 * alphabet sort.
 */
namespace ServiceLib;

/// <summary>
/// A banner above the server list
/// </summary>
public sealed record SubBanner(string Text, string Tone, string? ButtonText, string? ButtonUrl, bool IsExpiry);

/// <summary>
/// What the start's autoconnection would do: the subscription and its mode
/// </summary>
public sealed record SubAutoconnectPlan(string SubId, string Type);

/// <summary>
/// The defaults of a subscription without preferences of its own
/// </summary>
public static class GardarexSubDefaults
{
    /// <summary>
    /// How long before its end a subscription may nag: a deadline further away
    /// than this gets no banner
    /// </summary>
    public const int ExpiryDays = 3;

    /// <summary>
    /// The announcement text: announce first, then the notices, one per line;
    /// null when both are empty
    /// </summary>
    public static string? AnnounceText(SubInfoItem? info)
    {
        // Parts are trimmed before filtering, so whitespace-only text is dropped; " Hi " with no
        // notices gives "Hi".
        List<string> parts = [.. new[] { info?.Announce?.Trim(), info?.Notices?.Trim() }.Where(t => t.IsNotEmpty())!];
        return parts.Count == 0 ? null : string.Join('\n', parts);
    }

    /// <summary>
    /// The one banner above the connected server list: the ending subscription,
    /// otherwise its own note, otherwise nothing
    /// </summary>
    public static SubBanner? Banner(SubInfoItem? info, DateTimeOffset now)
    {
        // An ending subscription hides its info note, so at most one banner shows.
        return ExpiryBanner(info, now) ?? InfoBanner(info);
    }

    /// <summary>
    /// The expiry note: null when the subscription shows no end, the server
    /// withholds the notice, or the end is more than <see cref="ExpiryDays" /> out
    /// </summary>
    /// <remarks>
    /// An end past the last second a DateTimeOffset can hold counts as none:
    /// converting it would throw on a date the server dreamed up
    /// </remarks>
    public static SubBanner? ExpiryBanner(SubInfoItem? info, DateTimeOffset now)
    {
        // A negative ExpiryNotice suppresses the note; the bound check runs before the conversion,
        // which therefore never gets an out-of-range value.
        if (info == null || info.Expire <= 0 || info.ExpiryNotice < 0 || info.Expire > 253402300799)
        {
            return null;
        }
        var left = DateTimeOffset.FromUnixTimeSeconds(info.Expire) - now;
        // Expiry 2.5 days from now leaves left at 2.5 days, which is not over 3, so a banner
        // follows; 3.5 days returns null.
        if (left > TimeSpan.FromDays(ExpiryDays))
        {
            return null;
        }
        // TotalDays truncates toward zero: 2.5 days gives 2 and 0.5 gives 0; left is at most three
        // days here.
        var days = checked((int)left.TotalDays);
        // Server wording overrides everything; the ended check comes before the day counts because
        // a lapsed end also truncates to 0.
        var text = info.ExpiryText.IsNotEmpty() ? info.ExpiryText
            : left <= TimeSpan.Zero ? ResUI.GardarexSubEnded
            : days < 1 ? ResUI.GardarexSubEndsWithinDay
            : days == 1 ? ResUI.GardarexSubEndsInOneDay
            : string.Format(ResUI.GardarexSubEndsInDays, days);
        // The button falls back to the web page; with neither, url is null and the banner has no
        // button.
        var url = info.ExpiryButtonUrl.IsNotEmpty() ? info.ExpiryButtonUrl
            : info.WebPageUrl.IsNotEmpty() ? info.WebPageUrl
            : null;
        // Button text is set only with a url, so text and url are both present or both null.
        var text2 = url == null ? null : info.ExpiryButtonText.IsNotEmpty() ? info.ExpiryButtonText : ResUI.GardarexSubRenew;
        return new SubBanner(text, "attention", text2, url, IsExpiry: true);
    }

    /// <summary>
    /// The subscription's own standing note (anything the server words itself,
    /// with its tone), null when there is none
    /// </summary>
    public static SubBanner? InfoBanner(SubInfoItem? info)
    {
        // The comparison with true also catches a null info, since the conditional access then
        // yields null.
        if (info?.InfoText.IsNotEmpty() != true)
        {
            return null;
        }
        var url = info.InfoButtonUrl.IsNotEmpty() ? info.InfoButtonUrl : null;
        var text = url == null ? null : info.InfoButtonText.IsNotEmpty() ? info.InfoButtonText : ResUI.GardarexSubMore;
        // Any tone other than the three known ones, null included, becomes "info", so the view
        // only ever gets these values.
        return new SubBanner(info.InfoText, info.InfoTone is "attention" or "info" or "ok" ? info.InfoTone! : "info", text, url, IsExpiry: false);
    }

    /// <summary>
    /// Whether the subscription autoconnects: the server's flag, unless the
    /// user has an own setting; locked, the server's own flag answers for good
    /// </summary>
    public static bool AutoconnectOn(SubInfoItem? info, bool locked = false) => info is { Autoconnect: true } && (locked || !info.OwnAutoconnect);

    /// <summary>
    /// The subscription's effective autoconnection mode
    /// </summary>
    public static string AutoconnectType(SubInfoItem? info) => info?.AutoconnectType ?? "lastused";

    /// <summary>
    /// The subscription's effective server order: its own choice unless locked,
    /// then the server's, then by ping
    /// </summary>
    public static string SortOf(SubInfoItem? info, bool locked = false) => (locked ? null : SubPanelHeaders.ParseSortType(info?.OwnSort)) ?? SubPanelHeaders.ParseSortType(info?.SortType) ?? "ping";

    /// <summary>
    /// Orders a subscription's servers the way its sort asks: by name, as they
    /// come, or by delay with the unmeasured ones last
    /// </summary>
    public static IEnumerable<T> Order<T>(IEnumerable<T> items, string sort, Func<T, string?> name, Func<T, int> delay)
    {
        // Unknown sort names fall to the delay order; non-positive delays map to int.MaxValue, and
        // OrderBy is stable, so unmeasured servers keep their input order at the end.
        return sort switch
        {
            "alphabet" => items.OrderBy(i => name(i) ?? string.Empty, NaturalComparer.Instance),
            "without" => items,
            _ => items.OrderBy(i => delay(i) > 0 ? delay(i) : int.MaxValue)
        };
    }

    /// <summary>
    /// Whether the app refreshes this subscription the moment it opens
    /// </summary>
    public static bool UpdatesOnStart(SubInfoItem? info) => info?.UpdateOnOpen ?? false;

    /// <summary>
    /// Whether the app pings every reachable server of this subscription the moment
    /// it opens
    /// </summary>
    public static bool PingsOnStart(SubInfoItem? info) => info?.PingOnOpen ?? false;

    /// <summary>
    /// Picks what starting the app connects (null when there is no subscription
    /// autoconnection at all or the start is already a connection)
    /// </summary>
    public static SubAutoconnectPlan? StartPlan(bool startsConnected, IEnumerable<SubItem> subs, string? serverSubId, Func<string, SubInfoItem?> info, Func<string, bool> hasServers, Func<string, bool>? locked = null)
    {
        // An explicit connection at start needs no plan.
        if (startsConnected)
        {
            return null;
        }
        // Only enabled subscriptions with an id take part.
        var subs2 = subs.Where(s => s.Id.IsNotEmpty() && s.Enabled).ToList();
        // A null serverSubId takes the first enabled subscription with servers, an empty one opts
        // out entirely, and any other id must match an enabled subscription.
        var sub = serverSubId == null
            ? subs2.FirstOrDefault(s => hasServers(s.Id!))
            : serverSubId == ""
                ? null
                : subs2.FirstOrDefault(s => s.Id == serverSubId);
        // A subscription picked by id may still have no servers, so hasServers is checked again.
        if (sub == null || !hasServers(sub.Id!))
        {
            return null;
        }
        var subInfo = info(sub.Id!);
        // Without a locked delegate the user's own setting counts.
        return AutoconnectOn(subInfo, locked?.Invoke(sub.Id!) ?? false)
            ? new SubAutoconnectPlan(sub.Id!, AutoconnectType(subInfo))
            : null;
    }

    /// <summary>
    /// Picks a new current server off the list, null when the list is empty
    /// </summary>
    public static string? PickServer(string type, IReadOnlyList<(string IndexId, int Delay)> servers, IEnumerable<string> recent, string? current, Random random)
    {
        if (servers.Count == 0)
        {
            return null;
        }
        switch (type)
        {
            case "lowestdelay":
                // Returns null when no server has a delay yet, even though the list is not empty.
                return servers.Where(s => s.Delay > 0).OrderBy(s => s.Delay).Select(s => s.IndexId).FirstOrDefault();

            case "random":
                // Next(count) yields an index from 0 to count minus one, so every server can be
                // picked.
                return servers[random.Next(servers.Count)].IndexId;

            default:
                // The default covers every other type: the newest recent id still on the list
                // wins, then the current server, then the first entry; with recent [x, b] and
                // servers [a, b], b is returned.
                var ids = servers.Select(s => s.IndexId).ToHashSet();
                return recent.FirstOrDefault(ids.Contains)
                    ?? (current != null && ids.Contains(current) ? current : null)
                    ?? servers[0].IndexId;
        }
    }

    /// <summary>
    /// The subscription's new address, null for none: the server's new url, or
    /// the current one with its host swapped for the new domain; only from an
    /// https address, only to a domain the partner allows, and only when the
    /// host differs
    /// </summary>
    public static string? MovedUrl(string? currentUrl, string? newUrl, string? newDomain, GardarexPartnerListing? partner)
    {
        // A partner and an https current address are required before any move is considered.
        var current = Utils.TryUri(currentUrl?.Trim() ?? string.Empty);
        if (partner is null || current is null || current.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        // A full new url takes precedence over a bare new domain, which is grafted onto the
        // trimmed current url.
        var target = newUrl.IsNotEmpty()
            ? SubPanelHeaders.ParseNewUrl(newUrl)
            : SubPanelHeaders.ParseNewDomain(newDomain) is { } host
                ? WithHost((currentUrl ?? string.Empty).Trim(), host)
                : null;
        var targetUri = Utils.TryUri(target ?? string.Empty);
        // IdnHost comparison treats the Unicode and punycode forms of one host as the same, so
        // such a move is ignored.
        return target == null || targetUri == null || string.Equals(targetUri.IdnHost, current.IdnHost, StringComparison.OrdinalIgnoreCase) || !GardarexPartnerTrust.DomainAllowed(partner, target)
            ? null
            : target;
    }

    /// <summary>
    /// The url with its host swapped to the allowed domain, same scheme, port and
    /// path, null for authority-less urls and the ones a swap could not mend
    /// (userinfo aimed at a host, which would end up behind the new one, and
    /// ipv6 hosts, whose brackets the string surgery could not take along)
    /// </summary>
    private static string? WithHost(string url, string host)
    {
        var start = url.IndexOf("://", StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }
        start += 3;
        var end = url.IndexOfAny(['/', '?', '#'], start);
        var authority = end < 0 ? url[start..] : url[start..end];
        if (authority.Contains('@') || authority.Contains('['))
        {
            return null;
        }
        // With brackets ruled out, the first colon can only start the port, which is kept with its
        // colon.
        var colon = authority.IndexOf(':');
        var port = colon < 0 ? string.Empty : authority[colon..];
        return url[..start] + host + port + (end < 0 ? string.Empty : url[end..]);
    }

    /// <summary>
    /// Orders server names the way people count: case aside ("Paris" next to
    /// "paris"), numbers by their value rather than text ("joint2" before "joint10")
    /// </summary>
    private sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            // Null names sort as empty, so they come before any name.
            x ??= string.Empty;
            y ??= string.Empty;
            var i = 0;
            var j = 0;
            while (i < x.Length && j < y.Length)
            {
                // Digit runs on both sides are compared as whole numbers; a digit against a letter
                // falls through to the single-character comparison.
                if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
                {
                    var startX = i;
                    var startY = j;
                    while (i < x.Length && char.IsAsciiDigit(x[i]))
                    {
                        i++;
                    }
                    while (j < y.Length && char.IsAsciiDigit(y[j]))
                    {
                        j++;
                    }
                    // Leading zeros are dropped, so "07" equals "7" and the comparison goes on
                    // with what follows; the lengths decide without parsing, so long runs cannot
                    // overflow.
                    var numX = x[startX..i].TrimStart('0');
                    var numY = y[startY..j].TrimStart('0');
                    // More digits means the bigger number; only then ordinal order
                    var compared = numX.Length == numY.Length ? string.CompareOrdinal(numX, numY) : numX.Length.CompareTo(numY.Length);
                    if (compared != 0)
                    {
                        return compared;
                    }
                    continue;
                }
                // One character at a time, culture-aware and ignoring case, so "Paris" and "paris"
                // compare equal.
                var cmp = string.Compare(x, i, y, j, 1, StringComparison.CurrentCultureIgnoreCase);
                if (cmp != 0)
                {
                    return cmp;
                }
                i++;
                j++;
            }
            // When one name runs out, the one with less left comes first: "par" before "paris",
            // and equal tails give 0.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
