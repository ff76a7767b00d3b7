/*
 * Turns a partner theme's brand and background colours into a full set of UI colours for light and
 * dark mode. Derive builds neutrals tinted with the brand's hue and forces text onto them with
 * Readable. It then fits an accent and its label with WithLabel and asks Area for the backdrop
 * behind the content. Stage builds the separate partner stage from the background alone. Every
 * partner colour first passes through AwayFromState, and gradients are judged with MinContrast,
 * which samples between stops as well as at them. Describe reruns Derive for both modes to explain
 * in sentences what changed.
 */
namespace ServiceLib;

/// <summary>
/// Derives every colour a partner palette implies, so the app never computes them itself.
/// Readability is checked against the whole span of ground a colour lies on, not just its mean,
/// and held to WCAG AA. Derived neutrals keep the brand's hue with their own, lower saturation;
/// where the brand itself fails a check it is changed only far enough to pass.
/// </summary>
public static class GardarexThemePalette {
    /// <summary>
    /// Minimum contrast ratios, always tested with &gt;=: 4.5 for anything read as text, 3.0 for
    /// controls such as the accent fill against the ground and surface.
    /// </summary>
    public const double TextContrast = 4.5;
    public const double UiContrast = 3.0;

    /// <summary>Brand colour used when a theme names none.</summary>
    public const string FallbackBrand = "#3B6CF6";

    /// <summary>
    /// The state hues protected/attention/unprotected copy lives in (green, amber, red), each with
    /// the band that counts as near it and the wider band a turned colour has to leave. A partner
    /// hue inside a band is easy to read as a state instead of as branding, so it is turned until
    /// it is outside it.
    /// </summary>
    private static readonly (GardarexColor Hue, double Distance, double DarkDistance)[] StateHues =
    [
        (GardarexColor.Parse("#3DD68C"), 20, 25),
        (GardarexColor.Parse("#F2B84B"), 20, 25),
        (GardarexColor.Parse("#FF5A3D"), 8, 12),
    ];

    // State colours for dark and light themes; Derive makes them readable on the neutrals.
    private static readonly (string Ink, string Trouble, string Off) DarkStates = ("#3DD68C", "#F2B84B", "#FF5A3D");
    /// <summary>
    /// Neither set is used as given: Derive's State passes each through Readable against that
    /// mode's ground, surface and raised, so a state colour only moves where it fails 4.5 there.
    /// </summary>
    private static readonly (string Ink, string Trouble, string Off) LightStates = ("#16804F", "#8A5A00", "#C8381F");

    /// <summary>
    /// Dark ink used on partner stages in place of pure black; StageOf also uses it as the label
    /// colour whenever the stage ink is white.
    /// </summary>
    private static readonly GardarexColor StageDarkInk = GardarexColor.Parse("#111114");

    /// <summary>
    /// Uses the narrow Distance band, while AwayFromState only accepts a turn once it clears the
    /// wider DarkDistance band. A colour at the edge of a band is therefore pushed well clear of it
    /// rather than to just outside it. For the third hue, a colour counts as near within 8 degrees
    /// but must end more than 12 degrees away.
    /// </summary>
    public static bool NearState(GardarexColor colour) => StateHues.Any(s => HueWithin(colour, s.Hue, s.Distance));

    /// <summary>The same colour turned, in its own lightness and saturation, until it is outside the bands.</summary>
    public static GardarexColor AwayFromState(GardarexColor colour)
    {
        // Colours outside every band come back unchanged and equal to the input. Describe's turned
        // != colour test and Derive's accentColour == fill loop exit both depend on this.
        if (!NearState(colour))
        {
            return colour;
        }
        var (hue, sat, lg) = colour.Hsl;
        // Tries 3, 6, … 120 degrees, minus before plus, so the smallest turn that clears every
        // wide band wins. The turn is made in HSL hue while the bands are measured in OKLCH hue,
        // so each candidate is retested rather than the turn being computed.
        for (var step = 3; step <= 120; step += 3)
        {
            // Both directions at each step.
            foreach (var sign in new[] { -1, 1 })
            {
                var turned = GardarexColor.FromHsl(hue + (sign * step), sat, lg);
                if (!StateHues.Any(s => HueWithin(turned, s.Hue, s.DarkDistance)))
                {
                    return turned;
                }
            }
        }
        // When no turn up to 120 degrees either way clears the bands, the original colour is
        // returned and stays near a state.
        return colour;
    }

    /// <summary>A greyish colour has no hue to speak of, so states cannot be read from it.</summary>
    private static bool HueWithin(GardarexColor colour, GardarexColor state, double degrees)
    {
        var (chroma, oh) = colour.Oklch;
        // Below 0.04 OKLCH chroma a colour counts as grey and is never inside a band, so
        // AwayFromState leaves greys and near-greys alone.
        if (chroma < 0.04)
        {
            return false;
        }
        // Shortest way round the hue circle. For hues 350 and 10 the gap is 340, and min(340, 20)
        // = 20, so that pair is inside a 20-degree band.
        var gap = Math.Abs(oh - state.Oklch.Item2) % 360;
        return Math.Min(gap, 360 - gap) <= degrees;
    }

    /// <summary>
    /// Keeps <paramref name="colour"/>'s hue and saturation and moves its lightness only far enough
    /// to read on every one of <paramref name="grounds"/>: darker where the grounds are light on
    /// average, lighter where they are dark; black or white when no step does it.
    /// </summary>
    public static GardarexColor Readable(GardarexColor colour, IReadOnlyList<GardarexColor> grounds, double min = TextContrast)
    {
        // A colour that already reads on every ground is returned untouched.
        if (grounds.All(g => GardarexColor.Contrast(colour, g) >= min))
        {
            return colour;
        }
        // Direction comes from the grounds' mean relative luminance. Around 0.18, black and white
        // give about equal contrast: 1.05 / 0.23 and 0.23 / 0.05 are both near 4.58. Above that,
        // darker text gains contrast; below it, lighter text does.
        var darken = grounds.Average(g => g.Luminance) > 0.18;
        var (hue, sat, lg) = colour.Hsl;
        // Up to a hundred 0.01 steps of HSL lightness, and the first step that passes on every
        // ground wins, so the colour moves as little as possible.
        for (var step = 1; step <= 100; step++)
        {
            var lightness = lg + ((darken ? -1 : 1) * step * 0.01);
            var candidate = GardarexColor.FromHsl(hue, sat, lightness);
            if (grounds.All(g => GardarexColor.Contrast(candidate, g) >= min))
            {
                return candidate;
            }
        }
        // Pure black or white when no lightness in the chosen direction passes; the result is not
        // rechecked.
        return darken ? GardarexColor.Black : GardarexColor.White;
    }

    /// <summary>One ground, one text.</summary>
    public static GardarexColor Readable(GardarexColor colour, GardarexColor ground, double min = TextContrast)
        => Readable(colour, [ground], min);

    /// <summary>
    /// Moves the colour's OK lightness, keeping its chroma and hue, until it reads on that one
    /// ground; black or white when no step does it.
    /// </summary>
    public static GardarexColor ReadableOn(GardarexColor colour, GardarexColor ground, double min = TextContrast)
    {
        if (GardarexColor.Contrast(colour, ground) >= min)
        {
            return colour;
        }
        // Picks the direction by whichever of black or white contrasts more with this ground,
        // rather than by Readable's luminance threshold. Steps are in OKLCH lightness with chroma
        // and hue fixed, unlike Readable's HSL steps.
        var darken = GardarexColor.Contrast(GardarexColor.Black, ground) >= GardarexColor.Contrast(GardarexColor.White, ground);
        var (chroma, hue) = colour.Oklch;
        var lightness = colour.OkLightness;
        for (var step = 1; step <= 100; step++)
        {
            var candidate = GardarexColor.FromOklch(lightness + ((darken ? -1 : 1) * step * 0.01), chroma, hue);
            if (GardarexColor.Contrast(candidate, ground) >= min)
            {
                return candidate;
            }
        }
        return darken ? GardarexColor.Black : GardarexColor.White;
    }

    /// <summary>
    /// The stage a partner's background stands on: for an image, a scrim that makes the ink read
    /// over any pixel; for a gradient, its stops (deepened in dark mode) and, only when needed, a
    /// veil that brings the ink to AA along the whole gradient. Null for any other background.
    /// </summary>
    public static GardarexPartnerStage? Stage(GardarexTheme theme, bool dark)
    {
        // Background.Kind is matched as an exact string. An "image" with no Art, and any other
        // kind, fall through to null.
        switch (theme.Background.Kind)
        {
            case "image" when theme.Background.Art is not null:
            {
                // Dark mode puts white ink under a black scrim, light mode StageDarkInk under a
                // white one. ScrimAlpha tests over pure black and pure white so the ink reads over
                // any pixel of the art.
                var ink = dark ? GardarexColor.White : StageDarkInk;
                var scrim = dark ? GardarexColor.Black : GardarexColor.White;
                var alpha = ScrimAlpha(scrim, [ink]);
                return StageOf("image", [scrim.Hex], theme.Background.Art, scrim.WithAlpha(alpha), ink);
            }
            case "gradient":
            {
                // Takes the background colours when there are at least two, otherwise the first
                // two brand colours. Unparsable entries are dropped and each stop is turned away
                // from the state hues.
                var stops = (theme.Background.Colors.Count >= 2
                        ? theme.Background.Colors
                        : theme.Brand.Take(2).ToList())
                    .Select(GardarexColor.TryParse)
                    .OfType<GardarexColor>()
                    .Select(AwayFromState)
                    .ToList();
                if (stops.Count == 0)
                {
                    return null;
                }
                // A single usable colour is doubled into a flat two-stop gradient, so the midpoint
                // sampling in MinContrast always has a pair.
                if (stops.Count == 1)
                {
                    stops.Add(stops[0]);
                }
                if (dark)
                {
                    // Edges deepened to a ceiling, the first stop a little less than the rest.
                    stops = stops.Select((c, i) =>
                    {
                        var (chroma, hue) = c.Oklch;
                        // OK lightness is scaled by 0.78, then capped at 0.78 for the first stop
                        // and 0.72 for the rest; only later stops lose chroma, by 5 percent. At
                        // lightness 1.0 the first stop becomes 0.78 and later stops 0.72; at 0.9
                        // every stop becomes 0.702.
                        return GardarexColor.FromOklch(Math.Min(c.OkLightness * 0.78, i == 0 ? 0.78 : 0.72), i == 0 ? chroma : chroma * 0.95, hue);
                    }).ToList();
                }
                // Each ink is scored by its worst contrast anywhere along the gradient, midpoints
                // included. The higher score wins, and a tie goes to white.
                var whiteMin = MinContrast(GardarexColor.White, stops);
                var inkMin = MinContrast(StageDarkInk, stops);
                var ink = whiteMin >= inkMin ? GardarexColor.White : StageDarkInk;
                string? glass = null;
                var seen = stops;
                // A veil is only computed when neither ink reaches 4.5 on its own.
                if (Math.Max(whiteMin, inkMin) < TextContrast)
                {
                    // The lightest veil of the opposite colour that brings the ink to AA everywhere.
                    var veil = Opposite(ink);
                    // Steps the veil's opacity in 1/255 increments and keeps the first that brings
                    // the ink to 4.5 on every veiled stop and midpoint. seen becomes those veiled
                    // stops, so StageOf measures the chip and body on what is actually shown. When
                    // no step passes, glass stays null and seen stays the raw stops.
                    for (var step = 1; step <= 255; step++)
                    {
                        var alpha = step / 255d;
                        var washed = stops.Select(s => veil.Over(s, alpha)).ToList();
                        if (MinContrast(ink, washed) >= TextContrast)
                        {
                            glass = veil.WithAlpha(alpha);
                            seen = washed;
                            break;
                        }
                    }
                }
                // The stops handed on are unveiled; the veil travels separately as glass.
                return StageOf("gradient", stops.Select(c => c.Hex).ToList(), null, glass, ink, seen);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Anything other than exact white maps to white, so StageDarkInk's opposite is white.
    /// </summary>
    private static GardarexColor Opposite(GardarexColor ink) => ink == GardarexColor.White ? GardarexColor.Black : GardarexColor.White;

    private static GardarexPartnerStage StageOf(string kind, IReadOnlyList<string> stops, string? art, string? scrim, GardarexColor ink, IReadOnlyList<GardarexColor>? seen = null)
    {
        var whiteInk = ink == GardarexColor.White;
        // Chip tint strength: 16 percent of white ink, or 8 percent of dark ink.
        var chip = whiteInk ? 0.16 : 0.08;
        // A chip tinted with the ink is used only where the ink still reads on it over every
        // measured ground; otherwise the chip is filled with the opposite colour.
        var fill = seen is null || MinContrast(ink, seen.Select(s => ink.Over(s, chip)).ToList()) < TextContrast
            ? Opposite(ink).WithAlpha(whiteInk ? 0.22 : 0.3)
            : ink.WithAlpha(chip);
        // With no measured grounds, as on an image stage, the body text is the ink itself;
        // otherwise Softer mixes it toward the middle stop.
        var body = seen is null ? ink : Softer(ink, seen);
        // The last value is the colour for text placed on the ink: StageDarkInk when the ink is
        // white, white otherwise.
        return new GardarexPartnerStage(kind, stops, art, scrim, ink.Hex, body.Hex, fill, ink.Hex, whiteInk ? StageDarkInk.Hex : GardarexColor.White.Hex);
    }

    /// <summary>
    /// Every colour of the theme for one mode: neutrals in the brand's hue, text readable on all of
    /// them, the accent and its label, the area behind the content and the state colours.
    /// </summary>
    public static GardarexThemeColors Derive(GardarexTheme theme, bool dark, string? accent = null)
    {
        // A parsable accent replaces the first brand colour, or becomes the only one. The later
        // brand colours are kept for secondary.
        var brands = theme.Brand.Select(GardarexColor.TryParse).OfType<GardarexColor>().ToList();
        if (GardarexColor.TryParse(accent) is { } chosen)
        {
            if (brands.Count == 0)
            {
                brands.Add(chosen);
            }
            else
            {
                brands[0] = chosen;
            }
        }
        if (brands.Count == 0)
        {
            brands.Add(GardarexColor.Parse(FallbackBrand));
        }
        // Every brand colour is turned away from the state hues before the neutrals, accent or
        // area use it.
        brands = brands.Select(AwayFromState).ToList();
        var brand = brands[0];
        var (hue, brandSat, _) = brand.Hsl;
        // Neutrals keep the brand's hue with a saturation of their own, none for a grey brand.
        var sat = (brandSat < 0.08 ? 0 : 0.07) * (dark ? 1 : 0.85);

        // Every neutral shares the brand's HSL hue; each role sets its own lightness and a
        // fraction of the neutral saturation.
        GardarexColor Tone(double lightness, double satFactor = 1) => GardarexColor.FromHsl(hue, sat * satFactor, lightness);

        GardarexColor ground, surface, raised, border, ink, soft, muted;
        if (dark)
        {
            // Dark lightness ladder: ground 0.075, surface 0.115, raised 0.16, border 0.215, then
            // text at 0.95, 0.8 and 0.66. These are starting points; the text values are moved
            // below if they fail.
            ground = Tone(0.075);
            surface = Tone(0.115);
            raised = Tone(0.16);
            border = Tone(0.215, 0.8);
            ink = Tone(0.95, 0.35);
            soft = Tone(0.8, 0.4);
            muted = Tone(0.66, 0.4);
        }
        else
        {
            // In light mode the surface (0.995) is lighter than the ground (0.95), and raised
            // (0.915) is darker than both.
            ground = Tone(0.95);
            surface = Tone(0.995);
            raised = Tone(0.915);
            border = Tone(0.855, 0.8);
            ink = Tone(0.1, 0.5);
            soft = Tone(0.3, 0.5);
            muted = Tone(0.42, 0.5);
        }
        // Text must read on all three fill levels. The border is not a text ground and is not
        // checked.
        GardarexColor[] neutrals = [ground, surface, raised];
        ink = Readable(ink, neutrals, TextContrast);
        soft = Readable(soft, neutrals, TextContrast);
        muted = Readable(muted, neutrals, TextContrast);

        string State(string hex) => Readable(GardarexColor.Parse(hex), neutrals, TextContrast).Hex;

        // The accent has to stand out from the ground and carry a readable label, and must not
        // drift into a state band while being adjusted for either.
        var accentColour = brand;
        var onAccent = ink;
        // Each round brings the accent to 3.0 against the ground and surface, lets WithLabel pair
        // or move it for a 4.5 label, then turns it away from the state hues. If the turn changed
        // nothing the loop stops; otherwise the turn may have broken contrast, so the loop
        // repeats, up to six rounds.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            // Label candidates are, in dark mode, the ink (light) or the ground (dark); in light
            // mode, the surface (light) or the ink (dark).
            var (fill, label) = WithLabel(Readable(accentColour, [ground, surface], UiContrast), dark ? ink : surface, dark ? ground : ink, ground);
            onAccent = label;
            accentColour = AwayFromState(fill);
            if (accentColour == fill)
            {
                break;
            }
        }
        // Starts from the turned brand, not the adjusted accent, and needs text contrast on every
        // neutral.
        var accentText = Readable(brand, neutrals, TextContrast);
        // The second brand colour when there is one, needing only UI contrast on the surface and
        // raised levels.
        var secondary = Readable(brands.Count > 1 ? brands[1] : brand, [surface, raised], UiContrast);
        var area = Area(theme, dark, brands, ground, ink, soft, muted, surface, accentColour);
        var states = dark ? DarkStates : LightStates;
        return new GardarexThemeColors(dark, ground.Hex, surface.Hex, raised.Hex, border.Hex, ink.Hex, soft.Hex, muted.Hex,
            accentColour.Hex, onAccent.Hex, accentText.Hex, secondary.Hex, area,
            State(states.Ink), State(states.Trouble), State(states.Off), hue, sat);
    }

    /// <summary>
    /// A fill and the better of two labels for it; when neither reads, the fill is moved (darker
    /// on a light ground, lighter on a dark one) until the label for that ground does.
    /// </summary>
    private static (GardarexColor Fill, GardarexColor Label) WithLabel(GardarexColor fill, GardarexColor light, GardarexColor darkInk, GardarexColor ground)
    {
        // The label is whichever candidate contrasts more with the fill; on a tie the light one is
        // used.
        var label = GardarexColor.Contrast(light, fill) >= GardarexColor.Contrast(darkInk, fill) ? light : darkInk;
        if (GardarexColor.Contrast(label, fill) >= TextContrast)
        {
            return (fill, label);
        }
        // When neither label reads, the direction comes from the ground's luminance rather than
        // the fill's. Above 0.18 the fill darkens under the light label; otherwise it lightens
        // under the dark one, and only that label is tested.
        var darken = ground.Luminance > 0.18;
        var ink = darken ? light : darkInk;
        var (hue, sat, lightness) = fill.Hsl;
        for (var step = 1; step <= 100; step++)
        {
            var candidate = GardarexColor.FromHsl(hue, sat, lightness + ((darken ? -1 : 1) * step * 0.01));
            if (GardarexColor.Contrast(ink, candidate) >= TextContrast)
            {
                return (candidate, ink);
            }
        }
        // Black or white fill when no step passes, returned without a further check.
        return (darken ? GardarexColor.Black : GardarexColor.White, ink);
    }

    /// <summary>The area behind the content: an image under a scrim, or a gradient or solid the text reads on.</summary>
    private static GardarexThemeArea Area(GardarexTheme theme, bool dark, IReadOnlyList<GardarexColor> brands, GardarexColor ground, GardarexColor ink,
        GardarexColor soft, GardarexColor muted, GardarexColor surface, GardarexColor accent)
    {
        var white = GardarexColor.White;
        var (groundHue, groundSat, _) = ground.Hsl;
        // A very dark colour in the ground's hue (lightness 0.07, saturation at most 0.25),
        // competing with white as the area text.
        var deep = GardarexColor.FromHsl(groundHue, Math.Min(0.25, groundSat + 0.05), 0.07);
        // Surface glass is at least 86 percent opaque, or more when ScrimAlpha needs it so ink,
        // soft and muted read over black and white.
        var glass = GlassOver(surface, [ink, soft, muted]);
        if (theme.Background.Kind == "image")
        {
            // The image scrim is the ground in dark mode and the surface in light mode. Its
            // opacity is fitted to the ink and soft text, and the accent is refitted against the
            // scrim.
            var scrim = dark ? ground : surface;
            var alpha = ScrimAlpha(scrim, [ink, soft]);
            var (fill, label) = WithLabel(accent, dark ? ink : surface, dark ? ground : ink, scrim);
            return new GardarexThemeArea("image", [scrim.Hex], scrim.WithAlpha(alpha), ink.Hex, soft.Hex, fill.Hex, label.Hex, glass);
        }
        // Only a gradient of two or more colours yields several stops. Everything else is a single
        // stop from the first brand colour, which becomes "solid" below.
        List<GardarexColor> stops = theme.Background.Kind == "gradient" && theme.Background.Colors.Count >= 2
            ? theme.Background.Colors.Select(GardarexColor.TryParse).OfType<GardarexColor>().Select(AwayFromState).ToList()
            : new List<GardarexColor> { brands[0] };
        if (stops.Count == 0)
        {
            stops.Add(brands[0]);
        }
        if (dark)
        {
            // In dark mode, any stop above HSL lightness 0.42 is pulled down to 0.42 and then
            // turned away from states again, since the new lightness can move its OKLCH hue.
            stops = stops.Select(c => c.Hsl.Item3 > 0.42 ? AwayFromState(c.WithLightness(0.42)) : c).ToList();
        }
        // White or deep, whichever has the better worst-case contrast along the stops. The sort is
        // stable, so a tie keeps white.
        var text = new[] { white, deep }.OrderByDescending(c => MinContrast(c, stops)).First();
        var lighten = text == deep;
        // While the text is still under 4.5, every stop moves 0.01 HSL lightness away from it, up
        // to a hundred times. Stops lighten under deep text and darken under white, and are
        // re-turned from the state hues at each step.
        for (var step = 0; step < 100 && MinContrast(text, stops) < TextContrast; step++)
        {
            stops = stops.Select(c => AwayFromState(c.WithLightness(c.Hsl.Item3 + (lighten ? 0.01 : -0.01)))).ToList();
        }
        var softText = Softer(text, stops);
        // The brand colour for this area is made readable against the chosen text colour, not
        // against the stops.
        var brandText = Readable(brands[0], text, TextContrast);
        return new GardarexThemeArea(stops.Count > 1 ? "gradient" : "solid", stops.Select(c => c.Hex).ToList(), null,
            text.Hex, softText.Hex, text.Hex, brandText.Hex, glass);
    }

    /// <summary>The lowest contrast of <paramref name="text"/> over every stop and three points between neighbouring stops.</summary>
    public static double MinContrast(GardarexColor text, IReadOnlyList<GardarexColor> stops)
    {
        // An empty list returns double.MaxValue. Three stops give 3 direct samples plus 3 mixes in
        // each of 2 gaps, 9 in all.
        var min = double.MaxValue;
        for (var index = 0; index < stops.Count; index++)
        {
            min = Math.Min(min, GardarexColor.Contrast(text, stops[index]));
            if (index + 1 < stops.Count)
            {
                for (var t = 0.25; t < 1; t += 0.25)
                {
                    min = Math.Min(min, GardarexColor.Contrast(text, stops[index].Mix(stops[index + 1], t)));
                }
            }
        }
        return min;
    }

    /// <summary>The ink mixed toward the middle stop as far as still reads with some margin; the ink itself otherwise.</summary>
    private static GardarexColor Softer(GardarexColor ink, IReadOnlyList<GardarexColor> stops)
    {
        // The middle stop is at index Count / 2: the second of two stops, or the second of three.
        var middle = stops[stops.Count / 2];
        // Tries mixes from 0.4 down in 0.02 steps and keeps the largest whose worst contrast is
        // still 4.7, a 0.2 margin above 4.5.
        for (var amount = 0.4; amount > 0; amount -= 0.02)
        {
            var candidate = ink.Mix(middle, amount);
            if (MinContrast(candidate, stops) >= 4.7)
            {
                return candidate;
            }
        }
        return ink;
    }

    /// <summary>The lightest opacity of <paramref name="scrim"/> at which every text reads over both black and white beneath it.</summary>
    public static double ScrimAlpha(GardarexColor scrim, IReadOnlyList<GardarexColor> texts)
    {
        // Starts at 77/255, about 0.30, so a scrim is never fainter than that even when less would
        // read. The first passing step wins, and 1 is returned when none below 255/255 passes.
        for (var step = 77; step < 255; step++)
        {
            var alpha = step / 255d;
            if (texts.All(t => GardarexColor.Contrast(t, scrim.Over(GardarexColor.Black, alpha)) >= TextContrast
                               && GardarexColor.Contrast(t, scrim.Over(GardarexColor.White, alpha)) >= TextContrast))
            {
                return alpha;
            }
        }
        return 1;
    }

    private static string GlassOver(GardarexColor surface, IReadOnlyList<GardarexColor> texts)
        => surface.WithAlpha(Math.Max(0.86, ScrimAlpha(surface, texts)));

    /// <summary>What Gardarex changes about a partner's colours, and why, in plain sentences.</summary>
    public static IReadOnlyList<string> Describe(GardarexTheme theme)
    {
        // Lists, for every brand and background colour, any turn away from the state hues, then
        // compares Derive's output for each mode against the turned first brand.
        var notes = new List<string>();
        foreach (var text in theme.Brand.Concat(theme.Background.Colors))
        {
            if (GardarexColor.TryParse(text) is { } colour)
            {
                var turned = AwayFromState(colour);
                if (turned != colour)
                {
                    notes.Add(text + " is close to one of Gardarex's state colours (protected, attention, unprotected); Gardarex uses " + turned.Hex + " instead");
                }
            }
        }
        foreach (var dark in new[] { false, true })
        {
            var colors = Derive(theme, dark);
            // Mirrors how Derive picks its first brand when no accent is given, which is how
            // Describe calls it.
            var brand = AwayFromState(theme.Brand.Select(GardarexColor.TryParse).FirstOrDefault(c => c is not null) ?? GardarexColor.Parse(FallbackBrand));
            var mode = dark ? "dark" : "light";
            if (colors.Accent != brand.Hex)
            {
                notes.Add($"{mode}: buttons use {colors.Accent} instead of {brand.Hex}, so they stand out from the ground and their label reads");
            }
            // The two results are compared as Hex strings, so a note is written whenever the text
            // colour had to move at all.
            if (colors.AccentText != brand.Hex)
            {
                notes.Add(mode + ": where the brand colour is text, it is " + colors.AccentText);
            }
        }
        return notes;
    }
}
