/*
 * Builds the `[Proxy]` section text that lists the current node and every other saved node the
 * embedded core can load. It also maps each node's IndexId to a unique INI-safe tag. BuildAsync
 * filters and orders the profiles, gets each line from CoreConfigVeloService.GenerateProxyLine,
 * and puts the current node's line first. SameNodes compares existing file content with the built
 * text while ignoring order, blank lines and headers. Applies decides whether a context needs a
 * catalog at all, and GroupLine produces the selector line that loads members from the catalog
 * file by path.
 */
using System.Text;
using ServiceLib.Enums;
using ServiceLib.Handler.Builder;
using ServiceLib.Manager;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Services.CoreConfig;

/// <summary>Complete Velo node proxy inventory included in every local config.</summary>
public sealed class VeloNodeCatalog
{
    public const string FileName = "velo-nodes.conf";
    public const string GroupName = "proxy";

    /// <summary>
    /// BaseTag compares remarks against these names case-insensitively and appends '_' on a match.
    /// The group name is listed so that no node can take the selector group's own name.
    /// </summary>
    private static readonly string[] Reserved =
    [
        GroupName,
        "GLOBAL",
        "DIRECT",
        "REJECT",
        "REJECT-DROP",
        "REJECT-TINYGIF"
    ];

    /// <summary>
    /// Holds the whole section, starting with the `[Proxy]` header line.
    /// </summary>
    public string Text { get; }
    /// <summary>
    /// Maps IndexId to tag only for nodes whose proxy line was generated; skipped nodes have no
    /// entry.
    /// </summary>
    public IReadOnlyDictionary<string, string> Tags { get; }

    private VeloNodeCatalog(string text, Dictionary<string, string> tags)
    {
        Text = text;
        Tags = tags;
    }

    /// <summary>Returns true when an existing file already has the same node lines,
    /// ignoring blank lines, section headers and line order.</summary>
    public bool SameNodes(string existing)
    {
        // A null existing text counts as different. Duplicate lines still count, because the
        // sorted sequences are compared element by element.
        return existing != null
            && Normalize(existing).SequenceEqual(Normalize(Text));
    }

    /// <summary>
    /// Splits on '\n' only, and Trim then strips a trailing '\r', so CRLF content compares equal to
    /// LF text. Lines starting with '[' are dropped, which removes the section header.
    /// </summary>
    private static IEnumerable<string> Normalize(string text) =>
        text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('[')).Order(StringComparer.Ordinal);

    public static string FilePath => Utils.GetBinConfigPath(FileName);

    /// <summary>Only complete local core configs form/replace the Proxy group. Custom and
    /// group profiles are excluded.</summary>
    public static bool Applies(CoreConfigContext? context, CoreConfigContext? preContext) =>
        context != null
        && preContext == null
        && context.RunCoreType == ECoreType.velocore
        && context.Node.ConfigType is not (EConfigType.Custom or EConfigType.PolicyGroup)
        && !context.Node.ConfigType.IsGroupType();

    /// <summary>INI-safe node name without colliding with Velo's reserved names.</summary>
    public static string BaseTag(ProfileItem node)
    {
        // A missing or blank remark falls back to a fixed default name.
        var raw = node.Remarks?.Trim().NullIfEmpty() ?? "节点";
        // Cuts the name to 64 characters before replacing control characters and INI or quoting
        // delimiters with '_'. For example, "HK[1]=a" becomes "HK_1__a".
        var safe = new string(raw.Take(64).Select(c => char.IsControl(c) || c is '[' or ']' or '=' or ',' or ';' or '#' or '"' or '\\' ? '_' : c).ToArray()).Trim();
        if (safe.Length == 0)
        {
            safe = "节点";
        }
        // A trailing '_' moves a reserved name or the "ralraria_" prefix out of the way. For
        // example, "DIRECT" becomes "DIRECT_".
        if (Reserved.Contains(safe, StringComparer.OrdinalIgnoreCase)
            || safe.StartsWith("ralraria_", StringComparison.OrdinalIgnoreCase))
        {
            safe += "_";
        }

        return safe;
    }

    /// <summary>Build the full catalog: the current node first, followed by every other
    /// saved node that Velo can load.</summary>
    public static async Task<VeloNodeCatalog> BuildAsync(CoreConfigContext context,
        IEnumerable<ProfileItem>? nodes = null)
    {
        // When no nodes are passed, all stored profiles are loaded. A null store result becomes an
        // empty list, so only the current node is then considered.
        var all = (nodes ?? await AppManager.Instance.ProfileItems("") ?? new List<ProfileItem>()).ToList();
        var current = context.Node;
        // Removing the current id and re-appending context.Node makes the context's instance
        // replace the stored copy. Nodes with an empty IndexId are dropped, which also drops the
        // current node if its id is empty. Duplicate ids keep the first occurrence, and ordering
        // by subscription id then IndexId gives a stable order.
        var included = all
            .Where(n => n.IndexId != current.IndexId)
            .Append(current)
            .Where(n => !n.IndexId.IsNullOrEmpty())
            .DistinctBy(n => n.IndexId, StringComparer.Ordinal)
            .OrderBy(n => n.Subid ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(n => n.IndexId, StringComparer.Ordinal)
            .ToList();

        var built = new StringBuilder("[Proxy]\n");
        var tags = new Dictionary<string, string>();
        // Caches the subscription-chain check per subscription id, so each subscription is checked
        // once.
        var subscriptionSupported = new Dictionary<string, bool>();
        // Case-insensitive, so "HK" and "hk" get distinct tags.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = new Dictionary<string, string>();
        foreach (var item in included)
        {
            if (item.ConfigType is EConfigType.Custom or EConfigType.PolicyGroup || item.ConfigType.IsGroupType())
            {
                continue;
            }

            // The current node skips the core-type, subscription-chain and validation checks; only
            // its line generation must succeed.
            if (item.IndexId != current.IndexId)
            {
                var coreType = AppManager.Instance.GetCoreType(item, item.ConfigType);
                var subid = item.Subid ?? string.Empty;
                if (!subscriptionSupported.TryGetValue(subid, out var supported))
                {
                    subscriptionSupported[subid] = supported = !await VeloCoreSupport.HasSubscriptionChain(item);
                }

                if (coreType != ECoreType.velocore || !supported
                    || !NodeValidator.Validate(item, ECoreType.velocore).Success)
                {
                    continue;
                }
            }

            var baseTag = BaseTag(item);
            var tag = baseTag;
            // Suffixes start at 2: the second "HK" becomes "HK_2", the third "HK_3". The loop also
            // skips a suffix that another remark already uses literally.
            for (var i = 2; used.Contains(tag); i++)
            {
                tag = baseTag + "_" + i;
            }
            var line = CoreConfigVeloService.GenerateProxyLine(context with { Node = item }, tag);
            if (!line.Success)
            {
                // A failing current node aborts the whole build with the generator's message. A
                // failing other node is simply left out.
                if (item.IndexId == current.IndexId)
                {
                    throw new FormatException(line.Msg);
                }
                continue;
            }

            // The tag is reserved only after success, so a failed node does not use up a suffix.
            used.Add(tag);
            tags[item.IndexId] = tag;
            lines[item.IndexId] = line.Data!.ToString()!;
        }

        // Reached when the current node was filtered out, for example because of an empty IndexId
        // or a custom or group type.
        if (!lines.ContainsKey(current.IndexId))
        {
            throw new FormatException("内置内核无法加载当前节点。");
        }

        built.AppendLine(lines[current.IndexId]);
        foreach (var item in included)
        {
            if (item.IndexId != current.IndexId
                && lines.TryGetValue(item.IndexId, out var line))
            {
                built.AppendLine(line);
            }
        }

        return new VeloNodeCatalog(built.ToString(), tags);
    }

    /// <summary>Selector group line that loads its members from the given external file.</summary>
    public static string GroupLine(string path) =>
        "proxy = select, external=" + VeloRoutingConfig.Quote(path.Replace('\\', '/'));
}
