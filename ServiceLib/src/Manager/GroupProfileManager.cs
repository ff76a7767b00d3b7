namespace ServiceLib.Manager;

/// <summary>
/// The members of group profiles (groups, policy groups, chains), named by ChildItems.
/// </summary>
public static partial class GroupProfileManager
{
    /// <summary>
    /// The direct members of a group, in ChildItems order, and the group's protocol extras.
    /// </summary>
    public static async Task<(List<ProfileItem> Items, ProtocolExtraItem? Extra)> GetChildProfileItems(ProfileItem profileItem)
    {
        var extra = profileItem.GetProtocolExtra();
        return (await GetChildProfileItemsByProtocolExtra(extra), extra);
    }

    public static async Task<List<ProfileItem>> GetChildProfileItemsByProtocolExtra(ProtocolExtraItem? protocolExtra)
    {
        var ids = protocolExtra?.ChildItems.String2List();
        if (ids is null || ids.Count == 0)
        {
            return [];
        }
        return await AppManager.Instance.GetProfileItemsOrderedByIndexIds(ids);
    }

    /// <summary>
    /// Every member of the group and of its member groups, by IndexId; a group met twice is
    /// walked once.
    /// </summary>
    public static async Task<Dictionary<string, ProfileItem>> GetAllChildProfileItems(ProfileItem profileItem)
    {
        var result = new Dictionary<string, ProfileItem>();
        var visited = new HashSet<string> { profileItem.IndexId };
        await Collect(profileItem, result, visited);
        return result;
    }

    private static async Task Collect(ProfileItem group, Dictionary<string, ProfileItem> result, HashSet<string> visited)
    {
        foreach (var child in (await GetChildProfileItems(group)).Items)
        {
            result[child.IndexId] = child;
            if (child.ConfigType.IsGroupType() && visited.Add(child.IndexId))
            {
                await Collect(child, result, visited);
            }
        }
    }
}
