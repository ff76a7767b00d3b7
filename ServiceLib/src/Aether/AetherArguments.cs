using ServiceLib.Handler.Fmt;
using ServiceLib.Models.Entities;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ServiceLib.Aether;

/// <summary>
/// The command line a wrapped core is launched with.
/// </summary>
public static class AetherArguments
{
    /// <summary>Where the Psiphon listener is bound, when it has one of its own.</summary>
    public const string PsiphonBind = "--psiphon-bind";

    /// <summary>Where the Tor listener is bound, when it has one of its own.</summary>
    public const string TorBind = "--tor-bind";

    /// <summary>Where an HTTP proxy is bound.</summary>
    public const string HttpProxy = "--http-proxy";

    /// <summary>Where Tor's own HTTP listener is bound.</summary>
    public const string TorHttp = "--tor-http";

    /// <summary>Where Psiphon's own HTTP listener is bound.</summary>
    public const string PsiphonHttp = "--psiphon-http";

    /// <summary>The SOCKS5 address this core's traffic is sent to.</summary>
    public const string Upstream = "--upstream";

    /// <summary>
    /// The flag naming the server entry file Psiphon dials from.
    /// </summary>
    public const string PsiphonServerEntries = "--psiphon-server-entries";

    /// <summary>The value that tells a core to use the entries it was shipped with.</summary>
    public const string ShippedList = "shipped-list";

    /// <summary>
    /// Where the wrapped Psiphon tunnel core is, when it is not on the starter's <c>PATH</c>.
    /// </summary>
    public const string PsiphonBinEnv = "AETHER_PSIPHON_BIN";

    /// <summary>
    /// A folder holding the Psiphon tunnel core.
    /// </summary>
    public const string PsiphonDirEnv = "AETHER_PSIPHON_DIR";

    /// <summary>The level a core runs at by default.</summary>
    public const string DefaultLogLevel = "info";
    public const string DefaultMasqueSni = "www.cloudflare.com";
    public const string DefaultEchDns = "udp://1.1.1.1";
    public const string DefaultEchDomain = "cloudflare-ech.com";

    /// <summary>
    /// The default port of each listener.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> DefaultListenerPorts = new Dictionary<string, int>
    {
        ["--bind"] = 1819,
        ["--tor-bind"] = 1820,
        ["--psiphon-bind"] = 1821,
    };

    /// <summary>
    /// The levels at which a core reports what it is doing before its ready line.
    /// </summary>
    private static readonly HashSet<string> InfoLevels = ["info", "debug", "trace"];

    /// <summary>Which value of a setting means "let Warp choose".</summary>
    private static readonly HashSet<string> ScanKeywords = ["auto", "scan", "none", "off", "0"];

    private const string TorName = "TOR";
    private const string PsiphonName = "PSIPHON";

    /// <summary>
    /// The value of a free-text setting, or <see langword="null"/> when it is empty or is a flag.
    /// </summary>
    public static string? SettingValue(string? value)
    {
        var trimmed = value.TrimOrNull();
        return !string.IsNullOrEmpty(trimmed) && !trimmed.StartsWith('-') ? trimmed : null;
    }

    /// <summary>
    /// Whether the masque dial is asked to do TLS itself and ride HTTP/2.
    /// </summary>
    public static bool MasqueOverHttp2(AetherProtocol protocol, AetherTransport transport,
                                       AetherTor tor, AetherPsiphon psiphon)
    {
        // Either reverse carrier forces HTTP/2 even when the profile asks for another transport.
        return protocol.OverMasque
            && (transport == AetherTransport.Http2
                || tor == AetherTor.Reverse
                || psiphon == AetherPsiphon.Reverse);
    }

    /// <summary>
    /// Whether a tunnel route carries Warp rather than dialling it, given its argument vector.
    /// </summary>
    public static bool ReachesWarpThroughCarrier(IReadOnlyList<string> arguments)
        => TorModeOf(arguments) == AetherTor.Reverse || PsiphonModeOf(arguments) == AetherPsiphon.Reverse;

    /// <summary>
    /// Builds the command line for a profile.
    /// </summary>
    /// <param name="profile">The profile to turn into a command line.</param>
    /// <param name="port">The port to bind, or that ports are allocated from.</param>
    /// <param name="scan">
    /// Whether to leave out the things the scan settles for itself, the peer and the anti-censorship options.
    /// </param>
    /// <param name="logLevel">The level the core is asked to log at.</param>
    public static List<string> Build(ProfileItem profile, int port, bool scan = false, string logLevel = DefaultLogLevel)
    {
        var extra = profile.GetProtocolExtra();

        var protocol = AetherProtocol.FromString(extra.AetherProtocol);
        var tor = AetherTor.FromString(extra.AetherTor);

        // A scan keeps a reverse route because Warp is reached through it, and switches every
        // other Tor mode off. Psiphon below follows the same rule.
        if (scan && tor != AetherTor.Reverse)
        {
            tor = AetherTor.Off;
        }

        var psiphon = AetherPsiphon.FromString(extra.AetherPsiphon);

        if (scan && psiphon != AetherPsiphon.Reverse)
        {
            psiphon = AetherPsiphon.Off;
        }

        var psiphonChained = psiphon == AetherPsiphon.Chain;
        // When both Psiphon and Tor are chained, Psiphon holds the outer port and Tor takes the
        // next one. So only one of the two is ever treated as the outermost link.
        var torChained = tor == AetherTor.Chain && !psiphonChained;

        var next = port + 1L;
        var wirePort = psiphonChained || torChained ? next++ : port;
        // A chained Tor that is not outermost, or a reverse Tor, takes the next free port after
        // the wire. Only a Tor that is Off or Only gets no listener of its own.
        var torPort = tor == AetherTor.Chain ? (torChained ? port : next++) : tor == AetherTor.Reverse ? next++ : (long?)null;
        // A reverse Psiphon is bound to port 0, which leaves the choice of port to the system.
        // With Tor also reverse, next is not advanced here, so later ports stay as they are.
        var psiphonPort = psiphon == AetherPsiphon.Chain ? (psiphonChained ? port : next++) : psiphon == AetherPsiphon.Reverse ? 0L : (long?)null;

        var arguments = new List<string>
        {
            "--bind", LoopbackAddress(wirePort),
        };

        // When Tor or Psiphon runs alone, no Warp is dialled, so every protocol, scan and peer
        // option is left out.
        if (psiphon != AetherPsiphon.Only && tor != AetherTor.Only)
        {
            arguments.AddRange(["--protocol", protocol.Core]);

            if (protocol == AetherProtocol.Gool)
            {
                arguments.Add("--gool-classic");
            }

            arguments.AddRange(["--scan", AetherScanMode.FromString(extra.AetherScanMode).Type]);

            var transport = AetherTransport.FromString(extra.AetherTransport);
            var obfuscation = AetherObfuscation.FromString(extra.AetherObfuscation);
            // Noise is skipped whenever the masque dial does TLS itself over HTTP/2, including the
            // reverse routes that force it. Auto adds nothing, so the core keeps its own default.
            if (obfuscation != AetherObfuscation.Auto && !MasqueOverHttp2(protocol, transport, tor, psiphon))
            {
                arguments.AddRange(["--noize", obfuscation.Type]);
            }

            arguments.AddRange(["--ip", AetherIpVersion.FromString(extra.AetherIpVersion).Type]);

            AddOption(arguments, "--dns", SettingValue(extra.AetherDns));
            AddOption(arguments, "--exit-loc", SettingValue(extra.AetherExitLoc));

            // The masque settings do nothing when no masque is dialled, so they are left out of that line.
            if (protocol.OverMasque)
            {
                arguments.AddRange(["--masque-sni", SettingValue(extra.AetherMasqueSni) ?? DefaultMasqueSni]);
            }

            if (protocol.OverMasque && transport == AetherTransport.Http2)
            {
                // The carrier rides HTTP/2, which cannot dial over QUIC, so the switch is spelled out.
                arguments.Add("--h2");

                if (extra.AetherFragment == true)
                {
                    arguments.Add("--fragment");
                    AddOption(arguments, "--fragment-size", AetherRange.Parse(extra.AetherFragmentSize, AetherRange.FragmentSize)?.ToString());
                    AddOption(arguments, "--fragment-delay", AetherRange.Parse(extra.AetherFragmentDelay, AetherRange.FragmentDelay)?.ToString());
                }
            }

            if (protocol.OverMasque && extra.AetherEch == true)
            {
                arguments.AddRange(["--ech", "auto"]);
                arguments.AddRange(["--ech-dns", SettingValue(extra.AetherEchDns) ?? DefaultEchDns]);
                arguments.AddRange(["--ech-domain", SettingValue(extra.AetherEchDomain) ?? DefaultEchDomain]);
            }

            if (protocol.OverMasque)
            {
                arguments.AddRange(AetherFingerprint.FromString(extra.AetherFingerprint).Arguments);
            }

            if (protocol == AetherProtocol.WgOverMasque)
            {
                // During a scan the outer peer is left for the scan to settle, but the inner gool
                // peer is still passed.
                AddOption(arguments, "--peer", scan ? null : AetherEndpoint.Parse(extra.AetherWiwOuter)?.ToString());

                AddOption(arguments, "--gool-peer", AetherEndpoint.Parse(extra.AetherWiwInner)?.ToString());
            }
            else if (protocol.TwoHops)
            {
                var flag = protocol == AetherProtocol.Mim ? "--mim" : "--wiw";

                // During a scan both ends are null, so the scan flag below is always added.
                AetherEndpoint? outerEndpoint = scan ? null : AetherEndpoint.Parse(extra.AetherWiwOuter);
                AetherEndpoint? innerEndpoint = scan ? null : AetherEndpoint.Parse(extra.AetherWiwInner);

                AddOption(arguments, flag + "-outer", outerEndpoint?.ToString());
                AddOption(arguments, flag + "-inner", innerEndpoint?.ToString());

                // With neither end given, the core tells the name from `--<hop>-scan` rather than from a bare `--<hop>`.
                if (outerEndpoint == null && innerEndpoint == null)
                {
                    arguments.Add(flag + "-scan");
                }
            }
            else if (!scan)
            {
                // A port of 0 is treated as unset rather than as a port.
                var profilePort = profile.Port == 0 ? null : profile.Port.ToString(CultureInfo.InvariantCulture);

                AddOption(arguments, "--peer", AetherEndpoint.Of(profile.Address, profilePort)?.ToString());
            }

            // Quick reconnect is always named in one direction or the other, so the core's own
            // default never decides it.
            arguments.Add(scan ? "--no-quick-reconnect" : "--quick-reconnect");
        }

        if (tor == AetherTor.Chain)
        {
            arguments.Add("--tor");
        }
        else if (tor == AetherTor.Reverse)
        {
            arguments.Add("--tor-reverse");
        }
        else if (tor == AetherTor.Only)
        {
            arguments.Add("--tor-only");
        }

        if (torPort != null)
        {
            arguments.AddRange([TorBind, LoopbackAddress((long)torPort)]);
        }

        if (tor != AetherTor.Off)
        {
            var bridges = AetherTorBridges.FromString(extra.AetherTorBridges);

            if (bridges == AetherTorBridges.First)
            {
                arguments.Add("--tor-bridges");
            }
            else if (bridges == AetherTorBridges.Never)
            {
                arguments.Add("--no-tor-bridges");
            }
            else if (bridges == AetherTorBridges.Own)
            {
                // Each bridge line that is empty or begins with '-' is dropped, so a line can
                // never be read as a flag.
                foreach (var line in AetherFmt.BridgeLines(extra.AetherTorBridgeLines))
                {
                    AddOption(arguments, "--tor-bridge", SettingValue(line));
                }
            }

            // The ordering only applies once the tunnel's own bridges are in use.
            if (bridges == AetherTorBridges.Auto || bridges == AetherTorBridges.First)
            {
                var relays = AetherTorRelays.FromString(extra.AetherTorRelays);

                if (relays != AetherTorRelays.Auto)
                {
                    arguments.AddRange(["--tor-relays", relays.Type]);
                }
            }
        }

        if (psiphon == AetherPsiphon.Chain)
        {
            arguments.Add("--psiphon");
        }
        else if (psiphon == AetherPsiphon.Reverse)
        {
            arguments.Add("--psiphon-reverse");
        }
        else if (psiphon == AetherPsiphon.Only)
        {
            arguments.Add("--psiphon-only");
        }

        if (psiphonPort != null)
        {
            arguments.AddRange([PsiphonBind, LoopbackAddress((long)psiphonPort)]);
        }

        if (psiphon != AetherPsiphon.Off)
        {
            var mode = AetherPsiphonMode.FromString(extra.AetherPsiphonMode);
            arguments.AddRange(["--psiphon-mode", mode.Type]);

            // Direct mode never passes CDN IPs, so the SNI below, which depends on them, is left
            // out as well.
            var cdnIps = mode != AetherPsiphonMode.Direct
                    ? SettingValue(extra.AetherPsiphonCdnIps)
                    : null;

            AddOption(arguments, "--psiphon-cdn-ips", cdnIps);

            if (cdnIps != null)
            {
                AddOption(arguments, "--psiphon-cdn-sni", SettingValue(extra.AetherPsiphonCdnSni));
            }

            if (mode != AetherPsiphonMode.Direct)
            {
                AddOption(arguments, "--psiphon-cdn-sets",
                          AetherPsiphonCdnSet.Join(AetherPsiphonCdnSet.Parse(extra.AetherPsiphonCdnSets)));
            }

            AddOption(arguments, "--psiphon-region", SettingValue(extra.AetherPsiphonRegion));

            // A null setting counts as on, so only an explicit false leaves out the shipped entry
            // list.
            if (extra.AetherPsiphonBundledList != false)
            {
                arguments.AddRange([PsiphonServerEntries, ShippedList]);
            }
        }

        // The level is always the last option, and later readers look up its last occurrence.
        arguments.AddRange(["--log-level", logLevel]);

        return arguments;
    }

    /// <summary>
    /// The core's level for an application level.
    /// </summary>
    public static string CoreLogLevel(string? appLevel)
    {
        return appLevel?.ToLowerInvariant() switch
        {
            "debug" => "debug",
            "warning" or "warn" => "warn",
            "error" or "none" => "error",
            _ => DefaultLogLevel,
        };
    }

    /// <summary>
    /// The level a core launched with <paramref name="arguments"/> runs at.
    /// </summary>
    public static string SessionLogLevel(IReadOnlyList<string> arguments, string appLevel)
    {
        var level = CoreLogLevel(appLevel);

        // Tor alone reports readiness without the info level, but Psiphon alone and a chained
        // Psiphon need info or lower. A quieter level such as warn or error is raised to info for
        // these.
        return ReadyNeedsWord(arguments) && !InfoLevels.Contains(level) ? DefaultLogLevel : level;
    }

    /// <summary>Sets the level, unless a command line already names one.</summary>
    public static List<string> WithLogLevel(IReadOnlyList<string> arguments, string logLevel)
    {
        var result = arguments.ToList();

        // --verbose counts as a level already named, so no --log-level is added next to it.
        if (!arguments.Contains("--log-level") && !arguments.Contains("--verbose"))
        {
            result.AddRange(["--log-level", logLevel]);
        }

        return result;
    }

    /// <summary>
    /// The arguments with a level a command waiting on its ready line can read:
    /// the one they named, else the default level.
    /// </summary>
    public static List<string> WithInfoLines(IReadOnlyList<string> arguments)
    {
        if (ShowsInfo(arguments))
        {
            return arguments.ToList();
        }

        // Every --log-level is removed before the default is appended, so exactly one remains.
        var result = WithoutOption(arguments, "--log-level");
        result.AddRange(["--log-level", DefaultLogLevel]);

        return result;
    }

    /// <summary>Whether a command line runs its core at a level that reports its info lines.</summary>
    public static bool ShowsInfo(IReadOnlyList<string> arguments)
        => arguments.Contains("--verbose")
           || InfoLevels.Contains(ValueAfter(arguments, "--log-level") ?? DefaultLogLevel);

    /// <summary>
    /// Whether the command line speaks in words -- chain mode's <c>ready psiphon</c> -- and so
    /// needs the info level to be heard at all.
    /// </summary>
    public static bool ReadyNeedsWord(IReadOnlyList<string> arguments)
        => AloneOf(arguments) switch
        {
            TorName => false,
            PsiphonName => true,
            _ => PsiphonModeOf(arguments) == AetherPsiphon.Chain,
        };

    /// <summary>
    /// Which route a warp-free tunnel runs alone, as the core names it in its ready line,
    /// or <see langword="null"/> when there is none.
    /// </summary>
    public static string? AloneOf(IReadOnlyList<string> argv)
    {
        if (TorModeOf(argv) == AetherTor.Only)
        {
            return TorName;
        }

        if (PsiphonModeOf(argv) == AetherPsiphon.Only)
        {
            return PsiphonName;
        }

        return null;
    }

    /// <summary>
    /// The arguments with the bundled entry file swapped for <paramref name="entries"/>,
    /// or without it when there is none.
    /// </summary>
    public static List<string> WithShippedList(IReadOnlyList<string> arguments, string? entries)
    {
        var result = arguments.ToList();
        var index = result.IndexOf(PsiphonServerEntries);

        // Only the shipped-list value is swapped. A path the user already gave, or a flag with no
        // value, is left as it is.
        if (index < 0 || index + 1 >= result.Count || result[index + 1] != ShippedList)
        {
            return result;
        }

        if (entries == null)
        {
            result.RemoveRange(index, 2);
        }
        else
        {
            // The path is made absolute because the core may resolve relative paths from a
            // different working directory.
            result[index + 1] = Path.GetFullPath(entries);
        }

        return result;
    }

    /// <summary>
    /// The arguments with <c>--upstream</c> pointed at <paramref name="exitPort"/>,
    /// the port this core's exit route listens on.
    /// </summary>
    public static List<string> StandaloneArguments(IReadOnlyList<string> arguments, int exitPort)
    {
        var result = WithoutOption(arguments, Upstream);
        result.AddRange([Upstream, "socks5://" + LoopbackAddress(exitPort)]);
        return result;
    }

    /// <summary>
    /// The arguments without the log level, the listener binds and the upstream.
    /// </summary>
    public static List<string> TunnelArguments(IReadOnlyList<string> arguments)
    {
        IReadOnlyList<string> work = arguments;

        // Each flag is stripped together with the one value after it, in every occurrence.
        foreach (var flag in new[] { "--log-level", "--bind", TorBind, PsiphonBind, Upstream })
        {
            work = WithoutOption(work, flag);
        }

        return work.ToList();
    }

    /// <summary>
    /// The argument vector with <paramref name="flag"/> and its value removed.
    /// </summary>
    public static List<string> WithoutOption(IReadOnlyList<string> arguments, string flag)
    {
        var rest = new List<string>();

        for (var index = 0; index < arguments.Count;)
        {
            if (arguments[index] == flag)
            {
                // The value after flag is skipped with it. A flag at the very end is dropped on
                // its own.
                index += 2;
            }
            else
            {
                rest.Add(arguments[index++]);
            }
        }

        return rest;
    }

    /// <summary>
    /// The argument vector with <paramref name="flag"/> bound to <c>127.0.0.1:<paramref name="port"/></c>.
    /// </summary>
    public static List<string> WithListener(IReadOnlyList<string> arguments, string flag, int port)
    {
        var result = WithoutOption(arguments, flag);
        result.AddRange([flag, LoopbackAddress(port)]);
        return result;
    }

    /// <summary>
    /// The listener flag a tunnel's traffic is delivered through.
    /// </summary>
    public static string ListenerFlagOf(IReadOnlyList<string> arguments)
        => AloneOf(arguments) != null
            ? "--bind"
            : PsiphonModeOf(arguments) == AetherPsiphon.Chain
                ? PsiphonBind
                : TorModeOf(arguments) == AetherTor.Chain ? TorBind : "--bind";

    /// <summary>
    /// Which Tor mode an argument vector selects.
    /// </summary>
    public static AetherTor TorModeOf(IReadOnlyList<string> argv)
    {
        var mode = AetherTor.Off;

        // Later flags override earlier ones, so the last mode flag on the line decides the mode.
        foreach (var argument in argv)
        {
            switch (argument)
            {
                case "--tor": mode = AetherTor.Chain; break;
                case "--tor-reverse": mode = AetherTor.Reverse; break;
                case "--tor-only": mode = AetherTor.Only; break;
            }
        }

        return mode;
    }

    /// <summary>
    /// Which Psiphon mode an argument vector selects.
    /// </summary>
    public static AetherPsiphon PsiphonModeOf(IReadOnlyList<string> argv)
    {
        var mode = AetherPsiphon.Off;

        foreach (var argument in argv)
        {
            switch (argument)
            {
                case "--psiphon": mode = AetherPsiphon.Chain; break;
                case "--psiphon-reverse": mode = AetherPsiphon.Reverse; break;
                case "--psiphon-only": mode = AetherPsiphon.Only; break;
            }
        }

        return mode;
    }

    /// <summary>
    /// The layers one packet crosses, in the core's own naming, given its argument vector.
    /// </summary>
    public static List<string> PathOf(IReadOnlyList<string> argv,
                                      Func<AetherProtocol, string>? label = null)
    {
        var tor = TorModeOf(argv);
        var psiphon = PsiphonModeOf(argv);

        if (tor == AetherTor.Only)
        {
            return [TorName];
        }

        if (psiphon == AetherPsiphon.Only)
        {
            return [PsiphonName];
        }

        var names = new List<string>();

        if (tor == AetherTor.Reverse)
        {
            names.Add(TorName);
        }

        if (psiphon == AetherPsiphon.Reverse)
        {
            names.Add(PsiphonName);
        }

        names.Add((label ?? NameOf)(ProtocolOf(argv)));

        if (psiphon == AetherPsiphon.Chain)
        {
            names.Add(PsiphonName);
        }

        if (tor == AetherTor.Chain)
        {
            names.Add(TorName);
        }

        return names;
    }

    /// <summary>
    /// Whether a command line leaves the egress through Warp.
    /// </summary>
    public static bool LeavesThroughWarp(IReadOnlyList<string> argv)
        => LeavesThroughWarp(TorModeOf(argv), PsiphonModeOf(argv));

    /// <summary>
    /// Whether a route leaves the egress through Warp.
    /// </summary>
    public static bool LeavesThroughWarp(AetherTor tor, AetherPsiphon psiphon)
        => (tor == AetherTor.Off || tor == AetherTor.Reverse)
           && (psiphon == AetherPsiphon.Off || psiphon == AetherPsiphon.Reverse);

    /// <summary>
    /// The port argument vector's <c>--bind</c> names, or <see langword="null"/> when it names none.
    /// </summary>
    public static int? BindPortOf(IReadOnlyList<string> argv) => PortAfter(argv, "--bind");

    /// <summary>
    /// The address a core launched with <paramref name="argv"/> binds its listener on: the
    /// delivery listener for a chained tunnel, <c>--bind</c> for one without.
    /// </summary>
    public static string? ListenerAddressOf(IReadOnlyList<string> argv) => ListenerAddressAfter(argv, ListenerFlagOf(argv));

    /// <summary>
    /// The port <see cref="ListenerAddressOf(IReadOnlyList{string})"/> names, or
    /// <see langword="null"/> when the format has none.
    /// </summary>
    public static int? ListenerPortOf(IReadOnlyList<string> argv) => PortOf(ListenerAddressOf(argv));

    /// <summary>
    /// The port the <paramref name="flag"/> names, or <see langword="null"/> when it names none.
    /// </summary>
    public static int? PortAfter(IReadOnlyList<string> argv, string flag) => PortOf(ListenerAddressAfter(argv, flag));

    /// <summary>
    /// The address <paramref name="flag"/> names, or <see langword="null"/> when it names none.
    /// </summary>
    public static string? ListenerAddressAfter(IReadOnlyList<string> argv, string flag)
    {
        var address = ValueAfter(argv, flag);

        // A --bind value is returned untouched, while every other listener value is trimmed.
        return flag == "--bind" ? address : address?.Trim();
    }

    /// <summary>
    /// Whether the text is an IPv4 literal or an IPv6 literal in brackets with an optional
    /// <c>%zone</c>, followed by <c>:port</c>.
    /// </summary>
    public static bool IsSocketAddress(string address)
    {
        // The last colon is taken so that the colons inside a bracketed IPv6 host are never
        // mistaken for the port separator.
        var separator = address.LastIndexOf(':');

        if (separator <= 0 || !IsDecimalUpTo(address[(separator + 1)..], 65535L))
        {
            return false;
        }

        var host = address[..separator];

        // An unbracketed IPv6 host falls through to the IPv4 check and fails there.
        if (host.StartsWith('[') && host.EndsWith(']') && host.Length >= 2)
        {
            return IsIpv6Literal(host[1..^1]);
        }

        return IsIpv4Literal(host);
    }

    /// <summary>
    /// Whether the text is a dotted-quad IPv4 literal.
    /// </summary>
    public static bool IsIpv4Literal(string text)
    {
        var octets = text.Split('.');

        return octets.Length == 4 && octets.All(part =>
        {
            // At most three digits keeps the Int32 parse within range, and a leading zero is rejected.
            return part is { Length: >= 1 and <= 3 }
                   && part.All(char.IsAsciiDigit)
                   && (part == "0" || !part.StartsWith('0'))
                   && int.Parse(part, CultureInfo.InvariantCulture) <= 255;
        });
    }

    /// <summary>
    /// Whether the text is an IPv6 literal, without its brackets, with or without its zone.
    /// </summary>
    public static bool IsIpv6Literal(string text)
    {
        var zone = text.IndexOf('%');
        var address = zone < 0 ? text : text[..zone];

        // The zone is an interface index, bounded as an unsigned 32-bit value.
        if (zone >= 0 && !IsDecimalUpTo(text[(zone + 1)..], uint.MaxValue))
        {
            return false;
        }

        var halves = address.Split("::");

        if (halves.Length > 2)
        {
            return false;
        }

        // An empty half means the compression sits at that end, as in "::1" or "fe80::", and adds
        // no groups.
        var head = halves[0].Length == 0 ? [] : halves[0].Split(':');
        var tail = halves.Length < 2 || halves[1].Length == 0 ? [] : halves[1].Split(':');
        var parts = head.Concat(tail).ToList();

        var groups = 0;

        for (var index = 0; index < parts.Count; index++)
        {
            var part = parts[index];

            // Only the last group may be a trailing dotted-quad (`::ffff:1.2.3.4`).
            if (part.Contains('.'))
            {
                if (index != parts.Count - 1
                    || !IsIpv4Literal(part)
                    || (halves.Length == 2 && tail.Length == 0))
                {
                    return false;
                }

                // A dotted quad fills 32 bits, which is two 16-bit groups.
                groups += 2;
            }
            // One to four hex digits keeps the group within 16 bits.
            else if (part is { Length: >= 1 and <= 4 } && part.All(char.IsAsciiHexDigit))
            {
                groups++;
            }
            else
            {
                return false;
            }
        }

        return halves.Length switch
        {
            // Without the compression, exactly eight groups.
            1 => groups == 8,
            // The compression stands for at least one group, so seven groups at most.
            _ => groups <= 7,
        };
    }

    /// <summary>
    /// Whether a listener bound on <paramref name="host"/> can be reached over the IPv4 loopback.
    /// </summary>
    public static bool ReachesLoopback(string host, bool dualStack)
    {
        if (!host.StartsWith('['))
        {
            // A bare IPv4 host reaches the loopback only when it is the loopback itself or the
            // wildcard.
            return host == "127.0.0.1" || host == "0.0.0.0";
        }

        // A bracketed host can only be reached over IPv4 when the socket is dual-stack, since IPv4
        // traffic then arrives as IPv4-mapped addresses.
        if (!dualStack || host.Length < 2)
        {
            return false;
        }

        var inner = host[1..^1];
        var zone = inner.IndexOf('%');

        if (!IPAddress.TryParse(zone < 0 ? inner : inner[..zone], out var address)
            || address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return false;
        }

        // The IPv6 wildcard on a dual-stack socket also accepts IPv4 loopback connections.
        if (address.Equals(IPAddress.IPv6Any))
        {
            return true;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            var mapped = address.MapToIPv4();
            return mapped.Equals(IPAddress.Loopback) || mapped.Equals(IPAddress.Any);
        }

        return false;
    }

    /// <summary>
    /// Whether <paramref name="text"/> is decimal digits no greater than <paramref name="max"/>.
    /// </summary>
    private static bool IsDecimalUpTo(string text, long max)
    {
        var empty = text.Length == 0;

        if (empty || !text.All(char.IsAsciiDigit))
        {
            return false;
        }

        // Ten digits covers the larger of an `u16` and an `u32`; a longer run is rejected before the parse.
        var digits = text.TrimStart('0');

        return digits.Length <= 10
               && (digits.Length == 0 || !(long.Parse(digits, CultureInfo.InvariantCulture) > max));
    }

    /// <summary>
    /// Which protocol an argument vector dials, given the core's own precedence rules.
    /// </summary>
    public static AetherProtocol ProtocolOf(IReadOnlyList<string> argv)
    {
        AetherProtocol? selected = null;
        var classicGool = false;
        var hops = new Dictionary<HopSetting, string>();

        for (var index = 0; index < argv.Count; index++)
        {
            var argument = argv[index];
            var next = index + 1 < argv.Count ? argv[index + 1] : null;

            switch (argument)
            {
                // Protocol flags are read left to right, and the last one seen wins.
                case "--protocol" when next is not null:
                    selected = ProtocolNamed(next);
                    break;

                case "--masque":
                    selected = AetherProtocol.Masque;
                    break;

                case "--wg" or "--wireguard" or "--warp":
                    selected = AetherProtocol.WireGuard;
                    break;

                case "--gool-peer" or "--gool" or "--wiw":
                    selected = AetherProtocol.WgOverMasque;
                    break;

                case "--gool-classic":
                    selected = AetherProtocol.WgOverMasque;
                    classicGool = true;
                    break;

                case "--mim" or "--masque-in-masque":
                    selected = AetherProtocol.Mim;
                    break;

                case "--wiw-outer" or "--gool-outer" or "--outer-peer" when next is not null:
                    SetHop(hops, HopSetting.WiwOuter, next);
                    break;

                case "--wiw-inner" or "--inner-peer" or "--gool-inner" when next is not null:
                    SetHop(hops, HopSetting.WiwInner, next);
                    break;

                case "--wiw-peers" or "--gool-peers" when next is not null:
                    SetHop(hops, HopSetting.WiwPeers, next);
                    break;

                // A scan switch records peers as auto, and auto is a scan keyword, so a scan alone
                // never selects a hop protocol.
                case "--wiw-scan" or "--gool-scan":
                    hops[HopSetting.WiwPeers] = "auto";
                    break;

                case "--mim-outer" when next is not null:
                    SetHop(hops, HopSetting.MimOuter, next);
                    break;

                case "--mim-inner" when next is not null:
                    SetHop(hops, HopSetting.MimInner, next);
                    break;

                case "--mim-peers" when next is not null:
                    SetHop(hops, HopSetting.MimPeers, next);
                    break;

                case "--mim-scan":
                    hops[HopSetting.MimPeers] = "auto";
                    break;
            }
        }

        var anyGoolHop = classicGool
                         || GoolPeerOf(hops, HopSetting.WiwOuter) != null
                         || GoolPeerOf(hops, HopSetting.WiwInner) != null
                         || GoolPeerOf(hops, HopSetting.WiwPeers) != null;

        // A generic gool selection is narrowed to Gool when the classic switch or any non-empty
        // wiw hop is present. Without these it stays WgOverMasque.
        if (selected == AetherProtocol.WgOverMasque)
        {
            return anyGoolHop ? AetherProtocol.Gool : AetherProtocol.WgOverMasque;
        }

        if (selected != null)
        {
            return selected;
        }

        // With no protocol named, a wiw hop naming an end, or peers that are not a scan keyword,
        // selects Gool. Mim hops are checked after wiw hops.
        if (GoolSelected(hops, HopSetting.WiwOuter, HopSetting.WiwInner, HopSetting.WiwPeers))
        {
            return AetherProtocol.Gool;
        }

        if (GoolSelected(hops, HopSetting.MimOuter, HopSetting.MimInner, HopSetting.MimPeers))
        {
            return AetherProtocol.Mim;
        }

        return AetherProtocol.Masque;
    }

    /// <summary>
    /// The value following the last occurrence of <paramref name="flag"/>.
    /// </summary>
    public static string? ValueAfter(IReadOnlyList<string> argv, string flag)
    {
        for (var index = argv.Count - 1; index >= 0; index--)
        {
            if (argv[index] == flag)
            {
                return index + 1 < argv.Count ? argv[index + 1] : null;
            }
        }

        return null;
    }

    private static void SetHop(Dictionary<HopSetting, string> hops, HopSetting setting, string? value)
    {
        if (value != null)
        {
            hops[setting] = value;
        }
    }

    /// <summary>
    /// The trimmed value of a hop setting, or <see langword="null"/> when it is not set or empty.
    /// </summary>
    private static string? GoolPeerOf(Dictionary<HopSetting, string> hops, HopSetting setting)
    {
        var value = hops.TryGetValue(setting, out var found) ? found.Trim() : null;

        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Whether the hop settings name an outer or inner end, or peers that are not a scan keyword.
    /// </summary>
    private static bool GoolSelected(Dictionary<HopSetting, string> hops, HopSetting outer, HopSetting inner, HopSetting peers)
        => GoolPeerOf(hops, outer) != null
           || GoolPeerOf(hops, inner) != null
           || NamesHops(GoolPeerOf(hops, peers));

    /// <summary>
    /// Reads what <paramref name="name"/> names: every alias folds to lower case first,
    /// anything else is MASQUE.
    /// </summary>
    private static AetherProtocol ProtocolNamed(string name)
    {
        // Any unknown name falls back to MASQUE, the same protocol used when nothing is named.
        return name.Trim().ToLowerInvariant() switch
        {
            "wg" or "wireguard" => AetherProtocol.WireGuard,
            "gool" or "wiw" or "warp-in-warp" or "warpinwarp" => AetherProtocol.WgOverMasque,
            "m2" or "mim" or "masque-in-masque" or "masqueinmasque" => AetherProtocol.Mim,
            _ => AetherProtocol.Masque,
        };
    }

    private static bool NamesHops(string? value) => value != null && !ScanKeywords.Contains(value.ToLowerInvariant());

    private static string NameOf(AetherProtocol protocol)
    {
        if (protocol == AetherProtocol.Masque)
        {
            return "MASQUE";
        }

        if (protocol == AetherProtocol.WireGuard)
        {
            return "WIREGUARD";
        }

        if (protocol == AetherProtocol.Gool)
        {
            return "GOOL";
        }

        if (protocol == AetherProtocol.Mim)
        {
            return "MIM";
        }

        return "WG_OVER_MASQUE";
    }

    /// <summary>
    /// The port after the last colon of an address.
    /// </summary>
    public static int? PortOf(string? address)
    {
        if (address == null)
        {
            return null;
        }

        var colon = address.LastIndexOf(':');

        // A value without a colon, or with a port that is not an integer, gives null.
        return colon >= 0 ? AetherDigits.ToIntOrNull(address[(colon + 1)..]) : null;
    }

    private static void AddOption(List<string> arguments, string flag, string? value)
    {
        if (value != null)
        {
            arguments.AddRange([flag, value]);
        }
    }

    private static string LoopbackAddress(long port)
        => $"127.0.0.1:{port.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// The hop settings a command line can name.
    /// </summary>
    private enum HopSetting
    {
        WiwOuter,
        WiwInner,
        WiwPeers,
        MimOuter,
        MimInner,
        MimPeers,
    }
}
