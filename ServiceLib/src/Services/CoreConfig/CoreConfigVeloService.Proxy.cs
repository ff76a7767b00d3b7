/*
 * Builds one velocore [Proxy] line from the context's node. The node is first checked by
 * VeloCoreSupport and mapped to a velocore type; options then follow in a fixed order:
 * credentials, TLS, the ws/xhttp transport, then protocol-specific keys. VeloXhttpOptions turns
 * the XHTTP extra JSON into keys and throws on anything it cannot carry; its Supports method
 * reports the same check as a boolean. A FormatException raised while the line is built becomes a
 * failed result rather than propagating.
 */
namespace ServiceLib.Services.CoreConfig;

/// <summary>
/// The [Proxy] line of one node. Syntax (read by velocore, the group/catalog/batch writers and
/// the stand-in under stubs/velocore):
/// <code>
/// tag = type, "host", port[, key=value]...
/// </code>
/// type is ss, socks5, vless, trojan, hysteria2, anytls, masque or mieru. Free text (host,
/// credentials, names, paths) is quoted with VeloRoutingConfig.Quote; numbers, booleans and
/// keywords are bare. Keys: password, username, uuid, encrypt-method, flow; tls, sni, alpn,
/// skip-cert-verify, client-fingerprint, ech-config, reality-public-key, reality-short-id;
/// transport (ws/xhttp; h2/h3 for masque; TCP for mieru), path, host, xhttp-mode, xhttp-headers
/// ("Name: value|..."), xhttp-padding, xhttp-no-grpc-header; ports, salamander-password, up-mbps,
/// down-mbps; mode, udp; traffic-pattern. Callers may append underlying-proxy="name".
/// </summary>
public static partial class CoreConfigVeloService
{
    public static RetResult GenerateProxyLine(CoreConfigContext ctx, string tag)
    {
        var node = ctx.Node;
        // Nodes velocore cannot run fail here with its reason.
        if (!VeloCoreSupport.Supports(node, out var reason))
        {
            return new RetResult(false) { Msg = reason };
        }
        // A second guard: a type with no keyword below fails even if the support check passed.
        var type = node.ConfigType switch
        {
            EConfigType.Shadowsocks => "ss",
            EConfigType.SOCKS => "socks5",
            EConfigType.VLESS => "vless",
            EConfigType.Trojan => "trojan",
            EConfigType.Hysteria2 => "hysteria2",
            EConfigType.Anytls => "anytls",
            EConfigType.Masque => "masque",
            EConfigType.Mieru => "mieru",
            _ => null
        };
        if (type is null)
        {
            return new RetResult(false) { Msg = "Protocol is not implemented by velocore." };
        }
        try
        {
            var extra = node.GetProtocolExtra();
            var transport = node.GetTransportExtra();
            // IPv6 brackets are stripped before quoting, so [2001:db8::1] is written as the bare
            // address. The port is always a bare number.
            var parts = new List<string> { type, QuoteValue(node.Address.Trim('[', ']')), node.Port.ToString() };
            // Keys with a null or empty value are left out. quote=false is for keywords and
            // numbers.
            void Add(string key, string? value, bool quote = true)
            {
                if (!value.IsNullOrEmpty())
                {
                    parts.Add(key + "=" + (quote ? QuoteValue(value!) : value));
                }
            }

            // The default branch covers Trojan, Hysteria2 and Anytls, which carry only a password.
            switch (node.ConfigType)
            {
                case EConfigType.Shadowsocks:
                    Add("encrypt-method", extra.SsMethod, false);
                    Add("password", node.Password);
                    break;
                case EConfigType.VLESS:
                    Add("uuid", node.Password);
                    Add("flow", extra.Flow);
                    break;
                case EConfigType.SOCKS or EConfigType.Masque or EConfigType.Mieru:
                    Add("username", node.Username);
                    Add("password", node.Password);
                    break;
                default:
                    Add("password", node.Password);
                    break;
            }

            // TLS: always on for hysteria2, anytls and masque; on request for the others.
            var tlsOnly = node.ConfigType is EConfigType.Hysteria2 or EConfigType.Anytls or EConfigType.Masque;
            // REALITY also writes tls=true and the TLS keys, plus its own two keys below.
            var reality = node.StreamSecurity == Global.StreamSecurityReality;
            // Types whose TLS is always on never write tls=true.
            if (!tlsOnly && (node.StreamSecurity == Global.StreamSecurity || reality))
            {
                parts.Add("tls=true");
            }
            // TLS keys are written for always-TLS types even when StreamSecurity is empty. alpn is
            // left out for masque.
            if (tlsOnly || node.StreamSecurity == Global.StreamSecurity || reality)
            {
                Add("sni", node.Sni);
                if (node.ConfigType != EConfigType.Masque)
                {
                    Add("alpn", node.Alpn);
                }
                // skip-cert-verify is written only when true.
                if (node.GetAllowInsecure())
                {
                    parts.Add("skip-cert-verify=true");
                }
                Add("client-fingerprint", node.Fingerprint);
                Add("ech-config", node.EchConfigList);
            }
            if (reality)
            {
                Add("reality-public-key", node.PublicKey);
                Add("reality-short-id", node.ShortId);
            }

            var network = node.GetNetwork();
            // Only these three types carry a ws or xhttp transport; any other network writes no
            // transport key. Masque and mieru set theirs below.
            if (node.ConfigType is EConfigType.Shadowsocks or EConfigType.VLESS or EConfigType.Trojan
                && network is "ws" or "xhttp")
            {
                parts.Add("transport=" + network);
                Add("path", transport.Path);
                Add("host", transport.Host);
                if (network == "xhttp")
                {
                    Add("xhttp-mode", transport.XhttpMode, false);
                    // Options throws on an XHTTP setting velocore cannot carry; a FormatException
                    // from it becomes a failed result below.
                    parts.AddRange(VeloXhttpOptions.Options(transport.XhttpExtra).Select(o => o.Quote ? o.Key + "=" + QuoteValue(o.Value) : o.Key + "=" + o.Value));
                }
            }

            switch (node.ConfigType)
            {
                case EConfigType.Hysteria2:
                    Add("ports", extra.Ports);
                    Add("salamander-password", extra.SalamanderPass);
                    Add("up-mbps", extra.UpMbps?.ToString(), false);
                    Add("down-mbps", extra.DownMbps?.ToString(), false);
                    break;
                case EConfigType.Masque:
                    parts.Add("mode=" + VeloCoreSupport.Mode(node));
                    parts.Add("transport=" + VeloCoreSupport.MasqueTransport(node));
                    Add("path", extra.MasquePath);
                    Add("ports", extra.Ports);
                    // UDP stays on unless explicitly false; null counts as true.
                    parts.Add("udp=" + (extra.MasqueUdp == false ? "false" : "true"));
                    break;
                case EConfigType.Mieru:
                    // Mieru's transport defaults to TCP.
                    parts.Add("transport=" + (extra.MieruTransport ?? "TCP"));
                    Add("traffic-pattern", extra.MieruTrafficPattern);
                    break;
            }
            // Parts are joined with ", " after the tag and " = ", matching the syntax above.
            return new RetResult(true) { Data = tag + " = " + string.Join(", ", parts) };
        }
        catch (FormatException ex)
        {
            return new RetResult(false) { Msg = ex.Message };
        }
    }
}

/// <summary>The XHTTP "extra" settings velocore can carry: headers, xPaddingBytes, noGRPCHeader.</summary>
public static class VeloXhttpOptions
{
    /// <summary>
    /// Null or blank JSON counts as supported. FormatException covers the checks in Options,
    /// JsonException covers invalid JSON, and InvalidOperationException covers values of the wrong
    /// JSON type.
    /// </summary>
    public static bool Supports(string? xhttpExtraJson)
    {
        try
        {
            _ = Options(xhttpExtraJson);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The [Proxy] keys for the extra settings; throws when any setting cannot be carried.</summary>
    public static List<(string Key, string Value, bool Quote)> Options(string? xhttpExtraJson)
    {
        var result = new List<(string, string, bool)>();
        // Empty or whitespace JSON yields no keys.
        if (string.IsNullOrWhiteSpace(xhttpExtraJson))
        {
            return result;
        }
        var json = JsonNode.Parse(xhttpExtraJson) as JsonObject ?? throw new FormatException("XHTTP extra is not an object.");
        foreach (var (key, value) in json)
        {
            switch (key)
            {
                case "headers":
                    // Select is lazy, so the pipe check runs inside string.Join below. A value
                    // that is not a string throws there too.
                    var headers = (value as JsonObject ?? throw new FormatException("XHTTP headers")).Select(h =>
                    {
                        var text = h.Key + ": " + h.Value!.GetValue<string>();
                        // "|" separates headers in the line, so a header containing it cannot be
                        // carried. For example, {"A":"1","B":"2"} becomes "A: 1|B: 2".
                        return text.Contains('|') ? throw new FormatException("XHTTP header") : text;
                    });
                    result.Add(("xhttp-headers", string.Join("|", headers), true));
                    break;
                case "xPaddingBytes":
                    // An integer is written as its digits; any other value must be a string and is
                    // kept as is, e.g. "100-1000".
                    result.Add(("xhttp-padding", value is JsonValue v && v.TryGetValue<int>(out var n) ? n.ToString() : value!.GetValue<string>(), true));
                    break;
                case "noGRPCHeader":
                    // The boolean is written bare as true or false.
                    result.Add(("xhttp-no-grpc-header", value!.GetValue<bool>() ? "true" : "false", false));
                    break;
                default:
                    // Any other key makes the whole extra unsupported.
                    throw new FormatException("XHTTP option not carried by velocore: " + key);
            }
        }
        return result;
    }
}
