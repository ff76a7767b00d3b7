using ServiceLib.Models.Entities;
using System.Text;

namespace ServiceLib.Aether;

/// <summary>
/// The command an Aether core runs, parsed once.
/// </summary>
/// <remarks>
/// Equality is the sequence of its arguments and its exit policy.
/// </remarks>
public sealed record AetherCore
{
    public const string CommandName = "aether";

    public AetherCore(
        IReadOnlyList<string> arguments,
        AetherExit? exit = null)
    {
        Arguments = arguments;
        Exit = exit ?? AetherExit.Plain;
    }

    private readonly IReadOnlyList<string> _arguments = [];

    public IReadOnlyList<string> Arguments
    {
        get => _arguments;
        // The copy keeps a caller's list from changing the command after the fact, so equality and
        // the hash stay stable.
        init => _arguments = Array.AsReadOnly([.. value]);
    }

    private readonly AetherExit _exit;

    public AetherExit Exit
    {
        get => _exit;
        init => _exit = value;
    }

    /// <summary>
    /// A command with no readable listener port falls back to 10819.
    /// </summary>
    public int Port => AetherArguments.ListenerPortOf(Arguments) ?? AetherPorts.DefaultListenPort;

    /// <summary>
    /// Every port the core binds, in listener order.
    /// </summary>
    public List<int> Ports =>
        [.. PortsOf(BoundListeners()).Distinct()];

    /// <summary>
    /// A port bound twice within the same listener group, or `null` when there is none.
    /// </summary>
    public int? SharedPort
    {
        get
        {
            // A port counts as shared only inside one group; under a standalone mode the two
            // groups both hold --bind, and that is not a clash.
            foreach (var group in ListenerGroups())
            {
                var seen = new HashSet<int>();
                foreach (var port in PortsOf(group))
                {
                    if (!seen.Add(port))
                    {
                        return port;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The first bound listener whose address is not a socket address.
    /// </summary>
    /// <remarks>
    /// An HTTP listener may also be left empty or set to `off`.
    /// </remarks>
    public string? InvalidListener => BoundListeners()
        .FirstOrDefault(flag =>
        {
            var address = AetherArguments.ListenerAddressAfter(Arguments, flag);
            return address is not null
                   && !AetherArguments.IsSocketAddress(address)
                   && !(HttpListeners.Contains(flag) && address is "" or "off");
        });

    /// <summary>
    /// The main listener, when its host does not reach loopback.
    /// </summary>
    public string? UnreachableListener
    {
        get
        {
            var flag = AetherArguments.ListenerFlagOf(Arguments);
            var address = AetherArguments.ListenerAddressAfter(Arguments, flag);
            // A malformed address is left to InvalidListener, so this reports only a well-formed
            // one whose host misses loopback.
            if (address is null
                || !AetherArguments.IsSocketAddress(address)
                || AetherArguments.ReachesLoopback(address[..address.LastIndexOf(':')], DualStack))
            {
                return null;
            }

            return flag;
        }
    }

    /// <summary>
    /// The command's listeners, named flag and all: what can hold a port.
    /// </summary>
    private static readonly string[] Listeners =
        ["--bind", "--tor-bind", "--psiphon-bind", "--http-proxy", "--tor-http", "--psiphon-http"];

    /// <summary>
    /// The HTTP listeners, which may be left empty or set to `off`.
    /// </summary>
    private static readonly HashSet<string> HttpListeners = ["--http-proxy", "--tor-http", "--psiphon-http"];

    /// <summary>
    /// The ports of the given listeners, in order.
    /// </summary>
    /// <remarks>
    /// A listener the command omits falls back to its default port.
    /// </remarks>
    private IEnumerable<int> PortsOf(IEnumerable<string> listeners)
    {
        foreach (var listener in listeners)
        {
            // A listener present with an unreadable value yields null and binds nothing, where an
            // omitted one takes its default.
            var port = Arguments.Contains(listener)
                ? AetherArguments.PortAfter(Arguments, listener)
                : AetherArguments.DefaultListenerPorts.TryGetValue(listener, out var fallback) ? fallback : null;

            // Port 0 is left out of the bound ports and of clash checks.
            if (port is { } bound and not 0)
            {
                yield return bound;
            }
        }
    }

    /// <summary>
    /// Off Windows a host may be taken to reach loopback over both IPv4 and IPv6.
    /// </summary>
    private static readonly bool DualStack = !OperatingSystem.IsWindows();

    private IEnumerable<string> BoundListeners()
    {
        var bound = ListenerGroups().SelectMany(group => group).ToHashSet();
        // Filtering the fixed list keeps listener order regardless of how the groups are built.
        return Listeners.Where(bound.Contains);
    }

    /// <summary>
    /// The command's listeners, in groups within which a port may be bound only once.
    /// </summary>
    /// <remarks>
    /// The Tor and Psiphon modes decide which of their listeners are bound at all.
    /// </remarks>
    private List<List<string>> ListenerGroups()
    {
        var tor = AetherArguments.TorModeOf(Arguments);
        var psiphon = AetherArguments.PsiphonModeOf(Arguments);

        if (Arguments.Contains("--register"))
        {
            return
            [
                // Under registration only the reverse modes' listeners are bound.
                [.. Listeners.Where(flag => flag switch
                {
                    "--tor-bind" or "--tor-http" => tor == AetherTor.Reverse,
                    "--psiphon-bind" or "--psiphon-http" => psiphon == AetherPsiphon.Reverse,
                    _ => false,
                })]
            ];
        }

        if (AetherArguments.AloneOf(Arguments) is not null)
        {
            // With Tor only the Tor HTTP listener runs beside --bind; every other standalone mode
            // takes the Psiphon one.
            var exit = tor == AetherTor.Only ? "--tor-http" : "--psiphon-http";
            return [["--bind", "--http-proxy"], ["--bind", exit]];
        }

        return
        [
            [.. Listeners.Where(flag => flag switch
            {
                "--tor-bind" => tor == AetherTor.Chain || tor == AetherTor.Reverse,
                "--tor-http" => tor != AetherTor.Off,
                "--psiphon-bind" => psiphon == AetherPsiphon.Chain || psiphon == AetherPsiphon.Reverse,
                "--psiphon-http" => psiphon != AetherPsiphon.Off,
                _ => true,
            })]
        ];
    }

    public AetherProtocol Protocol => AetherArguments.ProtocolOf(Arguments);

    public List<string> Path => AetherArguments.PathOf(Arguments, null);

    /// <summary>
    /// The subcommand name leads so the text reads as a full command line; words with whitespace or
    /// empty ones are quoted.
    /// </summary>
    public string Command => string.Join(' ', new[] { CommandName }.Concat(Arguments).Select(Quoted));

    /// <summary>
    /// Whether the command dials out through another process.
    /// </summary>
    public bool HasUpstream => Arguments.Contains("--upstream");

    /// <summary>
    /// The hops the command makes, in the order of traffic.
    /// </summary>
    /// <param name="label">
    /// Names a protocol however the caller presents it.
    /// </param>
    public List<string> LabeledPath(Func<AetherProtocol, string>? label) =>
        AetherArguments.PathOf(Arguments, label);

    /// <inheritdoc cref="LabeledPath" />
    public string PathLabel(Func<AetherProtocol, string>? label = null) =>
        string.Join(" → ", AetherArguments.PathOf(Arguments, label));

    /// <summary>
    /// Whether a running process's arguments amount to this command's tunnel.
    /// </summary>
    public bool RunsAs(IReadOnlyList<string> processArguments) =>
        AetherArguments.TunnelArguments(processArguments)
            .SequenceEqual(AetherArguments.TunnelArguments(Arguments));

    /// <summary>
    /// A copy of the command chained through a local SOCKS proxy.
    /// </summary>
    /// <remarks>
    /// A command that already chooses its upstream keeps it.
    /// </remarks>
    public AetherCore Through(int port)
    {
        if (HasUpstream)
        {
            // The same instance comes back, so chaining twice never adds a second --upstream.
            return this;
        }

        var upstream = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"socks5://127.0.0.1:{port}");

        return this with
        {
            Arguments = [.. Arguments, "--upstream", upstream]
        };
    }

    /// <summary>
    /// Records compare lists by reference, so equality is redefined over the argument sequence.
    /// </summary>
    public bool Equals(AetherCore other) =>
        other is not null && Exit == other.Exit && Arguments.SequenceEqual(other.Arguments);

    /// <summary>
    /// The hash follows the same argument sequence and exit policy as Equals, so equal cores hash
    /// alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var argument in Arguments)
        {
            hash.Add(argument);
        }
        hash.Add(Exit);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Prints the arguments themselves rather than the list's type name.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Arguments = [").AppendJoin(", ", Arguments).Append("], Exit = ").Append(Exit);
        return true;
    }

    /// <summary>
    /// The built-in command for a profile, with whatever its exit policy adds.
    /// </summary>
    public static AetherCore Of(ProfileItem profile, int listenPort)
    {
        var command = profile.GetProtocolExtra().AetherCommand;
        var core = KotlinText.IsBlank(command)
            ? null
            : OfCommand(command, listenPort);

        // Without a readable user command the form builds one; the log level is dropped from it.
        core ??= new AetherCore(AetherArguments.WithoutOption(
            AetherArguments.Build(profile, listenPort, false, "info"), "--log-level"));

        // The exit policy always comes from the profile, even over a user command.
        return core with { Exit = AetherExit.Of(profile) };
    }

    /// <summary>
    /// The core for a stored command, or `null` when the command cannot be read.
    /// </summary>
    /// <remarks>
    /// A command whose listener has no port cannot be read; a command with no listener
    /// gets one on the given port.
    /// </remarks>
    public static AetherCore? OfCommand(string command, int listenPort)
    {
        var arguments = ReadableArguments(command);
        if (arguments is null)
        {
            return null;
        }

        var flag = AetherArguments.ListenerFlagOf(arguments);

        // A command naming its listener keeps it; one that omits it gets the listener on
        // listenPort.
        return arguments.Contains(flag)
            ? new(arguments)
            : new(AetherArguments.WithListener(arguments, flag, listenPort));
    }

    /// <summary>
    /// Whether a profile's core leaves through WARP.
    /// </summary>
    /// <remarks>
    /// A user command is read as a command; the form's modes decide otherwise.
    /// </remarks>
    public static bool LeavesThroughWarp(ProfileItem profile)
    {
        var extra = profile.GetProtocolExtra();
        var command = KotlinText.IsBlank(extra.AetherCommand) ? null : ReadableArguments(extra.AetherCommand);
        return command is null
            ? AetherArguments.LeavesThroughWarp(
                AetherTor.FromString(extra.AetherTor), AetherPsiphon.FromString(extra.AetherPsiphon))
            : AetherArguments.LeavesThroughWarp(command);
    }

    /// <summary>
    /// The subcommand's arguments, dropping a leading core selection.
    /// </summary>
    public static List<string> ArgumentsOf(string command)
    {
        var arguments = Words(command);
        // A first word without a dash is a core selection, such as "aether", and is dropped.
        if (arguments.Count > 0 && !arguments[0].StartsWith('-'))
        {
            arguments.RemoveAt(0);
        }
        return arguments;
    }

    /// <summary>
    /// The command split into words at whitespace, with quotes grouping a word.
    /// </summary>
    public static List<string> Words(string command)
    {
        var words = new List<string>();
        var current = new StringBuilder();

        char? quote = null;
        var inWord = false;
        foreach (var c in command)
        {
            if (quote is { } q)
            {
                // Only the same quote character closes; the other kind inside is kept as text.
                if (c == q)
                {
                    quote = null;
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c is '"' or '\'')
            {
                quote = c;
                // An opening quote starts a word, so "" yields an empty word.
                inWord = true;
            }
            else if (KotlinText.IsWhitespace(c))
            {
                if (inWord)
                {
                    words.Add(current.ToString());
                    current.Clear();
                    inWord = false;
                }
            }
            else
            {
                current.Append(c);
                inWord = true;
            }
        }

        if (inWord)
        {
            words.Add(current.ToString());
        }

        return words;
    }

    /// <summary>
    /// The command's arguments when what is there is something the manager can bind.
    /// </summary>
    private static List<string>? ReadableArguments(string command)
    {
        var arguments = ArgumentsOf(command);

        if (arguments.Count == 0)
        {
            return null;
        }

        var flag = AetherArguments.ListenerFlagOf(arguments);
        // A listener flag with no readable port makes the whole command unreadable, not defaulted.
        return arguments.Contains(flag) && AetherArguments.PortAfter(arguments, flag) is null
            ? null
            : arguments;
    }

    /// <summary>
    /// A word, quoted when it is empty or holds whitespace.
    /// </summary>
    private static string Quoted(string word) =>
        word.Length > 0 && !word.Any(KotlinText.IsWhitespace) ? word : $"\"{word}\"";
}
