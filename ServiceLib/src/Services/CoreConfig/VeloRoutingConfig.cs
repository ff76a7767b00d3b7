/*
 * Renders the core's INI-style config text in this order: General, Host, Proxy, optional Proxy
 * Group, Rule, any split-DNS sections, and Tun. A null testPort produces the runtime config. A
 * non-null testPort produces a loopback-only test config on that port, with no host entries, TUN
 * disabled and FINAL,proxy as the only rule. Rules reads the user's rules or DefaultRules,
 * validates each one and guarantees a trailing FINAL. Build passes those rules through
 * VeloRuleSetFiles.Translate before writing them. Quote and SplitRule are shared helpers for
 * quoted atoms and comma-separated rule fields.
 */
using System.Text;
using ServiceLib.Enums;
using ServiceLib.Handler.Fmt;
using ServiceLib.Manager;
using ServiceLib.Models.CoreConfigs;

namespace ServiceLib.Services.CoreConfig;

/// <summary>Velo local config renderer: Rules, inline hosts, testPort and local listeners.</summary>
public static class VeloRoutingConfig
{
    public const string ChinaDomains =
        "https://raw.githubusercontent.com/blackmatrix7/ios_rule_script/master/rule/Surge/ChinaMax/ChinaMax_Domain.list";
    public const string GlobalDomains =
        "https://raw.githubusercontent.com/blackmatrix7/ios_rule_script/master/rule/Surge/Global/Global_Domain.list";

    /// <summary>Quote free-form config atoms; values containing quotes or line breaks are rejected.</summary>
    public static string Quote(string value) =>
        value.IndexOfAny(['"', '\r', '\n', '\0']) >= 0
            ? throw new FormatException("Unsupported character in Velo configuration.")
            : "\"" + value + "\"";

    /// <summary>
    /// Sends the domestic domain list direct and the global list to the proxy group, keeps LAN and
    /// CN GeoIP traffic direct, and sends everything else to the proxy group.
    /// </summary>
    public static string DefaultRules =>
        $"RULE-SET,{ChinaDomains},DIRECT\n" +
        $"RULE-SET,{GlobalDomains},proxy\n" +
        "RULE-SET,LAN,DIRECT\n" +
        "GEOIP,CN,DIRECT\n" +
        "FINAL,proxy";

    /// <summary>
    /// Splits on commas outside double quotes, drops the quote characters and trims each field. For
    /// example, `DOMAIN,"a,b",proxy` gives ["DOMAIN", "a,b", "proxy"].
    /// </summary>
    internal static string[] SplitRule(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
            }
            else if (c == ',' && !quoted)
            {
                fields.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The text after the last comma is always added, so a trailing comma yields an empty final
        // field. An odd number of quotes throws.
        return quoted
            ? throw new FormatException("规则中的引号不匹配。")
            : [.. fields, current.ToString().Trim()];
    }

    /// <summary>Validate the user's routing rules locally before handing them to Velo,
    /// and append FINAL,proxy when no FINAL rule is present.</summary>
    public static List<string> Rules(CoreConfigContext context)
    {
        // An empty setting falls back to DefaultRules. Blank lines and lines starting with '#' or
        // ';' are ignored.
        var rules = (context.AppConfig.CoreBasicItem.VeloRoutingRules.NullIfEmpty() ?? DefaultRules)
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#') && !line.StartsWith(';'))
            .ToList();
        var hasFinal = false;
        foreach (var rule in rules)
        {
            // Checked at the start of the next iteration, so any rule that follows a FINAL throws.
            if (hasFinal)
            {
                throw new FormatException("FINAL must be the last Velo routing rule.");
            }
            // Trim removes line breaks only at the ends, so this rejects a '\r' or NUL inside a
            // rule.
            if (rule.IndexOfAny(['\0', '\r']) >= 0)
            {
                throw new FormatException("Invalid Velo routing rule.");
            }

            var fields = SplitRule(rule);
            if (fields.Length < 2)
            {
                throw new FormatException("Velo rule needs a type and policy: " + rule);
            }
            // FINAL,proxy is its complete two-field form; every match type still needs a policy.
            if (fields[0] == "FINAL")
            {
                if (fields.Length != 2)
                {
                    throw new FormatException("Invalid FINAL rule.");
                }

                hasFinal = true;
            }
            else
            {
                if (fields[0] is not ("DOMAIN" or "SRC-IP" or "SUBNET" or "DOMAIN-SUFFIX"
                    or "DOMAIN-KEYWORD" or "IP-CIDR" or "IN-PORT" or "IP-CIDR6" or "RULE-SET" or "GEOIP"
                    or "PROCESS-NAME" or "PROCESS-PATH" or "PROCESS-NAME-WILDCARD"
                    or "PROCESS-PATH-WILDCARD" or "PROCESS-NAME-REGEX" or "PROCESS-PATH-REGEX" or "DEST-PORT"))
                {
                    throw new FormatException("Unsupported native Velo rule: " + fields[0]);
                }
                if (fields.Length < 3)
                {
                    throw new FormatException("Velo rule needs a policy: " + rule);
                }
                // Rejects an empty match value such as "DOMAIN,,proxy".
                if (fields[1].Length == 0)
                {
                    throw new FormatException("Velo rule value is empty.");
                }
            }

            // hasFinal can only be true here while the FINAL rule itself is being checked, so its
            // policy is field 1. Other rules take field 2, and any fields after the policy are not
            // checked.
            var policy = hasFinal ? fields[1] : fields[2];
            // Only the built-in policies and the catalog's "proxy" group are accepted.
            if (policy is not ("DIRECT" or "REJECT" or "proxy" or "GLOBAL"))
            {
                throw new FormatException("Unknown native Velo policy: " + policy);
            }
        }

        // After this step the list always ends with exactly one FINAL.
        if (!hasFinal)
        {
            rules.Add("FINAL,proxy");
        }
        return rules;
    }

    public static string Build(
        CoreConfigContext context,
        IEnumerable<string> proxies,
        int? testPort,
        IEnumerable<string>? groups = null)
    {
        var config = context.AppConfig;
        // First() throws if no inbound is configured.
        var inbound = config.Inbound.First();
        var dns = context.SimpleDnsItem;
        // A null testPort marks the runtime config. Every later `runtime &&` condition turns a
        // feature off in test configs.
        var runtime = testPort is null;
        if (runtime && inbound.AllowLANConn
            && (inbound.NewPort4LAN || !inbound.User.IsNullOrEmpty() || !inbound.Pass.IsNullOrEmpty()))
        {
            // Velo cannot express a separate or authenticated LAN listener.
            throw new FormatException("Velo does not yet support the configured separate/authenticated LAN listener.");
        }

        // Maps the app's log level names. "none" becomes error, and any unrecognised level becomes
        // info.
        var normalizedLevel = config.CoreBasicItem.Loglevel switch
        {
            "warning" => "warn",
            "none" => "error",
            "error" => "error",
            "debug" => "debug",
            _ => "info"
        };

        var port = testPort ?? context.LocalSocksPort ?? inbound.LocalPort;
        var listenHost = runtime && inbound.AllowLANConn ? "0.0.0.0" : "127.0.0.1";
        var builder = new StringBuilder($"[General]\nloglevel = {normalizedLevel}\nmixed-listen = {listenHost}:{port}\n");
        // Test configs stay loopback-only.
        if (runtime && inbound.SecondLocalPortEnabled)
        {
            // The HTTP listener uses the inbound's LocalPort + 1, for example 10809 when LocalPort
            // is 10808.
            builder.AppendLine($"http-listen = {listenHost}:{inbound.LocalPort + 1}");
        }
        // Passes whether this is a test config. The bootstrap line is written only when a value
        // comes back.
        var (nameservers, bootstrap) = VeloDnsSettings.ForConfig(config, !runtime);
        builder.AppendLine("dns-server = " + nameservers);
        if (!string.IsNullOrEmpty(bootstrap))
        {
            builder.AppendLine("dns-bootstrap = " + bootstrap);
        }
        builder.AppendLine("enable-ipv6 = " + (runtime && config.TunModeItem.EnableIPv6Address ? "true" : "false"));
        // Sniffing is turned off when the sing-box TUN bridge is in use.
        builder.AppendLine("sniff = " + (runtime && inbound.SniffingEnabled && !context.UseSingboxTunBridge ? "true" : "false"));
        builder.AppendLine("block-quic = auto");
        // Quote throws on quotes or line breaks; ProxyUrl has already filtered those out.
        builder.AppendLine("proxy-test-url = " + VeloRoutingConfig.Quote(VeloProbeSettings.ProxyUrl(config)));
        builder.AppendLine("internet-test-url = " + VeloRoutingConfig.Quote(VeloProbeSettings.InternetDefault));
        if (runtime)
        {
            var geoIp = Utils.GetBinPath("Country.mmdb");
            var hasGeoIp = File.Exists(geoIp);
            // A missing database fails only when some rule starts with "GEOIP,". Rules is
            // evaluated here as well as at the Rule section, so invalid rules throw at this point
            // first.
            if (!hasGeoIp && Rules(context).Any(rule => rule.StartsWith("GEOIP,")))
            {
                throw new FormatException("Velo GEOIP routing needs bin/Country.mmdb.");
            }
            if (hasGeoIp)
            {
                builder.AppendLine("geoip-db = " + Quote(geoIp));
            }
        }
        if (runtime)
        {
            // Disables periodic rule-set updates in runtime configs.
            builder.AppendLine("ruleset-update-interval = 0");
        }
        if (runtime)
        {
            // Any rule mode other than Global or Direct maps to rule.
            var mode = config.ClashUIItem.RuleMode switch
            {
                ERuleMode.Global => "global",
                ERuleMode.Direct => "direct",
                _ => "rule"
            };
            builder.AppendLine("mode = " + mode);
            if (context.IsWindows)
            {
                // The state API is written only on Windows, always bound to loopback.
                builder.AppendLine($"api-listen = 127.0.0.1:{AppManager.Instance.VeloStatePort}");
            }
        }

        // The header is always written; test configs leave the section empty.
        builder.AppendLine("\n[Host]");
        if (runtime)
        {
            // Common defaults and system entries are written explicitly so
            // useSystemHosts and addCommonHosts behave the same way as with other cores.
            var hosts = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (dns.AddCommonHosts == true)
            {
                foreach (var (host, values) in Global.PredefinedHosts)
                {
                    hosts[host] = values;
                }
            }
            if (dns.UseSystemHosts == true)
            {
                foreach (var (host, address) in Utils.GetSystemHosts())
                {
                    hosts[host] = [address];
                }
            }
            foreach (var (host, values) in Utils.ParseHostsToDictionary(dns.Hosts))
            {
                hosts[host] = values;
            }
            foreach (var (raw, values) in hosts)
            {
                // Only the first value that parses as an IP address is written; any further values
                // are dropped.
                var address = values.FirstOrDefault(Utils.IsIpAddress);
                var host = raw.StartsWith("full:") ? raw[5..] : raw;
                // Throws when no value is an IP address or the original key contains a line break,
                // '=', '#', ';' or '"'.
                if (address is null || raw.IndexOfAny(['\n', '\r', '=', '#', ';', '"']) >= 0)
                {
                    // Velo's Host values are single INI atoms.
                    throw new FormatException("Host mapping is not representable by Velo.");
                }
                // A 'full:' prefix is stripped from the host name.
                builder.AppendLine(host + " = " + address);
            }
        }

        builder.AppendLine("\n[Proxy]");
        // Proxy lines are written unchanged, so callers must pass complete lines.
        foreach (var proxy in proxies)
        {
            builder.AppendLine(proxy);
        }
        // The Proxy Group section is written only when groups are passed.
        if (groups is not null)
        {
            builder.AppendLine("\n[Proxy Group]");
            foreach (var group in groups)
            {
                builder.AppendLine(group);
            }
        }

        List<string> rules;
        if (runtime)
        {
            // Runtime rules are validated by Rules and then rewritten by
            // VeloRuleSetFiles.Translate. Test configs send all traffic to the proxy group.
            rules = VeloRuleSetFiles.Translate(Rules(context));
        }
        else
        {
            rules = ["FINAL,proxy"];
        }
        builder.AppendLine("\n[Rule]");
        foreach (var rule in rules)
        {
            builder.AppendLine(rule);
        }

        if (runtime)
        {
            // Split-DNS sections are built from the translated rules and VeloDNSItem, with "proxy"
            // as the group name. They are written only when at least one section is produced.
            var dnsRules = VeloSplitDns.ConfigSections(config.VeloDNSItem, rules, "proxy");
            if (dnsRules.Count > 0)
            {
                builder.AppendLine();
                foreach (var rule in dnsRules)
                {
                    builder.AppendLine(rule);
                }
            }
        }

        builder.AppendLine("\n[Tun]");
        // The Tun section is always present. TUN is enabled only at runtime with TUN mode on, and
        // fake-ip is off when the sing-box bridge is used.
        builder.AppendLine("enable = " + (runtime && context.IsTunEnabled ? "true" : "false"));
        builder.AppendLine("address = 172.19.0.1/24\ndns = 172.19.0.2\nfake-ip = "
            + (context.UseSingboxTunBridge ? "false" : "true") + "\nfake-ip-range = 198.18.0.0/15");

        var bind = NetworkInterfaceBinding.VeloInterface(
            config.CoreBasicItem.BindInterface, context.IsWindows || Utils.IsWindows());
        // "auto" and unsigned integers are written bare; any other interface name is quoted, and
        // Quote throws on quotes or line breaks.
        builder.AppendLine("bind-interface = " + (bind == "auto" || uint.TryParse(bind, out _) ? bind : VeloRoutingConfig.Quote(bind)));
        builder.AppendLine("auto-route = " + (runtime && config.TunModeItem.AutoRoute ? "true" : "false"));

        builder.AppendLine("ipv6 = " + (runtime && config.TunModeItem.EnableIPv6Address ? "auto" : "block"));
        // A zero or negative MTU falls back to 1500.
        builder.AppendLine("mtu = " + (config.TunModeItem.Mtu > 0 ? config.TunModeItem.Mtu : 1500));
        // The exclude list is written only at runtime when it has entries, joined with ", ".
        if (runtime && config.TunModeItem.RouteExcludeAddress?.Count > 0)
        {
            builder.AppendLine("exclude = " + string.Join(", ", config.TunModeItem.RouteExcludeAddress));
        }
        return builder.ToString();
    }
}
