/*
 * Adds Gardarex settings to the config: two optional sections on Config and UI settings on UIItem,
 * all saved with the rest of the config. The nullable members stay null until set, so null stays
 * distinct from false or an empty list.
 */
namespace ServiceLib.Models.Configs;

public partial class Config
{
    public GardarexBypassItem? GardarexBypassItem { get; set; }
    public GardarexKillSwitchItem? GardarexKillSwitchItem { get; set; }
}

public partial class UIItem
{
    public EV2pnControlLevel GardarexControl { get; set; }
    public bool GardarexPreferTun { get; set; }
    public ESysProxyType? GardarexProxyMethod { get; set; }
    public bool? GardarexAutoSwitch { get; set; }
    public bool GardarexBeta { get; set; }
    public bool GardarexAutostartArg { get; set; }
    public bool GardarexStats { get; set; }
    public string? GardarexMarker { get; set; }
    public List<string>? GardarexCameFrom { get; set; }
    public string? GardarexTab { get; set; }
    public bool GardarexDevMode { get; set; }
    public bool GardarexReportUpdateFailures { get; set; }
    public List<string>? GardarexReportedFailures { get; set; }
}
