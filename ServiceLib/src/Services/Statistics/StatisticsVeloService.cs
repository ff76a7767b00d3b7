/*
 * Polls the running Velo core's control client about once a second for per-outbound traffic and
 * sums it into proxy and direct totals. The per-interval difference is pushed to the update
 * callback. The loop starts in the constructor and runs until Close cancels the shared token
 * source. A new or replaced client only sets a baseline, so no difference is ever computed across
 * two clients.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;

namespace ServiceLib.Services.Statistics;

public sealed class StatisticsVeloService
{
    private readonly Func<ServerSpeedItem, Task> _update;
    private readonly CancellationTokenSource _stop = new();

    public StatisticsVeloService(Func<ServerSpeedItem, Task> update)
    {
        _update = update;
        // The polling task is started and not awaited, so the constructor returns at once.
        _ = Run();
    }

    public void Close()
    {
        _stop.Cancel();
    }

    /// <summary>
    /// Rows lacking a "today" array of at least two values are skipped; index 0 is upload and index
    /// 1 is download. DIRECT counts as direct, REJECT is dropped, and every other name, even a
    /// missing one, counts as proxy. For example, DIRECT [10,20], proxy [5,5] and REJECT [1,1] give
    /// proxy (5,5) and direct (10,20).
    /// </summary>
    public static (long ProxyUp, long ProxyDown, long DirectUp, long DirectDown) Totals(JsonObject data)
    {
        long proxyUp = 0, proxyDown = 0, directUp = 0, directDown = 0;
        foreach (var node in data["rows"] as JsonArray ?? [])
        {
            var values = node?["today"] as JsonArray;
            if (values == null || values.Count < 2)
            {
                continue;
            }

            string? name = node?["name"]?.GetValue<string>();
            long upload = values[0]!.GetValue<long>();
            long download = values[1]!.GetValue<long>();
            if (string.Equals(name, "DIRECT", StringComparison.OrdinalIgnoreCase))
            {
                directUp += upload;
                directDown += download;
            }
            else if (!string.Equals(name, "REJECT", StringComparison.OrdinalIgnoreCase))
            {
                proxyUp += upload;
                proxyDown += download;
            }
        }

        return (proxyUp, proxyDown, directUp, directDown);
    }

    private async Task Run()
    {
        VeloCtlClient? previousClient = null;
        (long ProxyUp, long ProxyDown, long DirectUp, long DirectDown) previous = default;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(1000, _stop.Token);
                var client = CoreManager.Instance.VeloControl;
                if (client == null)
                {
                    previousClient = null;
                    continue;
                }

                // Each request gets a two-second limit linked to the stop token, so either one
                // cancels it.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                var current = Totals(await client.RequestAsync("stats.traffic",
                    new JsonObject { ["by"] = "outbound" }, timeout.Token));
                // The first reading from a client only becomes the baseline.
                if (!ReferenceEquals(client, previousClient))
                {
                    previous = current;
                    previousClient = client;
                    continue;
                }
                // Totals are divided by 1000 before subtracting and clamped at zero, so a counter
                // reset never yields a negative value. For example, 1500 then 4200 gives 4 - 1 =
                // 3.
                var item = new ServerSpeedItem
                {
                    ProxyUp = Math.Max(0, current.ProxyUp / 1000 - previous.ProxyUp / 1000),
                    ProxyDown = Math.Max(0, current.ProxyDown / 1000 - previous.ProxyDown / 1000),
                    DirectUp = Math.Max(0, current.DirectUp / 1000 - previous.DirectUp / 1000),
                    DirectDown = Math.Max(0, current.DirectDown / 1000 - previous.DirectDown / 1000)
                };
                previous = current;
                await _update(item);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // Clearing the client makes the next successful reading a fresh baseline rather
                // than a difference.
                previousClient = null;
            }
        }
    }
}
