/*
 * Static helpers that let one control client (`VeloCtlClient`) carry a whole group measurement or
 * a whole diagnostic run. The group-delay helpers build request parameters, compute a time budget
 * and filter incremental events into per-member progress callbacks. `EgressAsync` runs a single
 * egress query under its own deadline, and `Delays` extracts the result object from a group
 * response. `DiagnoseAsync` holds the caller's semaphore for the entire run and subscribes to
 * client events before sending the request. It buffers events until the run id is known, waits for
 * the completion event, and cancels a run that is left unfinished.
 */
using System.Text.Json.Nodes;

namespace ServiceLib.Services;

/// <summary>
/// Velo 用一条连接承载整组/整趟请求，避免每个节点各开一个 CLI 与 Velo 进程。
/// </summary>
public static class VeloBatchRequests
{
    /// <summary>
    /// Core-side timeout per member; `GroupBudget` adds the same 10 seconds per member on top of a
    /// 15-second base, so `GroupBudget(3)` is 15000 + 3 × 10000 = 45 seconds.
    /// </summary>
    public const int MemberTimeoutMs = 10_000;

    /// <summary>组总预算：每个成员打满自己的超时后仍留出富余。</summary>
    public static TimeSpan GroupBudget(int members)
        => TimeSpan.FromMilliseconds(15_000d + members * 10_000d);

    /// <summary>构造 <c>group.delay</c> 请求参数。</summary>
    public static JsonObject GroupDelayParameters(string group)
        => new() { ["group"] = group, ["timeoutMs"] = MemberTimeoutMs };

    /// <summary>把增量测速事件转换为逐成员进度。</summary>
    public static Action<string, JsonObject> GroupDelayListener(string group, Action<string, int>? progress)
        => (name, data) =>
        {
            // The listener does nothing unless every check passes: a callback exists, the event is
            // `group.delay` for this group, `member` is a string, and `delayMs` reads as an int.
            if (progress is null
                || name != "group.delay"
                || data["group"]?.GetValue<string>() != group
                || data["member"]?.GetValue<string>() is not { } member
                || data["delayMs"] is not JsonValue delayValue
                || !delayValue.TryGetValue<int>(out var delayMs))
            {
                return;
            }

            try
            {
                progress(member, delayMs);
            }
            catch
            {
                // 进度是观察侧，不能把实际测速任务拖死。
            }
        };

    /// <summary>
    /// 查询出站的出口 IP 与国家；<paramref name="url"/> 存在时随请求一起发送。
    /// </summary>
    public static async Task<IpInfoResult> EgressAsync(
        VeloCtlClient ctl,
        string outbound,
        string? url,
        CancellationToken token,
        int timeoutMs = MemberTimeoutMs)
    {
        // Either the caller's token or the local deadline ends the request; the deadline is the
        // core timeout plus 5 seconds (15 seconds by default), so the core-side timeout elapses
        // first.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
        budget.CancelAfter(timeoutMs + 5_000);

        var parameters = new JsonObject { ["name"] = outbound, ["timeoutMs"] = timeoutMs };
        // The `url` key is only sent when `url` is non-empty; otherwise the core receives just the
        // name and timeout.
        if (url.IsNotEmpty())
        {
            parameters["url"] = url;
        }

        var result = await ctl.RequestAsync("proxies.egress", parameters, budget.Token);
        var ip = result["ip"]?.GetValue<string>();
        // A response without an IP is treated as a failure, while a missing country is tolerated
        // and reported as "unknown".
        if (ip.IsNullOrEmpty())
        {
            throw new IOException("出口 IP 查询没有返回 IP。");
        }

        var country = result["country"]?.GetValue<string>();
        // `IpInfoResult` takes the country first and the IP second.
        return new IpInfoResult(country.IsNullOrEmpty() ? "unknown" : country!, ip);
    }

    /// <summary>返回组响应的结果对象。</summary>
    public static JsonObject Delays(JsonObject response)
        => response["delays"] as JsonObject
           ?? throw new IOException("整批测速未返回节点结果。");

    /// <summary>执行一趟诊断。</summary>
    public static async Task<JsonObject> DiagnoseAsync(
        VeloCtlClient ctl,
        SemaphoreSlim gate,
        CancellationToken shutdown,
        string outbound,
        string test,
        string? url,
        int durationMs,
        Action<JsonObject>? progress,
        CancellationToken token,
        Action<JsonObject>? log = null)
    {
        // The semaphore wait sits outside the try, so a wait cancelled by the caller or by
        // shutdown throws without releasing a slot it never took.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, shutdown);
        await gate.WaitAsync(lifetime.Token);
        try
        {
            // Asynchronous continuations keep `TrySetResult`, which is called while `sync` is
            // held, from running the awaiting code inline inside that lock.
            var completion = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            var parameters = new JsonObject { ["name"] = outbound, ["test"] = test };
            if (url.IsNotEmpty())
            {
                parameters["url"] = url;
            }

            // When `durationMs` is zero or negative, neither `durationMs` nor `concurrency` is
            // sent.
            if (durationMs > 0)
            {
                parameters["durationMs"] = durationMs;
                // 持续下载/上传诊断自身需要单连接，多连接会让累计吞吐跨过线路真实上限。
                parameters["concurrency"] = 1;
            }

            // 监听器在拿到 runId 之前就收到事件时先暂存，拿到后按 runId 重放，
            // 结束时恒定移除。
            var sync = new object();
            // Stays null until the start response arrives; until then, matching events go into the
            // `early` list.
            string? runId = null;
            List<(string Name, JsonObject Data)>? early = [];
            // Only called once `runId` is set. It drops events from other runs on the shared
            // connection, passes every `diag` event to the log, passes `diag` events with a
            // `progress` object to the progress callback, and completes the run on `diag.done`.
            void Match(string name, JsonObject data)
            {
                if (data["runId"]?.GetValue<string>() != runId)
                {
                    return;
                }

                if (name == "diag")
                {
                    // Every step of the run reaches the log callback; a throwing observer is ignored.
                    try { log?.Invoke(data); } catch { }
                }

                if (name == "diag.done")
                {
                    // `TrySetResult` makes any later `diag.done` for the same run a no-op.
                    completion.TrySetResult(data);
                }
                else if (name == "diag" && data["progress"] is JsonObject step)
                {
                    try
                    {
                        progress?.Invoke(step);
                    }
                    catch
                    {
                        // 步骤块渲染是观察侧。
                    }
                }
            }

            // Runs on the client's event thread; only `diag` and `diag.done` events pass, and they
            // are either buffered or matched under `sync`.
            void SessionHandler(string name, JsonObject data)
            {
                if (name != "diag" && name != "diag.done")
                {
                    return;
                }

                lock (sync)
                {
                    if (runId is null)
                    {
                        // Before the run id is known, at most 512 events are kept and later ones
                        // are dropped.
                        if (early.Count < 512)
                        {
                            early.Add((name, data));
                        }
                    }
                    else
                    {
                        Match(name, data);
                    }
                }
            }

            // Subscribing before the request is sent ensures that events arriving ahead of the
            // response are buffered rather than lost.
            ctl.EventReceived += SessionHandler;
            Exception? failure = null;
            JsonObject? result = null;
            try
            {
                lifetime.Token.ThrowIfCancellationRequested();
                // The start request has a fixed 5-second budget that is not linked to `lifetime`,
                // which is checked only once just before the request.
                using var requestBudget = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var response = await ctl.RequestAsync("proxies.diagnose", parameters, requestBudget.Token);
                // Setting `runId` and replaying under the same lock means each event is either
                // buffered before the replay or matched after it, never both and never out of
                // order.
                lock (sync)
                {
                    runId = response["runId"]?.GetValue<string>()
                            ?? throw new IOException("Velo diagnostic runId is missing.");
                    foreach (var item in early)
                    {
                        Match(item.Name, item.Data);
                    }

                    early.Clear();
                }

                // 超时为 max(诊断上限 + 20s 余量, 30s)。
                var timeout = TimeSpan.FromMilliseconds(Math.Max(30_000, durationMs + 20_000));
                // With `durationMs` = 5000 the wait is max(30000, 25000) = 30 s; with 60000 it is
                // 80 s.
                var done = await completion.Task.WaitAsync(timeout, lifetime.Token);
                // The done event must carry `ok` = true; otherwise its `error` text, or a default
                // message, becomes an `IOException`.
                if (done["ok"]?.GetValue<bool>() != true)
                {
                    throw new IOException(done["error"]?.GetValue<string>() ?? "Velo diagnostic failed.");
                }

                // A missing or non-object `result` yields an empty object.
                result = done["result"] as JsonObject ?? [];
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                ctl.EventReceived -= SessionHandler;
                // The cancel request is sent only when the run started, has not completed and the
                // connection is still up, for example after a timeout or caller cancellation; it
                // gets one second.
                if (ctl.IsConnected && !completion.Task.IsCompleted && runId is not null)
                {
                    try
                    {
                        using var cancelBudget = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                        await ctl.RequestAsync(
                            "proxies.diagnose.cancel",
                            new JsonObject { ["runId"] = runId },
                            cancelBudget.Token);
                    }
                    catch
                    {
                        // 连接断开或取消命令超时。
                    }
                }
            }

            if (failure is not null)
            {
                // The stored exception is rethrown after cleanup with its original stack trace
                // preserved.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }

            return result!;
        }
        finally
        {
            // Releases the slot taken at the start, whether the run succeeded, failed or was
            // cancelled.
            gate.Release();
        }
    }
}
