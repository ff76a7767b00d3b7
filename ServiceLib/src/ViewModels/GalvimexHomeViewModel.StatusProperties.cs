/*
 * Holds the home screen's state as plain bindable properties with no logic of its own. Other code
 * writes the values, and views bind to them. Each property is a partial declaration that the
 * ReactiveUI source generator completes with a backing field and a setter that raises a change
 * notification only when the new value differs. Related values, such as a text and the flag saying
 * whether to show it, are separate properties, so whoever sets one must also set the other.
 */
using ReactiveUI.SourceGenerators;
using ServiceLib.Base;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    [ReactiveUI.SourceGenerators.Reactive] public partial bool IsTesting { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial bool IsServerRefreshing { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string ServerRefreshStatus { get; set; }

    /// <summary>
    /// The Future properties form their own busy, warning and text trio, and they change
    /// independently of StatusText and StatusWarn.
    /// </summary>
    [ReactiveUI.SourceGenerators.Reactive] public partial bool FutureBusy { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool FutureWarn { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string FutureStatusText { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial string StatusText { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool StatusWarn { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string SubStatusText { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string LocationName { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string LocationBadge { get; set; }
    /// <summary>
    /// HasLocationBadge is not computed from LocationBadge, so it must be set alongside it.
    /// Otherwise the badge can show while empty or stay hidden while filled.
    /// </summary>
    [ReactiveUI.SourceGenerators.Reactive] public partial bool HasLocationBadge { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string LocationDetail { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string SubChipText { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool SubChipWarn { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool SubChipExpired { get; set; }

    /// <summary>
    /// The page flags are independent booleans, and nothing here keeps only one of them true.
    /// Switching pages therefore means clearing the previous flag as well as setting the new one.
    /// </summary>
    [ReactiveUI.SourceGenerators.Reactive] public partial bool ShowPicker { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool ShowHome { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool ShowSettings { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool ShowStats { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool ShowRouting { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool ShowSupport { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial bool IsAutoChoice { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string AutoCaption { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial bool ShowAccount { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string AccountStatusTitle { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string AccountStatusDetail { get; set; }
    /// <summary>
    /// AccountOk, AccountWarn and AccountBad are three separate flags rather than one state value,
    /// and nothing here keeps them mutually exclusive.
    /// </summary>
    [ReactiveUI.SourceGenerators.Reactive] public partial bool AccountOk { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool AccountWarn { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool AccountBad { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial string AccountTraffic { get; set; }
    /// <summary>
    /// Each Has flag below pairs with the text just above it, in the same way as HasLocationBadge.
    /// </summary>
    [ReactiveUI.SourceGenerators.Reactive] public partial bool HasAccountTraffic { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial string AccountPlan { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool HasAccountPlan { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial string AccountDevices { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool HasAccountDevices { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool HasDeviceList { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string AccountUpdated { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool IsAccountRefreshing { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial bool ShowExpiryBanner { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string ExpiryBannerText { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial bool AutoRun { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool AllTraffic { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool KillSwitch { get; set; }
    /// <summary>
    /// The three routing modes are also independent flags, so choosing one requires clearing the
    /// other two.
    /// </summary>
    [ReactiveUI.SourceGenerators.Reactive] public partial bool RouteExceptRu { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool RouteBlockedOnly { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool RouteAll { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string AppVersion { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial string SubscriptionInput { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial string ServerSearch { get; set; }
    /// <summary>
    /// NoServerMatches is stored rather than derived from ServerSearch, so it changes only when
    /// other code sets it after filtering.
    /// </summary>
    [ReactiveUI.SourceGenerators.Reactive] public partial bool NoServerMatches { get; set; }

    [ReactiveUI.SourceGenerators.Reactive] public partial string FirstRunStatus { get; set; }
    [ReactiveUI.SourceGenerators.Reactive] public partial bool ShowLoginChoice { get; set; }
}
