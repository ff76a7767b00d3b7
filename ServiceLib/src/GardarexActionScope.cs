/*
 * A filter for a best-server action; it is empty when no group, purpose or server narrows it.
 */
namespace ServiceLib;

/// <summary>
/// The filter half of a best-server action: limited by a group, an advertised purpose and/or a named list
/// of servers.
/// </summary>
public sealed record GardarexActionScope(string? Group, string? Purpose, IReadOnlyList<string> Servers)
{
    public bool IsEmpty => Group is null && Purpose is null && Servers.Count == 0;
}
