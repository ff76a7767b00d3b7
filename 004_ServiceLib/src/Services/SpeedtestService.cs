namespace ServiceLib.Services;

/// <summary>
/// Tests a list of profiles (TCP ping or real ping through a temporary core) and reports each
/// result through the update callback; results are kept as the profiles' delays.
/// </summary>
public partial class SpeedtestService
{
    private readonly Config _config;
    private readonly Func<SpeedTestResult, Task> _updateFunc;
    private readonly bool _quiet;
    private readonly Func<ProfileItem, Task<bool>>? _eligible;

    public SpeedtestService(Config config, Func<SpeedTestResult, Task> updateFunc)
    {
        _config = config;
        _updateFunc = updateFunc;
    }

    public SpeedtestService(Config config, Func<SpeedTestResult, Task> updateFunc, bool quiet, Func<ProfileItem, Task<bool>> eligible)
        : this(config, updateFunc)
    {
        _quiet = quiet;
        _eligible = eligible;
    }

    /// <summary>
    /// True when the last run tested every profile it was given.
    /// </summary>
    public bool RunSucceeded { get; private set; }

    public Task RunLoop(ESpeedActionType actionType, List<ProfileItem> selecteds, CancellationToken token = default)
        => throw new NotImplementedException("pending: base services issue");
}
