// A signed release manifest: release.json with its detached signature release.json.sig, checked
// against the update keys before anything in it is believed.
using System.Security.Cryptography;

namespace ServiceLib;

/// <summary>One package of a release: its file name, size and lower-case SHA-256.</summary>
public sealed record GardarexManifestFile(string Name, long Size, string Sha256);

/// <summary>
/// <c>{ "version": "1.2.0", "files": [ { "name", "size", "sha256" } ] }</c>, believed only when
/// its exact bytes carry a valid signature of one of the trusted keys.
/// </summary>
public sealed class GardarexManifest
{
    private readonly List<GardarexManifestFile> _files;

    private GardarexManifest(string version, List<GardarexManifestFile> files)
    {
        Version = version;
        _files = files;
    }

    public string Version { get; }

    public IReadOnlyList<GardarexManifestFile> Files => _files;

    /// <summary>The package of that name; null for a null name or one the release does not carry.</summary>
    public GardarexManifestFile? File(string? name)
        => name == null ? null : _files.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The manifest when the signature verifies and the content is well formed; else null and the reason.</summary>
    public static GardarexManifest? ReadVerified(byte[] json, string signature, IReadOnlyList<string> keys, out string reason)
    {
        if (keys.Count == 0)
        {
            reason = "no update key is configured";
            return null;
        }
        if (!VerifySignature(json, signature, keys))
        {
            reason = "the release manifest is not signed by a trusted key";
            return null;
        }
        try
        {
            var root = JsonNode.Parse(json) as JsonObject;
            var version = GardarexControlJson.String(root?["version"])?.Trim();
            if (version.IsNullOrEmpty() || !SemanticVersion.TryParse(version!, out _))
            {
                reason = "the release manifest names no valid version";
                return null;
            }
            var files = new List<GardarexManifestFile>();
            foreach (var item in (root!["files"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var name = GardarexControlJson.String(item["name"]);
                var size = GardarexControlJson.Long(item["size"]);
                var sha = GardarexControlJson.String(item["sha256"])?.ToLowerInvariant();
                if (name.IsNullOrEmpty() || name!.IndexOfAny(['/', '\\']) >= 0 || size is not > 0
                    || sha is not { Length: 64 } || !sha.All(char.IsAsciiHexDigit))
                {
                    reason = "the release manifest lists a malformed file";
                    return null;
                }
                files.Add(new GardarexManifestFile(name, size.Value, sha));
            }
            reason = string.Empty;
            return new GardarexManifest(version!, files);
        }
        catch (JsonException)
        {
            reason = "the release manifest is not JSON";
            return null;
        }
    }

    /// <summary>True when <paramref name="signature"/> (base64 DER ECDSA P-256 over SHA-256) verifies with any of the base64 SubjectPublicKeyInfo keys.</summary>
    public static bool VerifySignature(byte[] data, string signature, IEnumerable<string> publicKeys)
    {
        byte[] sig;
        try
        {
            sig = Convert.FromBase64String(signature.Trim());
        }
        catch (FormatException)
        {
            return false;
        }
        foreach (var key in publicKeys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.Trim()), out _);
                if (ecdsa.KeySize == 256 && ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                // a malformed key verifies nothing
            }
        }
        return false;
    }
}
