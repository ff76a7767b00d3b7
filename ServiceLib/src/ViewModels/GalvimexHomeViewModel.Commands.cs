/*
 * Holds the home screen's view state as private fields marked [Reactive], from which the
 * ReactiveUI source generator emits public properties in the other half of this partial class that
 * raise change notifications when set. The screen's actions are exposed as ReactiveCommand
 * properties for the view to bind. Those taking RxVoid carry no argument, while the string-typed
 * ones receive a value from the view. The commands are get-only, so they can be assigned only in
 * an initializer or constructor.
 */
using System.Text.Json;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using ServiceLib;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Models;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// <summary>
/// Galvimex home screen: connect orb, sign-in flow, account card, support chat
/// and the "other VPN running" banner.
/// </summary>
public partial class GalvimexHomeViewModel : MyReactiveObject
{
    // --- pre-login start flow ---
    [Reactive] private bool showLoginWaiting;          // centre waiting state
    [Reactive] private bool showLinkPaste;             // the manual paste-link flow
    [Reactive] private bool canUseTelegramLogin;
    [Reactive] private bool isLoginStarting;
    [Reactive] private bool isLoginImporting;
    /// <summary>
    /// This is the initial value, so the generated property shows this title before any code sets
    /// it.
    /// </summary>
    [Reactive] private string loginWaitingTitle = "Starting login…";
    [Reactive] private string loginCountdown = "";

    // --- account / balance card ---
    [Reactive] private string accountBalance = "";
    /// <summary>
    /// Stored separately from accountBalance rather than computed from it, so the flag and the text
    /// are set independently.
    /// </summary>
    [Reactive] private bool hasBalance;
    [Reactive] private bool hasTopup;

    // --- support chat ---
    [Reactive] private bool supportChatVisible = true;
    /// <summary>
    /// The bools in this group are all independent fields, and none is derived from another.
    /// </summary>
    [Reactive] private bool supportBotVisible;
    [Reactive] private bool supportGuest;
    [Reactive] private bool isSupportLoading;
    [Reactive] private bool supportEmpty;
    [Reactive] private string supportInput = "";
    [Reactive] private bool isSupportSending;
    /// <summary>
    /// Paired with hasSupportError, which is its own field and not computed from this text.
    /// </summary>
    [Reactive] private string supportError = "";
    [Reactive] private bool hasSupportError;
    [Reactive] private bool hasSupportUnread;

    // --- account expand-area block state ---
    [Reactive] private bool accountOffline;            // offline / couldn't-load block
    [Reactive] private bool accountShowingSaved;
    [Reactive] private bool accountSignedIn;
    /// <summary>
    /// Paired with hasTelegram, which is stored separately and not derived from this string.
    /// </summary>
    [Reactive] private string accountTelegram = "";
    [Reactive] private bool hasTelegram;

    /// <summary>
    /// Support's counterpart of accountOffline, kept as its own field so the two blocks can differ.
    /// </summary>
    [Reactive] private bool supportOffline;            // offline / couldn't-load support block
    /// <summary>
    /// Kept apart from supportSendEnabled, so typing and sending can be enabled separately.
    /// </summary>
    [Reactive] private bool supportCanType;
    [Reactive] private bool supportSendEnabled;
    [Reactive] private string supportPlaceholder = "";

    // --- log-out confirm row ---
    [Reactive] private bool showLogoutConfirm;
    [Reactive] private bool isLoggingOut;

    // --- other-VPN-running banner ---
    [Reactive] private bool showOtherVpn;
    [Reactive] private string otherVpnText = "";
    /// <summary>
    /// The RxVoid-to-RxVoid commands take no parameter and produce no result value.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> ConnectToggleCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> OtherVpnRetryCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> OtherVpnForceCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> ImportSubscriptionCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> AccountCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> AdvancedCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RenewCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> OpenPickerCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> ClosePickerCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RetestCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RefreshServersCmd { get; }

    /// <summary>
    /// Takes a string argument supplied by the view when the command is executed.
    /// </summary>
    public ReactiveCommand<string, RxVoid> SelectLocationCmd { get; }

    public ReactiveCommand<string, RxVoid> NavCmd { get; }

    /// <summary>
    /// Both this and SetProtocolCmd take their value from the view as a string argument.
    /// </summary>
    public ReactiveCommand<string, RxVoid> SetRoutingCmd { get; }
    public ReactiveCommand<string, RxVoid> SetProtocolCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> OpenBotCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> OpenFaqCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RefreshAccountCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> TopupCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> LoginTelegramCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelLoginCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> LoginOpenAgainCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> ShowLinkCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> ShowLoginCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SendSupportCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RetryAccountCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RetrySupportCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SignInCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> LogoutAskCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> LogoutCancelCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> LogoutConfirmCmd { get; }
}
