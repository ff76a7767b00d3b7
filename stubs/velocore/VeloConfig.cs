// Stand-in for velocore (ralraRia's built-in core): reads the INI config ralraRia writes.
using System.Text;

namespace VeloStandIn;

public sealed class ProxyDef
{
    public string Name, Type, Host;
    public int Port;
    public Dictionary<string, string> Opts = new();
}

public sealed class GroupDef
{
    public string Name, Kind, External;
    public List<string> Members = [];
    public Dictionary<string, string> Opts = new();
    public string Now;
}

/// <summary>One parsed config: [General], [Proxy], [Proxy Group], [Rule], [Tun]; errors collected, not thrown.</summary>
public sealed class VeloConfig
{
    public static readonly string[] ProxyTypes = ["ss", "socks5", "vless", "trojan", "hysteria2", "anytls", "masque", "mieru"];
    static readonly string[] GroupKinds = ["select", "url-test", "fallback", "load-balance"];
    static readonly string[] RuleTypes = ["DOMAIN", "DOMAIN-SUFFIX", "DOMAIN-KEYWORD", "IP-CIDR", "IP-CIDR6", "RULE-SET", "GEOIP",
        "DEST-PORT", "SRC-IP", "SUBNET", "IN-PORT", "PROCESS-NAME", "PROCESS-PATH", "PROCESS-NAME-WILDCARD",
        "PROCESS-PATH-WILDCARD", "PROCESS-NAME-REGEX", "PROCESS-PATH-REGEX", "FINAL"];

    public Dictionary<string, string> General = new();
    public List<ProxyDef> Proxies = [];
    public List<GroupDef> Groups = [];
    public List<string[]> Rules = [];
    public bool TunEnable;
    public List<(string Name, string Reason)> Errors = [];
    public int RuleLines;

    /// <summary>Fields split at commas outside double quotes; quotes dropped, fields trimmed.</summary>
    public static List<string> Split(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var c in line)
        {
            if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { fields.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(c);
        }
        fields.Add(current.ToString().Trim());
        return fields;
    }

    public static VeloConfig Parse(string text, string baseDir)
    {
        var config = new VeloConfig();
        var section = "";
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or ';') continue;
            if (line.StartsWith('[')) { section = line; continue; }
            var eq = line.IndexOf('=');
            switch (section)
            {
                case "[General]" when eq > 0:
                    config.General[line[..eq].Trim()] = line[(eq + 1)..].Trim().Trim('"');
                    break;
                case "[Tun]" when eq > 0:
                    if (line[..eq].Trim() == "enable") config.TunEnable = line[(eq + 1)..].Trim() == "true";
                    break;
                case "[Proxy]":
                    config.AddProxy(line, eq);
                    break;
                case "[Proxy Group]":
                    config.AddGroup(line, eq, baseDir);
                    break;
                case "[Rule]":
                    config.RuleLines++;
                    var rule = Split(line).ToArray();
                    if (!RuleTypes.Contains(rule[0]) || rule.Length < (rule[0] == "FINAL" ? 2 : 3))
                        config.Errors.Add((line, "invalid rule"));
                    else config.Rules.Add(rule);
                    break;
            }
        }
        config.Check();
        return config;
    }

    void AddProxy(string line, int eq)
    {
        var name = eq > 0 ? line[..eq].Trim() : line;
        var f = eq > 0 ? Split(line[(eq + 1)..]) : [];
        if (f.Count < 3 || !ProxyTypes.Contains(f[0]) || !int.TryParse(f[2], out var port) || port is < 1 or > 65535 || f[1].Length == 0)
        {
            Errors.Add((name, f.Count > 0 && !ProxyTypes.Contains(f[0]) ? "unknown proxy type " + f[0] : "invalid proxy line"));
            return;
        }
        var proxy = new ProxyDef { Name = name, Type = f[0], Host = f[1], Port = port };
        foreach (var option in f.Skip(3))
        {
            var i = option.IndexOf('=');
            if (i <= 0) { Errors.Add((name, "invalid option " + option)); return; }
            proxy.Opts[option[..i].Trim()] = option[(i + 1)..].Trim();
        }
        if (Proxies.Any(p => p.Name == name)) Errors.Add((name, "duplicate name"));
        else Proxies.Add(proxy);
    }

    void AddGroup(string line, int eq, string baseDir)
    {
        var name = eq > 0 ? line[..eq].Trim() : line;
        var f = eq > 0 ? Split(line[(eq + 1)..]) : [];
        if (f.Count < 1 || !GroupKinds.Contains(f[0]))
        {
            Errors.Add((name, "invalid group"));
            return;
        }
        var group = new GroupDef { Name = name, Kind = f[0] };
        foreach (var field in f.Skip(1).Where(x => x.Length > 0))
        {
            var i = field.IndexOf('=');
            if (i < 0) group.Members.Add(field);
            else if (field[..i] == "external") group.External = Path.GetFullPath(field[(i + 1)..], baseDir);
            else group.Opts[field[..i]] = field[(i + 1)..];
        }
        if (group.External != null) LoadProvider(group);
        group.Now = group.Members.FirstOrDefault();
        Groups.Add(group);
    }

    /// <summary>An external file holds [Proxy] lines; they become proxies and the group's members.</summary>
    public void LoadProvider(GroupDef group)
    {
        if (!File.Exists(group.External)) { Errors.Add((group.Name, "external file missing")); return; }
        var before = Proxies.Select(p => p.Name).ToHashSet();
        foreach (var raw in File.ReadAllLines(group.External))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or ';' or '[') continue;
            var eq = line.IndexOf('=');
            var name = eq > 0 ? line[..eq].Trim() : line;
            Proxies.RemoveAll(p => p.Name == name && !before.Contains(name));
            AddProxy(line, eq);
            if (!group.Members.Contains(name)) group.Members.Add(name);
        }
    }

    public bool Exists(string name) => name is "DIRECT" or "REJECT" || Proxies.Any(p => p.Name == name) || Groups.Any(g => g.Name == name);

    void Check()
    {
        foreach (var group in Groups)
        foreach (var member in group.Members.Where(m => !Exists(m)))
            Errors.Add((group.Name, "unknown member " + member));
        foreach (var proxy in Proxies)
            if (proxy.Opts.TryGetValue("underlying-proxy", out var u) && !Exists(u)) Errors.Add((proxy.Name, "unknown underlying-proxy " + u));
        foreach (var rule in Rules.Where(r => !Exists(r[r[0] == "FINAL" ? 1 : 2])).ToList())
        {
            Errors.Add((string.Join(",", rule), "unknown policy"));
            Rules.Remove(rule);
        }
    }
}
