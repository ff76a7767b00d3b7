/*
 * Turns Aether share links into profile items and back, and checks and rewrites Aether profile
 * settings into one canonical form. Resolve reads the link's opaque authority and query parameters
 * into the profile's extra record, and ToUri writes that record back as a query, leaving out
 * default or inactive values. Normalize chains per-area steps with null-coalescing: each step
 * reads the extra record fresh, writes its rewritten copy back, and the first step that reports a
 * problem ends the chain. Because of this, later steps see the edits of earlier ones. The
 * remaining public helpers validate ECH resolvers, domains and SNI values, and query the
 * command-based listener ports.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Text.RegularExpressions;
using ServiceLib.Aether;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;

namespace ServiceLib.Handler.Fmt;

public partial class AetherFmt : BaseFmt
{
    /// <summary>
    /// Remarks used when a link has no fragment or an empty one.
    /// </summary>
    private const string DefaultRemarks = "Aether";

    /// <summary>
    /// Link prefix looked up from the shared protocol table; Resolve matches it case-insensitively
    /// and ToUri writes it verbatim.
    /// </summary>
    private static string Scheme => Global.ProtocolShares[EConfigType.Aether];

    #region Resolve

    /// <summary>
    /// Sets msg to the format-error text up front and never changes it, so the caller sees that
    /// text even when an item is returned. The result is null only when no URI can be built from
    /// the input.
    /// </summary>
    public static ProfileItem? Resolve(string str, out string msg)
    {
        msg = ResUI.ConfigurationFormatIncorrect;
        string text = str.Trim();

        string? opaque = null;
        if (text.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            int at = text.IndexOfAny(['/', '?', '#'], Scheme.Length);
            opaque = text[Scheme.Length..(at < 0 ? text.Length : at)];
        }
        // Parsing uses the untrimmed input. If that fails and the opaque part looks like a
        // registry name, the link is retried with the opaque part cut out. Setting opaque to empty
        // then makes EndpointOf return null, so the address becomes empty and the port 0.
        Uri? uri = Utils.TryUri(str);
        if (uri == null && opaque != null && IsRegistryName(opaque))
        {
            uri = Utils.TryUri(Scheme + text[(Scheme.Length + opaque.Length)..]);
            opaque = string.Empty;
        }
        if (uri == null)
        {
            return null;
        }
        // Every field below is read from this collection. A missing key yields null, which each
        // FromString or Parse call receives as is.
        NameValueCollection query = Utils.ParseQueryString(uri.Query);

        AetherProtocol protocol = AetherProtocol.FromString(query["protocol"]);
        // ECH is on only for the exact value "1"; "true" or "yes" leave it off.
        bool ech = query["ech"] == "1";
        string remarks = uri.GetComponents(UriComponents.Fragment, UriFormat.Unescaped);

        ProfileItem item = new()
        {
            ConfigType = EConfigType.Aether,
            CoreType = ECoreType.Xray,
            Remarks = remarks.Length > 0 ? remarks : DefaultRemarks,
        };

        // Two-hop protocols take their peers from the outer and inner parameters and ignore the
        // opaque authority.
        string? wiwOuter = null;
        string? wiwInner = null;
        if (protocol.TwoHops)
        {
            AetherEndpoint? outer = AetherEndpoint.Parse(query["outer"]);
            AetherEndpoint? inner = AetherEndpoint.Parse(query["inner"]);
            // When the protocol requires distinct hops and both hosts match, the inner hop is
            // dropped and the outer one kept. NormalizeEndpoints reports the same case as
            // SharedHop instead.
            if (inner != null && protocol.DistinctHops && inner.Host == outer?.Host)
            {
                inner = null;
            }
            // ToString stores each hop in its canonical text form, the same form
            // NormalizeEndpoints writes.
            wiwOuter = outer?.ToString();
            wiwInner = inner?.ToString();
        }
        else
        {
            // A link with no recognised prefix has a null opaque part and ends with an empty
            // address and port 0.
            AetherEndpoint? peer = opaque == null ? null : EndpointOf(opaque);
            item.Address = peer?.Host ?? string.Empty;
            item.Port = peer?.Port ?? 0;
        }

        // The with-expression builds a copy, and the edits below reach the item only through
        // SetProtocolExtra at the end.
        ProtocolExtraItem extra = item.GetProtocolExtra() with
        {
            AetherProtocol = protocol.Type,
            AetherTransport = AetherTransport.FromString(query["transport"]).Type,
        };
        string? sni = KotlinText.TrimOrNull(query["sni"]);
        // The SNI is kept only for masque protocols and only when IsMasqueSni accepts it;
        // otherwise null is stored.
        extra.AetherMasqueSni = sni is not null && protocol.OverMasque && IsMasqueSni(sni) ? sni : null;
        extra.AetherScanMode = AetherScanMode.FromString(query["scan"]).Type;
        extra.AetherObfuscation = AetherObfuscation.FromString(query["noize"]).Type;
        extra.AetherIpVersion = AetherIpVersion.FromString(query["ip"]).Type;
        extra.AetherFragment = query["fragment"] == "1";
        // A size or delay outside its allowed range parses to null and is dropped. Accepted values
        // are stored in canonical text.
        extra.AetherFragmentSize = AetherRange.Parse(query["fragment_size"], AetherRange.FragmentSize)?.ToString();
        extra.AetherFragmentDelay = AetherRange.Parse(query["fragment_delay"], AetherRange.FragmentDelay)?.ToString();
        extra.AetherEch = ech;
        string? echDns = KotlinText.TrimOrNull(query["ech_dns"]);
        // ECH resolver and domain are kept only when ECH is on and the value passes its validator.
        extra.AetherEchDns = echDns is not null && ech && IsEchDns(echDns) ? echDns : null;
        string? echDomain = KotlinText.TrimOrNull(query["ech_domain"]);
        extra.AetherEchDomain = echDomain is not null && ech && IsEchDomain(echDomain) ? echDomain : null;
        // An absent fingerprint is stored as null rather than a default, matching ToUri, which
        // omits the Chrome fingerprint.
        extra.AetherFingerprint = query["fingerprint"] is { } fingerprint
            ? AetherFingerprint.FromString(fingerprint).Type
            : null;
        extra.AetherDns = query["dns"];
        extra.AetherExitLoc = query["exit_loc"];
        // Off and absent both store null, so only a non-off mode is kept.
        extra.AetherPsiphon = OffAsNull(AetherPsiphon.FromString(query["psiphon"]).Type, AetherPsiphon.Off.Type);
        extra.AetherPsiphonMode = query["psiphon_mode"] is { } psiphonMode
            ? AetherPsiphonMode.FromString(psiphonMode).Type
            : null;
        extra.AetherPsiphonCdnIps = query["cdn_ips"];
        extra.AetherPsiphonCdnSni = query["cdn_sni"];
        extra.AetherPsiphonCdnSets = query["cdn_sets"];
        extra.AetherPsiphonRegion = query["region"];
        // Only "0" is meaningful and maps to false; any other value or a missing key stores null.
        // ToUri writes "0" only for false.
        extra.AetherPsiphonBundledList = query["psiphon_bundled"] == "0" ? false : null;
        extra.AetherTor = OffAsNull(AetherTor.FromString(query["tor"]).Type, AetherTor.Off.Type);
        extra.AetherTorBridges = query["tor_bridges"] is { } torBridges
            ? AetherTorBridges.FromString(torBridges).Type
            : null;
        // Bridge lines travel joined by ';' in a link. Restoring newlines gives the multi-line
        // form BridgeLines splits.
        extra.AetherTorBridgeLines = query["bridges"]?.Replace(';', '\n');
        extra.AetherTorRelays = query["tor_relays"] is { } torRelays
            ? AetherTorRelays.FromString(torRelays).Type
            : null;
        extra.AetherWiwOuter = wiwOuter;
        extra.AetherWiwInner = wiwInner;
        item.SetProtocolExtra(extra);

        // The fm value is stored raw, while ToUri writes it through ToShareJson.
        item.Finalmask = query["fm"] ?? string.Empty;
        item.DialMode = query["dialMode"] ?? string.Empty;
        return item;
    }

    /// Kotlin <c>AetherEndpoint.parse(authority)</c>: strict, never mutates the caller's
    /// authority. Userinfo is stripped, the host is an address or a <c>[ipv6]</c> literal,
    /// the port is a positive decimal integer, and anything IPv6-shaped outside
    /// those brackets is refused.
    private static AetherEndpoint? EndpointOf(string authority)
    {
        // Everything up to the first '@' is dropped. With no '@', IndexOf gives -1 and the slice
        // starts at 0, keeping the whole text: "u@[::1]:443" yields host "::1" and port "443".
        string hostPort = authority[(authority.IndexOf('@') + 1)..];
        // Only ASCII letters, digits and "-.:[]" are allowed, so percent escapes, underscores or
        // spaces make the authority unusable.
        if (!hostPort.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '[' or ']'))
        {
            return null;
        }
        string host;
        string port;
        if (hostPort.StartsWith('['))
        {
            int close = hostPort.IndexOf(']');
            if (close < 0) return null; // an opening bracket needs its closing one
            host = hostPort[1..close];
            string rest = hostPort[(close + 1)..];
            // After the closing bracket only nothing or ":port" may follow; "[::1]x" is refused.
            if (rest.Length > 0 && rest[0] != ':') return null;
            port = rest.Length > 0 ? rest[1..] : string.Empty;
        }
        else
        {
            int colon = hostPort.IndexOf(':');
            host = colon < 0 ? hostPort : hostPort[..colon];
            port = colon < 0 ? string.Empty : hostPort[(colon + 1)..];
        }
        // NumberStyles.None accepts digits only, with no sign or whitespace. A missing port, a
        // value too large for int, or 0 all return null, so "example.com" without a port is
        // refused.
        if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value <= 0)
            return null;
        return AetherEndpoint.Of(host, value.ToString(CultureInfo.InvariantCulture));
    }

    /// Kotlin <c>String.isRegistryName</c>: a URI's opaque part is a registry-based name
    /// exactly when its %7C/space-preprocessed form consists only of unreserved, sub-delim,
    /// <c>: @</c> characters, well-formed %XX escapes and non-ASCII characters that are
    /// neither separators nor controls.
    private static bool IsRegistryName(string authority)
    {
        // Spaces and '|' are turned into escapes first, so "a b" is checked as "a%20b" and passes.
        string text = authority.Replace(" ", "%20").Replace("|", "%7C");
        for (int index = 0; index < text.Length; index++)
        {
            char c = text[index];
            if (char.IsAsciiLetterOrDigit(c) || "-_.!~*'()$,;:@&=+".Contains(c))
            {
                continue;
            }
            // A '%' counts only when two hex digits follow it; the two digits are then skipped.
            if (c == '%' && index + 2 < text.Length && Uri.IsHexDigit(text[index + 1]) && Uri.IsHexDigit(text[index + 2]))
            {
                index += 2;
                continue;
            }
            // Any other ASCII character is refused, as is char 128. For example, '[' makes
            // "[::1]:443" not a registry name. Higher characters pass unless they are separators
            // or controls.
            if (c <= 128 || char.IsSeparator(c) || char.IsControl(c))
            {
                return false;
            }
        }
        return true;
    }

    #endregion Resolve

    #region ToUri

    /// <summary>
    /// Returns null for a null item. The query is an ordered list, so parameters appear in the
    /// order added; protocol, scan and ip are always written.
    /// </summary>
    public static string? ToUri(ProfileItem? item)
    {
        if (item == null) return null;

        ProtocolExtraItem extra = item.GetProtocolExtra();
        AetherProtocol protocol = AetherProtocol.FromString(extra.AetherProtocol);
        AetherTransport transport = AetherTransport.FromString(extra.AetherTransport);
        AetherPsiphon psiphon = AetherPsiphon.FromString(extra.AetherPsiphon);
        AetherTor tor = AetherTor.FromString(extra.AetherTor);

        List<(string Key, string Value)> query =
        [
            ("protocol", protocol.Type),
            ("scan", AetherScanMode.FromString(extra.AetherScanMode).Type),
        ];
        AetherObfuscation noize = AetherObfuscation.FromString(extra.AetherObfuscation);
        // noize is written only when it differs from Auto and the MasqueOverHttp2 check for this
        // protocol, transport and Tor/Psiphon mix does not hold.
        if (noize != AetherObfuscation.Auto && !AetherArguments.MasqueOverHttp2(protocol, transport, tor, psiphon))
        {
            query.Add(("noize", noize.Type));
        }
        query.Add(("ip", AetherIpVersion.FromString(extra.AetherIpVersion).Type));
        AddUnlessBlank(query, "dns", extra.AetherDns);
        AddUnlessBlank(query, "exit_loc", extra.AetherExitLoc);

        // Transport, SNI, fragment, ECH and fingerprint are written only for masque protocols,
        // although Resolve reads transport for every protocol.
        if (protocol.OverMasque)
        {
            query.Add(("transport", transport.Type));
            string? sni = KotlinText.TrimOrNull(extra.AetherMasqueSni);
            // The default SNI is left out, the same value NormalizeMasqueSni clears.
            if (sni != null && sni != "www.cloudflare.com" && IsMasqueSni(sni))
            {
                query.Add(("sni", sni));
            }
            if (extra.AetherFragment == true)
            {
                query.Add(("fragment", "1"));
                // Size and delay are written only when fragmenting is on and the stored text still
                // parses within its range.
                if (AetherRange.Parse(extra.AetherFragmentSize, AetherRange.FragmentSize) is {} size)
                {
                    query.Add(("fragment_size", size.ToString()));
                }
                if (AetherRange.Parse(extra.AetherFragmentDelay, AetherRange.FragmentDelay) is {} delay)
                {
                    query.Add(("fragment_delay", delay.ToString()));
                }
            }
            // ECH is not linked when Psiphon or Tor runs in Only mode, the same condition
            // NormalizeEch and NormalizeMasqueSni use.
            bool echLinkable = psiphon != AetherPsiphon.Only && tor != AetherTor.Only;
            if (extra.AetherEch == true && echLinkable)
            {
                query.Add(("ech", "1"));
                if (KotlinText.TrimOrNull(extra.AetherEchDns) is {} dns && dns.Length > 0 && IsEchDns(dns))
                {
                    query.Add(("ech_dns", dns));
                }
                if (KotlinText.TrimOrNull(extra.AetherEchDomain) is {} domain && domain.Length > 0 && IsEchDomain(domain))
                {
                    query.Add(("ech_domain", domain));
                }
            }
            AetherFingerprint fingerprint = AetherFingerprint.FromString(extra.AetherFingerprint);
            // Chrome is omitted, and Resolve stores null when the key is missing.
            if (fingerprint != AetherFingerprint.Chrome)
            {
                query.Add(("fingerprint", fingerprint.Type));
            }
        }
        if (protocol.TwoHops)
        {
            if (AetherEndpoint.Parse(extra.AetherWiwOuter) is {} outer)
            {
                query.Add(("outer", outer.ToString()));
            }
            if (AetherEndpoint.Parse(extra.AetherWiwInner) is {} inner)
            {
                query.Add(("inner", inner.ToString()));
            }
        }
        // With Psiphon on, the mode is always written, even when the stored mode is null, in
        // whatever form FromString gives for it.
        if (psiphon != AetherPsiphon.Off)
        {
            query.Add(("psiphon", psiphon.Type));
            query.Add(("psiphon_mode", AetherPsiphonMode.FromString(extra.AetherPsiphonMode).Type));
            AddUnlessBlank(query, "cdn_ips", extra.AetherPsiphonCdnIps);
            AddUnlessBlank(query, "cdn_sni", extra.AetherPsiphonCdnSni);
            AddUnlessBlank(query, "cdn_sets", extra.AetherPsiphonCdnSets);
            AddUnlessBlank(query, "region", extra.AetherPsiphonRegion);
            if (extra.AetherPsiphonBundledList == false)
            {
                query.Add(("psiphon_bundled", "0"));
            }
        }
        if (tor != AetherTor.Off)
        {
            query.Add(("tor", tor.Type));
            query.Add(("tor_bridges", AetherTorBridges.FromString(extra.AetherTorBridges).Type));
            query.Add(("tor_relays", AetherTorRelays.FromString(extra.AetherTorRelays).Type));
            // Bridge lines are cleaned the same way NormalizeTor cleans them, then joined with
            // ';', which Resolve turns back into newlines.
            List<string> lines = BridgeLines(extra.AetherTorBridgeLines);
            if (lines.Count > 0)
            {
                query.Add(("bridges", string.Join(";", lines)));
            }
        }
        if (!KotlinText.IsBlank(item.Finalmask))
        {
            // The share form of Finalmask comes from ToShareJson; the null-forgiving operator
            // assumes it returns text for a non-blank mask.
            query.Add(("fm", ToShareJson(item.Finalmask)!));
        }
        AddUnlessBlank(query, "dialMode", item.DialMode);

        // Two-hop carries the peers as outer/inner and the opaque part stays empty.
        AetherEndpoint? peer = protocol.TwoHops ? null : AetherEndpoint.Of(item.Address, item.Port.ToString(CultureInfo.InvariantCulture));
        // Only values are URL-encoded; keys are fixed ASCII names.
        string queryString = string.Join("&", query.Select(it => it.Key + "=" + Utils.UrlEncode(it.Value)));
        return Scheme + peer + "?" + queryString + "#" + Utils.UrlEncode(item.Remarks ?? string.Empty);
    }

    #endregion ToUri

    #region Normalize

    /// <summary>
    /// The taken ports are copied into a set once for both port checks. Steps that pass have
    /// already written their changes to config, so a problem found later leaves a partly normalized
    /// profile. For example, a cleared default SNI stays cleared when the fragment check then
    /// fails.
    /// </summary>
    public static AetherProblem? Normalize(ProfileItem config, IEnumerable<int>? takenPorts, int listenPort)
    {
        HashSet<int> taken = takenPorts == null ? [] : [.. takenPorts];
        return NormalizeMasqueSni(config)
            ?? NormalizeFragment(config)
            ?? NormalizeEndpoints(config)
            ?? NormalizeDns(config)
            ?? NormalizeExitLoc(config)
            ?? NormalizeEch(config)
            ?? NormalizePsiphon(config)
            ?? NormalizeTor(config)
            ?? NormalizeListenPort(config, taken, listenPort)
            ?? NormalizeCommand(config, taken, listenPort);
    }

    /// A command profile is checked against the ports its command opens instead.
    private static AetherProblem? NormalizeListenPort(ProfileItem config, HashSet<int> taken, int listen)
    {
        ProtocolExtraItem extra = config.GetProtocolExtra();
        if (!KotlinText.IsBlank(extra.AetherCommand))
        {
            return null;
        }
        // Every extra core the start will open needs a port of its own: the chained Psiphon
        // core, the chained Tor core and the reverse Tor core.
        AetherTor tor = AetherTor.FromString(extra.AetherTor);
        // Each true entry stands for one extra core that needs a port right after the listen port.
        List<bool> extraCores =
        [
            AetherPsiphon.FromString(extra.AetherPsiphon) == AetherPsiphon.Chain,
            tor == AetherTor.Chain,
            tor == AetherTor.Reverse,
        ];
        // The base port is checked first, so ListenPortTaken wins over NextPortTaken.
        if (taken.Contains(listen))
        {
            return AetherProblem.ListenPortTaken;
        }
        // For example, listen 1080 with Psiphon Chain and Tor Reverse gives two extra cores, so
        // ports 1081 and 1082 are checked.
        for (int next = 1; next <= extraCores.Count(it => it); next++)
        {
            // The widening to long keeps listen + next from overflowing; ports past int.MaxValue
            // are simply not checked.
            if ((long)listen + next <= int.MaxValue && taken.Contains(listen + next))
            {
                return AetherProblem.NextPortTaken;
            }
        }
        return null;
    }

    private static AetherProblem? NormalizeDns(ProfileItem config)
    {
        ProtocolExtraItem extra = config.GetProtocolExtra();
        // Entries may be separated by commas, semicolons or whitespace, and empty pieces are
        // dropped. Each entry must parse as host:port or as a bare host with port 53.
        List<string> lines = DnsSeparatorRegex().Split(extra.AetherDns ?? string.Empty).Where(it => it.Length > 0).ToList();
        if (lines.Any(it => AetherEndpoint.Parse(it) == null && AetherEndpoint.Of(it, "53") == null))
        {
            return AetherProblem.InvalidDns;
        }
        config.SetProtocolExtra(extra with { AetherDns = EmptyAsNull(string.Join(",", lines)) });
        return null;
    }

    private static AetherProblem? NormalizeExitLoc(ProfileItem config)
    {
        ProtocolExtraItem extra = config.GetProtocolExtra();
        // All whitespace is removed and the text uppercased before matching, so " !us, de " is
        // checked as "!US,DE".
        string text = KotlinText.Uppercase(new string((extra.AetherExitLoc ?? string.Empty).Where(it => !KotlinText.IsWhitespace(it)).ToArray()));
        if (text.Length == 0)
        {
            config.SetProtocolExtra(extra with { AetherExitLoc = null });
            return null;
        }
        // The rule is an optional leading '!' and then comma-separated two-letter codes. A '!'
        // anywhere after the start, as in "US,!DE", is refused.
        if (!ExitRuleRegex().IsMatch(text))
        {
            return AetherProblem.InvalidExitLoc;
        }
        config.SetProtocolExtra(extra with { AetherExitLoc = text });
        return null;
    }

    /// A blank value or one naming the default is cleared; other values are checked only
    /// while ECH is in use.
    private static AetherProblem? NormalizeEch(ProfileItem config)
    {
        ProtocolExtraItem extra = config.GetProtocolExtra();
        string dns = KotlinText.TrimOrNull(extra.AetherEchDns) ?? string.Empty;
        string domain = KotlinText.TrimOrNull(extra.AetherEchDomain) ?? string.Empty;
        AetherProtocol protocol = AetherProtocol.FromString(extra.AetherProtocol);
        AetherPsiphon psiphon = AetherPsiphon.FromString(extra.AetherPsiphon);
        AetherTor tor = AetherTor.FromString(extra.AetherTor);
        // Values are validated only while ECH is on, the protocol runs over masque and neither
        // Psiphon nor Tor is in Only mode. Otherwise an invalid value is kept, trimmed.
        bool linked = extra.AetherEch == true && protocol.OverMasque && psiphon != AetherPsiphon.Only && tor != AetherTor.Only;
        if (linked && dns.Length > 0 && !IsEchDns(dns))
        {
            return AetherProblem.InvalidEchDns;
        }
        if (linked && domain.Length > 0 && !IsEchDomain(domain))
        {
            return AetherProblem.InvalidEchDomain;
        }
        config.SetProtocolExtra(extra with
        {
            AetherEchDns = dns.Length == 0 || dns == "udp://1.1.1.1" ? null : dns,
            AetherEchDomain = domain.Length == 0 || domain == "cloudflare-ech.com" ? null : domain,
        });
        return null;
    }

    /// The ECH resolver: <c>https://…</c> as a DoH endpoint, or <c>udp://</c> / <c>tcp://</c>
    /// followed by <c>host[:port]</c>; anything else is refused.
    public static bool IsEchDns(string value)
    {
        // Whitespace or quote characters anywhere refuse the value. Without "://" the scheme is
        // empty and falls to the default case.
        if (value.Any(it => KotlinText.IsWhitespace(it) || it is '"' or '\''))
        {
            return false;
        }
        int schemeEnd = value.IndexOf("://", StringComparison.Ordinal);
        string scheme = schemeEnd < 0 ? string.Empty : value[..schemeEnd].ToLowerInvariant();
        string rest = schemeEnd < 0 ? string.Empty : value[(schemeEnd + 3)..];
        switch (scheme)
        {
            case "https":
                return IsDohEndpoint(rest);
            case "udp" or "tcp":
            {
                string origin = rest.TrimEnd('/');
                int bracket = origin.IndexOf(']');
                string host = bracket < 0 ? origin : origin[..bracket];
                return origin.All(it => it < 128)
                    && (!origin.StartsWith('[') || host.Contains(':'))
                    && (AetherEndpoint.Parse(origin) ?? AetherEndpoint.Of(origin, "53")) != null;
            }
            default:
                return false;
        }
    }

    private static bool IsDohEndpoint(string rest)
    {
        string[] parts = rest.Split('@');
        if (!parts[0].TakeWhile(it => it is not '#' and not '/' and not '?').Any())
        {
            return false;
        }
        HashSet<string> seen = [];
        // The parts after the first are key=value options; when there are none, the range is empty
        // and the value is accepted.
        foreach (int index in Enumerable.Range(1, parts.Length - 1))
        {
            string part = parts[index];
            int equals = part.IndexOf('=');
            if (equals < 0) return false;
            string key = part[..equals].ToLowerInvariant();
            string value = part[(equals + 1)..];
            // Keys are matched case-insensitively. address accepts an endpoint with port 443 or an
            // ECH domain, sni requires a domain that AetherEndpoint.Of rejects, and any other key
            // is refused.
            bool valid = key switch
            {
                "address" => AetherEndpoint.Of(value, "443") != null || IsEchDomain(value),
                "sni" => AetherEndpoint.Of(value, "443") == null && IsEchDomain(value),
                _ => false,
            };
            if (!valid || !seen.Add(key)) return false;
        }
        return true;
    }

    public static bool IsEchDomain(string value)
    {
        // One trailing dot is removed, so "example.com." passes. Total length must be 1 to 253,
        // and every dot-separated label must match the label pattern, so "a..b" fails on the empty
        // label.
        string domain = RemoveSuffix(value, ".");
        return domain.Length is > 0 and <= 253 && domain.Split('.').All(it => EchDomainLabelRegex().IsMatch(it));
    }

    /// A blank value or the default host is cleared; a value that is not a conforming domain is
    /// refused while masque is in use.
    private static AetherProblem? NormalizeMasqueSni(ProfileItem config)
    {
        ProtocolExtraItem extra = config.GetProtocolExtra();
        string text = KotlinText.TrimOrNull(extra.AetherMasqueSni) ?? string.Empty;
        // Refused only under the same masque link rule ECH uses, without the ECH flag; when not
        // linked an invalid value is stored trimmed.
        bool linked = AetherProtocol.FromString(extra.AetherProtocol).OverMasque
            && AetherPsiphon.FromString(extra.AetherPsiphon) != AetherPsiphon.Only
            && AetherTor.FromString(extra.AetherTor) != AetherTor.Only;
        if (linked && text.Length > 0 && !IsMasqueSni(text))
        {
            return AetherProblem.InvalidMasqueSni;
        }
        config.SetProtocolExtra(extra with { AetherMasqueSni = text.Length == 0 || text == "www.cloudflare.com" ? null : text });
        return null;
    }

    /// One trailing <c>.</c> is stripped first; what remains must not end with a dot, not be
    /// an IP address, and parse as a conforming domain.
    public static bool IsMasqueSni(string value)
    {
        string sni = RemoveSuffix(value, ".");
        return !sni.EndsWith('.') && !IsNetipAddress(sni) && IsEchDomain(sni);
    }

    /// Whether the text is an IPv4 or IPv6 address; the first <c>.</c>, <c>:</c> or <c>%</c>
    /// decides which.
    private static bool IsNetipAddress(string text)
    {
        // "fe80::1%eth0" goes to the IPv6 check because ':' comes first. A '%' before any dot or
        // colon, or none of the three, means not an address.
        foreach (char c in text)
        {
            switch (c)
            {
                case '.': return IsNetipIpv4(text);
                case ':': return IsNetipIpv6(text);
                case '%': return false;
            }
        }
        return false;
    }

    /// Four decimal octets: 1-3 digits, no leading zero on a multi-digit octet, value in 0..255.
    private static bool IsNetipIpv4(string text)
    {
        string[] parts = text.Split('.');
        return parts.Length == 4 && parts.All(part =>
            part.Length is > 0 and <= 3
            && part.All(it => it is >= '0' and <= '9')
            && (part.Length == 1 || part[0] != '0')
            && int.Parse(part, CultureInfo.InvariantCulture) <= 255);
    }

    /// Up to eight 1-4 digit hex groups, with at most one <c>::</c> marking the omitted
    /// middle run, an optional trailing embedded IPv4 that must end the text, and an optional
    /// non-empty <c>%zone</c>.
    private static bool IsNetipIpv6(string text)
    {
        // A zone is cut off before parsing, but an empty one, as in "fe80::1%", is refused.
        string rest = text;
        int percent = rest.IndexOf('%');
        if (percent >= 0)
        {
            if (percent == rest.Length - 1) return false;
            rest = rest[..percent];
        }

        int ellipsis = -1;
        if (rest.StartsWith("::", StringComparison.Ordinal))
        {
            ellipsis = 0;
            rest = rest[2..];
            // A text of just "::" is valid, with or without a zone.
            if (rest.Length == 0) return true;
        }

        // filled counts bytes: each hex group adds 2, an embedded IPv4 adds 4, and a full address
        // has 16.
        int filled = 0;
        while (filled < 16)
        {
            int group = 0;
            while (group < rest.Length && Uri.IsHexDigit(rest[group]))
            {
                // A fifth hex digit in one group refuses the address.
                if (group > 3) return false;
                group++;
            }
            if (group == 0) return false;

            if (group < rest.Length && rest[group] == '.')
            {
                if (ellipsis < 0 && filled != 12) return false;
                if (filled + 4 > 16) return false;
                if (!IsNetipIpv4(rest)) return false;
                rest = string.Empty;
                filled += 4;
                break;
            }

            filled += 2;
            rest = rest[group..];
            if (rest.Length == 0) break;
            // A single trailing ':' as in "1:" is refused; the length check also keeps the rest[0]
            // read below in range.
            if (rest[0] != ':' || rest.Length == 1) return false;
            rest = rest[1..];
            if (rest[0] == ':')
            {
                // A second "::" is refused. For "1::2", the ellipsis is set at byte 2 and the loop
                // ends with filled 4.
                if (ellipsis >= 0) return false;
                ellipsis = filled;
                rest = rest[1..];
                if (rest.Length == 0) break;
            }
        }
        // Text left over after 16 bytes, such as a ninth group, is refused.
        if (rest.Length > 0) return false;
        // A full 16 bytes must have no "::". "1:2:3:4:5:6:7::8" reaches 16 with an ellipsis and is
        // refused; a shorter address needs one.
        if (filled >= 16) return ellipsis < 0;
        return ellipsis >= 0;
    }

    /// A value that does not parse is refused while fragmenting is in use and cleared otherwise.
    private static AetherProblem? NormalizeFragment(ProfileItem config)
    {
        ProtocolExtraItem extra = config.GetProtocolExtra();
        // inert holds only for a masque protocol with HTTP/2 transport and fragmenting on. Only
        // then is an unparsable non-blank size or delay refused; otherwise it is quietly set to
        // null.
        bool inert = AetherProtocol.FromString(extra.AetherProtocol).OverMasque
            && AetherTransport.FromString(extra.AetherTransport) == AetherTransport.Http2
            && extra.AetherFragment == true;
        string sizeText = KotlinText.TrimOrNull(extra.AetherFragmentSize) ?? string.Empty;
        string delayText = KotlinText.TrimOrNull(extra.AetherFragmentDelay) ?? string.Empty;
        AetherRange? size = AetherRange.Parse(sizeText, AetherRange.FragmentSize);
        AetherRange? delay = AetherRange.Parse(delayText, AetherRange.FragmentDelay);
        if (inert && ((sizeText.Length > 0 && size == null) || (delayText.Length > 0 && delay == null)))
        {
            return AetherProblem.InvalidFragment;
        }
        // Parsed values are stored in canonical range text, and blank or unparsable ones become
        // null.
        config.SetProtocolExtra(extra with
        {
            AetherFragmentSize = size?.ToString(),
            AetherFragmentDelay = delay?.ToString(),
        });
        return null;
    }

    /// A simple profile has no two-hop peer: the address field carries the whole peer and the
    /// hop lines are cleared. A two-hop profile carries the peers as hop lines and leaves the
    /// address field empty.
    private static AetherProblem? NormalizeEndpoints(ProfileItem config)
    {
        ProtocolExtraItem extra = config.GetProtocolExtra();
        AetherProtocol protocol = AetherProtocol.FromString(extra.AetherProtocol);
        if (protocol.TwoHops)
        {
            string outer = KotlinText.TrimOrNull(extra.AetherWiwOuter) ?? string.Empty;
            string inner = KotlinText.TrimOrNull(extra.AetherWiwInner) ?? string.Empty;
            AetherEndpoint? outerEndpoint = AetherEndpoint.Parse(outer);
            AetherEndpoint? innerEndpoint = AetherEndpoint.Parse(inner);
            // A blank hop is allowed and stored as null, but a non-blank one that does not parse
            // is refused.
            if ((outer.Length > 0 && outerEndpoint == null) || (inner.Length > 0 && innerEndpoint == null))
            {
                return AetherProblem.InvalidHop;
            }
            // Hops are compared by host only, so two different ports on one host still count as
            // shared.
            if (protocol.DistinctHops && outerEndpoint != null && innerEndpoint != null && outerEndpoint.Host == innerEndpoint.Host)
            {
                return AetherProblem.SharedHop;
            }
            config.SetProtocolExtra(extra with { AetherWiwOuter = outerEndpoint?.ToString(), AetherWiwInner = innerEndpoint?.ToString() });
            config.Address = string.Empty;
            config.Port = 0;
            return null;
        }
        string address = KotlinText.TrimOrNull(config.Address) ?? string.Empty;
        // The current port is paired with the trimmed address. A non-blank address that
        // AetherEndpoint.Of rejects is refused; otherwise the canonical host and port replace the
        // fields, or empty and 0 when no endpoint results.
        AetherEndpoint? peer = AetherEndpoint.Of(address, config.Port.ToString(CultureInfo.InvariantCulture));
        if (address.Length > 0 && peer == null)
        {
            return AetherProblem.InvalidPeer;
        }
        config.Address = peer?.Host ?? string.Empty;
        config.Port = peer?.Port ?? 0;
        config.SetProtocolExtra(extra with { AetherWiwOuter = null, AetherWiwInner = null });
        return null;
    }

    private static AetherProblem? NormalizePsiphon(ProfileItem config)
    {
        ProtocolExtraItem extra = config.GetProtocolExtra();
        AetherPsiphon psiphon = AetherPsiphon.FromString(extra.AetherPsiphon);
        // With Psiphon off every Psiphon field is cleared, so ToUri and later reads see no stale
        // values.
        if (psiphon == AetherPsiphon.Off)
        {
            config.SetProtocolExtra(extra with
            {
                AetherPsiphon = null,
                AetherPsiphonMode = null,
                AetherPsiphonCdnIps = null,
                AetherPsiphonCdnSni = null,
                AetherPsiphonCdnSets = null,
                AetherPsiphonRegion = null,
                AetherPsiphonBundledList = null,
            });
            return null;
        }
        // Reverse mode needs a masque protocol; Chain and Only are accepted with any protocol.
        if (psiphon == AetherPsiphon.Reverse && !AetherProtocol.FromString(extra.AetherProtocol).OverMasque)
        {
            return AetherProblem.PsiphonNeedsMasque;
        }
        // The canonical form stores the mode type, comma-joined CDN lists, CDN sets passed through
        // Parse and Join, the region trimmed and uppercased with blank as null, and the bundled
        // list only when it is false.
        config.SetProtocolExtra(extra with
        {
            AetherPsiphon = psiphon.Type,
            AetherPsiphonMode = AetherPsiphonMode.FromString(extra.AetherPsiphonMode).Type,
            AetherPsiphonCdnIps = CommaList(extra.AetherPsiphonCdnIps),
            AetherPsiphonCdnSni = CommaList(extra.AetherPsiphonCdnSni),
            AetherPsiphonCdnSets = AetherPsiphonCdnSet.Join(AetherPsiphonCdnSet.Parse(extra.AetherPsiphonCdnSets)),
            AetherPsiphonRegion = EmptyAsNull(KotlinText.TrimOrNull(extra.AetherPsiphonRegion) is { } region ? KotlinText.Uppercase(region) : null),
            AetherPsiphonBundledList = extra.AetherPsiphonBundledList == false ? false : null,
        });
        return null;
    }

    private static AetherProblem? NormalizeTor(ProfileItem config)
    {
        ProtocolExtraItem extra = config.GetProtocolExtra();
        AetherTor tor = AetherTor.FromString(extra.AetherTor);
        // With Tor off every Tor field is cleared.
        if (tor == AetherTor.Off)
        {
            config.SetProtocolExtra(extra with { AetherTor = null, AetherTorBridges = null, AetherTorBridgeLines = null, AetherTorRelays = null });
            return null;
        }
        if (tor == AetherTor.Reverse && !AetherProtocol.FromString(extra.AetherProtocol).OverMasque)
        {
            return AetherProblem.TorNeedsMasque;
        }
        AetherPsiphon psiphon = AetherPsiphon.FromString(extra.AetherPsiphon);
        // Tor may run beside Psiphon only as Chain with Psiphon Reverse or as Reverse with Psiphon
        // Chain. Both Chain, both Reverse, or either in Only mode with the other on are refused.
        bool compatible = psiphon == AetherPsiphon.Off
            || (tor == AetherTor.Chain && psiphon == AetherPsiphon.Reverse)
            || (tor == AetherTor.Reverse && psiphon == AetherPsiphon.Chain);
        if (!compatible)
        {
            return AetherProblem.TorPsiphonConflict;
        }
        AetherTorBridges bridges = AetherTorBridges.FromString(extra.AetherTorBridges);
        List<string> lines = BridgeLines(extra.AetherTorBridgeLines);
        // The Own bridge choice needs at least one usable line after cleaning.
        if (bridges == AetherTorBridges.Own && lines.Count == 0)
        {
            return AetherProblem.TorBridgesMissing;
        }
        // Bridge lines are kept only for Own, joined by newlines; other bridge choices drop them.
        config.SetProtocolExtra(extra with
        {
            AetherTor = tor.Type,
            AetherTorBridges = bridges.Type,
            AetherTorBridgeLines = bridges == AetherTorBridges.Own ? string.Join("\n", lines) : null,
            AetherTorRelays = AetherTorRelays.FromString(extra.AetherTorRelays).Type,
        });
        return null;
    }

    /// Each line is trimmed, a line starting with <c>#</c> is dropped, and one leading
    /// <c>Bridge</c> then one leading <c>bridge</c> are stripped before trimming again.
    public static List<string> BridgeLines(string? text) =>
        (text ?? string.Empty).Split(["\r\n", "\n", "\r"], StringSplitOptions.None)
            .Select(KotlinText.Trim)
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => KotlinText.Trim(RemovePrefix(RemovePrefix(line, "Bridge "), "bridge ")))
            .Where(line => line.Length > 0)
            .ToList();

    /// <summary>
    /// Splits on commas and whitespace, not on semicolons as the DNS list does. Empty pieces are
    /// dropped and the rest joined by commas, so "a, b ,,c" becomes "a,b,c". Null stays null, and a
    /// result with nothing in it becomes null.
    /// </summary>
    private static string? CommaList(string? text) =>
        text is null ? null : EmptyAsNull(string.Join(",", CommaListSeparatorRegex().Split(text).Where(it => it.Length > 0)));

    private static AetherProblem? NormalizeCommand(ProfileItem config, HashSet<int> taken, int listenPort)
    {
        ProtocolExtraItem extra = config.GetProtocolExtra();
        string trimmed = KotlinText.TrimOrNull(extra.AetherCommand) ?? string.Empty;
        // The trimmed command is stored before any check, so it stays trimmed even when a problem
        // is returned.
        config.SetProtocolExtra(extra with { AetherCommand = EmptyAsNull(trimmed) });
        if (trimmed.Length == 0)
        {
            return null;
        }
        // Checks run in a fixed order (parse, port validity, listener address, reachability,
        // shared port, taken port), and only the first failure is reported.
        AetherCore? core = AetherCore.OfCommand(trimmed, listenPort);
        if (core == null)
        {
            return AetherProblem.InvalidCommand;
        }
        if (AetherCoreLoad.InvalidPort(core) != null)
        {
            return AetherProblem.ListenPortInvalid;
        }
        if (core.InvalidListener != null)
        {
            return AetherProblem.ListenAddressInvalid;
        }
        if (core.UnreachableListener != null)
        {
            return AetherProblem.ListenAddressUnreachable;
        }
        if (core.SharedPort != null)
        {
            return AetherProblem.ListenPortShared;
        }
        // Any port the command opens that is already taken fails the profile, not just the base
        // listen port.
        return core.Ports.Any(taken.Contains) ? AetherProblem.ListenPortTaken : null;
    }

    /// The first port this profile needs that is already taken, or <c>null</c>: a command
    /// profile needs every port its command opens, a simple profile the base listen port.
    public static int? TakenListenPort(ProfileItem config, IEnumerable<int>? takenPorts, int listenPort)
    {
        HashSet<int> taken = takenPorts == null ? [] : [.. takenPorts];
        string? command = KotlinText.TrimOrNull(config.GetProtocolExtra().AetherCommand);
        if (string.IsNullOrEmpty(command))
        {
            return taken.Contains(listenPort) ? listenPort : null;
        }
        AetherCore? core = AetherCore.OfCommand(command, listenPort);
        // The first taken port in the order the core lists them is returned. A command that does
        // not parse yields null.
        return core?.Ports.Where(taken.Contains).Select(port => (int?)port).FirstOrDefault();
    }

    /// <summary>
    /// Each of these listener queries parses the command again through CommandCore and gives null
    /// when there is no command or it does not parse.
    /// </summary>
    public static int? SharedListenPort(ProfileItem config, int listenPort) =>
        CommandCore(config, listenPort)?.SharedPort;

    public static int? InvalidListenPort(ProfileItem config, int listenPort)
    {
        AetherCore? core = CommandCore(config, listenPort);
        return core == null ? null : AetherCoreLoad.InvalidPort(core);
    }

    public static string? InvalidListener(ProfileItem config, int listenPort) =>
        CommandCore(config, listenPort)?.InvalidListener;

    public static string? UnreachableListener(ProfileItem config, int listenPort) =>
        CommandCore(config, listenPort)?.UnreachableListener;

    private static AetherCore? CommandCore(ProfileItem config, int listenPort)
    {
        string? command = KotlinText.TrimOrNull(config.GetProtocolExtra().AetherCommand);
        // A blank command means a simple profile, which has no command core.
        return string.IsNullOrEmpty(command) ? null : AetherCore.OfCommand(command, listenPort);
    }

    #endregion Normalize

    #region Helpers

    /// <summary>
    /// Separators for DNS entries: commas, semicolons, and whitespace including vertical tab and
    /// form feed.
    /// </summary>
    [GeneratedRegex(@"[,;\t\n\x0B\f\r ]+", RegexOptions.CultureInvariant)]
    private static partial Regex DnsSeparatorRegex();

    [GeneratedRegex(@"[,\t\n\x0B\f\r ]+", RegexOptions.CultureInvariant)]
    private static partial Regex CommaListSeparatorRegex();

    /// <summary>
    /// Matches the whole text, since \A and \z exclude a trailing newline that $ would allow.
    /// </summary>
    [GeneratedRegex(@"\A!?[A-Z]{2}(,[A-Z]{2})*\z", RegexOptions.CultureInvariant)]
    private static partial Regex ExitRuleRegex();

    /// <summary>
    /// One domain label of 1 to 63 characters, with a hyphen allowed only inside, never first or
    /// last.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9_]([A-Za-z0-9_-]{0,61}[A-Za-z0-9_])?\z", RegexOptions.CultureInvariant)]
    private static partial Regex EchDomainLabelRegex();

    private static void AddUnlessBlank(List<(string Key, string Value)> query, string key, string? value)
    {
        // A non-blank value is added untrimmed; blank or null values leave the query unchanged.
        if (!KotlinText.IsBlank(value))
        {
            query.Add((key, value!));
        }
    }

    private static string? OffAsNull(string type, string off) => type == off ? null : type;

    private static string? EmptyAsNull(string? text) => string.IsNullOrEmpty(text) ? null : text;

    /// <summary>
    /// Only one occurrence is removed, compared ordinally: RemoveSuffix("a..", ".") gives "a.".
    /// </summary>
    private static string RemovePrefix(string text, string prefix) =>
        text.StartsWith(prefix, StringComparison.Ordinal) ? text[prefix.Length..] : text;

    private static string RemoveSuffix(string text, string suffix) =>
        text.EndsWith(suffix, StringComparison.Ordinal) ? text[..^suffix.Length] : text;

    #endregion Helpers
}
