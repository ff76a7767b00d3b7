/*
 * Connects the WARP keys form to the rest of the app and keeps the form's choices in the shared
 * `Config`. Availability, exit-node lookups and the session protocol come from an
 * `AetherEditorSource` over that same config. Listing and renewing keys go straight to the static
 * `AetherIdentityManager`. Saved settings go into the config's `AetherItem` through `Store` and
 * are written by the save delegate. `SettingsOf` reads them back, with defaults filling any unset
 * field.
 */
namespace ServiceLib.Aether;

/// <summary>The bridge between the key form and the tool: keys and renewal through `AetherIdentityManager`,
/// the form state in the persisted `AetherItem` keys fields, and the availability and exit nodes of an
/// `AetherEditorSource`.</summary>
public sealed class AetherKeysSource(
    Config config,
    Func<Config, Task<int>>? save = null)
    : IAetherKeysSource
{
    /// <summary>
    /// Built on the same config object, so the editor and this class see the same `AetherItem`.
    /// </summary>
    private readonly AetherEditorSource _editor = new(config);

    /// <summary>
    /// A nonzero result from this delegate counts as a failed write; tests can pass their own
    /// delegate in place of the config handler.
    /// </summary>
    private readonly Func<Config, Task<int>> _save = save ?? ConfigHandler.SaveConfig;

    public AetherProtocol SessionProtocol => _editor.SessionProtocol;

    /// <summary>
    /// Subscriptions go straight onto the editor's event, so this class keeps no handler list of
    /// its own.
    /// </summary>
    public event Action? SessionChanged
    {
        add => _editor.SessionChanged += value;
        remove => _editor.SessionChanged -= value;
    }

    public async Task<bool> IsCoreAvailableAsync() => (await _editor.AvailabilityAsync()).Core;

    public AetherKeysSettings LoadSettings() => SettingsOf(config.AetherItem);

    public async Task SaveSettingsAsync(AetherKeysSettings settings)
    {
        // Creates the item on the first save, when the config has none. The fields are stored
        // before the save because the save writes the whole config.
        Store(config.AetherItem ??= new(), settings);
        // On failure the new values still sit in the in-memory config, so they hold for the rest
        // of this run.
        if (await _save(config) != 0)
        {
            Logging.SaveLog("AetherKeys: the settings of the WARP keys window were not saved; " +
                            "the next opening shows the earlier ones");
        }
    }

    public Task<List<AetherKey>> KeysAsync() => AetherIdentityManager.KeysAsync();

    public Task<List<AetherKey>> RenewAsync(
        AetherKeyKind kind,
        IReadOnlyList<string> arguments,
        AetherExit? exit,
        Action<string> onOutput,
        CancellationToken ct) =>
        AetherIdentityManager.RenewAsync(kind, arguments, exit, onOutput, ct);

    public Task<List<AetherExitNode>> ExitNodesAsync() => _editor.ExitNodesAsync();

    public Task<ExitNodeLookup> FindExitNodeAsync(string name) => _editor.FindExitNodeAsync(name);

    /// <summary>The form state the stored fields give, with the defaults for whatever is unset.</summary>
    public static AetherKeysSettings SettingsOf(AetherItem? item)
    {
        var defaults = new AetherKeysSettings();
        // A config that has no item yet gives a form in its default state.
        if (item == null)
        {
            return defaults;
        }

        // A null string field falls back to the settings' own default. Kind and fingerprint are
        // parsed from their stored type names, and the two flags are copied as stored.
        return new AetherKeysSettings
        {
            Kind = AetherKeyKind.FromString(item.KeysKind),
            EnrollAddress = item.KeysApiAddress ?? defaults.EnrollAddress,
            ApiSni = item.KeysApiSni ?? defaults.ApiSni,
            ApiHost = item.KeysApiHost ?? defaults.ApiHost,
            Fragment = item.KeysFragment,
            FragmentSize = item.KeysFragmentSize ?? defaults.FragmentSize,
            FragmentDelay = item.KeysFragmentDelay ?? defaults.FragmentDelay,
            Ech = item.KeysEch,
            EchDns = item.KeysEchDns ?? defaults.EchDns,
            EchDomain = item.KeysEchDomain ?? defaults.EchDomain,
            Fingerprint = AetherFingerprint.FromString(item.KeysFingerprint),
            ExitNode = item.KeysExitNode ?? defaults.ExitNode,
            FinalMask = item.KeysFinalMask ?? defaults.FinalMask,
            DialMode = item.KeysDialMode ?? defaults.DialMode,
            Command = item.KeysCommand ?? defaults.Command
        };
    }

    public static void Store(AetherItem item, AetherKeysSettings settings)
    {
        // Only the type names are stored, which is what `FromString` reads back in `SettingsOf`.
        item.KeysKind = settings.Kind.Type;
        item.KeysApiAddress = settings.EnrollAddress;
        item.KeysApiSni = settings.ApiSni;
        item.KeysApiHost = settings.ApiHost;
        item.KeysFragment = settings.Fragment;
        item.KeysFragmentSize = settings.FragmentSize;
        item.KeysFragmentDelay = settings.FragmentDelay;
        item.KeysEch = settings.Ech;
        // The ECH resolver and domain are stored as null when blank or equal to the values
        // `AetherKeys.Arguments` falls back to. They then reload as the settings' defaults rather
        // than as a pinned copy.
        item.KeysEchDns = UnlessDefault(settings.EchDns, "udp://1.1.1.1");
        item.KeysEchDomain = UnlessDefault(settings.EchDomain, "cloudflare-ech.com");
        item.KeysFingerprint = settings.Fingerprint.Type;
        item.KeysExitNode = settings.ExitNode;
        item.KeysFinalMask = settings.FinalMask;
        item.KeysDialMode = settings.DialMode;
        item.KeysCommand = settings.Command;
    }

    private static string? UnlessDefault(string value, string defaultValue)
    {
        var text = AetherKeys.Trim(value);
        return text.Length == 0 || text == defaultValue ? null : text;
    }
}
