/*
 * Converts the Velo routing rules of the app config into a single fallback RoutingItem whose rule
 * list is serialized as JSON. Create walks each split rule, maps its policy and matcher into a
 * RulesItem, and throws FormatException for anything it cannot convert. RULE-SET entries are read
 * from locally cached domain lists through DomainSet. GEOIP CN is expanded into CIDRs by
 * ChinaCidrs, which parses the local GeoIP file with the minimal protobuf reader Fields.
 */
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using System.Net;
using System.Text;

namespace ServiceLib.Services.CoreConfig;

public static class VeloFallbackRouting
{
    /// <summary>
    /// Global and Direct modes produce one catch-all port rule; any other mode converts each rule
    /// in order, so an unconvertible rule aborts the whole conversion.
    /// </summary>
    public static RoutingItem Create(Config config)
    {
        // Maps a Velo policy to an outbound tag: DIRECT becomes direct, REJECT becomes block, and
        // proxy or GLOBAL becomes proxy; any other policy throws.
        static string Policy(string value)
             => value is "DIRECT" ? "direct" : value is "REJECT" ? "block" : value is "proxy" or "GLOBAL" ? "proxy" : throw new FormatException("Unknown fallback policy.");
        static RulesItem Rule(string policy) => new() { Enabled = true, OutboundTag = Policy(policy), Id = Guid.NewGuid().ToString("N") };
        List<RulesItem> rules = [];
        if (config.ClashUIItem.RuleMode is ERuleMode.Global or ERuleMode.Direct)
        {
            rules.Add(new() { Enabled = true, Port = "0-65535", OutboundTag = config.ClashUIItem.RuleMode == ERuleMode.Direct ? "direct" : "proxy" });
        }
        else foreach (var source in VeloRoutingConfig.Rules(new() { Node = new(), RunCoreType = ECoreType.velocore, AppConfig = config }))
        {
            // FINAL rules carry the policy in parts[1], while every other type has its value in
            // parts[1] and its policy in parts[2].
            var parts = VeloRoutingConfig.SplitRule(source);
            var type = parts[0];
            var rule = Rule(type == "FINAL" ? parts[1] : parts[2]);
            switch (type)
            {
                case "FINAL"
                    : rule.Port = "0-65535";
                    break;
                case "DOMAIN"
                    : rule.Domain = ["full:" + parts[1]];
                    break;
                case "DOMAIN-SUFFIX"
                    : rule.Domain = ["domain:" + parts[1]];
                    break;
                case "DOMAIN-KEYWORD"
                    : rule.Domain = [parts[1]];
                    break;
                case "IP-CIDR" or "IP-CIDR6"
                    : rule.Ip = [parts[1]];
                    break;
                case "DEST-PORT"
                    : rule.Port = parts[1];
                    break;
                case "GEOIP"
                    : if (!parts[1].Equals("CN", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new FormatException("当前回退转换仅支持本地 GEOIP CN。");
                    }

                    rule.Ip = ChinaCidrs();
                    break;
                // LAN becomes two rules with the same policy. The domain rule is added here, and
                // the IP rule replaces rule so the shared Add at the end of the loop stores it.
                case "RULE-SET"
                    when parts[1] == "LAN"
                    : rule.Domain = ["full:localhost", "domain:local", "domain:lan", "domain:home.arpa"];
                    rules.Add(rule);
                    rule = Rule(parts[2]);
                    rule.Ip = ["127.0.0.0/8", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16", "::1/128", "fc00::/7", "fe80::/10"];
                    break;
                case "RULE-SET":
                    rule.Domain = DomainSet(parts[1]);
                    break;
                default
                    : throw new FormatException("回退内核无法无损转换该 Velo 规则：" + type);
            }
            // Any part beyond type, value and policy is rejected rather than dropped.
            if (parts.Length > 3)
            {
                throw new FormatException("回退内核暂不支持此规则的额外参数。");
            }
            rules.Add(rule);
        }
        return new() { Id = "velo-runtime-fallback", Remarks = "Velo 回退分流", IsActive = true, DomainStrategy = "IPIfNonMatch", DomainStrategy4Singbox = "AsIs", RuleSet = JsonUtils.Serialize(rules, true, false) };
    }

    /// <summary>
    /// Only http or https URLs count, and only when a cached copy already exists locally; a missing
    /// cache throws IOException instead of downloading.
    /// </summary>
    private static List<string> DomainSet(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new FormatException("回退需要已有的 HTTP/HTTPS 规则集缓存。");
        }

        var name = Path.GetFileNameWithoutExtension(VeloRuleSetFiles.FileName(value));
        var path = VeloRuleSetFiles.LocalPath(value) ?? throw new IOException("回退规则集缓存不存在：" + name);
        List<string> result = [];
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or ';') { continue; }
            // Commas or whitespace inside a line mean this is not a plain domain list, so the
            // whole set is rejected.
            if (line.IndexOfAny([',', ' ', '\t', '\r', '\n']) >= 0)
            {
                throw new FormatException("回退规则集不是纯域名列表：" + name);
            }
            // A leading dot marks a suffix match, so ".example.com" becomes "domain:example.com"
            // and "example.com" becomes "full:example.com".
            result.Add(line.StartsWith('.') ? "domain:" + line[1..] : "full:" + line);
        }
        return result.Count > 0 ? result : throw new FormatException("回退规则集为空：" + name);
    }

    /// <summary>
    /// Holds one protobuf field. Varint fields (wire 0) keep their number in Value with empty Data,
    /// and all other fields keep their raw bytes in Data with Value 0.
    /// </summary>
    private sealed record Field(int Number, int Wire, byte[] Data, ulong Value);

    private static List<Field> Fields(byte[] data)
    {
        var offset = 0;
        // Parses protobuf varints without accepting more than 64 bits.
        ulong Varint()
        {
            ulong result = 0;
            // Seven bits are taken per byte, low group first, so bytes 0xAC 0x02 give 44 + (2 <<
            // 7) = 300. A varint that runs past the data or past ten bytes throws.
            for (var shift = 0; shift < 64 && offset < data.Length; shift += 7)
            {
                var current = data[offset++];
                result |= (ulong)(current & 0x7F) << shift;
                if (current < 0x80)
                {
                    return result;
                }
            }
            throw new IOException("Invalid GeoIP varint.");
        }

        List<Field> result = [];
        while (offset < data.Length)
        {
            var key = Varint();
            // The key packs the field number above the three wire-type bits, so key 0x12 is field
            // 2 with wire type 2.
            var wire = (int)(key & 7);
            var number = checked((int)(key >> 3));
            if (wire == 0)
            {
                result.Add(new(number, wire, [], Varint()));
                continue;
            }
            // Fixed64 fields take 8 bytes, fixed32 fields take 4, and length-delimited fields read
            // a varint length; group wire types throw.
            var length = wire switch { 1 => 8, 5 => 4, 2 => checked((int)Varint()), _ => throw new IOException("Invalid GeoIP field.") };
            // This bound keeps a corrupt length from reading past the end of the buffer.
            if (length < 0 || length > data.Length - offset)
            {
                throw new IOException("Invalid GeoIP length.");
            }
            result.Add(new(number, wire, data.AsSpan(offset, length).ToArray(), 0));
            offset =checked(offset + length);
        }
        return result;
    }

    public static List<string> ChinaCidrs()
    {
        // v2fly GeoIPList field 1 entries, GeoIP CIDR field 2 and its 4/16 byte IP field 1.
        var path = Utils.GetBinPath("geoip-only-cn-private.dat");
        if (!File.Exists(path))
        {
            throw new IOException("回退分流缺少本地 CN GeoIP 数据。");
        }
        foreach (var geo in Fields(File.ReadAllBytes(path)).Where(f => f.Number == 1 && f.Wire == 2))
        {
            var entry = Fields(geo.Data);
            static bool IsCountry(Field field) => field.Number == 1 && Encoding.UTF8.GetString(field.Data).Equals("CN", StringComparison.OrdinalIgnoreCase);
            static bool IsCidr(Field field) => field.Number == 2 && field.Wire == 2;
            if (!entry.Any(IsCountry)) { continue; }
            // A nonzero field 3 would invert the CIDR list, which this conversion cannot
            // represent.
            if (entry.Any(field => field.Number == 3 && field.Value != 0))
            {
                throw new IOException("Unsupported inverse GeoIP data.");
            }

            List<string> result = [];
            foreach (var raw in entry.Where(IsCidr))
            {
                var fields = Fields(raw.Data);
                var ip = fields.FirstOrDefault(f => f.Number == 1)?.Data;
                var prefix = checked((int)(fields.FirstOrDefault(f => f.Number == 2)?.Value ?? 0));
                if (ip is not { Length: 4 or 16 } || prefix > checked(ip.Length * 8))
                {
                    throw new IOException("Invalid GeoIP CIDR.");
                }
                result.Add($"{new IPAddress(ip)}/{prefix}");
            }
            // The first CN entry that yields CIDRs wins, and CN entries without any CIDRs are
            // skipped.
            if (result.Count > 0) { return result; }
        }
        throw new IOException("CN GeoIP 数据为空。");
    }
}
