/*
 * Turns chosen game targets into Rule4Sbox route rules that send their processes out directly.
 * ProcessPattern validates a path and turns it into a case-insensitive regex, and BuildRules
 * applies it to each game, drops failures and duplicates, and puts a DNS hijack rule first.
 */
using System.Text;

namespace ServiceLib.Services;

public static class RalmeRiaGameRouting
{
    public static string? ProcessPattern(RalmeRiaGameTarget game)
    {
        try
        {
            // Normalizes separators, so C:/Games/X/ becomes C:\Games\X.
            var p = game.Path.Replace('/', '\\').TrimEnd('\\');
            // Games execute from fixed disk installation directories rather than from shell/WSL paths.
            if (p.Length < 4 || !char.IsAsciiLetter(p[0]) || p[1] != ':' || p[2] != '\\' || p.Any(c => char.IsControl(c) || "*?\"<>|".Contains(c)) || p[2..].Contains(':') || p.Split('\\').Any(s => s is "." or ".."))
                return null;
            if (game.SteamAppId is not null)
            {
                // A Steam folder must sit directly under steamapps\common.
                if (!uint.TryParse(game.SteamAppId, out var id) || id == 0 || !p[..p.LastIndexOf('\\')].EndsWith("\\steamapps\\common", StringComparison.OrdinalIgnoreCase))
                    return null;
                // Matches any .exe beneath that folder, e.g. D:\Lib\steamapps\common\Game gives
                // (?i)^D:\\Lib\\steamapps\\common\\Game\\.*\.exe$.
                return "(?i)^" + Escape(p) + "\\\\.*\\.exe$";
            }
            // A non-Steam entry must name the .exe itself and matches only that exact path.
            return p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? "(?i)^" + Escape(p) + "$" : null;
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Backslash-escapes only these regex metacharacters; ':' and spaces pass through unchanged.
    /// </summary>
    static string Escape(string value)
    {
        var sb = new StringBuilder();
        foreach (var c in value)
        {
            if ("\\.^$|?*+()[]{}".Contains(c)) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    public static List<Rule4Sbox> BuildRules(RalmeRiaGameModeItem settings, bool isTun, bool telegramBootstrap)
    {
        // Rules exist only in TUN mode with game mode enabled and telegramBootstrap false;
        // otherwise the result is empty.
        if (!isTun || telegramBootstrap || settings?.Enabled != true) return [];
        var patterns = (settings.Games ?? []).Where(g => g is not null).Select(ProcessPattern).Where(p => p is not null).Distinct(StringComparer.OrdinalIgnoreCase).Cast<string>().ToList();
        if (patterns.Count == 0) return [];
        // With at least one pattern, DNS on port 53 is hijacked first, then a single rule routes
        // all matched processes direct.
        return [new() { action = "hijack-dns", port = [53] }, new() { process_path_regex = patterns, outbound = "direct" }];
    }
}
