/*
 * Data shapes for a private API. PrivateApiEnvelope reads the shared { ret, msg, data } reply by
 * hand from a JsonDocument, keeping the data object as raw text. DataAs then decodes that text
 * into a specific payload, such as PrivateLoginFailureData or PrivateEntryModel. A login failure
 * can carry a PrivateCaptchaField describing the offered challenge. The challenge served for it is
 * a PrivateCaptchaChallenge, whose image is decoded from a data URI, and PrivateGeetestRequest
 * carries such a challenge to a detector and brings its result back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceLib.Common;

#nullable enable

namespace ServiceLib.Models.Dto;

/// <summary>
/// Machine projection of the private API envelope `{ ret, msg, data }`.
///
/// Callers branch on `ret`; `msg` is display text only. Parsing is explicit and culture-invariant,
/// so a backend change of the envelope key casing fails visibly instead of silently defaulting.
/// </summary>
public sealed class PrivateApiEnvelope
{
    /// <summary>
    /// 0 both when the reply says 0 and when "ret" is present but cannot be read as an integer.
    /// </summary>
    public int Ret { get; init; }

    public string? Msg { get; init; }

    /// <summary>
    /// Read from the "retry_after" key; null when that key is absent or not an integer-like value.
    /// </summary>
    public int? RetryAfter { get; init; }

    /// <summary>The raw `data` object (`null` when absent). Multi-phase endpoints decode a dedicated model from it.</summary>
    public string? DataJson { get; init; }

    /// <summary>
    /// Parses a JSON object carrying `ret`; `null` when the body is not the envelope
    /// (an HTML gateway page, a proxy error, or a transport failure) so callers fall back to the
    /// transport status instead of a misleading API code.
    /// </summary>
    public static PrivateApiEnvelope? Parse(string? body)
    {
        try
        {
            // A null body is parsed as an empty string, which is not valid JSON, so it ends in the
            // JsonException branch and returns null.
            using var document = JsonDocument.Parse(body ?? string.Empty);
            var root = document.RootElement;
            // A root that is not an object, or an object lacking "ret", means the body is not this
            // envelope.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ret", out var ret))
            {
                return null;
            }

            return new PrivateApiEnvelope
            {
                Ret = ReadInt(ret) ?? 0,
                Msg = root.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String ? msg.GetString() : null,
                RetryAfter = root.TryGetProperty("retry_after", out var retryAfter) ? ReadInt(retryAfter) : null,
                DataJson = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object ? data.GetRawText() : null
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null without deserializing when the reply had no data object; otherwise the caller
    /// picks T for the payload it expects.
    /// </summary>
    public T? DataAs<T>() where T : class => DataJson is null ? null : JsonUtils.Deserialize<T>(DataJson);

    /// <summary>
    /// Accepts an integer in either JSON form, so "42" and 42 both give 42. A number that does not
    /// fit Int32, such as 3.7 or 1e12, falls to the double arm, where 3.7 truncates to 3 and 1e12
    /// is clamped to int.MaxValue. Arms are tried in order, so the exact Int32 read wins when it
    /// succeeds.
    /// </summary>
    private static int? ReadInt(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String when int.TryParse(value.GetString(), out var text) => text,
        JsonValueKind.Number when value.TryGetInt32(out var number) => number,
        JsonValueKind.Number when value.TryGetDouble(out var fractional)
            => (int)Math.Clamp(fractional, int.MinValue, int.MaxValue),
        _ => null
    };
}

/// <summary>
/// Slider challenge offer on a CAPTCHA_REQUIRED envelope: identifies the provider and the
/// challenge endpoint. Unknown provider types stay unsupported rather than guessed.
/// </summary>
public class PrivateCaptchaField
{
    /// <summary>
    /// The Type values that IsSupported accepts.
    /// </summary>
    public const string ImageType = "image_captcha";
    public const string GeetestType = "geetest";

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("fetch_api")]
    public string FetchApi { get; set; }

    [JsonPropertyName("params")]
    public List<string> Params { get; set; }

    [JsonPropertyName("key_param")]
    public string KeyParam { get; set; }

    [JsonPropertyName("site_key")]
    public string SiteKey { get; set; }

    [JsonPropertyName("submit_to")]
    public string SubmitTo { get; set; }

    /// <summary>
    /// True only for the two known provider types with a non-empty FetchApi; any other type stays
    /// unsupported.
    /// </summary>
    public bool IsSupported => Type is ImageType or GeetestType && FetchApi.IsNotEmpty();
}

/// <summary>Payload of a failed login-response envelope (data may be absent).</summary>
public class PrivateLoginFailureData
{
    [JsonPropertyName("captcha_required")]
    public bool CaptchaRequired { get; set; }

    /// <summary>
    /// Null when the reply carries no captcha object.
    /// </summary>
    [JsonPropertyName("captcha")]
    public PrivateCaptchaField? Captcha { get; set; }
}

/// <summary>
/// Served challenge object of the slider flow. Geetest-only fields (`gt`, `challenge`, `success`,
/// `new_captcha`) are inert for the image provider.
/// </summary>
public class PrivateCaptchaChallenge
{
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("captcha_key")]
    public string CaptchaKey { get; set; }

    [JsonPropertyName("img")]
    public string Img { get; set; }

    [JsonPropertyName("expire")]
    public int Expire { get; set; }

    [JsonPropertyName("gt")]
    public string Gt { get; set; }

    [JsonPropertyName("challenge")]
    public string Challenge { get; set; }

    [JsonPropertyName("success")]
    public int Success { get; set; }

    [JsonPropertyName("new_captcha")]
    public bool NewCaptcha { get; set; }

    /// <summary>Decoded `img` data URI (`data:image/jpeg;base64,`…); null when absent or malformed (image provider only).</summary>
    public byte[]? ImageBytes()
    {
        // Index of the first comma, which separates the data-URI header from the payload; -1 when
        // Img is null.
        var index = Img?.IndexOf(',') ?? -1;
        // The header must start with "data:image/" and end with ";base64", both matched
        // case-insensitively. "data:image/png;base64,AAAA" passes and decodes "AAAA", while a
        // plain URL or a header without ";base64" gives null.
        if (Img == null || index < 0 || !Img.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
            || !Img[..index].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        try
        {
            return Convert.FromBase64String(Img[(index + 1)..]);
        }
        catch (FormatException)
        {
            // A payload that is not valid base64 also yields null instead of throwing.
            return null;
        }
    }
}

/// <summary>
/// Geetest detector handoff: the served challenge in, the detector result out.
/// `Result` is null when the user cancels.
/// </summary>
public class PrivateGeetestRequest
{
    /// <summary>
    /// Being required and init-only, the challenge must be given when the request is built and
    /// cannot be replaced afterwards.
    /// </summary>
    public required PrivateCaptchaChallenge Challenge { get; init; }

    /// <summary>`geetest_challenge`/`geetest_validate`/`geetest_seccode` on pass.</summary>
    public Dictionary<string, string>? Result { get; set; }

    public string? Error { get; set; }
}

/// <summary>
/// Payload of a successful entry decision. The board URL comes in the body, not in a Location header.
/// </summary>
public class PrivateEntryModel
{
    [JsonPropertyName("url")]
    public string Url { get; set; }

    /// <summary>
    /// User intent the backend accepted: "subscription" for a subscription-preparation
    /// blocker, "source" for a source-card blocker, null for the generic account surface.
    /// </summary>
    [JsonPropertyName("to")]
    public string To { get; set; }
}
