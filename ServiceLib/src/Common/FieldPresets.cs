/*
 * Matches a field's free text against a fixed list of named preset values and converts between
 * picker picks and text. The text and each preset value are reduced to a comparison key according
 * to Match: JSON compared by structure, the exact string, or a colon-separated name list. Preset
 * keys are built once, on the first lookup, and then reused. IndexOf searches those keys, HeldOf
 * and HeldNameOf map blank text to the Default sentinel, and TextOf and NameOf turn a pick back
 * into a value or a display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib.Common;

public sealed class FieldPresets
{
    // Sentinels a picker may hold for its proposed pick.
    public const int None = -1;
    public const int Default = -2;

    private readonly Lazy<object[]> _keys;

    /// <summary>
    /// Each plain value gets an empty name, and the setting is empty.
    /// </summary>
    public FieldPresets(IReadOnlyList<string> values, EPresetMatch match)
        : this(string.Empty, values.Select(value => (string.Empty, value)).ToList(), match)
    {
    }

    public FieldPresets(string setting, IReadOnlyList<(string, string)> presets, EPresetMatch match)
    {
        Setting = setting;
        Names = presets.Select(preset => preset.Item1).ToList();
        Values = presets.Select(preset => preset.Item2).ToList();
        Match = match;
        // Deferred so that parsing the preset values happens at the first IndexOf rather than at
        // construction; a preset whose key is null can never match.
        _keys = new Lazy<object[]>(() => Values.Select(KeyOf).ToArray());
    }

    public string Setting { get; }

    public IReadOnlyList<string> Names { get; }

    public IReadOnlyList<string> Values { get; }

    public EPresetMatch Match { get; }

    public static FieldPresets FinalMask { get; } = new(
        "finalMask",
        Global.FinalMaskPresets,
        EPresetMatch.Json);

    public static FieldPresets CipherSuites { get; } = new(
        "cipherSuites",
        Global.CipherSuitesPresets,
        EPresetMatch.Names);

    public static FieldPresets DialMode { get; } = new(
        "dialMode",
        Global.DialModePresets,
        EPresetMatch.Exact);

    public int IndexOf(string text)
    {
        // Null text is treated as empty, so in Json mode it fails to parse and gives None, while
        // in Exact mode it matches an empty preset value.
        var key = KeyOf(text ?? string.Empty);
        if (key is null)
        {
            return None;
        }

        var keys = _keys.Value;
        // The scan returns the first match, so when presets repeat, the lowest index wins.
        for (var i = 0; i < keys.Length; i++)
        {
            if (keys[i] is not null && SameKey(keys[i], key))
            {
                return i;
            }
        }

        return None;
    }

    public int HeldOf(string text)
        => string.IsNullOrWhiteSpace(text) ? Default : IndexOf(text);

    public string? TextOf(int pick)
    {
        if (pick == Default)
        {
            return string.Empty;
        }

        // Unlike NameOf, a None or out-of-range pick gives null here rather than an empty string.
        return pick < 0 || pick >= Values.Count ? null : Values[pick];
    }

    public string NameOf(int pick, string defaultName)
    {
        if (pick == Default)
        {
            return defaultName;
        }

        return pick < 0 || pick >= Names.Count ? string.Empty : Names[pick];
    }

    public string? HeldNameOf(string text, int? held, string defaultName)
    {
        // Blank text overrides whatever was held; otherwise a null or None held value yields a
        // null name.
        var pick = string.IsNullOrWhiteSpace(text) ? Default : held;
        return pick is null or None ? null : NameOf(pick.Value, defaultName);
    }

    /// <summary>
    /// The pattern reads as held is (null or None), so this is true only for non-blank text that
    /// matched no preset.
    /// </summary>
    public static bool AsksBeforeReplacing(string text, int? held)
        => !string.IsNullOrWhiteSpace(text) && held is null or None;

    // The form a field's text is first reduced to — what it is compared against.
    private object? KeyOf(string text)
        => Match switch
           {
               EPresetMatch.Json => JsonKeyOf(text),
               EPresetMatch.Exact => text,
               _ => text.Split(':')
                        .Select(name => name.Trim())
                        .Where(name => name.Length > 0)
                        .ToList(),
           };

    /// <summary>
    /// Keys of different kinds never compare equal; for example, " A : B:" and "A:B" both become
    /// [A, B], but [B, A] does not match them.
    /// </summary>
    private static bool SameKey(object preset, object text)
        => preset switch
           {
               JsonKey expected when text is JsonKey actual => JsonNode.DeepEquals(expected.Node, actual.Node),
               List<string> expected when text is List<string> actual => expected.SequenceEqual(actual, System.StringComparer.Ordinal),
               string expected when text is string actual => string.Equals(expected, actual, System.StringComparison.Ordinal),
               _ => false,
           };

    private static readonly JsonDocumentOptions _jsonOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
    };

    // The form of a JSON field: parsed, each object's member order set aside, so two spellings of
    // one object present identically. null when the text is not JSON at all.
    private static JsonKey? JsonKeyOf(string text)
    {
        try
        {
            // Comments in the text are skipped, and any parse failure leads to a null key.
            using var document = JsonDocument.Parse(text, _jsonOptions);
            return new JsonKey(NodeOf(document.RootElement));
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    private static JsonNode? NodeOf(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var obj = new JsonObject();
                foreach (var member in element.EnumerateObject())
                {
                    // If a property name repeats, the later value overwrites the earlier one.
                    obj[member.Name] = NodeOf(member.Value);
                }
                return obj;
            case JsonValueKind.Array:
                return new JsonArray(element.EnumerateArray().Select(NodeOf).ToArray());
            case JsonValueKind.Null:
                return null;
            case JsonValueKind.String:
                return JsonValue.Create(element.GetString());
            default:
                // Cloned because the parsed document is disposed when JsonKeyOf returns.
                return JsonValue.Create(element.Clone());
        }
    }

    private sealed record JsonKey(JsonNode? Node);
}
