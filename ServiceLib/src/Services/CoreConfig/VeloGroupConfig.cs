/*
 * Turns a policy-group or proxy-chain profile into Velo config lines. ResolveAsync walks
 * everything the profile reaches, checks each node, and stores each group's and chain's member
 * list in a shared weak table. AddNamed and AddChain read context.AllProxiesMap and that table to
 * write proxy lines and group lines. Edges are filled only by ResolveAsync, so generation needs
 * the same ProfileItem instances that were resolved first. Generate adds a GLOBAL select group and
 * passes the lists to VeloRoutingConfig.Build; format, IO and invalid-operation errors come back
 * as a failed result.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ServiceLib.Services.CoreConfig;

/// <summary>策略组解析、配置生成与探测辅助。</summary>
public static class VeloGroupConfig
{
    /// <summary>
    /// Keys are compared by reference, so an equal copy of a profile finds no edges. The table
    /// holds its keys weakly, so an entry goes away once its profile is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ProfileItem, List<ProfileItem>> Edges = new();

    /// <summary>按节点备注与 ID 哈希返回稳定的代理名。</summary>
    public static string Tag(ProfileItem node)
    {
        // Remarks are cut to 48 characters, and control characters and the listed punctuation
        // become '_'. Empty remarks fall back to "node", so a node remarked a"b gets the label
        // a_b.
        var label = new string((node.Remarks.NullIfEmpty() ?? "node")
            .Take(48)
            .Select(c => char.IsControl(c) || "\"#;,=[]\\".Contains(c) ? '_' : c)
            .ToArray());
        // The first 8 hex characters (4 bytes) of the SHA-256 of IndexId keep two nodes with the
        // same remarks from getting the same name.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(node.IndexId)))[..8];
        return "节点_" + label + "_" + digest;
    }

    /// <summary>返回探测所用的本地代理地址。</summary>
    public static string? ProbeUrl(Config config) => VeloProbeSettings.ProxyUrl(config);

    /// <summary>解析策略组及其直接或间接引用的叶子节点。</summary>
    public static async Task<Dictionary<string, ProfileItem>> ResolveAsync(ProfileItem root)
    {
        // Holds every finished node by id. A node is added only after its whole subtree has been
        // checked.
        var nodes = new Dictionary<string, ProfileItem>();
        // Holds the ids on the current recursion path. Reaching one of these again means a cycle;
        // reaching a node already in nodes is just a shared member.
        var ancestors = new HashSet<string>();

        async Task Visit(ProfileItem node)
        {
            // A profile with an empty IndexId (such as an unsaved root) is tracked as "__root".
            var id = node.IndexId.NullIfEmpty() ?? "__root";
            // This check must come before the nodes lookup, because a node still on the path is
            // not yet in nodes.
            if (ancestors.Contains(id))
            {
                throw new FormatException("Velo 策略组存在循环引用。");
            }

            // A member reached through several groups is checked and recorded only once.
            if (nodes.ContainsKey(id))
            {
                return;
            }

            if (!VeloCoreSupport.Supports(node, out var reason))
            {
                throw new NotSupportedException(reason);
            }

            if (await VeloCoreSupport.HasSubscriptionChain(node))
            {
                throw new NotSupportedException("Velo 策略组中的订阅代理链需要原内核。");
            }

            if (node.ConfigType == EConfigType.PolicyGroup)
            {
                // Only groups and chains join the path, because only they recurse.
                ancestors.Add(id);
                var children = (await GroupProfileManager.GetChildProfileItems(node)).Item1
                    .DistinctBy(child => child.IndexId).ToList();
                var childIds = node.GetProtocolExtra().ChildItems.String2List() ?? new();
                // Each configured child id must be among the fetched children. A deleted member
                // causes a failure instead of quietly shrinking the group.
                if (childIds.Any(childId => !children.Any(child => child.IndexId == childId)))
                {
                    throw new FormatException("Velo 策略组包含已删除的节点。");
                }
                if (children.Count == 0)
                {
                    throw new FormatException("Velo 策略组没有可用成员。");
                }
                // Edges are stored in the fetched order before recursing; AddNamed later writes
                // the members in that order.
                SetEdges(node, children);
                foreach (var child in children)
                {
                    await Visit(child);
                }
                ancestors.Remove(id);
            }
            else if (node.ConfigType == EConfigType.ProxyChain)
            {
                ancestors.Add(id);
                var hops = await ChainHopsAsync(node);
                SetEdges(node, hops);
                foreach (var hop in hops)
                {
                    await Visit(hop);
                }
                ancestors.Remove(id);
            }
            else
            {
                // Leaf nodes must also pass velocore validation; all errors are joined into one
                // message.
                var validation = NodeValidator.Validate(node, ECoreType.velocore);
                if (!validation.Success)
                {
                    throw new FormatException(string.Join("; ", validation.Errors));
                }
            }

            // Reached only when every descendant was accepted, so each stored group or chain has
            // fully valid members.
            nodes[id] = node;
        }

        await Visit(root);
        return nodes;
    }

    /// <summary>生成 Velo 配置：命名代理、策略组及全局选择组。</summary>
    public static RetResult Generate(CoreConfigContext context, int? testPort)
    {
        try
        {
            var proxies = new List<string>();
            var groups = new List<string>();
            // The context's own node is named "proxy" here, which the GLOBAL group below refers
            // to.
            AddNamed(context, "proxy", string.Empty, proxies, groups);
            groups.Add("GLOBAL = select, proxy, DIRECT, REJECT");
            return new() { Success = true, Data = VeloRoutingConfig.Build(context, proxies, testPort, groups) };
        }
        catch (Exception e) when (e is FormatException or IOException or InvalidOperationException)
        {
            return new() { Msg = e.Message };
        }
    }

    /// <summary>读取代理链的各节点并校验（不能为空、不能重复、不能缺失）。</summary>
    public static async Task<List<ProfileItem>> ChainHopsAsync(ProfileItem chain)
    {
        // Blank ids are dropped before counting, so ",," counts as an empty chain.
        var ids = (chain.GetProtocolExtra().ChildItems.String2List() ?? new()).Where(x => !x.IsNullOrEmpty()).ToList();
        if (ids.Count == 0)
        {
            throw new FormatException("链式代理没有节点。");
        }
        // For example, "a,b,a" gives 3 ids but only 2 distinct ones.
        if (ids.Distinct().Count() != ids.Count)
        {
            throw new FormatException("链式代理中同一节点不能重复出现。");
        }

        var items = await AppManager.Instance.GetProfileItemsOrderedByIndexIds(ids);
        // A count lower than the number of ids means some id no longer matches a stored profile.
        if (items.Count != ids.Count)
        {
            throw new FormatException("链式代理包含已删除的节点。");
        }
        CheckHops(items);

        return items;
    }

    /// <summary>链式代理中不能再嵌链式代理、自定义配置，策略组只能放在最前。</summary>
    public static void CheckHops(IReadOnlyList<ProfileItem> hops)
    {
        for (var i = 0; i < hops.Count; i++)
        {
            var hop = hops[i];
            if (hop.ConfigType == EConfigType.ProxyChain)
            {
                throw new FormatException("链式代理不能再包含链式代理：" + hop.Remarks);
            }
            if (hop.ConfigType == EConfigType.Custom)
            {
                throw new FormatException("链式代理不能包含自定义配置：" + hop.Remarks);
            }
            // Index 0 is allowed because AddChain uses the group's chosen member as the outer
            // proxy of the next hop.
            if (hop.ConfigType == EConfigType.PolicyGroup && i > 0)
            {
                throw new FormatException("策略组只能放在链式代理的第一个（最靠近本机）：" + hop.Remarks);
            }
        }
    }

    /// <summary>把已解析的所有节点（叶子、策略组或代理链）写成命名代理或策略组。</summary>
    internal static void AddNamed(CoreConfigContext context, string rootTag, string prefix,
        List<string> proxies, List<string> groups)
    {
        // The context's own node takes rootTag; every other node takes prefix plus its stable Tag.
        string Name(ProfileItem node) => node.IndexId == context.Node.IndexId
            ? rootTag : prefix + Tag(node);

        var root = context.AllProxiesMap;
        if (root.Count == 0)
        {
            throw new FormatException("Velo 策略组成员尚未解析。");
        }
        // Deduplicates by IndexId in case the map holds the same profile under more than one key.
        foreach (var node in root.Values.DistinctBy(node => node.IndexId))
        {
            if (node.ConfigType == EConfigType.ProxyChain)
            {
                AddChain(context, node, Name, proxies, groups);
                continue;
            }

            if (node.ConfigType != EConfigType.PolicyGroup)
            {
                var line = CoreConfigVeloService.GenerateProxyLine(
                    context with { Node = node }, Name(node));
                if (!line.Success)
                {
                    throw new FormatException(line.Msg);
                }
                proxies.Add(line.Data.ToString()!);
                continue;
            }

            var item = node.GetProtocolExtra();
            // The edges are missing for any instance that did not go through ResolveAsync.
            if (!Edges.TryGetValue(node, out var children))
            {
                throw new FormatException("Velo 策略组缺少成员关系。");
            }

            // No strategy is treated as LeastPing. Both RoundRobin and ConsistentHash map to
            // load-balance and are told apart by the strategy option below.
            var kind = item.MultipleLoad switch
            {
                null or EMultipleLoad.LeastPing => "url-test",
                EMultipleLoad.Fallback => "fallback",
                EMultipleLoad.RoundRobin or EMultipleLoad.ConsistentHash => "load-balance",
                EMultipleLoad.Manual => "select",
                _ => throw new FormatException("Velo 不支持该策略，不能改变其含义。")
            };

            var members = new List<string> { kind };
            members.AddRange(children.Select(child => VeloRoutingConfig.Quote(Name(child))));
            // Only the automatic kinds get a test interval. An example line is: X = url-test, "A",
            // "B", interval=300.
            if (kind != "select")
            {
                members.Add("interval=300");
                if (kind == "load-balance")
                {
                    members.Add("strategy=" + (item.MultipleLoad == EMultipleLoad.RoundRobin
                        ? "round-robin" : "consistent-hashing"));
                }
            }
            groups.Add(Name(node) + " = " + string.Join(", ", members));
        }
    }

    /// <summary>把代理链写成逐段挂上 underlying-proxy 的命名代理；最后一段使用链的名字。
    /// 策略组只能作为链的第一个出站（最靠近本机）。</summary>
    private static void AddChain(CoreConfigContext context, ProfileItem chain, Func<ProfileItem, string> name,
        List<string> proxies, List<string> groups)
    {
        if (!Edges.TryGetValue(chain, out var hops) || hops.Count == 0)
        {
            throw new FormatException("链式代理缺少节点关系。");
        }

        // Holds the name of the previous hop, which the current hop connects through.
        string? outer = null;
        for (var j = 0; j < hops.Count; j++)
        {
            var hop = hops[j];
            var last = j == hops.Count - 1;
            // For a three-hop chain named C, the hops are named C_前置1, C_前置2 and C, so the full
            // chain is reachable by the chain's own name.
            var hopName = last ? name(chain) : name(chain) + "_前置" + (j + 1);

            if (hop.ConfigType == EConfigType.PolicyGroup)
            {
                // 策略组本身不是命名代理，它的选择结果作为下一段的外层出站；
                // 若它就是最后一段，则用链的名字写一个只含该组的选择组。
                if (last)
                {
                    // A final group hop still needs the chain's name to exist, so a one-member
                    // select group stands in for it.
                    groups.Add(hopName + " = select, " + VeloRoutingConfig.Quote(name(hop)));
                }
                outer = name(hop);
                continue;
            }

            var line = CoreConfigVeloService.GenerateProxyLine(
                context with { Node = hop }, hopName);
            if (!line.Success)
            {
                throw new FormatException(line.Msg);
            }

            var text = line.Data.ToString()!;
            if (outer is not null)
            {
                // For example, hop C_前置2 gets underlying-proxy="C_前置1", so traffic goes through
                // hop 1 first.
                text += ", underlying-proxy=" + VeloRoutingConfig.Quote(outer);
            }
            proxies.Add(text);
            outer = hopName;
        }
    }

    private static void SetEdges(ProfileItem node, List<ProfileItem> children)
    {
        // ConditionalWeakTable.Add throws if the key already exists. The lock keeps the
        // Remove-then-Add pair together against concurrent SetEdges calls, so re-resolving
        // replaces the stored list.
        lock (Edges)
        {
            Edges.Remove(node);
            Edges.Add(node, children);
        }
    }
}
