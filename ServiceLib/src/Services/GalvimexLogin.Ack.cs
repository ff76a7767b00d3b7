/*
 * The other part of GalvimexLogin: reads the answer to a trial-handover acknowledgement.
 */
namespace ServiceLib.Services;

public static partial class GalvimexLogin
{
    /// <summary>
    /// 200/204 (or a "completed" body) finish the handover; 404/409/410 or an "aborted"/"expired"
    /// body end it for good; no answer, 408, 425, 429 and 5xx are retried.
    /// </summary>
    public static GalvimexHandoverAck InterpretAcknowledgement(int? status, string? body)
    {
        string? state = null;
        try
        {
            var parsed = Parse(body);
            state = parsed?.TrialHandover?.State ?? parsed?.Status;
        }
        catch (Exception)
        {
            state = null;
        }
        state = state?.Trim().ToLowerInvariant();
        return status switch
        {
            null or 408 or 425 or 429 or >= 500 => GalvimexHandoverAck.Retry,
            >= 200 and < 300 => state is "aborted" or "expired" or "declined" ? GalvimexHandoverAck.Aborted
                : state is null or "completed" or "ok" ? GalvimexHandoverAck.Completed
                : GalvimexHandoverAck.Retry,
            404 or 409 or 410 => GalvimexHandoverAck.Aborted,
            _ => GalvimexHandoverAck.Aborted,
        };
    }
}
