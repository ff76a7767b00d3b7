/*
 * Decides whether a server looks like a whitelisted entry, by its country or by words in its name.
 * It also builds a two-hop chain profile from a chosen entry and exit and saves it through the
 * config database.
 */
using System.Text.RegularExpressions;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler.Data;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib;

/// <summary>
/// Whitelisted entry points and the proxy chains built on them.
/// </summary>
public static class GardarexRussianEntry
{
    /// <summary>
    /// Matched against the remarks, ignoring case: whitelist words in Russian and English, a
    /// Russian flag, "ru" or Russia followed by an arrow-like sign, and mobile or LTE markers.
    /// </summary>
    static readonly Regex EntryWords = new(
        "белы[ехй]\\s*спис|\\bбс\\b|обход\\s*бс|whitelist|white\\s*list|\\bwl\\b"
        + "|🇷🇺\\s*(?:→|->|-|>|»|⇒)|\\bru\\s*(?:→|->|>|»|⇒)|росси[яи]\\s*(?:→|->|>|»)|\\bмоб(?:ильн)?|\\blte\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// True when the server is classified RU, or when its name carries one of the words of a whitelisted entry.
    /// </summary>
    public static bool LooksLikeEntry(ProfileItem server, string country)
    {
        if (string.Equals(country, "RU", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return EntryWords.IsMatch(server.Remarks ?? string.Empty);
    }

    /// <summary>
    /// Creates and saves a ProxyChain named by the caller, with the entry as the first child and the exit as the
    /// second. Returns the chain's id, or null when it was not saved.
    /// </summary>
    public static async Task<string?> CreateChainAsync(Config config, ProfileItem entry, ProfileItem exit, string remarks)
    {
        // Rejects a missing id on either server, and the same server used for both hops.
        if (entry.IndexId.IsNullOrEmpty() || exit.IndexId.IsNullOrEmpty() || entry.IndexId == exit.IndexId)
        {
            return null;
        }

        var chain = new ProfileItem
        {
            ConfigType = EConfigType.ProxyChain,
            CoreType = ECoreType.Xray,
            Remarks = remarks,
            Address = string.Empty,
        };
        chain.SetProtocolExtra(new ProtocolExtraItem
        {
            ChildItems = Utils.List2String(new List<string> { entry.IndexId, exit.IndexId }, false),
        });
        // The chain's id is returned only when AddServerCommon returns 0; any other result gives
        // null.
        return await ConfigDbHandler.AddServerCommon(chain, true) == 0 ? chain.IndexId : null;
    }
}
