/*
 * Tries the candidate variants for one server one after another and stores the first that keeps a
 * connection up. The queue is the candidates minus the variant already learned, plus a clean run
 * only when something is learned; for example a TLS server under a core other than sing-box with
 * fragment learned gets fragment-fine, fragment-tcp, then the clean run. Each step sets the trial,
 * calls reload so a fresh plan picks it up, then asks works. The finally block always clears the
 * trial and reloads again when tries were made but nothing worked.
 */
namespace ServiceLib;

/// <summary>
/// Worked with a null Variant means the clean run succeeded and the learned record was dropped.
/// </summary>
public sealed record GardarexTuneOutcome(bool Worked, GardarexBypassVariant? Variant, int Tried, bool Cancelled);

/// <summary>The read side of a test — <c>works</c> reports whether a connection comes up clean.</summary>
public static class GardarexBypassTuner
{
    /// <summary>Quiet between two variants.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromSeconds(8);

    public static async Task<GardarexTuneOutcome> TuneAsync(
        Config config,
        ProfileItem server,
        ECoreType core,
        Func<Task> reload,
        Func<CancellationToken, Task<bool>> works,
        Action<GardarexBypassVariant?, int, int>? progress = null,
        CancellationToken ct = default,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // Injectable so a test does not sit out real 8-second pauses.
        delay ??= Task.Delay;
        // The key is read once, so the result is stored under the network the tune started on.
        var net = GardarexBypass.NetworkKey(config);
        var current = GardarexBypass.Learned(config, server.IndexId!, net);
        var queue = new List<GardarexBypassVariant?>();
        // The learned variant is left out so it is not tried again.
        queue.AddRange(GardarexBypass.CandidatesFor(server, core).Where(v => v.Id != current?.Id));

        // Only worth trying without a variant when there is a learned one to replace.
        if (current is not null)
        {
            queue.Add(null);
        }

        var tried = 0;
        var worked = false;
        try
        {
            try
            {
                foreach (var v in queue)
                {
                    ct.ThrowIfCancellationRequested();
                    // The pause sits only between tries, never before the first one.
                    if (tried > 0)
                    {
                        await delay(Pause, ct);
                    }

                    tried++;
                    progress?.Invoke(v, tried, queue.Count);
                    // A null variant becomes an empty id, so the trial is still set and From
                    // removes the server's variant instead of the trial being cleared.
                    GardarexBypass.SetTrial(server.IndexId, v?.Id ?? string.Empty);
                    // Reload must follow SetTrial, since the plan it builds reads the trial.
                    await reload();
                    if (await works(ct))
                    {
                        if (v is null)
                        {
                            // The clean run worked, so the learned record is removed rather than
                            // replaced.
                            GardarexBypass.Forget(config, server.IndexId!, net);
                        }
                        else
                        {
                            GardarexBypass.Remember(config, server.IndexId!, net, v.Id);
                        }

                        Logging.SaveLog($"Gardarex bypass: {v?.Id ?? "no way"} works for a server on this network");
                        // Set before returning, so the finally block skips the restoring reload;
                        // the running core already uses the winning setup.
                        worked = true;
                        return new GardarexTuneOutcome(true, v, tried, false);
                    }
                }

                Logging.SaveLog($"Gardarex bypass: none of {tried} ways worked");
                return new GardarexTuneOutcome(false, null, tried, false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from this token counts as Cancelled; other cancellations
                // propagate.
                return new GardarexTuneOutcome(false, null, tried, true);
            }
        }
        finally
        {
            // The trial is cleared before the restoring reload, so that reload uses the learned
            // state alone.
            GardarexBypass.SetTrial(null, null);
            if (!worked && tried > 0)
            {
                try
                {
                    // When tried is zero no reload happened, so nothing needs restoring.
                    await reload();
                }
                catch (Exception e)
                {
                    // A failed restore is logged instead of thrown, so it cannot replace the
                    // outcome or the original exception.
                    Logging.SaveLog(nameof(GardarexBypassTuner), e);
                }
            }
        }
    }
}
