using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace ralraRia.Views;

/// <summary>The shell's pages.</summary>
public enum DalbedexPage
{
    Home,
    Servers,
    Add,
    Settings,
}

/// <summary>An edit page the shell shows over its pages.</summary>
public interface IDalbedexEditPage
{
    event Action? Cancelled;

    void SetWide(bool wide);
}

/// <summary>
/// Country of a server (from a flag emoji or a [CC] hint in its name, else from a lookup of its
/// address) and a small badge image of the country code.
/// </summary>
public static partial class DalbedexFlagHelper
{
    private static readonly ConcurrentDictionary<string, string?> _countryByAddress = new();
    private static readonly ConcurrentDictionary<string, ImageSource> _flags = new();
    private static readonly HttpClient _http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(6) };

    [GeneratedRegex(@"\uD83C[\uDDE6-\uDDFF]\uD83C[\uDDE6-\uDDFF]")]
    private static partial Regex FlagEmoji();

    [GeneratedRegex(@"^\s*[\[\(]([A-Za-z]{2})[\]\)]\s*")]
    private static partial Regex BracketCode();

    /// <summary>
    /// The country code (lower case, "" when none), the avatar text (the code, else the
    /// initials of the first two words) and the name without the flag or hint.
    /// </summary>
    public static (string countryCode, string avatarText, string cleanName) ParseName(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return (string.Empty, "SL", string.Empty);
        }
        var code = string.Empty;
        var clean = text;
        if (FlagEmoji().Match(text) is { Success: true } flag)
        {
            code = new string([(char)(flag.Value[1] - 0xDDE6 + 'a'), (char)(flag.Value[3] - 0xDDE6 + 'a')]);
            clean = text.Replace(flag.Value, string.Empty).Trim();
        }
        else if (BracketCode().Match(text) is { Success: true } hint)
        {
            code = hint.Groups[1].Value.ToLowerInvariant();
            clean = text[hint.Length..].Trim();
        }
        if (clean.Length == 0)
        {
            clean = text;
        }
        var words = clean.Split([' ', '-', '_', '|', '@', ':', '.'], StringSplitOptions.RemoveEmptyEntries);
        var avatar = code.Length == 2 ? code.ToUpperInvariant()
            : words.Length >= 2 ? $"{char.ToUpper(words[0][0])}{char.ToUpper(words[1][0])}"
            : clean.Length >= 2 ? clean[..2].ToUpperInvariant() : clean.ToUpperInvariant();
        return (code, avatar, clean);
    }

    /// <summary>
    /// The given code, else the country of the server's address from a geo-IP lookup (cached per
    /// address; null when it fails).
    /// </summary>
    public static async Task<string?> ResolveCountryAsync(string? countryCode, string address)
    {
        if (!string.IsNullOrEmpty(countryCode))
        {
            return countryCode;
        }
        if (string.IsNullOrWhiteSpace(address) || address.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (_countryByAddress.TryGetValue(address, out var known))
        {
            return known;
        }
        string? cc = null;
        try
        {
            var ip = IPAddress.TryParse(address.Trim('[', ']'), out var parsed) ? parsed : (await Dns.GetHostAddressesAsync(address)).FirstOrDefault();
            if (ip is not null && !IPAddress.IsLoopback(ip))
            {
                using var doc = JsonDocument.Parse(await _http.GetStringAsync($"http://ip-api.com/json/{ip}?fields=countryCode"));
                cc = doc.RootElement.TryGetProperty("countryCode", out var v) && v.GetString() is { Length: 2 } s ? s.ToLowerInvariant() : null;
            }
        }
        catch
        {
            cc = null;
        }
        _countryByAddress[address] = cc;
        return cc;
    }

    /// <summary>
    /// A frozen round badge with the country code (the project ships no flag pictures).
    /// </summary>
    public static Task<ImageSource?> GetFlagAsync(string? countryCode)
    {
        if (countryCode is not { Length: 2 })
        {
            return Task.FromResult<ImageSource?>(null);
        }
        var image = _flags.GetOrAdd(countryCode.ToLowerInvariant(), code =>
        {
            var hue = (code[0] * 31 + code[1] * 7) % 360;
            var fill = new SolidColorBrush(FromHue(hue));
            var text = new FormattedText(code.ToUpperInvariant(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"), 12, Brushes.White, 1.0);
            var group = new DrawingGroup();
            using (var dc = group.Open())
            {
                dc.DrawEllipse(fill, null, new Point(16, 16), 16, 16);
                dc.DrawText(text, new Point(16 - text.Width / 2, 16 - text.Height / 2));
            }
            var img = new DrawingImage(group);
            img.Freeze();
            return img;
        });
        return Task.FromResult<ImageSource?>(image);
    }

    private static Color FromHue(int hue)
    {
        double h = hue / 60.0, x = 1 - Math.Abs(h % 2 - 1);
        var (r, g, b) = (int)h switch { 0 => (1.0, x, 0.0), 1 => (x, 1.0, 0.0), 2 => (0.0, 1.0, x), 3 => (0.0, x, 1.0), 4 => (x, 0.0, 1.0), _ => (1.0, 0.0, x) };
        return Color.FromRgb((byte)(60 + r * 140), (byte)(60 + g * 140), (byte)(60 + b * 140));
    }
}
