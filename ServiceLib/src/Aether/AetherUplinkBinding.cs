namespace ServiceLib.Aether;

/// <summary>
/// Pins an outbound to the network interface of the default route while a TUN takes the system's
/// traffic, so what leaves through the outbound does not loop back into the TUN.
/// </summary>
public sealed class AetherUplinkBinding(Func<bool> tunEnabled, Func<string?, string?> find, Func<bool> bindsToInterface)
{
    public static AetherUplinkBinding Default { get; } = new(
        () => AppManager.Instance.Config?.TunModeItem.EnableTun == true,
        AetherUplink.Find,
        AetherUplink.SystemBindsToInterface);

    public void Apply(CoreConfigContext ctx, string tag)
    {
        if (!tunEnabled() || !bindsToInterface())
        {
            return;
        }
        var running = Utils.GetBinConfigPath(Global.CoreConfigFileName);
        var tun = File.Exists(running) ? AetherUplink.TunInterfaceOf(File.ReadAllText(running)) : null;
        if (find(tun) is { } uplink)
        {
            ctx.Aether.Uplinks[tag] = uplink;
        }
    }
}
