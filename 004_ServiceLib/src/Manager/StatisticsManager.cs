namespace ServiceLib.Manager;

/// <summary>
/// Polls the running core's traffic counters and reports the speed.
/// </summary>
public sealed partial class StatisticsManager
{
    private static readonly Lazy<StatisticsManager> _instance = new(() => new());
    public static StatisticsManager Instance => _instance.Value;

    public Task Init(Config config, Func<ServerSpeedItem, Task> updateFunc)
        => throw new NotImplementedException("pending: base services issue");
}
