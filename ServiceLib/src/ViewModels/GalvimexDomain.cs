/*
 * Holds the rows shown on the simplified screens: server locations with latency grading, support
 * chat messages, FAQ entries and payment options. Location data arrives as immutable records, and
 * each one is wrapped by a reactive row object. When fresh data comes in for an existing location,
 * the caller passes it to Update on the same row instead of rebuilding the list. The row then
 * swaps its snapshot and raises change notifications only for the properties whose values differ.
 */
namespace ServiceLib.ViewModels;

using System.Collections.Generic;
using ReactiveUI;

/// <summary>
/// Immutable snapshot of one location, where Ms is the measured latency in milliseconds. A negative
/// Ms marks the location as down, and the row's grading flags are derived from Ms alone.
/// </summary>
public sealed record GalvimexLocationRowData(
    string Key,
    string Title,
    string Badge,
    string Caption,
    string PingText,
    int Ms,
    bool IsSelected);

/// <summary>Row VM. Child reuse uses <see cref="Update"/> so rows can be reused (no Clear of the list each bind tick).</summary>
public sealed class GalvimexLocationRow : ReactiveUI.ReactiveObject
{
    /// <summary>
    /// Current snapshot that every property reads through, so replacing it in Update is the only
    /// way the row's values change.
    /// </summary>
    private GalvimexLocationRowData _data;

    public GalvimexLocationRow(GalvimexLocationRowData d)
    {
        _data = d;
    }

    public string Key => _data.Key;
    public string Title => _data.Title;
    public string Badge => _data.Badge;
    public string Caption => _data.Caption;
    /// <summary>
    /// Derived from Caption, so Update raises it together with Caption; an empty caption gives
    /// false.
    /// </summary>
    public bool HasCaption => _data.Caption.Length > 0;
    public string PingText => _data.PingText;
    public bool IsSelected => _data.IsSelected;

    /// <summary>
    /// The grades are exclusive bands of Ms: 120 gives IsGood, 200 IsMid, 301 IsBad and -1 IsDown,
    /// while exactly 0 sets none of the four.
    /// </summary>
    public bool IsGood
    {
        get
        {
            var ms = _data.Ms;
            return ms > 0 && ms <= 150;
        }
    }

    public bool IsMid
    {
        get
        {
            var ms = _data.Ms;
            return ms > 150 && ms <= 300;
        }
    }

    public bool IsBad => _data.Ms > 300;
    public bool IsDown => _data.Ms < 0;

    /// <summary>Applies a new row of the same location (same Key) and raises only properties that changed.</summary>
    public void Update(GalvimexLocationRowData d)
    {
        // Record equality compares every member, Key and Ms included, so an identical snapshot
        // returns before any notification is raised.
        var c = _data;
        if (c == d)
        {
            return;
        }

        // The snapshot is swapped before raising, so handlers that read properties see the new
        // values. Key is never compared or raised, so callers must pass data for the same
        // location.
        _data = d;
        if (c.Title != d.Title)
        {
            this.RaisePropertyChanged(nameof(Title));
        }
        if (c.Badge != d.Badge)
        {
            this.RaisePropertyChanged(nameof(Badge));
        }
        if (c.Caption != d.Caption)
        {
            this.RaisePropertyChanged(nameof(Caption));
            this.RaisePropertyChanged(nameof(HasCaption));
        }
        if (c.PingText != d.PingText)
        {
            this.RaisePropertyChanged(nameof(PingText));
        }
        if (c.IsSelected != d.IsSelected)
        {
            this.RaisePropertyChanged(nameof(IsSelected));
        }
        // The four grade flags have no storage of their own, so any change of Ms raises all of
        // them, even when only one of them actually flips.
        if (c.Ms != d.Ms)
        {
            this.RaisePropertyChanged(nameof(IsGood));
            this.RaisePropertyChanged(nameof(IsMid));
            this.RaisePropertyChanged(nameof(IsBad));
            this.RaisePropertyChanged(nameof(IsDown));
        }
    }
}

/// <summary>
/// One support chat message; IsMine is the negation of IsOperator, so every message counts as
/// either the user's or the operator's.
/// </summary>
public sealed record GalvimexChatRow(
    string Id,
    string Text,
    bool IsOperator,
    string Meta)
{
    public bool IsMine => !IsOperator;
}

public sealed record GalvimexKbItem(string Question, string Answer)
{
    /// <summary>
    /// Fixed FAQ list built once when the type is initialised and shared by every reader; entries
    /// keep the order written here.
    /// </summary>
    public static IReadOnlyList<GalvimexKbItem> All { get; } =
    [
        new("Как подключиться?",
            "Нажмите большую круглую кнопку на «Главной». TER сам проверит все страны и выберет самую быструю. Когда кнопка стала зелёной и пошёл таймер — защита включена. Нажмите ещё раз, чтобы выключить."),
        new("Как выбрать страну?",
            "Нажмите строку со страной под кнопкой или «Серверы» в меню слева. «Авто» — самая быстрая из работающих сейчас (рекомендуем). Можно выбрать конкретную страну — TER запомнит выбор. Цифра справа — задержка: чем меньше, тем быстрее. «Проверить скорость» измеряет всё заново."),
        new("Почему в списке есть Россия?",
            "Это запасной сервер. Он не выбирается автоматически, пока работает хоть одна зарубежная страна. Пригодится, если у вашего провайдера или мобильного оператора включены «белые списки»."),
        new("Что значит «Российские сайты — напрямую»?",
            "Банки, Госуслуги, маркетплейсы и другие российские сайты открываются без VPN — так они не ругаются и работают быстрее. Всё остальное идёт через TER. Изменить можно в «Настройки» → «Какие сайты идут через TER»."),
        new("Telegram или игра не работают через TER",
            "Проверьте «Настройки» → «Защищать весь трафик компьютера»: должно быть включено. Тогда при первом подключении после запуска TER Mac спросит пароль администратора — введите его. Если пароль не ввести, через TER пойдут только браузеры."),
        new("Что будет, если VPN оборвётся?",
            "TER следит за соединением сам: если оно оборвалось или вы сменили сеть (например, Wi-Fi на телефонную точку доступа), он переподключится и при необходимости выберет другую страну по тем же правилам, что и «Авто». Если переподключиться не удалось: при включённой опции «Блокировать интернет, если VPN оборвался» (Настройки → Безопасность) браузер и программы, работающие через системный прокси, остаются без интернета, пока VPN не вернётся, — на «Главной» будет красная надпись «Защита прервана». Когда опция выключена, TER вернёт обычный интернет и прямо напишет, что вы без защиты. Честное ограничение: программы, которые не слушают системный прокси, при аварии могут выйти в интернет напрямую — полностью закрыть это на macOS без системного расширения нельзя."),
        new("Не подключается или очень медленно",
            "1) Нажмите «Проверить скорость» в «Серверах» и выберите «Авто». 2) Выключите и включите защиту. 3) Если стоит другой VPN или прокси — выключите его. 4) Не помогло — напишите нам в бот, приложим шаги."),
        new("Подписка и продление",
            "Нажмите карточку «Аккаунт» внизу слева: там срок подписки, сколько трафика ушло и сколько устройств подключено. Кнопка «Продлить в Telegram» откроет наш бот — там продление и оплата. За 3 дня до конца подписки TER предупредит на «Главной»."),
        new("Сколько устройств можно подключить?",
            "На одну подписку — до 3 устройств: компьютер, телефон, планшет. Ссылку для нового устройства выдаёт бот. На телефоне можно пользоваться приложениями Happ, Streisand или v2RayTun — ссылка та же."),
        new("Что приложение знает обо мне?",
            "Приложение не ведёт журнал посещённых сайтов и не отправляет нам историю браузера. Что и сколько хранится на нашей стороне — в политике конфиденциальности на vpn-service.example."),
        new("Что такое «Для опытных»?",
            "Полный интерфейс движка: все серверы по отдельным протоколам (VLESS, Hysteria2), правила маршрутизации, DNS и журнал работы. Обычно туда заходить не нужно — всё настраивается само. Вернуться назад — кнопка «Главная» вверху справа."),
    ];
}

/// <summary>
/// Payment option row; unlike location rows it is a plain record, so any change means replacing the
/// whole instance.
/// </summary>
public sealed record GalvimexPayRow(string Id, string Title, string Caption, bool IsSelected);
