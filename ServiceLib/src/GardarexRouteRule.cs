namespace ServiceLib;

/// One step of a <see cref="GardarexRoutingPreset" />: names to lead to a tag.
public sealed record GardarexRouteRule(
    IReadOnlyList<string> Domains,
    IReadOnlyList<string> Ips,
    string To);
