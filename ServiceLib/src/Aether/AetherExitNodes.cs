using System.Net.Sockets;
using ServiceLib.Common;
using ServiceLib.Handler.Builder;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Services;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.Aether;

/// <summary>
/// Names the exit-nodes of an ExitNodeConfig.
/// </summary>
public static class AetherExitNodes
{
    /// <summary>
    /// Names without collisions: every name appears once, and no name equals one of the reserved names.
    /// </summary>
    /// <param name="names">The names in order.</param>
    /// <param name="reserved">Names that may not be used.</param>
    /// <param name="numbered">The name plus the number, used when another name takes the plain one.</param>
    /// <returns>The same names, distinct.</returns>
    public static List<string> DistinctLabels(IReadOnlyList<string> names, IEnumerable<string> reserved,
        Func<string, int, string> numbered)
    {
        // Reserved names go in first, so a name equal to one of them is numbered even the first
        // time it appears.
        HashSet<string> taken = new(reserved, StringComparer.Ordinal);
        List<string> labels = new(names.Count);
        foreach (string name in names)
        {
            string label = name;
            // Numbering starts at 2: a repeated "A" becomes numbered(A, 2), then numbered(A, 3),
            // until the result is free, since a numbered form may itself already be taken.
            for (int number = 2; taken.Contains(label); number++)
            {
                label = numbered(name, number);
            }

            // The chosen label is taken too, so a later plain name equal to an earlier numbered
            // one is numbered in its turn.
            taken.Add(label);
            labels.Add(label);
        }

        return labels;
    }

    /// <summary>
    /// Why an exit-node is not to be used.
    /// </summary>
    /// <param name="name">The name wanted.</param>
    /// <param name="nodes">The manifest in exit node index.</param>
    /// <returns>The problem, or nothing when the name is either empty or one of a kind.</returns>
    public static ExitNodeLookup.Problem ProblemOf(string name, IReadOnlyList<AetherExitNode> nodes)
    {
        // A name of only spaces counts as empty, and so has no problem.
        var wanted = KotlinText.TrimOrNull(name) ?? string.Empty;
        if (wanted.Length == 0 || nodes == null)
        {
            return null;
        }

        // Only the first node with the exact (ordinal) name is looked at; its Profiles count
        // decides. No such node gives 0.
        int shares = nodes.FirstOrDefault(node => node.Name == wanted)?.Profiles ?? 0;
        // 0 profiles means not found, 1 means usable, 2 or more means the name is shared.
        return shares switch
        {
            <= 1 when shares == 0 => ExitNodeLookup.NotFound.Instance,
            <= 1 => null,
            _ => ExitNodeLookup.SameName.Instance
        };
    }

    /// <summary>
    /// The sentence for the problem, in the culture of the UI.
    /// </summary>
    /// <param name="problem">The problem.</param>
    /// <param name="name">The name wanted.</param>
    public static string MessageOf(ExitNodeLookup.Problem problem, string name)
    {
        // When the UI resources have no text for the key, the key itself is used as the pattern.
        string pattern = ServiceLib.Resx.ResUI.ResourceManager.GetString(problem.MessageKey, ServiceLib.Resx.ResUI.Culture)
                         ?? problem.MessageKey;
        return string.Format(pattern, name);
    }
}
