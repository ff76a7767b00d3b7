/*
 * Pairs a provider's listing with its pack and folder, taking the id from the listing, the name
 * from the pack, and file paths from the folder.
 */
namespace ServiceLib;

/// A provider as a listing and a pack. The pack's bundled file names are asked for through here.
public sealed class GardarexPartner
{
    public GardarexPartner(GardarexPartnerListing listing, GardarexPartnerPack pack, string folder, GardarexPartnerFeatures? features = null)
    {
        Listing = listing;
        Pack = pack;
        // Features defaults to None, so it is never null.
        Features = features ?? GardarexPartnerFeatures.None;
        Folder = folder;
    }

    /// What the listing index gives for it.
    public GardarexPartnerListing Listing { get; }

    /// Its own file: the referral and whatever it carries.
    public GardarexPartnerPack Pack { get; }

    /// What it can do.
    public GardarexPartnerFeatures Features { get; }

    public string Id => Listing.Id;

    /// The name its file gives it.
    public string Name => Pack.Name;

    /// Whether it lets its edition go in the names the service sees.
    public bool HasEdition => Listing.Allows("edition");

    /// One file of its pack kept beside it; null when the pack does not name that file.
    public string? AssetPath(string name)
    {
        // Only names the pack declares get a path. Whether the file exists on disk is not checked.
        if (Pack.Asset(name) is null)
            return null;
        return Path.Combine(Folder, name);
    }

    public string Folder { get; }
}
