/*
 * Holds the mutable state of a home-screen view model that derives from MyReactiveObject. Private
 * fields keep timers, cancellation sources, counters, cached plans, and probe and update data.
 * Bindable properties serve the account sheet, referral and payment-history views.
 * ReactiveUI.SourceGenerators emits the bodies of the [Reactive] properties, so bound views see
 * each change. The class is partial, so the code that reads and writes these fields compiles into
 * this same type.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using ServiceLib.Base;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Resx;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    private const int PaymentsShown = 10;

    /// <summary>
    /// Nullable, so an id that was never set stays distinct from every real id, zero included.
    /// </summary>
    private int? _acctMenuId;
    private int? _acctTargetId;
    private Acct2Sheet? _acctSheet;
    private string? _acctRotatedLink;
    private int _acct2Running;
    /// <summary>
    /// Volatile, so every read sees the latest write from any thread and is not reordered around
    /// other volatile accesses. This lets a flag set on one thread be observed on another.
    /// </summary>
    private volatile bool _reloginAfterLogout;
    private long _autoHealthEpoch;
    private int _testAllRunning;
    private DateTime? _lastProbeAt;

    private const string BotUrl = "https://t.me/ExampleHelpBot";
    private const string FaqUrl = "https://vpn.example/#faq";
    private const string _tag = "GalvimexHome";

    private readonly MainWindowViewModel _main;
    /// <summary>
    /// A System.Threading.Timer runs its callback on a thread-pool thread, not the UI thread, and
    /// keeps firing until it is disposed.
    /// </summary>
    private Timer? _sessionTimer;
    private DateTime _connectedAt;
    private volatile bool _connected;
    private volatile bool _busy;
    private Timer? _guardTimer;
    private int _guardTickRunning;
    private volatile bool _recovering;
    private volatile bool _interrupted;
    private DateTime? _reloadBusySince;
    private Timer? _wakeTimer;
    private int _wakeSeen;
    private volatile bool _noConn;
    private volatile string? _guardTitle;
    private volatile string? _guardHint;
    private Timer? _accountTimer;
    private int _accountRefreshRunning;
    private int _serverRefreshRunning;
    private volatile string? _renewUrl;
    private volatile bool _accountOffline;
    private volatile string? _topupUrl;
    /// <summary>
    /// Owns the cancellation of the tokens it hands out, and it implements IDisposable.
    /// </summary>
    private CancellationTokenSource? _loginCts;
    private Timer? _loginCountdown;
    private volatile bool _loginUnavailable;
    private GalvimexSupportState? _supportState;
    private volatile bool _supportFullLoaded;
    private volatile GalvimexSupportAvailability _supportAvail;
    private Timer? _supportTimer;
    private int _supportTickRunning;
    private int _localSeq;
    private int _supportSendBusy;
    private volatile bool _supportOffline;
    private volatile bool _supportCanType;
    private volatile bool _loggingOut;
    private volatile string? _loginBotUrl;
    private bool _settingsLoading;
    /// <summary>
    /// Static, so one value is shared by every instance of this view model rather than held per
    /// screen.
    /// </summary>
    private static volatile bool _testProxyOn;
    private bool _skipOtherVpnCheck;
    private long _probeEpoch;
    private GalvimexProbeSnapshot? _probeSnapshot;
    private long _probeSnapshotEpoch;
    private IReadOnlyList<string>? _coreBlockedFiles;
    private const string AutoBadge = "";
    private string? _lastSessionText;
    /// <summary>
    /// A plain public field rather than a [Reactive] property, so changing it raises no change
    /// notification to bound views.
    /// </summary>
    public volatile bool PopoverActive;
    private Timer? _liveTimer;
    private int _pingRunning;
    private GalvimexPlans? _payPlans;
    private string? _payPlanId;
    private string? _payMethodId;
    private string? _payPageUrl;
    private CancellationTokenSource? _payCts;
    private volatile bool _payWaiting;
    private volatile bool _payOpenRequested;
    private string? _reportChip;
    private int _reportSendBusy;
    private int _inviteLoading;
    private TaskCompletionSource<bool>? _tunAskWait;
    private bool _tunBrowsersOnlyThisSession;
    private Timer? _updateTimer;
    private int _updateCheckRunning;
    private GalvimexUpdateInfo? _update;
    private string? _stagedDmg;
    private CancellationTokenSource? _updateCts;

    /// <summary>
    /// The generator emits a backing field and a setter that raises change notification only when
    /// the new value differs from the current one.
    /// </summary>
    [Reactive] public partial bool Acct2Loading { get; set; }

    [Reactive] public partial bool Acct2Manager { get; set; }

    [Reactive] public partial bool Acct2Guest { get; set; }

    [Reactive] public partial bool Acct2Offline { get; set; }

    [Reactive] public partial bool Acct2LoadError { get; set; }

    [Reactive] public partial bool Acct2HasDevices { get; set; }

    [Reactive] public partial bool Acct2Inviting { get; set; }

    [Reactive] public partial bool Acct2HasRef { get; set; }

    [Reactive] public partial string RefLink { get; set; }

    [Reactive] public partial bool RefHasLink { get; set; }

    [Reactive] public partial string RefInvited { get; set; }

    [Reactive] public partial string RefEarned { get; set; }

    [Reactive] public partial string RefRule { get; set; }

    [Reactive] public partial bool RewardIsMoney { get; set; }

    [Reactive] public partial bool RewardIsDays { get; set; }

    [Reactive] public partial bool Acct2HasPayments { get; set; }

    [Reactive] public partial bool Acct2PaymentsEmpty { get; set; }

    [Reactive] public partial bool Acct2PaymentsMore { get; set; }
}
