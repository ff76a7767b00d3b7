namespace ServiceLib.Aether;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What choosing some Cores demands. <see cref="None"/> is the unconstrained case;
/// <see cref="Conflicting"/> carries no payload (there is nothing sensible to report);
/// the rest carry the chosen Core or chain tag.
/// </summary>
public abstract record AetherDependency
{
    /// <summary>
    /// Private so only the nested records can derive, keeping the set of outcomes closed.
    /// </summary>
    private AetherDependency()
    {
    }

    /// 开 Mutually incompatible: the uses demand different Cores with different arguments.
    public sealed record Conflicting : AetherDependency
    {
        public static readonly Conflicting Instance = new();
    }

    /// 开 No use demands a Core.
    public sealed record None : AetherDependency
    {
        public static readonly None Instance = new();
    }

    /// 开 Every use demands this exact Core.
    public sealed record Single(AetherCore Core) : AetherDependency;

    /// 开 The uses demand different Cores with the same arguments, so two exits are needed.
    public sealed record TwoExits : AetherDependency
    {
        public static readonly TwoExits Instance = new();
    }

    /// 开 These uses must ride the same chain.
    public sealed record TwoAetherHops(string ChainTag) : AetherDependency;

    /// 开 Resolve `uses` to their demand on the shared listener: a chained use whose tag
    /// another use shares demands that chain; otherwise the Core the uses need, provided
    /// they all agree.
    public static AetherDependency Of(IEnumerable<AetherUse> uses)
    {
        // Materialised because the uses are walked twice: once to count tags, once to resolve.
        List<AetherUse> list = uses.ToList();

        // Count chained uses per tag in one pass, so the per-tag sharing check below is a
        // dictionary lookup rather than a fresh pass over `list` for every chained use.
        Dictionary<string, int> tagUse = list
            .Where(use => use.ChainTag != null)
            .GroupBy(use => use.ChainTag!)
            .ToDictionary(chain => chain.Key, chain => chain.Count());

        AetherCore? demanded = null;
        foreach (AetherUse use in list)
        {
            // A tag carried by only one use is not shared, so that use falls through to its Core.
            // The first shared tag met wins. List order therefore decides which chain is reported,
            // and a mismatch among earlier uses returns before it.
            if (use.ChainTag != null && tagUse[use.ChainTag] > 1)
            {
                return new TwoAetherHops(use.ChainTag);
            }
            AetherCore s = use.NeededCore;
            if (demanded == null)
            {
                demanded = s;
            }
            else if (s != demanded)
            {
                // Each Core is compared with the first use's Core. The first mismatch decides, and
                // later uses are not examined.
                return !s.Arguments.SequenceEqual(demanded.Arguments) ? Conflicting.Instance : TwoExits.Instance;
            }
        }
        // Empty input yields None.
        return demanded != null ? new Single(demanded) : None.Instance;
    }

    /// 开 Whether any inbound of the config `content` listens on `port`. An inbound's `port`
    /// may be a number, a single port ("8443"), a range ("2000-9000") or a comma-separated
    /// list of these; a bound that is not a number matches nothing.
    public static bool InboundListensOn(string content, int port)
    {
        if (ServiceLib.Common.JsonUtils.ParseJson(content) is not System.Text.Json.Nodes.JsonObject config)
        {
            return false;
        }
        if (config["inbounds"] is not System.Text.Json.Nodes.JsonArray inbounds)
        {
            return false;
        }
        return inbounds.Any(inbound =>
            inbound is System.Text.Json.Nodes.JsonObject ib &&
            InboundPorts(ib["port"]).Any(range => port >= range.Low && port <= range.High));
    }

    /// 开 Every (low, high) listening range an inbound declares; empty when it has no usable port.
    private static List<(int Low, int High)> InboundPorts(System.Text.Json.Nodes.JsonNode? port)
    {
        if (port is not System.Text.Json.Nodes.JsonValue v)
        {
            return [];
        }
        string? text = v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
            System.Text.Json.JsonValueKind.Number => v.ToJsonString(),
            _ => null,
        };
        var ranges = new List<(int Low, int High)>();
        // A missing or non-scalar port becomes one empty piece, which fails to parse and leaves
        // the list empty.
        foreach (string piece in (text ?? "").Split(','))
        {
            // A minus sign also splits, so "-5" gives an empty bound and is dropped. "1-2-3" has
            // three bounds and is dropped too.
            List<int?> bounds = piece.Split('-').Select(bound => AetherDigits.ToIntOrNull(KotlinText.Trim(bound))).ToList();
            if (bounds.Count is 1 or 2 && bounds.All(bound => bound != null))
            {
                // Min and Max let a reversed range such as "9000-2000" read as (2000, 9000).
                ranges.Add(((int)bounds.Min()!, (int)bounds.Max()!));
            }
        }
        return ranges;
    }
}
