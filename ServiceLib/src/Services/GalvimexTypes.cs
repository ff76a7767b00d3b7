/*
 * Enumerations shared across the client, mostly outcome codes of single operations and status
 * values. Those marked with JsonStringEnumConverter are read and written in JSON by member name,
 * so renaming a member changes the data exchanged while reordering does not.
 */
using System.Text.Json.Serialization;

namespace ServiceLib.Services;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GalvimexAccountState
{
    /// <summary>
    /// Unknown is the zero value, so an unset field of this type reads as Unknown.
    /// </summary>
    Unknown,
    Active,
    Expiring,
    Expired,
    Inactive
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GalvimexAdviceAction
{
    /// <summary>
    /// None is the zero value and therefore the default when no advice is set.
    /// </summary>
    None,
    UseTcp,
    UseUdp,
    OtherServer,
    Report
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GalvimexProbeKind
{
    Tcp,
    Udp
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GalvimexProbeStatus
{
    Ok,
    Slow,
    Fail
}

public enum GalvimexProbeOutcome
{
    Queued,      // measurement started off-thread; completion arrives via callback
    Answered,    // transport responded; status in ProbeResult
    NoResponse,  // probe ran but the server gave no usable reply (no connection = free check)
    Skipped,     // nothing usable to test (server offline, invalid server)
    EngineError  // the engine itself refused (e.g. not signed in)
}

public enum GalvimexPollKind
{
    Pending,
    Ok,
    Expired,
    Declined,
    Used,
    Retry,
    Failed
}

public enum GalvimexHandoverAck
{
    Retry,
    Completed,
    Aborted
}

public enum GalvimexGuardAction
{
    None,
    Recover,
    GiveUp,
    CheckHealth,
    NoConnection
}

public enum GalvimexTrigger
{
    None,
    CoreDied,
    NetworkChanged,
    TunnelDead,
    Woke
}

public enum GalvimexLoginStartKind
{
    Ok,
    Unavailable,
    Offline
}

public enum GalvimexAcctKind
{
    Ok,
    NotManager,
    Offline,
    PaymentRequired,
    TooMany,
    Refused,
    Error
}

public enum GalvimexTrialKind
{
    Ok,
    Refused,
    NoConsent,
    BadInstall,
    NotConfigured,
    Offline,
    Failed
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GalvimexSupportAvailability
{
    Unknown,
    Available,
    Unavailable,
    Guest,
    Offline
}

public enum GalvimexSendKind
{
    Ok,
    Invalid,
    RateLimited,
    Guest,
    Unavailable,
    Failed,
    Offline
}

public enum GalvimexConnectionState
{
    /// <summary>
    /// Off is the zero value, so an uninitialised connection state reads as Off.
    /// </summary>
    Off,
    Connecting,
    On,
    Disconnecting,
    Error,
    NoConnection,
    NoAccess
}
