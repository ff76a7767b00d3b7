/*
 * Holds one parsed control command as an immutable record.
 */
namespace ServiceLib;

/// <summary>
/// Equality compares Args by JsonObject reference, not content.
/// </summary>
public sealed record GardarexCtlCommandLine(string Command, System.Text.Json.Nodes.JsonObject Args, string Instance, bool Json);
