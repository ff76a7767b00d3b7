/*
 * Lists the outcomes of an update check; the values are unnumbered, so the default or zero value
 * reads as Available.
 */
namespace ServiceLib.Services
{
    public enum GalvimexUpdateStatus
    {
        Available,
        UpToDate,
        Invalid,
        NoKey,
        Offline,
        ServerError
    }
}
