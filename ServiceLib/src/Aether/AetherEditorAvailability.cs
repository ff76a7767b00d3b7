namespace ServiceLib.Aether;

/// <summary>
/// Which Cores an editor still offers.
/// </summary>
public sealed record AetherEditorAvailability(
    bool Core,
    bool Psiphon,
    bool TorTransports);
