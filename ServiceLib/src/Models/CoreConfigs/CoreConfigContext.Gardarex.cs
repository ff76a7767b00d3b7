namespace ServiceLib.Models.CoreConfigs;

public partial record CoreConfigContext
{
    /// <summary>What the node's subscription partner does to its traffic; set by the core start, read by the builders.</summary>
    public GardarexPartnerTraffic? GardarexTraffic { get; init; }
}
