using ServiceLib.Enums;
using ServiceLib.Models.Dto;

namespace ServiceLib;

/// <summary>
/// Everything one overall-state decision may look at, because that decision is a pure
/// function of these values and nothing else.
/// </summary>
/// <param name="HasServer">the list holds something to connect to</param>
/// <param name="EnableTun">the session is on the tunnel</param>
/// <param name="SystemProxy">the proxying method selected</param>
/// <param name="Core">the state of the engine</param>
/// <param name="Failure">why the engine is not running</param>
/// <param name="KillSwitchHolding">the Windows lockdown is in place</param>
/// <param name="Check">where the connectivity test stands</param>
public sealed record GardarexConnectionSnapshot(
    bool HasServer,
    bool EnableTun,
    ESysProxyType SystemProxy,
    EV2pnCoreState Core,
    EV2pnFailure Failure,
    bool KillSwitchHolding,
    AvailabilityState Check);
