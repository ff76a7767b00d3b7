// Stand-in for velocore: the proxy side (mixed listener, routing, dialing, delay tests, traffic).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VeloStandIn;

public sealed class Core(string configPath)
{
    public readonly string ConfigPath = configPath;
    public readonly string BaseDir = Path.GetDirectoryName(configPath)!;
    public VeloConfig Config;
    public string Mode = "rule";
    public readonly ConcurrentDictionary<string, long[]> Traffic = new();
    private readonly ConcurrentDictionary<string, string[]> _ruleSets = new();
    private TcpListener _listener;

    public bool Load(string text, out string error)
    {
        var config = VeloConfig.Parse(text, BaseDir);
        error = string.Join("; ", config.Errors.Select(e => e.Name + ": " + e.Reason));
        if (config.Errors.Count > 0) return false;
        // Selections survive a reload for groups that still hold the member.
        foreach (var group in config.Groups)
        {
            var old = Config?.Groups.FirstOrDefault(g => g.Name == group.Name);
            if (old?.Now != null && group.Members.Contains(old.Now)) group.Now = old.Now;
        }
        Config = config;
        _ruleSets.Clear();
        Mode = config.General.GetValueOrDefault("mode", Mode);
        Program.Log('I', $"config loaded: {config.Proxies.Count} proxies, {config.Groups.Count} groups, {config.Rules.Count} rules");
        if (config.TunEnable) Program.Log('W', "tun unavailable on this platform");
        return true;
    }

    public async Task StartListenerAsync()
    {
        var endpoint = IPEndPoint.Parse(Config.General.GetValueOrDefault("mixed-listen", "127.0.0.1:7890"));
        _listener = new TcpListener(endpoint);
        _listener.Start();
        Program.Log('I', "mixed listener on " + endpoint);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => ServeAsync(client));
            }
        });
        await Task.CompletedTask;
    }

    // ---- inbound: SOCKS5 (no auth, CONNECT) or HTTP (CONNECT / absolute URI) ----
    async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            var first = new byte[1];
            await stream.ReadExactlyAsync(first);
            string host; int port; byte[] pending = [];
            if (first[0] == 5)
            {
                var n = new byte[1];
                await stream.ReadExactlyAsync(n);
                await stream.ReadExactlyAsync(new byte[n[0]]);
                await stream.WriteAsync(new byte[] { 5, 0 });
                (host, port) = await ReadSocksTarget(stream);
            }
            else
            {
                var head = (char)first[0] + await ReadHead(stream);
                var request = head.Split("\r\n")[0].Split(' ');
                if (request[0] == "CONNECT")
                {
                    var ep = request[1];
                    (host, port) = (ep[..ep.LastIndexOf(':')].Trim('[', ']'), int.Parse(ep[(ep.LastIndexOf(':') + 1)..]));
                }
                else
                {
                    var uri = new Uri(request[1]);
                    (host, port) = (uri.IdnHost, uri.Port);
                    pending = Encoding.ASCII.GetBytes(request[0] + " " + uri.PathAndQuery + " " + request[2] + head[head.IndexOf("\r\n")..]);
                }
            }
            var outbound = Route(host, port);
            Stream remote;
            try
            {
                remote = await DialAsync(outbound, host, port, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Program.Log('W', $"dial {outbound} failed: {Reason(ex)}");
                await stream.WriteAsync(first[0] == 5 ? new byte[] { 5, 5, 0, 1, 0, 0, 0, 0, 0, 0 } : "HTTP/1.1 502 Bad Gateway\r\n\r\n"u8.ToArray());
                return;
            }
            using var __ = remote;
            if (first[0] == 5) await stream.WriteAsync(new byte[] { 5, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
            else if (pending.Length == 0) await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            else await remote.WriteAsync(pending);
            var counters = Traffic.GetOrAdd(outbound, _ => new long[2]);
            await Task.WhenAny(Pump(stream, remote, counters, 0), Pump(remote, stream, counters, 1));
        }
        catch (Exception ex) when (ex is IOException or SocketException or FormatException or EndOfStreamException)
        {
        }
    }

    static async Task Pump(Stream from, Stream to, long[] counters, int slot)
    {
        var buffer = new byte[16384];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read));
                Interlocked.Add(ref counters[slot], read);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    static async Task<string> ReadHead(Stream stream)
    {
        var text = new StringBuilder();
        var one = new byte[1];
        while (!text.ToString().EndsWith("\r\n\r\n"))
        {
            await stream.ReadExactlyAsync(one);
            text.Append((char)one[0]);
            if (text.Length > 65536) throw new FormatException("header too long");
        }
        return text.ToString();
    }

    static async Task<(string, int)> ReadSocksTarget(Stream stream)
    {
        var head = new byte[4];
        await stream.ReadExactlyAsync(head);
        string host;
        switch (head[3])
        {
            case 1: var v4 = new byte[4]; await stream.ReadExactlyAsync(v4); host = new IPAddress(v4).ToString(); break;
            case 4: var v6 = new byte[16]; await stream.ReadExactlyAsync(v6); host = new IPAddress(v6).ToString(); break;
            default:
                var len = new byte[1]; await stream.ReadExactlyAsync(len);
                var name = new byte[len[0]]; await stream.ReadExactlyAsync(name); host = Encoding.ASCII.GetString(name); break;
        }
        var port = new byte[2];
        await stream.ReadExactlyAsync(port);
        return (host, port[0] << 8 | port[1]);
    }

    // ---- routing ----
    public string Route(string host, int port)
    {
        var config = Config;
        if (Mode == "direct") return "DIRECT";
        if (Mode == "global") return Resolve(config.Groups.Any(g => g.Name == "GLOBAL") ? "GLOBAL" : "proxy");
        foreach (var rule in config.Rules)
        {
            if (Matches(rule, host, port)) return Resolve(rule[rule[0] == "FINAL" ? 1 : 2]);
        }
        return "DIRECT";
    }

    bool Matches(string[] rule, string host, int port)
    {
        var value = rule.Length > 1 ? rule[1] : "";
        IPAddress.TryParse(host, out var ip);
        return rule[0] switch
        {
            "FINAL" => true,
            "DOMAIN" => host.Equals(value, StringComparison.OrdinalIgnoreCase),
            "DOMAIN-SUFFIX" => Suffix(host, value),
            "DOMAIN-KEYWORD" => host.Contains(value, StringComparison.OrdinalIgnoreCase),
            "IP-CIDR" or "IP-CIDR6" => ip != null && IPNetwork.TryParse(value, out var net) && net.Contains(ip),
            "DEST-PORT" => value == port.ToString(),
            "RULE-SET" when value == "LAN" => host == "localhost" || ip != null && (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal
                || ip.AddressFamily == AddressFamily.InterNetwork && ip.GetAddressBytes() is var b && (b[0] == 10 || b[0] == 172 && b[1] >= 16 && b[1] < 32 || b[0] == 192 && b[1] == 168)),
            "RULE-SET" => RuleSet(value).Any(entry => entry.StartsWith('.') ? Suffix(host, entry[1..]) : host.Equals(entry, StringComparison.OrdinalIgnoreCase)),
            _ => false, // GEOIP and process rules: the stand-in has no GeoIP database or process table
        };
    }

    static bool Suffix(string host, string suffix) =>
        host.Equals(suffix, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>A local LIST file: plain domains (".x" = suffix) or DOMAIN/DOMAIN-SUFFIX lines.</summary>
    string[] RuleSet(string path) => _ruleSets.GetOrAdd(path, p =>
    {
        var file = Path.GetFullPath(p, BaseDir);
        if (!File.Exists(file)) return [];
        return File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] is not ('#' or ';'))
            .Select(l => l.Split(',') is var f && f.Length > 1 ? (f[0] == "DOMAIN-SUFFIX" ? "." + f[1] : f[1]) : l).ToArray();
    });

    /// <summary>A group name resolves to its current member, down to a proxy, DIRECT or REJECT.</summary>
    public string Resolve(string name)
    {
        for (var depth = 0; depth < 16; depth++)
        {
            var group = Config.Groups.FirstOrDefault(g => g.Name == name);
            if (group == null) return name;
            name = group.Now ?? "REJECT";
        }
        return "REJECT";
    }

    // ---- outbound ----
    public async Task<Stream> DialAsync(string outbound, string host, int port, CancellationToken token)
    {
        if (outbound == "REJECT") throw new IOException("Rejected");
        if (outbound == "DIRECT") return await Tcp(host, port, token);
        var proxy = Config.Proxies.FirstOrDefault(p => p.Name == outbound) ?? throw new IOException("Route");
        if (proxy.Type != "socks5") throw new NotSupportedException("Proto");
        // A chain hop reaches its server through the hop before it.
        var stream = proxy.Opts.TryGetValue("underlying-proxy", out var under)
            ? await DialAsync(Resolve(under), proxy.Host, proxy.Port, token)
            : await Tcp(proxy.Host, proxy.Port, token);
        try
        {
            var user = proxy.Opts.GetValueOrDefault("username", "");
            var pass = proxy.Opts.GetValueOrDefault("password", "");
            var auth = user.Length > 0;
            await stream.WriteAsync(new byte[] { 5, 1, (byte)(auth ? 2 : 0) }, token);
            var reply = new byte[2];
            await stream.ReadExactlyAsync(reply, token);
            if (reply[1] == 2)
            {
                var u = Encoding.UTF8.GetBytes(user);
                var p = Encoding.UTF8.GetBytes(pass);
                await stream.WriteAsync(new byte[] { 1, (byte)u.Length }.Concat(u).Append((byte)p.Length).Concat(p).ToArray(), token);
                await stream.ReadExactlyAsync(reply, token);
                if (reply[1] != 0) throw new IOException("Rejected");
            }
            else if (reply[1] != 0) throw new IOException("Proto");
            var name = Encoding.ASCII.GetBytes(host);
            await stream.WriteAsync(new byte[] { 5, 1, 0, 3, (byte)name.Length }.Concat(name).Append((byte)(port >> 8)).Append((byte)port).ToArray(), token);
            var head = new byte[4];
            await stream.ReadExactlyAsync(head, token);
            if (head[1] != 0) throw new IOException("Rejected");
            await stream.ReadExactlyAsync(new byte[head[3] == 4 ? 18 : head[3] == 1 ? 6 : 0], token);
            if (head[3] == 3) { var l = new byte[1]; await stream.ReadExactlyAsync(l, token); await stream.ReadExactlyAsync(new byte[l[0] + 2], token); }
            return stream;
        }
        catch
        {
            await stream.DisposeAsync();
            throw;
        }
    }

    static async Task<Stream> Tcp(string host, int port, CancellationToken token)
    {
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, token);
            return client.GetStream();
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public static string Reason(Exception ex) => ex switch
    {
        OperationCanceledException => "Timeout",
        NotSupportedException => "Proto",
        SocketException => "Io",
        IOException io when io.Message is "Rejected" or "Route" or "Proto" => io.Message,
        _ => "Io",
    };

    /// <summary>
    /// Delay of one outbound in ms: HTTP GET of the probe URL through DIRECT/socks5; a TCP connect
    /// to the server for protocols the stand-in cannot speak.
    /// </summary>
    public async Task<int> DelayAsync(string name, int timeoutMs, string url = null)
    {
        using var timeout = new CancellationTokenSource(timeoutMs);
        var outbound = Resolve(name);
        var proxy = Config.Proxies.FirstOrDefault(p => p.Name == outbound);
        var watch = Stopwatch.StartNew();
        if (proxy != null && proxy.Type != "socks5")
        {
            using var s = await Tcp(proxy.Host, proxy.Port, timeout.Token);
            return Math.Max(1, (int)watch.ElapsedMilliseconds);
        }
        var (status, _) = await HttpGetAsync(outbound, url ?? Config.General.GetValueOrDefault("proxy-test-url", "http://localhost/"), timeout.Token, 0);
        if (status is < 200 or >= 400) throw new IOException("Proto");
        return Math.Max(1, (int)watch.ElapsedMilliseconds); // 0 is reserved for "failed"
    }

    /// <summary>HTTP/1.1 GET through an outbound; reads the body up to maxBody bytes (0 = headers only).</summary>
    public async Task<(int Status, byte[] Body)> HttpGetAsync(string outbound, string url, CancellationToken token, int maxBody, Action<int> onBytes = null)
    {
        var uri = new Uri(url);
        if (uri.Scheme != "http") throw new NotSupportedException("Proto");
        await using var stream = await DialAsync(outbound, uri.IdnHost, uri.Port, token);
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Authority}\r\nConnection: close\r\nUser-Agent: velocore\r\n\r\n"), token);
        var head = await ReadHead(stream).WaitAsync(token);
        var status = int.Parse(head.Split(' ')[1]);
        var body = new MemoryStream();
        var buffer = new byte[16384];
        int read;
        while (maxBody > 0 && body.Length < maxBody && (read = await stream.ReadAsync(buffer, token)) > 0)
        {
            body.Write(buffer, 0, read);
            onBytes?.Invoke(read);
        }
        var counters = Traffic.GetOrAdd(outbound, _ => new long[2]);
        Interlocked.Add(ref counters[1], body.Length + head.Length);
        return (status, body.ToArray());
    }
}
