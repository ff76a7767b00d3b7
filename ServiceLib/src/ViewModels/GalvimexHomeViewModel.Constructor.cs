/*
 * Drives the home screen. The constructor fills every display string, builds the commands,
 * subscribes to property changes, starts Init through Bg and then starts four timers. Most
 * commands wrap their work in Bg. ToggleConnectAsync turns a connect-button press into a
 * reconnect, a disconnect or a connect, and turns any exception into a visible error state.
 * UpdateFuturePresentation reduces the raw connection flags, including the _connected and _noConn
 * fields that the other methods share, to one state that sets the button's flags and text. Timer
 * callbacks run on thread-pool threads, which is why several shared fields are volatile,
 * concurrent or locked.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>
/// экран «Главная»: подключить/отключить, смена сервера, статус, счёт, оплата и помощь.
/// живёт целиком в ServiceLib.
/// </summary>
public partial class GalvimexHomeViewModel : MyReactiveObject, IDisposable
{
    public ObservableCollection<GalvimexAcctDeviceRow> AcctDevices { get; } = new();
    public ObservableCollection<GalvimexAcctPayRow> AcctPayments { get; } = new();
    public EventChannel<string> AcctCopyRequested { get; } = new();
    private List<GalvimexAcctDevice> _acctDevices = new();
    private List<GalvimexPaymentItem> _acctPayments = new();
    private readonly GalvimexAutoTunnelHealth _autoHealth = new(null);
    /// <summary>один опрос защищённого API за раз.</summary>
    private readonly SemaphoreSlim _tunnelProbeGate = new(1, 1);
    public ObservableCollection<GalvimexCheckRowData> CheckRows { get; } = new();
    public ObservableCollection<GalvimexAdviceRow> CheckAdvice { get; } = new();

    /// <summary>
    /// volatile covers only the list reference; changing the list in place is not made visible by
    /// it.
    /// </summary>
    private volatile List<GalvimexProbe> _lastProbes = new();
    /// <summary>
    /// A concurrent dictionary lets delay values be written from several threads without taking a
    /// lock.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _delays = new();
    private readonly GalvimexAutoProbeFreshness _autoProbeFreshness = new(null);
    private readonly GalvimexReconnectPolicy _policy = new();
    private readonly GalvimexWakeDetector _wake = new();

    /// <summary>
    /// MinValue means no manual refresh has happened yet, so any elapsed-time check against it
    /// counts as long ago.
    /// </summary>
    private DateTime _accountLastManual = DateTime.MinValue;

    private readonly object _chatLock = new();
    private List<GalvimexChatMessage> _chat = new();      // снимок под блокировкой
    /// <summary>
    /// Starting at MinValue makes the first elapsed-time check against this field count as overdue.
    /// </summary>
    private DateTime _supportLastPoll = DateTime.MinValue;
    private readonly GalvimexSupportRequestIdentity _supportRequestIdentity = new();
    /// <summary>
    /// A public volatile field, so timer threads read the latest value the UI wrote.
    /// </summary>
    public volatile bool UiActive = true;

    /// <summary>эвент попросил показать «Настройки».</summary>
    public EventChannel<RxVoid> ShowAdvancedRequested { get; } = new();

    // состояние (строки — только при изменении)
    private string _deviceListKey = string.Empty;
    public ObservableCollection<ServiceLib.Services.GalvimexDeviceRow> AccountDeviceList { get; } = new();

    private string _locationsKey = string.Empty;
    public ObservableCollection<GalvimexLocationRow> Locations { get; } = new();

    private string _filteredKey = string.Empty;
    public ObservableCollection<GalvimexLocationRow> FilteredLocations { get; } = new();
    public IReadOnlyList<GalvimexKbItem> KnowledgeBase { get; } = GalvimexKbItem.All;
    public ObservableCollection<GalvimexChatRow> SupportMessages { get; } = new();
    private string _choice = "";
    private List<GalvimexLocations.Location> _locations = new();
    private readonly ServiceLib.Services.GalvimexProbeOutcomes _probeOutcomes = new();
    private readonly ServiceLib.Services.GalvimexSpeedHistory _speed = new();
    private DateTime _lastPing = DateTime.MinValue;
    private DateTime _lastSpeedUi = DateTime.MinValue;
    /// <summary>
    /// Same rule as _lastProbes: only swapping the whole set is covered by volatile.
    /// </summary>
    private volatile HashSet<string> _udpIds = new();
    public ObservableCollection<GalvimexPayRow> PayPlans { get; } = new();

    public ObservableCollection<GalvimexPayRow> PayMethods { get; } = new();
    public ObservableCollection<ServiceLib.Services.GalvimexReportChip> ReportChips { get; } = new();
    public EventChannel<string> ReportCopyRequested { get; } = new();
    private readonly GalvimexSupportRequestIdentity _reportRequestIdentity = new();

    // краткое описание текущего сервера
    private volatile string _serverDesc = "—";

    // обновление: просьба закрыть приложение для установки
    public EventChannel<RxVoid> QuitForUpdateRequested { get; } = new();

    public GalvimexHomeViewModel(MainWindowViewModel main)
    {
        _main = main;
        _config = AppManager.Instance.Config;

        // Every bound string gets a value before any command or subscription exists, so bindings
        // never start with null.
        StatusText = Loc.TapToConnect;
        FutureStatusText = Loc.Disconnected;  // кнопка сразу корректна до первого тика
        SubStatusText = string.Empty;
        LocationName = Loc.LocationAuto;
        LocationBadge = "";
        LocationDetail = Loc.Auto;
        SubscriptionInput = string.Empty;
        FirstRunStatus = string.Empty;
        SubChipText = Loc.SubUnknown;
        AccountStatusTitle = Loc.StatusUnknown;
        AccountStatusDetail = string.Empty;
        AccountTraffic = string.Empty;
        AccountPlan = string.Empty;
        AccountDevices = string.Empty;
        AccountUpdated = string.Empty;
        ExpiryBannerText = string.Empty;
        ShowFirstRun = true;
        AutoCaption = Loc.AutoCaption;
        ShowHome = true;
        AppVersion = "TER " + Utils.GetVersionInfo();

        IsAutoChoice = true;
        ShowLoginChoice = true;
        CanUseTelegramLogin = true;
        LoginWaitingTitle = Loc.LoginWaiting;
        LoginCountdown = string.Empty;
        AccountBalance = string.Empty;
        SupportInput = string.Empty;
        SupportError = string.Empty;
        SupportBotVisible = true;
        AccountTelegram = string.Empty;
        SupportPlaceholder = Loc.ChatPlaceholder;

        // ToggleConnectAsync has its own busy guard, so a second press while one is running
        // returns at once.
        ConnectToggleCmd = ReactiveCommand.CreateFromTask(() => Bg(ToggleConnectAsync));
        OtherVpnText = string.Empty;
        // Hides the other-VPN banner, then runs the same toggle again.
        OtherVpnRetryCmd = ReactiveCommand.CreateFromTask(() => Bg(async () =>
        {
            OnUi(() => ShowOtherVpn = false);
            await ToggleConnectAsync();
        }));
        // The flag is set before the toggle, so it is already in place when ConnectAsync runs.
        OtherVpnForceCmd = ReactiveCommand.CreateFromTask(() => Bg(async () =>
        {
            _skipOtherVpnCheck = true;
            OnUi(() => ShowOtherVpn = false);
            await ToggleConnectAsync();
        }));
        ImportSubscriptionCmd = ReactiveCommand.CreateFromTask(() => Bg(ImportSubscriptionAsync));
        LoginTelegramCmd = ReactiveCommand.CreateFromTask(() => Bg(LoginWithTelegramAsync));
        CancelLoginCmd = ReactiveCommand.CreateFromTask(() =>
        {
            // источник уже могли освободить — глотаем
            try { _loginCts?.Cancel(); } catch (ObjectDisposedException) { }
            return Task.CompletedTask;
        });
        LoginOpenAgainCmd = ReactiveCommand.CreateFromTask(() =>
        {
            if (_loginBotUrl is { } url) GalvimexHttp.OpenUrl(url);
            return Task.CompletedTask;
        });
        ShowLinkCmd = ReactiveCommand.CreateFromTask(() => { SetFirstRunMode(true, false); return Task.CompletedTask; });
        ShowLoginCmd = ReactiveCommand.CreateFromTask(() => { SetFirstRunMode(false, false); return Task.CompletedTask; });
        SendSupportCmd = ReactiveCommand.CreateFromTask(() => Bg(SendSupportAsync));
        TopupCmd = ReactiveCommand.CreateFromTask(() => { if (_topupUrl is { } url) GalvimexHttp.OpenUrl(url); return Task.CompletedTask; });
        AccountCmd = ReactiveCommand.CreateFromTask(async () => { await NavigateAsync("account"); });
        AdvancedCmd = ReactiveCommand.CreateFromTask(async () => { ShowAdvanced(); await Task.CompletedTask; });
        // These Init helpers run before RenewCmd is assigned, because RenewCmd copies whatever
        // PayOpenCmd holds at that moment.
        InitPayments();
        InitLive();
        InitCheck();
        InitReport();
        InitUpdate();
        InitTun();
        InitAccount2();
        InitTrial();
        RenewCmd = PayOpenCmd;
        // The profile task starts first and is awaited last, so both loads overlap. A failure in
        // the profile load still surfaces at the final await.
        RefreshAccountCmd = ReactiveCommand.CreateFromTask(() => Bg(async () =>
        {
            // профиль (план, FAQ) обновляется вместе со счётом
            var profile = Acct2LoadAsync(true);
            await RefreshAccountAsync(true, false);
            await profile;
        }));
        // Same overlap as RefreshAccountCmd; only the second argument to RefreshAccountAsync
        // differs.
        RetryAccountCmd = ReactiveCommand.CreateFromTask(() => Bg(async () =>
        {
            var profile = Acct2LoadAsync(true);
            await RefreshAccountAsync(true, true);
            await profile;
        }));
        RetrySupportCmd = ReactiveCommand.CreateFromTask(() => Bg(() => SupportOnOpenAsync(true)));
        SignInCmd = ReactiveCommand.CreateFromTask(async () => { SetFirstRunMode(false, false); await NavigateAsync("home"); });
        LogoutAskCmd = ReactiveCommand.CreateFromTask(() => { ShowLogoutConfirm = true; return Task.CompletedTask; });
        // Clearing _reloginAfterLogout keeps a cancelled logout from leaving that flag set for a
        // later one.
        LogoutCancelCmd = ReactiveCommand.CreateFromTask(() => { _reloginAfterLogout = false; ShowLogoutConfirm = false; return Task.CompletedTask; });
        LogoutConfirmCmd = ReactiveCommand.CreateFromTask(() => Bg(LogoutAsync));

        // Sending is enabled only when typing is allowed and no send is in flight, so can=true
        // with sending=true gives false.
        this.WhenAnyValue(x => x.SupportCanType, x => x.IsSupportSending, (can, sending) => can && !sending)
            .Subscribe(v => SupportSendEnabled = v);
        // WhenAnyValue also fires once on subscribe, which computes the first presentation.
        // _connected and _noConn are plain fields, so changing only them does not trigger a
        // recompute.
        this.WhenAnyValue(x => x.IsConnected, x => x.IsConnecting, x => x.IsDisconnecting, x => x.StatusWarn, x => x.SubChipExpired, x => x.ShowConnError)
            .Subscribe(_ => UpdateFuturePresentation());
        // Runs once on subscribe and again on every change to the search text.
        this.WhenAnyValue(x => x.ServerSearch)
            .Subscribe(_ => FilterServerRows());

        OpenPickerCmd = ReactiveCommand.CreateFromTask(async () => { await NavigateAsync("servers"); });
        ClosePickerCmd = ReactiveCommand.CreateFromTask(async () => { await NavigateAsync("home"); });
        NavCmd = ReactiveCommand.CreateFromTask<string>(NavigateAsync);
        SetRoutingCmd = ReactiveCommand.CreateFromTask<string>((string mode) => Bg(() => SetRoutingAsync(mode)));
        SetProtocolCmd = ReactiveCommand.CreateFromTask<string>((string p) => Bg(() => SetProtocolAsync(p)));
        OpenBotCmd = ReactiveCommand.CreateFromTask(async () => { GalvimexHttp.OpenUrl(BotUrl); await Task.CompletedTask; });
        OpenFaqCmd = ReactiveCommand.CreateFromTask(async () => { GalvimexHttp.OpenUrl(FaqUrl); await Task.CompletedTask; });
        // Skip(1) drops the value WhenAnyValue emits on subscribe, so creating the view model
        // writes no setting back.
        this.WhenAnyValue(x => x.AutoRun).Skip(1).Subscribe(v => Bg(() => SetAutoRunAsync(v)));
        this.WhenAnyValue(x => x.AllTraffic).Skip(1).Subscribe(v =>
        {
            // While settings are loading, changes are ignored: nothing is saved and the TUN state
            // is left alone.
            if (_settingsLoading) return;
            Bg(() => { GalvimexSettings.AllTraffic = v; return Task.CompletedTask; });
            // Turning the mode off switches EnableTun off at once. Turning it on tries TUN only
            // while connected; otherwise the value is just saved.
            if (!v)
            {
                if (_main.StatusBarViewModel.EnableTun) _main.StatusBarViewModel.EnableTun = false;
            }
            else if (_connected)
                Bg(async () =>
                {
                    // явный «включи полный режим»
                    if (await EnsureTunAsync(true) == TunResult.Skipped)
                        OnUi(() => SubStatusText = Loc.TunSkipped);
                });
        });
        // Same guard as AllTraffic: values echoed from settings loading are not applied.
        this.WhenAnyValue(x => x.KillSwitch).Skip(1).Subscribe(v =>
        {
            if (!_settingsLoading)
                Bg(() => SetKillSwitchAsync(v));
        });
        RetestCmd = ReactiveCommand.CreateFromTask(() => Bg(RetestAsync));
        RefreshServersCmd = ReactiveCommand.CreateFromTask(() => Bg(RefreshServerListAsync));
        GalvimexSubscriptionRefresh.Changed += _serverListChanged = () => Bg(ServerListChangedAsync);
        SelectLocationCmd = ReactiveCommand.CreateFromTask<string>((string key) => Bg(() => SelectLocationAsync(key)));
        GalvimexAccount.Changed += _accountChanged = () => RenderAccountAsync();

        _startup = Bg(Init);     // фоново: не блокирует окно

        // First runs come after 25, 15 and 10 seconds, then repeat at each interval. The returned
        // tasks are discarded, so their exceptions never reach the timer.
        _supportTimer = new Timer(a => _ = SupportTickAsync(), null, TimeSpan.FromSeconds(25), SupportPageEvery);
        _accountTimer = new Timer(a => _ = RefreshAccountAsync(false, false), null, TimeSpan.FromSeconds(15), AccountRefreshEvery);
        _guardTimer   = new Timer(a => _ = GuardTickAsync(), null, TimeSpan.FromSeconds(10), GuardInterval);
        _wakeTimer    = new Timer(_ =>
        {
            // Volatile.Write publishes the flag to whichever thread reads _wakeSeen. The timer
            // only sets it to 1 and never clears it.
            if (_wake.Observe(DateTime.UtcNow)) Volatile.Write(ref _wakeSeen, 1);
        }, null, GuardInterval, GuardInterval);
    }

    private readonly Action _serverListChanged;
    private readonly Action _accountChanged;
    private readonly Task _startup;

    /// <summary>
    /// Lets the startup work finish, then leaves the static change events and stops the timers, so
    /// a closed screen neither polls nor reacts any more.
    /// </summary>
    public void Dispose()
    {
        _startup.Wait();
        GalvimexSubscriptionRefresh.Changed -= _serverListChanged;
        GalvimexAccount.Changed -= _accountChanged;
        foreach (var timer in new[] { _supportTimer, _accountTimer, _guardTimer, _wakeTimer, _liveTimer, _updateTimer, _sessionTimer, _loginCountdown })
        {
            timer?.Dispose();
        }
    }

    /// <summary>
    /// Both the _connected field and the IsConnected property go to the resolver, and StatusWarn or
    /// ShowConnError together form one warning input.
    /// </summary>
    private void UpdateFuturePresentation()
    {
        var state = GalvimexConnectionPresentation.Resolve(
            _connected, IsConnected, IsConnecting, IsDisconnecting, _noConn, SubChipExpired,
            StatusWarn || ShowConnError);
        // At most one of FutureOn, FutureBusy and FutureWarn is true. For example, Connecting
        // gives only Busy, and Disconnected leaves all three false.
        FutureOn = state == GalvimexConnectionState.On;
        FutureBusy = state is GalvimexConnectionState.Connecting or GalvimexConnectionState.Disconnecting;
        FutureWarn = state is GalvimexConnectionState.NoConnection or GalvimexConnectionState.NoAccess or GalvimexConnectionState.Error;
        // For Error with StatusWarn false but ShowConnError true, the text is the generic PopWarn
        // rather than StatusText.
        FutureStatusText = state switch
        {
            GalvimexConnectionState.Disconnecting => Loc.Disconnecting,
            GalvimexConnectionState.Connecting => Loc.Connecting,
            GalvimexConnectionState.NoConnection => Loc.NoConnectionShort,
            GalvimexConnectionState.NoAccess => Loc.StatusExpired,
            // ошибка операции сильнее общей ошибки туннеля: пользователь должен увидеть что жать
            GalvimexConnectionState.Error => StatusWarn ? StatusText : Loc.PopWarn,
            GalvimexConnectionState.On => Loc.Connected,
            _ => Loc.Disconnected
        };
    }

    // включить/выключить; гард не даёт двойных проходов
    private async Task ToggleConnectAsync()
    {
        // A press while busy or while the server list refreshes is dropped, not queued.
        if (_busy || IsServerRefreshing) return;
        try
        {
            // Connected with no connectivity means a press reconnects instead of turning the VPN
            // off.
            if (_connected && _noConn) { await ManualReconnectAsync(); return; }
            if (_connected) await DisconnectAsync(); else await ConnectAsync();
        }
        catch (Exception ex)
        {
            // цепочка включения должна завершаться видимым переходом
            Logging.SaveLog(_tag, ex);
            // Busy and connecting are cleared before the error is raised, so the guard above lets
            // the next press through. RefreshStateAsync then brings the flags back in line with
            // the real state.
            SetBusy(false);
            OnUi(() => IsConnecting = false);
            // Only the exception's type name goes into the user-facing message; the full exception
            // goes to the log.
            await RaiseConnErrorAsync(Loc.ErrTitleConnect, "ошибка при включении: " + ex.GetType().Name);
            await RefreshStateAsync();
        }
    }

    /// <summary>публикует смену системного прокси; в тестовом экземпляре только запоминает
    /// состояние и пишет в лог.</summary>
    private static void PublishSysProxy(ESysProxyType type)
    {
        // In a test instance _testProxyOn becomes true only for ForcedChange; every other type
        // counts as off, and nothing is published.
        if (GalvimexTestHooks.IsTestInstance)
        {
            Logging.SaveLog($"{_tag}: test instance: system proxy {type} suppressed");
            _testProxyOn = type == ESysProxyType.ForcedChange;
            return;
        }

        AppEvents.SysProxyChangeRequested.Publish(type);
    }
}
