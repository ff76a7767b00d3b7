/*
 * Maps each visible text of the client to a Russian and English pair and returns one of the two at
 * the moment it is read. Every property and method goes through S, and S asks IsEn for the current
 * language on each call. Nothing is cached, so a changed language setting shows up the next time a
 * text is read. Methods that take values (days, milliseconds, versions, counts, names) build both
 * variants from the same arguments. They hand Russian plural forms and remaining-time units to
 * GalvimexAccount and then let S pick one. Callers reach the texts through the shared Current
 * instance. A few entries are aliases of other properties, or map short reason codes to fixed
 * texts.
 */
using ServiceLib.Manager;

namespace ServiceLib.Services;

/// <summary>
/// User-facing text of the shell in Russian and English, chosen by the app language.
/// </summary>
public sealed partial class GalvimexLocale
{
    // The app language (Settings → Language). ru stays the fallback for any other UI language.
    private static bool IsEn() =>
        (AppManager.Instance.Config?.UiItem?.CurrentLanguage ?? "ru")
            .StartsWith("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both arguments are built before S runs, so any concatenation or interpolation in a call is
    /// done for both languages and one result is dropped. There is no third language: any setting
    /// that IsEn does not accept gets the ru text. S does no null check, so whatever string is
    /// passed for the chosen language is returned as is.
    /// </summary>
    private static string S(string ru, string en) => IsEn() ? en : ru;

    /// <summary>
    /// The single shared instance is created once, when the type is first used. It holds no fields,
    /// so its properties still follow the language at the moment each one is read. A view bound to
    /// a property shows the new language only when it reads that property again.
    /// </summary>
    public static GalvimexLocale Current { get; } = new GalvimexLocale();

    // --- Connection state ---

    public string Disconnecting => S("Отключаемся…", "Disconnecting…");

    // --- Server search + first-run import ---

    public string SearchServers => S("Найти страну или сервер", "Find a country or server");

    /// <summary>
    /// Text for a search with no hits. It promises that all servers are still in the list, which
    /// holds only while the search filters the view and removes nothing.
    /// </summary>
    public string NoServersFound => S(
        "Ничего не найдено. Измените запрос — все серверы остаются в списке.",
        "No matches. Change your search — all servers are still available.");

    /// <summary>
    /// Plain greeting with no arguments. Like every S-based property it is rebuilt on each read
    /// rather than stored.
    /// </summary>
    public string Hello => S("Привет!", "Hi!");

    /// <summary>
    /// Holds exactly the same text pair as LinkTitle. They are separate properties, so editing one
    /// leaves the other unchanged, and they must be kept in step by hand if they are meant to
    /// match.
    /// </summary>
    public string FirstRunTitle => S("Вставьте ссылку-подписку", "Paste your subscription link");

    /// <summary>
    /// Names the Telegram bot as the place the link came from. FirstRunLoginHint below offers the
    /// same bot as a way to sign in without copying anything.
    /// </summary>
    public string FirstRunHint => S(
        "Ссылку вы получили в нашем Telegram-боте",
        "You got the link from our Telegram bot");

    /// <summary>
    /// Not passed through S. The placeholder is the same in both languages and does not change with
    /// the language setting.
    /// </summary>
    public string SubscriptionPlaceholder => "https://vpn-service.example/subscription/…";

    /// <summary>
    /// Label of the import action. Importing is its progress text, and ImportFailed and
    /// ImportNoServers are its two failure texts.
    /// </summary>
    public string ImportButton => S("Подключить подписку", "Add subscription");

    /// <summary>
    /// Progress text with no percentage or count. Nothing here reports how far the import has got.
    /// </summary>
    public string Importing => S("Загружаем подписку…", "Importing subscription…");

    /// <summary>
    /// Failure before anything was added: the text blames the link itself. This differs from
    /// ImportNoServers, where the subscription was kept but no servers came back.
    /// </summary>
    public string ImportFailed => S(
        "Не удалось загрузить. Проверьте ссылку.",
        "Import failed. Check the link.");

    /// <summary>
    /// Partial success. The subscription is reported as added and only the servers are missing, so
    /// the advice is to check the connection and retry, not to change the link.
    /// </summary>
    public string ImportNoServers => S(
        "Подписка добавлена, но серверы не загрузились. Проверьте интернет и попробуйте ещё раз.",
        "Subscription added, but no servers were loaded. Check your connection and try again.");

    // --- First-run sign-in ---
    //
    // Sign in through the Telegram bot, or paste the subscription link instead.

    public string FirstRunLoginTitle => S(
        "Войдите, чтобы подключить подписку",
        "Sign in to add your subscription");

    /// <summary>
    /// Says that confirmation happens inside Telegram, so no link has to be copied. HaveLink is the
    /// text for switching to the paste path instead.
    /// </summary>
    public string FirstRunLoginHint => S(
        "Вход подтверждается в нашем Telegram-боте — ссылку копировать не нужно.",
        "You confirm the sign-in in our Telegram bot — no link to copy.");

    /// <summary>
    /// Same text pair as LoginBackToTelegram. Editing one does not change the other.
    /// </summary>
    public string LoginTelegram => S("Войти через Telegram", "Sign in with Telegram");

    public string HaveLink => S("У меня есть ссылка", "I have a link");

    /// <summary>
    /// The texts describe the order of the steps themselves: LoginStarting says Telegram is being
    /// opened, while LoginWaiting and LoginWaitingHint say it was opened and wait for the user to
    /// confirm there.
    /// </summary>
    public string LoginStarting => S("Открываем Telegram…", "Opening Telegram…");

    public string LoginWaiting => S("Подтвердите вход в Telegram…", "Confirm the sign-in in Telegram…");

    /// <summary>
    /// Quotes the button the user must press in the bot («Подтвердить» or «Confirm»). If the bot's
    /// button label changes, both variants here have to follow it.
    /// </summary>
    public string LoginWaitingHint => S(
        "Мы открыли бот TER. Нажмите там «Подтвердить» — приложение подключится само.",
        "We opened the TER bot. Press «Confirm» there and the app connects by itself.");

    /// <summary>
    /// The value of left arrives already formatted, and only the word order differs. For example,
    /// "02:30" gives «Осталось 02:30» in Russian and «02:30 left» in English. The text itself does
    /// no time arithmetic.
    /// </summary>
    public string LoginTimeLeft(string left) => S($"Осталось {left}", $"{left} left");

    /// <summary>
    /// Opens the same pending sign-in in Telegram again. LoginExpired, by contrast, asks the user
    /// to start over with the main sign-in button.
    /// </summary>
    public string LoginOpenAgain => S("Открыть Telegram ещё раз", "Open Telegram again");

    public string Cancel => S("Отмена", "Cancel");

    /// <summary>
    /// Four possible ends of a sign-in attempt follow: timed out, declined, already used and
    /// unavailable. Each points to a different next step, which is why they are separate texts and
    /// not one generic failure.
    /// </summary>
    public string LoginExpired => S(
        "Время на вход вышло. Нажмите «Войти через Telegram» ещё раз.",
        "The sign-in timed out. Press «Sign in with Telegram» again.");

    /// <summary>
    /// Reports a refusal made by the user in Telegram. It offers no retry wording, unlike
    /// LoginExpired and LoginUsed.
    /// </summary>
    public string LoginDeclined => S(
        "Вход отклонён в Telegram.",
        "The sign-in was declined in Telegram.");

    /// <summary>
    /// For a sign-in that was already consumed. The text asks for a fresh start, not a retry of the
    /// same attempt.
    /// </summary>
    public string LoginUsed => S(
        "Этот вход уже использован. Начните заново.",
        "This sign-in was already used. Start again.");

    /// <summary>
    /// The only sign-in failure whose fallback is the pasted link, not another Telegram attempt.
    /// </summary>
    public string LoginUnavailable => S(
        "Вход через Telegram пока недоступен — вставьте ссылку из бота.",
        "Sign-in with Telegram is not available yet — paste the link from the bot.");

    /// <summary>
    /// Has no text of its own: it returns whatever NoConnection returns, so changing NoConnection
    /// also changes the offline sign-in message. The reference to a property declared later is
    /// fine, because properties are evaluated when they are read, not in declaration order.
    /// </summary>
    public string LoginOffline => NoConnection;

    /// <summary>
    /// Generic sign-in failure that offers both ways out, a new attempt or pasting the link,
    /// matching the two paths of the first-run screen.
    /// </summary>
    public string LoginFailed => S(
        "Не получилось войти. Попробуйте ещё раз или вставьте ссылку.",
        "Sign-in failed. Try again or paste the link.");

    public string LoginBackToTelegram => S("Войти через Telegram", "Sign in with Telegram");

    /// <summary>
    /// The two-minute limit exists only in this text. Nothing in this class waits or counts, so the
    /// promise must be kept equal by hand to the real preparation time.
    /// </summary>
    public string PreparingServers => S(
        "Готовим ваши серверы… Это займёт до 2 минут.",
        "Preparing your servers… This takes up to 2 minutes.");

    /// <summary>
    /// Duplicate of FirstRunTitle's text pair; see the note there.
    /// </summary>
    public string LinkTitle => S("Вставьте ссылку-подписку", "Paste your subscription link");

    /// <summary>
    /// Status line while the fastest server is being looked for. It carries no ping figure, unlike
    /// ProbeLatency and AutoNow, which take values.
    /// </summary>
    public string FindingBestServer => S(
        "Ищем самый быстрый сервер…",
        "Finding the fastest server…");

    // --- Stats column + route chip ---

    public string MsUnit => S("мс", "ms");

    /// <summary>
    /// Column labels for the stats area. MsUnit above gives only the unit, while Ms(int) further
    /// down returns the number and the unit joined with a space.
    /// </summary>
    public string StatPing => S("Пинг", "Ping");

    public string StatDown => S("Загрузка", "Download");

    public string StatUp => S("Отдача", "Upload");

    /// <summary>
    /// The Russian and English tips are not word-for-word translations (the ru ping tip speaks of
    /// sites opening faster). Keep the meaning, not the wording, when editing either one.
    /// </summary>
    public string TipStatPing => S(
        "Время отклика через TER. Чем меньше, тем быстрее открываются сайты",
        "Response time through TER. Lower is snappier");

    public string TipStatDown => S(
        "Скорость скачивания прямо сейчас",
        "Current download speed");

    public string TipStatUp => S(
        "Скорость отправки прямо сейчас",
        "Current upload speed");

    /// <summary>
    /// Describes a chart covering the last minute, with download as a filled area and upload as a
    /// line. The text states these facts, so it must change if the chart's time span or drawing
    /// changes.
    /// </summary>
    public string TipGraph => S(
        "График скорости за последнюю минуту: заливка — скачивание, линия — отправка",
        "Speed over the last minute: filled area is download, line is upload");

    /// <summary>
    /// Captions for the three states of the connect control: off, on and busy. Only the on caption
    /// tells the user what a tap will do.
    /// </summary>
    public string ConnectCaptionOff => S(
        "Защита выключена",
        "Protection is off");

    public string ConnectCaptionOn => S(
        "Защита включена. Нажмите, чтобы отключить",
        "Protection is on. Tap to turn it off");

    public string ConnectCaptionBusy => S(
        "Подождите, подключаемся…",
        "Please wait, connecting…");

    /// <summary>
    /// Route chip: a label and three short values. The longer versions of the same three choices
    /// are RouteExceptRuTitle, RouteBlockedTitle and RouteAllTitle in the settings group. Editing
    /// one set without the other leaves the chip and the settings saying different things.
    /// </summary>
    public string RouteChipLabel => S("Маршрут", "Route");

    public string RouteChipExceptRu => S("Всё, кроме РФ", "All except Russia");

    public string RouteChipBlocked => S("Только заблокированное", "Blocked sites only");

    public string RouteChipAll => S("Всё через TER", "Everything via TER");

    /// <summary>
    /// Tooltip telling the user that the chip opens the route choice.
    /// </summary>
    public string TipRouteChip => S(
        "Какие сайты идут через TER. Нажмите, чтобы изменить",
        "Which sites go through TER. Tap to change");

    /// <summary>
    /// Chip values use plain words (Auto, Standard, Fast) without transport names. The picker
    /// titles below add TCP or UDP in brackets, and ProtoTcpFull and ProtoUdpFull repeat those
    /// titles exactly.
    /// </summary>
    public string ProtocolChipLabel => S("Протокол", "Protocol");

    public string ProtocolAutoShort => S("Авто", "Auto");

    public string ProtocolTcpShort => S("Обычный", "Standard");

    public string ProtocolUdpShort => S("Быстрый", "Fast");

    public string TipProtocolChip => S(
        "Способ передачи данных. «Авто» подходит почти всем. Нажмите, чтобы изменить",
        "How data travels. Auto suits almost everyone. Tap to change");

    /// <summary>
    /// Same texts as ProtocolAutoShort, Auto, LocationAuto and AutoTitle. These are five
    /// independent properties with one text pair, and each can be edited on its own.
    /// </summary>
    public string ProtocolAutoTitle => S("Авто", "Auto");

    public string ProtocolAutoHint => S(
        "TER сам выберет самый быстрый из работающих",
        "TER picks the fastest one that works");

    public string ProtocolTcpTitle => S("Обычный (TCP)", "Standard (TCP)");

    public string ProtocolTcpHint => S(
        "Самый совместимый — работает почти в любой сети",
        "Most compatible — works on almost any network");

    public string ProtocolUdpTitle => S("Быстрый (UDP)", "Fast (UDP)");

    /// <summary>
    /// The UDP hint names the trade-off between better results on weak links and being blocked by
    /// some networks. CheckLegend and CheckUdpBlockedLine say the same in the connection check.
    /// </summary>
    public string ProtocolUdpHint => S(
        "Лучше на слабой связи, но некоторые сети его режут",
        "Better on weak links, but some networks block it");

    /// <summary>
    /// Note under the protocol choice. The text promises an automatic switch to another kind when
    /// the chosen one is missing or does not answer.
    /// </summary>
    public string ProtocolNote => S(
        "Если выбранного вида нет или он не отвечает, TER возьмёт другой — без вашего участия",
        "If the chosen kind is missing or silent, TER uses another one by itself");

    // --- Settings tab ---

    public string SettingsAppearance => S("Оформление", "Appearance");

    /// <summary>
    /// Theme choices come as title and hint pairs: system, light and dark.
    /// </summary>
    public string ThemeSystemTitle => S("Системная", "System");

    public string ThemeSystemHint => S(
        "Светлая или тёмная — как в macOS, меняется сама",
        "Light or dark like macOS, switches by itself");

    public string ThemeLightTitle => S("Светлая", "Light");

    public string ThemeLightHint => S("Всегда светлое оформление", "Always light");

    public string ThemeDarkTitle => S("Тёмная", "Dark");

    public string ThemeDarkHint => S("Всегда тёмное оформление", "Always dark");

    // --- Popover window ---

    public string PopOn => S("Подключено", "Connected");

    /// <summary>
    /// Popover status words. PopOn, PopOff and PopBusy have the same texts as Connected,
    /// Disconnected and Connecting, but they are separate properties.
    /// </summary>
    public string PopOff => S("Отключено", "Disconnected");

    public string PopBusy => S("Подключаемся…", "Connecting…");

    /// <summary>
    /// Fourth state with no counterpart among the main-card words. It pairs with TrayTooltipWarn.
    /// </summary>
    public string PopWarn => S("Нужно внимание", "Needs attention");

    // --- Tray menu ---

    public string TrayConnect => S("Подключить", "Connect");

    /// <summary>
    /// These differ from Connect and Disconnect. The tray uses the transitive Russian verbs
    /// (Подключить, Отключить) and the main card uses the reflexive ones, while the English is the
    /// same in both places.
    /// </summary>
    public string TrayDisconnect => S("Отключить", "Disconnect");

    public string TrayCountry => S("Страна", "Country");

    public string TrayOpen => S("Открыть TER", "Open TER");

    public string TrayQuit => S("Выйти из TER", "Quit TER");

    /// <summary>
    /// The Russian matches NavAdvanced and Advanced, but the English here is the longer «For
    /// advanced users».
    /// </summary>
    public string TrayAdvanced => S("Для опытных", "For advanced users");

    /// <summary>
    /// Three system proxy choices, all written as «System proxy: …». In both languages only the
    /// word after the colon differs.
    /// </summary>
    public string TraySysProxyClear => S("Системный прокси: выключить", "System proxy: off");

    public string TraySysProxySet => S("Системный прокси: включить", "System proxy: on");

    public string TraySysProxyNothing => S("Системный прокси: не менять", "System proxy: leave as is");

    public string TrayCopyProxy => S("Скопировать команду прокси", "Copy proxy command");

    /// <summary>
    /// Two update entries that differ only in whether the request goes through the app's own
    /// tunnel, and the text says which.
    /// </summary>
    public string TrayUpdateSub => S("Обновить подписку", "Update subscription");

    public string TrayUpdateSubViaProxy => S("Обновить подписку через TER", "Update subscription via TER");

    // Tooltips over the four shield states.
    public string TrayTooltipOn => S("TER — подключено", "TER — connected");

    /// <summary>
    /// Each tooltip is the app name, a dash and a lower-case state word, matching the popover words
    /// PopOn, PopOff, PopBusy and PopWarn.
    /// </summary>
    public string TrayTooltipOff => S("TER — отключено", "TER — disconnected");

    public string TrayTooltipBusy => S("TER — подключаемся…", "TER — connecting…");

    public string TrayTooltipWarn => S("TER — нужно внимание", "TER — needs attention");

    // --- Tray popover body ---

    public string PopSpeed => S("Скорость", "Speed");

    public string PopSubscription => S("Подписка", "Subscription");

    /// <summary>
    /// PopOpen matches TrayOpen. PopQuit is shorter than TrayQuit and names no app, so the warning
    /// that protection turns off is carried by TipPopQuit.
    /// </summary>
    public string PopOpen => S("Открыть TER", "Open TER");

    public string PopQuit => S("Выйти", "Quit");

    public string TipPopOpen => S("Открыть главное окно TER", "Open the main TER window");

    public string TipPopQuit => S(
        "Закрыть TER полностью. Защита выключится",
        "Quit TER completely. Protection will turn off");

    /// <summary>
    /// Same texts as TipLocation and TipConnect in the tooltip group further down.
    /// </summary>
    public string TipPopCountry => S("Выбрать страну подключения", "Choose the country");

    public string TipPopToggle => S("Включить или выключить защиту", "Turn protection on or off");

    // --- Payment ---

    public string PayTitle => S("Оплата подписки", "Pay for subscription");

    /// <summary>
    /// Plan and method headers with their hints. The method hint promises a browser, in line with
    /// TipPayButton and PayWaiting.
    /// </summary>
    public string PayPlansTitle => S("Тариф", "Plan");

    public string PayMethodTitle => S("Способ оплаты", "Payment method");

    public string PayPlansHint => S("Выберите, на сколько продлить", "Choose how long to renew for");

    public string PayMethodHint => S("Оплата откроется в браузере", "Payment opens in your browser");

    /// <summary>
    /// Only the exact values 30, 90, 180 and 365 get named periods. Any other count falls through
    /// to the generic days form, so 31 gives «31 дн.» or «31 days», 0 gives «0 days» and a negative
    /// count prints with its sign. Both arms of each S call are built first, as everywhere here.
    /// </summary>
    public string PayDays(int days) => days switch
    {
        30 => S("1 месяц", "1 month"),
        90 => S("3 месяца", "3 months"),
        180 => S("6 месяцев", "6 months"),
        365 => S("год", "1 year"),
        _ => S(days + " дн.", days + " days"),
    };

    public string PayButton => S("Оплатить", "Pay");

    /// <summary>
    /// States that the payment page opens in the browser. The waiting texts further down depend on
    /// the same arrangement.
    /// </summary>
    public string TipPayButton => S(
        "Откроется страница оплаты в браузере",
        "The payment page opens in your browser");

    /// <summary>
    /// Ends with a trailing space and has no closing words, so PayOfferLink must follow it directly
    /// to finish the sentence. The quoted button name inside (Оплатить or "Pay") must match
    /// PayButton.
    /// </summary>
    public string PayAcceptPrefix => S(
        "Нажимая «Оплатить», вы принимаете ",
        "By pressing \"Pay\" you accept the ");

    /// <summary>
    /// The link word alone, in lower case, so that it reads as the end of PayAcceptPrefix.
    /// </summary>
    public string PayOfferLink => S("оферту", "offer");

    public string TipPayOffer => S("Откроется текст оферты", "Opens the offer text");

    public string PayLoadingText => S("Загружаем тарифы…", "Loading plans…");

    /// <summary>
    /// Fallback used when in-app payment is not offered. The title, hint, button and tooltip of
    /// this group all send the user to the bot.
    /// </summary>
    public string PayBotTitle => S("Оплата пока в Telegram-боте", "Payment is in the Telegram bot for now");

    public string PayBotHint => S(
        "Оплата прямо в приложении скоро появится. Сейчас продлить подписку можно в нашем боте — это займёт минуту.",
        "Paying in the app is coming soon. For now you can renew in our bot, it takes a minute.");

    public string PayOpenBot => S("Открыть бота", "Open the bot");

    public string TipPayBot => S("Откроется Telegram с нашим ботом", "Opens Telegram with our bot");

    /// <summary>
    /// Body text for the wait. PayWaitingTitle is its header, and both say the screen updates by
    /// itself once payment completes.
    /// </summary>
    public string PayWaiting => S(
        "Ждём оплату. Завершите её в браузере — здесь всё обновится само.",
        "Waiting for payment. Finish it in your browser — this updates by itself.");

    public string PayWaitingTitle => S("Ждём оплату…", "Waiting for payment…");

    /// <summary>
    /// Button for leaving the wait. Its tooltip says where a late payment will show up, namely the
    /// next time Account is opened.
    /// </summary>
    public string PayCancelWait => S("Не жду", "Stop waiting");

    public string TipPayCancelWait => S(
        "Перестать ждать (если уже оплатили, подписка обновится при следующем открытии «Аккаунта»)",
        "Stop waiting (if you already paid, the subscription updates next time you open Account)");

    /// <summary>
    /// Success pair for the payment sheet. PayPaidToast is the shorter form of the same news.
    /// </summary>
    public string PayDoneTitle => S("Оплата прошла", "Payment received");

    public string PayDoneHint => S(
        "Спасибо! Подписка продлена, данные в «Аккаунте» обновлены.",
        "Thank you! Your subscription is extended and Account is updated.");

    public string PayPaidToast => S(
        "Оплата прошла, подписка продлена",
        "Payment received, subscription extended");

    /// <summary>
    /// Three failure texts with different advice: PayFailed says nothing was charged, PayExpired
    /// asks to start again, and PayTimedOut says the payment may still arrive. Showing the wrong
    /// one can tell a user who has already paid to pay again.
    /// </summary>
    public string PayFailed => S(
        "Оплата не прошла. Деньги не списаны — попробуйте другой способ или тариф.",
        "The payment did not go through. Nothing was charged — try another method.");

    public string PayExpired => S(
        "Время на оплату вышло. Выберите тариф и нажмите «Оплатить» ещё раз.",
        "The payment window expired. Choose a plan and press Pay again.");

    public string PayTimedOut => S(
        "Мы не дождались подтверждения оплаты. Если вы уже заплатили, подписка обновится в течение нескольких минут — загляните в «Аккаунт».",
        "No payment confirmation yet. If you already paid, the subscription updates within minutes — check Account.");

    /// <summary>
    /// Generic payment error with no cause named. It is used as the catch-all wording next to the
    /// three specific failures.
    /// </summary>
    public string PayErrorText => S(
        "Не получилось. Попробуйте ещё раз чуть позже.",
        "Something went wrong. Please try again in a moment.");

    public string PayBack => S("К выбору тарифа", "Back to plans");

    /// <summary>
    /// Generic close word, not tied to payment despite its place in the list.
    /// </summary>
    public string Close => S("Закрыть", "Close");

    // --- Another VPN running ---

    public string OtherVpnTitle => S(
        "На этом Mac уже работает другой VPN",
        "Another VPN is already running on this Mac");

    /// <summary>
    /// The two variants are not equal in detail: only the Russian body names example VPN apps,
    /// while the English keeps just the advice. In each language the quoted button must match
    /// OtherVpnRetry.
    /// </summary>
    public string OtherVpnText => S(
        "Два VPN одновременно мешают друг другу: сайты могут не открываться, а TER не сможет достучаться до сервера. Выключите другой VPN (например, Happ, v2ray или WireGuard) и нажмите «Проверить снова».",
        "Two VPNs at once get in each other's way: sites may not open and TER may not reach its server. Turn the other VPN off and press \"Check again\".");

    /// <summary>
    /// Two ways out of the warning: check again after the other VPN is off, or connect anyway.
    /// Their tooltips state what each one leads to.
    /// </summary>
    public string OtherVpnRetry => S("Проверить снова", "Check again");

    public string OtherVpnForce => S("Всё равно подключить", "Connect anyway");

    public string TipOtherVpnRetry => S(
        "Проверим, выключен ли другой VPN, и сразу подключимся",
        "We check that the other VPN is off, then connect");

    public string TipOtherVpnForce => S(
        "Подключиться, не выключая другой VPN (может не заработать)",
        "Connect without turning the other VPN off (may not work)");

    /// <summary>
    /// No-server text that points to the internet connection or a subscription refresh.
    /// ErrTitleNoServer is a shorter headline for the same situation.
    /// </summary>
    public string NoServerResponds => S(
        "Серверы не отвечают. Проверьте интернет или обновите подписку.",
        "No server responds. Check your connection or refresh the subscription.");

    /// <summary>
    /// Number and unit separated by a space: 42 gives «42 мс» or «42 ms». The int is formatted with
    /// the current culture, and there is no rounding or range check, so 0 and negative values print
    /// as they are.
    /// </summary>
    public string Ms(int ms) => S($"{ms} мс", $"{ms} ms");

    // --- Main card ---

    public string TapToConnect => S("Нажмите, чтобы подключиться", "Tap to connect");

    /// <summary>
    /// Shown before the Windows admin prompt that protecting all traffic (TUN) needs.
    /// </summary>
    public string TunAskTitle => S("Нужно разрешение Windows", "Windows permission needed");

    /// <summary>
    /// Explains the administrator restart on Windows. The quoted «Да» or “Yes” names the button of
    /// the system prompt, so it must match that prompt in each language. The two variants use
    /// different quote marks.
    /// </summary>
    public string TunAskBody => S(
        "Чтобы защитить весь трафик (игры, мессенджеры, все программы), TER перезапустится с правами администратора. Windows спросит разрешение — нажмите «Да».",
        "To protect all traffic (games, messengers, every program), TER restarts with administrator rights. Windows will ask for permission — press “Yes”.");

    /// <summary>
    /// Two choices on the prompt: go on to the elevated restart, or keep protection for browsers
    /// only, which is the mode that Protected and TunSkipped describe.
    /// </summary>
    public string TunAskContinue => S("Продолжить", "Continue");

    public string TunAskBrowsers => S("Только браузеры", "Browsers only");

    // --- macOS: the administrator permission dialogue ---
    public string TunMacPrompt => S(
        "TER запрашивает разрешение, чтобы защитить весь трафик этого Mac.",
        "TER needs permission to protect all traffic on this Mac.");

    /// <summary>
    /// Waiting text while the permission dialog is open. TunSkipped then explains what is left if
    /// permission is not given, and how to ask again.
    /// </summary>
    public string TunAsking => S("Ждём разрешение…", "Waiting for permission…");

    public string TunSkipped => S(
        "Без разрешения защищены только браузеры. Чтобы защитить всё: отключитесь и подключитесь снова.",
        "Without permission only browsers are protected. To protect everything: disconnect and connect again.");

    /// <summary>
    /// Same text pair as PopBusy and TrayTooltipBusy without its prefix. It is kept as its own
    /// property.
    /// </summary>
    public string Connecting => S("Подключаемся…", "Connecting…");

    public string Connected => S("Подключено", "Connected");
    public string Disconnected => S("Отключено", "Disconnected");
    /// <summary>
    /// Reflexive Russian forms used on the main card; see TrayConnect for the tray wording.
    /// </summary>
    public string Connect => S("Подключиться", "Connect");
    public string Disconnect => S("Отключиться", "Disconnect");

    /// <summary>Status pill shown in «browsers» mode.</summary>
    public string Protected => S("Защищено", "Protected");

    /// <summary>Status pill shown in «all traffic» (TUN) mode.</summary>
    public string AllTrafficTun => S("Весь трафик компьютера", "All computer traffic");

    /// <summary>
    /// The «·» separates the fact from the pointer to settings. The text describes the route named
    /// RouteExceptRuTitle.
    /// </summary>
    public string RuDirectHint => S(
        "Российские сайты — напрямую · изменить в настройках",
        "Russian sites go direct · change in settings");

    // --- Server picking ---

    public string Auto => S("Авто", "Auto");

    /// <summary>Title of the automatic location row in the picker.</summary>
    public string LocationAuto => S("Авто", "Auto");

    /// <summary>
    /// Marks a location picked by hand, as opposed to the single Auto row.
    /// </summary>
    public string ChosenByYou => S("Выбрано вами", "Your choice");

    public string PickerTitle => S("Выберите локацию", "Choose a location");

    /// <summary>
    /// The hint promises that the way to connect inside each country is chosen automatically, the
    /// same promise ProtocolNote makes for the protocol.
    /// </summary>
    public string PickerHint => S(
        "Мы сами выберем лучший способ подключения в каждой стране",
        "We pick the best way to connect in every country");

    /// <summary>The single automatic row: best working server for the whole subscription.</summary>
    public string AutoTitle => S("Авто", "Auto");

    /// <summary>
    /// Caption under the single Auto row. AutoNow adds the server that is currently chosen.
    /// </summary>
    public string AutoCaption => S("Выбор рабочего сервера", "Choose an available server");

    /// <summary>
    /// Both arguments call Ms(ms), each of which checks the language again, before S picks one. The
    /// prefix and the unit therefore always come from the same language: 42 in English gives
    /// «probe: 42 ms».
    /// </summary>
    public string ProbeLatency(int ms) => S("проверка: " + Ms(ms), "probe: " + Ms(ms));

    /// <summary>
    /// The title is inserted unchanged: a title X gives «Сейчас: X» or «Now: X». A null title
    /// yields just the prefix, because string concatenation treats null as empty.
    /// </summary>
    public string AutoNow(string title) => S("Сейчас: " + title, "Now: " + title);

    /// <summary>
    /// States that the automatic choice never takes the Russian location. The text is a promise
    /// about Auto, so any change to that rule must also change this caption.
    /// </summary>
    public string RussiaCaption => S(
        "Только по вашему выбору — «Авто» её не выбирает",
        "Only if you pick it — Auto never uses it");

    /// <summary>
    /// Three location states: check not finished, not responding now, and the longer LocationDown
    /// advice. An unfinished check has its own text, distinct from a failed one.
    /// </summary>
    public string ProbeUnknown => S("Проверка не завершена", "Check not completed");

    public string NotResponding => S("Сейчас не отвечает", "Not responding right now");

    public string LocationDown => S(
        "Эта локация сейчас не отвечает — выберите другую или «Авто»",
        "This location is not responding — pick another one or Auto");

    /// <summary>
    /// Refresh action. ServerListRefreshing is its progress text, and the lines after it cover the
    /// possible outcomes.
    /// </summary>
    public string RefreshServers => S("Обновить серверы", "Refresh servers");

    public string ServerListRefreshing => S("Обновляем список…", "Refreshing server list…");

    /// <summary>
    /// Shown when no refresh time is known yet, in place of ServerListUpdated.
    /// </summary>
    public string ServerListAgeUnknown => S(
        "Время обновления пока неизвестно",
        "Last update time is not known yet");

    /// <summary>
    /// Partial refresh. The text promises that subscriptions whose refresh failed keep their
    /// previous servers instead of losing them.
    /// </summary>
    public string ServerListRefreshFailed => S(
        "Не удалось обновить весь список. Сохранены прежние серверы неудавшихся подписок.",
        "Could not refresh the entire list. Previous servers of failed subscriptions were kept.");

    /// <summary>
    /// For the case where there is no subscription to refresh. It points to advanced settings for
    /// servers added by hand.
    /// </summary>
    public string ServerListNoFeed => S(
        "Нет подписки TER для обновления. Ручные серверы доступны в дополнительных настройках.",
        "No TER subscription to refresh. Manual servers remain in advanced settings.");

    /// <summary>
    /// The Russian form shows day.month and the English form year-month-day, and both use 24-hour
    /// time. The value is printed in its own offset, with no conversion. Inside a custom format,
    /// ":" is the current culture's time separator, while "." and "-" are written literally.
    /// </summary>
    public string ServerListUpdated(DateTimeOffset when) => S(
        $"Последнее обновление: {when:dd.MM HH:mm}",
        $"Last updated: {when:yyyy-MM-dd HH:mm}");

    /// <summary>
    /// Latency check action with Testing as its progress text. TipRetest makes clear that this is
    /// not a speed test.
    /// </summary>
    public string Retest => S("Проверить отклик", "Check latency");

    public string Testing => S("Проверяем…", "Checking…");

    /// <summary>
    /// Generic back word used by the picker and other screens.
    /// </summary>
    public string Back => S("Назад", "Back");

    // --- Navigation ---

    public string NavHome => S("Главная", "Home");

    /// <summary>
    /// Navigation labels. NavSettings and SettingsTitle carry the same text pair.
    /// </summary>
    public string NavServers => S("Серверы", "Servers");

    public string NavStats => S("Статистика", "Statistics");

    public string NavRouting => S("Маршрутизация", "Routing");

    /// <summary>
    /// The stats page texts for offline and connected states. The live hint says that per-app
    /// history is not available.
    /// </summary>
    public string StatsOffline => S(
        "Подключитесь к TER, чтобы увидеть скорость, пинг и график текущего соединения.",
        "Connect to TER to see speed, ping and the current connection chart.");

    public string StatsLiveHint => S(
        "Показатели текущего соединения. История трафика по приложениям пока недоступна.",
        "Current connection measurements. Per-app traffic history is not available yet.");

    public string NavSettings => S("Настройки", "Settings");

    public string NavSupport => S("Поддержка", "Support");

    /// <summary>
    /// Short navigation item. NavAdvancedHint lists what the advanced interface contains.
    /// </summary>
    public string NavAdvanced => S("Для опытных", "Advanced");

    public string NavAdvancedHint => S(
        "Полный интерфейс: протоколы, правила, логи",
        "Full interface: protocols, rules, logs");

    /// <summary>
    /// Fixed English text outside S, so it does not change with the language.
    /// </summary>
    public string PrivateNetwork => "PRIVATE NETWORK";

    public string SettingsTitle => S("Настройки", "Settings");

    public string SettingsStartup => S("Запуск", "Startup");

    /// <summary>
    /// Text for the start-at-login option. AutoRunHint describes the effect in plain words.
    /// </summary>
    public string AutoRunTitle => S("Открывать TER при входе в систему", "Open TER at login");

    public string AutoRunHint => S(
        "Приложение запустится само, когда вы включите компьютер.",
        "The app starts by itself when you turn on the computer.");

    public string AllTrafficTitle => S(
        "Защищать весь трафик компьютера",
        "Protect all computer traffic");

    /// <summary>
    /// Describes an administrator password prompt on a Mac at the first connect after start, and
    /// the off state as browsers only. This matches TunMacPrompt and TunSkipped.
    /// </summary>
    public string AllTrafficHint => S(
        "Через TER идут все программы: браузер, Telegram, игры. При первом подключении после запуска TER Mac спросит пароль администратора. Выключено — через TER идут только браузеры.",
        "Every app goes through TER: browser, Telegram, games. On the first Connect after TER starts, your Mac asks for the administrator password. Off — only browsers go through TER.");

    /// <summary>
    /// Header of the three route choices that follow as title and hint pairs.
    /// </summary>
    public string SettingsRouting => S(
        "Какие сайты идут через TER",
        "Which sites go through TER");

    public string RouteExceptRuTitle => S(
        "Всё, кроме российских сайтов",
        "Everything except Russian sites");

    /// <summary>
    /// The hint explains why the except-Russia choice helps: local banking and shopping sites see a
    /// direct connection.
    /// </summary>
    public string RouteExceptRuHint => S(
        "Банки, Госуслуги и маркетплейсы открываются напрямую и не ругаются на VPN.",
        "Banks, Gosuslugi and marketplaces open directly and don't complain about VPN.");

    public string RouteBlockedTitle => S(
        "Только заблокированные сайты",
        "Only blocked sites");

    /// <summary>
    /// Describes the narrowest route, where only blocked sites go through the tunnel.
    /// </summary>
    public string RouteBlockedHint => S(
        "Через TER идут только недоступные в России сайты. Остальное — как без VPN.",
        "Only sites unavailable in Russia go through TER. Everything else works as without VPN.");

    public string RouteAllTitle => S(
        "Весь интернет",
        "The whole internet");

    /// <summary>
    /// The widest route. The hint warns that some banks may not open.
    /// </summary>
    public string RouteAllHint => S(
        "Абсолютно всё через TER, включая российские сайты. Некоторые банки могут не открыться.",
        "Absolutely everything goes through TER, Russian sites included. Some banks may not open.");

    public string SettingsSecurity => S("Безопасность", "Security");

    public string KillSwitchTitle => S(
        "Блокировать интернет, если VPN оборвался",
        "Block the internet if the VPN drops");

    /// <summary>
    /// Two-sentence hint: the first describes blocking while the option is on, the second what
    /// happens when it is off. The pieces are joined with +, per language, and S chooses between
    /// the joined results.
    /// </summary>
    public string KillSwitchHint => S(
        "Если связь с сервером пропадёт, браузер и программы не выйдут в интернет напрямую, пока TER не переподключится. " +
        "Когда выключено, TER тоже переподключается сам, а если не получится — честно предупредит, что вы без защиты.",
        "If the server connection drops, the browser and apps will not go online directly until TER reconnects. " +
        "When off, TER still reconnects by itself, and if that fails it warns you that you are unprotected.");

    /// <summary>Shown while TER restores the connection.</summary>
    public string Reconnecting => S("Переподключаемся…", "Reconnecting…");

    /// <summary>
    /// Reasons shown while reconnecting: the core stopped, the network changed, the server went
    /// silent, or the tunnel is being restarted. ReasonTunnel promises a different server, while
    /// ReasonTunnelRestart promises only a restart.
    /// </summary>
    public string ReasonCoreDied => S("Соединение оборвалось", "The connection dropped");

    public string ReasonNetwork => S("Сеть изменилась", "The network changed");

    public string ReasonTunnel => S(
        "Сервер не отвечает — ищем другой",
        "The server does not respond — looking for another one");

    public string ReasonTunnelRestart => S(
        "Соединение не отвечает — перезапускаем",
        "The connection does not respond — restarting it");

    /// <summary>Shown after TER gave up reconnecting by itself.</summary>
    public string NoConnectionClick => S(
        "Нет соединения — нажмите, чтобы переподключить",
        "No connection — click to reconnect");

    /// <summary>
    /// The count of three attempts is written into both variants here as text. If the number of
    /// automatic attempts changes, this hint must change with it.
    /// </summary>
    public string NoConnectionClickHint => S(
        "TER три раза пробовал починить связь сам. Нажмите, чтобы переподключить и выбрать другой сервер.",
        "TER tried three times to fix it by itself. Click to reconnect and pick another server.");

    /// <summary>
    /// The country name is inserted as given: «X» gives «Switched to X — the network changed». A
    /// null name concatenates as empty.
    /// </summary>
    public string SwitchedAfterNetwork(string country) => S(
        "Переключились на " + country + " — сеть сменилась",
        "Switched to " + country + " — the network changed");

    /// <summary>
    /// Confirmation that the connection came back after a drop.
    /// </summary>
    public string Restored => S("Соединение восстановлено", "Connection restored");

    public string KillSwitchBlocked => S("Защита прервана", "Protection interrupted");

    /// <summary>
    /// States a retry every two minutes while the internet is blocked, and that the button turns
    /// protection off. The interval exists only in the text.
    /// </summary>
    public string KillSwitchBlockedHint => S(
        "Интернет заблокирован, чтобы ничего не ушло мимо VPN. TER пробует переподключиться каждые 2 минуты. " +
        "Нажмите кнопку, чтобы отключить защиту и вернуть обычный интернет.",
        "The internet is blocked so nothing leaks past the VPN. TER retries every 2 minutes. " +
        "Press the button to turn protection off and get the normal internet back.");

    /// <summary>
    /// Warning for a drop with no block in place. The hint offers a retry or another country.
    /// </summary>
    public string DroppedUnprotected => S(
        "VPN отключился — вы сейчас без защиты",
        "The VPN is off — you are not protected now");

    public string DroppedUnprotectedHint => S(
        "Переподключиться не удалось. Нажмите кнопку, чтобы попробовать снова, или выберите другую страну.",
        "Reconnecting failed. Press the button to try again or pick another country.");

    /// <summary>
    /// Shown when no routing profile is found. The only advice is to restart the app.
    /// </summary>
    public string RoutingMissing => S(
        "Профиль маршрутизации не найден — перезапустите приложение",
        "Routing profile not found — restart the app");

    /// <summary>
    /// Lower-case tag for marking a recommended option.
    /// </summary>
    public string Recommended => S("рекомендуем", "recommended");

    // --- Support tab ---

    public string SupportTitle => S("Поддержка", "Support");

    public string SupportBotTitle => S("Написать в Telegram-бот", "Message our Telegram bot");

    /// <summary>
    /// Bot row of the support tab. The hint lists what the bot handles.
    /// </summary>
    public string SupportBotHint => S(
        "Продление подписки, новые устройства, вопросы — ответим в боте.",
        "Renewal, new devices, questions — we answer in the bot.");

    public string SupportFaqTitle => S("Частые вопросы", "FAQ");

    /// <summary>
    /// FAQ row hint, limited to connection and speed problems.
    /// </summary>
    public string SupportFaqHint => S(
        "Что делать, если не подключается или медленно работает.",
        "What to do if it doesn't connect or is slow.");

    /// <summary>
    /// Points power users to the «Для опытных» or «Advanced» item, which must match NavAdvanced in
    /// each language.
    /// </summary>
    public string SupportAdvancedHint => S(
        "Для опытных: «Для опытных» в меню слева — там серверы по протоколам, правила маршрутизации и журнал.",
        "Power users: «Advanced» in the left menu has per-protocol servers, routing rules and the log.");

    public string KbTitle => S("Как всё устроено", "How it works");

    public string ChatTitle => S("Чат с поддержкой", "Chat with support");

    /// <summary>
    /// Promises a dot next to Support when a reply arrives while the window is closed.
    /// TipSupportUnread is the tooltip for that dot.
    /// </summary>
    public string ChatEmpty => S(
        "Напишите вопрос — ответ придёт сюда же. Можно закрыть окно: TER покажет точку у «Поддержки», когда ответят.",
        "Write your question — the answer arrives right here. You can close the window: TER shows a dot next to «Support» when we reply.");

    public string ChatLoading => S("Загружаем переписку…", "Loading the conversation…");

    public string ChatPlaceholder => S("Сообщение…", "Message…");

    public string Send => S("Отправить", "Send");

    public string ChatSending => S("отправляется…", "sending…");

    /// <summary>
    /// Does not claim the message failed. It says that no confirmation came and asks the user to
    /// check before resending, because a blind retry could post the message twice.
    /// </summary>
    public string ChatSendFailed => S(
        "Ответ сервера не получен. Сообщение могло дойти — проверьте переписку перед повтором.",
        "No server confirmation. Your message may have arrived — check the conversation before retrying.");

    /// <summary>
    /// The limit is inserted as given: 2000 gives «over 2000 characters». No check is made on max
    /// here.
    /// </summary>
    public string ChatTooLong(int max) => S(
        $"Слишком длинное сообщение (больше {max} символов).",
        $"The message is too long (over {max} characters).");

    /// <summary>
    /// Name shown for replies from the support side.
    /// </summary>
    public string ChatOperator => S("Поддержка TER", "TER support");

    public string ChatOrBot => S("Удобнее в Telegram? Напишите в бот", "Prefer Telegram? Message our bot");

    /// <summary>
    /// The number of seconds is inserted as given: 30 gives «Try again in 30 s.».
    /// </summary>
    public string ChatRateLimited(int seconds) => S(
        $"Слишком часто. Попробуйте через {seconds} с.",
        $"Too many messages. Try again in {seconds} s.");

    /// <summary>
    /// For users who are not signed in with Telegram. The chat is not offered to them, and the bot
    /// is named instead.
    /// </summary>
    public string ChatGuest => S(
        "Чат в приложении доступен после входа через Telegram. Пока напишите нам в бот.",
        "The in-app chat needs a Telegram sign-in. Until then, message our bot.");

    public string TipSupportUnread => S(
        "Новый ответ поддержки",
        "New reply from support");

    /// <summary>
    /// Lower-case word for grouping today's messages.
    /// </summary>
    public string Today => S("сегодня", "today");

    // --- Tooltips ---

    public string TipConnect => S("Включить или выключить защиту", "Turn protection on or off");

    /// <summary>
    /// Same texts as TipPopCountry, and TipConnect matches TipPopToggle.
    /// </summary>
    public string TipLocation => S("Выбрать страну подключения", "Choose the country");

    public string TipSubChip => S(
        "Аккаунт: срок подписки, трафик, устройства",
        "Account: subscription term, traffic, devices");

    /// <summary>
    /// Stresses that the check measures response time, not throughput.
    /// </summary>
    public string TipRetest => S(
        "Проверить отклик через каждый сервер; это не замер Мбит/с",
        "Check response through each server; this is not a Mbps test");

    // --- Account ---

    /// <summary>The word on the subscription chip.</summary>
    public string Account => S("Аккаунт", "Account");

    /// <summary>
    /// Lower-case chip states. SubUntil builds the same texts as Until further down.
    /// </summary>
    public string SubActive => S("подписка активна", "subscription active");

    public string SubUntil(string date) => S("до " + date, "until " + date);

    public string SubExpired => S("подписка истекла", "subscription expired");

    /// <summary>
    /// Call to renew. The Russian and English do not mention Telegram despite the property name.
    /// </summary>
    public string RenewInTelegram => S("Продлить подписку", "Renew subscription");

    // --- Account card ---

    /// <summary>True when the app language is English.</summary>
    public bool En => IsEn();

    /// <summary>
    /// Account card headings and actions. Refreshing is the progress text for Refresh.
    /// </summary>
    public string AccountTitle => S("Аккаунт", "Account");

    public string AccountSubscription => S("Подписка", "Subscription");

    public string AccountUsage => S("Использование", "Usage");

    public string AccountDevicesTitle => S("Устройства", "Devices");

    public string Refresh => S("Обновить", "Refresh");

    public string Refreshing => S("Обновляем…", "Refreshing…");

    public string Renew => S("Продлить", "Renew");

    public string TipRefreshAccount => S(
        "Заново запросить данные подписки у сервера",
        "Ask the server for the subscription data again");

    /// <summary>
    /// Says payment happens inside the app, unlike InactiveHint, which points to the Telegram bot.
    /// </summary>
    public string TipRenew => S(
        "Выбрать тариф и оплатить прямо в приложении",
        "Choose a plan and pay right in the app");
    // --- Account section ---

    public string StatusActive => S("Подписка активна", "Subscription active");
    /// <summary>
    /// Four whole-status headings: active, expired, no subscription, and no data. StatusUnknown
    /// covers the case where nothing could be read.
    /// </summary>
    public string StatusExpired => S("Подписка истекла", "Subscription expired");
    public string StatusInactive => S("Нет активной подписки", "No active subscription");
    public string StatusUnknown => S("Нет данных о подписке", "No subscription data");

    /// <summary>«Истекает через 3 дня» — days-granularity line, the hours version is <see cref="ExpiresInLeft"/>.</summary>
    public string ExpiresIn(int days)
    {
        // Zero and negative counts share one text, so an already passed end reads the same as the
        // last day.
        if (days <= 0)
            return S("Истекает меньше чем через сутки", "Expires in less than a day");
        // Passes the three Russian forms of «день», and whichever one RuPlural returns follows the
        // number. This Russian string is built even when English is selected.
        var ru = "Истекает через " + days + " " + GalvimexAccount.RuPlural(days, "день", "дня", "дней");
        // The English plural only drops the s for exactly 1: 1 gives «Expires in 1 day», while 2
        // and 21 both give «… days».
        return S(ru, "Expires in " + days + " day" + (days == 1 ? "" : "s"));
    }

    /// <summary>
    /// Same text pairs as SubUntil. ExpiredOn is its past form, and the date is inserted as already
    /// formatted.
    /// </summary>
    public string Until(string date) => S("до " + date, "until " + date);
    public string ExpiredOn(string date) => S("закончилась " + date, "ended on " + date);
    public string NoEndDate => S("без даты окончания", "no end date");

    /// <summary>
    /// Hint for an inactive subscription, pointing to the bot. UnknownHint quotes «Обновить» or
    /// «Refresh», which must match Refresh.
    /// </summary>
    public string InactiveHint => S(
        "Продлите подписку в Telegram-боте — серверы снова заработают.",
        "Renew in our Telegram bot and the servers will work again.");

    public string UnknownHint => S(
        "Нажмите «Обновить». Если не помогло — проверьте интернет.",
        "Press «Refresh». If that does not help, check your connection.");

    public string TrafficUsed => S("Трафик", "Traffic");

    /// <summary>
    /// Both values arrive preformatted, units included: «3 GB» and «50 GB» give «3 GB of 50 GB».
    /// Nothing is compared.
    /// </summary>
    public string TrafficOf(string used, string total) => S(used + " из " + total, used + " of " + total);

    /// <summary>
    /// Used figure with the unlimited marker after a «·».
    /// </summary>
    public string TrafficUnlimited(string used) => S(used + " · без ограничений", used + " · unlimited");

    /// <summary>
    /// The hint says traffic counts every device of the subscription, not just this one.
    /// </summary>
    public string TrafficHint => S(
        "Скачано и отправлено через TER на всех устройствах этой подписки.",
        "Downloaded and uploaded through TER on all devices of this subscription.");

    public string Plan => S("Тариф", "Plan");

    public string Balance => S("Баланс", "Balance");

    /// <summary>
    /// Balance hint. TopUp and TipTopUp lead to a separate page.
    /// </summary>
    public string BalanceHint => S("Деньги на вашем счёте TER.", "Money on your TER account.");

    public string TopUp => S("Пополнить", "Top up");

    public string TipTopUp => S("Откроется страница пополнения баланса", "Opens the balance top-up page");

    /// <summary>
    /// No check that used is at most allowed: 4 and 3 print as «4 of 3».
    /// </summary>
    public string DevicesOf(int used, int allowed) => S($"{used} из {allowed}", $"{used} of {allowed}");

    /// <summary>
    /// Says devices are added and their rights changed from a managing device. AcctManages is the
    /// tag for such devices.
    /// </summary>
    public string DevicesHint => S(
        "Добавить устройство и изменить его права можно с управляющего устройства владельца.",
        "The owner can add devices and change their permissions from a managing device.");

    public string DeviceInactive => S("не активно", "inactive");

    /// <summary>
    /// The time is inserted as given. Never is a separate phrase for the case where no refresh has
    /// happened yet.
    /// </summary>
    public string UpdatedAt(string when) => S("Обновлено: " + when, "Updated: " + when);

    public string Never => S("ещё не обновлялось", "never");

    /// <summary>
    /// Refresh failure for the account card. ShowingSaved explains the older data shown below it.
    /// </summary>
    public string RefreshFailed => S(
        "Не удалось обновить данные аккаунта",
        "Could not refresh the account data");

    /// <summary>Days left on the subscription.</summary>
    public string SubDaysLeft(int days)
    {
        // Zero and negative days both give the less-than-a-day text.
        if (days <= 0)
            return S("меньше суток", "less than a day");
        // The Russian phrase takes the form that RuPlural returns for the three forms of «день».
        var ru = $"осталось {days} {GalvimexAccount.RuPlural(days, "день", "дня", "дней")}";
        // English: 1 gives «1 day left», and every other positive count gets an s.
        return S(ru, $"{days} day{(days == 1 ? "" : "s")} left");
    }

    /// <summary>The amount of time left with its unit.</summary>
    public string LeftUnit(GalvimexLeft l) => GalvimexAccount.LeftUnit(l, IsEn());

    /// <summary>"осталось 14 дней" — the subscription row.</summary>
    public string SubLeft(GalvimexLeft l) => GalvimexAccount.LeftPhrase(l, IsEn());

    /// <summary>"Истекает через 3 часа".</summary>
    public string ExpiresInLeft(GalvimexLeft l) => l.LessThanHour
        ? S("Истекает меньше чем через час", "Expires in less than an hour")
        : S("Истекает через " + LeftUnit(l), "Expires in " + LeftUnit(l));

    /// <summary>The warned-chip's banner line, same unit rule.</summary>
    public string BannerExpiringLeft(GalvimexLeft l) => l.LessThanHour
        ? S("Подписка заканчивается меньше чем через час", "Your subscription ends in less than an hour")
        : S("Подписка заканчивается через " + LeftUnit(l), "Your subscription ends in " + LeftUnit(l));

    /// <summary>
    /// Lower-case chip words for no subscription, unknown state, and signed out.
    /// </summary>
    public string SubInactive => S("нет подписки", "no subscription");

    public string SubUnknown => S("подписка", "subscription");

    public string SubSignedOut => S("вход не выполнен", "not signed in");

    /// <summary>Banner line while the subscription is running out.</summary>
    public string BannerExpiring(int days)
    {
        // Unlike ExpiresIn, zero and negative days here say the subscription ends today, not
        // within a day.
        if (days <= 0)
            return S("Подписка заканчивается сегодня", "Your subscription ends today");
        // The Russian form uses the same RuPlural call with the three forms of «день».
        var ru = $"Подписка заканчивается через {days} {GalvimexAccount.RuPlural(days, "день", "дня", "дней")}";
        // English plural rule as in ExpiresIn: 1 gives «ends in 1 day», 3 gives «ends in 3 days».
        return S(ru, $"Your subscription ends in {days} day{(days == 1 ? "" : "s")}");
    }

    /// <summary>
    /// Banner for an ended subscription. BannerHint, which follows, invites the user to pay in the
    /// app.
    /// </summary>
    public string BannerExpired => S(
        "Подписка закончилась — VPN не работает",
        "Your subscription has ended — the VPN does not work");

    public string BannerHint => S(
        "Выберите тариф и оплатите прямо здесь — это пара минут.",
        "Choose a plan and pay right here, it takes a couple of minutes.");

    /// <summary>
    /// Full text that also serves as LoginOffline. NoConnectionShort below is its shorter form.
    /// </summary>
    public string NoConnection => S(
        "Нет связи с сервером TER. Проверьте интернет или выключите другие VPN-приложения.",
        "No connection to the TER server. Check your internet or turn off other VPN apps.");

    /// <summary>Same, short — for banners and notices.</summary>
    public string NoConnectionShort => S(
        "Нет связи с сервером TER",
        "No connection to the TER server");

    /// <summary>
    /// Generic retry word. UpdateRetry has the same texts.
    /// </summary>
    public string Retry => S("Повторить", "Try again");

    /// <summary>
    /// Shown next to saved account data when fresh data could not be loaded.
    /// </summary>
    public string ShowingSaved => S(
        "Ниже — последние сохранённые данные.",
        "Below is the last saved data.");

    // --- Telegram account chip (which account the shell is signed into) ---

    public string TelegramTitle => S("Telegram", "Telegram");

    /// <summary>
    /// Signed-in account row. SignedOutTitle and SignedOutHint replace it when nobody is signed in.
    /// </summary>
    public string TelegramHint => S(
        "Аккаунт, через который вы вошли",
        "The account you signed in with");

    public string SignedOutTitle => S("Вы не вошли", "You are not signed in");

    public string SignedOutHint => S(
        "Войдите через Telegram — здесь появятся подписка, баланс и устройства.",
        "Sign in with Telegram to see your subscription, balance and devices here.");

    public string SignIn => S("Войти", "Sign in");

    public string Logout => S("Выйти", "Log out");

    /// <summary>
    /// Says the subscription and servers are removed from this computer on logout. LogoutDeviceNote
    /// adds that the device stays listed in the bot.
    /// </summary>
    public string LogoutRowHint => S(
        "Подписка и серверы будут удалены с этого компьютера.",
        "The subscription and servers are removed from this computer.");

    /// <summary>
    /// Confirm title, body and note for logging out, followed by the progress, done and failure
    /// texts.
    /// </summary>
    public string LogoutTitle => S(
        "Выйти из аккаунта на этом компьютере?",
        "Log out on this computer?");

    public string LogoutBody => S(
        "Чтобы войти снова, понадобится Telegram.",
        "You will need Telegram to sign in again.");

    public string LogoutDeviceNote => S(
        "Этот компьютер останется в списке ваших устройств в боте, пока вы не удалите его там.",
        "This computer stays in your device list in the bot until you remove it there.");

    public string LoggingOut => S("Выходим…", "Logging out…");

    public string LoggedOut => S("Вы вышли из аккаунта.", "You are logged out.");

    public string LogoutFailed => S("Не получилось выйти. Попробуйте ещё раз.", "Could not log out. Please try again.");

    /// <summary>
    /// Duplicates of NavAdvanced and NavHome, kept as separate properties.
    /// </summary>
    public string Advanced => S("Для опытных", "Advanced");

    public string Home => S("Главная", "Home");

    // --- Connection check + problem report (Support tab) ---

    public string ProtoTcpFull => S("Обычный (TCP)", "Standard (TCP)");

    /// <summary>
    /// Same texts as ProtocolUdpTitle, just as ProtoTcpFull matches ProtocolTcpTitle.
    /// </summary>
    public string ProtoUdpFull => S("Быстрый (UDP)", "Fast (UDP)");

    /// <summary>Button that opens the problem report.</summary>
    public string ReportOpen => S("Сообщить о проблеме", "Report a problem");

    // --- Problem report ---

    public string ReportTitle => S("Сообщить о проблеме", "Report a problem");

    /// <summary>
    /// Heading over the problem category chips defined further down.
    /// </summary>
    public string ReportWhatTitle => S("Что не так?", "What is wrong?");

    public string ReportTextPlaceholder => S("Расскажите подробнее (необязательно)", "Tell us more (optional)");

    public string ReportAttachTitle => S("Приложить диагностику", "Attach diagnostics");

    /// <summary>
    /// The text promises two things: no links, addresses or keys in the diagnostics, and nothing
    /// sent before Send is pressed. Whatever builds the report must keep both promises true. The
    /// quoted «Отправить» or “Send” must match ReportSend.
    /// </summary>
    public string ReportAttachHint => S(
        "Версия, система, режим, сервер и последние ошибки — без ссылок, адресов и ключей. Ничего не уходит, пока вы не нажмёте «Отправить».",
        "Version, system, mode, server and recent errors — no links, addresses or keys. Nothing is sent until you press “Send”.");

    public string ReportPreviewTitle => S("Что именно будет отправлено", "Exactly what will be sent");

    /// <summary>
    /// Says the preview is the complete message, so the preview and the sent text must be the same.
    /// </summary>
    public string ReportPreviewHint => S(
        "Это полный текст сообщения — ровно то, что получит поддержка.",
        "This is the full message — exactly what support receives.");

    public string ReportSend => S("Отправить", "Send");

    public string ReportSendingText => S("Отправляем…", "Sending…");

    public string ReportSentTitle => S("Отправлено", "Sent");

    /// <summary>
    /// Says the reply arrives in the support chat and in Telegram. ReportOpenChat leads to the
    /// chat.
    /// </summary>
    public string ReportSentBody => S(
        "Ответ придёт сюда, в чат поддержки, и в Telegram.",
        "The reply will arrive here, in the support chat, and in Telegram.");

    public string ReportOpenChat => S("Открыть чат", "Open chat");

    public string ReportOfflineTitle => S("Не удалось отправить", "Could not send");

    /// <summary>
    /// Offline text promising that a draft is kept on this computer.
    /// </summary>
    public string ReportOfflineText => S(
        "Нет связи с сервером TER. Черновик сохранён на этом компьютере — отправьте, когда связь появится.",
        "No connection to the TER server. Your draft is saved on this computer — send it when you are back online.");

    public string ReportBotTitle => S(
        "Чат поддержки сейчас недоступен",
        "Support chat is not available");

    /// <summary>
    /// Fallback when the support chat is not available: the user copies the text with ReportCopy
    /// and sends it to the bot.
    /// </summary>
    public string ReportBotBody => S(
        "Скопируйте текст ниже и отправьте его нашему боту в Telegram.",
        "Copy the text below and send it to our Telegram bot.");

    public string ReportCopy => S("Скопировать текст", "Copy text");

    /// <summary>
    /// Two states for connection-check results in the report: none yet, or included. ReportCheckRun
    /// starts a check from here.
    /// </summary>
    public string ReportCheckNone => S(
        "Проверка подключения ещё не запускалась — в сообщении этого раздела не будет.",
        "The connection check has not been run — this part will be missing.");

    public string ReportCheckHave => S(
        "Результаты проверки подключения включены.",
        "Connection check results are included.");

    public string ReportCheckRun => S("Запустить проверку", "Run the check");

    public string ReportCheckRunningText => S("Проверяем…", "Checking…");

    /// <summary>
    /// Too-long report text. The limit is not stated, unlike ChatTooLong, which takes the number.
    /// </summary>
    public string ReportTooLong => S(
        "Сообщение слишком длинное — сократите описание.",
        "The message is too long — shorten the description.");

    // Quick chips over the problem text.
    public string ChipConnect => S("Не подключается", "Won't connect");

    /// <summary>
    /// Category chips over the problem text. ChipNone is the no-category choice.
    /// </summary>
    public string ChipSlow => S("Медленно", "Slow");

    public string ChipSites => S("Не открываются сайты", "Sites won't open");

    public string ChipDrops => S("Отключается", "Keeps disconnecting");

    public string ChipOther => S("Другое", "Other");

    public string ChipNone => S("Без категории", "No category");

    // --- Support tab of the shell ---

    public string SupportReportTitle => S("Сообщить о проблеме", "Report a problem");

    /// <summary>
    /// Support tab rows. Both rows, report and connection check, come with their own hints.
    /// </summary>
    public string SupportReportHint => S(
        "Опишите, что не так: сообщение уйдёт в поддержку вместе с диагностикой, которую вы увидите заранее.",
        "Describe what is wrong: it goes to support with diagnostics you see beforehand.");

    public string SupportCheckTitle => S("Проверка подключения", "Connection check");

    public string SupportCheckHint => S(
        "Какие серверы и протоколы работают у вас прямо сейчас.",
        "Which servers and protocols work for you right now.");

    public string TrayReport => S("Сообщить о проблеме…", "Report a problem…");

    public string CheckTitle => S("Проверка подключения", "Connection check");

    /// <summary>
    /// The subtitle promises that check results stay on this computer. Only the problem report may
    /// include them, and only with the user's consent.
    /// </summary>
    public string CheckSubtitle => S(
        "Проверяем каждый сервер и протокол прямо с вашего компьютера. Результат остаётся здесь — никуда не отправляется.",
        "We test every server and protocol from your computer. The result stays here — nothing is sent.");

    public string CheckRun => S("Проверить заново", "Check again");

    public string CheckRunningText => S("Проверяем серверы…", "Checking servers…");

    public string CheckNoServersText => S(
        "Серверов пока нет — сначала войдите в аккаунт.",
        "No servers yet — sign in first.");

    /// <summary>
    /// Legend comparing the two protocols. Its words Обычный and Быстрый match the protocol titles.
    /// </summary>
    public string CheckLegend => S(
        "Обычный (TCP) работает почти везде. Быстрый (UDP) быстрее, но его чаще режут провайдеры и точки доступа.",
        "Standard (TCP) works almost everywhere. Fast (UDP) is faster but is more often blocked by ISPs and hotspots.");

    public string CheckOkLine => S("Работает", "Works");

    /// <summary>
    /// The milliseconds are inserted as given: 350 gives «Answers slowly (350 ms): …». No threshold
    /// is applied here.
    /// </summary>
    public string CheckSlowLine(int ms) => S(
        $"Отвечает медленно ({ms} мс): страницы и видео могут тормозить. Попробуйте страну поближе или другой протокол.",
        $"Answers slowly ({ms} ms): pages and video may lag. Try a closer country or another protocol.");

    /// <summary>
    /// Protocol-specific lines: UDP blocked while TCP works, and the reverse. Both name the working
    /// alternative.
    /// </summary>
    public string CheckUdpBlockedLine => S(
        "UDP не проходит — скорее всего, его режет ваша сеть. Этот же сервер доступен по TCP.",
        "UDP does not get through — your network most likely blocks it. This server works over TCP.");

    public string CheckTcpBlockedLine => S(
        "TCP не проходит, а по UDP этот сервер отвечает.",
        "TCP does not get through, but this server answers over UDP.");

    /// <summary>
    /// A server that answers on neither protocol.
    /// </summary>
    public string CheckDownLine => S(
        "Сервер не отвечает: он временно недоступен или ваша сеть его блокирует.",
        "The server does not answer: it is down or your network blocks it.");

    /// <summary>
    /// Summary lines for the whole check: all down, only Russia, UDP cut, TCP cut, some down, all
    /// slow, all good.
    /// </summary>
    public string CheckAllDown => S(
        "Ни один сервер не отвечает. Откройте любой сайт без TER: если он не открывается — дело в интернете. Если открывается — выключите другие VPN и прокси и проверьте заново. Не помогло — сообщите нам.",
        "No server answers. Open any site without TER: if it does not load, it is your internet. If it loads, turn off other VPNs and proxies and check again. Still nothing — tell us.");

    public string CheckOnlyRussia => S(
        "Отвечает только российский сервер. Похоже на «белые списки» у вашего оператора: зарубежные адреса закрыты. Сообщите нам — подскажем, что делать.",
        "Only the Russian server answers. This looks like an operator whitelist that blocks foreign addresses. Tell us and we will help.");

    public string CheckUdpCut => S(
        "UDP режется вашей сетью — выберите обычный TCP-сервер.",
        "Your network blocks UDP — choose the standard TCP server.");

    public string CheckTcpCut => S(
        "TCP-серверы не отвечают, а UDP работает — выберите «Быстрый UDP».",
        "TCP servers do not answer but UDP works — choose “Fast UDP”.");

    /// <summary>
    /// Counts are inserted as given: 2 and 9 give «2 of 9 servers do not answer». There is no check
    /// that bad is at most total.
    /// </summary>
    public string CheckSomeDown(int bad, int total) => S(
        $"{bad} из {total} серверов не отвечают — это нормально, TER выберет рабочий. Если нужная страна не отвечает, выберите другую.",
        $"{bad} of {total} servers do not answer — that is fine, TER picks a working one. If your country is down, choose another.");

    public string CheckAllSlow => S(
        "Все серверы отвечают медленно — скорее всего, дело в вашем интернете (Wi-Fi или оператор).",
        "All servers answer slowly — most likely it is your internet (Wi-Fi or carrier).");

    public string CheckAllGood => S(
        "Всё хорошо: все серверы отвечают.",
        "All good: every server answers.");

    /// <summary>
    /// Buttons that follow the summaries. CheckProtocolSet says a chosen protocol applies on the
    /// next connect, not at once.
    /// </summary>
    public string CheckBtnUseTcp => S("Выбрать обычный TCP", "Use standard TCP");

    public string CheckBtnUseUdp => S("Выбрать быстрый UDP", "Use fast UDP");

    public string CheckBtnOtherServer => S("Попробовать другой сервер", "Try another server");

    public string CheckProtocolSet => S(
        "Протокол выбран. Он применится при следующем подключении.",
        "Protocol chosen. It applies on the next connect.");

    /// <summary>
    /// Hours and minutes in 24-hour form from the DateTime as passed. No time zone conversion is
    /// done here.
    /// </summary>
    public string CheckStampText(DateTime at) => S(
        $"Проверено в {at:HH:mm}",
        $"Checked at {at:HH:mm}");

    public string CheckReport => S("Сообщить о проблеме", "Report a problem");

    /// <summary>Title when an app update is available.</summary>
    public string UpdateTitle(string v) => S("Доступно обновление " + v, "Update " + v + " is available");

    /// <summary>
    /// Same texts as UpdateTitle. The version string is inserted as given, with no formatting.
    /// </summary>
    public string UpdateBanner(string v) => S("Доступно обновление " + v, "Update " + v + " is available");

    /// <summary>
    /// Banner hint and the buttons of the update notice.
    /// </summary>
    public string UpdateBannerHint => S("Что нового — по кнопке.", "See what is new.");

    public string UpdateWhatsNew => S("Что нового", "What is new");

    public string UpdateNow => S("Обновить", "Update");

    public string UpdateLater => S("Позже", "Later");

    public string UpdateDetails => S("Показать файл", "Show file");

    /// <summary>
    /// Result of a manual check: a version found, or already up to date.
    /// </summary>
    public string UpdateFound(string v) => S("Доступна версия " + v + ".", "Version " + v + " is available.");

    public string UpdateUpToDate => S("У вас последняя версия.", "You have the latest version.");

    public string UpdateChecking => S("Проверяем…", "Checking…");

    /// <summary>
    /// Reasons no update is offered: no signing key, a failed signature check, no connection, or a
    /// server error.
    /// </summary>
    public string UpdateNoKey => S(
        "Обновления в этой сборке отключены (нет ключа подписи).",
        "Updates are off in this build (no signing key).");

    public string UpdateInvalid => S(
        "Файл обновлений не прошёл проверку подписи — обновление не предлагается.",
        "The update file failed signature verification — no update is offered.");

    public string UpdateOffline => S("Нет связи с сервером обновлений.", "No connection to the update server.");

    public string UpdateServerError => S("Сервер обновлений сейчас не отвечает.", "The update server is not answering.");

    public string UpdateDownloading => S("Скачиваем обновление…", "Downloading the update…");

    /// <summary>
    /// The pattern total is { } t takes the non-null total into t: 12 and 40 give «Downloading: 12
    /// of 40 MB», while 12 and null give «Downloading: 12 MB». There is no check that mb is at most
    /// total.
    /// </summary>
    public string UpdateDownloadingMb(long mb, long? total) => total is { } t
        ? S($"Скачиваем: {mb} из {t} МБ", $"Downloading: {mb} of {t} MB")
        : S($"Скачиваем: {mb} МБ", $"Downloading: {mb} MB");

    /// <summary>
    /// Says a file that fails the checksum is deleted and not installed.
    /// </summary>
    public string UpdateHashBad => S(
        "Скачанный файл не совпал с подписанной контрольной суммой — он удалён и не будет установлен.",
        "The downloaded file does not match the signed checksum — it was deleted and will not be installed.");

    /// <summary>
    /// Download failure, distinct from UpdateHashBad. Here nothing was verified or kept.
    /// </summary>
    public string UpdateDownloadFailed => S(
        "Не удалось скачать обновление. Проверьте интернет и попробуйте ещё раз.",
        "Could not download the update. Check your internet and try again.");

    /// <summary>
    /// Text for the point after verification, when install and restart begin. UpdateStageFailed
    /// says the old version is untouched if preparing the install fails.
    /// </summary>
    public string UpdateInstalling => S("Проверено. Устанавливаем и перезапускаем TER…",
        "Verified. Installing and restarting TER…");

    public string UpdateStageFailed => S(
        "Не удалось подготовить установку. Старая версия осталась как была.",
        "Could not prepare the install. The old version is untouched.");

    /// <summary>
    /// Manual install on a Mac: drag the app into Applications, replacing the old copy, then start
    /// it again.
    /// </summary>
    public string UpdateManualMac => S(
        "Скачано и проверено. Открылось окно с TER — перетащите его в «Программы» с заменой, затем запустите заново.",
        "Downloaded and verified. A window with TER opened — drag it into Applications, replacing the old one, then start it again.");

    public string UpdateManualWin(string path) => S(
        "Скачано и проверено. Закройте TER и запустите скачанный файл.",
        "Downloaded and verified. Close TER and run the downloaded file.");

    /// <summary>
    /// Windows case where the app cannot write to its own folder. The user unpacks the archive by
    /// hand.
    /// </summary>
    public string UpdateManualWinNoWrite => S(
        "Скачано и проверено, но в эту папку TER не может записать сам. Закройте TER, распакуйте скачанный архив поверх старой папки (или в любое другое место) и запустите заново.",
        "Downloaded and verified, but TER cannot write to its own folder. Close TER, unpack the downloaded archive over the old folder (or anywhere else) and start it again.");

    public string UpdateRetry => S("Повторить", "Try again");

    public string UpdatesSection => S("Обновления", "Updates");

    public string AutoUpdateTitle => S("Проверять обновления автоматически", "Check for updates automatically");

    /// <summary>
    /// States a six-hour interval and a single small version file, and that nothing else is sent.
    /// These facts live only in the text and must match the real check.
    /// </summary>
    public string AutoUpdateHint => S(
        "Раз в 6 часов TER скачивает с vpn-service.example один маленький файл с номером последней версии. Больше ничего не отправляется.",
        "Every 6 hours TER fetches one small file with the latest version number from vpn-service.example. Nothing else is sent.");

    public string UpdateCheckNow => S("Проверить сейчас", "Check now");
    public string AboutSection => S("О программе", "About");

    /// <summary>
    /// About rows: source code and licenses.
    /// </summary>
    public string SourceCodeTitle => S("Исходный код", "Source code");

    public string SourceCodeHint => S(
        "TER — открытое ПО под лицензией GPL-3.0, основано на ralraRia. Исходники доступны всем.",
        "TER is open-source software (GPL-3.0), based on ralraRia. The source is available to everyone.");

    public string LicensesTitle => S("Лицензии открытого ПО", "Open-source licenses");

    public string LicensesHint => S(
        "Тексты лицензий TER и встроенных компонентов",
        "License texts of TER and its bundled components");

    // --- Devices section of the account card ---

    public string AcctDevicesTitle => S("Устройства", "Devices");

    /// <summary>
    /// Hint that gives example device names and warns to grant management only to the user's own
    /// devices.
    /// </summary>
    public string AcctDevicesHint => S(
        "Назовите устройства понятно: например, «Домашний Mac» или «Мой телефон». Права управления дают доступ к устройствам, истории оплат и настройкам аккаунта — выдавайте их только своим устройствам.",
        "Use clear names such as ‘Home Mac’ or ‘My phone’. Management gives access to devices, payment history and account settings — allow it only on devices you own.");

    /// <summary>
    /// Tags on a device row: this device, can manage, paid slot, paused.
    /// </summary>
    public string AcctThisDevice => S("это устройство", "this device");

    public string AcctManages => S("управляющее", "can manage");

    public string AcctPaidSlot => S("платное место", "paid slot");

    public string AcctPaused => S("приостановлено", "paused");

    public string AcctDevicesLoading => S("Загружаем устройства…", "Loading devices…");

    /// <summary>
    /// Empty device list. AcctDevicesLoading is the text while the list is loading.
    /// </summary>
    public string AcctDevicesEmpty => S("Устройств пока нет.", "No devices yet.");

    /// <summary>Overflow menu of a device row — aria-label and tooltip of the ⋯ button.</summary>
    public string AcctRowMenu => S("Действия", "Actions");

    public string AcctRename => S("Переименовать", "Rename");

    /// <summary>
    /// Pair of grant and revoke actions for management rights.
    /// </summary>
    public string AcctGiveManage => S("Разрешить управление", "Allow account management");

    public string AcctTakeManage => S("Отозвать управление", "Revoke account management");

    /// <summary>
    /// Russian uses «Отключить», but English uses «Remove», matching AcctRemoveTitle and
    /// AcctRemoveButton.
    /// </summary>
    public string AcctDisable => S("Отключить", "Remove");

    public string AcctAddDevice => S("Добавить устройство", "Add a device");

    /// <summary>
    /// Tooltip saying the add action produces a link and a QR code.
    /// </summary>
    public string AcctAddDeviceTip => S(
        "Ссылка и QR-код для входа с другого устройства",
        "A link and QR code to sign in from another device");

    /// <summary>
    /// Rename dialog title, field placeholder and save button.
    /// </summary>
    public string AcctRenameTitle => S("Переименовать устройство", "Rename device");

    public string AcctRenamePlaceholder => S("Название устройства", "Device name");

    public string AcctSave => S("Сохранить", "Save");

    /// <summary>Title of the remove-device confirm dialog.</summary>
    public string AcctRemoveTitle(string name) => S(
        "Отключить «" + name + "»?",
        "Remove “" + name + "”?");

    /// <summary>
    /// Says removal takes effect at once and frees the slot. AcctRemoveThisNote adds that removing
    /// the current device signs the app out.
    /// </summary>
    public string AcctRemoveBody => S(
        "Устройство сразу перестанет подключаться. Место освободится.",
        "The device stops connecting immediately. Its slot is freed.");

    public string AcctRemoveThisNote => S(
        "Это устройство, с которого вы сейчас работаете: после отключения TER выйдет из аккаунта.",
        "This is the device you are using right now: after removing it, TER signs out.");

    public string AcctRemoveButton => S("Отключить", "Remove");

    /// <summary>
    /// Short wait text for device actions in progress.
    /// </summary>
    public string AcctBusy => S("Секунду…", "One moment…");

    // --- Adding a device (paid slots) ---

    /// <summary>Title of the confirm before a paid invitation is created.</summary>
    public string AcctInvitePayTitle => S("Новое устройство", "New device");

    /// <summary>
    /// The price is an int, followed by «₽» in Russian and «RUB» in English. The balance string is
    /// inserted unchanged, so its own format comes from the caller: 150 gives «150 RUB a month».
    /// The text also promises no charge if the link is never used.
    /// </summary>
    public string AcctInvitePayBody(int price, string balance) => S(
        $"Это место сверх бесплатных: {price} ₽ в месяц с баланса. Спишем, когда устройство подключится по ссылке; если ссылкой не воспользуются — ничего. Сейчас на балансе {balance}.",
        $"This is beyond the free devices: {price} RUB a month from your balance, charged when the device connects via the link; an unused link costs nothing. Your balance is {balance}.");

    public string AcctInviteConfirm => S("Продолжить", "Continue");

    /// <summary>
    /// Not-enough-balance texts. AcctNoFundsBody takes the price and balance, and
    /// AcctNoFundsBodyPlain is the form without figures.
    /// </summary>
    public string AcctNoFundsTitle => S("Не хватает баланса", "Not enough balance");

    public string AcctNoFundsBody(int price, string balance) => S(
        $"Место сверх бесплатных стоит {price} ₽ в месяц, а на балансе {balance}. Пополните баланс и попробуйте снова.",
        $"A new device costs {price} RUB a month, your balance is {balance}. Top up and try again.");

    public string AcctNoFundsBodyPlain => S(
        "Не хватает баланса на доплату за устройство. Пополните баланс и попробуйте снова.",
        "Not enough balance for the extra device. Top up and try again.");

    public string AcctTopUp => S("Пополнить баланс", "Top up balance");

    public string AcctInviteTitle => S("Добавить устройство", "Add a device");

    /// <summary>
    /// Scan or open instructions under the invite QR code.
    /// </summary>
    public string AcctInviteScan => S(
        "Отсканируйте код камерой телефона или откройте ссылку на другом устройстве.",
        "Scan the code with your phone camera, or open the link on the other device.");

    public string AcctInviteCopy => S("Скопировать", "Copy");

    public string AcctInviteCopied => S("Скопировано", "Copied");

    /// <summary>
    /// States a ten-minute, single-use link. The limits live only in this text.
    /// </summary>
    public string AcctInviteOnce => S(
        "Ссылка работает 10 минут и один раз.",
        "The link works for 10 minutes and only once.");

    /// <summary>
    /// Shown when too many invitations are open at once. AcctInviteFailed covers other failures.
    /// </summary>
    public string AcctInviteTooMany => S(
        "Слишком много открытых приглашений. Подождите несколько минут.",
        "Too many open invitations. Wait a few minutes.");

    public string AcctInviteFailed => S(
        "Не удалось создать ссылку. Попробуйте ещё раз.",
        "Could not create the link. Please try again.");

    // --- Friends sharing ---

    public string AcctFriendsTitle => S("Друзья", "Friends");

    /// <summary>
    /// Describes the friend bonus as subscription days or a percentage of each payment. The reward
    /// choice further down switches between the two.
    /// </summary>
    public string AcctFriendsHint => S(
        "Поделитесь ссылкой — каждый раз, когда друг оплачивает подписку или пополняет баланс, вы получаете бонус: дни подписки или процент на баланс.",
        "Share your link — every time a friend pays for a subscription or tops up, you get a bonus: subscription days or a percentage to your balance.");

    public string AcctFriendsLink => S("Ваша ссылка", "Your link");

    /// <summary>
    /// Shown instead of the link before a Telegram sign-in.
    /// </summary>
    public string AcctFriendsNoLink => S(
        "Ссылка появится после входа через Telegram.",
        "The link appears after you sign in with Telegram.");

    /// <summary>
    /// Lower-case captions for the friends counters.
    /// </summary>
    public string AcctFriendsInvited => S("приглашено", "invited");

    public string AcctFriendsEarnedRub => S("заработано", "earned");

    public string AcctFriendsEarnedDays => S("бонусных дней", "bonus days");

    /// <summary>
    /// Reward choice and the texts for saving it.
    /// </summary>
    public string AcctRewardTitle => S("Что вы получаете", "Your reward");

    public string AcctRewardMoney => S("Деньги на баланс", "Money to balance");

    public string AcctRewardDays => S("Бонусные дни", "Bonus days");

    public string AcctRewardSaved => S("Награда за друзей изменена", "Friends reward changed");

    public string AcctRewardFailed => S(
        "Не удалось сохранить. Попробуйте ещё раз.",
        "Could not save. Please try again.");

    // --- Payment history of the activated account ---

    public string AcctPaymentsTitle => S("Оплаты", "Payments");

    /// <summary>
    /// Payment history: empty text and the show-all and show-less toggle.
    /// </summary>
    public string AcctPaymentsEmpty => S("Оплат пока не было.", "No payments yet.");

    public string AcctShowAll => S("Показать все", "Show all");

    public string AcctShowLess => S("Свернуть", "Show less");

    // Subscription-link rotation.
    public string AcctRotateRow => S("Сменить ссылку", "Change link");

    /// <summary>
    /// Link rotation row. The confirm body says the old link stops working in other apps, while
    /// devices signed in to the app keep working.
    /// </summary>
    public string AcctRotateRowHint => S(
        "Если ссылкой подписки поделились лишние люди.",
        "If your subscription link got to the wrong people.");

    public string AcctRotateTitle => S("Сменить ссылку подписки?", "Change the subscription link?");

    public string AcctRotateBody => S(
        "Старая ссылка перестанет работать в других приложениях (Happ и подобных) — туда нужно будет добавить новую. Устройства, в которые вы вошли через TER, продолжат работать.",
        "The old link stops working in other apps (Happ and similar) — you will need to add the new one there. Devices signed in to TER keep working.");

    public string AcctRotateButton => S("Сменить ссылку", "Change link");

    /// <summary>
    /// Done texts after rotation, with a copy action for the new link.
    /// </summary>
    public string AcctRotateDoneTitle => S("Ссылка заменена", "Link changed");

    public string AcctRotateDoneBody => S(
        "Новую ссылку можно скопировать и добавить в другие приложения.",
        "You can copy the new link and add it to your other apps.");

    public string AcctRotateCopy => S("Скопировать новую ссылку", "Copy the new link");

    public string AcctRotateFailed => S(
        "Не удалось сменить ссылку. Попробуйте ещё раз.",
        "Could not change the link. Please try again.");

    // --- Guest state of the Account tab ---

    public string AcctGuestSection => S("Управление подпиской", "Subscription management");

    /// <summary>
    /// Guest state: the subscription belongs to someone else. The body offers a Telegram sign-in or
    /// a grant from a managing device.
    /// </summary>
    public string AcctGuestTitle => S(
        "Подпиской управляет её владелец",
        "The subscription is managed by its owner");

    public string AcctGuestBody => S(
        "На этом устройстве можно пользоваться VPN. Для управления своим аккаунтом подтвердите вход через Telegram или выдайте этому устройству права с другого своего управляющего устройства.",
        "You can use the VPN on this device. To manage your account, confirm sign-in through Telegram or grant this device management rights from another device you own.");

    public string AcctGuestButton => S("Подтвердить свой аккаунт", "Verify my account");

    // --- Account card errors ---

    public string AcctLoadFailed => S(
        "Не удалось загрузить данные. Попробуйте обновить страницу.",
        "Could not load the data. Try refreshing.");

    /// <summary>
    /// Generic failure for account actions. AcctLoadFailed covers loading.
    /// </summary>
    public string AcctActionFailed => S(
        "Не получилось. Попробуйте ещё раз.",
        "That did not work. Please try again.");

    // --- Trial access (взять пробный доступ из приложения) ---

    public string TrialButton => S("Попробовать бесплатно — 2 дня", "Try free for 2 days");

    /// <summary>
    /// Progress text after the trial button. The button promises two days.
    /// </summary>
    public string TrialStarting => S("Готовим пробный доступ…", "Preparing your trial…");

    // Consent line, split around its two links.
    public string TrialConsentPre => S("Принимаю ", "I accept the ");
    public string TrialTerms => S("условия использования", "Terms of Service");
    public string TrialConsentMid => S(" и даю ", " and give my ");
    public string TrialConsentLink => S("согласие на обработку данных", "consent to data processing");
    public string TrialConsentPost => S(" (подробнее — в ", " (details in the ");
    public string TrialPrivacy => S("политике конфиденциальности", "Privacy Policy");
    public string TrialConsentEnd => S(")", ")");

    /// <summary>
    /// Shown when the trial is requested without the consent box ticked.
    /// </summary>
    public string TrialNeedConsent => S(
        "Чтобы взять пробный доступ, поставьте галочку согласия.",
        "To start the trial, tick the consent box.");

    public string TrialOpenBot => S("Открыть бота", "Open the bot");

    /// <summary>
    /// Trial errors: offline, general failure, and not available in the app. Each points to
    /// retrying or to the bot.
    /// </summary>
    public string TrialOffline => S(
        "Нет связи с сервером. Проверьте интернет и нажмите кнопку ещё раз.",
        "No connection to the server. Check your internet and press the button again.");

    public string TrialFailed => S(
        "Не получилось получить пробный доступ. Попробуйте позже или напишите в нашего бота.",
        "Could not get the trial. Try later or message our bot.");

    public string TrialNotConfigured => S(
        "Пробный доступ из приложения сейчас недоступен. Его можно взять в нашем Telegram-боте.",
        "The in-app trial is not available right now. You can get it in our Telegram bot.");

    // Typed refusals.
    public string TrialRefusedInstall => S(
        "Пробный период на этом устройстве уже брали — возьмите его в нашем Telegram-боте.",
        "The trial has already been used on this device — get it in our Telegram bot.");

    /// <summary>
    /// Typed refusals for the daily limit and the per-address limit. TrialRefusedInstall covers a
    /// device that already had a trial.
    /// </summary>
    public string TrialRefusedBusy => S(
        "Сегодня пробный доступ уже раздан. Загляните завтра или возьмите его в нашем Telegram-боте.",
        "Today's trials are all taken. Come back tomorrow or get one in our Telegram bot.");

    public string TrialRefusedIp => S(
        "С вашего адреса сегодня уже брали пробный доступ. Возьмите его в нашем Telegram-боте.",
        "A trial was already taken from your address today. Get it in our Telegram bot.");

    public string TrialCardTitle => S("Пробный доступ", "Trial access");

    /// <summary>
    /// Card for an active trial. The code can be copied or linked to Telegram through the bot.
    /// </summary>
    public string TrialCodeLabel => S("Ваш код", "Your code");

    public string TrialCodeHint => S(
        "Привяжите пробный доступ к Telegram — он станет настоящим аккаунтом: продление, оплата, друзья.",
        "Link the trial to Telegram — it becomes a real account: renewal, payment, friends.");

    public string TrialBind => S("Привязать к Telegram", "Link to Telegram");

    public string TrialCopyCode => S("Скопировать код", "Copy code");

    public string TipTrialBind => S(
        "Откроется наш бот с вашим кодом",
        "Opens our bot with your code");

    public string TrialBindStarting => S("Готовим вход через Telegram…", "Preparing the Telegram sign-in…");

    public string TrialBindWaiting => S("Подтвердите вход в Telegram — откроется наш бот.", "Confirm the sign-in in Telegram — our bot opens.");

    public string TrialBindCancel => S("Отмена", "Cancel");

    /// <summary>
    /// Says binding turns the trial into seven days on the Telegram account. The figure lives only
    /// in this text.
    /// </summary>
    public string TrialBindDone => S(
        "Готово: пробный период — 7 дней, теперь он в вашем Telegram-аккаунте",
        "Done: the trial is now 7 days and lives in your Telegram account");

    public string TrialBindLoggedIn => S("Вход выполнен", "Signed in");

    // Notes the trial binding can come back with.
    public string TrialNoteUnavailable => S(
        "Код уже использован или недействителен",
        "The code is already used or invalid");

    /// <summary>
    /// Notes that can come back from binding: code unavailable, recent trial, error.
    /// </summary>
    public string TrialNoteCooldown => S(
        "Пробный период уже был недавно",
        "A trial was taken recently");

    public string TrialNoteError => S(
        "Не получилось привязать код, напишите в поддержку",
        "Could not link the code, please write to support");

    /// <summary>
    /// Exact, case-sensitive codes: "code_unavailable" and "cooldown" get their own texts, and
    /// every other value, including null and an empty string, gets TrialNoteError.
    /// </summary>
    public string TrialBindNote(string note) => note switch
    {
        "code_unavailable" => TrialNoteUnavailable,
        "cooldown" => TrialNoteCooldown,
        _ => TrialNoteError,
    };

    /// <summary>The visible line for a typed trial refusal.</summary>
    public string TrialRefusalText(string reason, string detail) =>
        !string.IsNullOrWhiteSpace(detail)
            ? detail
            : reason switch
            {
                "install" => TrialRefusedInstall,
                "busy" => TrialRefusedBusy,
                _ => TrialRefusedIp,
            };

    // --- Friends row in the Account nav, under Устройства ---

    /// <summary>Short line of the account nav row that opens the friend-invite sheet.</summary>
    public string InviteRowTitle => S("Пригласить друга", "Invite a friend");

    /// <summary>Subline of the nav row — the same deal the sheet explains.</summary>
    public string InviteRowHint => S(
        "15% или 4 дня с каждой оплаты друга",
        "15% or 4 days from every payment of your friend");

    /// <summary>Title of the invite sheet.</summary>
    public string InviteSheetTitle => S("Пригласить друга", "Invite a friend");

    /// <summary>Scan line under the QR code in the invite sheet.</summary>
    public string InviteSheetScan => S(
        "Друг наводит камеру на код или открывает ссылку — и подключается.",
        "Your friend scans the code or opens the link and joins.");

    /// <summary>Button that copies the friend's invite link.</summary>
    public string InviteCopy => S("Скопировать", "Copy");

    /// <summary>Confirmation after the copy button has been pressed.</summary>
    public string InviteCopied => S("Ссылка скопирована", "Link copied");

    /// <summary>Shown when the account has no friends link yet.</summary>
    public string InviteNoLink => S(
        "Ссылка для друзей появится после входа через Telegram.",
        "The friends link appears after you sign in with Telegram.");

    /// <summary>Tooltip over the nav row.</summary>
    public string TipInviteRow => S(
        "Откроется ваша ссылка для друзей с QR-кодом",
        "Opens your friends link with a QR code");

    // --- Error card ---

    /// <summary>Headline when no server could be reached.</summary>
    public string ErrTitleNoServer => S("Не удалось подключиться", "Could not connect");

    /// <summary>Headline when Connect did not complete.</summary>
    public string ErrTitleConnect => S("Не получилось включить защиту", "Could not turn protection on");

    /// <summary>Headline when the VPN died without consent.</summary>
    public string ErrTitleDropped => S("Соединение оборвалось", "The connection dropped");

    /// <summary>Headline when the link died and the kill switch blocked the rest of the internet.</summary>
    public string ErrTitleDroppedBlocked => S(
        "Соединение оборвалось, интернет закрыт",
        "The connection dropped, internet is blocked");

    /// <summary>
    /// Section headings and buttons of the error card.
    /// </summary>
    public string ErrWhatFailed => S("Что не получилось", "What failed");

    public string ErrWhatWorks => S("Что работает", "What still works");

    public string ErrTryOther => S("Попробовать другой сервер", "Try another server");

    public string ErrReport => S("Сообщить о проблеме", "Report a problem");

    public string ErrCheck => S("Проверка подключения", "Connection check");

    /// <summary>
    /// Default lines when the cause is not known. ErrWorksNothing covers the case where no server
    /// is reachable either.
    /// </summary>
    public string ErrFailedUnknown => S(
        "Серверы не ответили на проверку.",
        "The servers did not answer the check.");

    public string ErrWorksUnknown => S(
        "Остальной интернет не затронут: пока TER выключен, всё открывается как обычно.",
        "The rest of your internet is unaffected: while TER is off everything opens as usual.");

    public string ErrWorksNothing => S(
        "Остальной интернет не затронут, но серверов TER сейчас не видно.",
        "The rest of your internet is unaffected, but no TER servers are reachable now.");

    /// <summary>Headline when Windows Defender removed a file the engine needs.</summary>
    public string ErrTitleCoreBlocked => S(
        "Защитник Windows заблокировал файл ядра",
        "Windows Defender blocked a core file");

    /// <summary>The cause line when files the engine needs are gone.</summary>
    public string CoreBlockedFailed(IReadOnlyList<string> names) => S(
        "Не найден файл: " + string.Join(", ", names) + ". Скорее всего, антивирус Windows (Защитник) принял его за угрозу и убрал в карантин.",
        "File not found: " + string.Join(", ", names) + ". Most likely Windows antivirus (Defender) took it for a threat and quarantined it.");

    /// <summary>Defender exclusion wording for the card.</summary>
    public string CoreBlockedWhat => S(
        "Что сделать: откройте «Безопасность Windows» → «Защита от вирусов и угроз» → «Журнал защиты», восстановите файл и выберите «Разрешить на устройстве». Если файла в журнале нет — скачайте TER заново. Остальной интернет не затронут.",
        "What to do: open «Windows Security» → «Virus & threat protection» → «Protection history», restore the file and choose «Allow on device». If it is not there, download TER again. The rest of your internet is unaffected.");

    // --- Crash report: ask first, never send silently ---

    /// <summary>Confirm dialog after the app closed on an unhandled fault.</summary>
    public string CrashAsk => S(
        "TER закрылся с ошибкой. Отправить отчёт разработчикам? Ниже — весь текст: в нём нет ссылок, ключей и адресов. Без вашего «Отправить» ничего не уходит.",
        "TER closed with an error. Send a report to the developers? The whole text is below: it has no links, keys or addresses. Nothing is sent unless you press «Send».");

    // --- Connection-check rows ---

    /// <summary>Every server answers nothing at all.</summary>
    public string ErrNoneAnswer(string name, int n) => S(
        $"{name}: не отвечают все ({n}).",
        $"{name}: none answers ({n}).");

    /// <summary>Some but not all answer.</summary>
    public string ErrSomeAnswer(string name, int ok, int n) => S(
        $"{name}: отвечают {ok} из {n}.",
        $"{name}: {ok} of {n} answer.");
}
