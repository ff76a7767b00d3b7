/*
 * Decides whether a stored trial-to-subscription handover may resume. Eligible is a pure check
 * that is false when pending is null, and AcknowledgeCurrentAsync fetches the acknowledgement and
 * then discards it if the target changed meanwhile.
 */
using System;
using System.Threading.Tasks;

namespace ServiceLib.Services;

/// <summary>
/// Requests the Worker acknowledgement first and returns it only if the target is still
/// current afterwards. On null the caller falls back to the running state machine instead of
/// the "verified" switch event.
/// </summary>
public static class GalvimexHandoverResume
{
    /// <summary>
    /// Exceptions from either delegate propagate to the caller.
    /// </summary>
    public static async Task<GalvimexHandoverAck?> AcknowledgeCurrentAsync(
        Func<Task<GalvimexHandoverAck>> acknowledge,
        Func<Task<bool>> stillCurrent)
    {
        // The check runs after the acknowledgement so that a switch made while awaiting it is
        // still detected. A null result therefore means the acknowledgement request did run but
        // its answer is dropped.
        GalvimexHandoverAck ack = await acknowledge();
        return await stillCurrent() ? ack : null;
    }

    // Eligible only while the pending handover belongs to this trial code, its handover state
    // allows it, the original profile exists, and the selected target is the handover's
    // subscription.
    public static bool Eligible(
        GalvimexPendingHandover pending,
        string trialCode,
        bool originalExists,
        string targetId,
        string targetUrl,
        string selectedSubId) =>
        pending?.SubscriptionUrl is not null
        && !string.IsNullOrEmpty(trialCode)
        && pending.TrialIdentity == GalvimexHandoverStore.Identity(trialCode)
        && (!pending.TrialAttached || pending.Handover?.State is "pending" or "completed")
        && originalExists
        && !string.IsNullOrEmpty(targetId)
        && targetUrl == pending.SubscriptionUrl
        && selectedSubId == targetId;
}
