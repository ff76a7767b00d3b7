/*
 * Folds a snapshot into a protection level and then a verdict, checked in priority order: the kill
 * switch over a failure, engine failures, switched off, engine restarting or starting, and last
 * the connectivity test. Faulted reuses Of, so the two always agree.
 */
using ServiceLib.Enums;
using ServiceLib.Models.Dto;

namespace ServiceLib;

/// <summary>
/// The overall-state decision as a pure function of a snapshot, so every state
/// can be checked without a user interface.
/// </summary>
public static class GardarexConnectionVerdict
{
    /// <summary>The protection the snapshot's switches give: none without a server,
    /// full on the tunnel or a changed or PAC system proxy, local only with the proxy left unchanged.</summary>
    public static EV2pnProtection Protection(GardarexConnectionSnapshot s)
        => !s.HasServer
            ? EV2pnProtection.Off
            : s.EnableTun
                ? EV2pnProtection.Protected
                : s.SystemProxy switch
                {
                    ESysProxyType.ForcedChange or ESysProxyType.Pac => EV2pnProtection.Protected,
                    ESysProxyType.Unchanged => EV2pnProtection.LocalOnly,
                    _ => EV2pnProtection.Off,
                };

    /// <summary>The kind and text of the overall state shown for a snapshot.</summary>
    /// <param name="s">everything the decision may look at</param>
    public static (EV2pnVerdictKind Kind, EV2pnVerdict Text) Of(GardarexConnectionSnapshot s)
    {
        var protection = Protection(s);
        var inEffect = protection != EV2pnProtection.Off;
        // A recorded failure counts only when protection is off or the core has failed; while
        // protected and starting or restarting, it is ignored.
        var encountered = !inEffect || s.Core == EV2pnCoreState.Failed ? s.Failure : EV2pnFailure.None;

        // The kill switch holding outranks the failure that caused it, and it is the only unsafe
        // verdict besides Off.
        if (encountered != EV2pnFailure.None && s.KillSwitchHolding)
        {
            return (EV2pnVerdictKind.Unsafe, EV2pnVerdict.KillSwitch);
        }

        if (encountered == EV2pnFailure.KeepsStopping)
        {
            return (EV2pnVerdictKind.Warn, EV2pnVerdict.CoreStopped);
        }

        if (encountered != EV2pnFailure.None)
        {
            return (EV2pnVerdictKind.Warn, EV2pnVerdict.CoreFailed);
        }

        // Reached only with no failure, for example with no server, or with the proxy cleared and
        // the tunnel off.
        if (!inEffect)
        {
            return (EV2pnVerdictKind.Unsafe, EV2pnVerdict.Off);
        }

        if (s.Core == EV2pnCoreState.Restarting)
        {
            return (EV2pnVerdictKind.Checking, EV2pnVerdict.Reconnecting);
        }

        // Down while protection is in effect is shown as connecting, not as a failure.
        if (s.Core is EV2pnCoreState.Starting or EV2pnCoreState.Down)
        {
            return (EV2pnVerdictKind.Checking, EV2pnVerdict.Connecting);
        }

        // Example: server present, tunnel off, proxy Unchanged, core in any other state and check
        // Available gives Safe LocalOnly; any check state other than Checking or Available gives
        // Warn CheckProblem.
        return s.Check switch
        {
            AvailabilityState.Checking => (EV2pnVerdictKind.Checking, EV2pnVerdict.Checking),
            AvailabilityState.Available => protection == EV2pnProtection.LocalOnly
                ? (EV2pnVerdictKind.Safe, EV2pnVerdict.LocalOnly)
                : (EV2pnVerdictKind.Safe, s.EnableTun ? EV2pnVerdict.VpnConnected : EV2pnVerdict.ProxyConnected),
            _ => (EV2pnVerdictKind.Warn, EV2pnVerdict.CheckProblem),
        };
    }

    /// <summary>Whether the verdict reports a fault: the kill switch holding, or the core
    /// failed or stopped.</summary>
    public static bool Faulted(GardarexConnectionSnapshot s)
        => Of(s).Text is EV2pnVerdict.KillSwitch or EV2pnVerdict.CoreFailed or EV2pnVerdict.CoreStopped;
}
