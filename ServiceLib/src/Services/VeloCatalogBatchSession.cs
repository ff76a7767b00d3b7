/*
 * A session that measures and diagnoses nodes through the control connection of the core already
 * running in the main process, using tags from that core's loaded catalog. `TryCreate` builds it
 * only when the catalog, the settings and a connected control client matching the manager's
 * current one all exist. It maps covered nodes from IndexId to tag and returns the rest as
 * uncovered. `MeasureBatchDelaysAsync` sends one delay request per distinct tag, with up to 16 in
 * flight, and records 0 plus an error message for failures. `DiagnoseAsync` delegates to the
 * shared helper with this session's serial gate and shutdown token, and disposal cancels that
 * token.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace ServiceLib.Services;

/// <summary>
/// 复用主进程内核已加载的节点目录做测速与诊断：请求走现有控制连接，结果逐个到达。
/// </summary>
public sealed class VeloCatalogBatchSession : IVeloBatchSession, IAsyncDisposable
{
    /// <summary>
    /// Upper bound on delay requests in flight during one batch.
    /// </summary>
    public const int Concurrency = 16;

    private readonly VeloCtlClient _ctl;
    /// <summary>
    /// Maps IndexId to outbound tag; several IDs can share one tag.
    /// </summary>
    private readonly Dictionary<string, string> _names;
    // 诊断逐趟串行执行。
    private readonly SemaphoreSlim _diagnostic = new(1, 1);
    /// <summary>
    /// Cancelled by `DisposeAsync`, which ends both batch and diagnostic work.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Keyed by outbound tag, not IndexId; entries are only added or overwritten here, across
    /// batches.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _errors = new();

    private VeloCatalogBatchSession(VeloCtlClient ctl, Dictionary<string, string> names)
    {
        _ctl = ctl;
        _names = names;
    }

    /// <summary>
    /// 请求发往主进程中正在运行的内核。
    /// </summary>
    public bool SharesMainProcess => true;

    /// <summary>控制客户端。</summary>
    public VeloCtlClient Ctl => _ctl;

    /// <summary>内核出站标签，按节点 IndexId 索引。</summary>
    public IReadOnlyDictionary<string, string> Outbounds => _names;

    public IReadOnlyDictionary<string, string> Errors => _errors;

    public string GetOutboundName(string indexId)
    {
        // An IndexId that `TryCreate` did not map throws here.
        return _names.TryGetValue(indexId, out var name)
            ? name
            : throw new InvalidOperationException("Node is not in the built-in core's node file.");
    }

    /// <summary>
    /// 返回 <c>null</c> 表示当前没有可用的目录会话，由调用方走子进程。
    /// <paramref name="uncovered"/> 列出不在目录中的节点，交给子进程会话测速。
    /// </summary>
    public static VeloCatalogBatchSession? TryCreate(
        IReadOnlyList<ProfileItem> nodes,
        out List<ProfileItem> uncovered)
    {
        // Starting from a copy of every node means a null return leaves all nodes to the
        // subprocess path.
        uncovered = new List<ProfileItem>(nodes);
        var manager = CoreManager.Instance;
        var catalog = manager.VeloCatalog;
        var runtime = manager.VeloSettings;
        // The session is declined when any of these conditions holds: no catalog, no settings, a
        // disconnected control client, or a client that is not the manager's current one.
        if (catalog is null || runtime is null
            || !runtime.Control.IsConnected
            || !ReferenceEquals(runtime.Control, manager.VeloControl))
        {
            return null;
        }

        // 只有目录里有标签的节点才算覆盖。
        var names = new Dictionary<string, string>();
        // Assigning through the indexer collapses duplicate IndexIds into one entry.
        foreach (var node in nodes)
        {
            if (catalog.Tags.TryGetValue(node.IndexId, out var name))
            {
                names[node.IndexId] = name;
            }
        }

        uncovered = nodes.Where(node => !names.ContainsKey(node.IndexId)).ToList();
        // When no node has a tag, null is returned and `uncovered` holds every node.
        return names.Count == 0 ? null : new VeloCatalogBatchSession(runtime.Control, names);
    }

    /// <summary>
    /// 整批测速：至多 <see cref="Concurrency"/> 个请求并发，每个节点测完即回调 <paramref name="progress"/>；
    /// 没有有效延迟时记 0 并记录错误。会话取消、连接断开或调用方取消时中断。
    /// </summary>
    public async Task<JsonObject> MeasureBatchDelaysAsync(Action<string, int>? progress, CancellationToken token)
    {
        // The batch ends on caller cancellation, session disposal or connection loss, whichever
        // comes first.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            token, _shutdown.Token, _ctl.Disconnected);
        using var gate = new SemaphoreSlim(Concurrency);
        // 各成员任务并发写入结果。
        var results = new ConcurrentDictionary<string, int>();
        // `Distinct` measures a shared tag once; results are keyed by tag.
        await Task.WhenAll(_names.Values.Distinct().Select(async name =>
        {
            await gate.WaitAsync(lifetime.Token);
            try
            {
                int measured;
                try
                {
                    using var budget = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    // A 15-second client deadline around a 10-second core timeout.
                    budget.CancelAfter(15_000);
                    var response = await _ctl.RequestAsync(
                        "proxies.delay",
                        new JsonObject { ["name"] = name, ["timeoutMs"] = 10_000 },
                        budget.Token);
                    // A delay of -1 or a missing value becomes 0 with an error, while a reported 0
                    // becomes max(1, 0) = 1, so 0 always means failure.
                    measured = response["delayMs"] is JsonValue value
                               && value.TryGetValue<int>(out var delay) && delay >= 0
                        ? Math.Max(1, delay)
                        : 0;
                    if (measured == 0)
                    {
                        _errors[name] = "未返回有效延迟";
                    }
                }
                // 整批被取消时直接向上抛出。
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (_ctl.IsConnected)
                {
                    // Reached only while the connection is up; after a disconnect, the exception
                    // propagates out of `WhenAll` instead.
                    measured = 0;
                    _errors[name] = ex.Message;
                }

                results[name] = measured;
                try
                {
                    progress?.Invoke(name, measured);
                }
                catch
                {
                    // 进度回调的异常不能影响余下节点的测速。
                }
            }
            finally
            {
                gate.Release();
            }
        }));

        // Built after every member task finishes; key order follows the concurrent dictionary's
        // enumeration.
        var delays = new JsonObject();
        foreach (var (name, delay) in results)
        {
            delays[name] = delay;
        }

        return delays;
    }

    /// <summary>逐趟诊断：复用持久连接，按 runId 关联进行中的请求。</summary>
    public Task<JsonObject> DiagnoseAsync(
        string outbound,
        string test,
        string? url,
        int durationMs,
        Action<JsonObject>? progress,
        CancellationToken token,
        Action<JsonObject>? log = null)
        => VeloBatchRequests.DiagnoseAsync(
            _ctl, _diagnostic, _shutdown.Token, outbound, test, url, durationMs, progress, token, log);

    public ValueTask DisposeAsync()
    {
        // Cancels and disposes without waiting for running work to observe the cancellation.
        _shutdown.Cancel();
        _shutdown.Dispose();
        return ValueTask.CompletedTask;
    }
}
