/*
 * Holds the last 60 speed samples and turns them into display text and graph shapes. Add pushes
 * one sample per call, and Snapshot hands out copies. GraphPaths turns such copies into SVG path
 * strings for a download area and an upload line. FormatSpeed renders a byte rate with decimal
 * units in English or Russian. PingThroughTunnelAsync times a HEAD request made through the local
 * SOCKS port, and PingClass maps its result to a rating.
 */
using System.Diagnostics;
using System.Text;

namespace ServiceLib.Services;

/// <summary>
/// Fixed-capacity buffer of download/upload samples for the speed graph. 60 one-second
/// ticks. Lock-guarded so that adding a sample and taking a snapshot never interleave.
/// </summary>
public sealed class GalvimexSpeedHistory
{
    public const int Capacity = 60;

    private readonly long[] _down = new long[Capacity];
    private readonly long[] _up = new long[Capacity];
    private readonly object _lock = new();
    private int _count;

    public void Add(long down, long up)
    {
        lock (_lock)
        {
            // Shifts every sample one slot left and drops the oldest at index 0, so the newest
            // always sits at the last index. After three adds, indices 57 to 59 hold them and the
            // rest stay zero.
            Array.Copy(_down, 1, _down, 0, Capacity - 1);
            Array.Copy(_up, 1, _up, 0, Capacity - 1);
            _down[^1] = Math.Max(0, down);
            _up[^1] = Math.Max(0, up);
            _count = Math.Min(Capacity, _count + 1);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            Array.Clear(_down);
            Array.Clear(_up);
            _count = 0;
        }
    }

    public (long[] Down, long[] Up) Snapshot()
    {
        lock (_lock)
        {
            // Returns copies, so later Add or Clear calls cannot change what the caller holds.
            // Unfilled slots come back as zeros.
            return ((long[])_down.Clone(), (long[])_up.Clone());
        }
    }
}

public static class GalvimexLive
{
    /// <summary>The graph of an idle link (all samples zero).</summary>
    public static readonly string FlatGraph = GraphPaths(new long[GalvimexSpeedHistory.Capacity], new long[GalvimexSpeedHistory.Capacity]).DownArea;

    public const double GraphWidth = 360;
    public const double GraphHeight = 44;

    public static string FormatSpeed(long bytesPerSecond, bool english = false)
    {
        var culture = english
            ? System.Globalization.CultureInfo.GetCultureInfo("en-US")
            : System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

        var n = Math.Max(0, bytesPerSecond);
        var b = english ? "B/s" : "Б/с";
        var k = english ? "KB/s" : "КБ/с";
        var m = english ? "MB/s" : "МБ/с";
        var g = english ? "GB/s" : "ГБ/с";

        // Units step by 1000, not 1024, and one decimal is kept below 10 KB/s. For example, 1500
        // gives "1.5 KB/s" in English and "1,5 КБ/с" with ru-RU, while 25 000 gives "25 KB/s".
        if (n < 1000)
        {
            return $"{n.ToString(culture)} {b}";
        }

        if (n < 1000 * 1000)
        {
            var v = n / 1000.0;
            return $"{v.ToString(n < 10000 ? "0.0" : "0", culture)} {k}";
        }

        if (n < 1000L * 1000 * 1000)
        {
            var v = n / (1000.0 * 1000);
            // A decimal is kept below 100 MB/s, so 150 000 000 gives "150 MB/s".
            return $"{v.ToString(n < 100_000_000 ? "0.0" : "0", culture)} {m}";
        }

        {
            var v = n / (1000.0 * 1000 * 1000);
            return $"{v.ToString("0.0", culture)} {g}";
        }
    }

    /// <summary>
    /// SVG path data for a filled download area and an upload line, both scaled to a
    /// shared maximum of at least 50 000 bytes/s. width/height default to 360×44.
    /// </summary>
    public static (string DownArea, string UpLine) GraphPaths(
        long[] down, long[] up,
        double width = GraphWidth, double height = GraphHeight)
    {
        var n = down.Length;
        // The 50 000 floor keeps a near-idle link from being stretched to full height.
        var max = Math.Max(50_000, Math.Max(down.Max(), up.Max()));

        // Spreads the samples evenly across the width: with 60 samples and width 360, index 59
        // lands at x 360.
        double X(int i) => n > 1 ? width * i / (n - 1) : 0;
        // Maps 0 to height minus 2 and max to 4, since SVG y grows downward. With height 44 and
        // max 100 000, a value of 50 000 gives 42 - 38 × 0.5 = 23.
        double Y(long v) => height - 2 - (height - 6) * Math.Min(1.0, (double)v / max);

        // Invariant culture keeps '.' as the decimal separator in path data whatever the user's
        // locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var area = new StringBuilder($"M0,0 L0,0 M0,{height.ToString("0.#", inv)} ");
        for (var i = 0; i < n; i++)
        {
            area.Append($"L{X(i).ToString("0.#", inv)},{Y(down[i]).ToString("0.#", inv)} ");
        }
        // Returning to the bottom-right corner and closing with Z makes the region under the
        // download curve fillable.
        area.Append($"L{width.ToString("0.#", inv)},{height.ToString("0.#", inv)} Z");

        var line = new StringBuilder("M0,0 L0,0 ");
        for (var i = 0; i < n; i++)
        {
            // The first sample uses M, so the upload line begins at its own point instead of
            // joining the preceding segment.
            line.Append($"{(i == 0 ? "M" : "L")}{X(i).ToString("0.#", inv)},{Y(up[i]).ToString("0.#", inv)} ");
        }

        return (area.ToString(), line.ToString().TrimEnd());
    }

    public static string PingClass(int ms)
    {
        // Zero and negative values, including the -1 failure result of the ping, yield no class.
        // For example, 200 ms rates "mid".
        return ms <= 0 ? "" : ms < 150 ? "good" : ms < 400 ? "mid" : "bad";
    }

    /// <summary>
    /// HEAD a URL through the local SOCKS proxy and time it, so the number reflects
    /// tunneled connectivity. Returns -1 on any failure (timeout, refused, DNS,
    /// non-success status) rather than throwing; only caller cancellation propagates.
    /// </summary>
    public static async Task<int> PingThroughTunnelAsync(int socksPort, string url, CancellationToken ct)
    {
        if (socksPort <= 0 || url.IsNullOrEmpty())
        {
            return -1;
        }

        try
        {
            // A new handler per call means no pooled connection is reused, so each timing includes
            // connecting through the proxy.
            using var handler = new SocketsHttpHandler
            {
                Proxy = GalvimexLocalGuard.Proxy(socksPort),
                UseProxy = true,
                ConnectTimeout = TimeSpan.FromSeconds(5),
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            var sw = Stopwatch.StartNew();
            // ResponseHeadersRead ends the timing at the headers rather than after a body.
            using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            sw.Stop();
            // Clamped to at least 1, so a very fast success never reads as the zero-or-less "no
            // result" that PingClass ignores.
            return resp.IsSuccessStatusCode ? Math.Max(1, (int)sw.ElapsedMilliseconds) : -1;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // This branch is also reached by the 6-second client timeout, whose cancellation fails
            // the caller-token filter above. Only the exception type is logged.
            Logging.SaveLog("GalvimexLive: ping failed (" + ex.GetType().Name + ")");
            return -1;
        }
    }
}
