namespace ServiceLib.Aether;

/// <summary>
/// The steps loading a core takes, as callbacks into the manager that runs them.
/// </summary>
public sealed class AetherCoreLoadSteps
{
    /// <summary>
    /// Each call reads the current core, so steps see a change made between them.
    /// </summary>
    public required Func<AetherCore?> Core { get; init; }

    public required Func<string?> MissingCore { get; init; }

    public required Func<long> NewGeneration { get; init; }

    public required Func<Task> CancelProbes { get; init; }

    public required Action ReapLeftovers { get; init; }

    public required Func<int?> SecondaryPort { get; init; }

    /// <summary>
    /// Whether a port is free to listen on, and whether its UDP socket is checked too.
    /// </summary>
    public Func<int, bool, bool> CanListen { get; init; } = AetherCoreLoad.CanListen;

    /// <summary>
    /// How long BeforeXrayAsync polls for a held port before giving up.
    /// </summary>
    public TimeSpan PortRelease { get; init; } = AetherCoreLoad.PortReleaseWait;

    public required Func<bool> XrayUp { get; init; }

    public required Func<int, Task<bool>> WaitForPort { get; init; }

    public required Func<AetherCore, long, Task<string?>> StartSession { get; init; }

    public required Func<Task> StopCores { get; init; }

    /// <summary>
    /// The flag is passed as true by every step here on reporting a problem.
    /// </summary>
    public required Func<bool, string, Task> Report { get; init; }
}
