/*
 * Builds a Mieru client configuration as indented JSON from a validated node and returns it in a
 * RetResult. The configuration has one profile holding one server plus a local SOCKS5 listener.
 * GenerateSpeedtestConfig runs GenerateClientConfig for a single speed-test item. It first marks
 * every item untestable and re-enables that one item only once a config was produced on the chosen
 * port.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Handler;
using ServiceLib.Handler.Builder;
using ServiceLib.Models.Configs;
using ServiceLib.Models.CoreConfigs;

namespace ServiceLib.Services.CoreConfig;

public class CoreConfigMieruService
{
    private Config _config;

    public CoreConfigMieruService(Config config)
    {
        _config = config;
    }

    public RetResult GenerateClientConfig(CoreConfigContext context, int? testPort = null)
    {
        // Both an invalid node and a valid node of another type are rejected. Validation errors
        // are joined one per line; otherwise the generic server-settings message is returned.
        var validation = NodeValidator.Validate(context.Node, ECoreType.mieru);
        if (!validation.Success || context.Node.ConfigType != EConfigType.Mieru)
        {
            return new RetResult(false)
            {
                Msg = validation.Success
                    ? ResUI.CheckServerSettings
                    : string.Join(Environment.NewLine, validation.Errors)
            };
        }

        try
        {
            var node = context.Node;
            var extra = node.GetProtocolExtra();
            // Brackets are trimmed, so an IPv6 literal such as "[::1]" is both classified and
            // written as "::1". Anything that is not an IP address goes out as a domain name.
            var addressField = Utils.IsIpAddress(node.Address.Trim('[', ']')) ? "ipAddress" : "domainName";
            var server = new JsonObject
            {
                [addressField] = node.Address.Trim('[', ']'),
                ["portBindings"] = new JsonArray(new JsonObject
                {
                    ["port"] = node.Port,
                    ["protocol"] = extra.MieruTransport ?? "TCP"
                })
            };
            var profile = new JsonObject
            {
                ["profileName"] = "ralraRia",
                ["user"] = new JsonObject
                {
                    ["name"] = node.Username,
                    ["password"] = node.Password
                },
                ["servers"] = new JsonArray(server)
            };
            // The trafficPattern key is written only when a pattern is set. Decode can throw
            // FormatException, which the catch below reports as an invalid traffic-pattern
            // property.
            if (!extra.MieruTrafficPattern.IsNullOrEmpty())
            {
                profile["trafficPattern"] = MieruTrafficPattern.Decode(extra.MieruTrafficPattern);
            }

            // activeProfile must name the profileName set above. The SOCKS5 port is chosen from
            // the test port first, then the context's local SOCKS port, then the first inbound's
            // LocalPort.
            var config = new JsonObject
            {
                ["profiles"] = new JsonArray(profile),
                ["activeProfile"] = "ralraRia",
                ["rpcPort"] = 0,
                ["socks5Port"] = testPort ?? context.LocalSocksPort ?? _config.Inbound.First().LocalPort,
                ["socks5ListenLAN"] = false
            };
            // For example "warning" maps to "WARN", both "error" and "none" map to "ERROR", and
            // any other value, including "info", maps to "INFO".
            config["loggingLevel"] = _config.CoreBasicItem.Loglevel switch
            {
                "debug" => "DEBUG",
                "warning" => "WARN",
                "error" or "none" => "ERROR",
                _ => "INFO"
            };

            return new RetResult(false)
            {
                Success = true,
                Data = config.ToJsonString(new JsonSerializerOptions { WriteIndented = true })
            };
        }
        catch (FormatException)
        {
            return new RetResult(false)
            {
                Msg = string.Format(ResUI.MsgInvalidProperty, "Mieru traffic-pattern")
            };
        }
    }

    public RetResult GenerateSpeedtestConfig(List<ServerTestItem> selecteds)
    {
        // Every item is disabled before any check, so an early return leaves none of them marked
        // testable.
        foreach (var selected in selecteds)
        {
            selected.AllowTest = false;
        }

        // Only a single selected item is supported; zero or several items fail with the generic
        // message.
        if (selecteds.Count != 1)
        {
            return new RetResult(false)
            {
                Msg = ResUI.CheckServerSettings
            };
        }

        var item = selecteds[0];
        // The port is requested from the speed-test base port plus the item's queue number, so
        // items in different queues start from different bases.
        int testPort = Utils.GetFreePort(AppManager.Instance.GetLocalPort(EInboundProtocol.speedtest) + item.QueueNum);
        var result = GenerateClientConfig(new CoreConfigContext
        {
            Node = item.Profile,
            RunCoreType = ECoreType.mieru,
            AppConfig = _config
        }, testPort);
        if (!result.Success)
        {
            return result;
        }

        // The item's port and test flag are set only after generation succeeded. A failure keeps
        // the item disabled.
        item.Port = testPort;
        item.AllowTest = true;
        return result;
    }
}
