/*
 * Reads a manifest's theme node into a GardarexTheme and never rejects it: a field it cannot use falls
 * back to a default and adds a note. Parse first notes unknown and retired keys. It then builds
 * the brand list through Brand, the background through Background and the layout through Pick, all
 * adding to one notes list stored on the theme. Colours pass through GardarexColor.TryParse and are
 * kept as their Hex form. String values arrive only through Text, so over-long or non-string
 * values read as missing or wrong.
 */
using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>The kinds of background a theme may have.</summary>
public static class GardarexThemeBackgroundKinds
{
    public const string Solid = "solid";
    public const string Gradient = "gradient";
    public const string Image = "image";

    /// <summary>
    /// Pick trims and lower-cases the author's value before looking it up here, so these entries
    /// must stay lower-case to ever match.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Solid, Gradient, Image];
}

/// <summary>The layouts a theme may ask for.</summary>
public static class GardarexThemeLayouts
{
    public const string Gardarex = "gardarex";
    public const string Stickers = "stickers";

    /// <summary>
    /// The same lower-case rule applies; Parse uses Gardarex as the fallback for an unusable layout.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Gardarex, Stickers];
}

/// <summary>A theme's background: solid, a gradient of colours, or a picture file of the pack.</summary>
public sealed record GardarexThemeBackground(string Kind, IReadOnlyList<string> Colors, string? Art)
{
    /// <summary>A plain background in the brand colour.</summary>
    public static readonly GardarexThemeBackground Solid = new(GardarexThemeBackgroundKinds.Solid, Array.Empty<string>(), null);
}

/// <summary>
/// What a partner pack changes about the window.
/// </summary>
/// <remarks>
/// A theme carries up to three brand colours, a background (a solid colour, a gradient of two to four
/// colours, or a picture file of the pack) and a layout. Colours are <c>#RRGGBB</c>.
/// </remarks>
public sealed record GardarexTheme(
    IReadOnlyList<string> Brand,
    GardarexThemeBackground Background,
    string Layout = GardarexThemeLayouts.Gardarex)
{
    /// <summary>What was noted while the theme was read.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The theme a pack ships without one: the brand colour on a plain background. An unparseable brand
    /// colour leaves the brand list empty.
    /// </summary>
    public static GardarexTheme Default(string brand) => new(
        GardarexColor.TryParse(brand) is { } color ? [color.Hex] : [],
        GardarexThemeBackground.Solid);

    /// <summary>One string for the theme, for telling whether anything visible changed.</summary>
    /// <remarks>
    /// Five tokens joined by <c>|</c>: the brand colours joined with a comma, the background kind, the
    /// background colours joined with a comma, the background picture, and the layout.
    /// </remarks>
    public string Key => string.Join("|",
        string.Join(",", Brand),
        Background.Kind,
        string.Join(",", Background.Colors),
        Background.Art,
        Layout);
}

/// <summary>Reads a partner pack's theme off its manifest.</summary>
/// <remarks>
/// Reads, and never refuses a pack because of one: an unknown key, a wrong-shaped background, an art file
/// that is not there or an unparseable colour each named in the notes.
/// </remarks>
public static class GardarexThemeReader
{
    /// <summary>The most brand colours a theme is limited to.</summary>
    public const int MaxBrand = 3;

    /// <summary>The fewest and the most a gradient background takes.</summary>
    public const int MinStops = 2, MaxStops = 4;

    /// <summary>The longest piece of an author's text a note repeats back.</summary>
    const int MaxText = 40;

    /// <summary>Parses a manifest's theme node; a pack without one, or whose node is not an object, reads as its default.</summary>
    public static GardarexTheme Parse(JsonNode? node, string accent, Func<string, bool> isPicture)
    {
        // One list gathers the notes from every helper below, in the order they run: keys,
        // palette, brand, background, layout.
        var notes = new List<string>();
        if (node is not JsonObject obj)
        {
            // A missing theme adds no note; only a value that is present but not an object is
            // noted.
            if (node is not null)
            {
                notes.Add("theme is not an object; Gardarex's default theme is used");
            }

            return GardarexTheme.Default(accent) with { Notes = notes };
        }

        // Keys are scanned here only to note them; values are read by name below, so key order in
        // the object has no effect.
        foreach (var (key, _) in obj)
        {
            switch (key)
            {
                case "palette" or "background" or "layout":
                    break;
                // Retired names get their own note instead of the generic unknown-field one.
                case var unknown when Retired.Contains(unknown):
                    notes.Add($"theme.{unknown} is no longer used: Gardarex lays its window out itself; ignored");
                    break;
                default:
                    // The key is author text echoed back, so it is clipped: a 50-character key
                    // shows its first 40 characters followed by ….
                    notes.Add($"theme.{Clip(key)} is not a field Gardarex knows; ignored");
                    break;
            }
        }

        // After this note a non-object palette is read as absent, because the as-casts below yield
        // null.
        if (obj["palette"] is not null and not JsonObject)
        {
            notes.Add("theme.palette is not an object; the brand colour of the pack is used");
        }

        if (obj["palette"] is JsonObject p && p["tone"] is not null)
        {
            notes.Add("theme.palette.tone is no longer used: Gardarex picks the neutrals from the brand colour; ignored");
        }

        // Brand returns a mutable list so the accent can be added when nothing usable was given.
        var brand = Brand((obj["palette"] as JsonObject)?["brand"], notes);
        // If the accent cannot be parsed either, the brand list stays empty.
        if (brand.Count == 0 && GardarexColor.TryParse(accent) is { } fallback)
        {
            brand.Add(fallback.Hex);
        }

        var background = Background(obj["background"], isPicture, notes);
        var layout = Pick(obj["layout"], GardarexThemeLayouts.All, GardarexThemeLayouts.Gardarex, "theme.layout", notes);

        return new GardarexTheme(brand, background, layout) { Notes = notes };
    }

    /// <summary>A known field's value, or the stated default with a note when the value is not one of the known.</summary>
    static string Pick(JsonNode? node, IReadOnlyList<string> allowed, string fallback, string field, List<string> notes)
    {
        if (node is null)
        {
            return fallback;
        }

        // Example: " Stickers " becomes "stickers" and is accepted, while a number has no string
        // value, so the note shows its JSON text instead.
        var value = Text(node)?.Trim().ToLowerInvariant();
        if (value is not null && allowed.Contains(value))
        {
            return value;
        }

        notes.Add($"{field} \"{Clip(value ?? node.ToJsonString())}\" is not one of {string.Join(", ", allowed)}; \"{fallback}\" is used");
        return fallback;
    }

    /// <summary>The brand colours of a theme, in author order, with duplicates and unreadable colours dropped.</summary>
    static List<string> Brand(JsonNode? node, List<string> notes)
    {
        var list = new List<string>();
        if (node is null)
        {
            return list;
        }

        // A lone string counts as a one-colour list.
        var nodes = node is JsonArray a ? a.ToList() : [node];
        foreach (var n in nodes)
        {
            var text = Text(n);
            // A null array element also fails here and is shown as null in the note.
            if (GardarexColor.TryParse(text) is not { } color)
            {
                notes.Add($"theme.palette.brand: \"{Clip(text ?? n?.ToJsonString() ?? "null")}\" is not a #RRGGBB colour; left out");
                continue;
            }

            // The cap is tested before the duplicate test, so once three colours are kept, any
            // further readable colour, even a repeat, ends the list with this note.
            if (list.Count == MaxBrand)
            {
                notes.Add($"theme.palette.brand: at most {MaxBrand} colours; {color.Hex} and the rest are left out");
                break;
            }

            // A repeat of a Hex value already kept is dropped without a note.
            if (!list.Contains(color.Hex))
            {
                list.Add(color.Hex);
            }
        }

        return list;
    }

    /// <summary>The pack's background, or solid when it has none or it is shaped wrong; every fall-back has a note.</summary>
    /// <remarks>
    /// A picture background is a file inside the pack: <paramref name="isPicture"/> tells whether the named
    /// file is one of the pack's pictures.
    /// </remarks>
    static GardarexThemeBackground Background(JsonNode? node, Func<string, bool> isPicture, List<string> notes)
    {
        if (node is null)
        {
            return GardarexThemeBackground.Solid;
        }

        if (node is not JsonObject p)
        {
            notes.Add("theme.background is not an object; a solid brand colour is used");
            return GardarexThemeBackground.Solid;
        }

        // A missing type gives solid without a note; an unknown type gives solid with Pick's note.
        var kind = Pick(p["type"], GardarexThemeBackgroundKinds.All, GardarexThemeBackgroundKinds.Solid, "theme.background.type", notes);
        switch (kind)
        {
            case GardarexThemeBackgroundKinds.Gradient:
                var stops = new List<string>();
                var bad = false;
                // A colors value that is not an array leaves stops empty, which fails the count
                // test below.
                if (p["colors"] is JsonArray arr)
                {
                    foreach (var n in arr)
                    {
                        if (GardarexColor.TryParse(Text(n)) is { } color)
                        {
                            stops.Add(color.Hex);
                        }
                        else
                        {
                            // One unreadable stop spoils the whole gradient; it is not skipped.
                            bad = true;
                        }
                    }
                }

                // Example: three good colours give a three-stop gradient, while two good and one
                // bad, or five good, fall back to solid.
                if (bad || stops.Count is < MinStops or > MaxStops)
                {
                    notes.Add($"theme.background.colors needs {MinStops} to {MaxStops} #RRGGBB colours; a solid brand colour is used");
                    return GardarexThemeBackground.Solid;
                }

                return new GardarexThemeBackground(kind, stops, null);

            case GardarexThemeBackgroundKinds.Image:
                var art = Text(p["art"]);
                // art must be a string of at most 256 characters that the caller's isPicture
                // accepts; Fit in GardarexPartnerSlots later also measures it against the backdrop
                // slot.
                if (art is null || !isPicture(art))
                {
                    notes.Add($"theme.background.art \"{Clip(art ?? "")}\" is not a picture of the pack's assets; a solid brand colour is used");
                    return GardarexThemeBackground.Solid;
                }

                return new GardarexThemeBackground(kind, [], art);

            // Only solid reaches this branch, since Pick always returns a member of All.
            default:
                return GardarexThemeBackground.Solid;
        }
    }

    /// <summary>A node's string value of at most 256 characters, or nothing when it is anything else.</summary>
    static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) && s.Length <= 256 ? s : null;

    /// <summary>The caller's text, shortened for a note that repeats it back, with a mark that says it was shortened.</summary>
    static string Clip(string text) => text.Length <= MaxText ? text : text[..MaxText] + "…";

    /// <summary>The theme fields a pack may set; anything else is noted.</summary>
    static readonly HashSet<string> Keys = ["palette", "background", "layout"];

    /// <summary>Fields a previous build understood and that are now ignored with a note.</summary>
    static readonly HashSet<string> Retired = ["template", "font", "corners", "density", "blocks", "art", "connect", "window"];
}
