namespace ServiceLib.Aether;

using System.Globalization;

/// <summary>
/// Strict integer parsing: an optional sign followed by decimal digits and nothing else, in range.
/// </summary>
public static class AetherDigits
{
    /// 开 The value a decimal digit stands for, whatever script it is written in; -1 if the
    /// character is not a decimal digit.
    public static int DigitOf(char ch)
    {
        // A lone surrogate is its own UnicodeCategory (Surrogate), not DecimalDigitNumber, so a
        // high/low .NET char can never be a decimal digit here.
        return CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.DecimalDigitNumber
            ? -1
            : CharUnicodeInfo.GetDecimalDigitValue(ch);
    }

    /// 开 The value a hexadecimal digit stands for: a decimal digit in any script, or a letter
    /// 'a'..'f' / 'A'..'F' in ASCII or fullwidth form; -1 for any other character.
    public static int HexDigitOf(char ch)
    {
        int digit = DigitOf(ch);
        if (digit >= 0)
        {
            return digit;
        }
        if (ch is >= 'a' and <= 'f')
        {
            return ch - 'a' + 10;
        }
        if (ch is >= 'A' and <= 'F')
        {
            return ch - 'A' + 10;
        }
        if (ch is >= '\uff41' and <= '\uff46')
        {
            return ch - '\uff41' + 10;
        }
        if (ch is >= '\uff21' and <= '\uff26')
        {
            return ch - '\uff21' + 10;
        }
        return -1;
    }

    /// 开 A 32-bit integer: an optional sign, then decimal digits and nothing else, in range.
    /// `false` if the text is not one.
    public static bool TryParse(string text, out int value)
    {
        if (!TryReadMagnitude(text, int.MaxValue, out bool negative, out ulong magnitude))
        {
            value = 0;
            return false;
        }
        // A negative magnitude may be 2147483648, which negates to int.MinValue and still fits.
        value = negative ? checked((int)(-(long)magnitude)) : checked((int)magnitude);
        return true;
    }

    /// 开 The 32-bit integer <see cref="TryParse"/> reads, or `null` when
    /// <paramref name="text"/> is not one.
    public static int? ToIntOrNull(string text) => TryParse(text, out int value) ? value : null;

    /// 开 A 64-bit integer: an optional sign, then decimal digits and nothing else, in range.
    /// `false` if the text is not one.
    public static bool TryParseLong(string text, out long value)
    {
        if (!TryReadMagnitude(text, long.MaxValue, out bool negative, out ulong magnitude))
        {
            value = 0;
            return false;
        }
        if (!negative)
        {
            value = checked((long)magnitude);
        }
        else if (magnitude == (ulong)long.MaxValue + 1)
        {
            value = long.MinValue;
        }
        else
        {
            value = checked(-(long)magnitude);
        }
        return true;
    }

    /// 开 The 64-bit integer <see cref="TryParseLong"/> reads, or `null` when
    /// <paramref name="text"/> is not one.
    public static long? ToLongOrNull(string text) => TryParseLong(text, out long value) ? value : null;

    /// 开 The sign and magnitude of <paramref name="text"/>. The magnitude may not exceed
    /// <paramref name="max"/>, or one more than it when the text is negative.
    private static bool TryReadMagnitude(string text, long max, out bool negative, out ulong magnitude)
    {
        negative = false;
        magnitude = 0;
        // Whitespace is not trimmed, so " 5" fails like empty text.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        int index = 0;
        // A digit is at the start; anything below '0' (a sign) needs one after it.
        if (text[0] < '0')
        {
            if (text.Length == 1)
            {
                return false;
            }
            if (text[0] == '-')
            {
                negative = true;
            }
            else if (text[0] != '+')
            {
                return false;
            }
            index = 1;
        }
        // The bound is one more for negatives so the minimum is reachable: 2147483648 for int,
        // 2^63 for long, both of which fit in ulong.
        ulong bound = negative ? (ulong)max + 1 : (ulong)max;
        for (int c = index; c < text.Length; c++)
        {
            // Decimal digits of any script count at their value, and leading zeros are allowed.
            int digit = DigitOf(text[c]);
            if (digit < 0)
            {
                return false;
            }
            // A further digit is valid only while the value stays at or under the bound.
            if ((bound - (ulong)digit) / 10 < magnitude)
            {
                return false;
            }
            magnitude = checked(magnitude * 10 + (ulong)digit);
        }
        return true;
    }
}
