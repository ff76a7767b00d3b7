using System.Text.Json.Nodes;

namespace ServiceLib.TorlaVik;

public sealed class TorlaVikApiResponse
{
    public int Code { get; init; }
    public string? Msg { get; init; }
    public JsonNode? Data { get; init; }
    /// <summary>Client-side failure code (API_TIMEOUT, API_DNS_FAILED ...) when no server answer was read.</summary>
    public string NetworkErrorCode { get; init; } = string.Empty;
    public string RequestId { get; init; } = string.Empty;

    /// <summary>
    /// Only the exact code 200 counts as success; any other value, including 0 when the field is
    /// absent, is a failure.
    /// </summary>
    public bool IsSuccess => Code == 200;
}
