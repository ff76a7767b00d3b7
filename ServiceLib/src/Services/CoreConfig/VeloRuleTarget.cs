/*
 * Carries a routing rule target: its tag, label, proxy names and group names.
 */
namespace ServiceLib.Services.CoreConfig;

public sealed record VeloRuleTarget(
    string Tag,
    string Label,
    List<string> Proxies,
    List<string> Groups);
