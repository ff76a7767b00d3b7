/*
 * Keeps an in-memory record of which core each profile node last fell back to, and decides which
 * other cores may be tried when a node cannot run on the Velo core. Remember stores a core under
 * the node's IndexId together with a SHA-256 fingerprint of its connection settings. TryGet
 * returns that core only while the fingerprint still matches. Candidates lists the fallback cores
 * for a root node and its related nodes, and UnavailableMessage adds an explanation to a failure
 * reason when no retry is possible.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace ServiceLib.Services;

public static class VeloRuntimeFallback
{
    /// <summary>
    /// Shared across threads and keyed by IndexId, so nodes without an id never get an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Choice> Choices = new();

    public static string Fingerprint(ProfileItem node)
    {
        // Only connection-relevant fields are hashed and IndexId is not among them, so editing any
        // listed field invalidates a remembered choice.
        var data = JsonUtils.Serialize(new
        {
            node.ConfigType,
            node.Address,
            node.Port,
            node.Username,
            node.Password,
            node.Network,
            node.StreamSecurity,
            node.Sni,
            node.Alpn,
            node.AllowInsecure,
            node.PublicKey,
            node.ShortId,
            node.Cert,
            node.CertSha,
            node.EchConfigList,
            node.MuxEnabled,
            node.Fingerprint,
            node.Finalmask,
            node.VerifyPeerCertByName,
            node.ProtoExtra,
            node.TransportExtra,
            node.Subid
        }, true, false);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data)));
    }

    public static bool TryGet(ProfileItem node, out ECoreType core)
    {
        core = default;
        if (node.IndexId.IsNullOrEmpty() || !Choices.TryGetValue(node.IndexId, out var choice))
        {
            return false;
        }

        // A mismatch means the node changed after Remember, so the stale entry is removed and the
        // caller must choose again.
        if (choice.Fingerprint != Fingerprint(node))
        {
            Choices.TryRemove(node.IndexId, out _);
            return false;
        }

        core = choice.Core;
        return true;
    }

    public static void Remember(ProfileItem node, ECoreType core)
    {
        if (!node.IndexId.IsNullOrEmpty())
        {
            Choices[node.IndexId] = new Choice(Fingerprint(node), core);
        }
    }

    public static void Clear(ProfileItem node)
    {
        Choices.TryRemove(node.IndexId, out _);
    }

    public static IEnumerable<ECoreType> Candidates(ProfileItem root, IEnumerable<ProfileItem>? graph = null)
    {
        // Root is always appended, so the checks below also cover it when a graph is passed.
        var nodes = (graph ?? [root]).Append(root).ToList();
        if (nodes.Any(n => n.ConfigType == EConfigType.Masque && VeloCoreSupport.Mode(n) == "flow"))
        {
            return [];
        }

        if (nodes.Any(n => n.ConfigType == EConfigType.PolicyGroup && n.GetProtocolExtra().MultipleLoad is EMultipleLoad.Fallback or EMultipleLoad.WeightFallback))
        {
            return [];
        }

        if (nodes.Any(n => n.ConfigType == EConfigType.Mieru))
        {
            return [];
        }

        // Order is preserved and duplicates are dropped, so if Fallback(root) returns Xray the
        // result is Xray then sing_box. Velocore itself is never offered, and sing_box is left out
        // when any policy group uses a load mode from LeastPing up to, but not including,
        // Fallback.
        return new[] { VeloCoreSupport.Fallback(root), ECoreType.Xray, ECoreType.sing_box }.Distinct()
            .Where(core => core != ECoreType.velocore
                           && (core != ECoreType.sing_box
                               || !nodes.Any(n => n.ConfigType == EConfigType.PolicyGroup
                                                  && n.GetProtocolExtra().MultipleLoad is >= EMultipleLoad.LeastPing and < EMultipleLoad.Fallback)));
    }

    public static string UnavailableMessage(ProfileItem root, IEnumerable<ProfileItem> graph, string reason)
    {
        var nodes = graph.Append(root).ToList();
        if (nodes.Any(n => n.ConfigType == EConfigType.Mieru))
        {
            return reason + "。Mieru 已统一由 Velo 处理，不再使用官方客户端或其他内核重试；请检查节点配置、网络和 Velo 日志。";
        }

        if (nodes.Any(n => n.ConfigType == EConfigType.Masque && VeloCoreSupport.Mode(n) == "flow"))
        {
            return reason + "。Velo 支持 MASQUE flow（HTTP/3），但其他已接入内核暂无该模式的兼容实现，无法切换内核重试。请检查节点连通性或稍后重试；不会自动改为 CONNECT-IP。";
        }

        return reason + "。其他已接入内核无法完整保留当前协议／策略，无法切换内核重试。此提示表示回退受限，并不表示 Velo 不支持当前协议／策略。";
    }

    private sealed record Choice(string Fingerprint, ECoreType Core);
}
