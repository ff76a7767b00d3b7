using System.Text.Json.Nodes;

namespace ServiceLib.TorlaVik;

public sealed class TorlaVikApiResponse
{
    public int Code { get; init; }
    public string? Msg { get; init; }
    public JsonNode? Data { get; init; }

    /// <summary>
    /// Only the exact code 200 counts as success; any other value, including 0 when the field is
    /// absent, is a failure.
    /// </summary>
    public bool IsSuccess => Code == 200;
}
