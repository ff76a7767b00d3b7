/*
 * Runs one diagnostic test against a single node and turns the outcome into a short summary.
 * RunAsync asks OpenAsync for a session, trying a catalog session first, then a main-core session,
 * then a private test process. It then sends latency to LatencyAsync and every other test to the
 * session's DiagnoseAsync. Log and progress callbacks are wrapped so they cannot fail a test, and
 * Summarize and FormatSpeed turn the raw JSON into a one-line result.
 */
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Services;

/// <summary>
/// Per-node diagnostics for the node context menu's 诊断 submenu: latency, tcp,
/// udp, nat, download and upload checks pointed at one specific node. Each test
/// opens a core session just for itself and disposes it once that test finishes.
/// </summary>
public static class NodeDiagnosticService
{
    /// <summary>
    /// Test identifiers compared against RunAsync's test argument; any other string is still passed
    /// to DiagnoseAsync and summarized with the generic completion text.
    /// </summary>
    public const string TestLatency = "latency";
    public const string TestTcp = "tcp";
    public const string TestUdp = "udp";
    public const string TestNat = "nat";
    public const string TestDownload = "download";
    public const string TestUpload = "upload";
    /// <summary>
    /// Run length passed to DiagnoseAsync for download and upload only; every other test passes 0.
    /// </summary>
    public const int BandwidthDurationMs = 10_000;

    public sealed record LogLine(DateTime Time, string Level, string Text);

    /// <summary>
    /// Raw is null on failed tests and for IOException failures, so callers must check Ok before
    /// reading it.
    /// </summary>
    public sealed record TestResult(bool Ok, string Summary, JsonObject? Raw);

    public static async Task<TestResult> RunAsync(
        Config config,
        ProfileItem node,
        string test,
        Action<LogLine> log,
        Action<string> live,
        CancellationToken token)
    {
        // Matches the Action<string, string> shape that LatencyAsync expects, so both paths log
        // through the same guard.
        void emit(string text, string level = "info")
        {
            try
            {
                log(new LogLine(DateTime.Now, level, text));
            }
            catch
            {
                // Logging must never fail the test.
            }
        }

        (IVeloBatchSession session, string source) = await OpenAsync(config, node, token);
        // Disposes the session on every exit: the latency return, the IOException result and the
        // normal result.
        await using (session)
        {
            // The outbound name, not IndexId, is the key for both the latency results and
            // DiagnoseAsync.
            string name = session.GetOutboundName(node.IndexId);
            emit("Test runs in: " + source);

            if (test == TestLatency)
            {
                return await LatencyAsync(session, name, emit, token);
            }

            bool speed = test is TestDownload or TestUpload;
            // Only download gets a custom URL, and an empty configured URL becomes null.
            string? speedUrl = test == TestDownload
                ? config.SpeedTestItem.SpeedTestUrl.NullIfEmpty()
                : null;
            JsonObject r;
            try
            {
                r = await session.DiagnoseAsync(
                    name,
                    test,
                    speedUrl,
                    speed ? BandwidthDurationMs : 0,
                    speed ? p =>
                    {
                        // Progress frames without a numeric bps value are ignored; for example,
                        // bps 1_250_000 is shown live as "10.0 Mbps (1.19 MB/s)".
                        if (p["bps"] is JsonValue bv && bv.TryGetValue(out double bps))
                        {
                            try
                            {
                                live?.Invoke(FormatSpeed(bps));
                            }
                            catch
                            {
                                // Never break the test.
                            }
                        }
                    } : null,
                    token,
                    data =>
                    {
                        string? msg = data["msg"]?.GetValue<string>();
                        if (msg.IsNullOrEmpty())
                        {
                            return;
                        }
                        // Progress frames that carry no interval are skipped here; frames that
                        // have one are still logged.
                        if (data["progress"] is JsonObject progress && progress["interval"] is null)
                        {
                            return; // sustained-load ticks use the progress bar instead
                        }
                        // tsUs is read as microseconds since the Unix epoch; for example,
                        // 2_500_000 us becomes 2_500 ms and is then converted to local time,
                        // otherwise the receive time is used.
                        DateTime time = data["tsUs"] is JsonValue tv && tv.TryGetValue(out long us)
                            ? DateTimeOffset.FromUnixTimeMilliseconds(us / 1000).LocalDateTime
                            : DateTime.Now;
                        try
                        {
                            log(new LogLine(time, data["level"]?.GetValue<string>() ?? "info", msg));
                        }
                        catch
                        {
                            // Never break the test.
                        }
                    });
            }
            catch (IOException e)
            {
                // Only IOException becomes a failed result; other exceptions from DiagnoseAsync
                // propagate to the caller, as do the InvalidOperationException cases from
                // OpenAsync.
                return new TestResult(false, e.Message, null);
            }

            return new TestResult(true, Summarize(test, r), r);
        }
    }

    private static async Task<TestResult> LatencyAsync(
        IVeloBatchSession session, string name, Action<string, string> info, CancellationToken token)
    {
        info("Measuring latency (same method as the node list)", "info");
        JsonObject? results = await session.MeasureBatchDelaysAsync(null, token);
        // Delays are looked up by outbound name; a missing entry, a non-integer value or zero or
        // less all count as failure.
        JsonValue? v = results[name] as JsonValue;
        if (v is null || !v.TryGetValue(out int delayMs) || delayMs <= 0)
        {
            // Only a catalog session keeps per-node error texts; every other case reports
            // "timeout".
            string cause = session is VeloCatalogBatchSession catalog
                && catalog.Errors.TryGetValue(name, out string? rejected)
                ? rejected
                : "timeout";
            info("[Test Failed] " + cause, "error");
            return new TestResult(false, "超时或失败", null);
        }
        // Divides the raw value by 10 and floors the result at 1, so 253 gives 25 and 5 gives 1.
        int latency = Math.Max(1, delayMs / 10);
        info("[Test Completed]", "ok");
        return new TestResult(true, latency + " ms", new JsonObject { ["delayMs"] = latency });
    }

    private static async Task<(IVeloBatchSession Session, string Source)> OpenAsync(
        Config config, ProfileItem node, CancellationToken token)
    {
        VeloCatalogBatchSession? catalog = VeloCatalogBatchSession.TryCreate(
            new ProfilesAdapter<ProfileItem>(node), out List<ProfileItem> toAppend);
        if (catalog is not null)
        {
            return (catalog, "running core");
        }

        VeloMainBatchSession? main = null;
        try
        {
            // A start failure is logged and falls through to the private process, but a
            // cancellation requested through token is rethrown so the whole run stops.
            main = await VeloMainBatchSession.TryStartAsync(config, new ProfilesAdapter<ProfileItem>(node), token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Node diagnostic: running core unavailable", ex);
        }

        if (main is not null)
        {
            // Once the main core starts, a node it rejects ends the search with its rejection
            // reason; the private process is not tried.
            if (main.Outbounds.ContainsKey(node.IndexId))
            {
                return (main, "running core (temporary node)");
            }
            string? reason = main.RejectedNodes.GetValueOrDefault(node.IndexId);
            await main.DisposeAsync();
            throw new InvalidOperationException(reason ?? "内置内核不支持这个节点。");
        }
        // Last resort, reached only when no catalog session exists and the main core could not be
        // started.
        VeloTestSession session = await VeloTestSession.StartBatchAsync(
            config, new ProfilesAdapter<ProfileItem>(node), token);
        if (session.Outbounds.ContainsKey(node.IndexId))
        {
            return (session, "private test process");
        }
        await session.DisposeAsync();
        throw new InvalidOperationException("内置内核不支持这个节点。");
    }

    private static int? Int(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out double d) ? checked((int)Math.Round(d)) : null;

    private static string Summarize(string test, JsonObject r)
    {
        switch (test)
        {
            case TestTcp:
                {
                    List<string> parts = [];
                    if (Int(r, "rttMs") is { } rtt)
                    {
                        parts.Add($"{rtt} ms");
                    }
                    // Missing parts count as 0; for example, rttMs 40 with connectMs 15 and
                    // handshakeMs 30 yields "40 ms · 建连 45 ms".
                    int handshake = checked((Int(r, "connectMs") ?? 0) + (Int(r, "handshakeMs") ?? 0));
                    if (handshake > 0)
                    {
                        parts.Add($"建连 {handshake} ms");
                    }
                    return parts.Count > 0 ? string.Join(" · ", parts) : "已连通";
                }
            case TestUdp:
                return Int(r, "rttMs") is { } udpRtt ? $"{udpRtt} ms" : "已连通";
            case TestNat:
                string? type = r["type"]?.GetValue<string>();
                // Unrecognized or missing NAT types fall to the unknown label.
                string label = type switch
                {
                    "full-cone" => "完全锥形（Full Cone）",
                    "restricted" => "受限锥形（Restricted）",
                    "port-restricted" => "端口受限锥形（Port Restricted）",
                    "symmetric" => "对称型（Symmetric）",
                    "blocked" => "UDP 不通",
                    _ => "未知"
                };
                string? mapped = r["mapped"]?.GetValue<string>();
                return mapped.IsNullOrEmpty() ? label : label + " · " + mapped;
            case TestDownload:
            case TestUpload:
                // Download and upload leave the switch to share the bandwidth formatting below.
                break;
            default:
                return "完成";
        }
        double bps = r["bps"] is JsonValue bv && bv.TryGetValue(out double x) ? x : 0;
        double bytes = r["bytes"] is JsonValue sv && sv.TryGetValue(out double y) ? y : 0;
        // Missing bps or bytes default to 0, and the byte count is cast with checked, so an
        // out-of-range value throws.
        return FormatSpeed(bps) + " · 共 " + Utils.HumanFy(checked((long)bytes));
    }

    public static string FormatSpeed(double bytesPerSecond)
    {
        // Bits per second over 10^6 gives Mbps, while MB/s uses 1024 × 1024; for example,
        // 1_250_000 B/s gives "10.0 Mbps (1.19 MB/s)".
        double mbps = bytesPerSecond * 8d / 1_000_000d;
        return $"{mbps:F1} Mbps ({bytesPerSecond / 1024d / 1024d:F2} MB/s)";
    }
}
