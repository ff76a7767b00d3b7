/*
 * Builds short display strings for account subscription data. Each label has an English and a
 * Russian variant, chosen by the isRussian flag. StatusLabel and TariffName both depend on
 * IsActive's case-insensitive "active" check, and the other helpers are separate pure functions.
 */
namespace ServiceLib.Common;

public static class BrametiaAccountFormatter
{
    public static bool IsActive(BrametiaAccountSubscription subscription)
        => subscription.Status.Equals("active", StringComparison.OrdinalIgnoreCase);

    public static string StatusLabel(BrametiaAccountSubscription subscription, bool isRussian)
        => IsActive(subscription) ? (isRussian ? "Активна" : "Active") : (isRussian ? "Нет подписки" : "No subscription");

    /// <summary>
    /// Clamps both sides so the label never shows a negative count or a zero limit; for example
    /// (-2, 0) yields "0 / 1".
    /// </summary>
    public static string DevicesLabel(int deviceCount, int deviceLimit)
        => $"{Math.Max(0, deviceCount)} / {Math.Max(1, deviceLimit)}";

    public static string DateLabel(string? raw)
    {
        return DateLabel(raw, false);
    }

    public static string DateLabel(string? raw, bool isRussian)
    {
        // Cutting at the first dot drops fractional seconds, and the T becomes a space, so
        // yyyy-MM-ddTHH:mm:ss.fff parses as yyyy-MM-dd HH:mm:ss; null or blank input gives "-".
        var value = raw?.Trim().Replace('T', ' ').Split('.')[0].Trim();
        if (string.IsNullOrWhiteSpace(value))
            return "-";

        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var date))
            return date.ToString("dd MMM yyyy", isRussian
                ? System.Globalization.CultureInfo.GetCultureInfo("ru-RU")
                : System.Globalization.CultureInfo.InvariantCulture);

        // When parsing fails, shows the text before the first space, or at most the first ten
        // characters.
        var separator = value.IndexOf(' ');
        return separator > 0
            ? value[..separator]
            : value.Length <= 10 ? value : value[..10];
    }

    public static string PriceLabel(double price)
    {
        // Whole numbers print without decimals through the int cast, and others print with up to
        // two rounded decimals: 10.0 gives "GBP 10" and 3.456 gives "GBP 3.46".
        var number = price % 1 == 0
            ? ((int)price).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : price.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        return "GBP " + number;
    }

    public static string PeriodLabel(string name, int leftDay, bool isRussian)
    {
        var normalized = name.Trim().ToLowerInvariant();
        // Rules are tried in order, so the day count can override the name: "3 months" with
        // leftDay 400 returns year, and "month" with leftDay 90 returns 3 months.
        if (normalized.Contains("year", StringComparison.OrdinalIgnoreCase) || leftDay >= 360)
            return isRussian ? "год" : "year";
        if (normalized.Contains('3') || leftDay >= 80)
            return isRussian ? "3 месяца" : "3 months";
        if (normalized.Contains("month", StringComparison.OrdinalIgnoreCase) || leftDay >= 28)
            return isRussian ? "месяц" : "month";
        return isRussian ? "тариф" : "plan";
    }

    public static string TariffName(BrametiaAccountSubscription subscription, bool isRussian)
    {
        if (!string.IsNullOrWhiteSpace(subscription.TariffName))
            return subscription.TariffName.Trim();
        return IsActive(subscription)
            ? (isRussian ? "Активный тариф" : "Active plan")
            : (isRussian ? "Тариф не выбран" : "No plan selected");
    }
}
