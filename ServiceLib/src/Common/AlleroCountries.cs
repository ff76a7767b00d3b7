using System.Text.RegularExpressions;

namespace ServiceLib.Common;

/// <summary>
/// Страна из имени сервера: по флагу, а если его нет — по городу.
/// </summary>
public static class AlleroCountries
{
    /// <summary>Названия стран — под «Сервер: …».</summary>
    private static readonly Dictionary<string, string> CountryNames = new()
    {
        ["fi"] = "Финляндия",
        ["nl"] = "Нидерланды",
        ["de"] = "Германия",
        ["se"] = "Швеция",
        ["no"] = "Норвегия",
        ["dk"] = "Дания",
        ["ru"] = "Россия",
        ["pl"] = "Польша",
        ["lv"] = "Латвия",
        ["lt"] = "Литва",
        ["ee"] = "Эстония",
        ["fr"] = "Франция",
        ["it"] = "Италия",
        ["at"] = "Австрия",
        ["ch"] = "Швейцария",
        ["gb"] = "Великобритания",
        ["us"] = "США",
        ["jp"] = "Япония",
        ["tr"] = "Турция",
        ["kz"] = "Казахстан",
        ["ua"] = "Украина",
        ["be"] = "Бельгия",
        ["ro"] = "Румыния",
        ["bg"] = "Болгария",
        ["hu"] = "Венгрия",
        ["ie"] = "Ирландия",
        ["es"] = "Испания",
        ["cz"] = "Чехия"
    };

    /// <summary>Города в именах — для имен без флагов.</summary>
    private static readonly Dictionary<string, string> Cities = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Хельсинки"] = "fi",
        ["Амстердам"] = "nl",
        ["Франкфурт"] = "de",
        ["Берлин"] = "de",
        ["Стокгольм"] = "se",
        ["Москва"] = "ru",
        ["Варшава"] = "pl",
        ["Рига"] = "lv",
        ["Таллин"] = "ee",
        ["Вильнюс"] = "lt",
        ["Париж"] = "fr",
        ["Лондон"] = "gb",
        ["Нью-Йорк"] = "us",
        ["Токио"] = "jp",
        ["Стамбул"] = "tr",
        ["Вена"] = "at",
        ["Цюрих"] = "ch",
        ["Осло"] = "no",
        ["Копенгаген"] = "dk",
        ["Милан"] = "it",
        ["Мадрид"] = "es",
        ["Прага"] = "cz",
        ["Алматы"] = "kz"
    };

    /// <summary>
    /// Код страны из имени — первые две буквы флага («🇫🇮 Хельсинки» → fi). Флага
    /// в ремарке может не быть: тогда страна определяется по городу.
    /// null — страна неизвестна.
    /// </summary>
    public static string? CountryCode(string remarks)
    {
        var letters = new System.Text.StringBuilder();
        foreach (var rune in (remarks ?? "").EnumerateRunes())
        {
            if (rune.Value is >= 0x1F1E6 and <= 0x1F1FF)
            {
                letters.Append((char)('a' + (rune.Value - 0x1F1E6)));
            }
        }
        if (letters.Length >= 2)
        {
            return letters.ToString(0, 2);
        }
        return Cities.FirstOrDefault(c => (remarks ?? "").Contains(c.Key, StringComparison.OrdinalIgnoreCase)).Value;
    }

    public static string? CountryName(string? code)
    {
        return code != null && CountryNames.TryGetValue(code, out var name) ? name : "";
    }

    /// <summary>
    /// Флаги выбрасываются рунами целиком, а не по одному char: одинокая
    /// суррогатная половинка в строке не чистится никаким Trim
    /// </summary>
    public static string StripFlags(string? name)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var rune in (name ?? "").EnumerateRunes())
        {
            if (rune.Value is < 0x1F1E6 or > 0x1F1FF)
            {
                builder.Append(rune.ToString());
            }
        }
        return builder.ToString().Trim();
    }

    /// <summary>«Хельсинки · Финляндия» — без флага.</summary>
    public static string ServerLabel(string? remarks)
    {
        var city = StripFlags(remarks);
        var name = CountryName(CountryCode(remarks));
        return name.IsNotEmpty() && name != city ? $"{city} · {name}" : city;
    }

    private static readonly Regex ServerSummary = new(@"^\[\w+\]\s+(?:\[\w+\])?(?<name>.+?)\([^()]*\)$");

    /// <summary>
    /// Имя активного сервера приходит как «[shadowsocks] 🇫🇮 Хельсинки (IP:1922)».
    /// Из него достаем имя с флагом — страна под ним определяется по флагу.
    /// </summary>
    public static string Humanize(string text)
    {
        text = text.Trim();
        var found = ServerSummary.Match(text);
        return found.Success ? "Сервер: " + ServerLabel(found.Groups["name"].Value) : text;
    }
}
