/*
 * Body of a login-start request, serialised to JSON with snake_case names. device_name and
 * platform are always written, while trial_code, poll_challenge and trial_handover are left out
 * entirely when null.
 */
using System.Text.Json.Serialization;

namespace ServiceLib.Services;

public sealed record GalvimexLoginStartRequest(
    [property: JsonPropertyName("device_name")]
    string DeviceName,

    [property: JsonPropertyName("platform")]
    string Platform,

    [property: JsonPropertyName("trial_code")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TrialCode = null,

    [property: JsonPropertyName("poll_challenge")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PollChallenge = null,

    [property: JsonPropertyName("trial_handover")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? TrialHandover = null);
