namespace ServiceLib.Models.Configs;

/// <summary>Game mode: in TUN mode the listed games' processes go direct (RalmeRiaGameRouting).</summary>
public class RalmeRiaGameModeItem
{
    public bool Enabled { get; set; }
    public List<RalmeRiaGameTarget>? Games { get; set; }
}

/// <summary>A game: a Steam install folder (SteamAppId set) or one plain .exe path (SteamAppId null).</summary>
public class RalmeRiaGameTarget
{
    public string Name { get; set; } = "";
    public string? SteamAppId { get; set; }
    public string Path { get; set; } = "";
}
