/*
 * Holds one API reply's code, message and JSON payload; only Code 200 counts as success.
 */
using System.Text.Json.Nodes;

namespace ServiceLib.TeltaRen;

public sealed class TeltaRenApiResponse
{
    public int Code { get; init; }

    public string? Msg { get; init; }

    public JsonNode? Data { get; init; }

    public bool IsSuccess => Code == 200;
}
