namespace ServiceLib.Enums;

/// <summary>
/// How a group picks among its members; LeastPing, Random and LeastLoad come before Fallback.
/// </summary>
public enum EMultipleLoad
{
    LeastPing,
    Random,
    LeastLoad,
    Fallback,
    RoundRobin,
    WeightFallback,
    ConsistentHash,
    Manual,
}
