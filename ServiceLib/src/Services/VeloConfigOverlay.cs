/*
 * Splices extra proxy and group lines into a config text made of `[Section]` headers. `Apply`
 * finds or creates `[Proxy]` and then `[Proxy Group]`, inserting lines at the end of each section
 * ahead of its trailing blank lines. It appends `DefaultGlobal` when the group section has no
 * `GLOBAL =` line.
 */
namespace ServiceLib.Services;

/// <summary>
/// 要插入最终配置文本的内核专属代理行与代理组行。
/// </summary>
public sealed record VeloConfigOverlay(
    IReadOnlyList<string> Proxies,
    IReadOnlyList<string> Groups)
{
    /// <summary>
    /// 组节里没有 GLOBAL 组时追加的默认组。
    /// </summary>
    public const string DefaultGlobal = "GLOBAL = select, proxy, DIRECT, REJECT";

    /// <summary>把代理行与组行插到对应节的末尾；节不存在时先创建。</summary>
    public static string Apply(string text, VeloConfigOverlay overlay)
    {
        // Returns the text unchanged when neither list has entries, and also when `overlay` is
        // null.
        if (overlay is not { Proxies.Count: > 0 } and not { Groups.Count: > 0 })
        {
            return text;
        }

        // The text is split on `\n` only, so a trailing `\r` stays on each line; `Trimmed` ignores
        // it for matching, and the join restores the original endings.
        var lines = text.Split('\n').ToList();
        static string Trimmed(string line) => line.Trim();
        // For lines ["[Proxy]", "a", "", "[Rule]"] with header 0, the scan stops at 3 and backs
        // off the blank to 2, so new lines land after "a".
        int SectionEnd(int header)
        {
            var end = header + 1;
            while (end < lines.Count && !Trimmed(lines[end]).StartsWith('['))
            {
                end++;
            }

            // 节末的空行留在插入内容之后，保持节间隔。
            while (end > header + 1 && Trimmed(lines[end - 1]).Length == 0)
            {
                end--;
            }

            return end;
        }

        // Matches the first line equal to the name after trimming, and returns -1 when there is
        // none.
        int Find(string name) => lines.FindIndex(line => Trimmed(line) == name);

        var proxies = Find("[Proxy]");
        if (proxies < 0)
        {
            // 插到 [Proxy Group] 之前（无组节时插到 [Rule] 之前，都没有就落末尾）。
            var anchor = Find("[Proxy Group]");
            if (anchor < 0)
            {
                anchor = Find("[Rule]");
            }

            if (anchor < 0)
            {
                anchor = lines.Count;
            }

            // A created section gets a blank line after its header, and `SectionEnd` then inserts
            // between the two.
            lines.InsertRange(anchor, new[] { "[Proxy]", "" });
            proxies = anchor;
        }

        lines.InsertRange(SectionEnd(proxies), overlay.Proxies);

        // Searched after the proxy insertion, because that insertion shifted every later index.
        var group = Find("[Proxy Group]");
        if (group < 0)
        {
            var anchor = Find("[Rule]");
            if (anchor < 0)
            {
                anchor = lines.Count;
            }

            lines.InsertRange(anchor, new[] { "[Proxy Group]", "" });
            group = anchor;
        }

        var groupEnd = SectionEnd(group);
        // "GLOBAL = select" counts as a match, but "GLOBALX = …" does not; the `[6..]` slice is in
        // range because of the `StartsWith` check before it.
        var hasGlobal = lines.Skip(group + 1).Take(groupEnd - group - 1).Any(
            line => Trimmed(line).StartsWith("GLOBAL", StringComparison.Ordinal)
                    && Trimmed(line)[6..].TrimStart().StartsWith('='));
        // The default group is appended even when `overlay.Groups` is empty, provided the method
        // got this far.
        var groups = hasGlobal
            ? overlay.Groups
            : overlay.Groups.Append(DefaultGlobal).ToList();
        lines.InsertRange(groupEnd, groups);
        return string.Join("\n", lines);
    }
}
