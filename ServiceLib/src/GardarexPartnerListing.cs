/*
 * Holds one partner's entry; Allows is an exact, case-sensitive match against Grants, and
 * ReviewedFiles always returns a dictionary, even when Reviewed was not given.
 */
namespace ServiceLib;

public sealed record GardarexPartnerListing(
        string Id,
        string Name,
        IReadOnlyList<string> Domains,
        IReadOnlyList<string> Grants,
        DateOnly Until,
        GardarexPartnerZip Zip,
        IReadOnlyDictionary<string, string>? Reviewed = null)
{
    public bool Allows(string grant) => Grants.Contains(grant);

    public GardarexPartnerSigner Signer { get; init; }

    /// <summary>
    /// All listings share one empty dictionary when Reviewed is null, so callers need no null
    /// check.
    /// </summary>
    public IReadOnlyDictionary<string, string> ReviewedFiles => Reviewed ?? EmptyReviewed;

    private static readonly IReadOnlyDictionary<string, string> EmptyReviewed = new Dictionary<string, string>();
}
