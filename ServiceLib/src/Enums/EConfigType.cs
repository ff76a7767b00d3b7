/*
 * Profile kinds, each with an explicit number, so reordering the members changes no kind's value.
 */
namespace ServiceLib.Enums;

public enum EConfigType
{
    VMess = 1,
    Custom = 2,
    Shadowsocks = 3,
    SOCKS = 4,
    VLESS = 5,
    Trojan = 6,
    Hysteria2 = 7,
    TUIC = 8,
    WireGuard = 9,
    HTTP = 10,
    Anytls = 11,
    Naive = 12,
    Masque = 13,
    Mieru = 14,
    Aether = 15,
    Outbound = 20,
    SingboxOutbound = 21,
    PolicyGroup = 101,
    ProxyChain = 102,
    Group = 103,
}
