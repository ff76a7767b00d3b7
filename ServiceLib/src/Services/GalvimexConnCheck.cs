/*
 * Classifies each probe by latency and turns a probe list into four outputs: sorted display rows,
 * advice items, plain report lines and a failed/works summary per protocol. A failure is judged by
 * comparing TCP and UDP results. When the other protocol answers, the failure is put down to that
 * protocol being cut rather than to the server being down. ParseSpec and ApplySpec read a
 * comma-separated key=value spec in which the first matching rule replaces a measured latency.
 */
using System.Globalization;

namespace ServiceLib.Services;

public static class GalvimexConnCheck
{
    public const int SlowMs = 1000;

    /// <summary>
    /// A value of zero or less means no answer. For example 0 gives Fail, 1000 gives Ok and 1001
    /// gives Slow.
    /// </summary>
    public static GalvimexProbeStatus StatusOf(int ms) => ms <= 0
        ? GalvimexProbeStatus.Fail
        : ms <= SlowMs ? GalvimexProbeStatus.Ok : GalvimexProbeStatus.Slow;

    public static string ProtocolLabel(GalvimexProbeKind k, GalvimexLocale loc)
        => k == GalvimexProbeKind.Udp ? loc.ProtoUdpFull : loc.ProtoTcpFull;

    public static List<(string key, int val)> ParseSpec(string spec)
    {
        var list = new List<(string, int)>();
        foreach (var part in (spec ?? string.Empty)
                 .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // LastIndexOf lets the key itself contain '=', so "a=b=50" gives key "a=b" and value
            // 50. A result of zero or less skips parts with no '=' and parts with an empty key
            // such as "=50".
            var sep = part.LastIndexOf('=');
            if (sep <= 0)
            {
                continue;
            }

            // Leading signs are accepted, so "udp=-1" yields -1, which StatusOf treats as Fail. A
            // value that is not an integer drops the part without error.
            if (int.TryParse(part[(sep + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var val))
            {
                list.Add((part[..sep].Trim(), val));
            }
        }

        return list;
    }

    public static int ApplySpec(IReadOnlyList<(string key, int val)> rules, string locationKey, GalvimexProbeKind kind, int real)
    {
        // The first matching rule wins, so order in the spec matters. The keys "udp" and "tcp"
        // match by probe kind, and any other key matches as a case-insensitive substring of the
        // location key. For example, with [("udp",0)] a UDP probe gets 0 whatever its real
        // latency.
        foreach (var (key, val) in rules)
        {
            var kindMatch = key.Equals("udp", StringComparison.OrdinalIgnoreCase) && kind == GalvimexProbeKind.Udp
                            || key.Equals("tcp", StringComparison.OrdinalIgnoreCase) && kind == GalvimexProbeKind.Tcp;
            if (kindMatch || locationKey.Contains(key, StringComparison.OrdinalIgnoreCase))
            {
                return val;
            }
        }

        return real;
    }

    private static bool Answers(IEnumerable<GalvimexProbe> ps) => ps.Any(p => p.Ms > 0);

    public static string Explain(GalvimexProbe p, IReadOnlyList<GalvimexProbe> all, GalvimexLocale loc)
    {
        // Keeps only probes at the same location that have a different IndexId and use the
        // opposite protocol. They show whether the server answers on its other protocol.
        var others = all.Where(o => o.LocationKey == p.LocationKey && o.IndexId != p.IndexId)
            .Where(o => o.Kind != p.Kind)
            .ToList();

        switch (p.Status)
        {
            case GalvimexProbeStatus.Ok:
                return loc.CheckOkLine;
            case GalvimexProbeStatus.Slow:
                return loc.CheckSlowLine(p.Ms);
            // A failed probe whose opposite-protocol sibling answered is reported as that protocol
            // being blocked. With no answering sibling it is reported as down.
            default:
                if (p.Kind == GalvimexProbeKind.Udp && Answers(others))
                {
                    return loc.CheckUdpBlockedLine;
                }

                if (p.Kind == GalvimexProbeKind.Tcp && Answers(others))
                {
                    return loc.CheckTcpBlockedLine;
                }

                return loc.CheckDownLine;
        }
    }

    // Сначала работающие, внизу — недоступные: глаз падает на них, а не на длинный список.
    public static List<GalvimexCheckRowData> Rows(IReadOnlyList<GalvimexProbe> probes, GalvimexLocale loc)
        => probes
            .OrderBy(p => p.IsRussia ? 1 : 0)
            .ThenBy(p => p.Status == GalvimexProbeStatus.Fail ? 1 : 0)
            .ThenBy(p => p.LocationKey, StringComparer.Ordinal)
            .ThenBy(p => p.Kind)
            .Select(p =>
            {
                // The IsRussia grouping sorts ahead of status, so a failed non-IsRussia probe
                // still comes above an Ok IsRussia probe. Ties fall back to the location key
                // (ordinal) and then the kind.
                var (country, node) = GalvimexLocations.DisplayParts(p.LocationKey);
                var id = p.IndexId;
                var countryText = country;
                var nodeText = node;
                var proto = ProtocolLabel(p.Kind, loc);
                var status = p.Status;
                var glyph = p.Status switch
                {
                    GalvimexProbeStatus.Ok => "✓",
                    GalvimexProbeStatus.Slow => "~",
                    _ => "✗",
                };
                // Probes that gave no answer show a dash instead of a latency.
                var sub = p.Ms > 0 ? loc.Ms(p.Ms) : "—";
                // Explain gets the full list rather than the sorted one, so the sibling lookup
                // sees every probe.
                var explain = Explain(p, probes, loc);
                return new GalvimexCheckRowData(id, countryText, nodeText, proto, status, glyph, sub, explain);
            })
            .ToList();

    public static List<GalvimexCheckAdvice> Analyze(IReadOnlyList<GalvimexProbe> probes, GalvimexLocale loc)
    {
        var advice = new List<GalvimexCheckAdvice>();
        if (probes.Count == 0)
        {
            return advice;
        }

        var tcp = probes.Where(p => p.Kind == GalvimexProbeKind.Tcp).ToList();
        var udp = probes.Where(p => p.Kind == GalvimexProbeKind.Udp).ToList();
        var working = probes.Where(p => p.Ms > 0).ToList();

        // When nothing answered, a single Report item is returned and no other advice is added.
        if (working.Count == 0)
        {
            advice.Add(new GalvimexCheckAdvice(loc.CheckAllDown, GalvimexAdviceAction.Report));
            return advice;
        }

        // Added when every answering probe is IsRussia while at least one non-IsRussia probe
        // exists.
        if (working.All(p => p.IsRussia) && probes.Any(p => !p.IsRussia))
        {
            advice.Add(new GalvimexCheckAdvice(loc.CheckOnlyRussia, GalvimexAdviceAction.Report));
        }

        // A protocol counts as cut only if it has probes, none of them answer and the other
        // protocol answers. The else-if means at most one of the two items is added.
        if (udp.Count > 0 && !Answers(udp) && Answers(tcp))
        {
            advice.Add(new GalvimexCheckAdvice(loc.CheckUdpCut, GalvimexAdviceAction.UseTcp));
        }
        else if (tcp.Count > 0 && !Answers(tcp) && Answers(udp))
        {
            advice.Add(new GalvimexCheckAdvice(loc.CheckTcpCut, GalvimexAdviceAction.UseUdp));
        }

        var dead = probes.Count(p => p.Ms <= 0);
        // The generic OtherServer advice appears only when no earlier item was added. For example,
        // 2 dead out of 6 with both protocols answering gives CheckSomeDown(2, 6).
        if (dead > 0 && advice.Count == 0)
        {
            advice.Add(new GalvimexCheckAdvice(loc.CheckSomeDown(dead, probes.Count), GalvimexAdviceAction.OtherServer));
        }

        // working is never empty here, so this fires only when every answering probe took more
        // than 1000 ms.
        if (working.All(p => p.Ms > SlowMs))
        {
            advice.Add(new GalvimexCheckAdvice(loc.CheckAllSlow, GalvimexAdviceAction.None));
        }

        if (advice.Count == 0)
        {
            advice.Add(new GalvimexCheckAdvice(loc.CheckAllGood, GalvimexAdviceAction.None));
        }

        return advice;
    }

    /// <summary>
    /// Produces fixed Russian text whatever the locale, ordered by location and then kind. Each
    /// line carries the probe's Technical value.
    /// </summary>
    public static List<string> ReportLines(IReadOnlyList<GalvimexProbe> probes)
        => probes.OrderBy(p => p.LocationKey, StringComparer.Ordinal).ThenBy(p => p.Kind)
            .Select(p =>
            {
                var display = GalvimexLocations.DisplayParts(p.LocationKey).node;
                var answer = p.Status switch
                {
                    GalvimexProbeStatus.Ok => $"ok {p.Ms} мс",
                    GalvimexProbeStatus.Slow => $"медленно {p.Ms} мс",
                    _ => "нет ответа",
                };
                return $"{display} · {(p.Kind == GalvimexProbeKind.Udp ? "UDP" : "TCP")} ({p.Technical}): {answer}";
            })
            .ToList();

    // Результат проверки по протоколам — из тех же строк. «TCP не отвечают, UDP работают», а не «проверка не прошла».
    public static (string failed, string works) FailedAndWorks(IReadOnlyList<GalvimexProbe> probes, GalvimexLocale loc)
    {
        if (probes.Count == 0)
        {
            return (loc.ErrFailedUnknown, loc.ErrWorksUnknown);
        }

        var tcp = probes.Where(p => p.Kind == GalvimexProbeKind.Tcp).ToList();
        var udp = probes.Where(p => p.Kind == GalvimexProbeKind.Udp).ToList();
        var bad = new List<string>();
        var good = new List<string>();
        // Puts a protocol with no answering probe into bad and any other into good, with its
        // counts. For example, TCP 0 of 3 and UDP 2 of 3 give failed "none of 3 TCP" and works "2
        // of 3 UDP". A protocol with no probes is left out.
        void Part(string name, List<GalvimexProbe> ps)
        {
            if (ps.Count == 0)
            {
                return;
            }

            var ok = ps.Count(p => p.Ms > 0);
            (ok == 0 ? bad : good).Add(ok == 0 ? loc.ErrNoneAnswer(name, ps.Count) : loc.ErrSomeAnswer(name, ok, ps.Count));
        }

        Part(loc.ProtoTcpFull, tcp);
        Part(loc.ProtoUdpFull, udp);
        // When no protocol failed entirely the failed text is ErrFailedUnknown. When none answered
        // the works text is ErrWorksNothing.
        return (bad.Count == 0 ? loc.ErrFailedUnknown : string.Join(" ", bad),
            good.Count == 0 ? loc.ErrWorksNothing : string.Join(" ", good));
    }
}
