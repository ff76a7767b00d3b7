namespace ServiceLib.Manager;

public sealed partial class AppManager
{
    /// <summary>
    /// velocore's local state API (api-listen): the fourth port of the local block LocalPortAllocator
    /// reserves (socks, second port and LAN port come first).
    /// </summary>
    public int VeloStatePort => GetLocalPort(EInboundProtocol.socks) + 3;
}
