using System.Text;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.Tests.Velo;

/// <summary>RULE-SET lists: download from a loopback server, content-addressed cache, translation and fallback use.</summary>
[Collection("CoreManager")]
public class VeloRuleSetTests
{
    [Fact]
    public async Task RuleSetsAreDownloadedCachedTranslatedAndCleanedUp()
    {
        using var server = new LoopbackServer();
        server.Bodies["/r/China.list"] = Encoding.UTF8.GetBytes("# cn\na.cn\n.b.cn\n");
        server.Bodies["/r/Page.list"] = Encoding.UTF8.GetBytes("<html>login</html>");
        var china = server.Url("/r/China.list");
        var config = VeloKit.NewConfig();
        config.CoreBasicItem.VeloRoutingRules = $"RULE-SET,{china},DIRECT\nRULE-SET,{server.Url("/r/Page.list")},proxy\nFINAL,proxy";
        var root = Path.Combine(Path.GetTempPath(), $"velo-rulesets-{Guid.NewGuid():N}");
        VeloRuleSetFiles.RootOverride = root;
        try
        {
            Assert.True(VeloRuleSetFiles.HasMissing(config));
            var first = await VeloRuleSetFiles.UpdateAsync(config, false);
            Assert.Equal((1, 0), (first.Updated, first.Unchanged));
            Assert.Equal(["Page"], first.Failed);
            var local = VeloRuleSetFiles.LocalPath(china)!;
            Assert.Matches("^[0-9a-f]{12}$", Path.GetFileName(Path.GetDirectoryName(local)));
            Assert.Equal(server.Bodies["/r/China.list"], await File.ReadAllBytesAsync(local));

            // The list without a local copy is left out of the rules velocore gets.
            var rules = VeloRuleSetFiles.Translate(VeloRoutingConfig.Rules(VeloKit.Context(config, new ProfileItem())));
            Assert.Equal([$"RULE-SET,\"{Path.GetFullPath(local).Replace('\\', '/')}\",DIRECT", "FINAL,proxy"], rules);

            // A fresh copy is kept; a forced update of the same content is unchanged.
            var requests = server.Requests;
            Assert.Equal(1, (await VeloRuleSetFiles.UpdateAsync(config, false)).Unchanged);
            Assert.Equal(requests + 1, server.Requests); // only the failed list was fetched again
            Assert.Equal(1, (await VeloRuleSetFiles.UpdateAsync(config, true)).Unchanged);

            // New content lands in a new folder; cleanup drops the one the index no longer names.
            server.Bodies["/r/China.list"] = Encoding.UTF8.GetBytes("c.cn\n");
            Assert.Equal(1, (await VeloRuleSetFiles.UpdateAsync(config, true)).Updated);
            VeloRuleSetFiles.Cleanup();
            Assert.False(Directory.Exists(Path.GetDirectoryName(local)));
            Assert.Single(Directory.GetDirectories(root));

            // Another core routes by the cached list when velocore is not used.
            config.CoreBasicItem.VeloRoutingRules = $"RULE-SET,{china},DIRECT";
            Assert.False(VeloRuleSetFiles.IsStale(config));
            var fallback = JsonUtils.Deserialize<List<RulesItem>>(VeloFallbackRouting.Create(config).RuleSet)!;
            Assert.Equal(["full:c.cn"], fallback[0].Domain);
            Assert.Equal("direct", fallback[0].OutboundTag);
        }
        finally
        {
            VeloRuleSetFiles.RootOverride = null;
            Directory.Delete(root, true);
        }
    }
}
