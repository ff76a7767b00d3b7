/*
 * Builds and reads a partner folder's settings file. Files picks picture and reviewed-file names
 * in ordinal order. Assets sizes and hashes each of those files. Bytes sets that array on the
 * given object and serializes it with the canonical JSON writer. Write saves those same bytes and
 * returns them. Read loads the file back after checking that it exists, checking its size and
 * checking that it parses to a JSON object.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>
/// Read/write <c>partner.json</c> inside a folder, with an assets array listing each
/// picture and reviewed file by name, size and SHA-256.
/// Signing is not part of the partner file; see <see cref="GardarexPartnerSigning"/>.
/// </summary>
public static class GardarexPackWriter
{
    public const string PackFile = "partner.json";

    public static bool IsPicture(string name) => GardarexPartnerTrust.IsPictureName(name);

    /// <summary>Every picture and reviewed file the folder offers, in ordinal name order.</summary>
    public static IReadOnlyList<string> Files(string folder) => Directory.EnumerateFiles(folder)
        .Select(Path.GetFileName).OfType<string>()
        .Where(n => IsPicture(n) || GardarexReviewedFiles.All.Contains(n))
        .Order(StringComparer.Ordinal).ToList();

    /// <summary>The folder's assets array, each file sized and hashed.</summary>
    public static JsonArray Assets(string folder)
    {
        JsonArray list = [];
        // Ordinal name order keeps the array the same on every machine and culture, so the
        // serialized bytes stay stable.
        foreach (string name in Files(folder))
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(folder, name));
            // Size is stored as a 64-bit number. The hash is lower-case hex, 64 characters for the
            // 32-byte SHA-256 digest.
            list.Add(new JsonObject { ["name"] = name, ["size"] = (long)bytes.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)) });
        }
        return list;
    }

    /// <summary>partner.json's exact bytes: the same object with its assets array filled in.</summary>
    public static byte[] Bytes(JsonObject pack, string folder)
    {
        // This changes the caller's object. An existing assets member keeps its place and gets a
        // new value. A new member is added after all the others.
        pack["assets"] = Assets(folder);
        return GardarexPartnerSigning.Json(pack);
    }

    /// <summary>Writes partner.json with every listed file hashed.</summary>
    public static byte[] Write(string folder, JsonObject pack)
    {
        byte[] json = Bytes(pack, folder);
        File.WriteAllBytes(Path.Combine(folder, PackFile), json);
        return json;
    }

    /// <summary>Reads a folder's partner.json; a file that will not read is an error, never a zero.</summary>
    public static JsonObject? Read(string folder, out string error)
    {
        string pack = Path.Combine(folder, PackFile);
        try
        {
            if (!File.Exists(pack)) { error = $"There is no {PackFile} in {folder}."; return null; }
            // Size is checked before parsing, so an oversized file is never loaded. A file of
            // exactly 65536 bytes still passes.
            if (new FileInfo(pack).Length > 65536) { error = $"{PackFile} is larger than 64 KB."; return null; }
            // Valid JSON that is an array or a scalar skips this return and reaches the error on
            // the next line.
            if (JsonNode.Parse(File.ReadAllBytes(pack)) is JsonObject root) { error = string.Empty; return root; }
            error = $"{PackFile} is not a JSON object."; return null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        { error = $"{PackFile}: {e.Message}"; return null; }
    }
}
