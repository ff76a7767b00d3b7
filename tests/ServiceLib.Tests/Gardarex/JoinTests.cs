using System.Text;
using System.Text.Json.Nodes;
using ServiceLib.Handler.Builder;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.Tests.Gardarex;

/// <summary>Where the base calls into Gardarex: the subscription update, the config builders and the core start.</summary>
public sealed class JoinTests
{
    private static Config Config => AppManager.Instance.Config;
    private const string Uuid = "0b1c2d3e-1111-2222-3333-444455556666";

    private static ProfileItem Node(string? subId = null) => new()
    {
        ConfigType = EConfigType.VLESS, Address = "gx-node.test", Port = 443, Password = Uuid,
        StreamSecurity = "tls", Sni = "gx-node.test", Remarks = "gx-node", Subid = subId ?? string.Empty,
    };

    /// <summary>A fresh app config, the node and a routing of two rules stored under the id given.</summary>
    private static CoreConfigContext Context(ECoreType core, string routingId, ProfileItem? node = null, GardarexPartnerTraffic? traffic = null) => new()
    {
        Node = node ?? Node(), RunCoreType = core, AppConfig = new Config(), GardarexTraffic = traffic,
        RoutingItem = new RoutingItem
        {
            Id = routingId, DomainStrategy = "AsIs",
            RuleSet = JsonUtils.Serialize(new List<RulesItem> { new() { OutboundTag = "direct", Domain = ["full:direct.test"] }, new() { OutboundTag = "block", Port = "6881" } }, false),
        },
    };

    private static string Build(CoreConfigContext context) => (context.RunCoreType == ECoreType.sing_box
        ? new CoreConfigSingboxService(context).GenerateClientConfigContent()
        : new CoreConfigV2rayService(context).GenerateClientConfigContent()).Data!.ToString()!.ReplaceLineEndings("\n");

    private static JsonArray Array(string config, string path) => JsonNode.Parse(config)![path.Split('.')[0]]![path.Split('.')[1]]!.AsArray();

    private static JsonObject Outbound(string config, string tag)
        => JsonNode.Parse(config)!["outbounds"]!.AsArray().OfType<JsonObject>().Single(o => o["tag"]!.ToString() == tag);

    [Fact]
    public async Task TheSubscriptionUpdateRecordsEachOutcomeWithThePanelsHeaders()
    {
        using var server = new LoopbackServer();
        server.Headers["profile-title"] = "Acme panel";
        server.Headers["subscription-userinfo"] = "upload=1; download=2; total=30; expire=2000000000";
        server.Put("/good", "trojan://secret@127.0.0.1:8443?sni=example.org#gx-join-tr");
        server.Put("/junk", "this is not a subscription");
        var ids = new List<string>();
        try
        {
            foreach (var path in new[] { "/good", "/junk", "/gone" })
            {
                var sub = (await GardarexSubs.AddSubscriptionAsync(Config, server.Url + path))!.Value.Item;
                ids.Add(sub.Id);
                await SubscriptionHandler.UpdateProcess(Config, sub.Id, false, (_, _) => Task.CompletedTask);
            }
            var (good, junk, gone) = (SubInfoManager.Instance.Get(ids[0])!, SubInfoManager.Instance.Get(ids[1])!, SubInfoManager.Instance.Get(ids[2])!);
            Assert.Equal((EV2pnSubUpdateResult.Ok, "Acme panel", 30L, 0), (good.LastResult, good.PanelName, good.Total, good.FailedInRow));
            Assert.True((await AppManager.Instance.ProfileItems(ids[0]))!.Single().GardarexFromSub);
            Assert.Equal((EV2pnSubUpdateResult.Invalid, "Acme panel", 1), (junk.LastResult, junk.PanelName, junk.FailedInRow));
            Assert.Equal((EV2pnSubUpdateResult.Failed, "HTTP 404", null), (gone.LastResult, gone.LastResultDetail, gone.PanelName));
        }
        finally
        {
            foreach (var id in ids)
            {
                await ConfigHandler.RemoveServersViaSubid(id, false);
                await ConfigHandler.DeleteSubItem(Config, id);
            }
        }
    }

    [Fact]
    public void AConfigWithoutGardarexDataIsWrittenAsBefore()
    {
        Assert.Equal(XrayBefore, Build(Context(ECoreType.Xray, "gx-plain")));
        Assert.Equal(SingboxBefore, Build(Context(ECoreType.sing_box, "gx-plain")));
    }

    [Fact]
    public void AGardarexPresetRoutingGetsThePresetsRulesAfterItsOwn()
    {
        var xray = Array(Build(Context(ECoreType.Xray, GardarexControlData.RouteId(EV2pnPreset.RussiaDirect))), "routing.rules");
        var routed = xray.Where(r => r!["inboundTag"] is null).ToList();
        Assert.Equal("full:direct.test", routed[0]!["domain"]![0]!.ToString());
        Assert.Contains(routed, r => r!["protocol"]?[0]?.ToString() == "bittorrent" && r["outboundTag"]!.ToString() == "direct");
        Assert.Contains(routed, r => r!["domain"]?.AsArray().Any(d => d!.ToString() == "domain:xn--p1ai") == true);
        Assert.Equal(("0-65535", "proxy"), (routed[^1]!["port"]!.ToString(), routed[^1]!["outboundTag"]!.ToString()));
        // a routing that already stores the preset's rules gets them once
        var id = GardarexControlData.RouteId(EV2pnPreset.RussiaDirect);
        var stored = Context(ECoreType.Xray, id) with { RoutingItem = new RoutingItem { Id = id, RuleSet = JsonUtils.Serialize(GardarexPresetRules.Rules(EV2pnPreset.RussiaDirect, false), false) } };
        Assert.Single(Array(Build(stored), "routing.rules"), r => r!["protocol"]?[0]?.ToString() == "bittorrent");

        var singbox = Array(Build(Context(ECoreType.sing_box, GardarexControlData.RouteId(EV2pnPreset.BlockedOnly))), "route.rules");
        Assert.Contains(singbox, r => r!["ip_cidr"]?.AsArray().Any(ip => ip!.ToString() == "8.8.8.8") == true && r["outbound"]!.ToString() == "proxy");
        Assert.Equal(("0:65535", "direct"), (singbox[^1]!["port_range"]![0]!.ToString(), singbox[^1]!["outbound"]!.ToString()));
    }

    [Fact]
    public async Task TheChosenProviderRoutingStandsInPlaceOfTheActiveRouting()
    {
        var node = Node("gx-provider-" + Guid.NewGuid().ToString("N"));
        node.GardarexRules = """{"domainStrategy":"IPIfNonMatch","rules":[{"type":"field","domain":["full:provider.test"],"outboundTag":"direct"},{"type":"field","port":"25","balancerTag":"x","outboundTag":"mail"}]}""";
        Assert.Equal(2, Array(Build(Context(ECoreType.Xray, "gx-plain", node)), "routing.rules").Count(r => r!["inboundTag"] is null));

        await GardarexProviderRouting.SetChosenAsync(node.Subid, true);
        var config = JsonNode.Parse(Build(Context(ECoreType.Xray, "gx-plain", node)))!;
        var routed = config["routing"]!["rules"]!.AsArray().Where(r => r!["inboundTag"] is null).ToList();
        Assert.Equal(("full:provider.test", "direct"), (routed.Single()!["domain"]![0]!.ToString(), routed.Single()!["outboundTag"]!.ToString()));
        Assert.Equal("IPIfNonMatch", config["routing"]!["domainStrategy"]!.ToString());
        await GardarexProviderRouting.SetChosenAsync(node.Subid, false);
    }

    [Fact]
    public void AProviderRuleLeftWithoutAConditionIsDropped()
    {
        var provider = GardarexProviderRouting.Parse("""{"rules":[{"inboundTag":["socks"],"outboundTag":"block"},{"domain":["full:provider.test"],"outboundTag":"direct"}]}""", (_, _) => true)!;
        Assert.Equal("direct", Assert.Single(provider.Rules).outboundTag);
    }

    private static GardarexCoreFragment Fragment(string json)
        => GardarexCoreFragment.Parse(Encoding.UTF8.GetBytes(json), out var problem) ?? throw new Xunit.Sdk.XunitException(problem);

    [Fact]
    public void ThePartnersFragmentTransportAndDialerMergeIntoTheConfig()
    {
        var core = Fragment($$$"""
            {"core":"xray","dialer":"eu1","outbounds":[{"tag":"eu1","protocol":"vless","settings":{"vnext":[{"address":"eu1.partner.test","port":443,"users":[{"id":"{{{Uuid}}}","encryption":"none"}]}]},"streamSettings":{"network":"tcp","security":"tls"}}],
             "balancers":[{"tag":"lb","selector":["eu1","proxy"],"strategy":"leastPing"}],"rules":[{"domains":["partner-only.test"],"to":"lb"}]}
            """);
        var transport = GardarexTransport.Parse("""{"fragment":{"packets":"tlshello"}}"""u8.ToArray(), out _);
        var xray = Build(Context(ECoreType.Xray, "gx-plain", traffic: new("acme", "Acme", transport, core)));

        Assert.Equal("partner-acme-eu1", Outbound(xray, "proxy")["streamSettings"]!["sockopt"]!["dialerProxy"]!.ToString());
        Assert.Equal("fragment", Outbound(xray, "partner-acme-eu1")["streamSettings"]!["finalmask"]!["tcp"]![0]!["type"]!.ToString());
        var balancer = Array(xray, "routing.balancers").Single();
        Assert.Equal(("partner-acme-lb-balancer", "partner-acme-eu1,proxy"), (balancer!["tag"]!.ToString(), string.Join(",", balancer["selector"]!.AsArray())));
        var rule = Array(xray, "routing.rules").First(r => r!["inboundTag"] is null);
        Assert.Equal(("partner-acme-lb-balancer", null), (rule!["balancerTag"]!.ToString(), rule["outboundTag"]));
        Assert.Contains("partner-acme-eu1", JsonNode.Parse(xray)!["observatory"]!["subjectSelector"]!.AsArray().Select(s => s!.ToString()));

        // a transport alone goes on the client's own proxy outbound
        var alone = Build(Context(ECoreType.Xray, "gx-plain", traffic: new("acme", "Acme", transport, null)));
        Assert.Equal("fragment", Outbound(alone, "proxy")["streamSettings"]!["finalmask"]!["tcp"]![0]!["type"]!.ToString());

        var singbox = Build(Context(ECoreType.sing_box, "gx-plain", traffic: new("acme", "Acme", null, Fragment($$"""
            {"core":"sing-box","dialer":"eu1","outbounds":[{"tag":"eu1","type":"vless","server":"eu1.partner.test","server_port":443,"uuid":"{{Uuid}}"}]}
            """))));
        Assert.Equal("partner-acme-eu1", Outbound(singbox, "proxy")["detour"]!.ToString());
        Assert.Equal("eu1.partner.test", Outbound(singbox, "partner-acme-eu1")["server"]!.ToString());
    }

    [Fact]
    public async Task TheCoreStartHandsTheSubscriptionPartnersTrafficToTheBuilder()
    {
        using var server = new LoopbackServer();
        var root = Path.Combine(Path.GetTempPath(), "gx-join-" + Guid.NewGuid().ToString("N"));
        var folder = Directory.CreateDirectory(Path.Combine(root, "partners", "joiner")).FullName;
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        File.WriteAllText(Path.Combine(folder, "listing.json"), $$"""
            {"id":"joiner","name":"Joiner","domains":["gx-joiner.test"],"grants":["transport"],"until":"{{today.AddDays(30):yyyy-MM-dd}}"}
            """);
        File.WriteAllText(Path.Combine(folder, "transport.json"), """{"fragment":{"packets":"1-3"}}""");
        GardarexPackWriter.Write(folder, new JsonObject { ["schema"] = 1, ["id"] = "joiner", ["name"] = "Joiner" });
        var pub = server.ServePartners(root, today);

        var partners = GardarexPartners.Instance;
        var (sources, keys, kept) = (partners.Sources, partners.RootKeys, partners.Folder);
        (partners.Sources, partners.RootKeys, partners.Folder) = ([$"{server.Url}/feed"], [pub], Path.Combine(root, "kept"));
        var sub = (await GardarexSubs.AddSubscriptionAsync(Config, $"https://gx-joiner.test/sub/{Guid.NewGuid():N}"))!.Value.Item;
        try
        {
            Assert.True(await partners.RefreshAsync());
            var node = Node(sub.Id);
            Assert.Equal(0, await ConfigHandler.AddServer(Config, node));
            var built = await CoreConfigContextBuilder.BuildAll(Config, node, new RoutingItem { Remarks = "gx-join" });
            await CoreManager.Instance.LoadCore(built.MainResult.Context, null);
            var written = File.ReadAllText(Utils.GetBinConfigPath(Global.CoreConfigFileName));
            Assert.Equal("1-3", Outbound(written, "proxy")["streamSettings"]!["finalmask"]!["tcp"]![0]!["settings"]!["packets"]!.ToString());
        }
        finally
        {
            await CoreManager.Instance.CoreStop();
            (partners.Sources, partners.RootKeys, partners.Folder) = (sources, keys, kept);
            await ConfigHandler.RemoveServersViaSubid(sub.Id, false);
            await ConfigHandler.DeleteSubItem(Config, sub.Id);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task TheCoreStartWritesTheBypassVariantTheNodeLearned()
    {
        var node = Node("gx-learned-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, await ConfigHandler.AddServer(Config, node));
        try
        {
            Config.GardarexBypassItem = new() { Enabled = true };
            GardarexBypass.Remember(Config, node.IndexId, GardarexBypass.AnyNetwork, GardarexBypass.FragmentFine.Id);
            var built = await CoreConfigContextBuilder.BuildAll(Config, node, new RoutingItem { Remarks = "gx-join" });
            await CoreManager.Instance.LoadCore(built.MainResult.Context, null);
            var mask = Outbound(File.ReadAllText(Utils.GetBinConfigPath(Global.CoreConfigFileName)), "proxy")["streamSettings"]!["finalmask"]!["tcp"]![0]!["settings"]!;
            Assert.Equal(("tlshello", "10-30"), (mask["packets"]!.ToString(), mask["lengths"]![0]!.ToString()));
        }
        finally
        {
            await ConfigHandler.RemoveServersViaSubid(node.Subid, false);
        }
    }

    /// <summary>What the builders wrote for this context before Gardarex joined them.</summary>
    private const string XrayBefore = """
{
  "log": {
    "loglevel": "warning"
  },
  "dns": {
    "servers": [
      "https://dns.google/dns-query"
    ]
  },
  "inbounds": [
    {
      "tag": "socks",
      "port": 10808,
      "listen": "127.0.0.1",
      "protocol": "socks",
      "sniffing": {
        "enabled": true,
        "destOverride": [
          "http",
          "tls"
        ],
        "routeOnly": false
      },
      "settings": {
        "auth": "noauth",
        "udp": true
      }
    },
    {
      "tag": "api",
      "port": 10809,
      "listen": "127.0.0.1",
      "protocol": "dokodemo-door",
      "settings": {
        "address": "127.0.0.1"
      }
    }
  ],
  "outbounds": [
    {
      "tag": "proxy",
      "protocol": "vless",
      "settings": {
        "vnext": [
          {
            "address": "gx-node.test",
            "port": 443,
            "users": [
              {
                "id": "0b1c2d3e-1111-2222-3333-444455556666",
                "encryption": "none"
              }
            ]
          }
        ]
      },
      "streamSettings": {
        "network": "tcp",
        "security": "tls",
        "tlsSettings": {
          "allowInsecure": false,
          "serverName": "gx-node.test"
        }
      }
    },
    {
      "tag": "direct",
      "protocol": "freedom"
    },
    {
      "tag": "block",
      "protocol": "blackhole"
    }
  ],
  "routing": {
    "domainStrategy": "AsIs",
    "rules": [
      {
        "type": "field",
        "inboundTag": [
          "api"
        ],
        "outboundTag": "api"
      },
      {
        "type": "field",
        "outboundTag": "direct",
        "domain": [
          "full:direct.test"
        ]
      },
      {
        "type": "field",
        "port": "6881",
        "outboundTag": "block"
      }
    ]
  },
  "stats": {},
  "api": {
    "tag": "api",
    "services": [
      "StatsService"
    ]
  },
  "policy": {
    "system": {
      "statsOutboundUplink": true,
      "statsOutboundDownlink": true
    }
  }
}
""";

    private const string SingboxBefore = """
{
  "log": {
    "level": "warn",
    "timestamp": true
  },
  "dns": {
    "servers": [
      {
        "tag": "remote",
        "type": "https",
        "server": "dns.google",
        "detour": "proxy"
      },
      {
        "tag": "local",
        "type": "local"
      }
    ],
    "final": "remote"
  },
  "inbounds": [
    {
      "type": "mixed",
      "tag": "socks",
      "listen": "127.0.0.1",
      "listen_port": 10808
    }
  ],
  "outbounds": [
    {
      "type": "vless",
      "tag": "proxy",
      "server": "gx-node.test",
      "server_port": 443,
      "uuid": "0b1c2d3e-1111-2222-3333-444455556666",
      "tls": {
        "enabled": true,
        "server_name": "gx-node.test",
        "insecure": false
      }
    },
    {
      "type": "direct",
      "tag": "direct"
    }
  ],
  "route": {
    "rules": [
      {
        "action": "sniff"
      },
      {
        "action": "route",
        "outbound": "direct",
        "domain": [
          "direct.test"
        ]
      },
      {
        "action": "reject",
        "port": [
          6881
        ]
      }
    ],
    "final": "proxy",
    "default_domain_resolver": "local"
  },
  "experimental": {
    "clash_api": {
      "external_controller": "127.0.0.1:10809"
    }
  }
}
""";
}
