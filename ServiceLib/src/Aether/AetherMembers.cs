using ServiceLib.Enums;
using ServiceLib.Handler.Builder;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;

namespace ServiceLib.Aether;

/// <summary>
/// Rules on how many Aether profiles a group may hold, shared by the group editor and the
/// subscription importer.
/// </summary>
public static class AetherMembers
{
    /// <summary>
    /// True only when more than one entry is Aether; null entries never count, so an empty or
    /// all-null list gives false.
    /// </summary>
    public static bool HasSecondAetherMember(IEnumerable<EConfigType?> memberTypes)
    {
        return memberTypes.Count(type => type == EConfigType.Aether) > 1;
    }

    /// <summary>
    /// The reason an Aether group being saved can't work, or null when it can: sing-box cannot
    /// run Aether members, and a proxy chain holds at most one of them.
    /// </summary>
    public static string? SaveProblem(EConfigType groupType, ECoreType coreType, IEnumerable<ProfileItem> members)
    {
        // Materialised once because the list is read twice, by the sing-box check and by the chain
        // count.
        var list = members.ToList();
        if (coreType == ECoreType.sing_box && list.Any(member => member.ConfigType == EConfigType.Aether))
        {
            // The sing-box check runs first, so a chain that breaks both rules reports the core
            // problem.
            return string.Format(ResUI.MsgCoreNotSupportProtocol, ECoreType.sing_box, EConfigType.Aether);
        }

        return groupType == EConfigType.ProxyChain && HasSecondAetherMember(list.Select(member => (EConfigType?)member.ConfigType))
            ? ResUI.MsgAetherChainOneProfile
            : null;
    }

    /// <summary>
    /// The members of the group as the editor is about to save them: the picked profiles followed
    /// by those the group's other settings draw in.
    /// </summary>
    public static async Task<List<ProfileItem>> EditorMembersAsync(IEnumerable<ProfileItem> picked, ProtocolExtraItem protocolExtra)
    {
        var members = picked.ToList();
        // ChildItems is cleared so that only the profiles the other settings draw in are fetched;
        // the picked ones are already in the list.
        var detours = await GroupProfileManager.GetChildProfileItemsByProtocolExtra(protocolExtra with { ChildItems = null });
        members.AddRange(detours);
        return members;
    }

    /// <summary>
    /// Why the core cannot use a group's members, or null when it can.
    /// </summary>
    public static async Task<string?> SaveProblemAsync(ProfileItem group, ProtocolExtraItem protocolExtra)
    {
        var members = await GroupProfileManager.GetChildProfileItemsByProtocolExtra(protocolExtra);
        // The group itself is counted with its members, and a group with no core set is checked as
        // running on the Aether core.
        return SaveProblem(group.ConfigType, group.CoreType ?? ECoreType.aether, [group, .. members]);
    }

    /// <summary>
    /// Why the core cannot use a subscription's previous and next profiles together: at most one
    /// of them may be an Aether profile.
    /// </summary>
    public static async Task<string?> SubscriptionProblemAsync(string prevProfile, string nextProfile)
    {
        var prev = await CoreConfigContextBuilder.FindSubscriptionNeighbourAsync(prevProfile);
        var next = await CoreConfigContextBuilder.FindSubscriptionNeighbourAsync(nextProfile);
        // A neighbour that is missing or matches more than one profile gives a null type, which
        // never counts as Aether.
        return HasSecondAetherMember([TypeOf(prev), TypeOf(next)]) ? ResUI.MsgAetherChainOneProfile : null;
    }

    private static EConfigType? TypeOf(ByName<ProfileItem> found)
    {
        return (found as ByName<ProfileItem>.One)?.Value.ConfigType;
    }

    /// <summary>
    /// Splits a group's members into those built into the config and those left out. One Aether
    /// member is kept: the first one the filter does not build, else the first one. Every other
    /// Aether member the filter builds is left out unless it runs on the same core as the kept one.
    /// </summary>
    public static (List<ProfileItem> Built, List<ProfileItem> Filtered) WithOneAetherProfile(IReadOnlyList<ProfileItem> members,
        Func<ProfileItem, bool> isFilterBuilt, int listenPort)
    {
        var aether = members.Where(member => member.ConfigType == EConfigType.Aether).ToList();
        // Prefers a member the filter will not build, since that one is built regardless; with no
        // such member the first Aether member is kept.
        var kept = aether.FirstOrDefault(member => !isFilterBuilt(member)) ?? aether.FirstOrDefault();
        if (kept == null)
        {
            // With no Aether member nothing is left out.
            return (members.ToList(), []);
        }

        var aetherCore = AetherCore.Of(kept, listenPort);
        var built = new List<ProfileItem>();
        var filtered = new List<ProfileItem>();
        foreach (var member in members)
        {
            // Non-Aether members and members the filter does not build always stay. For example,
            // two filter-built Aether members on different cores keep only the first.
            if (member.ConfigType != EConfigType.Aether || !isFilterBuilt(member) || AetherCore.Of(member, listenPort) == aetherCore)
            {
                built.Add(member);
            }
            else
            {
                filtered.Add(member);
            }
        }

        return (built, filtered);
    }
}
