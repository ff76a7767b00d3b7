using ServiceLib.Services.Statistics;

namespace ServiceLib.Manager;

public sealed partial class StatisticsManager
{
    /// <summary>
    /// velocore counts its traffic behind the control pipe (StatisticsVeloService polls it while
    /// CoreManager holds one), not on the api port; its samples are reported like the other cores'
    /// until the poll is cancelled.
    /// </summary>
    private static void StartVelo(Func<ServerSpeedItem, Task> updateFunc, CancellationToken token)
    {
        var velo = new StatisticsVeloService(async item =>
        {
            AppEvents.DispatcherStatisticsRequested.Publish(item);
            await updateFunc(item);
        });
        token.Register(velo.Close);
    }
}
