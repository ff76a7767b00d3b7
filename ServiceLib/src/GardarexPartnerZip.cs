namespace ServiceLib;

/// <summary>
/// The size and digest advertised for one file in the partner download.
/// </summary>
public sealed record GardarexPartnerZip(string File, long Size, string Sha256);
