// An sRGB colour with the conversions the partner theme needs: HSL, OKLab/OKLCH and WCAG contrast.
namespace ServiceLib;

/// <summary>An opaque sRGB colour, channels 0–255. Equal when the channels are equal.</summary>
public readonly record struct GardarexColor(byte R, byte G, byte B)
{
    public static readonly GardarexColor Black = new(0, 0, 0);
    public static readonly GardarexColor White = new(255, 255, 255);

    /// <summary>"#RRGGBB", upper case.</summary>
    public string Hex => $"#{R:X2}{G:X2}{B:X2}";

    /// <summary>"#RGB" or "#RRGGBB" (the '#' may be left out).</summary>
    public static GardarexColor Parse(string text)
        => TryParse(text) ?? throw new FormatException($"Not a colour: {text}");

    public static GardarexColor? TryParse(string? text)
    {
        var t = text?.Trim().TrimStart('#');
        if (t is not { Length: 3 or 6 } || !t.All(char.IsAsciiHexDigit))
        {
            return null;
        }
        if (t.Length == 3)
        {
            t = string.Concat(t.Select(c => $"{c}{c}"));
        }
        var v = Convert.ToInt32(t, 16);
        return new GardarexColor((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>"#AARRGGBB" with the given opacity 0–1.</summary>
    public string WithAlpha(double alpha) => $"#{Byte(alpha * 255):X2}{R:X2}{G:X2}{B:X2}";

    /// <summary>This colour laid over <paramref name="under"/> at <paramref name="alpha"/>.</summary>
    public GardarexColor Over(GardarexColor under, double alpha) => under.Mix(this, alpha);

    /// <summary>The straight sRGB mix: t = 0 gives this colour, t = 1 gives <paramref name="other"/>.</summary>
    public GardarexColor Mix(GardarexColor other, double t)
        => new(Byte(R + ((other.R - R) * t)), Byte(G + ((other.G - G) * t)), Byte(B + ((other.B - B) * t)));

    /// <summary>The same hue and saturation at another HSL lightness.</summary>
    public GardarexColor WithLightness(double lightness)
    {
        var (h, s, _) = Hsl;
        return FromHsl(h, s, lightness);
    }

    /// <summary>Hue in degrees 0–360, saturation and lightness 0–1.</summary>
    public (double Hue, double Saturation, double Lightness) Hsl
    {
        get
        {
            double r = R / 255d, g = G / 255d, b = B / 255d;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            var l = (max + min) / 2;
            var d = max - min;
            if (d == 0)
            {
                return (0, 0, l);
            }
            var s = d / (1 - Math.Abs((2 * l) - 1));
            var h = max == r ? ((g - b) / d) % 6 : max == g ? ((b - r) / d) + 2 : ((r - g) / d) + 4;
            h *= 60;
            return (h < 0 ? h + 360 : h, Math.Clamp(s, 0, 1), l);
        }
    }

    public static GardarexColor FromHsl(double hue, double saturation, double lightness)
    {
        var h = ((hue % 360) + 360) % 360;
        var s = Math.Clamp(saturation, 0, 1);
        var l = Math.Clamp(lightness, 0, 1);
        var c = (1 - Math.Abs((2 * l) - 1)) * s;
        var x = c * (1 - Math.Abs(((h / 60) % 2) - 1));
        var m = l - (c / 2);
        var (r, g, b) = (int)(h / 60) switch
        {
            0 => (c, x, 0d),
            1 => (x, c, 0d),
            2 => (0d, c, x),
            3 => (0d, x, c),
            4 => (x, 0d, c),
            _ => (c, 0d, x),
        };
        return new(Byte((r + m) * 255), Byte((g + m) * 255), Byte((b + m) * 255));
    }

    /// <summary>OKLab lightness 0–1.</summary>
    public double OkLightness => OkLab.L;

    /// <summary>OKLCH chroma and hue in degrees.</summary>
    public (double Chroma, double Hue) Oklch
    {
        get
        {
            var (_, a, b) = OkLab;
            var hue = Math.Atan2(b, a) * 180 / Math.PI;
            return (Math.Sqrt((a * a) + (b * b)), hue < 0 ? hue + 360 : hue);
        }
    }

    /// <summary>From OKLCH; out-of-gamut values are clipped to sRGB.</summary>
    public static GardarexColor FromOklch(double lightness, double chroma, double hue)
    {
        var rad = hue * Math.PI / 180;
        double L = Math.Clamp(lightness, 0, 1), a = chroma * Math.Cos(rad), b = chroma * Math.Sin(rad);
        var l = Math.Pow(L + (0.3963377774 * a) + (0.2158037573 * b), 3);
        var m = Math.Pow(L - (0.1055613458 * a) - (0.0638541728 * b), 3);
        var s = Math.Pow(L - (0.0894841775 * a) - (1.2914855480 * b), 3);
        return new(
            Byte(Encode((4.0767416621 * l) - (3.3077115913 * m) + (0.2309699292 * s)) * 255),
            Byte(Encode((-1.2684380046 * l) + (2.6097574011 * m) - (0.3413193965 * s)) * 255),
            Byte(Encode((-0.0041960863 * l) - (0.7034186147 * m) + (1.7076147010 * s)) * 255));
    }

    /// <summary>WCAG relative luminance 0–1.</summary>
    public double Luminance => (0.2126 * Decode(R)) + (0.7152 * Decode(G)) + (0.0722 * Decode(B));

    /// <summary>WCAG contrast ratio, 1–21, the same either way round.</summary>
    public static double Contrast(GardarexColor a, GardarexColor b)
    {
        double la = a.Luminance, lb = b.Luminance;
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    private (double L, double A, double B) OkLab
    {
        get
        {
            double r = Decode(R), g = Decode(G), b = Decode(B);
            var l = Math.Cbrt((0.4122214708 * r) + (0.5363325363 * g) + (0.0514459929 * b));
            var m = Math.Cbrt((0.2119034982 * r) + (0.6806995451 * g) + (0.1073969566 * b));
            var s = Math.Cbrt((0.0883024619 * r) + (0.2817188376 * g) + (0.6299787005 * b));
            return ((0.2104542553 * l) + (0.7936177850 * m) - (0.0040720468 * s),
                (1.9779984951 * l) - (2.4285922050 * m) + (0.4505937099 * s),
                (0.0259040371 * l) + (0.7827717662 * m) - (0.8086757660 * s));
        }
    }

    /// <summary>sRGB channel to linear light.</summary>
    private static double Decode(byte channel)
    {
        var c = channel / 255d;
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>Linear light to an sRGB channel 0–1.</summary>
    private static double Encode(double linear)
    {
        var c = Math.Clamp(linear, 0, 1);
        return c <= 0.0031308 ? c * 12.92 : (1.055 * Math.Pow(c, 1 / 2.4)) - 0.055;
    }

    private static byte Byte(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
}

/// <summary>The area behind the content: kind, colour stops, scrim, text colours, accent fill with its label, and glass.</summary>
public sealed record GardarexThemeArea(string Kind, IReadOnlyList<string> Stops, string? Scrim, string Ink, string Soft, string Fill, string Label, string Glass);
