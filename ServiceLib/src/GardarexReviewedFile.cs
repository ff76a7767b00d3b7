/*
 * Names the three files a partner may publish, maps each to the grant a listing must allow, and
 * hashes content the way reviewed hashes are recorded.
 */
using System.Security.Cryptography;

namespace ServiceLib;

public static class GardarexReviewedFiles
{
    public const string Routing = "routing.json";
    public const string Transport = "transport.json";
    public const string Core = "core.json";

    /// <summary>A reviewed file is a small JSON document; anything bigger is not one.</summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>
    /// Also sets the order in which GardarexPartnerFeatures.Read visits the files.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Routing, Transport, Core];

    /// <summary>
    /// The grant without which a file is never read, or used. It is the name the reviewer
    /// records it under, so it is kept apart from the file: the file name is what is published
    /// and fetched.
    /// </summary>
    public static string GrantOf(string file) => file switch
    {
        Routing => "routing",
        Transport => "transport",
        _ => "core",
    };

    /// <summary>
    /// Lowercase hex of SHA-256, 64 characters, compared directly with stored hex strings.
    /// </summary>
    public static string Hash(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));
}

public sealed record GardarexReviewedFile(string Name, string Grant, GardarexReviewState State, string? Problem);
