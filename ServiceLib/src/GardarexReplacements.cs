/*
 * Holds candidate replacement server profiles grouped into three separate lists.
 */
using ServiceLib.Handler.Fmt;
using ServiceLib.Services;

namespace ServiceLib;

public sealed record GardarexReplacements(
    List<ProfileItem> SameCountry,
    List<ProfileItem> SameCountryElsewhere,
    List<ProfileItem> OtherCountries);
