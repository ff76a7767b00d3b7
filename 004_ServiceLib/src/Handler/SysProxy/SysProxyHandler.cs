namespace ServiceLib.Handler.SysProxy;

/// <summary>
/// Points the system proxy at the local port, or clears it.
/// </summary>
public static partial class SysProxyHandler
{
    public static Task<bool> UpdateSysProxy(Config config, bool forceDisable)
        => throw new NotImplementedException("pending: base services issue");

    public static (int Enabled, string Server, string Bypass, string AutoConfigUrl) GetWindowsProxyState()
        => throw new NotImplementedException("pending: base services issue");

    public static (string Server, string Bypass) GetWindowsProxyString(Config config, int port)
        => throw new NotImplementedException("pending: base services issue");
}
