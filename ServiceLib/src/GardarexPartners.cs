// The partners this copy of Gardarex knows: the signed feed from the partner sources, each
// listing's pack verified and unpacked into the config folder, and the subscription → partner map.
namespace ServiceLib;

/// <summary>
/// Loads the partner feed: <c>&lt;source&gt;/partner-index.json(.sig)</c> read with the root and hub
/// keys and merged, each listing still in term gets its <c>partner-&lt;id&gt;.zip</c>, unpacked and checked
/// (<see cref="GardarexPartnerTrust.Unpack"/>), its pictures fitted and its reviewed files read. The last
/// good feed and packs stay in <see cref="Folder"/>, so a start without network still knows its partners.
/// </summary>
public sealed class GardarexPartners
{
    private static readonly Lazy<GardarexPartners> _instance = new(() => new());
    public static GardarexPartners Instance => _instance.Value;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _loaded;

    public IReadOnlyList<string> Sources { get; set; } = GardarexInfo.PartnerSources;
    public IReadOnlyList<string> RootKeys { get; set; } = GardarexInfo.PartnerKeys;
    public IReadOnlyList<string> HubKeys { get; set; } = GardarexInfo.PartnerHubKeys;

    /// <summary>Where the verified feed and the unpacked packs are kept.</summary>
    public string Folder { get; set; } = Utils.GetConfigPath("partners");

    /// <summary>Today's date, for the listings' terms.</summary>
    public Func<DateOnly> Today { get; set; } = () => DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>How a feed file is fetched (direct, bounded).</summary>
    public Func<string, int, CancellationToken, Task<GardarexHttp.Result>> Fetch { get; set; }
        = (url, max, ct) => GardarexHttp.GetAsync(url, null, max, ct);

    public IReadOnlyList<GardarexPartner> All { get; private set; } = [];
    public GardarexPartnerIndex? Index { get; private set; }
    public IReadOnlyList<string> Problems { get; private set; } = [];

    public event Action? Changed;

    /// <summary>From the kept feed the first time, from the sources when nothing is kept; at once when loaded.</summary>
    public async Task LoadAsync()
    {
        if (_loaded)
        {
            return;
        }
        await _gate.WaitAsync();
        try
        {
            if (_loaded)
            {
                return;
            }
            var kept = Read(Path.Combine(Folder, GardarexPartnerTrust.IndexFile));
            if (kept.Count > 0)
            {
                await BuildAsync(kept, CancellationToken.None, offline: true);
            }
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
        if (All.Count == 0 && Sources.Count > 0)
        {
            await RefreshAsync();
        }
    }

    /// <summary>Fetches the feed from every source and rebuilds the partners; false when no source gave a valid index.</summary>
    public async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var feeds = new List<(string Source, byte[] Json, string Signature)>();
        foreach (var source in Sources)
        {
            var index = await Fetch($"{source}/{GardarexPartnerTrust.IndexFile}", GardarexPartnerTrust.MaxIndexBytes, cancellationToken);
            var sig = index.Ok ? await Fetch($"{source}/{GardarexPartnerTrust.IndexFile}.sig", 4096, cancellationToken) : index;
            if (index.Ok && sig.Ok)
            {
                feeds.Add((source, index.Body!, Encoding.UTF8.GetString(sig.Body!).Trim()));
            }
            else
            {
                Logging.SaveLog($"Gardarex partners: {source}: {index.Error ?? sig.Error}");
            }
        }
        await _gate.WaitAsync();
        try
        {
            if (!await BuildAsync(feeds, cancellationToken))
            {
                return false;
            }
            Directory.CreateDirectory(Folder);
            for (var i = 0; i < feeds.Count; i++)
            {
                var file = Path.Combine(Folder, i == 0 ? GardarexPartnerTrust.IndexFile : $"{GardarexPartnerTrust.IndexFile}.{i}");
                await File.WriteAllBytesAsync(file, feeds[i].Json, cancellationToken);
                await File.WriteAllTextAsync(file + ".sig", feeds[i].Signature + "\n" + feeds[i].Source, cancellationToken);
            }
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>The partner a subscription belongs to, by the domain of its URL.</summary>
    public GardarexPartner? ForSubscription(SubItem sub)
    {
        var listing = sub?.Url is { Length: > 0 } url ? Index?.ForUrl(url) : null;
        return listing == null ? null : All.FirstOrDefault(p => p.Id == listing.Id);
    }

    /// <summary>The kept feeds: the index, then index.1, index.2 … each with its signature and source.</summary>
    private static List<(string Source, byte[] Json, string Signature)> Read(string first)
    {
        var feeds = new List<(string, byte[], string)>();
        for (var i = 0; ; i++)
        {
            var file = i == 0 ? first : $"{first}.{i}";
            if (!File.Exists(file) || !File.Exists(file + ".sig"))
            {
                return feeds;
            }
            var sig = File.ReadAllLines(file + ".sig");
            feeds.Add((sig.Length > 1 ? sig[1] : string.Empty, File.ReadAllBytes(file), sig.FirstOrDefault() ?? string.Empty));
        }
    }

    /// <summary>Verifies and merges the indexes, then takes every pack in term (from the kept copy when it still matches), and brings the partners' routings in the store in line (<see cref="GardarexPartnerRoutes.SyncAsync"/>).</summary>
    private async Task<bool> BuildAsync(List<(string Source, byte[] Json, string Signature)> feeds, CancellationToken cancellationToken, bool offline = false)
    {
        GardarexPartnerIndex? root = null, hub = null;
        var problems = new List<string>();
        var sourceOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (source, json, signature) in feeds)
        {
            var index = GardarexPartnerTrust.ReadIndex(json, signature, RootKeys, HubKeys, out var error);
            if (index == null)
            {
                problems.Add($"{source}: {error}");
                continue;
            }
            foreach (var listing in index.Partners)
            {
                sourceOf.TryAdd(listing.Id, source);
            }
            if (index.Signer == GardarexPartnerSigner.Hub)
            {
                hub = hub == null ? index : GardarexPartnerIndex.Merge(index, hub);
            }
            else
            {
                root = root == null ? index : new GardarexPartnerIndex(root.Partners.Concat(index.Partners.Where(p => root.Get(p.Id) == null)).ToList(),
                    root.Problems.Concat(index.Problems).ToList()) { Published = root.Published > index.Published ? root.Published : index.Published };
            }
        }
        var merged = GardarexPartnerIndex.Merge(hub, root);
        if (merged == null)
        {
            Problems = problems;
            return false;
        }
        problems.AddRange(merged.Problems);

        var today = Today();
        var partners = new List<GardarexPartner>();
        foreach (var listing in merged.Partners)
        {
            // a listing past its term is not a partner any more
            if (listing.Until < today)
            {
                problems.Add($"{listing.Id}: its term ended on {listing.Until:yyyy-MM-dd}; left out");
                continue;
            }
            var folder = Path.Combine(Folder, listing.Id);
            var keptZip = Path.Combine(folder, listing.Zip.File);
            var zip = File.Exists(keptZip) ? await File.ReadAllBytesAsync(keptZip, cancellationToken) : null;
            if ((zip == null || zip.Length != listing.Zip.Size || GardarexReviewedFiles.Hash(zip) != listing.Zip.Sha256) && !offline)
            {
                var answer = await Fetch($"{sourceOf.GetValueOrDefault(listing.Id)}/{listing.Zip.File}", GardarexPartnerTrust.MaxZipBytes, cancellationToken);
                zip = answer.Ok ? answer.Body : null;
            }
            Dictionary<string, byte[]> files = [];
            var error = "its pack could not be fetched";
            var pack = zip == null ? null : GardarexPartnerTrust.Unpack(zip, listing, out files, out error);
            if (pack == null)
            {
                problems.Add($"{listing.Id}: {error}");
                continue;
            }
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(keptZip, zip!, cancellationToken);
            foreach (var (name, content) in files)
            {
                await File.WriteAllBytesAsync(Path.Combine(folder, name), content, cancellationToken);
            }
            pack = GardarexPartnerSlots.Fit(pack, name => files.GetValueOrDefault(name), out var notes);
            problems.AddRange(notes.Select(n => $"{listing.Id}: {n}"));
            partners.Add(new GardarexPartner(listing, pack, folder, GardarexPartnerFeatures.Read(listing, pack, name => files.GetValueOrDefault(name))));
        }
        Index = merged;
        All = partners;
        Problems = problems;
        await GardarexPartnerRoutes.SyncAsync(AppManager.Instance.Config, partners);
        return true;
    }
}
