using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using ServiceLib.Aether;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler.Fmt;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// The editor for an Aether profile: its fields, the command they render, the endpoint scan and the
/// WARP keys the profile needs.
public partial class AddServerAetherViewModel : MyReactiveObject, ICloseable
{
    private const int DeviceIdLength = 8;

    /// Where settings are read and written.
    private readonly IAetherEditorSource _source;

    /// A copy of what the host handed over, which <see cref="ToProfileItem"/> builds on, so that a
    /// setting the editor does not offer is kept.
    private readonly ProfileItem _initial;

    /// What the host handed over; a new profile's id is written back into it once it is stored.
    private readonly ProfileItem _item;

    /// The keys the last look at them found, so a transition is logged and an unchanged answer is not.
    private AetherIdentityStatus? _reportedIdentity;

    /// The scan in flight, for cancelling it.
    private CancellationTokenSource? _scanCancellation;

    /// Guards against re-entry while the editor writes back into the view model.
    private bool _refreshing;

    /// Set once a save has been accepted, so a lost prompt cannot save twice.
    private bool _saved;

    /// Set once the form is closed. A prompt, a read of the keys, or a scan that left afterwards still
    /// completes, and must go no further than the form it belongs to.
    private bool _closed;

    public event EventHandler? RequestClose;

    public AddServerAetherViewModel(ProfileItem profileItem)
        : this(profileItem, null)
    {
    }

    public AddServerAetherViewModel(ProfileItem profileItem, IAetherEditorSource? source)
    {
        _config = AppManager.Instance.Config;
        _source = source ?? new AetherEditorSource(_config);
        _item = profileItem;
        // A failed copy falls back to an empty profile; the type is forced so the rest reads
        // Aether extras.
        _initial = JsonUtils.DeepCopy(profileItem) ?? new ProfileItem();
        _initial.ConfigType = EConfigType.Aether;

        ListenPort = _source.ListenPort;
        var extra = _initial.GetProtocolExtra();
        Remarks = _initial.Remarks ?? string.Empty;
        Address = _initial.Address ?? string.Empty;
        // A port of 0 or less shows as an empty box rather than "0".
        Port = _initial.Port > 0 ? _initial.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        ProtocolIndex = IndexIn(AetherProtocol.All, AetherProtocol.FromString(extra.AetherProtocol));
        TransportIndex = IndexIn(AetherTransport.All, AetherTransport.FromString(extra.AetherTransport));
        MasqueSni = KotlinText.NullIfBlank(extra.AetherMasqueSni) ?? "www.cloudflare.com";
        ScanModeIndex = IndexIn(AetherScanMode.All, AetherScanMode.FromString(extra.AetherScanMode));
        ObfuscationIndex = IndexIn(AetherObfuscation.All, AetherObfuscation.FromString(extra.AetherObfuscation));
        FingerprintIndex = IndexIn(AetherFingerprint.All, AetherFingerprint.FromString(extra.AetherFingerprint));
        IpVersionIndex = IndexIn(AetherIpVersion.All, AetherIpVersion.FromString(extra.AetherIpVersion));

        WiwOuter = extra.AetherWiwOuter ?? string.Empty;
        WiwInner = extra.AetherWiwInner ?? string.Empty;
        Fragment = extra.AetherFragment == true;
        FragmentSize = extra.AetherFragmentSize ?? string.Empty;
        FragmentDelay = extra.AetherFragmentDelay ?? string.Empty;
        Ech = extra.AetherEch == true;
        EchDns = KotlinText.NullIfBlank(extra.AetherEchDns) ?? "udp://1.1.1.1";
        EchDomain = KotlinText.NullIfBlank(extra.AetherEchDomain) ?? "cloudflare-ech.com";
        Dns = extra.AetherDns ?? string.Empty;

        ExitLoc = extra.AetherExitLoc ?? string.Empty;
        ExitNode = new ExitNodeFieldViewModel(extra.AetherExitNode);
        PsiphonIndex = IndexIn(AetherPsiphon.All, AetherPsiphon.FromString(extra.AetherPsiphon));
        PsiphonModeIndex = IndexIn(AetherPsiphonMode.All, AetherPsiphonMode.FromString(extra.AetherPsiphonMode));
        PsiphonCdnIps = extra.AetherPsiphonCdnIps ?? string.Empty;
        PsiphonCdnSni = extra.AetherPsiphonCdnSni ?? string.Empty;
        PsiphonCdnSets = extra.AetherPsiphonCdnSets ?? string.Empty;
        PsiphonRegion = extra.AetherPsiphonRegion ?? string.Empty;
        // Anything but an explicit false reads as on, matching how ToProfileItem stores only
        // false.
        PsiphonBundledList = extra.AetherPsiphonBundledList != false;
        TorIndex = IndexIn(AetherTor.All, AetherTor.FromString(extra.AetherTor));
        TorBridgesIndex = IndexIn(AetherTorBridges.All, AetherTorBridges.FromString(extra.AetherTorBridges));
        TorBridgeLines = extra.AetherTorBridgeLines ?? string.Empty;
        TorRelaysIndex = IndexIn(AetherTorRelays.All, AetherTorRelays.FromString(extra.AetherTorRelays));
        TargetStrategy = _initial.TargetStrategy ?? string.Empty;
        Command = extra.AetherCommand ?? string.Empty;
        FinalMask = new PresetFieldViewModel(FieldPresets.FinalMask, _initial.Finalmask);
        DialMode = new PresetFieldViewModel(FieldPresets.DialMode, _initial.DialMode);
        Log = new AetherLogViewModel(ResUI.TbAetherLogEmpty);

        var chosenSets = AetherPsiphonCdnSet.Parse(PsiphonCdnSets).ToHashSet();
        var setLabels = AetherLabels.PsiphonCdnSets;
        PsiphonCdnSetOptions = new ObservableCollection<AetherCdnSetOption>(
            AetherPsiphonCdnSet.All.Select((set, index) => new AetherCdnSetOption(set, setLabels[index], chosenSets.Contains(set))));
        foreach (var option in PsiphonCdnSetOptions)
        {
            option.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AetherCdnSetOption.IsChecked))
                {
                    SetPsiphonCdnSet(option.Set, option.IsChecked);
                }
            };
        }
        // The expander opens only when sets were saved.
        PsiphonCdnSetsExpanded = chosenSets.Count > 0;
        RebuildRegions();

        // Assumed available until InitAsync reports, so the first Refresh leaves scanning enabled.
        CoreAvailable = true;
        SessionProtocol = _source.SessionProtocol;
        Refresh();
        // Read after Refresh, which computes HasOtherSettings.
        OtherSettingsExpanded = HasOtherSettings;

        // Hooked after the initial values, so filling the form does not run the change handler for
        // every field.
        PropertyChanged += (_, e) => OnFieldChanged(e.PropertyName);
        ExitNode.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ExitNodeFieldViewModel.Name))
            {
                Refresh();
            }
        };
        _source.SessionChanged += OnSessionChanged;

        SaveCmd = ReactiveCommand.CreateFromTask(SaveAsync);
        // Each command is enabled by the flag Refresh keeps, so all of them follow the scan and
        // session state.
        ScanCmd = ReactiveCommand.CreateFromTask(() => ScanAsync(), this.WhenAnyValue(x => x.CanScan));
        CancelScanCmd = ReactiveCommand.Create(CancelScan, this.WhenAnyValue(x => x.IsScanning));
        ClearPsiphonCmd = ReactiveCommand.CreateFromTask(ClearPsiphonDataAsync, this.WhenAnyValue(x => x.CanClearPsiphon));
        OpenKeysCmd = ReactiveCommand.CreateFromTask(OpenKeysAsync, this.WhenAnyValue(x => x.NotScanning));
        // Clearing the typed command lets the rendered one show and be stored.
        UseSettingsCmd = ReactiveCommand.Create(() => { Command = string.Empty; });

        // Started last, once the commands and handlers exist; callers may await Initialized.
        Initialized = InitAsync();
    }

    #region Reactive props

    [Reactive]
    public partial string Remarks { get; set; }

    [Reactive]
    public partial int ProtocolIndex { get; set; }

    [Reactive]
    public partial int TransportIndex { get; set; }

    [Reactive]
    public partial string MasqueSni { get; set; }

    [Reactive]
    public partial bool Fragment { get; set; }

    [Reactive]
    public partial string FragmentSize { get; set; }

    [Reactive]
    public partial string FragmentDelay { get; set; }

    [Reactive]
    public partial bool Ech { get; set; }

    [Reactive]
    public partial string EchDns { get; set; }

    [Reactive]
    public partial string EchDomain { get; set; }

    [Reactive]
    public partial int ScanModeIndex { get; set; }

    [Reactive]
    public partial int ObfuscationIndex { get; set; }

    [Reactive]
    public partial int FingerprintIndex { get; set; }

    /// The node the connection is pinned to, for the fields for it and the command's rendering.
    public ExitNodeFieldViewModel ExitNode { get; }

    /// The preset field for FinalMask.
    public PresetFieldViewModel FinalMask { get; }

    /// The preset field for the dial mode.
    public PresetFieldViewModel DialMode { get; }

    [Reactive]
    public partial int PsiphonIndex { get; set; }

    [Reactive]
    public partial int PsiphonModeIndex { get; set; }

    [Reactive]
    public partial string PsiphonCdnIps { get; set; }

    [Reactive]
    public partial string PsiphonCdnSni { get; set; }

    [Reactive]
    public partial string PsiphonCdnSets { get; set; }

    public ObservableCollection<AetherCdnSetOption> PsiphonCdnSetOptions { get; }

    [Reactive]
    public partial bool PsiphonCdnSetsExpanded { get; set; }

    [Reactive]
    public partial string PsiphonCdnSetsSummary { get; set; }

    [Reactive]
    public partial string PsiphonRegion { get; set; }

    [Reactive]
    public partial IReadOnlyList<string> PsiphonRegionLabels { get; set; }

    [Reactive]
    public partial bool PsiphonBundledList { get; set; }

    [Reactive]
    public partial int TorIndex { get; set; }

    [Reactive]
    public partial int TorBridgesIndex { get; set; }

    [Reactive]
    public partial int TorRelaysIndex { get; set; }

    [Reactive]
    public partial string TorBridgeLines { get; set; }

    [Reactive]
    public partial string WiwOuter { get; set; }

    [Reactive]
    public partial string WiwInner { get; set; }

    [Reactive]
    public partial string Address { get; set; }

    [Reactive]
    public partial string Port { get; set; }

    [Reactive]
    public partial int IpVersionIndex { get; set; }

    [Reactive]
    public partial bool OtherSettingsExpanded { get; set; }

    [Reactive]
    public partial string Dns { get; set; }

    [Reactive]
    public partial string ExitLoc { get; set; }

    [Reactive]
    public partial string TargetStrategy { get; set; }

    [Reactive]
    public partial string Command { get; set; }

    public AetherProtocol Protocol => Pick(AetherProtocol.All, ProtocolIndex, AetherProtocol.WireGuard);

    public AetherTransport Transport => Pick(AetherTransport.All, TransportIndex, AetherTransport.Http3);

    public AetherPsiphon Psiphon => Pick(AetherPsiphon.All, PsiphonIndex, AetherPsiphon.Off);

    public AetherPsiphonMode PsiphonMode => Pick(AetherPsiphonMode.All, PsiphonModeIndex, AetherPsiphonMode.Auto);

    public AetherTor Tor => Pick(AetherTor.All, TorIndex, AetherTor.Off);

    public AetherTorBridges TorBridges => Pick(AetherTorBridges.All, TorBridgesIndex, AetherTorBridges.Auto);

    /// The port the listener binds, for the check and the query on it.
    public int ListenPort { get; }

    // Derived from Protocol, Transport, Psiphon, PsiphonMode and Tor.

    [Reactive]
    public partial bool WarpUsed { get; set; }

    [Reactive]
    public partial bool ShowTransport { get; set; }

    [Reactive]
    public partial bool ShowFragment { get; set; }

    [Reactive]
    public partial bool ShowFragmentSizes { get; set; }

    [Reactive]
    public partial bool ShowEch { get; set; }

    [Reactive]
    public partial bool ShowEchFields { get; set; }

    [Reactive]
    public partial bool ShowObfuscation { get; set; }

    [Reactive]
    public partial bool PsiphonOn { get; set; }

    [Reactive]
    public partial bool ShowPsiphonUnavailable { get; set; }

    [Reactive]
    public partial bool PsiphonCdnShown { get; set; }

    [Reactive]
    public partial bool PsiphonCdnSniShown { get; set; }

    [Reactive]
    public partial bool TorOn { get; set; }

    [Reactive]
    public partial bool ShowTorTransportsUnavailable { get; set; }

    [Reactive]
    public partial bool TorRelaysShown { get; set; }

    [Reactive]
    public partial bool TorBridgeLinesShown { get; set; }

    [Reactive]
    public partial bool ShowHops { get; set; }

    [Reactive]
    public partial bool ShowEndpoint { get; set; }

    [Reactive]
    public partial string InnerHopHint { get; set; }

    [Reactive]
    public partial bool IsScanning { get; set; }

    [Reactive]
    public partial bool NotScanning { get; set; }

    [Reactive]
    public partial string ScanText { get; set; }

    [Reactive]
    public partial bool ScanBlocked { get; set; }

    [Reactive]
    public partial bool ShowScanBlocked { get; set; }

    [Reactive]
    public partial bool CanScan { get; set; }

    [Reactive]
    public partial bool CoreAvailable { get; set; }

    [Reactive]
    public partial bool PsiphonAvailable { get; set; }

    [Reactive]
    public partial bool TorTransportsAvailable { get; set; }

    [Reactive]
    public partial bool CanClearPsiphon { get; set; }

    [Reactive]
    public partial AetherProtocol? SessionProtocol { get; set; }

    /// The command the choices above render.
    [Reactive]
    public partial string BuiltCommand { get; set; }

    /// Whether a command is typed that differs from the rendered one.
    [Reactive]
    public partial bool CommandIsCustom { get; set; }

    [Reactive]
    public partial string DefaultTargetStrategy { get; set; }

    [Reactive]
    public partial bool HasOtherSettings { get; set; }

    /// What the command box holds, the typed command winning and the rendered one standing in while it
    /// is empty.
    public string CommandText
    {
        get => KotlinText.IsBlank(Command) ? BuiltCommand : Command;
        set
        {
            // Writing back the text the box already shows is ignored. Without this, showing the
            // rendered command would turn it into a typed one.
            if ((value ?? string.Empty) == CommandText)
            {
                return;
            }
            if (KotlinText.IsBlank(value ?? string.Empty) && KotlinText.IsBlank(Command))
            {
                // Clearing the box while no command is typed changes nothing stored, because the
                // rendered command still stands in. The box is told to read CommandText again so
                // it shows the rendered text instead of staying empty. On a form thread that
                // notice is posted, so it lands after the binding has finished its own write.
                if (_ui is null)
                {
                    this.RaisePropertyChanged(nameof(CommandText));
                    return;
                }
                _ui.Post(_ => this.RaisePropertyChanged(nameof(CommandText)), null);
                return;
            }
            // Any other text, the rendered command included once the box is edited, becomes the
            // typed command. A blank value clears a typed command so the rendered one shows again.
            Command = value ?? string.Empty;
        }
    }

    /// The index of the shown strategy, or -1 when it is not on the list; while none is saved, the
    /// field's default stands in.
    public int TargetStrategyIndex
    {
        get
        {
            // A typed strategy is trimmed and matched case-insensitively, so "asis" selects the
            // "AsIs" entry when the list holds it.
            var shown = KotlinText.IsBlank(TargetStrategy) ? DefaultTargetStrategy : TargetStrategy.Trim();
            return Global.TargetStrategies.FindIndex(it => it.Equals(shown, StringComparison.OrdinalIgnoreCase));
        }
        set
        {
            // Picking the entry already shown writes nothing, so a default that stands in is not
            // stored as a choice.
            if (value < 0 || value >= Global.TargetStrategies.Count || value == TargetStrategyIndex)
            {
                return;
            }
            TargetStrategy = Global.TargetStrategies[value];
        }
    }

    /// The picked entry of the region list: 0 for any region, otherwise the code's place after it.
    public int PsiphonRegionIndex
    {
        get
        {
            var current = CurrentRegion();
            if (current.Length == 0)
            {
                return 0;
            }
            // A region not in the list gives 0, the 'any' entry, because IndexOf returns -1.
            return _regionCodes.IndexOf(current) + 1;
        }
        set
        {
            if (value < 0 || value > _regionCodes.Count || value == PsiphonRegionIndex)
            {
                return;
            }
            PsiphonRegion = value == 0 ? string.Empty : _regionCodes[value - 1];
        }
    }

    /// The form's thread, which updates from the core are posted to.
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    /// The region codes the picker lists after the 'any' entry, in its order.
    private List<string> _regionCodes = new();

    /// The regions the core reports.
    private List<string> _regions = new();

    public AetherLogViewModel Log { get; }

    public IReadOnlyList<string> ProtocolLabels { get; } = AetherLabels.Protocols;

    public IReadOnlyList<string> TransportLabels { get; } = AetherLabels.Transports;

    public IReadOnlyList<string> ScanModeLabels { get; } = AetherLabels.ScanModes;

    public IReadOnlyList<string> ObfuscationLabels { get; } = AetherLabels.Obfuscations;

    public IReadOnlyList<string> FingerprintLabels { get; } = AetherLabels.Fingerprints;

    public IReadOnlyList<string> IpVersionLabels { get; } = AetherLabels.IpVersions;

    public IReadOnlyList<string> PsiphonLabels { get; } = AetherLabels.Psiphons;

    public IReadOnlyList<string> PsiphonModeLabels { get; } = AetherLabels.PsiphonModes;

    public IReadOnlyList<string> TorLabels { get; } = AetherLabels.Tors;

    public IReadOnlyList<string> TorBridgesLabels { get; } = AetherLabels.TorBridges;

    public IReadOnlyList<string> TorRelaysLabels { get; } = AetherLabels.TorRelays;

    public IReadOnlyList<string> TargetStrategyLabels { get; } = Global.TargetStrategies;

    /// The suggestions for the ECH DNS and domain fields.
    public IReadOnlyList<string> EchDnsOptions { get; } = Global.AetherEchDnsOptions;

    public IReadOnlyList<string> EchDomainOptions { get; } = Global.AetherEchDomainOptions;

    /// The keys an action cannot do without, asked on the form's thread and answered there.
    public Interaction<AetherKeysQuestion, EAetherKeysChoice> KeysMissingInteraction { get; } = new();

    /// The request to open the key manager, which is a window: the form stays, the manager is shown over
    /// it, and closing the manager is what answers.
    public Interaction<RxVoid, RxVoid> OpenKeysInteraction { get; } = new();

    #endregion

    #region Public commands

    public ReactiveCommand<RxVoid, RxVoid> SaveCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> ScanCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelScanCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> ClearPsiphonCmd { get; }

    public Task Initialized { get; }

    /// Opens the key manager.
    public ReactiveCommand<RxVoid, RxVoid> OpenKeysCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> UseSettingsCmd { get; }

    #endregion

    #region Profile

    /// What the form would store: a detached copy carrying the editor's settings over the profile they
    /// were read from.
    public ProfileItem ToProfileItem(bool keepCommand = false)
    {
        // Each call builds a fresh copy, so callers such as Refresh may change the result without
        // touching _initial.
        var item = JsonUtils.DeepCopy(_initial) ?? new ProfileItem();
        var psiphon = Psiphon;
        var tor = Tor;
        var psiphonOn = psiphon != AetherPsiphon.Off;
        var torOn = tor != AetherTor.Off;
        item.ConfigType = EConfigType.Aether;
        item.Remarks = Remarks;
        item.Address = Address;
        item.Port = PortOf(Port);
        item.Finalmask = KotlinText.IsBlank(FinalMask.Text) ? string.Empty : FinalMask.Text;
        item.DialMode = KotlinText.IsBlank(DialMode.Text) ? string.Empty : DialMode.Text;
        // Set below only when it differs from the default.
        item.TargetStrategy = string.Empty;
        // Every extra is rebuilt over the copy of the handed-over profile, so extras the editor
        // does not show are kept. Psiphon and Tor fields are nulled while that chain is off, so
        // leftovers from an earlier choice are not stored.
        item.SetProtocolExtra(item.GetProtocolExtra() with
        {
            AetherProtocol = Protocol.Type,
            AetherTransport = Transport.Type,
            AetherMasqueSni = KotlinText.NullIfBlank(MasqueSni),
            AetherScanMode = Pick(AetherScanMode.All, ScanModeIndex, AetherScanMode.Balanced).Type,
            AetherObfuscation = Pick(AetherObfuscation.All, ObfuscationIndex, AetherObfuscation.Auto).Type,
            AetherFingerprint = Pick(AetherFingerprint.All, FingerprintIndex, AetherFingerprint.Chrome).Type,
            AetherIpVersion = Pick(AetherIpVersion.All, IpVersionIndex, AetherIpVersion.V4).Type,
            AetherWiwOuter = KotlinText.NullIfBlank(WiwOuter),
            AetherWiwInner = KotlinText.NullIfBlank(WiwInner),
            AetherFragment = Fragment,
            AetherFragmentSize = KotlinText.NullIfBlank(FragmentSize),
            AetherFragmentDelay = KotlinText.NullIfBlank(FragmentDelay),
            AetherEch = Ech,
            AetherEchDns = KotlinText.NullIfBlank(EchDns),
            AetherEchDomain = KotlinText.NullIfBlank(EchDomain),
            AetherDns = KotlinText.NullIfBlank(Dns),
            AetherExitLoc = KotlinText.NullIfBlank(ExitLoc),
            AetherExitNode = KotlinText.NullIfBlank(ExitNode.Name),
            AetherPsiphon = psiphonOn ? psiphon.Type : null,
            AetherPsiphonMode = psiphonOn ? PsiphonMode.Type : null,
            AetherPsiphonCdnIps = psiphonOn ? KotlinText.NullIfBlank(PsiphonCdnIps) : null,
            AetherPsiphonCdnSni = psiphonOn ? KotlinText.NullIfBlank(PsiphonCdnSni) : null,
            AetherPsiphonCdnSets = psiphonOn ? KotlinText.NullIfBlank(PsiphonCdnSets) : null,
            AetherPsiphonRegion = psiphonOn ? KotlinText.NullIfBlank(PsiphonRegion) : null,
            AetherPsiphonBundledList = psiphonOn && !PsiphonBundledList ? false : null,
            AetherTor = torOn ? tor.Type : null,
            AetherTorBridges = torOn ? TorBridges.Type : null,
            AetherTorBridgeLines = torOn ? KotlinText.NullIfBlank(TorBridgeLines) : null,
            AetherTorRelays = torOn ? Pick(AetherTorRelays.All, TorRelaysIndex, AetherTorRelays.Auto).Type : null,
            AetherCommand = null
        });
        var typed = KotlinText.Trim(Command ?? string.Empty);
        // A typed command is kept only when it differs from what the settings render, so a command
        // equal to the rendered one does not pin the profile. keepCommand keeps it even then.
        if (typed.Length > 0 && (keepCommand || typed != AetherCore.Of(item, ListenPort).Command))
        {
            item.SetProtocolExtra(item.GetProtocolExtra() with { AetherCommand = typed });
        }
        // The default strategy is computed from the finished item, because it depends on the chain
        // choices and the command set above.
        if (KotlinText.IsBlank(TargetStrategy ?? string.Empty)
            || (TargetStrategy ?? string.Empty) == AetherOutbound.DefaultTargetStrategy(item))
        {
            return item;
        }

        // Only a strategy other than the default is stored.
        item.TargetStrategy = TargetStrategy;
        return item;
    }

    /// Whether a saved profile still stands for what the checks answered on.
    public static bool HoldsChecked(ProfileItem current, ProfileItem checkedProfile, int listenPort)
    {
        // Both profiles are normalized on copies and compared as serialized text. Null taken ports
        // keep the comparison apart from the ports in use.
        return SavedAs(current, listenPort) == SavedAs(checkedProfile, listenPort);
    }

    /// A profile's saved text once a copy of it is normalized.
    private static string SavedAs(ProfileItem profile, int listenPort)
    {
        // A profile that cannot be copied stands in as an empty one; two such copies compare
        // equal.
        var copy = JsonUtils.DeepCopy(profile) ?? new ProfileItem();
        AetherFmt.Normalize(copy, null, listenPort);
        return JsonUtils.Serialize(copy, false, false) ?? string.Empty;
    }

    public async Task SaveAsync()
    {
        // The loop runs again whenever the form changed during an await. What is stored is always
        // the profile the checks and prompts answered on. It ends on a store, on any refusal, or
        // once a save has been accepted.
        while (!_saved)
        {
            if (KotlinText.IsBlank(Remarks))
            {
                NoticeManager.Instance.Enqueue(ResUI.PleaseFillRemarks);
                return;
            }
            var profile = ToProfileItem();
            // The copy is normalized and stored; the original tells later whether the form changed.
            var checkedProfile = JsonUtils.DeepCopy(profile) ?? profile;
            if (!AetherExit.TakesFinalMask(checkedProfile.Finalmask))
            {
                NoticeManager.Instance.Enqueue(string.Format(ResUI.MsgInvalidProperty, ResUI.TbAetherExitFinalMask));
                return;
            }
            if (AetherFmt.Normalize(checkedProfile, _source.TakenPorts, ListenPort) is { } problem)
            {
                NoticeManager.Instance.Enqueue(MessageOf(problem, checkedProfile, _source.TakenPorts, ListenPort));
                return;
            }
            var node = KotlinText.TrimOrNull(checkedProfile.GetProtocolExtra().AetherExitNode) ?? string.Empty;
            if (node.Length > 0)
            {
                var lookup = await _source.FindExitNodeAsync(node);
                // A node the lookup refuses is not stored.
                if (lookup is ExitNodeLookup.Problem nodeProblem)
                {
                    NoticeManager.Instance.Enqueue(AetherExitNodes.MessageOf(nodeProblem, node));
                    return;
                }
            }
            var needed = AetherIdentityManager.FilesNeededBy(AetherCore.Of(checkedProfile, ListenPort).Arguments);
            var missing = await MissingKeysAsync(needed);
            // A save accepted meanwhile, or a closed form, ends here so the same form is never
            // stored twice or stored after closing.
            if (_saved || _closed)
            {
                return;
            }
            // The comparison goes through the normalized saved text, so a change that normalizes
            // to the same profile does not force another round.
            if (!HoldsChecked(ToProfileItem(), profile, ListenPort))
            {
                // The form kept changing while the key files were read: what was checked is no longer
                // what would be stored, and the answer about them no longer goes.
                continue;
            }
            if (missing.Count > 0)
            {
                // The question is asked with scanning off, and the scan choice is offered only
                // while no scan runs. A lost or failed prompt answers Cancel, so nothing is
                // stored.
                var choice = await KeysMissingInteraction.HandleSafe(
                    new AetherKeysQuestion(false, !IsScanning), EAetherKeysChoice.Cancel);
                if (choice == EAetherKeysChoice.Anyway)
                {
                    // Checked again below: the form may have changed while the prompt was open.
                }
                else if (choice == EAetherKeysChoice.GetKeys)
                {
                    // Getting the keys ends this save. The user saves again once the key manager
                    // closes, and the keys are checked afresh then.
                    await OpenKeysAsync();
                    return;
                }
                else
                {
                    return;
                }
            }
            // Going ahead with missing keys is taken only if the form still holds what was
            // checked. Otherwise the loop checks everything again, keys included.
            if (!HoldsChecked(ToProfileItem(), profile, ListenPort))
            {
                continue;
            }
            await StoreAsync(checkedProfile);
            return;
        }
    }

    /// Keeps what is stored and closes; a failed store leaves the form open so nothing is lost.
    private async Task StoreAsync(ProfileItem profile)
    {
        if (await _source.SaveAsync(profile))
        {
            _saved = true;
            if (_item.IndexId.IsNullOrEmpty())
            {
                _item.IndexId = profile.IndexId;
            }
            NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            NoticeManager.Instance.Enqueue(ResUI.OperationFailed);
        }
    }

    /// The message for a problem the normalization found.
    public static string MessageOf(AetherProblem problem, ProfileItem profile, IEnumerable<int> takenPorts, int listenPort) => problem switch
    {
        AetherProblem.InvalidMasqueSni => ResUI.MsgAetherInvalidMasqueSni,
        AetherProblem.InvalidPeer => ResUI.MsgAetherInvalidEndpoint,
        AetherProblem.InvalidHop => ResUI.MsgAetherInvalidHop,
        AetherProblem.SharedHop => ResUI.MsgAetherSameHop,
        AetherProblem.InvalidFragment => ResUI.MsgAetherInvalidFragment,
        AetherProblem.InvalidDns => ResUI.MsgAetherInvalidDns,
        AetherProblem.InvalidExitLoc => ResUI.MsgAetherInvalidExitLoc,
        AetherProblem.InvalidEchDns => ResUI.MsgAetherInvalidEchDns,
        AetherProblem.InvalidEchDomain => ResUI.MsgAetherInvalidEchDomain,
        AetherProblem.ListenPortTaken => string.Format(ResUI.MsgAetherListenPortTaken,
            AetherFmt.TakenListenPort(profile, takenPorts, listenPort) ?? listenPort),
        AetherProblem.ListenPortShared => string.Format(ResUI.MsgAetherListenPortShared,
            AetherFmt.SharedListenPort(profile, listenPort) ?? listenPort),
        AetherProblem.ListenPortInvalid => string.Format(ResUI.MsgAetherListenPortInvalid,
            AetherFmt.InvalidListenPort(profile, listenPort) ?? listenPort),
        AetherProblem.ListenAddressInvalid => string.Format(ResUI.MsgAetherListenAddressInvalid,
            AetherFmt.InvalidListener(profile, listenPort) ?? string.Empty),
        AetherProblem.ListenAddressUnreachable => string.Format(ResUI.MsgAetherListenAddressUnreachable,
            AetherFmt.UnreachableListener(profile, listenPort) ?? string.Empty),
        AetherProblem.PsiphonNeedsMasque => ResUI.MsgAetherPsiphonNeedsMasque,
        AetherProblem.NextPortTaken => ResUI.MsgAetherNextPortTaken,
        AetherProblem.TorNeedsMasque => ResUI.MsgAetherTorNeedsMasque,
        AetherProblem.TorPsiphonConflict => ResUI.MsgAetherTorPsiphonConflict,
        AetherProblem.TorBridgesMissing => ResUI.MsgAetherTorBridgesMissing,
        _ => ResUI.MsgAetherInvalidCommand
    };

    #endregion

    #region Scan and keys

    /// <param name="anyway">Whether to scan although key files are missing; set when the missing-keys
    /// prompt was answered with going ahead and the form has not changed since.</param>
    public async Task ScanAsync(bool anyway = false)
    {
        if (IsScanning)
        {
            return;
        }
        var profile = ToProfileItem();
        // True from ScanOnceAsync means the scan stopped on missing keys. Only then is the
        // question asked, and never for a closed form.
        if (!await ScanOnceAsync(profile, anyway) || _closed)
        {
            return;
        }
        var choice = await KeysMissingInteraction.HandleSafe(new AetherKeysQuestion(true, true), EAetherKeysChoice.Cancel);
        if (choice == EAetherKeysChoice.Anyway)
        {
            // A form that changed meanwhile has its keys checked again.
            await ScanAsync(HoldsChecked(ToProfileItem(), profile, ListenPort));
        }
        else if (choice == EAetherKeysChoice.GetKeys)
        {
            await OpenKeysAsync();
        }
    }

    /// One scan of the profile; true when it stopped because key files are missing.
    private async Task<bool> ScanOnceAsync(ProfileItem profile, bool anyway)
    {
        // The protocol is read from the profile taken when the scan began, so a later pick in the
        // form does not change where the result goes or which keys are shown.
        var protocol = AetherProtocol.FromString(profile.GetProtocolExtra().AetherProtocol);
        var cancellation = new CancellationTokenSource();
        try
        {
            // The source is published before IsScanning is set. CancelScan, which needs both, only
            // sees a scan that can be cancelled.
            _scanCancellation = cancellation;
            SetScanning(true);
            try
            {
                RefreshSession();
                // A scan is refused while the running session uses the same identity as this
                // protocol. The session is read fresh just before, not taken from the last notice.
                var blocked = SessionProtocol is { } session && AetherIdentityManager.SharesIdentity(protocol, session);
                if (blocked)
                {
                    Log.Append(AetherLogPriority.Warn, ResUI.MsgAetherScanBlocked);
                    return false;
                }
                var node = KotlinText.TrimOrNull(profile.GetProtocolExtra().AetherExitNode) ?? string.Empty;
                if (node.Length > 0)
                {
                    var lookup = await _source.FindExitNodeAsync(node);
                    // The lookup and the key read take no token, so cancellation is checked after
                    // each of them.
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (lookup is ExitNodeLookup.Problem problem)
                    {
                        Log.Append(AetherLogPriority.Error, AetherExitNodes.MessageOf(problem, node));
                        return false;
                    }
                }
                if (!anyway)
                {
                    // Port 0 and the "info" level only shape the argument list the needed key
                    // files are read from; they do not start the scan.
                    var needed = AetherIdentityManager.FilesNeededBy(AetherArguments.Build(profile, 0, true, "info"));
                    var missing = await MissingKeysAsync(needed);
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (missing.Count > 0)
                    {
                        // Returned through the finally blocks, so IsScanning is already false when
                        // ScanAsync asks its question.
                        return true;
                    }
                }
                cancellation.Token.ThrowIfCancellationRequested();

                Log.Append(AetherLogPriority.Info, ResUI.MsgAetherScanStarted);
                var outcome = await _source.ScanAsync(profile, Log.AppendOutput, cancellation.Token);
                if (outcome.Outcome == AetherRunOutcome.CannotStart)
                {
                    Log.Append(AetherLogPriority.Error, ResUI.MsgAetherCoreCannotStart);
                }
                // A result can arrive even when the outcome is not a clean run. The fields are
                // filled from any result, and the failure is reported only when none came.
                if (outcome.Value is { } result)
                {
                    Log.Append(AetherLogPriority.Info, ScanOutcome(result));
                    ApplyScanResult(protocol, result);
                    NoticeManager.Instance.Enqueue(ResUI.MsgAetherScanSuccess);
                }
                else
                {
                    Log.Append(AetherLogPriority.Warn, ResUI.MsgAetherScanFailed);
                    NoticeManager.Instance.Enqueue(ResUI.MsgAetherScanFailed);
                }
                await ShowIdentityAsync(protocol);
                return false;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Cancelled is reported where the cancel happened, not read as a failure.
                return false;
            }
            finally
            {
                // Cleared before IsScanning goes false, so a cancel after this point finds nothing
                // to cancel.
                _scanCancellation = null;
                SetScanning(false);
            }
        }
        finally
        {
            // Disposed only after _scanCancellation was cleared, so CancelScan never reaches a
            // disposed source through the field.
            cancellation.Dispose();
        }
    }

    /// Asks a running scan to stop; one that has already finished is untouched.
    public void CancelScan()
    {
        var cancellation = _scanCancellation;
        // A source already cancelled is not logged twice.
        if (!IsScanning || cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }
        Log.Append(AetherLogPriority.Warn, ResUI.MsgAetherScanCancelled);
        cancellation.Cancel();
    }

    /// Clears the Psiphon data; refused while scanning or while a session runs.
    public async Task ClearPsiphonDataAsync()
    {
        if (IsScanning)
        {
            return;
        }
        RefreshSession();
        // Psiphon data is not cleared while any session runs. The source may still answer Blocked
        // for its own reasons, which is logged the same way.
        if (SessionProtocol != null)
        {
            Log.Append(AetherLogPriority.Warn, ResUI.MsgAetherPsiphonClearBlocked);
            return;
        }
        switch (await _source.ClearPsiphonDataAsync())
        {
            case AetherPsiphonClear.Cleared:
                Log.Append(AetherLogPriority.Info, ResUI.MsgAetherPsiphonCleared);
                break;
            case AetherPsiphonClear.Blocked:
                Log.Append(AetherLogPriority.Warn, ResUI.MsgAetherPsiphonClearBlocked);
                break;
            default:
                Log.Append(AetherLogPriority.Error, ResUI.MsgAetherPsiphonClearFailed);
                break;
        }
    }

    /// Opens the key manager and, once it is closed and the form is still open, shows the keys.
    public async Task OpenKeysAsync()
    {
        if (IsScanning)
        {
            return;
        }
        await OpenKeysInteraction.HandleSafe(RxVoid.Default, RxVoid.Default);
        // The manager's window can outlive the form; a closed form reads no keys.
        if (_closed)
        {
            return;
        }
        await ShowIdentityAsync(Protocol);
    }

    /// The keys the session's identities read from, logged on a change of the answer only.
    public async Task ShowIdentityAsync(AetherProtocol protocol)
    {
        AetherIdentityStatus status;
        try
        {
            status = await _source.IdentityStatusAsync(protocol);
        }
        catch (Exception e)
        {
            Logging.SaveLog("AetherEditor: the WARP keys could not be read", e);
            return;
        }
        // Statuses are compared by value, so reading the same keys again, as after every scan,
        // logs nothing. The first read always logs, because nothing has been reported yet.
        if (status == _reportedIdentity)
        {
            return;
        }
        _reportedIdentity = status;
        foreach (var line in KeyLines(status))
        {
            Log.Append(AetherLogPriority.Info, line);
        }
    }

    /// Detaches from the form: scans go, keys are not read back, and the session is no longer watched.
    public void OnClosed()
    {
        _closed = true;
        _source.SessionChanged -= OnSessionChanged;
        // A running scan is cancelled. Its finally blocks still run and reset the scanning state.
        _scanCancellation?.Cancel();
    }

    /// The endpoint a scan found, appending the hop when the protocol has one: the log reads what the
    /// form is about to show.
    public static string ScanOutcome(AetherScanResult result)
    {
        return result.InnerHop == null
            ? string.Format(ResUI.MsgAetherScanFound, result.Endpoint)
            : string.Format(ResUI.MsgAetherScanFoundHops, result.Endpoint, result.InnerHop);
    }

    /// What the log says about the keys, a line for each identity the protocol uses.
    public static List<string> KeyLines(AetherIdentityStatus status)
    {
        switch (status.Protocol)
        {
            // Masque and WireGuard use one identity each. Every other protocol is chained and
            // reports an outer and an inner identity.
            case var p when p == AetherProtocol.Masque:
                return new List<string> { KeyLine(status.Primary, ResUI.MsgAetherKeyMasqueReady, ResUI.MsgAetherKeyMasqueMissing) };
            case var p when p == AetherProtocol.WireGuard:
                return new List<string> { KeyLine(status.Primary, ResUI.MsgAetherKeyWireguardReady, ResUI.MsgAetherKeyWireguardMissing) };
            default:
                return new List<string>
                {
                    KeyLine(status.Primary, ResUI.MsgAetherKeyOuterReady, ResUI.MsgAetherKeyOuterMissing),
                    KeyLine(status.Secondary, ResUI.MsgAetherKeyInnerReady, ResUI.MsgAetherKeyInnerMissing)
                };
        }
    }

    /// One line of the form, the ready case filled in with the registration's device and addresses.
    public static string KeyLine(AetherIdentity? identity, string ready, string missing)
    {
        if (identity == null)
        {
            return missing;
        }
        // Long device ids are cut to eight characters plus an ellipsis. For example,
        // "0123456789ab" shows as "01234567…"; an id of eight or fewer is shown whole.
        var device = identity.DeviceId.Length > DeviceIdLength ? identity.DeviceId.Substring(0, DeviceIdLength) + '…' : identity.DeviceId;
        return string.Format(ready, device, identity.Ipv4, identity.Ipv6);
    }

    /// What a scan fills in: both addresses for a protocol with two hops, the chosen endpoint otherwise.
    private void ApplyScanResult(AetherProtocol protocol, AetherScanResult result)
    {
        // For two-hop protocols the endpoint fills the outer hop field, and the inner one is
        // written only when the scan reported it. Address and port are left untouched.
        if (protocol.TwoHops)
        {
            WiwOuter = result.Endpoint.ToString();
            if (result.InnerHop is { } inner)
            {
                WiwInner = inner.ToString();
            }
            return;
        }
        Address = result.Endpoint.Host;
        Port = result.Endpoint.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// The WGCF account files still missing. A read that fails — the directory can be missing on a
    /// first run, or an ACL or a transient FS error — is logged and every needed file counts as
    /// missing: the check is advice, and acting on it is the user's choice either way.
    private async Task<List<string>> MissingKeysAsync(IReadOnlyList<string> needed)
    {
        // Nothing needed means nothing is read, and no failure can be logged.
        if (needed.Count == 0)
        {
            return new List<string>();
        }
        try
        {
            return await _source.MissingKeysAsync(needed);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Logging.SaveLog("AetherEditor: the WARP keys could not be read", e);
            // Every needed file counts as missing. The caller then prompts, and the prompt still
            // lets the user go ahead.
            return needed.ToList();
        }
    }

    #endregion

    #region Support

    /// What the core offers, the exit nodes, the region list and the session's keys, off the form's
    /// thread.
    private async Task InitAsync()
    {
        try
        {
            var availability = await _source.AvailabilityAsync();
            CoreAvailable = availability.Core;
            PsiphonAvailable = availability.Psiphon;
            TorTransportsAvailable = availability.TorTransports;
            Refresh();
            // Set after the availability flags and the first Refresh, so the scan and clear
            // buttons reflect the core before the slower lookups below.
            var exitNodes = ExitNode;
            exitNodes.SetNodes(await _source.ExitNodesAsync());
            // The region list from the core replaces the empty one the constructor built from the
            // saved region alone.
            _regions = await _source.PsiphonRegionsAsync();
            RebuildRegions();
            await ShowIdentityAsync(Protocol);
        }
        catch (Exception e)
        {
            Logging.SaveLog("AetherEditor: the editor could not read what it shows", e);
        }
    }

    /// Raised on the core's watcher thread, so the update is moved to the form's one.
    private void OnSessionChanged()
    {
        OnUi(RefreshSession);
    }

    private void RefreshSession()
    {
        SessionProtocol = _source.SessionProtocol;
        Refresh();
    }

    /// Sets <see cref="IsScanning"/> along with the state that follows from it.
    private void SetScanning(bool scanning)
    {
        IsScanning = scanning;
        Refresh();
    }

    private void OnFieldChanged(string? name)
    {
        // Writes made by Refresh itself are skipped, as are properties outside the field list, so
        // derived flags do not retrigger a refresh.
        if (_refreshing || name is null || !IsField(name))
        {
            return;
        }
        if (name == nameof(ProtocolIndex))
        {
            // The keys shown depend on the protocol.
            ShowIdentityAsync(Protocol);
        }
        if (name == nameof(PsiphonRegion))
        {
            RebuildRegions();
        }
        if (name == nameof(PsiphonCdnSets))
        {
            // The checkboxes follow the text. Setting each IsChecked raises SetPsiphonCdnSet,
            // which writes back the same joined text, so the chain settles after one round.
            var chosen = AetherPsiphonCdnSet.Parse(PsiphonCdnSets).ToHashSet();
            foreach (var option in PsiphonCdnSetOptions)
            {
                option.IsChecked = chosen.Contains(option.Set);
            }
            PsiphonCdnSetsSummary = CdnSetsSummary();
        }
        Refresh();
    }

    /// Whether a change to the named field can change what the choices show, so writing back does not
    /// echo through the handler.
    private static bool IsField(string name) => name is
        nameof(Remarks) or nameof(Address) or nameof(ExitLoc) or nameof(Command)
        or nameof(ProtocolIndex) or nameof(FragmentDelay) or nameof(ScanModeIndex)
        or nameof(PsiphonCdnIps) or nameof(PsiphonCdnSni) or nameof(PsiphonRegion)
        or nameof(TransportIndex) or nameof(PsiphonCdnSets)
        or nameof(TorRelaysIndex) or nameof(TorBridgeLines) or nameof(IpVersionIndex)
        or nameof(TargetStrategy) or nameof(MasqueSni) or nameof(EchDomain) or nameof(Fragment)
        or nameof(TorIndex) or nameof(WiwOuter) or nameof(WiwInner) or nameof(FragmentSize) or nameof(PsiphonIndex)
        or nameof(Ech) or nameof(Dns) or nameof(EchDns) or nameof(ObfuscationIndex)
        or nameof(FingerprintIndex) or nameof(PsiphonModeIndex) or nameof(PsiphonBundledList)
        or nameof(TorBridgesIndex) or nameof(Port);

    /// Recomputes what the choices show and says.
    private void Refresh()
    {
        // Guards against re-entry: every property Refresh sets raises PropertyChanged, which would
        // otherwise call it again.
        if (_refreshing)
        {
            return;
        }
        _refreshing = true;
        try
        {
            var protocol = Protocol;
            var psiphon = Psiphon;
            var tor = Tor;
            var bridges = TorBridges;

            // WARP is used unless Psiphon or Tor is the only route; every WARP-only control hides
            // with it.
            WarpUsed = psiphon != AetherPsiphon.Only && tor != AetherTor.Only;
            var masque = protocol.OverMasque;
            var http2 = masque && Transport == AetherTransport.Http2;
            ShowTransport = WarpUsed && masque;
            ShowFragment = WarpUsed && http2;
            ShowFragmentSizes = ShowFragment && Fragment;
            ShowEch = WarpUsed && masque;
            ShowEchFields = ShowEch && Ech;
            ShowObfuscation = WarpUsed && !AetherArguments.MasqueOverHttp2(protocol, Transport, tor, psiphon);

            PsiphonOn = psiphon != AetherPsiphon.Off;
            ShowPsiphonUnavailable = PsiphonOn && !PsiphonAvailable;
            PsiphonCdnShown = PsiphonOn && PsiphonMode != AetherPsiphonMode.Direct;
            PsiphonCdnSniShown = PsiphonCdnShown && !KotlinText.IsBlank(PsiphonCdnIps);

            TorOn = tor != AetherTor.Off;
            // Bridges count as used unless never picked, or while chaining Tor with bridges on
            // auto.
            var bridgesUsed = bridges != AetherTorBridges.Never && !(tor == AetherTor.Chain && bridges == AetherTorBridges.Auto);
            ShowTorTransportsUnavailable = TorOn && bridgesUsed && !TorTransportsAvailable;
            TorRelaysShown = TorOn && (bridges == AetherTorBridges.Auto || bridges == AetherTorBridges.First);
            TorBridgeLinesShown = TorOn && bridges == AetherTorBridges.Own;

            ShowHops = WarpUsed && protocol.TwoHops;
            ShowEndpoint = WarpUsed && !protocol.TwoHops;
            // Only WireGuard over Masque gets the peer hint for the inner hop.
            InnerHopHint = protocol == AetherProtocol.WgOverMasque ? ResUI.TbAetherGoolPeerHint : ResUI.TbAetherEndpointHint;

            NotScanning = !IsScanning;
            ScanText = IsScanning ? ResUI.TbAetherScanning : ResUI.TbAetherScan;
            ScanBlocked = SessionProtocol is { } session && AetherIdentityManager.SharesIdentity(protocol, session);
            ShowScanBlocked = WarpUsed && ScanBlocked;
            CanScan = CoreAvailable && !IsScanning && !ScanBlocked;
            CanClearPsiphon = CoreAvailable && !IsScanning && SessionProtocol == null;

            // The rendered command is built with the typed one removed, so it always shows what
            // the settings alone produce.
            var current = ToProfileItem();
            current.SetProtocolExtra(current.GetProtocolExtra() with { AetherCommand = null });
            BuiltCommand = AetherCore.Of(current, ListenPort).Command;
            // A typed command that matches the rendered one after trimming is not counted as
            // custom.
            CommandIsCustom = !KotlinText.IsBlank(Command) && KotlinText.Trim(Command) != BuiltCommand;

            DefaultTargetStrategy = AetherOutbound.DefaultTargetStrategy(DefaultsProfile());
            HasOtherSettings = !KotlinText.IsBlank(Dns) || !KotlinText.IsBlank(ExitLoc)
                || (!KotlinText.IsBlank(TargetStrategy)
                    && (TargetStrategy ?? string.Empty) != DefaultTargetStrategy);
            PsiphonCdnSetsSummary = CdnSetsSummary();
        }
        finally
        {
            _refreshing = false;
        }
        // Raised after the guard is cleared; these three read other fields and have no setters of
        // their own that notify.
        this.RaisePropertyChanged(nameof(CommandText));
        this.RaisePropertyChanged(nameof(TargetStrategyIndex));
        this.RaisePropertyChanged(nameof(PsiphonRegionIndex));
    }

    /// A profile holding only what the default target strategy depends on.
    private ProfileItem DefaultsProfile()
    {
        // Holds only Tor, Psiphon and the typed command, so the shown default does not move with
        // fields that do not affect it.
        var profile = new ProfileItem { ConfigType = EConfigType.Aether };
        profile.SetProtocolExtra(new ProtocolExtraItem
        {
            AetherTor = Tor.Type,
            AetherPsiphon = Psiphon.Type,
            AetherCommand = KotlinText.NullIfBlank(Command)
        });
        return profile;
    }

    /// Records a pick from the settings expander, syncing the summary and the profile.
    public void SetPsiphonCdnSet(AetherPsiphonCdnSet set, bool chosen)
    {
        var planned = AetherPsiphonCdnSet.Parse(PsiphonCdnSets).ToHashSet();
        if (chosen)
        {
            planned.Add(set);
        }
        else
        {
            planned.Remove(set);
        }
        // An empty set of picks is stored as the empty text, which the summary reads as all sets.
        PsiphonCdnSets = AetherPsiphonCdnSet.Join(planned) ?? string.Empty;
    }

    /// What the sets expander says: all sets while none is chosen, otherwise the chosen sets' labels.
    private string CdnSetsSummary()
    {
        var sets = AetherPsiphonCdnSet.Parse(PsiphonCdnSets);
        if (sets.Count == 0)
        {
            return ResUI.TbAetherPsiphonCdnSetsAll;
        }
        var labels = AetherLabels.PsiphonCdnSets;
        // Each label is found by the set's place in All, which the labels list is kept in step
        // with.
        return string.Join(", ", sets.Select(set => labels[AetherPsiphonCdnSet.All.ToList().IndexOf(set)]));
    }

    /// Keeps the chosen region while it is still reported or typed, and rebuilds the drop-down:
    /// sorted by display name, whatever was typed last kept even when the core never listed it.
    private void RebuildRegions()
    {
        var current = CurrentRegion();
        // The typed region is added even when the core never listed it, and duplicates are
        // dropped. The list is sorted by the name shown, case-insensitively, in the UI culture.
        var codes = _regions.Concat(current.Length > 0 ? new[] { current } : Array.Empty<string>())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(RegionName, StringComparer.Create(System.Globalization.CultureInfo.CurrentUICulture, true))
            .ToList();
        var labels = new List<string> { ResUI.TbAetherPsiphonRegionAny };
        labels.AddRange(codes.Select(code => RegionName(code) + " (" + code + ")"));
        // An unchanged list is not written again: the picker clears its selection on a new one.
        if (!codes.SequenceEqual(_regionCodes) || PsiphonRegionLabels is null || !labels.SequenceEqual(PsiphonRegionLabels))
        {
            _regionCodes = codes;
            PsiphonRegionLabels = labels;
        }
        // Raised even when the list is kept, since the typed region may have moved to another
        // entry.
        this.RaisePropertyChanged(nameof(PsiphonRegionIndex));
    }

    /// What the region box holds, normalized the way the profile is stored.
    private string CurrentRegion()
    {
        return KotlinText.Uppercase(KotlinText.Trim(PsiphonRegion ?? string.Empty));
    }

    /// The code's name from the culture data, else the region's English name, else the code itself.
    private static string RegionName(string code)
    {
        try
        {
            // The "und-" prefix asks the culture data for the region on its own. The name is taken
            // from the parenthesized part of the display name; codes the culture data refuses fall
            // through to RegionInfo.
            if (InParentheses(System.Globalization.CultureInfo.GetCultureInfo("und-" + code).DisplayName) is { } name)
            {
                return name;
            }
        }
        catch (ArgumentException)
        {
        }
        try
        {
            var name = new System.Globalization.RegionInfo(code).EnglishName;
            return string.IsNullOrWhiteSpace(name) ? code : name;
        }
        catch (ArgumentException)
        {
            return code;
        }
    }

    /// What sits inside the parentheses that close the text, trimmed, or null; full-width parentheses
    /// count too.
    public static string? InParentheses(string text)
    {
        // The closing parenthesis is looked for after trailing spaces are trimmed, and the scan
        // walks back counting depth, so nesting is kept. For example, "a (b (c))" gives "b (c)". A
        // text not ending in a closing parenthesis, or one whose parentheses never balance, gives
        // null.
        var end = (text ?? string.Empty).TrimEnd().Length - 1;
        if (end < 0 || text[end] is not (')' or '\uFF09'))
        {
            return null;
        }
        var depth = 0;
        for (var i = end; i >= 0; i--)
        {
            if (text[i] is ')' or '\uFF09')
            {
                depth++;
            }
            else if (text[i] is '(' or '\uFF08' && --depth == 0)
            {
                // The range stops before the closing parenthesis at end. Empty or blank content
                // counts as no name, so the caller falls through to the region's English name.
                var inside = text[(i + 1)..end].Trim();
                return inside.Length > 0 ? inside : null;
            }
        }
        return null;
    }

    /// Runs an update on the form's thread; what the core reports arrives on its watcher thread, and
    /// the fields the update writes back are not safe to move from another one.
    private void OnUi(Action action)
    {
        // Runs inline on the form's thread or when no context was captured. A post from the
        // watcher thread runs later, possibly after the form has closed.
        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            action();
        }
        else
        {
            _ui.Post(_ => action(), null);
        }
    }

    /// The index within <paramref name="all"/>, 0 (what the form offers first) when it is not there.
    private static int IndexIn<T>(IReadOnlyList<T> all, T value)
    {
        // Values compare with Equals, so a saved value the list does not hold falls back to the
        // first entry.
        for (var i = 0; i < all.Count; i++)
        {
            if (Equals(all[i], value))
            {
                return i;
            }
        }
        return 0;
    }

    /// The entry at the index, <paramref name="fallback"/> when there is none.
    private static T Pick<T>(IReadOnlyList<T> all, int index, T fallback) => index >= 0 && index < all.Count ? all[index] : fallback;

    /// The number the form's port box reads as, or 0 for anything that is not a number of at most five
    /// digits.
    private static int PortOf(string? text)
    {
        var trimmed = KotlinText.Trim(text ?? string.Empty);
        // At most five digits, so the checked product cannot overflow. For example, "08080" reads
        // as 8080; blank or any non-digit reads as 0.
        if (trimmed.Length is 0 or > 5)
        {
            return 0;
        }
        int value = 0;
        foreach (var ch in trimmed)
        {
            // Whichever characters count as digits is decided by AetherDigits; anything it rejects
            // makes the whole port 0.
            var digit = AetherDigits.DigitOf(ch);
            if (digit < 0)
            {
                return 0;
            }
            value = checked(value * 10 + digit);
        }
        return value;
    }

    #endregion
}
