namespace ServiceLib.Enums;

/// <summary>
/// Local inbounds; the value is the offset from the base local port.
/// </summary>
public enum EInboundProtocol
{
    socks = 0,
    api = 1,
    speedtest = 21,
}
