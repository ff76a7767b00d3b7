/*
 * Holds the single wording for each outcome of the control commands, which the app class picks per
 * result. Every method hands an English and a Russian text to t.T and returns what it gives back.
 * A server name or country is joined into both texts by plain concatenation, with no quoting or
 * escaping.
 */
namespace ServiceLib;

/// <summary>
/// The outcomes Gardarex's control commands report, each in English and Russian, so the
/// command line and the JSON surface use one wording per situation.
/// </summary>
public static class GardarexControlMessages
{
    /// <summary>Starting TUN without administrator rights stops at the prompt on the screen. The same for <c>mode tun</c> on a live connection.</summary>
    public static string VpnRights(GardarexControlText t) => t.T(
        "VPN mode needs administrator rights, and Gardarex does not take them without the person: it asks on the screen now. Answer there, or use proxy mode (\"v2pnctl mode proxy\").",
        "Для режима VPN нужны права администратора, а сам Gardarex их не берёт: он спрашивает на экране. Ответьте там или включите режим прокси: v2pnctl mode proxy.");

    /// <summary>
    /// Reported as Already by ConnectAsync while a connection is live, before any profile lookup.
    /// </summary>
    public static string AlreadyConnected(GardarexControlText t) => t.T("Gardarex is already connected.", "Gardarex уже подключён.");

    /// <summary>There is no server to connect to.</summary>
    public static string NoServer(GardarexControlText t) => t.T(
        "No server is chosen. Choose one with \"v2pnctl use <name>\".",
        "Сервер не выбран. Выберите его: v2pnctl use <название>.");

    /// <summary>
    /// Worded as in progress because ConnectAsync reports Done as soon as the connection service
    /// accepts the connect.
    /// </summary>
    public static string Connecting(GardarexControlText t) => t.T("Connecting.", "Gardarex подключается.");

    /// <summary>
    /// Paired with the code failed when the connection service refuses the connect.
    /// </summary>
    public static string DidNotConnect(GardarexControlText t) => t.T("Gardarex did not connect.", "Gardarex не подключился.");

    /// <summary>
    /// Returned as Already when a disconnect finds nothing live, before the Kill Switch is
    /// consulted.
    /// </summary>
    public static string AlreadyOff(GardarexControlText t) => t.T("Gardarex is already off.", "Gardarex уже отключён.");

    /// <summary>
    /// Reported right after the disconnect call, without a further check.
    /// </summary>
    public static string Disconnected(GardarexControlText t) => t.T("Disconnected.", "Отключено.");

    /// <summary>One argument (<c>country</c>).</summary>
    public static string NoServers(string? country, GardarexControlText t)
        => country is null
            ? t.T("There are no servers.", "Серверов нет.")
            : t.T("There are no servers in " + country + ".", "Серверов в стране " + country + " нет.");

    /// <summary>
    /// Used when the fastest test ran over at least one server and none answered; an empty scope
    /// gives NoServers instead.
    /// </summary>
    public static string NoneAnswered(GardarexControlText t) => t.T(
        "None of the servers answered the test.",
        "Ни один сервер не ответил на проверку.");

    /// <summary>One argument (<c>name</c>).</summary>
    public static string AlreadyInUse(string name, GardarexControlText t) => t.T(
        name + " is already in use.",
        "Сервер " + name + " уже выбран.");

    /// <summary>One argument (<c>name</c>).</summary>
    public static string DidNotSwitch(string name, GardarexControlText t) => t.T(
        "Gardarex did not switch to " + name + ".",
        "Gardarex не переключился на " + name + ".");

    /// <summary>One argument (<c>name</c>).</summary>
    public static string Switched(string name, bool connected, GardarexControlText t)
        => connected
            ? t.T("Switched to " + name + ".", "Переключено на " + name + ".")
            : t.T(name + " is chosen; Gardarex uses it on the next connect.", "Выбран сервер " + name + "; Gardarex подключится через него в следующий раз.");

    /// <summary>
    /// Returned only when both the live mode and the stored preference already match the request.
    /// </summary>
    public static string ModeAlready(bool tun, GardarexControlText t)
        => tun ? t.T("VPN mode is already on.", "Режим VPN уже включён.") : t.T("Proxy mode is already on.", "Режим прокси уже включён.");

    /// <summary>
    /// connected picks the short wording for a mode switched now; otherwise the text says it
    /// applies on the next connect, e.g. tun true and not connected passes "VPN mode: Gardarex connects
    /// so next time." as the English text.
    /// </summary>
    public static string ModeSet(bool tun, bool connected, GardarexControlText t)
        => connected
            ? t.T(tun ? "VPN mode." : "Proxy mode.", tun ? "Включён режим VPN." : "Включён режим прокси.")
            : t.T(
                (tun ? "VPN mode" : "Proxy mode") + ": Gardarex connects so next time.",
                "Выбран " + (tun ? "режим VPN" : "режим прокси") + ": так Gardarex подключится в следующий раз.");

    /// <summary>One argument (<c>name</c>).</summary>
    public static string RouteAlready(string name, GardarexControlText t) => t.T("The route is already " + name + ".", "Маршрут " + name + " уже выбран.");

    /// <summary>
    /// The Done reply of SetRouteAsync, with the name RouteName gives for the preset's id.
    /// </summary>
    public static string RouteSet(string name, GardarexControlText t) => t.T("Route: " + name + ".", "Маршрут: " + name + ".");

    /// <summary>Activation failed: for the Russian routes this is the ordinary case while their lists are not downloaded.</summary>
    public static string RouteFailed(GardarexControlText t) => t.T(
        "The route did not change. The Russian routes need their lists downloaded first; Gardarex's window says why.",
        "Маршрут не изменился. Для российских маршрутов сначала нужно скачать списки сайтов; причина — в окне Gardarex.");
}
