// Stand-in for the RenveTra sign-in API, an outside service the LantaTix plug-in logs in to. It
// serves the three routes LantaTix calls, on loopback, from the accounts it is given (nothing is
// built in): GET /api/captcha, POST /api/login, GET /sub?token=&type=&pkg=.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTraApi;

public sealed class Package
{
    public string Name { get; set; } = "";
    public double TrafficGB { get; set; }
    public double UsageGB { get; set; }
    public int NodeCount { get; set; }

    /// <summary>Subscription text per type ("ralraria", "clash-meta").</summary>
    public Dictionary<string, string> Subscriptions { get; set; } = [];
}

public sealed class Account
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public List<Package> Packages { get; set; } = [];
}

public sealed class ServerSetup
{
    public List<Account> Accounts { get; set; } = [];

    /// <summary>Sent with every login answer; the client nags when it is older.</summary>
    public string? MinVersion { get; set; }

    public string? DownloadUrl { get; set; }

    /// <summary>Failed logins of one email after which a solved captcha is required.</summary>
    public int CaptchaAfterFailures { get; set; } = 3;
}

public sealed class RenveTraApiServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ServerSetup _setup;
    private readonly ConcurrentDictionary<string, string> _captchas = new();
    private readonly ConcurrentDictionary<string, int> _failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Account> _tokens = new();

    public string BaseUrl { get; }

    /// <summary>The answer of each captcha handed out (what the picture shows), by id.</summary>
    public IReadOnlyDictionary<string, string> CaptchaAnswers => _captchas;

    public RenveTraApiServer(int port, ServerSetup setup)
    {
        _setup = setup;
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        var (status, body, type) = (404, "{\"error\":\"Not found\"}", "application/json");
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            (status, body, type) = (ctx.Request.HttpMethod, path) switch
            {
                ("GET", "/api/captcha") => Json(200, Captcha()),
                ("POST", "/api/login") => Login(JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync()) as JsonObject),
                ("GET", "/sub") => Subscription(ctx.Request.QueryString["token"], ctx.Request.QueryString["type"], ctx.Request.QueryString["pkg"]),
                _ => (status, body, type),
            };
        }
        catch (JsonException)
        {
            (status, body, type) = Json(400, new JsonObject { ["error"] = "Bad request" });
        }
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        var bytes = Encoding.UTF8.GetBytes(body);
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private static (int, string, string) Json(int status, JsonObject body) => (status, body.ToJsonString(), "application/json");

    private static JsonObject Error(string message, bool captcha = false) => new() { ["error"] = message, ["captchaRequired"] = captcha };

    private JsonObject Captcha()
    {
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        var answer = RandomNumberGenerator.GetInt32(10000).ToString("D4");
        _captchas[id] = answer;
        return new JsonObject { ["captchaId"] = id, ["captchaImage"] = "data:image/png;base64," + Convert.ToBase64String(DigitsPng.Render(answer)) };
    }

    private (int, string, string) Login(JsonObject? request)
    {
        var email = request?["email"]?.GetValue<string>() ?? "";
        var password = request?["password"]?.GetValue<string>() ?? "";
        if (email.Length == 0 || password.Length == 0)
        {
            return Json(400, Error("Email and password required"));
        }
        if (_failures.GetValueOrDefault(email) >= _setup.CaptchaAfterFailures)
        {
            var id = request?["captchaId"]?.GetValue<string>();
            var answer = request?["captchaAns"]?.GetValue<string>();
            if (id is null || answer is null)
            {
                return Json(403, Error("Captcha required", true));
            }
            if (!_captchas.TryRemove(id, out var expected) || expected != answer.Trim())
            {
                return Json(403, Error("Invalid captcha", true));
            }
        }
        var account = _setup.Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase) && a.Password == password);
        if (account is null)
        {
            var failures = _failures.AddOrUpdate(email, 1, (_, n) => n + 1);
            return Json(401, Error("Invalid email or password", failures >= _setup.CaptchaAfterFailures));
        }
        _failures.TryRemove(email, out _);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _tokens[token] = account;
        var subUrls = new JsonObject();
        foreach (var type in new[] { "ralraria", "clash-meta" })
        {
            subUrls[type] = new JsonArray(account.Packages.Select((_, i) => (JsonNode)$"{BaseUrl}/sub?token={token}&type={type}&pkg={i}").ToArray());
        }
        return Json(200, new JsonObject
        {
            ["token"] = token,
            ["name"] = account.Name,
            ["email"] = account.Email,
            ["packages"] = new JsonArray(account.Packages.Select(p => (JsonNode)new JsonObject
            {
                ["name"] = p.Name, ["trafficGB"] = p.TrafficGB, ["usageGB"] = p.UsageGB, ["nodeCount"] = p.NodeCount,
            }).ToArray()),
            ["subUrls"] = subUrls,
            ["minVersion"] = _setup.MinVersion,
            ["downloadUrl"] = _setup.DownloadUrl,
        });
    }

    private (int, string, string) Subscription(string? token, string? type, string? pkg)
    {
        if (token is null || !_tokens.TryGetValue(token, out var account))
        {
            return Json(401, Error("Invalid token"));
        }
        if (!int.TryParse(pkg, out var i) || i < 0 || i >= account.Packages.Count
            || !account.Packages[i].Subscriptions.TryGetValue(type ?? "ralraria", out var text))
        {
            return Json(404, Error("No such subscription"));
        }
        return (200, text, "text/plain; charset=utf-8");
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A grey-scale PNG of digits drawn from a 3x5 pixel font, scaled up, with noise.</summary>
internal static class DigitsPng
{
    private static readonly string[] Font = ["111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111"];

    private const int Scale = 6;

    public static byte[] Render(string digits)
    {
        int w = (digits.Length * 4 + 1) * Scale, h = 7 * Scale;
        var raw = new byte[(w + 1) * h];
        for (var y = 0; y < h; y++)
        {
            raw[y * (w + 1)] = 0;
            for (var x = 0; x < w; x++)
            {
                int cx = x / Scale - 1, cy = y / Scale - 1, d = cx / 4, col = cx % 4;
                var on = cx >= 0 && cy is >= 0 and < 5 && d < digits.Length && col < 3 && Font[digits[d] - '0'][cy * 3 + col] == '1';
                raw[y * (w + 1) + 1 + x] = (byte)(on ? 30 : 230 - RandomNumberGenerator.GetInt32(40));
            }
        }
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        WriteInt(ihdr, 0, w);
        WriteInt(ihdr, 4, h);
        ihdr[8] = 8; // bit depth; colour type 0 (grey), default compression, filter, no interlace
        Chunk(png, "IHDR", ihdr);
        using (var z = new MemoryStream())
        {
            using (var zl = new ZLibStream(z, CompressionLevel.Optimal, true))
            {
                zl.Write(raw);
            }
            Chunk(png, "IDAT", z.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteInt(byte[] b, int at, int v)
    {
        b[at] = (byte)(v >> 24);
        b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8);
        b[at + 3] = (byte)v;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        WriteInt(head, 0, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head);
        s.Write(data);
        var crc = 0xFFFFFFFFu;
        foreach (var b in head.AsSpan(4).ToArray().Concat(data))
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
        }
        var tail = new byte[4];
        WriteInt(tail, 0, (int)~crc);
        s.Write(tail);
    }
}
