/*
 * Lists the outcomes of waiting for a payment; the values are unnumbered, so the default or zero
 * value reads as Paid.
 */
namespace ServiceLib.Services
{
    public enum GalvimexWaitOutcome
    {
        Paid,
        Failed,
        Expired,
        TimedOut,
        Cancelled
    }
}
