/*
 * Parse turns a JSON profile given as bytes into a GardarexTransport, or into null with a problem
 * message, checking every fragment and noise value through Range. ApplyXray then builds finalmask
 * entries with XrayFragmentMask and XrayNoiseMask and writes them into an outbound's
 * streamSettings. The Outbounds4Ray overload serializes the outbound to a JSON node, runs the
 * JsonObject overload on that node, and copies the resulting finalmask back onto the model.
 */
using System.Text.Json.Nodes;
using ServiceLib.Models.CoreConfigs;

namespace ServiceLib;

/// <summary>TCP fragmentation settings: packets, byte lengths and delays as Xray range strings.</summary>
public sealed record GardarexFragment(string Packets, string Length, string Interval);

/// <summary>One UDP noise entry: random byte count and delay as Xray range strings.</summary>
public sealed record GardarexNoise(string Rand, string Delay);

/// <summary>The transport profile: TCP fragmentation (<c>fragment</c>) and UDP noise (<c>noise</c>)
/// for the Xray core. <see cref="XrayFragmentMask"/> and <see cref="XrayNoiseMask"/> build the
/// entries that go into an outbound's <c>finalmask</c>: the fragment as a <c>tcp</c> mask, the
/// noise as a <c>udp</c> mask.</summary>
public sealed record GardarexTransport(GardarexFragment? Fragment, IReadOnlyList<GardarexNoise> Noise)
{
    /// <summary>Xray's UDP noise count limit.</summary>
    public const int MaxNoise = 8;

    /// <summary>The transport's <c>fragment</c> as the core's finalmask entry. With Reality,
    /// <c>tlshello</c> packets become the range 1-3.</summary>
    public JsonObject? XrayFragmentMask(bool reality)
    {
        if (Fragment is null)
        {
            return null;
        }
        var packets = reality && Fragment.Packets == "tlshello" ? "1-3" : Fragment.Packets;
        // Length and Interval each become a one-element array holding their range string, and any
        // packets value other than tlshello is passed through unchanged.
        return new JsonObject
        {
            ["type"] = "fragment",
            ["settings"] = new JsonObject
            {
                ["packets"] = packets,
                ["lengths"] = new JsonArray(Fragment.Length),
                ["delays"] = new JsonArray(Fragment.Interval),
                ["maxSplit"] = 0,
            },
        };
    }

    /// <summary>The transport's <c>noise</c> as the core's udp finalmask entry.</summary>
    public JsonObject? XrayNoiseMask()
    {
        // An empty noise list gives null, so ApplyXray adds no udp entry.
        if (Noise.Count == 0)
        {
            return null;
        }
        var noise = new JsonArray();
        foreach (var n in Noise)
        {
            noise.Add(new JsonObject { ["rand"] = n.Rand, ["delay"] = n.Delay });
        }
        return new JsonObject
        {
            ["type"] = "noise",
            ["settings"] = new JsonObject { ["noise"] = noise },
        };
    }

    /// <summary>Adds the transport to an outbound's finalmask. The fragment becomes the <c>tcp</c>
    /// mask when the outbound has a security other than <c>none</c>, no
    /// <c>streamSettings.sockopt.dialerProxy</c> and no <c>tcp</c> mask yet; the noise is appended
    /// to an existing <c>udp</c> mask list.</summary>
    public void ApplyXray(JsonObject outbound)
    {
        if (outbound["streamSettings"] is not JsonObject stream)
        {
            return;
        }
        var finalmask = stream["finalmask"] as JsonObject;
        var security = stream["security"] as JsonValue;
        // A missing sockopt object or dialerProxy key gives null here, which the check below
        // treats the same as an empty string.
        var dialerProxy = ((stream["sockopt"] as JsonObject)?["dialerProxy"] as JsonValue)?.ToString();
        // The fragment is added only when all four conditions hold. For example, security "tls"
        // with no dialerProxy and no tcp array gives tcp = [fragment]. A missing security value
        // fails the length test, and an existing non-empty tcp array is left as it is.
        if (XrayFragmentMask(security?.ToString() == "reality") is { } split
            && security?.ToString() is { Length: > 0 } and not "none"
            && dialerProxy.IsNullOrEmpty()
            && finalmask?["tcp"] is not JsonArray { Count: > 0 })
        {
            // A new finalmask object is created only here, when a fragment is added, and is not
            // attached to the stream until the end of the method.
            finalmask ??= new JsonObject();
            finalmask["tcp"] = new JsonArray(split);
        }
        // Noise is appended only when finalmask already holds a udp array; no udp list is created
        // here.
        if (XrayNoiseMask() is { } noise
            && finalmask?["udp"] is JsonArray udp)
        {
            udp.Add(noise);
        }
        // This stores a finalmask that was newly created above. An existing finalmask is the same
        // object already held by the stream.
        if (finalmask is { Count: > 0 })
        {
            stream["finalmask"] = finalmask;
        }
    }

    /// <summary>Adds the transport to a built server's finalmask — see <see cref="ApplyXray(JsonObject)"/>.</summary>
    public void ApplyXray(Outbounds4Ray outbound)
    {
        if (outbound.streamSettings is null)
        {
            return;
        }
        // The outbound is changed through a serialized copy so that the JsonObject overload can be
        // reused; the result is copied back below.
        if (JsonUtils.SerializeToNode(outbound, false) is not JsonObject node)
        {
            return;
        }
        ApplyXray(node);
        if (node["streamSettings"] is JsonObject { } stream
            && stream["finalmask"] is JsonObject finalmask)
        {
            // finalmask is rebuilt from its JSON text rather than reusing the node that sits
            // inside the serialized tree.
            outbound.streamSettings.finalmask =
                JsonUtils.ParseJson(finalmask.ToJsonString()) as JsonObject;
        }
    }

    /// <summary>
    /// Every failure returns null with problem set, and success sets problem to an empty string.
    /// </summary>
    public static GardarexTransport? Parse(byte[] json, out string problem)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root)
            {
                problem = "not a JSON object";
                return null;
            }
            // schema is optional, but when present it must read as the integer 1; an object, an
            // array, or the number 2 is rejected.
            if (root["schema"] is { } schema && (schema as JsonValue is not { } value
                || !value.TryGetValue<int>(out var version) || version != 1))
            {
                problem = "schema must be 1";
                return null;
            }
            GardarexFragment? fragment = null;
            if (root["fragment"] is { } fragmentValue)
            {
                // packets is tlshello or a range from 1 to 10,
                // length and interval are Xray range strings: bytes / milliseconds
                if (fragmentValue is not JsonObject f)
                {
                    problem = "fragment: an object";
                    return null;
                }
                // When Text gives null for packets, the value falls back to tlshello, which skips
                // the range check.
                var packets = GardarexRoutingPreset.Text(f["packets"]) ?? "tlshello";
                if (packets != "tlshello" && Range(packets, 1, 10) is null)
                {
                    problem = "fragment.packets: tlshello or a range of packets from 1 to 10, like 1-3";
                    return null;
                }
                // Range also normalizes the value, so a length of "050-200" is stored as "50-200".
                var length = Range(GardarexRoutingPreset.Text(f["length"]) ?? "100-200", 1, 1500);
                if (length is null)
                {
                    problem = "fragment.length: bytes from 1 to 1500, like 100-200";
                    return null;
                }
                var interval = Range(GardarexRoutingPreset.Text(f["interval"]) ?? "10-20", 0, 200);
                if (interval is null)
                {
                    problem = "fragment.interval: milliseconds from 0 to 200, like 10-20";
                    return null;
                }
                fragment = new(packets, length, interval);
            }
            var noise = new List<GardarexNoise>();
            if (root["noise"] is { } noiseValue)
            {
                // A non-array or more than MaxNoise (8) entries is rejected. An empty array
                // passes, but it then counts as having no noise.
                if (noiseValue is not JsonArray entries || entries.Count > MaxNoise)
                {
                    problem = $"noise: a list of at most {MaxNoise}";
                    return null;
                }
                for (var i = 0; i < entries.Count; i++)
                {
                    // rand has no default, so an entry without it fails, while delay falls back to
                    // "10-16".
                    var rand = Range(GardarexRoutingPreset.Text(entries[i]?["rand"]), 1, 1024);
                    var delay = Range(GardarexRoutingPreset.Text(entries[i]?["delay"]) ?? "10-16", 0, 200);
                    if (rand is null || delay is null)
                    {
                        problem = $"noise[{i}]: rand is bytes from 1 to 1024 (like 10-20), delay milliseconds from 0 to 200";
                        return null;
                    }
                    noise.Add(new(rand, delay));
                }
            }
            // The profile must carry at least one of the two settings.
            if (fragment is null && noise.Count == 0)
            {
                problem = "neither fragment nor noise";
                return null;
            }
            problem = "";
            return new GardarexTransport(fragment, noise);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            problem = "not valid JSON: " + ex.Message;
            return null;
        }
    }

    /// <summary>Xray range values: a number or a pair A-B with A not greater than B.</summary>
    private static string? Range(string? text, int min, int max)
    {
        // Null text gives no parts and is rejected. "1-2-3" gives three parts and is rejected, and
        // "5-" leaves an empty part that fails TryParse.
        var parts = text?.Split('-') ?? [];
        if (parts.Length is 0 or > 2)
        {
            return null;
        }
        var numbers = new List<int>();
        foreach (var part in parts)
        {
            // NumberStyles.None rejects signs and whitespace, so "-5" and " 5" both fail.
            if (!int.TryParse(part, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var number)
                || number < min || number > max)
            {
                return null;
            }
            numbers.Add(number);
        }
        // For example, "7" returns "7", "007-10" returns "7-10", and "20-10" is rejected because
        // the first number is greater than the second.
        return (numbers.Count == 2 && numbers[0] > numbers[1]) ? null : string.Join('-', numbers);
    }
}
