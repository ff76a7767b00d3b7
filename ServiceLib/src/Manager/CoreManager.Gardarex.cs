namespace ServiceLib.Manager;

public sealed partial class CoreManager
{
    /// <summary>
    /// Before a core start: the subscription info the builders read (the provider's routing) is loaded, and
    /// the node's subscription partner traffic (<see cref="GardarexPartnerTraffics.SnapshotAsync"/>) goes on
    /// the context. The context as it was when there is none.
    /// </summary>
    private static async Task<CoreConfigContext> GardarexPrepareAsync(CoreConfigContext context)
    {
        try
        {
            await SubInfoManager.Instance.LoadAsync();
            var traffic = context.Node.Subid.IsNotEmpty() ? (await GardarexPartnerTraffics.SnapshotAsync()).GetValueOrDefault(context.Node.Subid) : null;
            return traffic is null ? context : context with { GardarexTraffic = traffic };
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return context;
        }
    }

    /// <summary>
    /// Set while the reload the restart ladder asked for runs: stopping the exited core then keeps the
    /// Restarting state, so the ladder's count goes on (<see cref="GardarexCoreWatch.MarkStarting"/>).
    /// </summary>
    private volatile bool _gardarexRestart;

    /// <summary>
    /// An exit of the main core that <see cref="CoreStop"/> did not cause goes to <see cref="GardarexCoreWatch.CoreExited"/>,
    /// and the restart ladder answers: the app's reload after its wait, or the core marked failed once the waits are used up.
    /// </summary>
    private void GardarexWatchExit(ProcessService service)
    {
        if (service.Process is not { } process) return;
        process.Exited += async (_, _) =>
        {
            // CoreStop clears IsReady before it stops the core.
            if (!IsReady || _process != service) return;
            try
            {
                GardarexCoreWatch.LastExitCode = process.ExitCode;
                GardarexCoreWatch.CoreExited.Publish(process.ExitCode);
                if (!GardarexCoreWatch.TryBeginRestart(out var delay)) return;
                if (delay is null)
                {
                    GardarexCoreWatch.MarkFailed(EV2pnFailure.KeepsStopping);
                    return;
                }
                await Task.Delay(delay.Value);
                // A stop or another start in the meantime ends the restart.
                if (GardarexCoreWatch.State != EV2pnCoreState.Restarting) return;
                _gardarexRestart = true;
                StatusBarViewModel.Instance.ReloadRequested.Publish();
            }
            catch (Exception ex)
            {
                Logging.SaveLog(_tag, ex);
            }
        };
    }
}
