/*
 * Holds partner listings and looks them up by id or subscription address, returning the first
 * match in list order. Merge combines a hub index with a root index and records each dropped hub
 * entry in Problems.
 */
namespace ServiceLib;

public sealed record GardarexPartnerIndex(IReadOnlyList<GardarexPartnerListing> Partners, IReadOnlyList<string> Problems)
{
    public GardarexPartnerSigner Signer { get; init; }

    public DateTimeOffset Published { get; init; } = DateTimeOffset.MinValue;

    public GardarexPartnerListing? Get(string id) =>
        Partners.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// If several partners allow the same address, the earliest listed one wins.
    /// </summary>
    public GardarexPartnerListing? ForUrl(string subscriptionUrl)
        => Partners.FirstOrDefault(p => GardarexPartnerTrust.DomainAllowed(p, subscriptionUrl));

    public static GardarexPartnerIndex Merge(GardarexPartnerIndex hub, GardarexPartnerIndex root)
    {
        if (hub == null || root == null)
        {
            // If either index is missing, the other comes back unchanged, with no clash check.
            return hub ?? root;
        }

        List<string> problems = [.. hub.Problems.Concat(root.Problems)];
        List<GardarexPartnerListing> partners = [];

        foreach (GardarexPartnerListing listing in hub.Partners)
        {
            // Each hub entry is checked only against root entries with a different id, not against
            // other hub entries.
            GardarexPartnerListing? clash = root.Partners.FirstOrDefault(r =>
                    r.Id != listing.Id && GardarexPartnerTrust.DomainsOverlap(r.Domains, listing.Domains));
            if (clash != null)
            {
                problems.Add($"{listing.Id}: the hub gives it a domain of {clash.Id}, which the owner of Gardarex signed; left out");
                continue;
            }
            partners.Add(listing);
        }
        HashSet<string> kept = partners.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        // A hub entry replaces a root entry with the same id, and each hub entry comes first. For
        // example, hub {A, B} with B clashing root C, and root {A, C}, gives A (hub), then C.
        partners.AddRange(root.Partners.Where(listing => !kept.Contains(listing.Id)));

        // Takes the later of the two publish times.
        return new GardarexPartnerIndex(partners, problems) { Signer = GardarexPartnerSigner.Hub, Published = hub.Published > root.Published ? hub.Published : root.Published };
    }
}
