/*
 * Settings for one native rule set: whether it is on, where it comes from, and which policy it
 * routes to.
 */
using System.Text.Json.Serialization;
using ServiceLib.Common;
using ServiceLib.Enums;

namespace ServiceLib.Models.Configs;

public sealed class NativeRuleSetItem
{
    public bool Enabled { get; set; } = true;

    public string Source { get; set; } = string.Empty;

    public string Policy { get; set; } = "DIRECT";
}
