/*
 * Keeps a daily usage ledger as a flat string-to-long map whose keys start with a kind letter and
 * colon: "a:" app total, "p:" upload, "q:" download, "h:" and "j:" app-plus-site total and upload,
 * and "d:" site total. AddApp writes these counters, App and Hosts read them back summed over
 * several days, and Prune caps how many keys of each kind a day holds. The rest maps process names
 * to .desktop launchers: ParseDesktop reads a file, ExecBinary finds the launched binary, Match
 * picks an entry and Pretty builds a fallback display name. Counter arithmetic is checked, so
 * overflow throws rather than wrapping.
 */
namespace ServiceLib.Velrelor;

/// <summary>Pure model of the daily usage ledger: per-app totals, upload and
/// download, per-app hosts and per-site totals.</summary>
public static class UsageModel
{

    /// <summary>
    /// Separates app from site inside h and j keys, and Hosts matches on the app plus this
    /// character.
    /// </summary>
    public const char Sep = '\t';

    /// <summary>
    /// For example ("firefox", "example.org") gives "h:firefox\texample.org".
    /// </summary>
    public static string HostKey(string app, string site)
    {
        return "h:" + app + Sep + site;
    }

    public static string HostUpKey(string app, string site)
    {
        return "j:" + app + Sep + site;
    }

    /// <summary>Record one flow into a day's map.</summary>
    public static void AddApp(Dictionary<string, long> day, string app, string site, long up, long down)
    {
        long total = checked(up + down);
        // A flow whose byte sum is not positive records nothing.
        if (total <= 0)
        {
            return;
        }

        // An empty app still adds to the site total below, and an empty site still adds to the app
        // totals.
        if (app.Length > 0)
        {
            // For example up 100, down 0 adds 100 to a, p, h, j and d keys and leaves q untouched.
            day["a:" + app] = checked(day.GetValueOrDefault("a:" + app) + total);
            if (up > 0)
            {
                day["p:" + app] = checked(day.GetValueOrDefault("p:" + app) + up);
            }

            if (down > 0)
            {
                day["q:" + app] = checked(day.GetValueOrDefault("q:" + app) + down);
            }

            if (site.Length > 0)
            {
                string hk = HostKey(app, site);
                day[hk] = checked(day.GetValueOrDefault(hk) + total);
                if (up > 0)
                {
                    // Only upload has a per-host key; per-host download is derived later as total
                    // minus upload.
                    string jk = HostUpKey(app, site);
                    day[jk] = checked(day.GetValueOrDefault(jk) + up);
                }
            }
        }

        if (site.Length > 0)
        {
            day["d:" + site] = checked(day.GetValueOrDefault("d:" + site) + total);
        }
    }

    public record AppTotals(long Up, long Down)
    {
        public long Total => checked(Up + Down);
    }

    /// <summary>Upload/download totals for one app across days. For rows
    /// recorded before direction split (total only), the remainder counts as
    /// download.</summary>
    public static AppTotals App(IEnumerable<Dictionary<string, long>> days, string app)
    {
        long up = 0;
        long down = 0;
        long total = 0;
        foreach (Dictionary<string, long> d in days)
        {
            up = checked(up + d.GetValueOrDefault("p:" + app));
            down = checked(down + d.GetValueOrDefault("q:" + app));
            total = checked(total + d.GetValueOrDefault("a:" + app));
        }

        long known = checked(up + down);
        // Rows without a direction split show up as a shortfall, e.g. a=300, p=50, q=100 gives
        // known 150, so down becomes 250.
        if (known < total)
        {
            down = checked(down + total - known);
        }

        return new AppTotals(up, down);
    }

    public record HostRow(string Host, long Total, long Up)
    {
        /// <summary>
        /// Clamped at zero so an upload above the total never yields a negative download.
        /// </summary>
        public long Down => Math.Max(0, checked(Total - Up));
    }

    /// <summary>Hostnames an app reached, summed across days and sorted.</summary>
    public static List<HostRow> Hosts(IEnumerable<Dictionary<string, long>> days, string app, int take = 50)
    {
        Dictionary<string, long> totals = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, long> ups = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Including the separator keeps app "fire" from matching keys of app "firefox".
        string prefix = app + Sep;
        foreach (Dictionary<string, long> d in days)
        {
            foreach (KeyValuePair<string, long> kv in d)
            {
                string k = kv.Key;
                long v = kv.Value;
                // && binds tighter than ||, so a key is skipped if it is too short, lacks the
                // colon, is neither h nor j, or belongs to another app, compared
                // case-insensitively.
                if (k.Length < 3 || k[1] != ':' || k[0] != 'h' && k[0] != 'j' ||
                    !k.AsSpan(2).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string host = k[(2 + prefix.Length)..];
                // h values sum into totals and j values into ups, both keyed by host.
                Dictionary<string, long> map = k[0] == 'h' ? totals : ups;
                map[host] = checked(map.GetValueOrDefault(host) + v);
            }
        }

        // Only hosts with an h total appear, ranked by total descending up to take rows, with
        // upload clamped to the total.
        return totals.OrderByDescending(kv => kv.Value).Take(take)
            .Select(kv => new HostRow(kv.Key, kv.Value, Math.Min(kv.Value, ups.GetValueOrDefault(kv.Key)))).ToList();
    }

    /// <summary>Keep a day's map bounded: at most max entries per kind (d, a,
    /// p, q) and four times that for h and j, dropping the smallest first.</summary>
    public static void Prune(Dictionary<string, long> day, int max = 500)
    {
        // ToList collects the groups first, because removing keys while enumerating Keys would
        // throw.
        foreach (var group in day.Keys.Where(k => k.Length > 1 && k[1] == ':')
                     .GroupBy(k => k[0]).ToList())
        {
            // With the default 500, h and j keys may each reach 2000.
            int allow = group.Key is 'h' or 'j' ? checked(max * 4) : max;
            int count = group.Count();
            if (count <= allow)
            {
                continue;
            }

            // The smallest values go first, e.g. 503 d keys with max 500 lose their three
            // smallest.
            foreach (string drop in group.OrderBy(k => day[k]).Take(count - allow).ToList())
            {
                day.Remove(drop);
            }
        }
    }

    public record DesktopEntry(string Name, string Exec, string Icon, string WmClass, string File);

    /// <summary>Main section of a .desktop file; entries that are not of type
    /// Application or have no Exec line are skipped.</summary>
    public static DesktopEntry ParseDesktop(string text, string file = "", string lang = null)
    {
        string name = "";
        string localized = "";
        string exec = "";
        string icon = "";
        string wmClass = "";
        bool main = false;
        bool hidden = false;
        // Each line is trimmed, so CRLF line endings also parse.
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith('['))
            {
                // Any other group header, such as [Desktop Action new-window], stops reading until
                // [Desktop Entry] appears again.
                main = line == "[Desktop Entry]";
                continue;
            }

            if (!main)
            {
                continue;
            }

            int eq = line.IndexOf('=');
            // Skips lines without '=' and lines beginning with it.
            if (eq <= 0)
            {
                continue;
            }

            string key = line[..eq].Trim();
            string value = line[(eq + 1)..].Trim();
            switch (key)
            {
                case "Name":
                    name = value;
                    break;
                case "Exec":
                    exec = value;
                    break;
                case "Icon":
                    icon = value;
                    break;
                case "StartupWMClass":
                    wmClass = value;
                    break;
                // Only an explicit non-Application Type hides the entry; a missing Type line does
                // not.
                case "Type" when value != "Application":
                    hidden = true;
                    break;
                default:
                    // The language tag must match exactly, so "de" matches Name[de] but not
                    // Name[de_DE].
                    if (lang != null && key == "Name[" + lang + "]")
                    {
                        localized = value;
                    }

                    break;
            }
        }

        if (hidden || exec.Length == 0)
        {
            return null;
        }

        return new DesktopEntry(localized.Length > 0 ? localized : name, exec, icon, wmClass, file);
    }

    /// <summary>Binary from a .desktop Exec line, with env, flatpak, snap
    /// unwrapped.</summary>
    public static string ExecBinary(string exec)
    {
        // Words are split on spaces and their quotes stripped, so a quoted path containing spaces
        // is broken apart.
        List<string> words = exec.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('"')).ToList();
        int i = 0;
        if (i < words.Count && Path.GetFileName(words[i]) == "env")
        {
            // Skips env's assignments and options, e.g. "env LANG=C /usr/bin/app %U" yields "app".
            for (i = checked(i + 1); i < words.Count && (words[i].Contains('=') || words[i].StartsWith('-'));
                 i = checked(i + 1))
            {
            }
        }

        if (i < words.Count && Path.GetFileName(words[i]) is "flatpak" or "snap")
        {
            // The first word that is neither an option nor "run" is the app ID, and its last dot
            // segment is returned, e.g. "flatpak run --branch=stable org.gnome.Maps" gives "Maps".
            string app = words.Skip(checked(i + 1)).FirstOrDefault(t => !t.StartsWith('-') && t != "run");
            return app == null ? "" : app.Split('.').Last();
        }

        return i >= words.Count ? "" : Path.GetFileName(words[i]);
    }

    private static string Norm(string s)
    {
        // Lowercasing and dropping ".exe" let names such as "App.exe" and "app" compare equal.
        s = Path.GetFileName(s).ToLowerInvariant();
        return s.EndsWith(".exe") ? s[..^4] : s;
    }

    /// <summary>Desktop entry for a process by exec binary, WMClass, hyphen
    /// prefix, then hyphen-segment containment; process names below 4 chars
    /// skip the last step.</summary>
    public static DesktopEntry Match(string process, IEnumerable<DesktopEntry> entries)
    {
        string p = Norm(process);
        if (p.Length == 0)
        {
            return null;
        }

        // Materialized once because the search below may enumerate the entries up to four times.
        IList<DesktopEntry> all = entries as IList<DesktopEntry> ?? entries.ToList();
        DesktopEntry hit = all.FirstOrDefault(e => Norm(ExecBinary(e.Exec)) == p);
        if (hit != null)
        {
            return hit;
        }

        hit = all.FirstOrDefault(e => e.WmClass.Length > 0 && Norm(e.WmClass) == p);
        if (hit != null)
        {
            return hit;
        }

        hit = all.FirstOrDefault(e =>
        {
            string b = Norm(ExecBinary(e.Exec));
            // Binaries shorter than four characters are skipped; a hyphen prefix works either way,
            // e.g. process "code-insiders" matches binary "code".
            return b is { Length: >= 4 } && (b.StartsWith(p + "-") || p.StartsWith(b + "-"));
        });
        if (hit != null)
        {
            return hit;
        }

        // The last step matches whole hyphen segments, e.g. "gimp" matches WMClass "gimp-2-10".
        return p.Length < 4
            ? null
            : all.FirstOrDefault(e => Norm(ExecBinary(e.Exec)).Split('-').Contains(p)
                                      || Norm(e.WmClass).Split('-').Contains(p));
    }

    /// <summary>Display name from a process file name: .exe dropped, parts
    /// split on hyphens and underscores and capitalized.</summary>
    public static string Pretty(string process)
    {
        string n = Path.GetFileName(process);
        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            n = n[..^4];
        }

        // "my_cool-app.exe" becomes "My Cool App"; with no parts, e.g. "--", the name is returned
        // unchanged.
        string[] parts = n.Split(['-', '_'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0
            ? n
            : string.Join(' ', parts.Select(x => char.ToUpperInvariant(x[0]) + x[1..]));
    }
}
