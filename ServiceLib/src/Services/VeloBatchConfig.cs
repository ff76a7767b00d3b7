/*
 * Turns profile nodes into Velo proxy and group lines for speed testing, one VeloBatchEntry per
 * node. BuildAsync walks nodes with distinct IndexId. Group types are built through
 * VeloGroupConfig; all other nodes go through CoreConfigVeloService.GenerateProxyLine. A failing
 * node is recorded in the rejected map under its IndexId with the error message, and the build
 * goes on.
 */
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.Services;

internal sealed record VeloBatchEntry(
    string IndexId,
    string Name,
    List<string> Proxies,
    List<string> Groups)
{
    public IEnumerable<string> Lines => Proxies.Concat(Groups);

    /// <summary>
    /// Each line must contain " = "; the outbound name is the text before its first occurrence,
    /// proxies first, then groups.
    /// </summary>
    public IEnumerable<string> Outbounds => Lines.Select(line => line[..line.IndexOf(" = ", StringComparison.Ordinal)]);
}

internal static class VeloBatchConfig
{
    public static async Task<(List<VeloBatchEntry> Entries, Dictionary<string, string> Rejected)> BuildAsync(
        Config config,
        IReadOnlyList<ProfileItem> nodes,
        string prefix,
        bool batch,
        CancellationToken token)
    {
        List<VeloBatchEntry> entries = [];
        Dictionary<string, string> rejected = [];
        foreach (var node in nodes.DistinctBy(static n => n.IndexId))
        {
            token.ThrowIfCancellationRequested();
            var candidate = JsonUtils.DeepCopy(node);
            // Batch names count only accepted entries, so prefix "n" with three entries already
            // added gives "n0003" and rejected nodes use no number. Outside batch mode every node
            // is named "proxy".
            var name = batch ? prefix + entries.Count.ToString("D4") : "proxy";
            List<string> nodeProxies = [];
            List<string> nodeGroups = [];
            try
            {
                if (await VeloCoreSupport.HasSubscriptionChain(candidate))
                {
                    throw new NotSupportedException("Velo 测速不支持订阅代理链。");
                }

                CoreConfigContext context = new()
                {
                    Node = candidate,
                    RunCoreType = ECoreType.velocore,
                    AppConfig = config,
                    SimpleDnsItem = config.SimpleDNSItem
                };

                if (candidate.ConfigType.IsGroupType())
                {
                    // Children are registered in AllProxiesMap by locator before AddNamed, which
                    // in batch mode also gets name plus "_" as a prefix.
                    foreach (var (locator, child) in await VeloGroupConfig.ResolveAsync(candidate))
                    {
                        context.AllProxiesMap[locator] = child;
                    }

                    VeloGroupConfig.AddNamed(context, name, batch ? name + "_" : string.Empty, nodeProxies, nodeGroups);
                }
                else
                {
                    var result = CoreConfigVeloService.GenerateProxyLine(context, name);
                    if (!result.Success)
                    {
                        throw new InvalidOperationException(result.Msg);
                    }

                    nodeProxies.Add(result.Data.ToString());
                }

                entries.Add(new VeloBatchEntry(candidate.IndexId, name, nodeProxies, nodeGroups));
            }
            catch (Exception ex) when (ex is FormatException or NotSupportedException or InvalidOperationException or IOException)
            {
                // Only these four exception types reject a single node; any other, including
                // cancellation from the token, ends the whole build.
                rejected[candidate.IndexId] = ex.Message;
            }
        }

        return (entries, rejected);
    }
}
