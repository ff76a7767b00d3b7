/*
 * Builds a string that identifies the connection a profile describes, so profiles can be compared
 * regardless of their id and label. The profile is deep-copied, its IndexId and Remarks are
 * blanked, and the copy is serialized to JSON. Custom and group types, and profiles whose
 * subscription sets a previous or next profile, get null.
 */
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler.Data;
using ServiceLib.Models.Entities;

namespace ServiceLib;

/// <summary>
/// The connection-aware subscription import.
/// </summary>
public static class GardarexSubUpdate
{
    /// <summary>
    /// The connection a config is used under: the config without its id and label.
    /// Custom and group configs, and a config whose subscription has a previous or next
    /// profile, have no key.
    /// </summary>
    public static async Task<string?> ConnectionKey(ProfileItem? item)
    {
        if (item == null || item.ConfigType is EConfigType.Custom or EConfigType.Group or EConfigType.PolicyGroup)
        {
            return null;
        }

        // The subscription row is looked up only when Subid is set, and a missing row does not
        // block the key.
        if (item.Subid.IsNotEmpty() && await ConfigDbQuery.GetSubItem(item.Subid) is { } sub
            && (sub.PrevProfile.IsNotEmpty() || sub.NextProfile.IsNotEmpty()))
        {
            return null;
        }

        // Copying leaves the caller's profile unchanged when the two fields are cleared.
        ProfileItem? key = JsonUtils.DeepCopy(item);
        if (key == null)
        {
            return null;
        }

        key.IndexId = string.Empty;
        key.Remarks = string.Empty;
        return JsonUtils.Serialize(key, false, false);
    }
}
