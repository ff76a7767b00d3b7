/*
 * Declares the immutable records that carry partner data through a publication round. One record
 * holds a partner's validated source data read from its folder's settings file. Another holds one
 * built package with its listing, zip bytes, reviewer notes and contact. The last holds the
 * round's signed index bytes, the packaged partners, review problems and the index in its legacy
 * form.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>
/// A partner's source data, as read and validated from partner.json.
/// </summary>
/// <param name="Id">Lower-case route segment, unique across partners.</param>
/// <param name="Name">Partner display name.</param>
/// <param name="Domains">Lower-cased routing domains.</param>
/// <param name="Grants">Exact per-partner permission names.</param>
/// <param name="Until">Date after which the client restores display and routing.</param>
/// <param name="Contact">Contact where permission problems are reported.</param>
public sealed record GardarexPartnerSource(
    string Id,
    string Name,
    IReadOnlyList<string> Domains,
    IReadOnlyList<string> Grants,
    DateOnly Until,
    string Contact);

/// <summary>A built partner package.</summary>
/// <param name="Listing">The partner's index entry.</param>
/// <param name="Zip">The downloadable package bytes.</param>
/// <param name="Notes">What the reviewer should look at.</param>
/// <param name="Contact">The partner's contact.</param>
public sealed record GardarexPublishedPartner(
    GardarexPartnerListing Listing,
    byte[] Zip,
    IReadOnlyList<string> Notes,
    string Contact);

/// <param name="Index">The signed index bytes that clients read.</param>
/// <param name="Partners">Partners packaged this round.</param>
/// <param name="Problems">Review problems; empty means the bundle was accepted.</param>
/// <param name="LegacyIndex">The index in its legacy form.</param>
public sealed record GardarexPublication(
    byte[] Index,
    IReadOnlyList<GardarexPublishedPartner> Partners,
    IReadOnlyList<string> Problems,
    byte[] LegacyIndex)
{
    /// <summary>
    /// Ok depends only on Problems, so a filled Index or Partners list does not make it true, and
    /// one problem of any kind makes it false.
    /// </summary>
    public bool Ok => Problems.Count == 0;
}
