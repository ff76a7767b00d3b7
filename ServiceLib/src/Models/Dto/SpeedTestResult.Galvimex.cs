namespace ServiceLib.Models.Dto;

public partial class SpeedTestResult
{
    /// <summary>How the probe of this server ended (Galvimex home screen); null when not reported.</summary>
    public GalvimexProbeOutcome? ProbeOutcome { get; set; }
}
