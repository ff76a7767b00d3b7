// The index half of GardarexPartnerTrust: reading a signed partner-index.json (the format
// GardarexPartnerPublisher.IndexBytes writes).
using System.Text.Json.Nodes;

namespace ServiceLib;

public static partial class GardarexPartnerTrust
{
    /// <summary>
    /// Reads a signed index. A signature of a root key makes a root index; of a hub key, a hub
    /// index whose listings get the hub's terms. A listing that breaks a rule is left out with a
    /// line in Problems; an index that is too big, unsigned or unreadable is null with the reason.
    /// </summary>
    public static GardarexPartnerIndex ReadIndex(
        byte[] json,
        string signature,
        IEnumerable<string> rootKeys,
        IEnumerable<string> hubKeys,
        out string error)
    {
        error = null;
        // The size limit is checked before the signature, so an oversized index is neither
        // verified nor parsed. A null array is rejected here too.
        if (json == null || json.Length > MaxIndexBytes)
        {
            error = IndexFile + " is missing or larger than " + MaxIndexBytes + " bytes.";
            return null;
        }
        GardarexPartnerSigner signer;
        // Root keys are tried first, so a signature that verifies under both a root key and a hub
        // key makes a root index. A null signature is passed on as an empty string.
        if (GardarexManifest.VerifySignature(json, signature ?? string.Empty, rootKeys))
        {
            signer = GardarexPartnerSigner.Root;
        }
        else if (GardarexManifest.VerifySignature(json, signature ?? string.Empty, hubKeys))
        {
            signer = GardarexPartnerSigner.Hub;
        }
        else
        {
            error = IndexFile + " is not signed by a trusted key.";
            return null;
        }

        JsonObject root;
        try
        {
            // A parse failure and a top-level value that is not an object both end as null, so
            // they share the one schema message below.
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            root = null;
        }
        // A missing or non-numeric schema yields null, which also fails the comparison with 1.
        if (root == null || GardarexControlJson.Long(root["schema"]) != 1 || root["partners"] is not JsonArray items)
        {
            error = IndexFile + " is not a partner index of schema 1.";
            return null;
        }
        // A missing or unreadable date becomes DateTimeOffset.MinValue, so any index with a real
        // date counts as newer. A date without an offset is read as UTC.
        var published = DateTimeOffset.TryParse(Text(root["published"]), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at : DateTimeOffset.MinValue;

        var problems = new List<string>();
        var partners = new List<GardarexPartnerListing>();
        // Entries that are not objects are skipped without a line in problems.
        foreach (var item in items.OfType<JsonObject>())
        {
            var listing = ReadListing(item, signer, out var problem);
            if (listing == null)
            {
                problems.Add(problem);
            }
            else if (partners.Any(p => p.Id == listing.Id))
            {
                problems.Add(listing.Id + ": listed twice; the first is kept");
            }
            else
            {
                partners.Add(listing);
            }
        }
        if (signer == GardarexPartnerSigner.Hub)
        {
            // Hub terms are applied only after duplicates are dropped, and they can add their own
            // lines to problems.
            partners = HubTerms(partners, published, problems);
        }
        return new GardarexPartnerIndex(partners, problems) { Signer = signer, Published = published };
    }

    private static GardarexPartnerListing ReadListing(JsonObject item, GardarexPartnerSigner signer, out string problem)
    {
        var id = Text(item["id"]);
        // The prefix is built before any check, so each rejection line starts with the id, or with
        // a placeholder when the id is invalid.
        problem = (ValidId(id) ? id : "(a listing)") + ": ";
        var name = Name(Text(item["name"]));
        // Domains are trimmed, lower-cased and de-duplicated before validation, so " A.com" and
        // "a.com" count as one domain. Grants are only de-duplicated.
        var domains = Strings(item["domains"]).Select(d => d.Trim().ToLowerInvariant()).Distinct().ToList();
        var grants = Strings(item["grants"]).Distinct().ToList();
        var pack = item["pack"] as JsonObject;
        var file = Text(pack?["file"]);
        var size = GardarexControlJson.Long(pack?["size"]);
        var sha = Text(pack?["sha256"]);
        if (!ValidId(id) || name == null)
        {
            problem += "no valid id or name; left out";
            return null;
        }
        if (domains.Count == 0 || !domains.All(ValidDomain))
        {
            problem += "its domains are not valid; left out";
            return null;
        }
        if (!DateOnly.TryParseExact(Text(item["until"]), "yyyy-MM-dd", out var until))
        {
            problem += "no valid until date; left out";
            return null;
        }
        // The hash must be exactly 64 lower-case hex characters, so an upper-case digest rejects
        // the listing. Size must lie in 1..MaxZipBytes.
        if (file != ZipName(id) || size is not (> 0 and <= MaxZipBytes) || sha is not { Length: 64 } || !sha.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f'))
        {
            problem += "its pack is not described properly; left out";
            return null;
        }
        // When "reviewed" is absent it stays null. Here only each value's length is checked, not
        // whether it is hex.
        Dictionary<string, string> reviewed = null;
        if (item["reviewed"] is JsonObject files)
        {
            reviewed = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (fileName, hash) in files)
            {
                var value = Text(hash);
                // A single unknown file name or wrong-length value drops the whole listing, not
                // just that entry.
                if (!GardarexReviewedFiles.All.Contains(fileName) || value is not { Length: 64 })
                {
                    problem += "it names a reviewed file this app does not know; left out";
                    return null;
                }
                reviewed[fileName] = value;
            }
        }
        // On success problem is cleared, so only rejected listings report a line.
        problem = null;
        return new GardarexPartnerListing(id, name, domains, grants, until, new GardarexPartnerZip(file, size.Value, sha), reviewed) { Signer = signer };
    }
}
