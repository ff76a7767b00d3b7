/*
 * Lowercase models for one connection entry: ConnectionItem holds counters, start time, chains and
 * the matched rule, and nests a MetadataItem with endpoints, host and process details.
 */
namespace ServiceLib.Models;

public class ConnectionItem
{
    public string? id { get; set; }
    public MetadataItem? metadata { get; set; }
    public ulong upload { get; set; }
    public ulong download { get; set; }
    public DateTime start { get; set; }
    public List<string>? chains { get; set; }
    public string? rule { get; set; }
    public string? rulePayload { get; set; }
}

public class MetadataItem
{
    public string? network { get; set; }
    public string? type { get; set; }
    public string? sourceIP { get; set; }
    public string? destinationIP { get; set; }
    /// <summary>
    /// Both ports are strings here, not numbers.
    /// </summary>
    public string? sourcePort { get; set; }
    public string? destinationPort { get; set; }
    public string? host { get; set; }
    public string? nsMode { get; set; }
    /// <summary>
    /// Typed object so the uid accepts any JSON value, whether a number, a string or something
    /// else.
    /// </summary>
    public object? uid { get; set; }
    public string? process { get; set; }
    public string? processPath { get; set; }
    public string? remoteDestination { get; set; }
}
