/*
 * Strings of GalvimexLocale that the home screen reads and the main part lacks.
 */
namespace ServiceLib.Services;

public sealed partial class GalvimexLocale
{
    /// <summary>
    /// Unlike ErrMissingComponents and OtherVpnWarnBody, this text has no {0} placeholder, so it
    /// needs no format argument.
    /// </summary>
    public string ErrNoConfigs => S("Нет серверов для подключения — обновите подписку", "No servers to connect to — refresh your subscription");

    /// <summary>Format string, {0} = the missing files.</summary>
    public string ErrMissingComponents => S("Не хватает файлов приложения: {0}. Переустановите приложение.",
        "Application files are missing: {0}. Please reinstall the app.");

    /// <summary>Format string, {0} = adapter names, one per line.</summary>
    public string OtherVpnWarnBody => S("Включён другой VPN — отключите его и попробуйте снова:\n{0}",
        "Another VPN is on — turn it off and try again:\n{0}");

    /// <summary>
    /// Every getter here is expression-bodied, so each read calls S again with the Russian text
    /// first and the English text second, and no result is cached.
    /// </summary>
    public string PickingServer => S("Выбираем сервер…", "Picking a server…");
    public string TestingLocations => S("Проверяем локации…", "Testing locations…");
    public string ProbingConfigMatrix => S("Проверяем серверы и протоколы…", "Checking servers and protocols…");
    public string ConnErrSubmessageTestingAlt => S("Ищем другой сервер, который отвечает…", "Looking for another server that answers…");
    /// <summary>
    /// The question has no placeholder, so the device's current name is not part of this string.
    /// </summary>
    public string AcctRenameBody => S("Как назвать это устройство?", "What should this device be called?");
    public string AcctPayRefund => S("Возврат пополнения", "Top-up refund");
    public string AcctPayReferral => S("Бонус за друга", "Referral bonus");
    /// <summary>
    /// Unlike the short labels above it, this is a full sentence in both languages and ends with a
    /// full stop.
    /// </summary>
    public string AcctPayFriendBody => S("Начислено за оплату приглашённого друга.", "Credited for a payment by a friend you invited.");
    public string NoServer => S("Сервер не выбран", "No server selected");
}
