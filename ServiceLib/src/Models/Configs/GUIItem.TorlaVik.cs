namespace ServiceLib.Models.Configs;

public partial class GUIItem
{
    /// <summary>Show live traffic speed; with EnableStatistics it makes the TorlaVik client start the statistics service.</summary>
    public bool DisplayRealTimeSpeed { get; set; }
}
