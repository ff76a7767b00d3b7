/*
 * Pairs an outbound JSON object with its tag, and holds four nullable integer policy values that
 * stay null unless set.
 */
using System.Text.Json.Nodes;

namespace ServiceLib.Models.CoreConfigs;

public record EchOutboundItem(JsonObject Outbound, string Tag);

public class LevelPolicy4Ray
{
    public int? handshake { get; set; }
    public int? connIdle { get; set; }
    public int? uplinkOnly { get; set; }
    public int? downlinkOnly { get; set; }
}
