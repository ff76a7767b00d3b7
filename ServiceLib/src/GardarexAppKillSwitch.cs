/*
 * Confines chosen executables, matched by name, to loopback traffic and to the tunnel's own local
 * addresses, using firewall filters in their own sublayer. SyncAsync turns the config into
 * normalized names, tunnel networks and a signature, and compares that with the signature recorded
 * under the current user's registry key. Only on a mismatch does it replace the filters: directly
 * when already administrator, or by relaunching the executable elevated with Command, whose
 * arguments TryRunCommand parses back into the same Run call. Before each replacement the stored
 * signature is set to an invalid marker, and the real one is written only after success, so a
 * failed or interrupted run is retried on the next sync.
 */
using System.Net;
using System.Runtime.InteropServices;
using ServiceLib.Common;
using static ServiceLib.GardarexFirewall;

namespace ServiceLib;

/// <summary>
/// Un control: que los programas seleccionados solo puedan salir por el túnel de Gardarex o hablar con la propia computadora.
/// </summary>
public static class GardarexAppKillSwitch
{
    /// <summary>
    /// Must be the first argument; TryRunCommand ignores the command line otherwise.
    /// </summary>
    public const string Command = "--app-killswitch";

    /// <summary>
    /// Opened under HKEY_CURRENT_USER, so the record is per user.
    /// </summary>
    private const string MarkerKey = @"Software\Gardarex";

    /// <summary>
    /// Holds the applied names joined by '|', which Normalize never lets into a name.
    /// </summary>
    private const string MarkerValue = "AppKillSwitch";
    private const string SignatureValue = "AppKillSwitchApplied";

    /// <summary>
    /// Un valor que ninguna firma iguala: se escribe antes de reemplazar los filtros, para que, si el
    /// reemplazo no termina, la siguiente sincronización vuelva a aplicar.
    /// </summary>
    private const string InvalidSignature = "invalid";

    /// <summary>
    /// Path separators are absent because Normalize cuts everything up to the last one before this
    /// check.
    /// </summary>
    private static readonly char[] NotInWindowsNames = ['<', '>', ':', '"', '|', '?', '*'];

    /// <summary>
    /// Lets only one sync at a time read the record, replace filters and write the record, so two
    /// syncs cannot interleave.
    /// </summary>
    private static readonly SemaphoreSlim SyncGate = new(1);

    /// <summary>
    /// Already in normalized form: lowercase, file name only, ending in .exe.
    /// </summary>
    public static readonly IReadOnlyList<string> ClaudePreset = ["claude.exe", "claude-ssh-broker.exe"];

    /// <summary>
    /// Deja solo el nombre del ejecutable, con <c>.exe</c> y en minúsculas; <c>null</c> si no sirve como
    /// nombre de archivo de Windows.
    /// </summary>
    public static string? Normalize(string? name)
    {
        name = name?.Trim().Trim('"');
        if (name.IsNullOrEmpty())
        {
            return null;
        }
        // Keeps what follows the last separator. For example, " \"C:\\Tools\\Claude\" " trims to
        // C:\Tools\Claude, becomes Claude, then claude.exe. A path ending in a separator leaves an
        // empty name and returns null.
        name = name[(name.LastIndexOfAny(['\\', '/']) + 1)..];
        if (name.IsNullOrEmpty() || name.IndexOfAny(NotInWindowsNames) >= 0 || name.Any(char.IsControl))
        {
            return null;
        }
        // The suffix test ignores case, so Claude.EXE is not given a second extension before
        // lowercasing.
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name += ".exe";
        }
        return name.ToLowerInvariant();
    }

    /// <inheritdoc cref="Normalize"/>
    public static List<string> Names(IEnumerable<string>? names) =>
        (names ?? []).Select(Normalize).OfType<string>().Distinct().Order(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Lo que el ajuste exige, ya normalizado y sin duplicados; vacío cuando el candado está apagado.
    /// </summary>
    public static List<string> Wanted(Models.Configs.Config config)
    {
        var item = GardarexKillSwitch.Item(config);
        return item.AppsEnabled ? Names(item.Apps) : [];
    }

    /// <summary>
    /// Builds, for every Layer, a loopback permit and an optional tunnel permit, both numbered
    /// above the block filter's 0. With one name and only IPv4 tunnel networks, the V6 layers get
    /// two filters each and the others three.
    /// </summary>
    public static List<FilterSpec> Filters(IReadOnlyList<string> names, IReadOnlyList<(IPAddress Address, int Prefix)> tunnel)
    {
        List<FilterSpec> filters = [];
        // Sin programas no hay filtros.
        if (names.Count == 0)
        {
            return filters;
        }

        List<Condition> processes = names.Select(n => new Condition(Field.AppNameSuffix, n)).ToList();
        foreach (Layer layer in Enum.GetValues<Layer>())
        {
            // Only ConnectV6 and AcceptV6 count as IPv6; every other layer takes the IPv4 tunnel
            // networks.
            bool v6 = layer is Layer.ConnectV6 or Layer.AcceptV6;
            // Permite el tráfico de estos programas con la propia computadora.
            filters.Add(new FilterSpec(
                "Gardarex: only through Gardarex (the computer itself)",
                layer,
                15,
                true,
                [.. processes, new Condition(Field.LoopbackFlag, 1u)],
                Key(layer, "loopback")));

            // Permite salir desde las direcciones del túnel de la misma familia.
            List<Condition> addresses = tunnel.Where(n => (int)n.Address.AddressFamily == (v6 ? 23 : 2))
                .Select(n => new Condition(Field.LocalAddress, n)).ToList();
            // With no network of this family the tunnel permit is left out, and only loopback
            // escapes the block on this layer.
            if (addresses.Count > 0)
            {
                filters.Add(new FilterSpec(
                    "Gardarex: only through Gardarex (the tunnel)",
                    layer,
                    14,
                    true,
                    [.. processes, .. addresses],
                    Key(layer, "tunnel")));
            }

            // Peso 0: bloquea todo lo demás de estos programas.
            filters.Add(new FilterSpec("Gardarex: only through Gardarex (block)", layer, 0, false, processes, Key(layer, "block")));
        }
        return filters;
    }

    /// <summary>
    /// Todas las claves de filtro que este control puede instalar.
    /// </summary>
    public static IEnumerable<Guid> AllKeys() =>
        Enum.GetValues<Layer>().SelectMany(l => new[] { Key(l, "loopback"), Key(l, "tunnel"), Key(l, "block") });

    private static Guid Key(Layer layer, string kind)
    {
        // Hashing a fixed text gives the same Guid for a layer and kind in every process,
        // including the elevated one.
        byte[] hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes($"Gardarex app kill switch|{layer}|{kind}"));
        return new Guid(hash);
    }
    #region The Record

    /// <summary>
    /// Lo que esta máquina aplicó; vacío cuando no hay registro que creer.
    /// </summary>
    public static List<string> Applied()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MarkerKey);
            // Splits the stored list and normalizes it again. A missing key or value gives an
            // empty list, and so does any read error.
            return Names((key?.GetValue(MarkerValue) as string)?.Split('|'));
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Anota la lista y su firma; una firma <c>null</c> marca el registro como inválido, y una lista vacía
    /// borra ambos valores.
    /// </summary>
    private static void Record(IReadOnlyList<string> names, string? signature)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(MarkerKey);
        // An invalid mark leaves the stored name list untouched; only the signature changes.
        if (signature is null)
        {
            key.SetValue(SignatureValue, InvalidSignature);
            return;
        }
        // Signature gives an empty string for an empty list, so this path deletes both values.
        // AppliedSignature then reads string.Empty, which matches, and the next sync skips.
        if (names.Count == 0)
        {
            key.DeleteValue(MarkerValue, false);
            key.DeleteValue(SignatureValue, false);
            return;
        }
        key.SetValue(MarkerValue, string.Join("|", names));
        key.SetValue(SignatureValue, signature);
    }
    #endregion The Record

    #region Sync

    /// <summary>
    /// Aplica el ajuste cuando su firma difiere de la registrada; devuelve el mensaje de error, o <c>null</c>.
    /// </summary>
    public static async Task<string?> SyncAsync(Models.Configs.Config config)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        await SyncGate.WaitAsync();
        try
        {
            var wanted = Wanted(config);
            var tunnel = TunnelNetworks(config);
            // Without administrator rights, the work goes to an elevated copy of the executable.
            // Otherwise Run, which blocks, is moved onto the thread pool.
            return await SyncFiltersAsync(Signature(wanted, tunnel), AppliedSignature, signature => Record(wanted, signature), () =>
                !Utils.IsAdministrator()
                ? RunElevatedAsync(wanted, tunnel)
                : Task.Run(() => Run(wanted, tunnel)));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Gardarex: programs only through Gardarex", ex);
            return ex.Message;
        }
        finally
        {
            SyncGate.Release();
        }
    }

    /// <summary>
    /// La igualdad con el registro salta el trabajo; <paramref name="recordApplied"/> marca primero el registro
    /// como inválido y anota la firma solo si el reemplazo salió bien.
    /// </summary>
    internal static async Task<string?> SyncFiltersAsync(string signature, Func<string?> readApplied, Action<string?> recordApplied, Func<Task<string?>> replace)
    {
        if (signature == readApplied())
        {
            return null;
        }
        // The record stays invalid if replace throws or returns an error. The next call then sees
        // no match and applies again.
        recordApplied(null);
        string? error = await replace();
        if (error is null)
        {
            recordApplied(signature);
        }
        return error;
    }

    /// <summary>
    /// Las redes propias del túnel, sin repetidas.
    /// </summary>
    public static List<(IPAddress Address, int Prefix)> TunnelNetworks(Models.Configs.Config config)
    {
        List<(IPAddress Address, int Prefix)> networks = [];
        // The config's address comes first, followed by the Global defaults, for IPv4 and then
        // IPv6. ParseNetwork drops addresses it cannot read.
        foreach (string address in Global.TunIPv4Address.Prepend(config.TunModeItem.IPv4Address)
            .Concat(Global.TunIPv6Address.Prepend(config.TunModeItem.IPv6Address)))
        {
            var network = ParseNetwork(address);
            // Tuple equality compares IPAddress values, so the same network from config and
            // defaults is kept once, at its first position.
            if (network is not null && !networks.Contains(network.Value))
            {
                networks.Add(network.Value);
            }
        }
        return networks;
    }
    #endregion Sync

    #region Core path

    /// <summary>
    /// Reemplaza los filtros de Gardarex en su subcapa propia; devuelve el mensaje, o <c>null</c> si quedaron instalados.
    /// </summary>
    public static string? Run(IReadOnlyList<string> names, IReadOnlyList<(IPAddress Address, int Prefix)> tunnel)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        IntPtr engine = IntPtr.Zero;
        try
        {
            engine = Native.Open(false);
            // All known keys go in together with the new filters. With no names, Filters is empty,
            // so the call only clears earlier filters.
            Native.Replace(engine, AllKeys(), Filters(names, tunnel), Native.AppsSubLayer,
                "Gardarex: programs only through Gardarex", true);
            Logging.SaveLog("Gardarex: programs only through Gardarex: " + (names.Count == 0 ? "none" : string.Join(", ", names)));
            return null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Gardarex: programs only through Gardarex", ex);
            return ex.Message;
        }
        finally
        {
            // Open may throw before a handle exists; Close runs only for a handle that was opened.
            if (engine != IntPtr.Zero)
            {
                Native.Close(engine);
            }
        }
    }

    /// <summary>
    /// Sin derechos de administrador: relanza Gardarex elevado con <see cref="Command"/> y espera a que termine.
    /// </summary>
    private static async Task<string?> RunElevatedAsync(IReadOnlyList<string> names, IReadOnlyList<(IPAddress Address, int Prefix)> tunnel)
    {
        string arguments = Arguments(names, tunnel);
        try
        {
            // The runas verb needs UseShellExecute. The child exits with TryRunCommand's 0 or 1.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Utils.GetExePath(), arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });
            if (process is null)
            {
                return "Gardarex could not be started with administrator rights.";
            }
            await process.WaitForExitAsync();
            return process.ExitCode == 0 ? null : $"exit code {process.ExitCode}";
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return "Windows did not get permission.";
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Gardarex: programs only through Gardarex, elevated", ex);
            return ex.Message;
        }
    }

    /// <summary>
    /// Names cannot hold '"' or '|', so the quoting and joining stay unambiguous. An empty list
    /// still passes --names "".
    /// </summary>
    public static string Arguments(IReadOnlyList<string> names, IReadOnlyList<(IPAddress Address, int Prefix)> tunnel) =>
        $"{Command} --names \"{string.Join("|", names)}\" --tunnel \"{string.Join("|", tunnel.Select(n => $"{n.Address}/{n.Prefix}"))}\"";

    /// <summary>
    /// Si los argumentos piden aplicar este control, lo aplica. Código de salida: 0 bien, 1 mal.
    /// </summary>
    public static bool TryRunCommand(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || args[0] != Command)
        {
            return false;
        }
        // The elevated side normalizes again and drops empty entries. A missing --names gives an
        // empty list, which clears the filters.
        var names = Names(ValueOf("--names")?.Split('|', StringSplitOptions.RemoveEmptyEntries));
        List<(IPAddress, int)> tunnel = (ValueOf("--tunnel")?.Split('|', StringSplitOptions.RemoveEmptyEntries) ?? [])
            .Select(ParseNetwork).OfType<(IPAddress, int)>().ToList();
        exitCode = Run(names, tunnel) is null ? 0 : 1;
        return true;

        string? ValueOf(string name)
        {
            int i = Array.IndexOf(args, name);
            // A flag given as the last argument has no value and counts as missing.
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }
    }

    /// <summary>
    /// La firma de lo que se aplica; vacía cuando no hay programas.
    /// </summary>
    private static string Signature(IReadOnlyList<string> names, IReadOnlyList<(IPAddress Address, int Prefix)> tunnel) =>
        names.Count == 0 ? string.Empty : $"2:{string.Join("|", names)}#{string.Join("|", tunnel.Select(n => $"{n.Address}/{n.Prefix}"))}";

    /// <summary>
    /// La firma registrada; <c>null</c> cuando es inválida o no se puede leer.
    /// </summary>
    private static string? AppliedSignature()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MarkerKey);
            if (key?.GetValue(SignatureValue) is string signature)
            {
                // Signature never returns null, so null here never matches and forces a reapply.
                return signature == InvalidSignature ? null : signature;
            }
            // Una aplicación de una versión que solo guardaba la lista no tiene sello; la lista vacía
            // se compara como estaba, y cualquier otro valor manda a rehacer.
            return key?.GetValue(MarkerValue) is not string { Length: > 0 } ? string.Empty : null;
        }
        catch
        {
            return null;
        }
    }
    #endregion Core path
}
