/*
 * Record read from the JSON fields url and ip.
 */
using System.Text.Json.Serialization;

namespace ServiceLib.Common;

public sealed record RalmeRiaProtocolEndpoint([property: JsonPropertyName("url")] string Url, [property: JsonPropertyName("ip")] string Ip);
