/*
 * Holds the grant names an edition may carry and a record for one partner edition's branding. The
 * grant names are string constants, gathered into three lists: All, Reviewed and RootOnly, where
 * RootOnly is a subset of Reviewed. The record keeps optional parts nullable and exposes
 * ServerNotes and ActionList, which turn a missing list into an empty one so callers need no null
 * checks.
 */
namespace ServiceLib;

public static class GardarexPartnerGrants
{
    public const string Edition = "edition";
    public const string Account = "account";
    public const string Actions = "actions";
    public const string Lock = "lock";
    public const string Routing = "routing";
    public const string Transport = "transport";
    public const string Core = "core";

    /// <summary>Every grant the format defines.</summary>
    public static readonly IReadOnlyList<string> All =
        [Edition, Account, Actions, Lock, Routing, Transport, Core];

    /// <summary>
    /// Routing, transport and core; every entry also appears in All.
    /// </summary>
    public static readonly IReadOnlyList<string> Reviewed =
        [Routing, Transport, Core];

    /// <summary>
    /// Transport and core only, so every RootOnly grant is also in Reviewed.
    /// </summary>
    public static readonly IReadOnlyList<string> RootOnly =
        [Transport, Core];
}

/// <summary>
/// Identity and branding of a partner edition.
/// </summary>
public sealed record GardarexPartnerPack(
    string Id,
    string Name,
    string Accent,
    string Logo,
    string LogoOnLight,
    string CabinetUrl,
    string SupportUrl,
    string? ApiUrl,
    IReadOnlyList<GardarexPartnerAsset> Assets,
    string? Mark = null,
    IReadOnlyList<GardarexServerNote>? Servers = null,
    IReadOnlyList<GardarexPartnerAction>? Actions = null,
    bool Lock = false,
    GardarexTheme? Theme = null,
    bool Login = false) {
    public string Id { get; init; } = Id;
    public string Name { get; init; } = Name;
    public string Accent { get; init; } = Accent;
    public string Logo { get; init; } = Logo;
    public string LogoOnLight { get; init; } = LogoOnLight;
    public string CabinetUrl { get; init; } = CabinetUrl;
    public string SupportUrl { get; init; } = SupportUrl;
    /// <summary>
    /// When null, OffersLogin is false even if Login is true.
    /// </summary>
    public string? ApiUrl { get; init; } = ApiUrl;
    public IReadOnlyList<GardarexPartnerAsset> Assets { get; init; } = Assets;
    public string? Mark { get; init; } = Mark;
    /// <summary>
    /// May be null; read ServerNotes to get an empty list instead.
    /// </summary>
    public IReadOnlyList<GardarexServerNote>? Servers { get; init; } = Servers;

    /// <summary>
    /// Whether this pack asks for a sign-in: Login is set and ApiUrl is given.
    /// </summary>
    public bool OffersLogin => Login && ApiUrl is not null;

    /// <summary>The server notes, or an empty list when none were given.</summary>
    public IReadOnlyList<GardarexServerNote> ServerNotes =>
        Servers ?? Array.Empty<GardarexServerNote>();

    /// <summary>The actions, or an empty list when none were given.</summary>
    public IReadOnlyList<GardarexPartnerAction> ActionList =>
        Actions ?? Array.Empty<GardarexPartnerAction>();

    /// <summary>
    /// Empty for packs built in code.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>
    /// Compares names with ordinal, case-sensitive equality; with duplicate names the first in
    /// Assets wins, and no match yields null.
    /// </summary>
    public GardarexPartnerAsset? Asset(string name) =>
        Assets.FirstOrDefault(a => a.Name == name);
}
