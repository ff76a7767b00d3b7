using System.Security.Cryptography;

namespace ServiceLib.Aether;

/// <summary>
/// The Psiphon server entries the core dials from, and the countries Psiphon can leave from.
/// The bundled list is a signed package (<c>{"data", "signingPublicKeyDigest", "signature"}</c>,
/// RSA SHA-256 over the data); its entries are hex lines, each an address, port, secret,
/// certificate and a JSON object that names the server's <c>region</c>.
/// </summary>
public static class PsiphonServerList
{
    /// <summary>
    /// The entries file the core is pointed at, written into <paramref name="dir"/> from the
    /// bundled package once its signature holds; the file kept from before when the package is
    /// missing or not usable, and null when there is none.
    /// </summary>
    public static string? EntriesFile(string workDir, string dir, string publicKeyB64, Action<Exception> onProblem)
    {
        var entries = Path.Combine(dir, AetherPaths.PsiphonEntriesFileName);
        var source = Path.Combine(dir, AetherPaths.PsiphonEntriesSourceFileName);
        var candidates = new[] { Path.Combine(workDir, AetherPaths.PsiphonServersFileName), AetherPaths.BundledPsiphonServersFile };
        var package = candidates.FirstOrDefault(File.Exists);
        try
        {
            if (package is not null)
            {
                var stamp = $"{Path.GetFullPath(package)}|{new FileInfo(package).Length}|{File.GetLastWriteTimeUtc(package).Ticks}";
                // An unchanged package is not unpacked again.
                if (!File.Exists(entries) || !File.Exists(source) || File.ReadAllText(source) != stamp)
                {
                    var data = Verified(File.ReadAllText(package), publicKeyB64);
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(entries, data);
                    File.WriteAllText(source, stamp);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or CryptographicException)
        {
            onProblem(ex);
        }
        return File.Exists(entries) ? entries : null;
    }

    /// <summary>The package's data once its key digest and signature match the public key.</summary>
    private static string Verified(string package, string publicKeyB64)
    {
        var node = JsonNode.Parse(package) as JsonObject ?? throw new FormatException("not a JSON object");
        var data = node["data"]?.GetValue<string>() ?? throw new FormatException("no data");
        var key = Convert.FromBase64String(publicKeyB64);
        var digest = Convert.FromBase64String(node["signingPublicKeyDigest"]?.GetValue<string>() ?? string.Empty);
        if (!SHA256.HashData(key).AsSpan().SequenceEqual(digest))
        {
            throw new CryptographicException("the package is signed with another key");
        }
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(key, out _);
        var signature = Convert.FromBase64String(node["signature"]?.GetValue<string>() ?? string.Empty);
        if (!rsa.VerifyData(Encoding.UTF8.GetBytes(data), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("the package signature does not hold");
        }
        return data;
    }

    /// <summary>The distinct regions the entries of an entries file name, in file order.</summary>
    public static IEnumerable<string> Regions(string fileText)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in fileText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromHexString(line));
            }
            catch (FormatException)
            {
                continue;
            }
            var brace = text.IndexOf('{');
            var region = brace < 0 ? null : AetherUplink.StringOf((JsonUtils.ParseJson(text[brace..]) as JsonObject)?["region"]);
            if (region is { Length: 2 } && seen.Add(region.ToUpperInvariant()))
            {
                yield return region.ToUpperInvariant();
            }
        }
    }

    /// <summary>
    /// The countries a core output line lists (<c>available egress regions: AT, DE, …</c>), or null
    /// for any other line.
    /// </summary>
    public static IReadOnlyList<string>? RegionsOf(string logLine)
    {
        const string Marker = "available egress regions:";
        var at = logLine.IndexOf(Marker, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
        {
            return null;
        }
        var codes = logLine[(at + Marker.Length)..].Split([',', ' ', '[', ']', '"'], StringSplitOptions.RemoveEmptyEntries);
        return codes.All(code => code.Length == 2 && code.All(char.IsAsciiLetter))
            ? codes.Select(code => code.ToUpperInvariant()).Distinct().ToList()
            : null;
    }

    /// <summary>Keeps the regions in the settings; true when the kept list changed.</summary>
    public static bool Remember(AetherItem item, IReadOnlyList<string> regions)
    {
        var text = string.Join(",", regions.Select(region => region.ToUpperInvariant()).Distinct().Order(StringComparer.Ordinal));
        var kept = text.Length == 0 ? null : text;
        if (kept == item.PsiphonRegions)
        {
            return false;
        }
        item.PsiphonRegions = kept;
        return true;
    }

    public static IEnumerable<string> Remembered(AetherItem? item)
        => (item?.PsiphonRegions ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
