/*
 * Produces Velo client configuration text. Group nodes are handed to VeloGroupConfig. A normal run
 * with a catalog path builds a select group from that catalog. Otherwise a single proxy line
 * tagged NodeTag is passed to VeloRoutingConfig.Build. Format, IO and invalid-operation exceptions
 * from building come back as failed RetResult messages.
 */
using System.Text.Json;
using ServiceLib.Handler;
using ServiceLib.Models.CoreConfigs;

namespace ServiceLib.Services.CoreConfig;

/// <summary>Generates Velo client configurations.</summary>
public static partial class CoreConfigVeloService
{
    public const string NodeTag = "proxy";

    /// <summary>
    /// The value is wrapped without escaping, so a double quote, CR, LF or NUL would end the quoted
    /// value or the line early. These characters are rejected with FormatException instead.
    /// </summary>
    private static string QuoteValue(string value)
    {
        if (value.IndexOfAny(['"', '\r', '\n', '\0']) >= 0)
        {
            throw new FormatException("Unsupported character in Velo configuration.");
        }

        return $"\"{value}\"";
    }

    public static RetResult GenerateClientConfig(CoreConfigContext context, int? testPort = null)
    {
        if (context.Node.ConfigType.IsGroupType())
        {
            return VeloGroupConfig.Generate(context, testPort);
        }

        // The catalog is used only outside speed tests; a non-null testPort always takes the
        // single-node path.
        if (testPort is null && context.VeloCatalogPath is not null)
        {
            try
            {
                string[] extraLines = [VeloNodeCatalog.GroupLine(context.VeloCatalogPath), "GLOBAL = select, proxy, DIRECT, REJECT"];
                return new RetResult(false) { Success = true, Data = VeloRoutingConfig.Build(context, [], null, extraLines) };
            }
            catch (Exception ex) when (ex is FormatException or IOException or InvalidOperationException)
            {
                return new RetResult(false) { Msg = ex.Message };
            }
        }

        var node = GenerateProxyLine(context, NodeTag);
        // A failed proxy-line result is returned unchanged, keeping its message.
        if (!node.Success)
        {
            return node;
        }
        try
        {
            return new RetResult(false) { Success = true, Data = VeloRoutingConfig.Build(context, [node.Data.ToString()!], testPort) };
        }
        catch (Exception ex) when (ex is FormatException or IOException or InvalidOperationException)
        {
            return new RetResult(false) { Msg = ex.Message };
        }
    }
}
