/*
 * Finds Steam install roots in the registry and the default folder, reads each root's
 * libraryfolders.vdf to collect library folders, then reads every appmanifest_*.acf in them to
 * build game targets. Parse reads Steam's quoted key/value text into nested case-insensitive
 * dictionaries of strings. Read problems never stop the scan: each failing root, folder listing or
 * manifest adds one to the unreadable count and is skipped.
 */
using Microsoft.Win32;

namespace ServiceLib.Services;

/// <summary>
/// UnreadableFiles also counts failed folder listings, not only files.
/// </summary>
public sealed record RalmeRiaSteamScan(List<RalmeRiaGameTarget> Games, int UnreadableFiles);

public static class RalmeRiaSteamLibrary
{
    public static List<string> FindRoots()
    {
        var roots = new List<string>();
        // Returns an empty list on any platform other than Windows.
        if (!OperatingSystem.IsWindows()) return roots;
        // A missing key or value gives null and is skipped; access errors are swallowed.
        foreach (var key in new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam" })
        {
            try
            {
                foreach (var name in new[] { "SteamPath", "InstallPath" })
                    if (Registry.GetValue(key, name, null) is string v) roots.Add(v);
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        // The default Program Files (x86)\Steam folder is always a candidate. Only existing
        // folders remain, with duplicates removed case-insensitively, though paths that differ in
        // slash style are not merged here.
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        return roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static RalmeRiaSteamScan Scan(IEnumerable<string> roots)
    {
        // Libraries are keyed by full path and games by app id, both case-insensitive, so a
        // library listed twice is scanned once and a game found in two libraries keeps the first
        // one.
        var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var games = new Dictionary<string, RalmeRiaGameTarget>(StringComparer.OrdinalIgnoreCase);
        var unreadable = 0;
        foreach (var root in roots)
        {
            try
            {
                // The root counts as a library even when it has no catalog.
                libraries.Add(Path.GetFullPath(root));
                var catalog = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                if (!File.Exists(catalog)) catalog = Path.Combine(root, "config", "libraryfolders.vdf");
                // A root with no catalog or no libraryfolders object is skipped without counting
                // as unreadable.
                if (!File.Exists(catalog) || ReadVdf(catalog).GetValueOrDefault("libraryfolders") is not Dictionary<string, object> cat) continue;
                foreach (var (key, value) in cat)
                {
                    // Only numeric keys are library entries; the value may be a bare path or an
                    // object with a path field, and relative paths are ignored.
                    if (!uint.TryParse(key, out _)) continue;
                    string? item = value as string ?? (value as Dictionary<string, object>)?.GetValueOrDefault("path") as string;
                    if (!string.IsNullOrWhiteSpace(item) && Path.IsPathFullyQualified(item)) libraries.Add(Path.GetFullPath(item));
                }
            }
            catch (Exception e) when (IsReadError(e)) { unreadable++; }
        }
        foreach (var lib in libraries)
        {
            var dir = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(dir)) continue;
            string[] manifestFiles;
            try
            {
                manifestFiles = Directory.GetFiles(dir, "appmanifest_*.acf");
            }
            catch (Exception e) when (IsReadError(e))
            {
                unreadable++;
                continue;
            }
            foreach (var item in manifestFiles)
            {
                try
                {
                    if (ReadVdf(item).GetValueOrDefault("AppState") is not Dictionary<string, object> app) continue;
                    var appId = app.GetValueOrDefault("appid") as string;
                    var name = app.GetValueOrDefault("name") as string;
                    var installDir = app.GetValueOrDefault("installdir") as string;
                    // Needs a nonzero numeric appid, a name, and an installdir that is one folder
                    // name: not . or .., and free of separators and other invalid characters.
                    if (!uint.TryParse(appId, out var id) || id == 0 || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(installDir) || installDir is "." or ".." || installDir.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                    // The file name must match the appid: appid 440 is accepted only from
                    // appmanifest_440.acf.
                    if (!string.Equals(Path.GetFileName(item), "appmanifest_" + appId + ".acf", StringComparison.OrdinalIgnoreCase)) continue;
                    var common = Path.GetFullPath(Path.Combine(dir, "common", installDir));
                    // Games whose folder is missing on disk are skipped and not counted.
                    if (!Directory.Exists(common)) continue;
                    games.TryAdd(appId, new() { Name = name, SteamAppId = appId, Path = common });
                }
                catch (Exception e) when (IsReadError(e)) { unreadable++; }
            }
        }
        // Sorted by name using current-culture, case-insensitive order.
        return new([.. games.Values.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)], unreadable);
    }

    /// <summary>
    /// FormatException covers parse errors and the size cap, and ArgumentException covers malformed
    /// paths.
    /// </summary>
    static bool IsReadError(Exception e) => e is System.IO.IOException or UnauthorizedAccessException or ArgumentException or FormatException or System.Security.SecurityException;

    static Dictionary<string, object> ReadVdf(string path)
    {
        // Files over 2 MiB (2,097,152 bytes) are refused before they are read.
        if (new FileInfo(path).Length > 2 * 1024 * 1024) throw new FormatException("Steam manifest too large");
        return Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// Recursive descent over one cursor i shared by Token and Obj; "AppState" { "appid" "440" }
    /// yields { AppState: { appid: "440" } }.
    /// </summary>
    public static Dictionary<string, object> Parse(string text)
    {
        var i = 0;
        // Returns null at the end of input, "{" or "}" for a brace, or the unescaped text of a
        // quoted string; whitespace, BOM characters and // line comments are skipped.
        string? Token()
        {
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i]) || text[i] == '\uFEFF') i++;
                else if (i + 1 < text.Length && text.Substring(i, 2) == "//")
                    while (i < text.Length && text[i] != '\n') i++;
                else break;
            }
            if (i == text.Length) return null;
            var c = text[i++];
            if (c is '{' or '}') return c.ToString();
            if (c != '"') throw new FormatException("Expected a quoted Steam key");
            var sb = new System.Text.StringBuilder();
            while (true)
            {
                if (i >= text.Length) throw new FormatException("Unclosed Steam value");
                c = text[i++];
                if (c == '"') break;
                // Only \" and \\ are unescaped; any other backslash stays, so \n remains two
                // characters.
                if (c == '\\' && i < text.Length && text[i] is '"' or '\\') c = text[i++];
                sb.Append(c);
            }
            return sb.ToString();
        }
        Dictionary<string, object> Obj(int depth)
        {
            // Nesting deeper than 32 levels throws rather than recursing further.
            if (depth > 32) throw new FormatException("Steam manifest nesting limit");
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                var key = Token();
                // End of input is valid only at the top level; inside an object it means a missing
                // closing brace.
                if (key is null) return depth == 0 ? result : throw new FormatException("Unclosed Steam object");
                if (key == "}") return depth > 0 ? result : throw new FormatException("Unexpected closing brace");
                if (key == "{") throw new FormatException("Missing Steam key");
                var value = Token() ?? throw new FormatException("Missing Steam value");
                if (value == "}") throw new FormatException("Missing Steam value");
                // Duplicate keys overwrite, so the last value wins; a "{" value opens a nested
                // object one level deeper.
                result[key] = value == "{" ? Obj(depth + 1) : value;
            }
        }
        return Obj(0);
    }
}
