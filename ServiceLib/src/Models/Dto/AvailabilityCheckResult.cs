namespace ServiceLib.Models.Dto;

/// <summary>Where the connectivity check of the active server stands. Unknown must stay the default.</summary>
public enum AvailabilityState
{
    Unknown,
    Idle,
    Checking,
    Available,
    Unchecked,
    Unsupported,
    UnexpectedStatus,
    Redirected,
    TimedOut,
    Unreachable,
    NoResponse,
}

/// <summary>The result of one check of the active server through the local proxy.</summary>
public sealed class AvailabilityCheckResult
{
    public AvailabilityState State { get; init; }
    public bool IsAvailable { get; init; }

    /// <summary>Milliseconds the check took.</summary>
    public int Time { get; init; }

    public int? HttpStatus { get; init; }

    /// <summary>The server itself failed (not the check site or the local network), so another server may help.</summary>
    public bool CanSearchForReplacement { get; init; }

    /// <summary>The check URL is what failed, not the server.</summary>
    public bool CheckUrlFailed { get; init; }
}
