/*
 * Polls the running core's traffic counters once a second on a background task and reports each
 * sample to AppEvents.DispatcherStatisticsRequested and to the callback given to Init. Xray-style
 * cores are asked over gRPC with their counters reset on each read. sing-box is asked over its
 * clash API, with running totals turned into differences. velocore is left to StartVelo. Close
 * cancels the token that the loop and the velocore poller share.
 */
namespace ServiceLib.Manager;

/// <summary>
/// Polls the running core's traffic counters and reports the speed.
/// </summary>
public sealed partial class StatisticsManager
{
    private static readonly Lazy<StatisticsManager> _instance = new(() => new());
    public static StatisticsManager Instance => _instance.Value;

    private static readonly string[] _statsServices = ["xray.app.stats.command.StatsService", "v2ray.core.app.stats.command.StatsService"];
    private CancellationTokenSource? _cts;
    private string? _statsService;
    private (long Up, long Down)? _singboxTotals;

    /// <summary>
    /// Starts polling once a second while a core runs (when statistics are on): each poll's
    /// traffic since the last one goes to AppEvents.DispatcherStatisticsRequested and the callback.
    /// A second Init replaces the first.
    /// </summary>
    public Task Init(Config config, Func<ServerSpeedItem, Task> updateFunc)
    {
        Close();
        if (!config.GuiItem.EnableStatistics)
        {
            return Task.CompletedTask;
        }
        // The token is captured locally, so the loop keeps its own source even after a later Init
        // replaces _cts.
        var cts = _cts = new CancellationTokenSource();
        StartVelo(updateFunc, cts.Token);
        _ = Task.Run(() => Run(config, updateFunc, cts.Token));
        return Task.CompletedTask;
    }

    public void Close()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task Run(Config config, Func<ServerSpeedItem, Task> updateFunc, CancellationToken token)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first sample arrives a second after Init;
                // cancellation during the delay ends the loop through the
                // OperationCanceledException catch.
                await Task.Delay(1000, token);
                if (!CoreManager.Instance.IsCoreRunning || AppManager.Instance.RunningCoreType == ECoreType.velocore)
                {
                    // Clearing the totals means the first sing-box poll after a stop or a core
                    // switch reports the full totals since that core started.
                    _singboxTotals = null;
                    continue;
                }
                // The api inbound listens on the first inbound's port plus the numeric value of
                // EInboundProtocol.api; with no inbound, the port is based on 10808.
                var port = (config.Inbound.FirstOrDefault()?.LocalPort ?? 10808) + (int)EInboundProtocol.api;
                var item = AppManager.Instance.RunningCoreType == ECoreType.sing_box
                    ? await QuerySingbox(client, port, token)
                    : await QueryXray(client, port, token);
                if (item is null)
                {
                    continue;
                }
                AppEvents.DispatcherStatisticsRequested.Publish(item);
                await updateFunc(item);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other failures, such as a refused connection, are logged and the loop goes on to
                // the next second.
                Logging.SaveLog("StatisticsManager", ex);
            }
        }
    }

    /// <summary>
    /// Asks the Xray/v2ray StatsService (gRPC over plain HTTP/2) for the outbound counters and
    /// resets them, so the values are the traffic since the last poll.
    /// </summary>
    private async Task<ServerSpeedItem?> QueryXray(HttpClient client, int port, CancellationToken token)
    {
        // QueryStatsRequest { reset = true } in one gRPC frame: no compression, length 2.
        byte[] frame = [0, 0, 0, 0, 2, 0x10, 0x01];
        // Both service names are tried in order until one answers. After that, only the remembered
        // one is asked, and if it later fails the poll gives null without trying the other name.
        foreach (var service in _statsService is null ? _statsServices : [_statsService])
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://{Global.Loopback}:{port}/{service}/QueryStats")
            {
                Version = HttpVersion.Version20,
                VersionPolicy = HttpVersionPolicy.RequestVersionExact,
                Content = new ByteArrayContent(frame),
            };
            request.Content.Headers.ContentType = new("application/grpc");
            request.Headers.TryAddWithoutValidation("TE", "trailers");
            using var response = await client.SendAsync(request, token);
            var body = await response.Content.ReadAsByteArrayAsync(token);
            // gRPC puts grpc-status in the trailers, or in the headers for a trailers-only reply;
            // when neither has it, the call counts as OK.
            var status = response.TrailingHeaders.TryGetValues("grpc-status", out var t) ? t.First()
                : response.Headers.TryGetValues("grpc-status", out var h) ? h.First() : "0";
            if (!response.IsSuccessStatusCode || status != "0")
            {
                continue;
            }
            _statsService = service;
            // The first 5 bytes are the gRPC message prefix (compression flag and 4-byte length);
            // a shorter body leaves an empty span and an empty result.
            return ParseStats(body.AsSpan(Math.Min(5, body.Length)));
        }
        return null;
    }

    /// <summary>
    /// Sums QueryStatsResponse { repeated Stat { name = 1; value = 2 } stat = 1 } into proxy and
    /// direct traffic; names read "outbound&gt;&gt;&gt;TAG&gt;&gt;&gt;traffic&gt;&gt;&gt;uplink|downlink".
    /// </summary>
    private static ServerSpeedItem ParseStats(ReadOnlySpan<byte> data)
    {
        var item = new ServerSpeedItem();
        var pos = 0;
        while (pos < data.Length)
        {
            // 0x0A is field 1 with wire type 2, the repeated stat entry; any other key stops the
            // parse.
            var key = ReadVarint(data, ref pos);
            var length = (int)ReadVarint(data, ref pos);
            if (key != 0x0A)
            {
                break;
            }
            var stat = data.Slice(pos, length);
            pos += length;
            string name = string.Empty;
            long value = 0;
            for (var p = 0; p < stat.Length;)
            {
                var field = ReadVarint(stat, ref p);
                if (field == 0x0A)
                {
                    var n = (int)ReadVarint(stat, ref p);
                    name = Encoding.UTF8.GetString(stat.Slice(p, n));
                    p += n;
                }
                else
                {
                    value = (long)ReadVarint(stat, ref p);
                }
            }
            var parts = name.Split(">>>");
            // A name with four parts, whose second part starts with Global.ProxyTag and whose
            // fourth part is downlink, adds its value to ProxyDown. Names from other sources or
            // with another part count are skipped, and any fourth part other than uplink counts as
            // down.
            if (parts.Length != 4 || parts[0] != "outbound")
            {
                continue;
            }
            var up = parts[3] == "uplink";
            if (parts[1].StartsWith(Global.ProxyTag, StringComparison.Ordinal))
            {
                if (up) item.ProxyUp += value; else item.ProxyDown += value;
            }
            else if (parts[1] == Global.DirectTag)
            {
                if (up) item.DirectUp += value; else item.DirectDown += value;
            }
        }
        return item;
    }

    /// <summary>
    /// Reads a protobuf base-128 varint, low seven bits first, where a set high bit means more
    /// bytes follow. For example, the bytes 0xAC 0x02 give 0x2C + (0x02 &lt;&lt; 7) = 300. Running
    /// off the end returns what was read so far.
    /// </summary>
    private static ulong ReadVarint(ReadOnlySpan<byte> data, ref int pos)
    {
        ulong value = 0;
        for (var shift = 0; pos < data.Length; shift += 7)
        {
            var b = data[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80)
            {
                break;
            }
        }
        return value;
    }

    /// <summary>
    /// sing-box: the clash API's running totals, as the change since the last poll.
    /// </summary>
    private async Task<ServerSpeedItem?> QuerySingbox(HttpClient client, int port, CancellationToken token)
    {
        var json = JsonUtils.ParseJson(await client.GetStringAsync($"http://{Global.Loopback}:{port}/connections", token));
        if (json is null)
        {
            return null;
        }
        var totals = (Up: json["uploadTotal"]?.GetValue<long>() ?? 0, Down: json["downloadTotal"]?.GetValue<long>() ?? 0);
        // Example: last totals (100, 200) and current totals (150, 260) give a sample of 50 up and
        // 60 down. If either total drops below its last value, the previous totals count as zero
        // and the whole new totals are reported.
        var last = _singboxTotals is { } l && l.Up <= totals.Up && l.Down <= totals.Down ? l : (0, 0);
        _singboxTotals = totals;
        return new ServerSpeedItem { ProxyUp = totals.Up - last.Up, ProxyDown = totals.Down - last.Down };
    }
}
