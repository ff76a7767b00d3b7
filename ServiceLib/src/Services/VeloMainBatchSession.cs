/*
 * Runs a speed-test batch inside the Velo core that is already running. TryStartAsync takes a
 * process-wide exclusive slot and builds and checks a config overlay that holds the test nodes and
 * a hidden select group. It installs the overlay, drops nodes the core did not load and records
 * the GLOBAL group's member so it can be put back. The session then serves group delay
 * measurements and diagnostics, which share one semaphore and stop on a shutdown token. Disposal
 * removes the overlay, restores GLOBAL and frees the slot, first waiting out any delay request
 * still running; Cleanup completes when that is done.
 */
using System.Linq;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;

namespace ServiceLib.Services;

public sealed class VeloMainBatchSession : IVeloBatchSession, IAsyncDisposable
{
    /// <summary>
    /// Held from a successful TryStartAsync until RemoveAsync finishes, so at most one main-process
    /// batch exists at a time; a failed start releases it in its catch block.
    /// </summary>
    private static readonly SemaphoreSlim Exclusive = new(1, 1);
    public const string GroupName = "ralraria_speedtest";
    private const string MemberPrefix = "ralraria_test_";
    private readonly VeloRuntimeSettings _settings;
    /// <summary>
    /// Maps each accepted node's IndexId to its outbound name in the overlay.
    /// </summary>
    private readonly Dictionary<string, string> _names;
    /// <summary>
    /// Maps IndexId to the reason a node was left out; GetOutboundName uses it as its error text.
    /// </summary>
    private readonly Dictionary<string, string> _rejected;
    private readonly string? _globalSelection;
    /// <summary>
    /// MeasureBatchDelaysAsync holds this for its whole request and passes it to
    /// VeloBatchRequests.DiagnoseAsync, so the two do not overlap.
    /// </summary>
    private readonly SemaphoreSlim _diagnostic = new(1, 1);
    /// <summary>
    /// DisposeAsync cancels this once, which stops measurements and diagnostics that are still
    /// waiting.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private readonly TaskCompletionSource _cleanup = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The last group delay request, with its budget disposal attached; DisposeAsync waits for it
    /// before removing the overlay.
    /// </summary>
    private Task? _pendingDelay;
    private int _disposed;

    public bool SharesMainProcess => true;
    public VeloCtlClient Ctl => _settings.Control;
    public IReadOnlyDictionary<string, string> Outbounds => _names;
    public IReadOnlyDictionary<string, string> RejectedNodes => _rejected;
    public Task Cleanup => _cleanup.Task;

    private VeloMainBatchSession(VeloRuntimeSettings settings, Dictionary<string, string> names, Dictionary<string, string> rejected, string? global)
    {
        _settings = settings;
        _names = names;
        _rejected = rejected;
        _globalSelection = global;
    }

    /// <summary>
    /// Throws for any node that was not accepted, with its rejection reason when one was recorded.
    /// </summary>
    public string GetOutboundName(string indexId)
        => _names.TryGetValue(indexId, out var name) ? name : throw new InvalidOperationException(_rejected.GetValueOrDefault(indexId) ?? "Node is not part of this Velo test batch.");

    public static async Task<VeloMainBatchSession?> TryStartAsync(Config config, IReadOnlyList<ProfileItem> nodes, CancellationToken token)
    {
        var core = CoreManager.Instance;
        var settings = core.VeloSettings;
        // These preconditions return null instead of throwing: no nodes, no main config file, a
        // stopped core, or a controller that is disconnected or is no longer the core's current
        // one.
        if (nodes.Count == 0 || settings?.MainConfigPath == null || !core.IsCoreRunning || !settings.Control.IsConnected || !ReferenceEquals(settings.Control, core.VeloControl) || !File.Exists(settings.MainConfigPath))
        {
            return null;
        }
        // Zero timeout: if another batch holds the slot, this returns null at once instead of
        // waiting.
        if (!await Exclusive.WaitAsync(0, token)) return null;
        var installed = false;
        string? global = null;
        try
        {
            var (candidates, rejected) = await VeloBatchConfig.BuildAsync(config, nodes, MemberPrefix, true, token);
            var entries = candidates;
            // Checking may remove entries and add to rejected; if no overlay passes, the collected
            // reasons become the exception message.
            var overlay = await ValidatedOverlay(settings, entries, rejected, token) ?? throw new InvalidOperationException(string.Join("; ", rejected.Values.Distinct()));
            // Read before the overlay is installed, so later restores know which GLOBAL member was
            // active.
            global = await GlobalSelection(settings.Control, token);
            await settings.SetOverlayAsync(overlay, token);
            // From here on, a failure must take the overlay back out, which the catch block does.
            installed = true;
            using var readyCancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            readyCancel.CancelAfter(5000);
            var snapshot = await settings.Control.RequestAsync("proxies.list", null, readyCancel.Token);
            // Loops over a copy because entries are removed inside the loop; a node is dropped if
            // any of its outbounds is missing from the live proxy list.
            foreach (var entry in entries.ToList())
            {
                if (entry.Outbounds.Any(name => !VeloCtlClient.ContainsOutbound(snapshot, name)))
                {
                    rejected[entry.IndexId] = "velocore rejected this node or one of its policy members.";
                    entries.Remove(entry);
                }
            }
            if (!VeloCtlClient.ContainsOutbound(snapshot, GroupName) || entries.Count == 0)
            {
                throw new IOException(entries.Count == 0 ? string.Join("; ", rejected.Values.Distinct()) : "velocore did not load the speed-test group.");
            }
            var session = new VeloMainBatchSession(settings, entries.ToDictionary(e => e.IndexId, e => e.Name), rejected, global);
            // Sets GLOBAL back to the recorded member in case installing the overlay changed it.
            await session.RestoreGlobalAsync();
            return session;
        }
        catch
        {
            if (installed)
            {
                // Rollback runs without the caller's token, so a cancelled start still removes its
                // overlay; failures are only logged so that the first exception is rethrown.
                try { await settings.SetOverlayAsync(null); }
                catch (Exception ex) { Logging.SaveLog("Velo main batch rollback", ex); }
                await new VeloMainBatchSession(settings, new(), new(), global).RestoreGlobalAsync();
            }
            Exclusive.Release();
            throw;
        }
    }
    private static async Task<VeloConfigOverlay?> ValidatedOverlay(VeloRuntimeSettings settings, List<VeloBatchEntry> entries, Dictionary<string, string> rejected, CancellationToken token)
    {
        // Up to four check-and-prune rounds: each failed round removes the nodes named in the
        // errors and retries with the rest. Null means no nodes are left or the overlay still
        // fails after the fourth round.
        for (var attempt = 0; attempt < 4 && entries.Count > 0; attempt++)
        {
            var overlay = Overlay(entries);
            var result = await settings.ValidateOverlayAsync(overlay, token);
            if (result["ok"]?.GetValue<bool>() == true) return overlay;
            var errors = (result["errors"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            // An error counts against a node when its "name" equals one of that node's outbounds,
            // so one failing policy member removes the whole node.
            var rejectedEntries = entries.Where(entry => errors.Any(error => entry.Outbounds.Contains(error["name"]?.GetValue<string>()))).ToList();
            // Errors that name no node cannot be pruned, so the whole batch fails.
            if (rejectedEntries.Count == 0) throw new IOException("Velo rejected the speed-test configuration: " + result["errors"]?.ToJsonString());
            foreach (var entry in rejectedEntries)
            {
                var reason = errors.Where(error => entry.Outbounds.Contains(error["name"]?.GetValue<string>())).Select(error => error["reason"]?.GetValue<string>()).FirstOrDefault(r => !r.IsNullOrEmpty());
                rejected[entry.IndexId] = reason ?? "velocore rejected this node or one of its policy members.";
                entries.Remove(entry);
            }
        }
        return null;
    }

    /// <summary>
    /// Joins every entry's proxies and groups and appends the hidden select group; entries named A
    /// and B give "ralraria_speedtest = select, A, B, hidden=true".
    /// </summary>
    private static VeloConfigOverlay Overlay(List<VeloBatchEntry> entries)
        => new(entries.SelectMany(e => e.Proxies).ToList(), entries.SelectMany(e => e.Groups)
        .Append($"{GroupName} = select, {string.Join(", ", entries.Select(e => e.Name))}, hidden=true").ToList());

    private static async Task<string?> GlobalSelection(VeloCtlClient ctl, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(5000);
        var groups = await ctl.RequestAsync("proxies.list", null, timeout.Token);
        // Returns null when there is no group named GLOBAL or it has no "now" value, and
        // RestoreGlobalAsync then does nothing.
        return (groups["groups"] as JsonArray ?? []).FirstOrDefault(g => g?["name"]?.GetValue<string>() == "GLOBAL")?["now"]?.GetValue<string>();
    }

    private async Task RestoreGlobalAsync()
    {
        if (_globalSelection == null) return;
        try
        {
            // Skips the select call when GLOBAL already points at the recorded member; any failure
            // is logged, not thrown, so rollback and cleanup carry on.
            if (await GlobalSelection(Ctl, CancellationToken.None) == _globalSelection) return;
            using var timeout = new CancellationTokenSource(5000);
            await Ctl.RequestAsync("proxies.select", new JsonObject { ["group"] = "GLOBAL", ["member"] = _globalSelection }, timeout.Token);
        }
        catch (Exception ex) { Logging.SaveLog("Velo main batch GLOBAL restore", ex); }
    }

    public async Task<JsonObject> MeasureBatchDelaysAsync(Action<string, int>? progress, CancellationToken token)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, _shutdown.Token);
        await _diagnostic.WaitAsync(lifetime.Token);
        var listener = VeloBatchRequests.GroupDelayListener(GroupName, progress);
        Ctl.EventReceived += listener;
        // The core request runs on its own time budget, based on the batch size, and not on the
        // caller's token, so it can outlive a cancelled wait; the continuation disposes the budget
        // source when the request ends.
        var budget = new CancellationTokenSource(VeloBatchRequests.GroupBudget(_names.Count));
        var request = Ctl.RequestAsync("proxies.groupDelay", VeloBatchRequests.GroupDelayParameters(GroupName), budget.Token);
        _pendingDelay = request.ContinueWith(_ => budget.Dispose(), TaskScheduler.Default);
        try
        {
            // WaitAsync lets the caller or shutdown stop waiting while the core request goes on.
            return VeloBatchRequests.Delays(await request.WaitAsync(lifetime.Token));
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested && !request.IsCompleted)
        {
            // Reached only when this wait was cancelled and the core is still measuring; a cancel
            // request is sent with a one-second limit, its failure is ignored, and the
            // cancellation is rethrown.
            try
            {
                using var cancel = new CancellationTokenSource(1000);
                await Ctl.RequestAsync("proxies.groupDelay.cancel", new JsonObject { ["group"] = GroupName }, cancel.Token);
            }
            catch
            {
            }
            throw;
        }
        finally
        {
            // Unsubscribing and releasing here keep the next measurement or diagnostic from
            // getting this listener's events or being blocked.
            Ctl.EventReceived -= listener;
            _diagnostic.Release();
        }
    }

    public Task<JsonObject> DiagnoseAsync(string outbound, string test, string url, int durationMs, Action<JsonObject>? progress, CancellationToken token, Action<JsonObject>? log = null)
        => VeloBatchRequests.DiagnoseAsync(Ctl, _diagnostic, _shutdown.Token, outbound, test, url, durationMs, progress, token, log);

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _shutdown.Cancel();
        var pending = _pendingDelay;
        // A group delay still running in the core uses the overlay's group, so removal moves to a
        // background task that waits for it; DisposeAsync returns early, and callers await Cleanup
        // to learn when removal is done.
        if (pending?.IsCompleted == false)
        {
            _ = Task.Run(async () =>
            {
                try { await pending; } catch { }
                await RemoveAsync();
            });
            return;
        }
        await RemoveAsync();
    }

    private async Task RemoveAsync()
    {
        try
        {
            // If the user stopped or restarted the core while a test was running, the authoritative
            // main controller is no longer this batch's controller. Do not remove an unrelated
            // core's generation; only this unchanged generation may be rolled back.
            if (Ctl.IsConnected && ReferenceEquals(CoreManager.Instance.VeloSettings, _settings))
            {
                await _settings.SetOverlayAsync(null);
                await RestoreGlobalAsync();
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Velo main batch cleanup", ex);
        }
        finally
        {
            // Runs even when the core has changed, so the exclusive slot is freed and Cleanup
            // completes in every case.
            Exclusive.Release();
            _cleanup.TrySetResult();
        }
    }
}
