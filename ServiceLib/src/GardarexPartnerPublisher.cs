/*
 * Checks each partner folder with a hand-written listing, builds a zip pack from its files and
 * publishes signed indexes of the packs. Publish runs Build over every such folder in ordinal name
 * order. A folder that fails becomes a problem line and does not stop the others, and any domain
 * claimed by two partners is also reported. Build first reads and validates the listing, then the
 * pack, and then unpacks the freshly built zip against its own listing, so the client's checks run
 * here too. WriteOut takes the resulting publication, removes earlier published files from the
 * output folder, and writes both indexes, their signatures from the root key, and every zip.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib;

public static class GardarexPartnerPublisher
{
    public const string ListingFile = "listing.json";

    //maximum contact length in characters
    public const int MaxContact = 200;

    /// <summary>
    /// Every zip entry gets this one timestamp, so rebuilding the same files yields the same bytes
    /// and therefore the same size and SHA-256 in the index.
    /// </summary>
    private static readonly DateTimeOffset ZipTime = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);

    //The listing is written by hand in the partner's folder.
    //
    //local: let the folder list 127.0.0.1 and localhost as subscription hosts, for testing
    //a partner end to end.
    public static GardarexPartnerSource? ReadListing(string folder, out string error, bool local = false)
    {
        var file = Path.Combine(folder, ListingFile);
        try
        {
            // The size is checked before anything is read, with a limit of 16 × 1024 = 16384
            // bytes; a missing file and an oversized one get the same message.
            if (!File.Exists(file) || new FileInfo(file).Length > 16 * 1024)
            {
                error = ListingFile + " is missing or larger than 16 KB.";
                return null;
            }
            if (JsonNode.Parse(File.ReadAllBytes(file)) is not JsonObject json)
            {
                error = ListingFile + " is not a JSON object.";
                return null;
            }

            // S yields a trimmed value only when the key holds a JSON string; a number, array,
            // null or absent key gives null, so required fields fall back to "" below and fail
            // their checks.
            string? S(string key) => json[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : null;
            // Strings keeps only non-blank string items, trimmed: ["a", 3, " ", "b "] gives ["a",
            // "b"]; a missing key or a non-array gives an empty list.
            List<string> Strings(string key) => json[key] is not JsonArray a
                ? []
                : [.. a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "").Where(t => t.Length > 0)];

            var id = S("id") ?? "";
            var name = S("name") ?? "";
            // Normalising happens before Distinct, so "Example.com." and "example.com" end up as
            // one entry.
            var domains = Strings("domains").Select(d => d.TrimEnd('.').ToLowerInvariant()).Distinct().ToList();
            var grants = Strings("grants").Distinct().ToList();
            var contact = S("contact");

            // The id is compared with the folder's last path segment; the trailing separator is
            // trimmed first so that "partners/acme/" still yields "acme".
            if (!GardarexPartnerTrust.ValidId(id) || id != Path.GetFileName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)))
            {
                error = "listing.json: id must be the folder's name, 2 to 32 lowercase letters, digits and dashes.";
                return null;
            }
            // The name passes only when ValidName hands it back unchanged.
            if (GardarexPartnerTrust.ValidName(name) != name)
            {
                error = "listing.json: name needs 1 to 40 characters, no control characters, no \"Gardarex\".";
                return null;
            }
            if (domains.Count == 0)
            {
                error = "listing.json: domains needs at least one subscription domain.";
                return null;
            }
            //no caller wants a domain that cannot be a subscription host, so say so here
            if (domains.FirstOrDefault(d => (!local && d is "127.0.0.1" or "localhost") || !GardarexPartnerTrust.ValidDomain(d)) is { } badDomain)
            {
                error = ListingFile + $": \"{badDomain}\" is not a domain (example.com or *.example.com).";
                return null;
            }
            if (grants.FirstOrDefault(g => !GardarexPartnerGrants.All.Contains(g)) is { } bad)
            {
                error = ListingFile + $": \"{bad}\" is not a grant; known: {string.Join(", ", GardarexPartnerGrants.All)}.";
                return null;
            }
            // A missing until makes S return null, and the parse then fails; the exact format also
            // rejects a month or day written without its leading zero.
            if (!DateOnly.TryParseExact(S("until"), "yyyy-MM-dd", out var until))
            {
                error = ListingFile + ": until is not a yyyy-MM-dd date.";
                return null;
            }
            // Contact is optional; its length is counted in UTF-16 characters, and any control
            // character, a newline included, rejects it.
            if (contact != null && (contact.Length > MaxContact || contact.Any(char.IsControl)))
            {
                error = $"{ListingFile}: contact takes up to {MaxContact} characters on one line.";
                return null;
            }

            error = string.Empty;
            return new GardarexPartnerSource(id, name, domains, grants, until, contact);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only JSON, I/O and access errors become an error message here; any other exception
            // reaches the caller.
            error = ListingFile + ": " + e.Message;
            return null;
        }
    }

    /// <summary>
    /// The today date is used to reject listings that have run out, and published stamps both
    /// indexes.
    /// </summary>
    public static GardarexPublication Publish(string partnersDir, DateOnly today, DateTimeOffset published,
        bool local = false)
    {
        var partners = new List<GardarexPublishedPartner>();
        var problems = new List<string>();
        // Only subfolders that hold a listing.json are tried; the ordinal order keeps the problem
        // list the same from run to run.
        foreach (var folder in Directory.EnumerateDirectories(partnersDir)
                     .Where(d => File.Exists(Path.Combine(d, ListingFile))).Order(StringComparer.Ordinal))
        {
            var built = Build(folder, today, out var problem, local);
            if (built != null)
                partners.Add(built);
            else
                problems.Add(Path.GetFileName(folder) + ": " + problem);
        }
        //one subscription has only one set of servers: two partners listing the same host cannot both serve it
        foreach (var clash in partners.SelectMany(p => p.Listing.Domains.Select(d => (Domain: d, p.Listing.Id)))
                     .GroupBy(x => x.Domain).Where(g => g.Count() > 1))
        {
            // Clashing partners stay in the list and are still published; the clash is only
            // reported, for example "example.com is listed by acme and beta". Domains are compared
            // as exact normalised strings, so "*.example.com" and "example.com" do not clash here.
            problems.Add(clash.Key + " is listed by " + string.Join(" and ", clash.Select(x => x.Id)) + ": a subscription would belong to both.");
        }
        // The fourth value is an index with no partners and the same published time; WriteOut
        // writes it as partners.json.
        return new GardarexPublication(
            IndexBytes(partners.Select(p => p.Listing), published),
            partners, problems,
            IndexBytes([], published));
    }

    /// <summary>
    /// The return value lists the names written, in order. Only files that IsPublishedName accepts
    /// are deleted, and that happens before anything is written, so a failure partway through
    /// leaves the folder partly written.
    /// </summary>
    public static IReadOnlyList<string> WriteOut(string outDir, GardarexPublication publication, ECDsa root)
    {
        Directory.CreateDirectory(outDir);
        //out/ holds past releases' zips; a partner that left must leave with them
        foreach (var stale in Directory.EnumerateFiles(outDir).Where(f => IsPublishedName(Path.GetFileName(f))))
            File.Delete(stale);
        var written = new List<string>();
        void Put(string name, byte[] content)
        {
            File.WriteAllBytes(Path.Combine(outDir, name), content);
            written.Add(name);
        }
        Put("partner-index.json", publication.Index);
        // The signature covers the exact index bytes and is stored as its text plus a newline in
        // UTF-8, so the index must be written byte for byte as it was signed.
        Put("partner-index.json.sig", Encoding.UTF8.GetBytes(GardarexPartnerSigning.Sign(root, publication.Index) + "\n"));
        Put("partners.json", publication.LegacyIndex);
        Put("partners.json.sig", Encoding.UTF8.GetBytes(GardarexPartnerSigning.Sign(root, publication.LegacyIndex) + "\n"));
        foreach (var partner in publication.Partners)
            Put(partner.Listing.Zip.File, partner.Zip);
        return written;
    }

    /// <summary>
    /// "partner-acme.zip" matches when "acme" passes ValidId; any other file in the output folder
    /// is not treated as published.
    /// </summary>
    public static bool IsPublishedName(string name) => name is
        "partner-index.json" or "partner-index.json.sig" or "partners.json" or "partners.json.sig"
        || (name.StartsWith("partner-", StringComparison.Ordinal) && name.EndsWith(".zip", StringComparison.Ordinal)
            && GardarexPartnerTrust.ValidId(name["partner-".Length..^".zip".Length]));

    /// <summary>
    /// Checks run in a fixed order, and the first failure returns null with its error; warnings
    /// that do not stop the pack are gathered in notes and returned with the partner.
    /// </summary>
    public static GardarexPublishedPartner? Build(string folder, DateOnly today, out string error,
        bool local = false)
    {
        var read = ReadListing(folder, out error, local);
        if (read is null)
            return null;
        // Until must be strictly later than today; a listing that ends today is already rejected.
        if (read.Until <= today)
        {
            error = $"{ListingFile}: until {read.Until:yyyy-MM-dd} is not after today.";
            return null;
        }

        var pack = GardarexPackWriter.Read(folder, out error);
        if (pack is null)
            return null;
        //something in the folder that is not part of the pack would be silently left out of the zip
        if (Directory.EnumerateFiles(folder).Select(Path.GetFileName)
            .OfType<string>().FirstOrDefault(n =>
                n != ListingFile && n != "partner.json" && (!GardarexPartnerTrust.SafeFileName(n)
                    || !GardarexPackWriter.IsPicture(n) && !GardarexReviewedFiles.All.Contains(n))) is { } stray)
        {
            // Only top-level files are looked at; apart from the two JSON files, each one must
            // have a safe name and be either a picture or a known reviewed file.
            error = stray + " is not a picture (png, webp, jpg) or a reviewed file with a plain name; take it out of the folder.";
            return null;
        }
        //partner.json is part of the zip; it must say what is in the zip, not what the last pack was of
        var assets = GardarexPackWriter.Assets(folder).ToJsonString();
        // The check compares serialised JSON text, so the same assets in another order also fail
        // it; a pack without assets counts as an empty array.
        if ((pack["assets"] ?? new JsonArray()).ToJsonString() != assets)
        {
            error = "partner.json's assets are not the folder's files; run: dotnet run tools/partner.cs -- pack " + folder;
            return null;
        }

        // Grants are put in the order of GardarexPartnerGrants.All, so the same set always publishes
        // identically.
        var notes = new List<string>();
        //edition is always granted; grants the listing wrote out of order are published in the canonical one
        var grants = read.Grants.Append("edition").Distinct().OrderBy(g =>
            GardarexPartnerGrants.All.ToList().IndexOf(g)).ToList();
        //a reviewed file the folder carries and the listing does not grant on is laid down for nothing;
        //say so when the pack is made
        var reviewedFiles = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each known reviewed file falls into one case: absent and granted gives a note; present
        // and not granted gives a note and is skipped; present and granted must pass
        // ReviewProblem, and its hash is then recorded.
        foreach (var name in GardarexReviewedFiles.All)
        {
            var grant = GardarexReviewedFiles.GrantOf(name);
            var path = Path.Combine(folder, name);
            if (!File.Exists(path))
            {
                if (grants.Contains(grant))
                    notes.Add("the " + grant + " grant does nothing: there is no " + name);
                continue;
            }
            if (!grants.Contains(grant))
            {
                notes.Add(name + " is not used: " + ListingFile + " has no " + grant + " grant (add it once you have read the file: partner.cs review)");
                continue;
            }
            //the file alone must pass the same checks as when it runs; a file that fails them stops the pack
            var content = File.ReadAllBytes(path);
            // A single failing reviewed file stops the whole pack, not just that file.
            if (ReviewProblem(name, content) is { } problem)
            {
                error = name + " does not pass Gardarex's checks: " + problem;
                return null;
            }
            // These hashes are published in the index under "reviewed", keyed by file name.
            reviewedFiles[name] = GardarexReviewedFiles.Hash(content);
        }
        var contents = new List<(string, byte[])>
        {
            //partner.json goes into the zip exactly as it is on disk
            ("partner.json", File.ReadAllBytes(Path.Combine(folder, "partner.json")))
        };
        // Zip sorts entries by name, so the order in which files are added here has no effect on
        // the bytes.
        contents.AddRange(GardarexPackWriter.Files(folder)
            .Select(n => (n, File.ReadAllBytes(Path.Combine(folder, n)))));
        //assemble the index before parsing the pack, so the parser can check each
        //file against what the index will publish it under
        var zip = Zip(contents);
        // The listing records the zip's exact length and its lowercase hex SHA-256, under the file
        // name that ZipName derives from the id.
        var listing = new GardarexPartnerListing(read.Id, read.Name, read.Domains, grants, read.Until,
            new GardarexPartnerZip(GardarexPartnerTrust.ZipName(read.Id), zip.Length, Convert.ToHexStringLower(SHA256.HashData(zip))),
            reviewedFiles);
        // Unpacking the just-built zip with this listing applies the client's own checks, and
        // unpacked maps entry names to their contents for the steps below.
        var loaded = GardarexPartnerTrust.Unpack(zip, listing, out var unpacked, out error);
        if (loaded is null)
            return null;
        // Pictures that Fit drops become notes rather than errors.
        GardarexPartnerSlots.Fit(loaded, n => unpacked.GetValueOrDefault(n), out var dropped);
        notes.AddRange(dropped.Select(n => "picture not shown: " + n));
        notes.AddRange(loaded.Notes);
        notes.AddRange((loaded.Theme?.Notes ?? []).Select(n => "theme: " + n));
        //say, for each reviewed file, what the subscription will actually do with it here
        var features = GardarexPartnerFeatures.Read(listing, loaded, n => unpacked.GetValueOrDefault(n));
        // Every reviewed file whose state is not Ready is reported with its reason.
        notes.AddRange(features.Files.Where(f => f.State != GardarexReviewState.Ready)
            .Select(f => f.Name + " is not used: " + f.Problem));
        error = string.Empty;
        return new GardarexPublishedPartner(listing, zip, notes, read.Contact);
    }

    /// <summary>
    /// Keys are added in a fixed order (id, name, domains, grants, reviewed, until, pack), which
    /// keeps the output bytes stable.
    /// </summary>
    public static byte[] IndexBytes(IEnumerable<GardarexPartnerListing> listings, DateTimeOffset published)
    {
        var partners = new JsonArray();
        //ordered so that regenerating an unchanged index does not change its bytes
        foreach (var partner in listings.OrderBy(l => l.Id, StringComparer.Ordinal))
        {
            var entry = new JsonObject
            {
                ["id"] = partner.Id,
                ["name"] = partner.Name,
                ["domains"] = new JsonArray(partner.Domains.Select(d => (JsonNode)JsonValue.Create(d)).ToArray()),
                ["grants"] = new JsonArray(partner.Grants.Select(g => (JsonNode)JsonValue.Create(g)).ToArray()),
            };
            //present only when the partner ships files for this app to review
            if (partner.ReviewedFiles.Count > 0)
            {
                var reviewed = new JsonObject();
                // Reviewed entries follow the order of GardarexReviewedFiles.All rather than
                // dictionary order, for the same reason.
                foreach (var name in GardarexReviewedFiles.All.Where(partner.ReviewedFiles.ContainsKey))
                    reviewed[name] = partner.ReviewedFiles[name];
                entry["reviewed"] = reviewed;
            }
            entry["until"] = partner.Until.ToString("yyyy-MM-dd");
            entry["pack"] = new JsonObject
            {
                ["file"] = partner.Zip.File,
                ["size"] = partner.Zip.Size,
                ["sha256"] = partner.Zip.Sha256,
            };
            partners.Add((JsonNode)entry);
        }
        // The published time is converted to UTC and written to the second, so a +02:00 local time
        // is shifted back two hours before formatting.
        return GardarexPartnerSigning.Json(new JsonObject
        {
            ["schema"] = 1,
            ["published"] = published.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
            ["partners"] = partners,
        });
    }

    //A zip whose bytes are a pure function of its entries: name order and a fixed time.
    public static byte[] Zip(IEnumerable<(string Name, byte[] Content)> files)
    {
        using var buffer = new MemoryStream();
        // The stream is left open so the buffer can still be read once the archive is disposed,
        // and that disposal has to happen before ToArray, because the archive finishes writing
        // only when it is disposed.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            // Sorting is ordinal, so the result does not depend on culture or on the order of the
            // input.
            foreach (var (name, content) in files.OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = ZipTime;
                using var stream = entry.Open();
                stream.Write(content);
            }
        }
        return buffer.ToArray();
    }

    //The first thing wrong with a reviewed file's own content, the same checks the client applies
    //when the file runs; null when the file alone would do
    public static string? ReviewProblem(string name, byte[] content) => name switch
    {
        "routing.json" => GardarexRoutingPreset.Parse(content, out var p) == null ? p : null,
        "transport.json" => GardarexTransport.Parse(content, out var t) == null ? t : null,
        _ => GardarexCoreFragment.Parse(content, out var c) == null ? c : null,
    };
}
