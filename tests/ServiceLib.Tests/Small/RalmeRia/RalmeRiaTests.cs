/*
 * Tests the RalmeRia API handler's port fallback, validation and parsing of the server list,
 * rewriting of proxy configs for the local protocol session, game routing rules from a scanned
 * game library, best-effort teardown, and the single-operation gate. ToLoopback lets the handler's
 * two inner paths be told apart: it records the URL each path was given and then sends the request
 * to a loopback server.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Services;

namespace ServiceLib.Tests.Small.RalmeRia;

public class RalmeRiaTests
{
    /// <summary>Sends what the API handler hands it to a loopback server, recording the URL it was given.</summary>
    private sealed class ToLoopback(string baseUrl, List<string> seen) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            lock (seen) seen.Add(request.RequestUri!.ToString());
            request.RequestUri = new Uri(baseUrl + request.RequestUri.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    private const string Vless = "vless://0b3e2c39-5a6e-4c7e-9a4c-7a1c0f4b8e21@198.51.100.7:443?encryption=none&security=tls&type=tcp#managed";

    /// <summary>
    /// The $$ raw interpolation makes single braces literal JSON, so only {{...}} is substituted.
    /// The transport default is the JSON literal null.
    /// </summary>
    private static string Payload(long revision, string servers, string status = "active", string transport = "null")
        => $$"""{"network_config":{"revision":{{revision}}},"servers":{{servers}},"status":"{{status}}","transport":{{transport}}}""";

    [Fact]
    public async Task ServerListFallsBackToPort443WhenThePrimaryProbeIsNotJsonAndParsesManagedProfiles()
    {
        using var primary = new Loopback(_ => new Reply(200, "<html>blocked</html>", "text/html"));
        using var legacy = new Loopback(_ => Reply.Json(Payload(7, $$"""[{"id":5,"config":"{{Vless}}"}]""")));
        List<string> toPrimary = [], toLegacy = [];
        // The first inner handler receives the probe and the second the actual request.
        using var http = new HttpClient(new RalmeRiaApiHandler(new ToLoopback(primary.Url, toPrimary), new ToLoopback(legacy.Url, toLegacy)));

        var body = await http.GetStringAsync("https://api.service.example/api/v1/account");
        // The probe goes to port 8443 and the tariffs path, not the requested path. Its HTML
        // answer is not JSON, so the real request goes out unchanged through the second handler.
        Assert.Equal(["https://api.service.example:8443/api/v1/tariffs"], toPrimary);
        Assert.Equal(["https://api.service.example/api/v1/account"], toLegacy);

        // A revision equal to minimumRevision (7) is accepted.
        var profiles = RalmeRiaNetworkConfig.Parse(JsonDocument.Parse(body).RootElement, minimumRevision: 7);
        var p = Assert.Single(profiles);
        // The profile ID is a fixed prefix plus server id 5, the Subid is fixed, and the address
        // is the host from the link.
        Assert.Equal(("ralmeria-managed-5", "brametia-account", true, "198.51.100.7"), (p.IndexId, p.Subid, p.IsSub, p.Address));
    }

    [Fact]
    public async Task OtherHostsKeepTheirOwnPort()
    {
        using var other = new Loopback(_ => Reply.Json("{\"ok\":true}"));
        // A host other than the API host is passed straight through, with its own port.
        using var http = new HttpClient(new RalmeRiaApiHandler(new SocketsHttpHandler(), new SocketsHttpHandler()));
        Assert.Equal("{\"ok\":true}", await http.GetStringAsync(other.Url + "/x"));
    }

    [Fact]
    public void ServerListRejectsRollbackExpiredProxiesAndAnUnexplainedEmptyList()
    {
        JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;
        // An expired account may have an empty list, but only at a revision no lower than the
        // minimum; revision 2 against minimum 3 is rejected.
        Assert.Empty(RalmeRiaNetworkConfig.Parse(Json(Payload(3, "[]", "expired")), 3));
        Assert.Throws<InvalidDataException>(() => RalmeRiaNetworkConfig.Parse(Json(Payload(2, "[]", "expired")), 3));
        // An active account with an empty list is rejected, and so is the trojan link.
        Assert.Throws<InvalidDataException>(() => RalmeRiaNetworkConfig.Parse(Json(Payload(3, "[]")), 3));
        Assert.Throws<InvalidDataException>(() => RalmeRiaNetworkConfig.Parse(Json(Payload(3, """[{"id":1,"config":"trojan://x@h:1"}]""")), 0));

        var past = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds();
        var soon = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        // expires_at_ms is in Unix milliseconds. An expiry in the past or an empty password is
        // rejected, while the last, valid transport returns without throwing.
        Assert.Throws<InvalidDataException>(() => RalmeRiaNetworkConfig.ValidateTransport(Json($$"""{"expires_at_ms":{{past}},"proxies":[{"address":"a","port":1,"username":"u","password":"p"}]}""")));
        Assert.Throws<InvalidDataException>(() => RalmeRiaNetworkConfig.ValidateTransport(Json($$"""{"expires_at_ms":{{soon}},"proxies":[{"address":"a","port":1,"username":"u","password":""}]}""")));
        RalmeRiaNetworkConfig.ValidateTransport(Json($$"""{"expires_at_ms":{{soon}},"proxies":[{"address":"a","port":1,"username":"u","password":"p"}]}"""));
    }

    [Fact]
    public async Task ProtocolSessionPointsTheProxyAtTheLocalCoreAndKeepsItsEndpointsOutOfTheTunnel()
    {
        var profile = RalmeRiaProtocolProfile.Parse("""{"endpoints":[{"url":"wss://e1.test","ip":"198.51.100.9"},{"url":"wss://e2.test","ip":"2001:db8::9"}],"key":"k1"}""")!;
        Assert.Contains("\"key\":\"k1\"", profile.ToJson());
        // Off Windows, starting the session throws PlatformNotSupportedException.
        if (!OperatingSystem.IsWindows())
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => RalmeRiaProtocolSession.StartAsync(profile, () => Task.CompletedTask));
        var ips = profile.Endpoints.Select(e => e.Ip).ToArray();
        var pass = new string('p', 24);

        // In the first config shape the proxy outbound becomes a SOCKS outbound to the local port
        // 40001 with the given password. A new first rule sends the endpoint's IPv4 address, as a
        // /32, direct.
        var xray = JsonNode.Parse(RalmeRiaProtocolProfile.Apply(
            """{"outbounds":[{"tag":"proxy","protocol":"vless"},{"tag":"direct","protocol":"freedom"}],"routing":{"rules":[{"type":"field","port":"0-65535","outboundTag":"proxy"}]}}""",
            false, 40001, pass, true, ips))!;
        Assert.Equal("socks", (string)xray["outbounds"]![0]!["protocol"]!);
        Assert.Equal(40001, (int)xray["outbounds"]![0]!["settings"]!["servers"]![0]!["port"]!);
        Assert.Equal(pass, (string)xray["outbounds"]![0]!["settings"]!["servers"]![0]!["users"]![0]!["pass"]!);
        Assert.Equal("direct", (string)xray["routing"]!["rules"]![0]!["outboundTag"]!);
        Assert.Equal("198.51.100.9/32", (string)xray["routing"]!["rules"]![0]!["ip"]![0]!);

        // In the second shape an outbound tagged "ralmeria" is added after the proxy, and the rule
        // at index 1 now sends traffic direct.
        var box = JsonNode.Parse(RalmeRiaProtocolProfile.Apply(
            """{"inbounds":[{"type":"tun","tag":"tun-in"}],"outbounds":[{"type":"vless","tag":"proxy"}],"route":{"rules":[{"action":"sniff"},{"outbound":"proxy"}]}}""",
            true, 40002, pass, false, ips))!;
        Assert.Equal(["proxy", "ralmeria"], box["outbounds"]!.AsArray().Select(o => (string)o!["tag"]!));
        Assert.Equal("direct", (string)box["route"]!["rules"]![1]!["outbound"]!);
        // The TUN inbound excludes both endpoint addresses: /32 for IPv4 and /128 for IPv6.
        Assert.Equal(["198.51.100.9/32", "2001:db8::9/128"], box["inbounds"]![0]!["route_exclude_address"]!.AsArray().Select(n => (string)n!));
    }

    [Fact]
    public void GameRoutingSendsSteamFoldersAndListedExesDirectOnlyInTunMode()
    {
        var root = Path.Combine(Path.GetTempPath(), "steam-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "steamapps", "common", "Quake"));
        File.WriteAllText(Path.Combine(root, "steamapps", "appmanifest_2310.acf"), "\"AppState\" { \"appid\" \"2310\" \"name\" \"Quake\" \"installdir\" \"Quake\" }");
        // The app ID 98 in this manifest does not match its file name 99, so the game is skipped
        // without being counted as unreadable.
        File.WriteAllText(Path.Combine(root, "steamapps", "appmanifest_99.acf"), "\"AppState\" { \"appid\" \"98\" \"name\" \"Mismatch\" \"installdir\" \"Quake\" }");
        var scan = RalmeRiaSteamLibrary.Scan([root]);
        Assert.Equal(("Quake", "2310", 0), (Assert.Single(scan.Games).Name, scan.Games[0].SteamAppId, scan.UnreadableFiles));
        Directory.Delete(root, true);

        var games = new RalmeRiaGameModeItem
        {
            Enabled = true,
            Games =
            [
                new() { Name = "Quake", SteamAppId = "2310", Path = @"D:\Steam\steamapps\common\Quake" },
                new() { Name = "Solo", Path = "C:/Games/Solo (x64)/solo.exe" },
                new() { Name = "Bad", Path = @"C:\Games\..\Windows\cmd.exe" },
                new() { Name = "NotSteamFolder", SteamAppId = "1", Path = @"D:\Games\Other" },
            ]
        };
        // The Quake entry turns into a folder rule matching any .exe below it, and Solo into an
        // exact path with slashes turned into backslashes. Bad, whose path contains "..", and
        // NotSteamFolder, whose path is not under steamapps\common, produce no patterns.
        var rules = RalmeRiaGameRouting.BuildRules(games, isTun: true, telegramBootstrap: false);
        Assert.Equal("hijack-dns", rules[0].action);
        // Parentheses and dots are escaped but spaces are not, which is why the expected "\ " is
        // turned back into a space.
        Assert.Equal([@"(?i)^D:\\Steam\\steamapps\\common\\Quake\\.*\.exe$", @"(?i)^C:\\Games\\Solo\ \(x64\)\\solo\.exe$".Replace(@"\ ", " ")], rules[1].process_path_regex);
        // (?i) makes the rule match a lower-case path in a nested folder.
        Assert.Matches(rules[1].process_path_regex![0], @"d:\steam\steamapps\common\quake\bin\quake.exe");
        // Outside TUN mode, or with the bootstrap flag set, no rules are built.
        Assert.Empty(RalmeRiaGameRouting.BuildRules(games, isTun: false, telegramBootstrap: false));
        Assert.Empty(RalmeRiaGameRouting.BuildRules(games, isTun: true, telegramBootstrap: true));
    }

    [Fact]
    public async Task TeardownRunsEveryStepAndTheGateLetsOneOperationThrough()
    {
        var ran = new List<int>();
        // The second step still runs after the first throws, and each failure is returned instead
        // of thrown.
        var failures = await RalmeRiaCleanup.RunAsync(() => { ran.Add(1); throw new IOException("a"); }, () => { ran.Add(2); return Task.CompletedTask; });
        Assert.Equal([1, 2], ran);
        Assert.IsType<IOException>(Assert.Single(failures));

        var gate = new RalmeRiaOperationGate();
        var release = new TaskCompletionSource();
        // The first operation stays in progress until release completes, so the gate reports it as
        // running.
        var first = gate.TryRunAsync(() => release.Task);
        Assert.True(gate.IsRunning);
        // A second call while one is running returns false at once, without running its operation.
        Assert.False(await gate.TryRunAsync(() => Task.CompletedTask));
        release.SetResult();
        Assert.True(await first);
        // An exception from the operation propagates, and the gate is left free afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => gate.TryRunAsync(() => throw new InvalidOperationException()));
        Assert.False(gate.IsRunning);

        // Deeper paths come first: C:\a\b\c, then C:\a\b, then C:\a.
        Assert.Equal([@"C:\a\b\c", @"C:\a\b", @"C:\a"], new[] { @"C:\a", @"C:\a\b\c", @"C:\a\b" }.OrderByDescendingPath());
    }
}
