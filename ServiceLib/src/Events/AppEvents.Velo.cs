namespace ServiceLib.Events;

public static partial class AppEvents
{
    /// <summary>velocore's routing mode or TUN state as last read from the core.</summary>
    public static readonly EventChannel<VeloRuntimeState> VeloRuntimeStateChanged = new();
}
