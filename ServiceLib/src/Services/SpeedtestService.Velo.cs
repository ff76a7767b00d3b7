namespace ServiceLib.Services;

public partial class SpeedtestService
{
    private readonly ConcurrentDictionary<string, int> _veloDelays = new();

    /// <summary>
    /// Real pings of the profiles velocore runs, measured ahead in batches: the nodes the running
    /// core's catalog holds, then the rest as a temporary group in the running core, else in a
    /// private velocore process. GetRealPingTime hands each result on (ms; -1 = failed); a node no
    /// batch takes (velocore rejected it) is left to the per-profile test.
    /// </summary>
    private async Task TestVeloAsync(ESpeedActionType actionType, List<ProfileItem> items, CancellationToken token)
    {
        _veloDelays.Clear();
        var nodes = actionType == ESpeedActionType.Tcping ? []
            : items.Where(item => AppManager.Instance.GetCoreType(item, item.ConfigType) == ECoreType.velocore).ToList();
        if (nodes.Count == 0)
        {
            return;
        }
        try
        {
            await using (var catalog = VeloCatalogBatchSession.TryCreate(nodes, out nodes))
            {
                if (catalog is not null)
                {
                    await MeasureVeloAsync(catalog, catalog.Outbounds, token);
                }
            }
            if (nodes.Count == 0)
            {
                return;
            }
            VeloMainBatchSession? main = null;
            try
            {
                main = await VeloMainBatchSession.TryStartAsync(_config, nodes, token);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                Logging.SaveLog("Velo speed test: running core unavailable", ex);
            }
            if (main is not null)
            {
                await using (main)
                {
                    await MeasureVeloAsync(main, main.Outbounds, token);
                }
                return;
            }
            await using var session = await VeloTestSession.StartBatchAsync(_config, nodes, token);
            await MeasureVeloAsync(session, session.Outbounds, token);
        }
        catch (Exception ex)
        {
            // A cancelled run ends in the per-profile loop; a failed batch leaves its nodes to it.
            if (!token.IsCancellationRequested)
            {
                Logging.SaveLog("Velo speed test", ex);
            }
        }
    }

    private async Task MeasureVeloAsync(IVeloBatchSession session, IReadOnlyDictionary<string, string> outbounds, CancellationToken token)
    {
        var delays = await session.MeasureBatchDelaysAsync((_, _) => { }, token);
        foreach (var (indexId, name) in outbounds)
        {
            _veloDelays[indexId] = delays[name] is JsonValue value && value.TryGetValue<int>(out var ms) && ms > 0 ? ms : -1;
        }
    }
}
