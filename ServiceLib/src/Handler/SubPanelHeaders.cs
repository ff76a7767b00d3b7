/*
 * Extracts subscription panel metadata from HTTP headers or from leading '#key: value' lines of a
 * subscription body, and turns it into a validated SubPanelInfo. Collect keeps the first non-blank
 * value of each known response header. ReadBody gathers body metadata, and WithBody lays the
 * headers over it. Parse then runs every field through decoders and validators. Text is decoded
 * (base64 prefix, mis-read UTF-8, RFC 5987 filenames), stripped of control characters and
 * length-clipped. Links, domains, tokens and enumerated options must pass strict checks, and any
 * value that fails becomes null, zero or a default.
 */
namespace ServiceLib.Handler;

public static class SubPanelHeaders
{
    public const string ProfileTitle = "profile-title";

    public const string ContentDisposition = "content-disposition";

    public const string UserInfo = "subscription-userinfo";

    public const string UpdateInterval = "profile-update-interval";

    public const string SupportUrl = "support-url";

    public const string WebPageUrl = "profile-web-page-url";

    public const string Announce = "announce";

    public const string Partner = "gardarex-partner";

    public const string AccountToken = "gardarex-account-token";

    public const string AnnounceUrl = "announce-url";

    public const string SubInfoText = "sub-info-text";

    public const string SubInfoColor = "sub-info-color";

    public const string SubInfoButtonText = "sub-info-button-text";

    public const string SubInfoButtonLink = "sub-info-button-link";

    public const string BannerText = "banner-text";

    public const string BannerButtonText = "banner-button-text";

    public const string BannerButtonUrl = "banner-button-url";

    public const string BannerUrl = "banner-url";

    public const string PremiumUrl = "premium-url";

    public const string SubExpire = "sub-expire";

    public const string SubExpireButtonLink = "sub-expire-button-link";

    public const string ExpiryBannerText = "expiry-banner-text";

    public const string ExpiryBannerButtonText = "expiry-banner-button-text";

    public const string ExpiryBannerButtonUrl = "expiry-banner-button-url";

    public const string ExpiryBannerUrl = "expiry-banner-url";

    public const string Autoconnect = "subscription-autoconnect";

    public const string AutoconnectType = "subscription-autoconnect-type";

    public const string SortType = "subscriptions-sort-type";

    public const string SortOrder = "sort-order";

    public const string PingOnOpen = "subscription-ping-onopen-enabled";

    public const string PingType = "ping-type";

    public const string CheckUrl = "check-url-via-proxy";

    public const string UpdateAlways = "update-always";

    public const string UpdateOnOpen = "subscription-auto-update-open-enable";

    public const string NewDomain = "new-domain";

    public const string NewUrl = "new-url";

    public const string HideSettings = "hide-settings";

    public const string HideUrl = "hide-url";

    /// <summary>
    /// Tone values that ParseTone produces from the red and green colour names; the infoText banner
    /// falls back to ToneInfo.
    /// </summary>
    public const string ToneInfo = "info";

    public const string ToneAttention = "attention";

    public const string ToneOk = "ok";

    /// <summary>
    /// Canonical lowercase values that ParseAutoconnectType and ParseSortType return; any other
    /// input maps to null.
    /// </summary>
    public const string ConnectLastUsed = "lastused";

    public const string ConnectLowestDelay = "lowestdelay";

    public const string ConnectRandom = "random";

    public const string SortPing = "ping";

    public const string SortAlphabet = "alphabet";

    public const string SortWithout = "without";

    /// <summary>
    /// Length limits in characters for clipped text, plus a cap on how many body comment lines are
    /// scanned.
    /// </summary>
    private const int MaxBanner = 200;
    private const int MaxButton = 25;
    private const int MaxBodyMetaLines = 64;
    private const int MaxToken = 200;
    private const int MaxTitle = 120;
    private const int MaxAnnounce = 2000;
    /// <summary>
    /// Expiry values above this are read as Unix milliseconds and divided by 1000, so
    /// 1_700_000_000_000 becomes 1_700_000_000 seconds.
    /// </summary>
    private const long MillisecondsThreshold = 100_000_000_000;
    /// <summary>
    /// Keys accepted from body comment lines, a subset of Known: account token, banner, new-url,
    /// new-domain and sort-order values are taken only from real headers.
    /// </summary>
    private static readonly string[] BodyKeys = [
        ProfileTitle,
        UserInfo,
        UpdateInterval,
        SupportUrl,
        WebPageUrl,
        Announce,
        AnnounceUrl,
        SubInfoText,
        SubInfoColor,
        SubInfoButtonText,
        SubInfoButtonLink,
        SubExpire,
        SubExpireButtonLink,
        Autoconnect,
        AutoconnectType,
        SortType,
        PingOnOpen,
        PingType,
        CheckUrl,
        UpdateAlways,
        UpdateOnOpen,
        HideSettings,
        HideUrl
    ];

    /// <summary>
    /// Every header name Collect keeps; all other response headers are dropped.
    /// </summary>
    private static readonly string[] Known =
    [
        ProfileTitle,
        ContentDisposition,
        UserInfo,
        UpdateInterval,
        SupportUrl,
        WebPageUrl,
        Announce,
        AccountToken,
        AnnounceUrl,
        SubInfoText,
        SubInfoColor,
        SubInfoButtonText,
        SubInfoButtonLink,
        BannerText,
        BannerButtonText,
        BannerButtonUrl,
        BannerUrl,
        PremiumUrl,
        SubExpire,
        SubExpireButtonLink,
        ExpiryBannerText,
        ExpiryBannerButtonText,
        ExpiryBannerButtonUrl,
        ExpiryBannerUrl,
        Autoconnect,
        AutoconnectType,
        SortType,
        SortOrder,
        PingOnOpen,
        PingType,
        CheckUrl,
        UpdateAlways,
        UpdateOnOpen,
        NewDomain,
        NewUrl,
        HideSettings,
        HideUrl
    ];

    /// <summary>
    /// Checked in order, and at most one extension is removed from a content-disposition file name.
    /// </summary>
    private static readonly string[] FileExtensions = [".txt", ".yaml", ".yml", ".json", ".conf", ".list"];
    /// <summary>
    /// Emits no BOM and throws DecoderFallbackException on invalid bytes, which is how callers
    /// detect text that is not valid UTF-8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Response headers are enumerated before content headers, so a name present in both keeps the
    /// response-header value. NonValidated yields raw values without the parser rejecting or
    /// reformatting them.
    /// </summary>
    public static Dictionary<string, string> Collect(HttpResponseMessage response)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, values) in response.Headers.NonValidated.Concat(response.Content.Headers.NonValidated))
        {
            if (!Known.Contains(name, StringComparer.OrdinalIgnoreCase) || headers.ContainsKey(name))
            {
                continue;
            }
            // For a multi-valued header, the first non-blank value is kept; a header with only
            // blank values is skipped entirely and may still be filled by a later duplicate.
            if (values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) is { } value)
            {
                headers[name] = value;
            }
        }
        return headers;
    }

    /// <summary>
    /// An empty or null map yields a default SubPanelInfo with every field unset.
    /// </summary>
    public static SubPanelInfo Parse(IReadOnlyDictionary<string, string>? headers)
    {
        if (headers is not { Count: > 0 })
        {
            return new SubPanelInfo { Title = string.Empty };
        }
        // Looks up by linear case-insensitive search, so it works whatever comparer the caller's
        // dictionary uses; a missing key gives null.
        string? get(string name) => headers.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

        // profile-title wins, and the content-disposition file name is used only when the title
        // decodes to nothing. Both are flattened to one line and clipped to 120 characters.
        var title = Clip(OneLine(DecodeText(get(ProfileTitle))), MaxTitle) ?? Clip(OneLine(FileName(get(ContentDisposition))), MaxTitle);

        var hasInfo = TryParseUserInfo(get(UserInfo), out var upload, out var download, out var total, out var expire);

        // The sub-info-* set takes precedence, and the legacy banner-* set is read only when
        // sub-info-text is absent, blank or "0".
        var vpnText = BannerTextOf(get(SubInfoText));
        var legacyText = vpnText is null ? BannerTextOf(get(BannerText)) : null;

        var infoText = vpnText ?? legacyText;
        var infoButtonText = vpnText is not null ? get(SubInfoButtonText) : get(BannerButtonText);
        // A button link is looked for only when there is banner text. The first link that passes
        // ParseSecureLink wins, in the order: matching button link, banner-url, premium-url.
        string? infoButtonUrl = infoText is null
            ? null
            : ParseSecureLink(vpnText is not null ? get(SubInfoButtonLink) : get(BannerButtonUrl)) ??
              ParseSecureLink(get(BannerUrl)) ?? ParseSecureLink(get(PremiumUrl));

        var info = new SubPanelInfo
        {
            Title = title ?? string.Empty,
            HasUserInfo = hasInfo,
            Upload = upload,
            Download = download,
            Total = total,
            Expire = expire,
            UpdateIntervalHours = ParseIntervalHours(get(UpdateInterval)),
            SupportUrl = ParseLink(get(SupportUrl)),
            WebPageUrl = ParseLink(get(WebPageUrl)),
            Announce = Clip(DecodeText(get(Announce)), MaxAnnounce),
            AccountToken = ParseToken(get(AccountToken)),
            AnnounceUrl = ParseSecureLink(get(AnnounceUrl)),
            InfoText = infoText ?? infoText,
            // Only the sub-info set carries a colour; legacy banner text is always shown with the info
            // tone.
            InfoTone = vpnText is not null ? ParseTone(get(SubInfoColor)) : ToneInfo,
            // Button text is dropped when no valid link exists, so a button is never produced without
            // a target.
            InfoButtonText = infoButtonUrl is null ? null : ButtonText(infoButtonText),
            InfoButtonUrl = infoButtonUrl,
            ExpiryNotice = ParseFlag(get(SubExpire)),
            ExpiryText = BannerTextOf(get(ExpiryBannerText)),
            ExpiryButtonText = ButtonText(get(ExpiryBannerButtonText)),
            ExpiryButtonUrl = ParseSecureLink(get(ExpiryBannerButtonUrl)) ?? ParseSecureLink(get(ExpiryBannerUrl)) ??
                        ParseSecureLink(get(SubExpireButtonLink)),

            // Unset or unrecognised flags default to false here, while ExpiryNotice above keeps null
            // to mean "not specified".
            Autoconnect = ParseFlag(get(Autoconnect)) ?? false,
            AutoconnectType = ParseAutoconnectType(get(AutoconnectType)),
            SortType = ParseSortType(get(SortType)) ?? ParseSortType(get(SortOrder)),
            PingOnOpen = ParseFlag(get(PingOnOpen)) ?? false,
            PingType = ParsePingType(get(PingType)),
            CheckUrl = ParseCheckUrl(get(CheckUrl)),
            // Either the update-always or the auto-update-open header turns this on; an explicit false
            // in one does not cancel a true in the other.
            UpdateOnOpen = ParseFlag(get(UpdateAlways)) == true ||
                             ParseFlag(get(UpdateOnOpen)) == true,
            NewUrl = ParseNewUrl(get(NewUrl)),
            NewDomain = ParseNewDomain(get(NewDomain)),
            HideSettings = ParseFlag(get(HideSettings)) ?? false,
            HideUrl = ParseFlag(get(HideUrl)) ?? false
        };

        return info;
    }

    /// <summary>
    /// Returns an empty map for a null, blank or metadata-less body. Only comment lines ahead of
    /// the first non-comment line are examined.
    /// </summary>
    public static Dictionary<string, string> ReadBody(string? body)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(body))
        {
            return fields;
        }

        // A whole body that does not start with '#' and passes the base64 check is decoded first,
        // so metadata comments inside an encoded body are still found.
        var text = body.Trim().TrimStart('\uFEFF');
        if (!text.StartsWith('#') && Utils.IsBase64String(text))
        {
            text = Utils.Base64Decode(text);
        }

        var meta = 0;
        foreach (var line in text.Split('\n'))
        {
            var row = line.Trim().TrimStart('\uFEFF');
            if (row.Length == 0)
            {
                continue;
            }
            // Metadata ends at the first non-comment row. If that row looks like a link, the
            // gathered fields are kept; any other content means the body is not a link list, and
            // everything collected is discarded.
            if (!row.StartsWith('#'))
            {
                if (row.Contains("://", StringComparison.Ordinal))
                {
                    break;
                }
                fields.Clear();
                break;
            }
            // Counts only comment rows, so at most 64 metadata lines are parsed, however long the
            // comment block is.
            if (++meta > MaxBodyMetaLines)
            {
                break;
            }
            var separator = row.IndexOf(':');
            // Requires at least one character between '#' and ':'; a colon inside the value is
            // fine because only the first one splits.
            if (separator <= 1)
            {
                continue;
            }
            var key = row[1..separator].Trim();
            var value = row[(separator + 1)..].Trim();
            if (value.Length > 0 && BodyKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                // Keys are stored lowercase, and TryAdd keeps the first occurrence of a repeated
                // key.
                fields.TryAdd(key.ToLowerInvariant(), value);
            }
        }
        return fields;
    }

    /// <summary>
    /// Body metadata is loaded first and header values overwrite it, so a header always beats the
    /// same key in the body.
    /// </summary>
    public static Dictionary<string, string> WithBody(IReadOnlyDictionary<string, string>? headers, string? body)
    {
        var merged = ReadBody(body);
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
        {
            merged[name] = value;
        }
        return merged;
    }

    /// <summary>
    /// Accepts true/yes/on/1 and false/no/off/0 in any case, with optional surrounding quotes;
    /// anything else, including null, gives null so callers can tell "unset" from false.
    /// </summary>
    public static bool? ParseFlag(string? value) => value?.Trim().Trim('"').ToLowerInvariant() switch
    {
        "true" or "yes" or "on" or "1" => true,
        "false" or "no" or "off" or "0" => false,
        _ => null
    };

    /// <summary>
    /// Allows https links with a host and no user:password part, or any tg: link. Embedded
    /// whitespace or a relative URI is rejected, and the decoded text is returned unchanged.
    /// </summary>
    public static string? ParseSecureLink(string? value)
    {
        var text = DecodeText(value);
        if (text is null || text.Any(char.IsWhiteSpace) || !Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            return null;
        }
        var secure = uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0 && uri.UserInfo.Length == 0;
        return secure || uri.Scheme == "tg" ? text : null;
    }

    public static string ParseTone(string? value) => value?.Trim().Trim('"').ToLowerInvariant() switch
    {
        "red" => ToneAttention,
        "green" => ToneOk,
        _ => ToneInfo
    };

    public static string? ParseAutoconnectType(string? value) => value?.Trim().Trim('"').ToLowerInvariant() switch
    {
        ConnectLastUsed => ConnectLastUsed,
        ConnectLowestDelay => ConnectLowestDelay,
        ConnectRandom => ConnectRandom,
        _ => null
    };

    public static string? ParseSortType(string? value) => value?.Trim().Trim('"').ToLowerInvariant() switch
    {
        SortPing => SortPing,
        SortAlphabet or "name" => SortAlphabet,
        SortWithout or "none" => SortWithout,
        _ => null
    };

    /// <summary>
    /// Only the four listed probe types pass, normalised to trimmed, unquoted lowercase.
    /// </summary>
    public static string? ParsePingType(string? value)
    {
        var type = value?.Trim().Trim('"').ToLowerInvariant();
        return type is "proxy" or "proxy-head" or "tcp" or "icmp" ? value!.Trim().Trim('"').ToLowerInvariant() : null;
    }

    public static string? ParseCheckUrl(string? value) => HttpsUrl(value?.Trim().Trim('"'));

    public static string? ParseNewUrl(string? value) => HttpsUrl(value?.Trim().Trim('"'));

    /// <summary>
    /// A single trailing dot is removed, so "Example.COM." becomes "example.com". The name needs at
    /// least one dot, at most 253 characters and a DNS host name form; IP addresses fail the Dns
    /// check.
    /// </summary>
    public static string? ParseNewDomain(string? value)
    {
        var domain = value?.Trim().Trim('"').TrimEnd('.').ToLowerInvariant();
        return domain.IsNotEmpty() && domain!.Length <= 253 && domain.Contains('.') &&
               Uri.CheckHostName(domain) == UriHostNameType.Dns ? domain : null;
    }

    /// <summary>
    /// Shared rule for check-url and new-url: absolute https, a non-empty host, no user info, no
    /// whitespace and at most 2048 characters.
    /// </summary>
    private static string? HttpsUrl(string? text)
    {
        return text.IsNotEmpty() && text!.Length <= 2048 && !text.Any(char.IsWhiteSpace) && Uri.TryCreate(text, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0 && uri.UserInfo.Length == 0
            ? text
            : null;
    }

    /// <summary>
    /// A literal "0" counts as no banner, which lets a value of 0 switch a banner off.
    /// </summary>
    private static string? BannerTextOf(string? value) =>
        DecodeText(value) is { } text && text != "0" ? Clip(text, MaxBanner) : null;

    private static string? ButtonText(string? value) => Clip(OneLine(DecodeText(value)), MaxButton);

    /// <summary>
    /// A value prefixed with "base64:" is decoded as strict UTF-8, and a bad payload gives null
    /// rather than the raw text. Any other value goes through the Latin-1 mojibake repair. The
    /// result is cleaned of control characters, and empty text becomes null.
    /// </summary>
    public static string? DecodeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var text = value.Trim();
        if (text.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
        {
            text = FromBase64(text[7..]);
            if (text is null)
            {
                return null;
            }
        }
        else
        {
            text = RepairUtf8(text);
        }
        text = Clean(text);
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// Prefers the filename* parameter over filename, and the first occurrence of each. Directory
    /// parts are stripped, so "a/b\\sub.yaml" becomes "sub". A known extension is removed only when
    /// something remains before it, so ".yaml" on its own is kept.
    /// </summary>
    public static string? FileName(string? contentDisposition)
    {
        if (string.IsNullOrWhiteSpace(contentDisposition))
        {
            return null;
        }
        string? name = null;
        string? extended = null;
        foreach (var part in SplitParameters(contentDisposition))
        {
            var separator = part.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }
            var key = part[..separator].Trim().ToLowerInvariant();
            var value = part[(separator + 1)..].Trim();
            if (key == "filename*")
            {
                extended ??= DecodeExtendedValue(Unquote(value));
            }
            else if (key == "filename" && name is null)
            {
                name = DecodePlainFileName(Unquote(value));
            }
        }
        var text = extended.IsNotEmpty() ? extended : name;
        if (text.IsNullOrEmpty())
        {
            return null;
        }
        text = text!.Replace('\\', '/');
        text = text[(text.LastIndexOf('/') + 1)..];
        foreach (var extension in FileExtensions)
        {
            if (text.Length > extension.Length && text.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                text = text[..^extension.Length];
                break;
            }
        }
        text = Clean(text);
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// Parses pairs such as "upload=1; download=2; total=10; expire=0", split on ';' or ','.
    /// Unknown keys and unparseable numbers are skipped, and a repeated key overwrites. The result
    /// is true if at least one of the four keys parsed; all outputs start at zero.
    /// </summary>
    public static bool TryParseUserInfo(string? value, out long upload, out long download, out long total, out long expire)
    {
        upload = download = total = expire = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        var found = false;
        foreach (var part in value.Split([';', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = part.IndexOf('=');
            if (separator <= 0 || !TryParseNumber(part[(separator + 1)..], out var number))
            {
                continue;
            }
            var key = part[..separator].Trim().ToLowerInvariant();
            if (key == "upload")
            {
                upload = number;
                found = true;
            }
            else if (key == "download")
            {
                download = number;
                found = true;
            }
            else if (key == "total")
            {
                total = number;
                found = true;
            }
            else if (key == "expire")
            {
                expire = number <= MillisecondsThreshold ? number : number / 1_000;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Non-positive or unparseable input gives 0, and anything above 366 days is capped at 8784
    /// hours.
    /// </summary>
    public static int ParseIntervalHours(string? value)
    {
        return TryParseNumber(value, out var hours) && hours > 0 ? (int)Math.Min(hours, 366 * 24) : 0;
    }

    /// <summary>
    /// Looser than ParseSecureLink: plain http and user info are allowed.
    /// </summary>
    public static string? ParseLink(string? value)
    {
        var link = DecodeText(value);
        return link is not null && !link.Any(char.IsWhiteSpace) && Uri.TryCreate(link, UriKind.Absolute, out var uri) &&
               uri.Scheme is "http" or "https" or "tg"
            ? link
            : null;
    }

    /// <summary>
    /// Only 1 to 200 characters from the unreserved URL set (ASCII letters, digits, '-', '_', '.',
    /// '~') pass; anything else gives null, never a cleaned copy.
    /// </summary>
    public static string? ParseToken(string? value)
    {
        var token = value?.Trim();
        return token is { Length: > 0 and <= MaxToken } && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '~') ? token : null;
    }

    /// <summary>
    /// Negative values clamp to 0. Decimal or exponent forms are truncated, so "1.5e3" gives 1500
    /// and "2.9" gives 2. Doubles at or beyond the long range saturate at long.MaxValue, and NaN or
    /// infinity fail.
    /// </summary>
    private static bool TryParseNumber(string? text, out long number)
    {
        number = 0;
        text = text?.Trim().Trim('"');
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
        {
            number = Math.Max(number, 0);
            return true;
        }
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var fractional) && double.IsFinite(fractional))
        {
            number = fractional <= 0 ? 0 : fractional >= 9_223_372_036_854_775_807.0 ? long.MaxValue : (long)fractional;
            return true;
        }
        return false;
    }

    private static string? FromBase64(string b64)
    {
        // Accepts URL-safe and standard alphabets, ignores whitespace and existing padding, then
        // re-pads: a 6-character remainder gets two '=' to reach 8. A length of 4n+1 can never be
        // valid base64, so it is rejected before padding.
        var base64 = new string([.. b64.Where(c => !char.IsWhiteSpace(c))]).Replace('-', '+').Replace('_', '/').TrimEnd('=');
        if (base64.Length % 4 == 1)
        {
            return null;
        }
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        var raw = new byte[base64.Length];
        if (!Convert.TryFromBase64String(base64, raw, out var count))
        {
            return null;
        }
        try
        {
            return StrictUtf8.GetString(raw, 0, count);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Text made only of characters 128–255 is treated as UTF-8 bytes that were misread as Latin-1,
    /// so "Ã©" becomes "é". Text with no high characters, or with any above 255, is returned as is,
    /// and bytes that do not form valid UTF-8 leave the original text.
    /// </summary>
    private static string RepairUtf8(string text)
    {
        if (!text.Any(c => c >= 128) || text.Any(c => c > 255))
        {
            return text;
        }
        try
        {
            return StrictUtf8.GetString(Encoding.Latin1.GetBytes(text));
        }
        catch (DecoderFallbackException)
        {
            return text;
        }
    }

    /// <summary>
    /// Expects the charset'language'percent-encoded-value form. ISO-8859-1 is decoded as Latin-1
    /// and every other charset as strict UTF-8, and a missing second quote or invalid bytes give
    /// null.
    /// </summary>
    private static string? DecodeExtendedValue(string value)
    {
        var firstQuote = value.IndexOf('\'');
        var secondQuote = firstQuote < 0 ? -1 : value.IndexOf('\'', firstQuote + 1);
        if (secondQuote < 0)
        {
            return null;
        }
        var charset = value[..firstQuote].Trim();
        var bytes = PercentDecode(value[(secondQuote + 1)..]);
        var encoding = charset.Equals("iso-8859-1", StringComparison.OrdinalIgnoreCase) ? Encoding.Latin1 : StrictUtf8;
        try
        {
            return encoding.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Percent-decoding is tried first when a '%' is present; if the bytes are not valid UTF-8, the
    /// value falls through to the mojibake repair unchanged.
    /// </summary>
    private static string DecodePlainFileName(string value)
    {
        if (value.Contains('%'))
        {
            try
            {
                return StrictUtf8.GetString(PercentDecode(value));
            }
            catch (DecoderFallbackException)
            {
            }
        }
        return RepairUtf8(value);
    }

    /// <summary>
    /// A '%' needs two hex digits before the last character to be decoded; otherwise it is kept as
    /// a literal byte. Non-ASCII characters are re-encoded as UTF-8, so mixed raw and escaped text
    /// becomes one byte stream.
    /// </summary>
    private static byte[] PercentDecode(string value)
    {
        var bytes = new List<byte>(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] == '%' && index + 2 < value.Length &&
                byte.TryParse(value.AsSpan(index + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
            {
                bytes.Add(hex);
                index += 2;
                continue;
            }
            if (value[index] < 128)
            {
                bytes.Add((byte)value[index]);
            }
            else
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(value[index].ToString()));
            }
        }
        return [.. bytes];
    }

    /// <summary>
    /// Splits on ';' outside double quotes, so a quoted filename containing ';' stays whole. A
    /// backslash inside quotes skips the next character, which keeps an escaped quote from ending
    /// the quoted run.
    /// </summary>
    private static IEnumerable<string> SplitParameters(string value)
    {
        var start = 0;
        var quoted = false;
        for (var index = 0; index < value.Length; index++)
        {
            var ch = value[index];
            if (ch == '\\' && quoted)
            {
                index++;
                continue;
            }
            if (ch == '"')
            {
                quoted = !quoted;
                continue;
            }
            if (ch == ';' && !quoted)
            {
                yield return value[start..index];
                start = index + 1;
                continue;
            }
        }
        yield return value[start..];
    }

    /// <summary>
    /// A fully quoted value loses its outer quotes and its backslash escapes; anything else only
    /// has stray quotes trimmed from the ends.
    /// </summary>
    private static string Unquote(string value)
    {
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            var unquoted = new StringBuilder(value.Length);
            for (var index = 1; index < value.Length - 1; index++)
            {
                if (value[index] == '\\' && index + 1 < value.Length - 1)
                {
                    index++;
                }
                unquoted.Append(value[index]);
            }
            return unquoted.ToString();
        }
        return value.Trim('"');
    }

    /// <summary>
    /// CRLF and lone CR become LF. Every other control character, tab included, is dropped, and the
    /// ends are trimmed.
    /// </summary>
    private static string Clean(string text)
    {
        var clean = new StringBuilder(text.Length);
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        for (var index = 0; index < normalized.Length; index++)
        {
            var ch = normalized[index];
            if (ch == '\n' || !char.IsControl(ch))
            {
                clean.Append(ch);
            }
        }
        return clean.ToString().Trim();
    }

    private static string? OneLine(string? text)
    {
        if (text is null)
        {
            return null;
        }
        // Joins the non-blank trimmed lines with single spaces, so "a\n\n b " becomes "a b".
        var line = string.Join(' ', text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return line.Length > 0 ? line : null;
    }

    /// <summary>
    /// Text longer than max keeps its first max characters, trims trailing spaces and adds an
    /// ellipsis, so a 130-character title clipped at 120 comes back as at most 121 characters.
    /// </summary>
    private static string? Clip(string? text, int max)
    {
        return text is null ? null : text.Length > max ? text[..max].TrimEnd() + "…" : text;
    }
}
