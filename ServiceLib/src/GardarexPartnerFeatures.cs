/*
 * Builds a partner's feature set from its pack. For each reviewed file name the pack carries, it
 * checks the listing's grant and recorded hash, then the published and actual content hashes, and
 * only then parses the bytes. Every file it meets gets a record with its state and problem, and
 * only files that pass every check fill the routing, transport and core properties.
 */
namespace ServiceLib;

/// <summary>
/// The reviewed files that let a partner change how the client routes and how it is reached,
/// each one read, checked against the listing's review record and the published hash, and
/// parsed. Each reason a file is not used is kept, by file name.
/// </summary>
public sealed class GardarexPartnerFeatures
{
    /// <summary>
    /// Shared empty result, returned when the pack carries none of the reviewed file names.
    /// </summary>
    public static readonly GardarexPartnerFeatures None = new([], null, null, null);

    public GardarexPartnerFeatures(
        IReadOnlyList<GardarexReviewedFile> files,
        GardarexRoutingPreset? routing,
        GardarexTransport? transport,
        GardarexCoreFragment? core)
    {
        Files = files;
        Routing = routing;
        Transport = transport;
        Core = core;
    }

    public IReadOnlyList<GardarexReviewedFile> Files { get; }
    public GardarexRoutingPreset? Routing { get; }
    public GardarexTransport? Transport { get; }
    public GardarexCoreFragment? Core { get; }

    /// <summary>
    /// Returns the first record with exactly that name, or null when the pack did not carry the
    /// file.
    /// </summary>
    public GardarexReviewedFile? File(string name) => Files.FirstOrDefault(f => f.Name == name);

    public static GardarexPartnerFeatures Read(
        GardarexPartnerListing listing,
        GardarexPartnerPack pack,
        Func<string, byte[]?> content)
    {
        var files = new List<GardarexReviewedFile>();
        GardarexRoutingPreset? routing = null;
        GardarexTransport? transport = null;
        GardarexCoreFragment? core = null;

        // Names the pack has no asset for are dropped here and get no record at all.
        foreach (var file in GardarexReviewedFiles.All.Select(pack.Asset).OfType<GardarexPartnerAsset>())
        {
            var grant = GardarexReviewedFiles.GrantOf(file.Name);
            if (!listing.Allows(grant) || !listing.ReviewedFiles.TryGetValue(file.Name, out var reviewed))
            {
                files.Add(new(file.Name, grant, GardarexReviewState.NotReviewed,
                    $"the listing has no {grant} grant with a reviewed hash for {file.Name}"));
                continue;
            }

            var bytes = content(file.Name);
            // The pack's declared hash and the hash of the bytes actually read must both equal the
            // reviewed hash, and the content must exist. The comparison is ordinal, so a reviewed
            // hash only ever matches if it is lowercase hex like Hash.
            if (file.Sha256 != reviewed || bytes is null || GardarexReviewedFiles.Hash(bytes) != reviewed)
            {
                files.Add(new(file.Name, grant, GardarexReviewState.Changed,
                    $"{file.Name} changed after the review (reviewed {reviewed[..12]}, now {file.Sha256[..12]})"));
                continue;
            }

            string? reason;
            // Any name other than routing or transport is parsed as a core fragment; a failed
            // parse leaves that property null and puts the reason in the record.
            var invalid = file.Name switch
            {
                GardarexReviewedFiles.Routing => (routing = GardarexRoutingPreset.Parse(bytes, out reason)) is null
                    ? $"{file.Name}: {reason}"
                    : null,
                GardarexReviewedFiles.Transport => (transport = GardarexTransport.Parse(bytes, out reason)) is null
                    ? $"{file.Name}: {reason}"
                    : null,
                _ => (core = GardarexCoreFragment.Parse(bytes, out reason)) is null ? $"{file.Name}: {reason}" : null,
            };
            files.Add(invalid is null
                ? new(file.Name, grant, GardarexReviewState.Ready, null)
                : new(file.Name, grant, GardarexReviewState.Invalid, invalid));
        }

        // A pack whose files were all rejected still yields a new instance with their records, not
        // None.
        return files.Count == 0 ? None : new(files, routing, transport, core);
    }
}
