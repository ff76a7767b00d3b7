using System.Globalization;

namespace ServiceLib.Aether;

/// <summary>The WARP identity operations: the command arguments the keys form builds, and the checks on them.</summary>
public static class AetherKeys
{
    /// <summary>The endpoint the enrollment calls: the consumer API.</summary>
    public const string DefaultApiHost = "api.devices.cloudflare.com";

    /// <summary>The other enrollment endpoint.</summary>
    public const string FallbackApiHost = "api.cloudflareclient.com";

    /// <summary>The options for the enrollment endpoint box.</summary>
    public static IReadOnlyList<string> ApiNameOptions { get; } = [DefaultApiHost, FallbackApiHost];

    internal const string RegisterFlag = "--register";

    /// <summary>The arguments the form's settings build.</summary>
    public static List<string> Arguments(AetherKeysSettings settings)
    {
        // The register flag and its value always come first, so KindOf, which scans from the end,
        // finds them unless a custom line repeats the flag later.
        var kind = settings.Kind;
        List<string> args = [RegisterFlag, kind.Register];

        // Each optional flag pair is added only when its trimmed text is non-empty; blank fields
        // leave the tool's own defaults in force.
        var address = Trim(settings.EnrollAddress);
        if (address.Length > 0)
        {
            args.AddRange(["--api-address", address]);
        }

        var sni = Trim(settings.ApiSni);
        if (sni.Length > 0)
        {
            args.AddRange(["--api-sni", sni]);
        }

        var host = Trim(settings.ApiHost);
        if (host.Length > 0)
        {
            args.AddRange(["--api-host", host]);
        }

        if (settings.Fragment)
        {
            args.Add("--fragment");
            // A size or delay that is blank or out of range is dropped silently here; Problem
            // reports it as InvalidFragment before a run.
            var size = AetherRange.Parse(settings.FragmentSize, AetherRange.FragmentSize);
            if (size != null)
            {
                args.AddRange(["--fragment-size", size.ToString()]);
            }

            var delay = AetherRange.Parse(settings.FragmentDelay, AetherRange.FragmentDelay);
            if (delay != null)
            {
                args.AddRange(["--fragment-delay", delay.ToString()]);
            }
        }

        if (settings.Ech)
        {
            // Requested with the resolver and domain pinned, so the built command line shows them.
            args.AddRange(["--ech", "auto"]);
            // These fallbacks match the values Store drops as defaults, so a field saved as null
            // still builds the same command line.
            args.AddRange(["--ech-dns", IfEmpty(Trim(settings.EchDns), "udp://1.1.1.1")]);
            args.AddRange(["--ech-domain", IfEmpty(Trim(settings.EchDomain), "cloudflare-ech.com")]);
        }

        // Fingerprint arguments go last, after every optional flag.
        args.AddRange(settings.Fingerprint.Arguments);
        return args;
    }

    /// <summary>The command line the settings build.</summary>
    public static string BuiltCommand(AetherKeysSettings settings) => new AetherCore(Arguments(settings), null).Command;

    /// <summary>Whether the command box holds a line other than the one the settings build.</summary>
    public static bool IsCustom(AetherKeysSettings settings) =>
        !IsBlank(settings.Command) && Trim(settings.Command) != BuiltCommand(settings);

    /// <summary>The arguments to run: the box's line when it is one, the form's otherwise.</summary>
    public static List<string> RunArguments(AetherKeysSettings settings) =>
        IsCustom(settings) ? AetherCore.ArgumentsOf(settings.Command) : Arguments(settings);

    /// <summary>The renewal the last flag in the command takes, or none.</summary>
    public static AetherKeyKind? KindOf(IReadOnlyList<string> arguments)
    {
        // Scans backwards so that the last --register wins when a custom line repeats it.
        for (var index = arguments.Count - 1; index >= 0; index--)
        {
            if (arguments[index] == RegisterFlag)
            {
                // A trailing --register with no value passes null, and OfRegister decides what
                // that yields.
                return AetherKeyKind.OfRegister(index + 1 < arguments.Count ? arguments[index + 1] : null);
            }
        }

        return null;
    }

    /// <summary>What the current settings fail, or null.</summary>
    public static AetherKeysProblem? Problem(AetherKeysSettings settings)
    {
        // The final mask is checked first, because it applies to custom and built commands alike.
        if (!AetherExit.TakesFinalMask(settings.FinalMask))
        {
            return AetherKeysProblem.InvalidFinalMask;
        }

        // A custom line skips the field checks, since the fields do not build it; it only needs a
        // --register that names a kind.
        if (IsCustom(settings))
        {
            return KindOf(RunArguments(settings)) == null ? AetherKeysProblem.InvalidCommand : null;
        }

        var address = Trim(settings.EnrollAddress);
        if (address.Length > 0 && !IsEnrollAddress(address))
        {
            return AetherKeysProblem.InvalidEnrollAddress;
        }

        var sni = Trim(settings.ApiSni);
        if (sni.Length > 0 && !Handler.Fmt.AetherFmt.IsMasqueSni(sni))
        {
            return AetherKeysProblem.InvalidApiSni;
        }

        var host = Trim(settings.ApiHost);
        if (host.Length > 0 && !Handler.Fmt.AetherFmt.IsMasqueSni(host))
        {
            return AetherKeysProblem.InvalidApiHost;
        }

        if (settings.Fragment && (!TakesRange(settings.FragmentSize, AetherRange.FragmentSize) ||
                                  !TakesRange(settings.FragmentDelay, AetherRange.FragmentDelay)))
        {
            return AetherKeysProblem.InvalidFragment;
        }

        if (settings.Ech)
        {
            var dns = Trim(settings.EchDns);
            if (dns.Length > 0 && !Handler.Fmt.AetherFmt.IsEchDns(dns))
            {
                return AetherKeysProblem.InvalidEchDns;
            }

            var domain = Trim(settings.EchDomain);
            if (domain.Length > 0 && !Handler.Fmt.AetherFmt.IsEchDomain(domain))
            {
                return AetherKeysProblem.InvalidEchDomain;
            }
        }

        return null;
    }

    /// <summary>Whether the text is a host, or a well-formed `HOST:PORT` with a bracket-wrapped IPv6 literal
    /// allowed. It proves the shape, not the address.</summary>
    public static bool IsEnrollAddress(string value)
    {
        if (IsEnrollHost(value))
        {
            return true;
        }

        // Splits at the last colon, so "[::1]:443" gives host "[::1]" and port "443".
        var colon = value.LastIndexOf(':');
        if (colon <= 0)
        {
            return false;
        }

        var host = value[..colon];
        // A host holding a colon must be a bracketed IPv6 literal; a bare "::1:443" fails here.
        if (host.Contains(':') && (!host.StartsWith('[') || !host.EndsWith(']')))
        {
            return false;
        }

        var digits = value[(colon + 1)..];
        // The digit and length check runs before int.Parse, so Parse never throws and "99999" is
        // rejected only by the range test.
        if (digits.Length is < 1 or > 5 || !digits.All(it => it is >= '0' and <= '9'))
        {
            return false;
        }

        var port = int.Parse(digits, CultureInfo.InvariantCulture);
        return port is >= 1 and <= 65535 && IsEnrollHost(host);
    }

    /// <summary>
    /// A blank range field passes, because Arguments then leaves the flag out.
    /// </summary>
    private static bool TakesRange(string text, AetherRange bounds) =>
        IsBlank(text) || AetherRange.Parse(text, bounds) != null;

    /// <summary>
    /// The port "443" only fills the endpoint shape; a host alone is accepted whichever check
    /// matches.
    /// </summary>
    private static bool IsEnrollHost(string host) =>
        AetherEndpoint.Of(host, "443") != null || Handler.Fmt.AetherFmt.IsEchDomain(host);

    private static string IfEmpty(string text, string fallback) => text.Length == 0 ? fallback : text;

    internal static bool IsBlank(string? text) => KotlinText.IsBlank(text);

    internal static string Trim(string? text) => KotlinText.TrimOrNull(text) ?? string.Empty;
}
