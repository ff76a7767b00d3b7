/*
 * Holds the policies offered for native Velo rule sets, validates user-edited rule-set rows, and
 * renders them as Velo rule text ending in a FINAL proxy rule. Initialize seeds a config once with
 * the default rows and both LAN and China direct switches on. It then stores the rules rendered
 * from those defaults.
 */
using System.Collections.Generic;
using ServiceLib.Models.Configs;

namespace ServiceLib.Services.CoreConfig;

/// <summary>
/// Value is the policy token written into rules and checked by Normalize; Label is the text shown
/// for it.
/// </summary>
public sealed record NativePolicyChoice(string Value, string Label);

/// <summary>Shared native Velo RULE-SET catalogue and serialization policy.</summary>
public static class NativeRuleSetSettings
{
    public static List<NativePolicyChoice> Policies { get; } =
    [
        new("DIRECT", "直连"),
        new("proxy", "代理"),
        new("REJECT", "拒绝")
    ];

    public static List<NativeRuleSetItem> Defaults() => [
        new()
        {
            Source = "https://rules.example/rule/Surge/ChinaMax/ChinaMax_Domain.list",
            Policy = "DIRECT"
        },
        new()
        {
            Source = "https://rules.example/rule/Surge/Global/Global_Domain.list",
            Policy = "proxy"
        }
    ];

    /// <summary>
    /// Returns validated copies of the rows and leaves the input rows untouched; a null Source
    /// becomes empty and sources are trimmed. Disabled rows are kept without any checks. An enabled
    /// row must use a policy from Policies and a non-empty source free of CR, LF, NUL and double
    /// quotes. The first bad row throws FormatException.
    /// </summary>
    public static List<NativeRuleSetItem> Normalize(IEnumerable<NativeRuleSetItem> source)
    {
        var rows = new List<NativeRuleSetItem>();
        foreach (var row in source)
        {
            var item = new NativeRuleSetItem
            {
                Enabled = row.Enabled,
                Source = row.Source?.Trim() ?? string.Empty,
                Policy = row.Policy
            };
            if (item.Enabled)
            {
                if (Policies.All(choice => choice.Value != item.Policy))
                {
                    throw new FormatException("请选择规则集的直连／代理／拒绝策略。");
                }
                if (item.Source.Length == 0 || item.Source.IndexOfAny(['\r', '\n', '\0', '"']) >= 0)
                {
                    throw new FormatException("请填写有效的 LIST 地址或本地文件路径。");
                }
                // Only http and https URLs take this branch, and their path must name a .list
                // file. For example ".../Global_Domain.list" passes, while a directory URL ending
                // in "/" is rejected.
                if (Uri.TryCreate(item.Source, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    if (!uri.AbsolutePath.EndsWith(".list", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new FormatException("请输入具体的 .list 文件地址，不能填写目录。");
                    }
                }
                else
                {
                    // Any other source, including other URI schemes, must be a fully qualified
                    // path to an existing file ending in .list.
                    if (!Path.IsPathFullyQualified(item.Source) ||
                        !item.Source.EndsWith(".list", StringComparison.OrdinalIgnoreCase) ||
                        !File.Exists(item.Source))
                    {
                        throw new FormatException("本地 LIST 文件不存在，或路径不是完整的 .list 文件路径。");
                    }
                    // Backslashes become forward slashes, so "C:\rules\a.list" is stored as
                    // "C:/rules/a.list".
                    item.Source = Path.GetFullPath(item.Source).Replace('\\', '/');
                }
            }
            rows.Add(item);
        }
        return rows;
    }

    /// <summary>
    /// Enabled rule sets come first in input order, followed by the optional LAN and China direct
    /// rules, and the FINAL proxy rule always comes last. For example, one enabled DIRECT row with
    /// lan true and china false gives a RULE-SET line, "RULE-SET,LAN,DIRECT" and "FINAL,proxy",
    /// joined with "\n".
    /// </summary>
    public static string Rules(IEnumerable<NativeRuleSetItem> source, bool lan, bool china)
    {
        var rows = Normalize(source);
        var lines = new List<string>();
        foreach (var row in rows.Where(row => row.Enabled))
        {
            lines.Add($"RULE-SET,{VeloRoutingConfig.Quote(row.Source)},{row.Policy}");
        }
        if (lan)
        {
            lines.Add("RULE-SET,LAN,DIRECT");
        }
        if (china)
        {
            lines.Add("GEOIP,CN,DIRECT");
        }
        lines.Add("FINAL,proxy");
        return string.Join("\n", lines);
    }

    public static void Initialize(Config config)
    {
        // The flag keeps later user edits from being overwritten on the next start; it is set only
        // after every value was written.
        if (config.CoreBasicItem.NativeRuleSetsInitialized)
        {
            return;
        }
        config.CoreBasicItem.NativeRuleSets = Defaults();
        config.CoreBasicItem.NativeLanDirect = true;
        config.CoreBasicItem.NativeChinaDirect = true;
        config.CoreBasicItem.VeloRoutingRules = Rules(config.CoreBasicItem.NativeRuleSets, true, true);
        config.CoreBasicItem.NativeRuleSetsInitialized = true;
    }
}
