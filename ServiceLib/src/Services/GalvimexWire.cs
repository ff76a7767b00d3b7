/*
 * Defines the JSON shapes for an account service: starting a bot sign-in, polling it to
 * completion, and posting and reading support messages. Records map their properties to snake_case
 * names through JsonPropertyName. Two converters normalise values the server sends in more than
 * one form. Ids arrive as strings or numbers and are always held as strings, while timestamps
 * arrive as numbers, numeric strings or date strings and are held as Unix seconds. Unexpected
 * token kinds read as null instead of stopping deserialization.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServiceLib.Services;

/// <summary>
/// The two flags take their default of false when the server omits them, and the timing fields are
/// nullable doubles so that both absence and fractional values survive.
/// </summary>
public sealed record GalvimexLoginStartResponse(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("bot_url")] string BotUrl,
    [property: JsonPropertyName("expires_in")] double? ExpiresIn,
    [property: JsonPropertyName("poll_interval")] double? PollInterval,
    [property: JsonPropertyName("poll_recovery")] bool PollRecovery = false,
    [property: JsonPropertyName("trial_handover")] bool TrialHandover = false);

/// <summary>
/// The trial fields are nullable, so an absent value stays distinct from an explicit false or empty
/// one.
/// </summary>
public sealed record GalvimexLoginPollResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("subscription_url")] string? SubscriptionUrl,
    [property: JsonPropertyName("trial_attached")] bool? TrialAttached = null,
    [property: JsonPropertyName("trial_note")] string? TrialNote = null,
    [property: JsonPropertyName("trial_handover")] GalvimexTrialHandover? TrialHandover = null);

/// <summary>
/// RequestId is left out of the written JSON entirely when it is null.
/// </summary>
public sealed record GalvimexSupportPostRequest(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("request_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RequestId = null);

public sealed record GalvimexSupportPostResponse([property: JsonPropertyName("id"), JsonConverter(typeof(GalvimexFlexibleIdConverter))] string? Id);

public sealed record GalvimexSupportMessageDto(
    [property: JsonPropertyName("id"), JsonConverter(typeof(GalvimexFlexibleIdConverter))] string? Id,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("text")] string? Text,
    [property: JsonPropertyName("at"), JsonConverter(typeof(GalvimexFlexibleTimeConverter))] long? At);

public sealed class GalvimexFlexibleIdConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A number 42 becomes "42" and 1.5 becomes "1.5". The round-trip "R" format keeps
        // non-integers exact, while objects and arrays become null.
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number when reader.TryGetInt64(out var lng) => lng.ToString(CultureInfo.InvariantCulture),
            JsonTokenType.Number => reader.GetDouble().ToString("R", CultureInfo.InvariantCulture),
            JsonTokenType.Null => null,
            _ => SkipAndReturnNull(ref reader),
        };
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }

    /// <summary>
    /// Skip moves the reader past the whole nested value, which the converter contract needs so the
    /// next property is read from the right place.
    /// </summary>
    private static string? SkipAndReturnNull(ref Utf8JsonReader reader)
    {
        reader.Skip();
        return null;
    }
}

public sealed class GalvimexFlexibleTimeConverter : JsonConverter<long?>
{
    public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                var text = reader.GetString();
                // "1700000000000" is larger than 1e11, so it is treated as milliseconds and
                // becomes 1700000000. "1700000000" is kept as seconds, and zero or negative values
                // fall through to date parsing.
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric) && numeric > 0)
                {
                    return numeric > 100_000_000_000 ? numeric / 1000 : numeric;
                }

                // RFC3339 / ISO-8601 string.
                return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                    ? parsed.ToUnixTimeSeconds()
                    : null;

            case JsonTokenType.Number:
                // Zero, negative and infinite numbers are rejected as null.
                if (!reader.TryGetDouble(out var dbl) || dbl <= 0 || double.IsInfinity(dbl))
                {
                    return null;
                }

                // Unix milliseconds (>1e11) vs seconds.
                return dbl > 100_000_000_000 ? checked((long)(dbl / 1000.0)) : checked((long)dbl);

            default:
                reader.Skip();
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
    {
        // Values are written back as plain Unix seconds, and an absent value is written as JSON
        // null.
        if (value is { } seconds)
        {
            writer.WriteNumberValue(seconds);
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}

/// <summary>
/// These timestamps use the default DateTimeOffset handling rather than the flexible converter, so
/// they must arrive as ISO-8601 strings.
/// </summary>
public sealed record GalvimexTrialHandover(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("deadline")] DateTimeOffset? Deadline,
    [property: JsonPropertyName("guest_expires_at")] DateTimeOffset? GuestExpiresAt);
