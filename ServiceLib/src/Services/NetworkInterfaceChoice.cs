/*
 * Pairs an interface Name with a DisplayName; ToString returns DisplayName, so list controls show
 * the readable label.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using ServiceLib.Common;

namespace ServiceLib.Services;

public sealed record NetworkInterfaceChoice(
    string Name,
    string DisplayName,
    int Index = 0)
{
    public override string ToString() => DisplayName;
}
