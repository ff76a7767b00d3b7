using System.Diagnostics.CodeAnalysis;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Aether;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Resx;
using ReactiveUI.SourceGenerators;

namespace ServiceLib.ViewModels;

/// <summary>
/// Gets new WARP keys, shows the keys in use in the terminal (<see cref="Log"/>) and edits the settings of the key getting.
/// </summary>
public partial class AetherKeysViewModel : MyReactiveObject
{
    /// <summary>
    /// The labels of the fingerprints, <see cref="AetherLabels.Fingerprints"/>.
    /// </summary>
    public IReadOnlyList<string> FingerprintLabels { get; }

    /// <summary>
    /// The API names the fields offer, the default first.
    /// </summary>
    public IReadOnlyList<ApiNameOption> ApiNameOptions { get; }

    /// <summary>
    /// The DNS of ECH.
    /// </summary>
    public IReadOnlyList<string> EchDnsOptions { get; }

    /// <summary>
    /// The name of the ECH domain.
    /// </summary>
    public IReadOnlyList<string> EchDomainOptions { get; }

    /// <summary>
    /// Where the settings, the exit nodes and the keys live, <see cref="AetherKeysSource"/> unless another is handed in.
    /// </summary>
    private readonly IAetherKeysSource _source;

    /// <summary>
    /// The UI thread <see cref="OnSessionChanged"/> hands its change to.
    /// </summary>
    private readonly SynchronizationContext? _ui;

    /// <summary>
    /// Lets the settings be written one at a time, so that the last typed settings is not overwritten by an earlier writing.
    /// </summary>
    private readonly SemaphoreSlim _saving = new(1, 1);

    /// <summary>
    /// The key last shown of each key in use, <see cref="AetherKey.File"/>, so that a key is shown again only when it changed.
    /// </summary>
    private readonly Dictionary<string, AetherIdentity> _shownKeys = new(StringComparer.Ordinal);

    /// <summary>
    /// Stops a key getting, <see cref="CancelCmd"/>.
    /// </summary>
    private CancellationTokenSource? _renewal;

    /// <summary>
    /// The settings are being shown, so the changes of the fields are not taken as changes of the settings.
    /// </summary>
    private bool _showing;

    /// <summary>
    /// The window is closed, <see cref="OnClosed"/>.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// A key getting is running.
    /// </summary>
    [Reactive]
    public partial bool IsRenewing { get; set; }

    /// <summary>
    /// <see cref="IsRenewing"/> flipped.
    /// </summary>
    [Reactive]
    public partial bool NotRenewing { get; set; }

    /// <summary>
    /// The core that gets the keys is there, <see cref="IAetherKeysSource.IsCoreAvailableAsync"/>.
    /// </summary>
    [Reactive]
    public partial bool CoreAvailable { get; set; }

    /// <summary>
    /// What the connection running now runs as, <c>null</c> when none runs (<see cref="AetherKeysSource.SessionProtocol"/>).
    /// </summary>
    [Reactive]
    public partial Aether.AetherProtocol? SessionProtocol { get; set; }

    /// <summary>
    /// The running connection uses the keys the settings would renew (<see cref="AetherIdentityManager.UsesKeysOf"/>).
    /// </summary>
    [Reactive]
    public partial bool Blocked { get; set; }

    /// <summary>
    /// The get button, the core is there, nothing is renewing now and the running connection does not use the keys.
    /// </summary>
    [Reactive]
    public partial bool CanGetKeys { get; set; }

    /// <summary>
    /// The label of the get button, renewing or not.
    /// </summary>
    [Reactive]
    public partial string GetKeysText { get; set; }

    /// <summary>
    /// The command built from the settings.
    /// </summary>
    [Reactive]
    public partial string BuiltCommand { get; set; }

    /// <summary>
    /// The command is typed in by hand and is run as it is, <see cref="AetherKeys.IsCustom"/>.
    /// </summary>
    [Reactive]
    public partial bool CommandIsCustom { get; set; }

    public AetherKeysViewModel() : this(null)
    {
    }

    public AetherKeysViewModel(IAetherKeysSource? source)
    {
        // Captured here, so the constructor must run on the UI thread for OnUi to post back to it.
        // When it is null, OnUi runs the action inline.
        _ui = SynchronizationContext.Current;
        FingerprintLabels = AetherLabels.Fingerprints;
        ApiNameOptions =
        [
            new ApiNameOption(string.Empty, ResUI.TbPresetDefault),
            .. AetherKeys.ApiNameOptions.Select(name => new ApiNameOption(name, name))
        ];
        EchDnsOptions = Global.AetherEchDnsOptions;
        EchDomainOptions = Global.AetherEchDomainOptions;
        _config = AppManager.Instance.Config;
        _source = source ?? new AetherKeysSource(_config, null);
        Settings = _source.LoadSettings();
        KindOptions = AetherKeyKind.All
            .Select(kind => new AetherKeyKindOption(kind, KindLabel(kind), kind == Settings.Kind))
            .ToList();
        ExitNode = new ExitNodeFieldViewModel(Settings.ExitNode);
        FinalMask = new PresetFieldViewModel(FieldPresets.FinalMask, Settings.FinalMask);
        DialMode = new PresetFieldViewModel(FieldPresets.DialMode, Settings.DialMode);
        Log = new AetherLogViewModel(ResUI.TbAetherKeysLogEmpty);

        // Taken as there until InitAsync asks the source, so the get button is not greyed out
        // while that check is pending.
        CoreAvailable = true;
        SessionProtocol = _source.SessionProtocol;
        Show();

        foreach (var option in KindOptions)
        {
            option.PropertyChanged += (_, e) =>
            {
                // Only the option that becomes checked sets Kind. The others being unchecked by
                // the radio group fire too, but are skipped.
                if (!_showing && e.PropertyName == nameof(AetherKeyKindOption.IsChecked) && option.IsChecked)
                {
                    Kind = option.Kind;
                }
            };
        }

        ExitNode.PropertyChanged += (_, e) =>
        {
            if (!_showing && e.PropertyName == nameof(ExitNodeFieldViewModel.Name))
            {
                // A null name is saved as an empty string, matching the other text fields, so the
                // record comparison in Update never sees null against empty.
                Update(settings => settings with { ExitNode = ExitNode.Name ?? string.Empty });
            }
        };
        FinalMask.PropertyChanged += (_, e) =>
        {
            if (!_showing && e.PropertyName == nameof(PresetFieldViewModel.Text))
            {
                Update(settings => settings with { FinalMask = FinalMask.Text ?? string.Empty });
            }
        };
        DialMode.PropertyChanged += (_, e) =>
        {
            if (!_showing && e.PropertyName == nameof(PresetFieldViewModel.Text))
            {
                Update(settings => settings with { DialMode = DialMode.Text ?? string.Empty });
            }
        };

        _source.SessionChanged += OnSessionChanged;

        GetKeysCmd = ReactiveCommand.CreateFromTask(GetKeysAsync, this.WhenAnyValue(x => x.CanGetKeys));
        CancelCmd = ReactiveCommand.Create(Cancel, this.WhenAnyValue(x => x.IsRenewing));
        UseSettingsCmd = ReactiveCommand.Create(UseSettings, this.WhenAnyValue(x => x.NotRenewing));

        // Started without awaiting. Callers and tests that need the core check, the key lines and
        // the exit nodes can await Initialized.
        Initialized = InitAsync();
    }

    /// <summary>
    /// The settings as they are saved now.
    /// </summary>
    public AetherKeysSettings Settings { get; private set; }

    /// <summary>
    /// The kinds of keys to get, <see cref="AetherKeyKind"/>. <see cref="AetherKeyKind.AllKeys"/> gets the keys of all of them.
    /// </summary>
    public IReadOnlyList<AetherKeyKindOption> KindOptions { get; }

    /// <inheritdoc cref="AetherKeysSettings.Kind"/>
    public AetherKeyKind Kind
    {
        get => Settings.Kind;
        set => Update(settings => settings with { Kind = value ?? AetherKeyKind.AllKeys });
    }

    /// <inheritdoc cref="AetherKeysSettings.EnrollAddress"/>
    public string ApiAddress
    {
        get => Settings.EnrollAddress;
        set => Update(settings => settings with { EnrollAddress = value ?? string.Empty });
    }

    /// <inheritdoc cref="AetherKeysSettings.ApiSni"/>
    public string ApiSni
    {
        get => Settings.ApiSni;
        set => Update(settings => settings with { ApiSni = value ?? string.Empty });
    }

    /// <inheritdoc cref="AetherKeysSettings.ApiHost"/>
    public string ApiHost
    {
        get => Settings.ApiHost;
        set => Update(settings => settings with { ApiHost = value ?? string.Empty });
    }

    /// <summary>
    /// What a blank API address stands for, <c>null</c> when it is filled in.
    /// </summary>
    public string? ApiAddressHeldName => HeldNameOf(Settings.EnrollAddress);

    /// <inheritdoc cref="ApiAddressHeldName"/>
    public string? ApiSniHeldName => HeldNameOf(Settings.ApiSni);

    /// <inheritdoc cref="ApiAddressHeldName"/>
    public string? ApiHostHeldName => HeldNameOf(Settings.ApiHost);

    /// <summary>
    /// The name a blank field falls back to, or <c>null</c> when the field is filled in.
    /// </summary>
    /// <param name="value">What the field holds.</param>
    private string? HeldNameOf(string value)
    {
        // A blank or whitespace field shows the label of the default entry, ApiNameOptions[0]. For
        // example, "" and "  " both show it, while "x" gives null.
        return string.IsNullOrWhiteSpace(value)
            ? ApiNameOptions[0].Display
            : null;
    }

    /// <inheritdoc cref="AetherKeysSettings.Fragment"/>
    public bool Fragment
    {
        get => Settings.Fragment;
        set => Update(settings => settings with { Fragment = value });
    }

    /// <inheritdoc cref="AetherKeysSettings.FragmentSize"/>
    public string FragmentSize
    {
        get => Settings.FragmentSize;
        set => Update(settings => settings with { FragmentSize = value ?? string.Empty });
    }

    /// <inheritdoc cref="AetherKeysSettings.FragmentDelay"/>
    public string FragmentDelay
    {
        get => Settings.FragmentDelay;
        set => Update(settings => settings with { FragmentDelay = value ?? string.Empty });
    }

    /// <inheritdoc cref="AetherKeysSettings.Ech"/>
    public bool Ech
    {
        get => Settings.Ech;
        set => Update(settings => settings with { Ech = value });
    }

    /// <inheritdoc cref="AetherKeysSettings.EchDns"/>
    public string EchDns
    {
        get => Settings.EchDns;
        set => Update(settings => settings with { EchDns = value ?? string.Empty });
    }

    /// <inheritdoc cref="AetherKeysSettings.EchDomain"/>
    public string EchDomain
    {
        get => Settings.EchDomain;
        set => Update(settings => settings with { EchDomain = value ?? string.Empty });
    }

    /// <inheritdoc cref="AetherKeysSettings.Fingerprint"/>
    public int FingerprintIndex
    {
        // A saved fingerprint that is not in the list shows as the first entry (IndexIn gives 0).
        // Nothing is saved until the user picks one.
        get => IndexIn(AetherFingerprint.All, Settings.Fingerprint);
        set
        {
            // An index outside the list, such as -1 from a box with nothing selected, is ignored
            // and the saved fingerprint is kept.
            if (value < 0 || value >= AetherFingerprint.All.Count)
            {
                return;
            }

            Update(settings => settings with { Fingerprint = AetherFingerprint.All[value] });
        }
    }

    /// <inheritdoc cref="AetherKeysSettings.ExitNode"/>
    public ExitNodeFieldViewModel ExitNode { get; }

    /// <inheritdoc cref="AetherKeysSettings.FinalMask"/>
    public PresetFieldViewModel FinalMask { get; }

    /// <inheritdoc cref="AetherKeysSettings.DialMode"/>
    public PresetFieldViewModel DialMode { get; }

    /// <inheritdoc cref="AetherKeysSettings.Command"/>
    public string CommandText
    {
        // A blank saved command means "follow the settings", so the built command is shown. Only a
        // non-blank Command is run as typed.
        get => KotlinText.IsBlank(Settings.Command) ? BuiltCommand : Settings.Command;
        set
        {
            var command = value ?? string.Empty;
            // Writing back the text already shown (for example when focus leaves the box) must not
            // turn the built command into a custom one.
            if (command == CommandText)
            {
                return;
            }

            // A typed command that trims to exactly the built one is saved as empty. That keeps it
            // following later changes of the settings instead of freezing a copy.
            Update(settings => settings with
            {
                Command = AetherKeys.Trim(command) == AetherKeys.BuiltCommand(settings) ? string.Empty : command
            });
        }
    }

    /// <summary>
    /// The terminal of the tool.
    /// </summary>
    public AetherLogViewModel Log { get; }

    /// <summary>
    /// Whether <see cref="InitAsync"/> is done.
    /// </summary>
    public Task Initialized { get; }

    public ReactiveCommand<RxVoid, RxVoid> GetKeysCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> UseSettingsCmd { get; }

    /// <summary>
    /// Checks the settings, gets new keys and shows them in the terminal.
    /// Nothing is got while the running connection uses the keys.
    /// </summary>
    public async Task GetKeysAsync()
    {
        // Guards against a second run and against running after the window closed. The command is
        // already disabled through CanGetKeys, but GetKeysAsync is public.
        if (IsRenewing || _closed)
        {
            return;
        }

        // The settings are read once, so edits made during the run cannot change which arguments
        // or exit node this run uses.
        var settings = Settings;
        if (AetherKeys.Problem(settings) is { } problem)
        {
            NoticeManager.Instance.Enqueue(MessageOf(problem));
            return;
        }

        var arguments = AetherKeys.RunArguments(settings);
        // Arguments that name no kind give nothing to renew, so this returns without a message.
        if (AetherKeys.KindOf(arguments) is not { } kind)
        {
            return;
        }

        // The source is disposed when the method leaves. Cancel and OnClosed may still hold it
        // through _renewal, which is why TryCancel swallows ObjectDisposedException.
        using var cancellation = new CancellationTokenSource();
        _renewal = cancellation;
        SetRenewing(true);
        try
        {
            // The session is read again right before the check, since the connection may have
            // started after the button was last refreshed.
            RefreshSession();
            if (SessionProtocol is { } protocol && AetherIdentityManager.UsesKeysOf(protocol, kind))
            {
                Log.Append(AetherLogPriority.Warn, ResUI.MsgAetherRenewBlocked);
                return;
            }

            var node = AetherKeys.Trim(settings.ExitNode);
            // The exit node is looked up only when one is named. An empty name skips the lookup.
            if (node.Length > 0 && await _source.FindExitNodeAsync(node) is ExitNodeLookup.Problem problemOfNode)
            {
                NoticeManager.Instance.Enqueue(AetherExitNodes.MessageOf(problemOfNode, node));
                return;
            }

            // A cancel pressed during the exit node lookup stops here, before the core tool is
            // started.
            cancellation.Token.ThrowIfCancellationRequested();
            Log.Append(AetherLogPriority.Info, ResUI.MsgAetherKeyRenewing);
            var keys = await _source.RenewAsync(kind, arguments, settings.Exit, Log.AppendOutput, cancellation.Token);
            if (keys is null)
            {
                Log.Append(AetherLogPriority.Error, ResUI.MsgAetherKeyRenewFailed);
                return;
            }

            Log.Append(AetherLogPriority.Info, ResUI.MsgAetherKeyRenewed);
            ShowKeys(keys, false);
            NoticeManager.Instance.Enqueue(ResUI.MsgAetherKeyRenewed);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            await ShowKeysInUseAsync(true);
        }
#pragma warning disable CA1031 // Do not catch general exception types
        catch (Exception ex)
        {
            Logging.SaveLog("AetherKeys: getting new WARP keys failed", ex);
            Log.Append(AetherLogPriority.Error, ResUI.MsgAetherKeyRenewFailed);
        }
#pragma warning restore CA1031 // Do not catch general exception types
        finally
        {
            // _renewal is cleared before IsRenewing drops, so a Cancel arriving after the run is
            // never handed a disposed source while IsRenewing still reads true.
            _renewal = null;
            SetRenewing(false);
        }
    }

    /// <see cref="CancelCmd"/>.
    public void Cancel()
    {
        // Copied once, so the checks and the cancel below act on the same source even if the run
        // ends in between.
        var cancellation = _renewal;
        // A second press after the first cancel logs nothing more.
        if (!IsRenewing || cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }

        Log.Append(AetherLogPriority.Warn, ResUI.MsgAetherKeyRenewCancelled);
        TryCancel(cancellation);
    }

    /// <summary>
    /// Throws away the hand typed command, <see cref="CommandText"/> shows what is built again, <see cref="UseSettingsCmd"/>.
    /// </summary>
    public void UseSettings()
    {
        Update(settings => settings with { Command = string.Empty });
    }

    /// <summary>
    /// The window is closed: stops listening to the running connection and stops a key getting that has not finished yet.
    /// </summary>
    public void OnClosed()
    {
        // Set first, so a GetKeysAsync reached after closing returns at once.
        _closed = true;
        _source.SessionChanged -= OnSessionChanged;

        var cancellation = _renewal;
        if (cancellation is not null)
        {
            TryCancel(cancellation);
        }
    }

    /// <summary>
    /// What the tool says when the settings cannot be used, <see cref="AetherKeys.Problem"/>.
    /// </summary>
    /// <param name="problem">Why the settings cannot be used.</param>
    public static string MessageOf(AetherKeysProblem problem)
    {
        return problem switch
        {
            AetherKeysProblem.InvalidEnrollAddress => ResUI.MsgAetherKeysInvalidApiAddress,
            AetherKeysProblem.InvalidApiSni => ResUI.MsgAetherKeysInvalidApiSni,
            AetherKeysProblem.InvalidApiHost => ResUI.MsgAetherKeysInvalidApiHost,
            AetherKeysProblem.InvalidFragment => ResUI.MsgAetherInvalidFragment,
            AetherKeysProblem.InvalidEchDns => ResUI.MsgAetherInvalidEchDns,
            AetherKeysProblem.InvalidEchDomain => ResUI.MsgAetherInvalidEchDomain,
            AetherKeysProblem.InvalidFinalMask => string.Format(ResUI.MsgInvalidProperty, ResUI.TbAetherExitFinalMask),
            _ => ResUI.MsgAetherKeysInvalidCommand
        };
    }

    /// <summary>
    /// The terminal line telling whether the key is there.
    /// </summary>
    /// <param name="key">The key in use.</param>
    public static string KeyLine(AetherKey key)
    {
        // The match is on the exact file name, compared by value. Any other file name falls to the
        // last branch and gets the masque inner wording.
        return key.File switch
        {
            "aether-wg.toml" => AddServerAetherViewModel.KeyLine(key.Identity,
                ResUI.MsgAetherKeyWireguardReady, ResUI.MsgAetherKeyWireguardMissing),
            "aether-wg-secondary.toml" => AddServerAetherViewModel.KeyLine(key.Identity,
                ResUI.MsgAetherKeyWireguardInnerReady, ResUI.MsgAetherKeyWireguardInnerMissing),
            "aether-masque.toml" => AddServerAetherViewModel.KeyLine(key.Identity,
                ResUI.MsgAetherKeyMasqueReady, ResUI.MsgAetherKeyMasqueMissing),
            "aether-masque-gool.toml" => AddServerAetherViewModel.KeyLine(key.Identity,
                ResUI.MsgAetherKeyGoolReady, ResUI.MsgAetherKeyGoolMissing),
            _ => AddServerAetherViewModel.KeyLine(key.Identity,
                ResUI.MsgAetherKeyMasqueInnerReady, ResUI.MsgAetherKeyMasqueInnerMissing)
        };
    }

    /// <summary>
    /// The label the option shows, <see cref="AetherKeyKind.AllKeys"/> has words of its own.
    /// </summary>
    /// <param name="kind">The option, the protocol or the all of them.</param>
    public static string KindLabel(AetherKeyKind kind)
    {
        // For any kind but AllKeys, the label comes from the protocol its Type names.
        return kind == AetherKeyKind.AllKeys ? ResUI.TbAetherKeysKindAll : AetherLabels.ProtocolLabel(Aether.AetherProtocol.FromString(kind.Type));
    }

    /// <summary>
    /// Checks whether the core is there, shows the keys in use and reads the exit nodes.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            // The core check goes first so the get button shows the right state as soon as
            // possible, even if reading the keys or exit nodes then fails.
            CoreAvailable = await _source.IsCoreAvailableAsync();
            Refresh();

            await ShowKeysInUseAsync(false);
            ExitNode.SetNodes(await _source.ExitNodesAsync());
        }
#pragma warning disable CA1031 // Do not catch general exception types
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so Initialized always completes without an
            // exception.
            Logging.SaveLog("AetherKeys: the WARP keys window could not read what it shows", ex);
        }
#pragma warning restore CA1031 // Do not catch general exception types
    }

    /// <summary>
    /// A change of the settings done in the window itself, saved (<see cref="SaveAsync"/>) and then shown again (<see cref="Show"/>).
    /// Nothing is saved while nothing changed.
    /// </summary>
    private void Update(Func<AetherKeysSettings, AetherKeysSettings> change)
    {
        var current = Settings;
        // While a key getting runs, every change is dropped, so the settings the run started with
        // stay saved. Show still runs below, which puts the fields back to the saved values.
        var changed = IsRenewing ? current : change(current);
        if (changed != current)
        {
            // Settings is replaced as a whole record and never edited in place. That lets the !=
            // above spot "nothing changed" by comparing records.
            Settings = changed;
            this.RaisePropertyChanged(nameof(Settings));

            // The save is not awaited. SaveAsync reads Settings only once it holds _saving, so the
            // writing that lands last carries the newest settings, even if several saves queue up.
            _ = SaveAsync();
        }

        // This runs even when nothing changed, so a field that was edited but refused (while
        // renewing, or set to the same value) is redrawn from Settings.
        Show();
    }

    /// <summary>
    /// Saves the settings, one writing at a time so that an earlier writing is not the last one to land.
    /// </summary>
    private async Task SaveAsync()
    {
        // Only one writing runs at a time. The settings are read inside the lock, so a waiting
        // save always writes the newest record.
        await _saving.WaitAsync();
        try
        {
            await _source.SaveSettingsAsync(Settings);
        }
#pragma warning disable CA1031 // Do not catch general exception types
        catch (Exception ex)
        {
            // A failed save is only logged. The window keeps the changed settings in memory.
            Logging.SaveLog("AetherKeys: the settings of the WARP keys window could not be saved", ex);
        }
#pragma warning restore CA1031 // Do not catch general exception types
        finally
        {
            _saving.Release();
        }
    }

    /// <summary>
    /// Shows the settings in the window.
    /// </summary>
    private void Show()
    {
        var settings = Settings;

        // While this flag is set, the PropertyChanged handlers wired in the constructor ignore the
        // field changes made here. Without it, showing the settings would call Update again and
        // loop back into Show.
        _showing = true;
        try
        {
            foreach (var option in KindOptions)
            {
                option.IsChecked = option.Kind == settings.Kind;
            }

            // Only assigns when the value differs, so a field the user is typing in is not reset
            // and raises no extra change.
            if (ExitNode.Name != settings.ExitNode)
            {
                ExitNode.Name = settings.ExitNode;
            }
            if (FinalMask.Text != settings.FinalMask)
            {
                FinalMask.Text = settings.FinalMask;
            }
            if (DialMode.Text != settings.DialMode)
            {
                DialMode.Text = settings.DialMode;
            }

            BuiltCommand = AetherKeys.BuiltCommand(settings);
            CommandIsCustom = AetherKeys.IsCustom(settings);
            Refresh();
        }
        finally
        {
            _showing = false;
        }

        // These are raised after _showing is cleared and outside the try. A binding that writes
        // back then goes through Update, which finds no change and saves nothing.
        this.RaisePropertyChanged(nameof(Kind));
        this.RaisePropertyChanged(nameof(ApiAddress));
        this.RaisePropertyChanged(nameof(ApiSni));
        this.RaisePropertyChanged(nameof(ApiHost));
        this.RaisePropertyChanged(nameof(ApiAddressHeldName));
        this.RaisePropertyChanged(nameof(ApiSniHeldName));
        this.RaisePropertyChanged(nameof(ApiHostHeldName));
        this.RaisePropertyChanged(nameof(Fragment));
        this.RaisePropertyChanged(nameof(FragmentSize));
        this.RaisePropertyChanged(nameof(FragmentDelay));
        this.RaisePropertyChanged(nameof(Ech));
        this.RaisePropertyChanged(nameof(EchDns));
        this.RaisePropertyChanged(nameof(EchDomain));
        this.RaisePropertyChanged(nameof(FingerprintIndex));
        this.RaisePropertyChanged(nameof(CommandText));
    }

    /// <summary>
    /// Decides what the get button says and does now, from whether a key is renewing (<see cref="IsRenewing"/>), whether the core is there (<see cref="CoreAvailable"/>)
    /// and whether the running connection uses the keys (<see cref="Blocked"/>).
    /// </summary>
    private void Refresh()
    {
        NotRenewing = !IsRenewing;
        GetKeysText = IsRenewing ? ResUI.TbAetherRenewing : ResUI.TbAetherGetKeys;

        var protocol = SessionProtocol;
        // The settings only block renewal while a connection runs. Arguments that give no kind
        // never block.
        Blocked = protocol is not null
                  && AetherKeys.KindOf(AetherKeys.RunArguments(Settings)) is { } kind
                  && AetherIdentityManager.UsesKeysOf(protocol, kind);
        // All three conditions must hold. For example, a core that is there with nothing renewing
        // is still disabled when Blocked is true.
        CanGetKeys = CoreAvailable && !IsRenewing && !Blocked;
    }

    /// <summary>
    /// Sets <see cref="IsRenewing"/> and puts the get button back to it, <see cref="Refresh"/>.
    /// </summary>
    /// <param name="renewing">Whether a key is renewing.</param>
    private void SetRenewing(bool renewing)
    {
        IsRenewing = renewing;
        Refresh();
    }

    /// <summary>
    /// The running connection changed: <see cref="RefreshSession"/> on the UI thread.
    /// </summary>
    private void OnSessionChanged()
    {
        // The source may raise SessionChanged from any thread, and the reactive properties must be
        // set on the UI thread.
        OnUi(RefreshSession);
    }

    /// <summary>
    /// Puts <see cref="SessionProtocol"/> and <see cref="CanGetKeys"/> back to it, <see cref="Refresh"/>.
    /// </summary>
    private void RefreshSession()
    {
        SessionProtocol = _source.SessionProtocol;
        Refresh();
    }

    /// <summary>
    /// Shows the keys in use. <paramref name="onlyChanges"/> hides the keys the terminal already shows.
    /// </summary>
    /// <param name="onlyChanges">Whether the keys shown before need not be shown again.</param>
    private async Task ShowKeysInUseAsync(bool onlyChanges)
    {
        try
        {
            // The key list is read whole. Reading it again with onlyChanges set adds lines only
            // for keys whose identity differs from the last one shown.
            ShowKeys(await _source.KeysAsync(), onlyChanges);
        }
#pragma warning disable CA1031 // Do not catch general exception types
        catch (Exception ex)
        {
            Logging.SaveLog("AetherKeys: the WARP keys could not be read", ex);
        }
#pragma warning restore CA1031 // Do not catch general exception types
    }

    /// <summary>
    /// Shows the keys in use, <see cref="KeyLine"/>.
    /// A key that did not change since it was last shown is hidden when <paramref name="onlyChanges"/> is set.
    /// </summary>
    /// <param name="keys">The keys in use.</param>
    /// <param name="onlyChanges">Whether the keys already shown are hidden.</param>
    private void ShowKeys(IReadOnlyList<AetherKey> keys, bool onlyChanges)
    {
        foreach (var key in keys)
        {
            // Keys are told apart by file name, compared ordinally. A key is skipped only when its
            // identity equals the one shown last for that file.
            if (onlyChanges && _shownKeys.TryGetValue(key.File, out var shown) && shown == key.Identity)
            {
                continue;
            }

            // Recorded even when onlyChanges is false, so a later changes-only pass compares
            // against what the terminal shows now.
            _shownKeys[key.File] = key.Identity;
            Log.Append(AetherLogPriority.Info, KeyLine(key));
        }
    }

    /// <summary>
    /// Stops <paramref name="cancellation"/>, ignoring a source that is already disposed.
    /// </summary>
    /// <param name="cancellation">The token to stop.</param>
    private static void TryCancel(CancellationTokenSource cancellation)
    {
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the UI thread.
    /// </summary>
    /// <param name="action">What is to be done.</param>
    private void OnUi(Action action)
    {
        // When already on the UI context, or when none was captured, the action runs at once.
        // Otherwise it is posted and runs later.
        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            action();
        }
        else
        {
            _ui.Post(_ => action(), null);
        }
    }

    /// <summary>
    /// Where <paramref name="value"/> is in <paramref name="all"/>, <c>0</c> when it is not there.
    /// </summary>
    /// <param name="all">What is offered.</param>
    /// <param name="value">The value looked for.</param>
    private static int IndexIn<T>(IReadOnlyList<T> all, T value)
    {
        for (var index = 0; index < all.Count; index++)
        {
            if (Equals(all[index], value))
            {
                return index;
            }
        }

        // A value that is not found gives 0, the first entry. An empty list also gives 0.
        return 0;
    }
}
