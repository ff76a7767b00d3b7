namespace ServiceLib.Handler;

/// <summary>
/// Measures a connection through a proxy.
/// </summary>
public static partial class ConnectionHandler
{
    public static Task<int> GetRealPingTime(IWebProxy webProxy, int downloadTimeout)
        => throw new NotImplementedException("pending: base services issue");
}
