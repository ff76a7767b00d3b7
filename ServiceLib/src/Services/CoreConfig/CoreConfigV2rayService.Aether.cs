/*
 * Builds the Xray config for an Aether exit: a loopback SOCKS inbound and one outbound tagged
 * "exit". A named exit node gets its outbound from AetherNodeOutbound, which runs the normal Xray
 * client build on a copy of the context holding that node and lifts out its proxy outbound.
 * Without a node, a freedom outbound carries the exit's final mask and dial mode. An uplink stored
 * under the exit tag pins the outbound's socket interface.
 */
using ServiceLib.Aether;

namespace ServiceLib.Services.CoreConfig;

public partial class CoreConfigV2rayService
{
    /// <summary>
    /// Also the key looked up in the context's Uplinks.
    /// </summary>
    public const string AetherExitTag = "exit";

    /// <summary>
    /// The Xray config of an Aether exit: a loopback SOCKS inbound on the port, and the "exit"
    /// outbound — the named node's outbound, or a direct one with the exit's final mask and dial
    /// mode — pinned to the uplink when the context holds one for it.
    /// </summary>
    public RetResult GenerateAetherExitConfig(AetherExit exit, int port)
    {
        var result = new RetResult();
        JsonObject? outbound;
        if (exit.Node is { } name)
        {
            // A name missing from ExitNodes counts as NotFound, and only a single-match lookup can
            // give an outbound.
            var lookup = _context.Aether.ExitNodes.GetValueOrDefault(name) ?? ExitNodeLookup.NotFound.Instance;
            outbound = lookup is ExitNodeLookup.One one ? AetherNodeOutbound(_context, one.Profile) : null;
            if (outbound is null)
            {
                // A single match that produced no outbound is reported as NoOutbound.
                result.Msg = AetherExitNodes.MessageOf(lookup as ExitNodeLookup.Problem ?? ExitNodeLookup.NoOutbound.Instance, name);
                return result;
            }
        }
        else
        {
            var stream = new JsonObject();
            // The mask is used only when it parses to a JSON object; anything else is left out.
            if (JsonUtils.ParseJson(exit.FinalMask) is JsonObject mask)
            {
                stream["finalmask"] = mask;
            }
            if (exit.DialMode.IsNotEmpty())
            {
                stream["sockopt"] = new JsonObject { ["dialMode"] = exit.DialMode };
            }
            outbound = new JsonObject { ["protocol"] = "freedom", ["settings"] = new JsonObject(), ["streamSettings"] = stream };
        }
        outbound["tag"] = AetherExitTag;
        // Merges into any existing streamSettings and sockopt, so a dialMode set above is kept
        // next to the interface.
        if (_context.Aether.Uplinks.TryGetValue(AetherExitTag, out var uplink))
        {
            var stream = outbound["streamSettings"] as JsonObject ?? new JsonObject();
            var sockopt = stream["sockopt"] as JsonObject ?? new JsonObject();
            sockopt["interface"] = uplink;
            stream["sockopt"] = sockopt;
            outbound["streamSettings"] = stream;
        }
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "aether-exit",
                ["listen"] = Global.Loopback,
                ["port"] = port,
                ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true },
            }),
            ["outbounds"] = new JsonArray(outbound),
        };
        result.Success = true;
        result.Data = config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        return result;
    }

    /// <summary>The proxy outbound Xray's client config gives a node, without its tag; null when none.</summary>
    internal static JsonObject? AetherNodeOutbound(CoreConfigContext context, ProfileItem node)
    {
        try
        {
            // The with copy leaves the caller's node and core unchanged and forces the Xray
            // builder.
            var generated = new CoreConfigV2rayService(context with { Node = node, RunCoreType = ECoreType.Xray }).GenerateClientConfigContent();
            var outbounds = generated.Success ? (JsonUtils.ParseJson(generated.Data?.ToString()) as JsonObject)?["outbounds"] as JsonArray : null;
            // Takes the outbound tagged ProxyTag; its tag is removed so the caller can set "exit".
            var proxy = outbounds?.OfType<JsonObject>().FirstOrDefault(o => o["tag"]?.GetValue<string>() == Global.ProxyTag);
            if (proxy is null)
            {
                return null;
            }
            // A System.Text.Json node can have only one parent, so the clone detaches it from the
            // parsed document before it is added to another array.
            var copy = (JsonObject)proxy.DeepClone();
            copy.Remove("tag");
            return copy;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any exception other than out-of-memory is logged and treated as no outbound.
            Logging.SaveLog("AetherExit: the exit node gives no Xray outbound", ex);
            return null;
        }
    }
}
