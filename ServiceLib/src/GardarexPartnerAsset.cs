/*
 * Describes one release file by its name, size and SHA-256 text.
 */
namespace ServiceLib;

public sealed record GardarexPartnerAsset(string Name, long Size, string Sha256);
