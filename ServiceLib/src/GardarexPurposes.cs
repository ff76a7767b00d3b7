/*
 * Defines the known server purpose tags and turns a tag into its localized display label, falling
 * back to the raw tag when the tag is not known.
 */
namespace ServiceLib;

/// <summary>
/// The purpose vocabulary: a closed, small set the UI knows what to do with.
/// A provider may still carry one the client has not learned, in which case it is shown exactly as the
/// provider wrote it.
/// </summary>
public static class GardarexPurposes
{
    public const string YouTube = "youtube";
    public const string Games = "games";
    public const string Mobile = "mobile";
    public const string Whitelist = "whitelist";
    public const string Streaming = "streaming";
    public const string Ai = "ai";
    public const string Torrents = "torrents";

    /// <summary>
    /// All holds every known purpose, in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        YouTube, Games, Mobile, Whitelist, Streaming, Ai, Torrents
    ];

    public static string Label(string purpose)
    {
        // Matching is exact and case-sensitive, so "YouTube" or an unknown tag such as "vpn" comes
        // back unchanged rather than localized.
        return purpose switch
        {
            YouTube => Resx.ResUI.GardarexPurposeYouTube,
            Games => Resx.ResUI.GardarexPurposeGames,
            Mobile => Resx.ResUI.GardarexPurposeMobile,
            Whitelist => Resx.ResUI.GardarexPurposeWhitelist,
            Streaming => Resx.ResUI.GardarexPurposeStreaming,
            Ai => Resx.ResUI.GardarexPurposeAi,
            Torrents => Resx.ResUI.GardarexPurposeTorrents,
            _ => purpose
        };
    }
}
