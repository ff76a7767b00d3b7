/*
 * Decides whether a partner's downloaded pack may be taken, and reads its manifest into a
 * GardarexPartnerPack. Unpack compares the raw zip bytes with the listing's size and sha256. ReadZip
 * then opens the archive and refuses any unexpected, duplicate or oversized entry, and ReadPack
 * and ParsePack turn partner.json into the pack. Last, each listed file is matched by size and
 * digest, and any unlisted file is refused. ParsePack checks the listing's grants and domains for
 * every optional part, while Https, Link and DomainAllowed decide which links survive. Every
 * refusal returns null with a reason in the error out parameter.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Handler.Data;

namespace ServiceLib;

// A partner feed holds:
//
//   <feed>/partner-index.json   — the signed list of partners
//   <feed>/partner-<id>.zip     — one partner's pack
//
// A pack is accepted only when the zip has the size and sha256 its listing names, every entry is
// partner.json, a reviewed file or a picture, and every file partner.json lists matches its size
// and sha256. Links in a pack must be https, unless plain http to loopback is allowed for debugging.
public static partial class GardarexPartnerTrust
{
    // File names in the feed and in a pack, and the limits a pack is read under.
    public const string IndexFile = "partner-index.json";
    public const string LegacyIndexFile = "partners.json";
    public const string PackFile = "partner.json";

    /// <summary>
    /// Per-piece limits: partner.json and reviewed files may be at most MaxPackBytes, each picture
    /// at most MaxAssetBytes, and no more than MaxAssets pictures may be listed.
    /// </summary>
    public const int MaxIndexBytes = 256 * 1024;
    public const int MaxPackBytes = 64 * 1024;
    public const int MaxAssetBytes = 1024 * 1024;
    public const int MaxAssets = 8;
    /// <summary>
    /// Bounds both the downloaded archive's own length in Unpack and the summed length of
    /// everything it unpacks to in ReadZip.
    /// </summary>
    public const int MaxZipBytes = 8716288;
    private const int MaxName = 40;

    /// <summary>How far after the index's publication a hub listing's `until` may lie.</summary>
    public static readonly TimeSpan HubTerm = TimeSpan.FromDays(60);

    /// <summary>The feed's file name for <paramref name="id" />.</summary>
    public static string ZipName(string id) => "partner-" + id + ".zip";

    /// <summary>
    /// Cuts a hub listing's `until` to <see cref="HubTerm" /> after the day the index was published.
    /// An index without a publication date leaves every listing out.
    /// </summary>
    private static List<GardarexPartnerListing> HubTerms(
        List<GardarexPartnerListing> partners,
        DateTimeOffset published,
        List<string> problems)
    {
        // DateTimeOffset.MinValue stands for a missing publication date, so each listing gets its
        // own problem line and the result is empty rather than unbounded.
        if (published == DateTimeOffset.MinValue)
        {
            problems.AddRange(partners.Select(p =>
                p.Id + ": the hub's index does not say when it was published; left out"));
            return [];
        }

        // The term is the UTC calendar day 60 days after publication. A listing whose Until is
        // later is cut to that day, while one that ends earlier keeps its own Until.
        var term = DateOnly.FromDateTime(published.UtcDateTime.Add(HubTerm));
        return partners.Select(p => p.Until > term
            ? p with { Until = term }
            : p).ToList();
    }

    // ── Reading the index ───────────────────────────────────────────────────────────────────────

    /// <summary>Reads a signed partner index.</summary>
    public static GardarexPartnerIndex ReadIndex(
        byte[] json,
        string signature,
        IEnumerable<string> rootKeys,
        out string error)
    {
        // Forwards to the fuller overload with an empty collection as its fourth argument.
        return ReadIndex(json, signature, rootKeys, [], out error);
    }

    /// <summary>Reads a partner pack from its zip, comparing every piece with the listing and partner.json.</summary>
    /// <remarks>
    /// The zip's size and sha256 come from the listing; the size and sha256 of every file in it come
    /// from partner.json. Only `partner.json`, reviewed files and picture names are taken.
    /// </remarks>
    public static GardarexPartnerPack Unpack(
        byte[] zip,
        GardarexPartnerListing listing,
        out Dictionary<string, byte[]> files,
        out string error)
    {
        // Starts empty so a caller sees no files on any refusal; the read entries are handed out
        // only at the very end.
        files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // The size and digest are checked before the archive is opened, so bytes that differ from
        // the listing never reach the zip reader. The digest is compared as lowercase hex with
        // ordinal equality, so the listing's Sha256 must be lowercase to match.
        if (zip == null
            || zip.Length != listing.Zip.Size
            || zip.Length > MaxZipBytes
            || Convert.ToHexStringLower(SHA256.HashData(zip)) != listing.Zip.Sha256)
        {
            error = listing.Zip.File + " is not the one the partner index names.";
            return null;
        }

        // ReadZip has already refused unknown names, duplicates and oversized entries, so every
        // entry here is partner.json, a reviewed file or a picture name.
        if (!ReadZip(zip, out var entries, out error)) return null;
        if (!entries.TryGetValue(PackFile, out var json))
        {
            error = listing.Zip.File + " has no partner.json.";
            return null;
        }

        // ReadPack sets its own error on refusal, which is passed through unchanged.
        var pack = ReadPack(json, listing, out error);
        if (pack == null) return null;

        // Every file partner.json names must be in the archive with the size and sha256 it names.
        foreach (var asset in pack.Assets)
        {
            // A listed file that is missing from the archive fails the same way as one whose bytes
            // differ.
            if (!entries.TryGetValue(asset.Name, out var content) || !AssetMatches(asset, content))
            {
                error = "The file " + asset.Name + " does not match partner.json.";
                return null;
            }
        }

        // A file partner.json does not list makes the pack a changed one.
        var extra = entries.Keys.FirstOrDefault(name =>
            name != PackFile && pack.Asset(name) == null);
        // Together with the loop above, this makes the archive's entry set exactly partner.json
        // plus the files partner.json lists.
        if (extra != null)
        {
            error = listing.Zip.File + " has " + extra + ", which partner.json does not list.";
            return null;
        }

        files = entries;
        error = string.Empty;
        return pack;
    }

    /// <summary>Reads zip entries into a dictionary, enforcing names, size and duplicate policy.</summary>
    /// <remarks>
    /// A name is accepted only if it is partner.json, a reviewed file or a picture name. An entry with
    /// any other name is not dropped: the whole pack is refused.
    /// </remarks>
    private static bool ReadZip(
        byte[] zip,
        out Dictionary<string, byte[]> entries,
        out string error)
    {
        // Ordinal keys keep lookups exact; case-insensitive clashes are caught separately below.
        entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        try
        {
            using var stream = new MemoryStream(zip, writable: false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

            // The entry count is bounded before any entry is read: one partner.json, up to
            // MaxAssets pictures and each reviewed file once.
            if (archive.Entries.Count
                > 1 + MaxAssets + GardarexReviewedFiles.All.Count)
            {
                error = "The pack has more files than a pack may.";
                return false;
            }

            long total = 0;
            foreach (var entry in archive.Entries)
            {
                var name = entry.FullName;
                // SafeFileName allows no slash or second dot, so an entry inside a folder or with
                // a path is refused here rather than flattened.
                if (!SafeFileName(name)
                    || (name != PackFile
                        && !GardarexReviewedFiles.All.Contains(name)
                        && !IsPictureName(name)))
                {
                    error = "The pack has an entry Gardarex does not take: \"" + Clip(name) + "\".";
                    return false;
                }

                // Archives can name one path twice in ways NTFS will not hold apart.
                if (entries.Keys.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
                {
                    error = "The pack has " + name + " twice.";
                    return false;
                }

                // Reviewed files share partner.json's smaller cap, and only pictures get the
                // larger one.
                var cap = name == PackFile ? MaxPackBytes
                    : GardarexReviewedFiles.All.Contains(name) ? MaxPackBytes
                    : MaxAssetBytes;
                using var in_ = entry.Open();
                // Reading one byte past the cap shows an entry is too large without inflating all
                // of it. For a 64 KB cap, at most 65537 bytes are read, and a length of 65537
                // means refusal.
                var bytes = ReadAtMost(in_, cap + 1);
                if (bytes.Length > cap)
                {
                    error = $"{name} in the pack is larger than {cap / 1024} KB.";
                    return false;
                }

                // The running total guards against many entries that are each within their cap but
                // together exceed MaxZipBytes.
                total += bytes.Length;
                if (total > MaxZipBytes)
                {
                    error = "The pack unpacks to more than a pack may hold.";
                    return false;
                }

                entries[name] = bytes;
            }

            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException
            or NotSupportedException or ArgumentException)
        {
            // Corrupt or unsupported archives surface as one of these exception types, and each is
            // turned into a refusal rather than a crash.
            error = "The pack is not a zip Gardarex can read: " + ex.Message;
            return false;
        }
    }

    /// <summary>Reads up to <paramref name="max" /> bytes in 16 KB chunks until the limit or end of stream.</summary>
    private static byte[] ReadAtMost(Stream stream, int max)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int n;
        // Each read asks for no more than what remains below max, so the result never exceeds max.
        // A stream that ends early simply yields fewer bytes.
        while (buffer.Length < max
               && (n = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, max - buffer.Length))) > 0)
        {
            buffer.Write(chunk, 0, n);
        }

        return buffer.ToArray();
    }

    // ── Reading the pack ────────────────────────────────────────────────────────────────────────

    /// <summary>Reads partner.json for a listing, or the reason it was refused.</summary>
    public static GardarexPartnerPack ReadPack(byte[] json, GardarexPartnerListing listing, out string error)
    {
        // An empty file is refused here as well as one over MaxPackBytes, before any parsing.
        if (json == null || json.Length is 0 or > MaxPackBytes)
        {
            error = "partner.json is missing or larger than 64 KB.";
            return null;
        }

        // ParsePack always leaves some message in error, so it is cleared only when a pack came
        // back.
        var pack = ParsePack(json, listing, out error);
        if (pack != null) error = string.Empty;
        return pack;
    }

    /// <summary>
    /// Whether a link's host is one of the listing's domains. A `*.` entry covers every host below
    /// that domain, but not the domain itself.
    /// </summary>
    public static bool DomainAllowed(GardarexPartnerListing listing, string url)
    {
        // The host is compared in its IDN (punycode) form, lowercased and without a trailing dot.
        // Because comparison is ordinal, a domain entry with capital letters never matches.
        var host = Utils.TryUri(url ?? string.Empty)?.IdnHost.TrimEnd('.').ToLowerInvariant();
        if (host.IsNullOrEmpty()) return false;

        foreach (var domain in listing.Domains)
        {
            // With *.example.com, shop.example.com and a.b.example.com match through the
            // dot-prefixed suffix, but example.com itself does not.
            if (domain.StartsWith("*.", StringComparison.Ordinal))
            {
                var suffix = domain[2..];
                if (!host.EndsWith("." + suffix, StringComparison.Ordinal)) continue;
                return true;
            }

            if (host == domain) return true;
        }

        return false;
    }

    // ── Package-level checks ────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Whether two domain lists share a host: two equal entries, or a `*.` entry covering an entry
    /// of the other list.
    /// </summary>
    public static bool DomainsOverlap(IEnumerable<string> a, IEnumerable<string> b)
    {
        // The second list is copied once so it can be walked for every entry of the first.
        var second = b.ToList();
        // For example, *.a.com overlaps b.a.com and *.b.a.com, because Covers strips the other
        // side's *. first. It does not overlap a.com.
        return a.Any(x => second.Any(y => x == y || Covers(x, y) || Covers(y, x)));
    }

    /// <summary>A domain entry without its leading `*.`.</summary>
    internal static string Bare(string d) =>
        d.StartsWith("*.", StringComparison.Ordinal) ? d[2..] : d;

    /// <summary>Whether a `*.` entry covers the other entry, which lies below its domain.</summary>
    internal static bool Covers(string wildcard, string other) =>
        wildcard.StartsWith("*.", StringComparison.Ordinal)
        && Bare(other).EndsWith("." + wildcard[2..], StringComparison.Ordinal);

    /// <summary>Whether extracted bytes are exactly the size and digest the index promised.</summary>
    public static bool AssetMatches(GardarexPartnerAsset asset, byte[] content) =>
        content.Length == asset.Size
        && Convert.ToHexStringLower(SHA256.HashData(content)) == asset.Sha256;

    // ── Shape checks ────────────────────────────────────────────────────────────────────────────

    public static bool ValidId(string id) => id != null && PartnerId.IsMatch(id);
    /// <summary>
    /// Gives back the trimmed name, or null when Name refuses it.
    /// </summary>
    public static string ValidName(string name) => Name(name);
    /// <summary>
    /// The null check comes first because IsDomain calls string members directly.
    /// </summary>
    public static bool ValidDomain(string domain) => domain != null && IsDomain(domain);
    /// <summary>
    /// The pattern allows a stem of 1 to 48 letters, digits, hyphens or underscores starting with a
    /// letter or digit, then exactly one extension of 1 to 8 letters or digits. The stem is then
    /// compared case-insensitively with the reserved device names, so CON.png is refused.
    /// </summary>
    public static bool SafeFileName(string name) =>
        name != null
        && FileName.IsMatch(name)
        && !ReservedNames.Contains(System.IO.Path.GetFileNameWithoutExtension(name));

    /// <summary>
    /// The decision rests only on the extension, lowercased, so PHOTO.JPG counts as a picture name.
    /// </summary>
    public static bool IsPictureName(string name) =>
        AssetExtensions.Contains(System.IO.Path.GetExtension(name).ToLowerInvariant());

    // ── Pack manifest ───────────────────────────────────────────────────────────────────────────

    private static readonly string[] AssetExtensions = [".png", ".webp", ".jpg", ".jpeg"];

    /// <summary>
    /// Two to 32 characters of lowercase letters, digits or hyphens, starting with a letter or
    /// digit.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PartnerId =
        new("^[a-z0-9][a-z0-9-]{1,31}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts either case of hex digit; ParsePack stores the colour uppercased.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Colour =
        new("^#[0-9A-Fa-f]{6}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex FileName =
        new("^[A-Za-z0-9][A-Za-z0-9_-]{0,47}(\\.[A-Za-z0-9]{1,8})$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly HashSet<string> ReservedNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "con", "prn", "aux", "nul",
            "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
            "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
        };

    /// <summary>
    /// Accepts a plain host or one *. prefix.
    /// </summary>
    private static bool IsDomain(string domain)
    {
        // Loopback names are accepted only outside a release build.
        if (!GardarexInfo.IsRelease) switch (domain)
        {
            case "127.0.0.1":
            case "localhost":
                return true;
        }

        // After the prefix is stripped, the rest must contain a dot and pass Uri.CheckHostName as
        // a DNS name. So com alone, an IP address and a second * are refused.
        var core = domain.StartsWith("*.", StringComparison.Ordinal) ? domain[2..] : domain;
        return core.Contains('.')
               && Uri.CheckHostName(core) == UriHostNameType.Dns
               && !core.Contains('*');
    }

    /// <summary>
    /// Returns null on any refusal. Specific checks replace the preset message, while a structural
    /// failure or a thrown parse error leaves partner.json is malformed.
    /// </summary>
    private static GardarexPartnerPack ParsePack(byte[] json, GardarexPartnerListing listing, out string error)
    {
        error = "partner.json is malformed.";
        try
        {
            // A schema that is present but not an int makes GetValue throw, which the catch below
            // turns into the malformed refusal.
            if (JsonNode.Parse(json) is not JsonObject root || root["schema"]?.GetValue<int>() != 1) return null;
            var id = Text(root["id"]);
            // Text yields null for a missing or non-string id, which never equals a listing's Id.
            if (id != listing.Id)
            {
                error = "partner.json belongs to another partner than its listing.";
                return null;
            }

            var name = Name(Text(root["name"]));
            if (name == null)
            {
                error = "partner.json: name is missing, longer than 40 characters or passes for Gardarex.";
                return null;
            }

            var assets = new List<GardarexPartnerAsset>();

            // A picture the pack lists; a reviewed file is never one.
            string Asset(string file) =>
                file == null || GardarexReviewedFiles.All.Contains(file) || !assets.Any(a => a.Name == file)
                    ? null
                    : file;

            // A missing or non-array assets field leaves the list empty rather than refusing the
            // pack.
            if (root["assets"] is JsonArray array)
            {
                foreach (var node in array)
                {
                    var file = Text(node?["name"]);
                    // A missing or non-integer size becomes -1, which the size check below
                    // refuses.
                    var size = node?["size"] is JsonValue value && value.TryGetValue(out long n) ? n : -1L;
                    // The digest is lowercased so AssetMatches, which hashes to lowercase hex,
                    // compares like with like.
                    var sha = Text(node?["sha256"])?.ToLowerInvariant();
                    var reviewed = GardarexReviewedFiles.All.Contains(file ?? string.Empty);
                    // A reviewed file may carry any extension but is held to the smaller cap. A
                    // name already listed in any letter case is refused, which mirrors ReadZip's
                    // duplicate rule.
                    if (!SafeFileName(file)
                        || (!reviewed && !IsPictureName(file))
                        || size <= 0
                        || size > (reviewed ? MaxPackBytes : MaxAssetBytes)
                        || sha == null
                        || sha.Length != 64
                        || !sha.All(Uri.IsHexDigit)
                        || assets.Any(a => string.Equals(a.Name, file, StringComparison.OrdinalIgnoreCase)))
                    {
                        error = "partner.json: the asset \"" + Clip(file ?? "") + "\" is not a picture or reviewed file with its size and sha256.";
                        return null;
                    }

                    assets.Add(new GardarexPartnerAsset(file, size, sha));
                }
            }

            // Reviewed files are left out of this count, so only pictures are held to MaxAssets.
            if (assets.Count(a => !GardarexReviewedFiles.All.Contains(a.Name)) > MaxAssets)
            {
                error = $"partner.json lists more than {MaxAssets} pictures.";
                return null;
            }

            var brand = root["brand"] as JsonObject;
            var accent = Text(brand?["accent"]);
            if (accent != null && !Colour.IsMatch(accent))
            {
                error = "partner.json: brand.accent is not a #RRGGBB colour.";
                return null;
            }

            var notes = new List<string>();
            // Nothing in edition is used; each field only adds a note, and a missing edition
            // object adds none.
            foreach (var (field, _) in (root["edition"] as JsonObject) ?? [])
            {
                notes.Add(RetiredEdition.Contains(field)
                    ? "edition." + Clip(field) + " is no longer used: Gardarex has one look "
                      + "(Accent, and Scene with a background); ignored"
                    : "edition." + Clip(field) + " is not a field Gardarex knows; ignored");
            }

            // The theme reader may refer to a picture only when Asset accepts it, which means it
            // is listed and is not a reviewed file.
            var theme = listing.Allows("edition")
                ? GardarexThemeReader.Parse(root["theme"], accent, file => Asset(file) != null)
                : null;
            var links = root["links"] as JsonObject;
            var api = Https(Text(root["api"]));
            // An api address survives only when it is https, the listing grants account and its
            // host lies in the listing's domains.
            if (api != null && (!listing.Allows("account") || !DomainAllowed(listing, api)))
            {
                api = null; // no account grant, or outside the listing's domains
            }

            // Without the actions grant, servers and actions are empty whatever the manifest
            // holds. ParseActions is told whether an api address survived.
            var servers = listing.Allows("actions")
                ? GardarexPartnerCatalog.ParseServers(root["servers"], false)
                : [];
            var actions = listing.Allows("actions")
                ? GardarexPartnerCatalog.ParseActions(root["actions"], listing, api != null)
                : [];
            // Lock and login must each be a JSON true. Lock also needs the lock grant, and login
            // needs a surviving api address.
            var lockLanding = listing.Allows("lock")
                              && root["lock"] is JsonValue lockValue
                              && lockValue.TryGetValue(out bool wantsLock)
                              && wantsLock;
            var login = api != null
                        && root["login"] is JsonValue loginValue
                        && loginValue.TryGetValue(out bool wantsLogin)
                        && wantsLogin;

            // Logo and mark references pass through Asset, so a name that was not listed among the
            // assets, or that names a reviewed file, becomes null rather than refusing the pack.
            return new GardarexPartnerPack(
                id,
                name,
                accent?.ToUpperInvariant(),
                Asset(Text(brand?["logo"])),
                Asset(Text(brand?["logoOnLight"])),
                Link(Text(links?["cabinet"]), listing),
                Link(Text(links?["support"]), listing),
                api,
                assets,
                Asset(Text(brand?["mark"])),
                servers,
                actions,
                lockLanding,
                theme,
                login)
            {
                Notes = notes
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private static string Name(string text)
    {
        text = text?.Trim();
        // The name is trimmed and must be 1 to 40 characters with no control characters. After
        // spaces are removed it must not contain gardarex in any case, so V2 PN is refused.
        return text == null || text.Length is 0 or > MaxName
               || text.Any(char.IsControl)
               || text.Replace(" ", string.Empty)
                   .Contains("gardarex", StringComparison.OrdinalIgnoreCase)
            ? null
            : text;
    }

    /// <summary>
    /// Only JSON string values give text; numbers, booleans, objects and nulls give null.
    /// </summary>
    private static string Text(JsonNode node) =>
        node is JsonValue v && v.TryGetValue(out string text) ? text : null;

    /// <summary>String elements of a JSON array node (empty for non-array nodes).</summary>
    private static IEnumerable<string> Strings(JsonNode node) =>
        node is JsonArray array ? array.Select(Text).Where(s => s.IsNotEmpty()).Select(s => s) : [];

    /// <summary>
    /// Keeps messages short: anything over 40 characters is cut to 40 plus an ellipsis.
    /// </summary>
    private static string Clip(string text) =>
        text.Length > MaxName ? text[..MaxName] + "…" : text;

    /// <summary>A pack's link, only in https.</summary>
    /// <remarks>
    /// Plain http is taken only to a loopback address, and only when <see cref="DebugAllowed" />.
    /// A link with user information is dropped.
    /// </remarks>
    private static string Https(string url)
    {
        var uri = Utils.TryUri(url?.Trim() ?? string.Empty);
        // A missing or unparsable address, any scheme other than https (apart from debug loopback
        // http) and an address with user information are all refused.
        if (uri == null || (uri.Scheme != Uri.UriSchemeHttps && !DevLoopback(uri)) || uri.UserInfo.Length != 0)
        {
            // Plain http, or a user name in the address.
            return null;
        }

        // The address is returned in its parsed and normalised form, not as the manifest wrote it.
        return uri.ToString();
    }

    /// <summary>Plain http to a loopback address, allowed only when <see cref="DebugAllowed" />.</summary>
    public static bool DevLoopback(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback && DebugAllowed;

    /// <summary>
    /// True on a build that is not a release, or when developer mode is on in the settings.
    /// </summary>
    public static bool DebugAllowed => !GardarexInfo.IsRelease || DeveloperMode();

    private static bool DeveloperMode()
    {
        try
        {
            // Missing configuration reads as false.
            return ConfigTextHandler.Config?.UiItem?.GardarexDevMode ?? false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException)
        {
            // A failure while reading settings counts as developer mode being off.
            return false;
        }
    }

    /// <summary>
    /// Edition fields that are no longer used, named so a pack that still has one gets a note
    /// saying so.
    /// </summary>
    private static readonly string[] RetiredEdition = ["variants", "default", "art"];

    /// <summary>
    /// A pack's link in https; on a hub listing only where <see cref="GardarexPartnerLinks" /> allows it
    /// for the listing's domains.
    /// </summary>
    private static string Link(string url, GardarexPartnerListing listing)
    {
        // Links from a listing that is not signed by the hub go through Https alone.
        if (listing.Signer != GardarexPartnerSigner.Hub)
        {
            return Https(url);
        }
        // On a hub listing the link must first pass GardarexPartnerLinks for the listing's domains,
        // and only then the https rules.
        if (!GardarexPartnerLinks.Allowed(url, listing.Domains))
        {
            return null;
        }
        return Https(url);
    }
}
