/*
 * Small enums for rule kinds and modes, speed-test actions, transports, xhttp modes, view actions,
 * preset matching and TLS-setting errors; members without explicit values number from 0 in
 * declared order.
 */
namespace ServiceLib.Enums;

public enum ERuleType
{
    ALL = 0,
    Routing = 1,
    DNS = 2,
}

public enum ERuleMode
{
    Rule = 0,
    Global = 1,
    Direct = 2,
}

public enum ESpeedActionType
{
    Tcping,
    Realping,
    AetherCoreTest,
}

public enum ETransport
{
    raw,
    kcp,
    ws,
    httpupgrade,
    xhttp,
    h2,
    quic,
    grpc,
}

public enum EXhttpMode
{
    auto,
    packet_up,
    stream_up,
    stream_one,
}

public enum EViewAction
{
    CloseWindow,
    ShowYesNo,
    ShowMsg,
    ShareServer,
    AddServerWindow,
    AddServer2Window,
}

public enum EPresetMatch
{
    Json,
    Names,
    Exact,
}

public enum ETlsSettingsError
{
    CipherSuitesNeedUnsafe,
    WebsocketAlpnNotHttp1,
}
