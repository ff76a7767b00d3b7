/*
 * Drives the home screen of a proxy client: connection status with an elapsed-time counter, the
 * selected server card with flag, subtitle and latency, live upload and download speeds, and a
 * strip showing a subscription's remaining quota and days left. Loaded and IsVisibleChanged start
 * the one-second timer and call RefreshState, which reads the connection flag and then reloads the
 * server card asynchronously. While loaded, statistics events feed UpdateSpeedStatistics, which
 * adds every transferred byte to a count stored in the config. ShowRemaining subtracts that count
 * from the provider's figure taken by UpdateUsageStrip. Ping results come back through a shared
 * SpeedtestService callback and are dropped unless they belong to the server shown at that moment.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ServiceLib.Resx;
using System.Text.RegularExpressions;
using ServiceLib.Models.Dto;
using ServiceLib.Enums;
using Window = System.Windows.Window;
using ServiceLib.Events;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Models.Entities;
using ServiceLib.Manager;
using ServiceLib.Handler;
using ServiceLib.Common;
using ServiceLib.Models.Configs;
using ServiceLib.Services;

namespace ralraRia.Views;

public partial class DalbedexHomeView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Ticks once a second on the UI thread. It only redraws the elapsed-time text, runs only while
    /// the view is visible and loaded, and is created once in the constructor.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Set the first time CheckConnectionState sees a connection and cleared on disconnect, so
    /// repeated refreshes while connected keep the counter running instead of restarting it.
    /// </summary>
    private System.DateTime? _connectedSince;
    /// <summary>
    /// Bytes moved since this view was created; it is never reset, so disconnecting and
    /// reconnecting keeps adding to the same session total.
    /// </summary>
    private long _sessionBytes;
    /// <summary>
    /// Null when the strip is hidden, -1 when the provider reports no quota (shown as unlimited),
    /// otherwise total minus upload and download at the time the subscription data was read.
    /// </summary>
    private long? _subRemaining;              // remaining data left of the active sub's quota
    /// <summary>
    /// Starts at DateTime.MinValue, so the first tick that moves bytes saves at once; after that,
    /// saves are at least 30 seconds apart.
    /// </summary>
    private System.DateTime _usageSavedAt;           // throttles Save while counting
    private static Config _config => AppManager.Instance.Config;
    private System.IDisposable? _statsSubscription;
    private System.IDisposable? _proxyChangeSubscription;
    private bool _isConnected = false;
    /// <summary>
    /// Together with _pingAt, this forms a one-entry cache: the server last tested and when its
    /// test began, used to skip repeat tests within 30 seconds.
    /// </summary>
    private string _pingIndexId = string.Empty;
    /// <summary>
    /// Created lazily on the first measurement and reused afterwards; its result callback reads
    /// _currentServer at the moment each result arrives.
    /// </summary>
    private SpeedtestService? _pingService;
    /// <summary>
    /// Guards against overlapping latency tests, both from the click handler and from the refresh
    /// path.
    /// </summary>
    private bool _pingRunning;
    private System.DateTime _pingAt;
    /// <summary>
    /// The server shown on the card; when it is null, a connect click opens the Add page instead of
    /// connecting.
    /// </summary>
    private ProfileItem? _currentServer;

    public DalbedexHomeView()
    {
        InitializeComponent();
        _timer = new();
        _timer.Interval = System.TimeSpan.FromSeconds(1);
        _timer.Tick += Timer_Tick;
        this.Loaded += DalbedexHomeView_Loaded;
        this.Unloaded += DalbedexHomeView_Unloaded;
        this.IsVisibleChanged += DalbedexHomeView_IsVisibleChanged;
    }

    /// <summary>
    /// Loaded can fire again when the control is re-added to the tree. That is why each
    /// subscription is disposed before it is recreated, and the Changed handler is removed before
    /// it is added, so handlers never stack.
    /// </summary>
    private void DalbedexHomeView_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyThemeStyle();
        RefreshState();
        _statsSubscription?.Dispose();
        // Statistics may be published on any thread; ObserveOn moves them to the UI thread before
        // UpdateSpeedStatistics touches controls.
        _statsSubscription = AppEvents.DispatcherStatisticsRequested.AsObservable()
               .ObserveOn(RxSchedulers.MainThreadScheduler)
               .Subscribe(UpdateSpeedStatistics);
        _proxyChangeSubscription?.Dispose();
        _proxyChangeSubscription = AppEvents.SysProxyChangeRequested.AsObservable()
               .ObserveOn(RxSchedulers.MainThreadScheduler)
               .Subscribe((ESysProxyType p) => { RefreshState(); });
        DalbedexConnection.Changed -= OnConnectionChanged;
        DalbedexConnection.Changed += OnConnectionChanged;
        _timer.Start();
    }

    /// <summary>
    /// Dispatcher.Invoke runs RefreshState on the UI thread and blocks the raising thread until it
    /// finishes.
    /// </summary>
    private void OnConnectionChanged() => Dispatcher.Invoke(RefreshState);

    /// <summary>
    /// Undoes everything Loaded set up, so a detached view receives no events and no timer ticks.
    /// </summary>
    private void DalbedexHomeView_Unloaded(object sender, RoutedEventArgs e)
    {
        DalbedexConnection.Changed -= OnConnectionChanged;
        _timer.Stop();
        _statsSubscription?.Dispose();
        _proxyChangeSubscription?.Dispose();
    }

    /// <summary>
    /// Hiding only stops the timer; the statistics and proxy subscriptions stay live, so usage
    /// keeps counting while another page is shown. Becoming visible reapplies the theme in case the
    /// look or accent changed meanwhile.
    /// </summary>
    private void DalbedexHomeView_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if ((bool)e.NewValue)
        {
            ApplyThemeStyle();
            RefreshState();
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    /// <summary>
    /// Delay encodes three states: 0 means nothing measured, so the address or subscription
    /// subtitle takes the slot; a positive value is shown in green as milliseconds; a negative
    /// value is a failed test, shown as a red cross.
    /// </summary>
    private void ShowPing(int delay)
    {
        if (delay == 0)
        {
            txtServerPing.Visibility = System.Windows.Visibility.Collapsed;
            txtServerSubtitle.Visibility = System.Windows.Visibility.Visible;
            return;
        }
        txtServerPing.Text = delay > 0 ? $"{delay} ms" : "✕";
        txtServerPing.Foreground = new System.Windows.Media.SolidColorBrush(delay > 0
            ? System.Windows.Media.Color.FromRgb(34, 197, 94)
            : System.Windows.Media.Color.FromRgb(239, 68, 68));
        txtServerPing.Visibility = System.Windows.Visibility.Visible;
        txtServerSubtitle.Visibility = System.Windows.Visibility.Collapsed;
    }

    // Ad-hoc ping: measure once, right inside the ping position.
    // One URL test, shown, replaced when the next server loads.
    private void TxtServerPing_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marking the event handled stops it from bubbling to the card row, which would otherwise
        // navigate to the Servers page.
        e.Handled = true;   // don't act as the profile card's row-click behind it
        var server = _currentServer;
        if (server is null || _pingRunning)
        {
            return;
        }
        // The placeholder stays until the SpeedtestService callback calls ShowPing for this
        // server.
        txtServerPing.Text = "…";
        _ = MeasurePingAsync(server, force: true);   // explicit click always measures, even if cached
    }

    // Measure latency for a server and show it in the ping position.
    // Cached per IndexId and skipped while a spot-test runs, so the timer-driven
    // refresh doesn't hammer the proxy — unless forced by an explicit click.
    private async Task MeasurePingAsync(ProfileItem server, bool force = false)
    {
        // Skips the test when one is already running, or, when not forced, when the same server
        // began a test less than 30 seconds ago. Example: a refresh 10 seconds after a test of
        // server A returns at once, while a test of server B goes ahead.
        if (_pingRunning || (!force && server.IndexId == _pingIndexId
            && System.DateTime.UtcNow - _pingAt < System.TimeSpan.FromSeconds(30)))
        {
            return;
        }
        // The flag is set before the first await. A second call arriving during the wait loop
        // therefore sees it and returns.
        _pingRunning = true;
        // The home page can load before ralraRia's core is up — wait for it instead of
        // firing a test against a dead proxy and leaving the "…" click placeholder stuck.
        // Bounded so we never spin forever.
        for (int i = 0; i < 60 && !CoreManager.Instance.IsReady; i++)
        {
            await Task.Delay(250);
        }
        // The cache key and time are recorded before the test runs, so a failed or slow test still
        // counts as fresh for the next 30 seconds.
        _pingIndexId = server.IndexId;
        _pingAt = System.DateTime.UtcNow;
        try
        {
            // The callback checks the result's IndexId against the current server. A result that
            // arrives after the user switched servers is dropped, and Delay text that is not an
            // integer is ignored.
            _pingService ??= new SpeedtestService(_config, result =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (result.IndexId == _currentServer?.IndexId && int.TryParse(result.Delay, out var d))
                    {
                        ShowPing(d);
                    }
                });
                return Task.CompletedTask;
            });
            // Tests only this one server with the real-ping action; no cancellation token is
            // passed, so the loop runs to completion. The finally block clears the running flag
            // even if RunLoop throws.
            await _pingService.RunLoop(ESpeedActionType.Realping, [server], default);
        }
        finally
        {
            _pingRunning = false;
        }
    }

    /// <summary>
    /// The server reload is fire-and-forget. Its exceptions are swallowed inside
    /// RefreshServerInfoAsync, so callers never wait for or observe it.
    /// </summary>
    public void RefreshState()
    {
        CheckConnectionState();
        _ = RefreshServerInfoAsync();
    }

    /// <summary>
    /// Syncs the orb, status text, shield colour, power icon, timer visibility and pill button with
    /// DalbedexConnection.IsConnected, and caches the flag in _isConnected for the timer and the
    /// toggle button.
    /// </summary>
    private void CheckConnectionState()
    {
        _isConnected = DalbedexConnection.IsConnected;
        orbControl.IsConnected = _isConnected;

        if (_isConnected)
        {
            if (_connectedSince is null)
            {
                _connectedSince = System.DateTime.Now;
            }

            txtConnectionStatus.Text = ResUI.dalbedex_connected;
            iconShield.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
            iconPower.Visibility = System.Windows.Visibility.Collapsed;
            txtTimer.Visibility = System.Windows.Visibility.Visible;

            UpdatePillButton(true);
        }
        else
        {
            _connectedSince = null;

            txtConnectionStatus.Text = ResUI.dalbedex_not_connected;
            iconShield.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
            iconPower.Visibility = System.Windows.Visibility.Visible;
            txtTimer.Visibility = System.Windows.Visibility.Collapsed;

            UpdatePillButton(false);
        }
    }

    /// <summary>
    /// Rebuilds the pill for the given state. The label is found inside the button's template, so
    /// if the template has not been applied yet, the colours change but the label text is left as
    /// it was.
    /// </summary>
    private void UpdatePillButton(bool isConnected)
    {
        var accent = ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF");
        // Deeper scales every channel by 0.75 here; see Deeper for a worked example.
        var deeper = Deeper(accent, 0.25f);
        if (isConnected)
        {
            // Connected → Disconnect pill: gray fill, hairline border
            btnPillConnect.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(35, 255, 255, 255));
            btnPillConnect.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(60, 255, 255, 255));
            btnPillConnect.BorderThickness = new System.Windows.Thickness(1);
            // FindName on the template returns null when the element is missing or the template is
            // not applied, and the pattern match then skips the label update.
            if (btnPillConnect.Template?.FindName("txtPillLabel", btnPillConnect) is System.Windows.Controls.TextBlock pillLabel)
            {
                pillLabel.Text = ResUI.dalbedex_disconnect;
            }
        }
        else
        {
            // Disconnected → Connect pill: accent→deeper gradient
            var grad = new System.Windows.Media.LinearGradientBrush(accent, deeper,
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
            grad.Freeze();
            btnPillConnect.Background = grad;
            btnPillConnect.BorderThickness = new System.Windows.Thickness(0);
            if (btnPillConnect.Template?.FindName("txtPillLabel", btnPillConnect) is System.Windows.Controls.TextBlock pillLabel)
            {
                pillLabel.Text = ResUI.dalbedex_connect;
            }
        }
    }

    /// <summary>
    /// Does nothing while disconnected or before the start time is known, so the last shown text
    /// simply stays.
    /// </summary>
    private void Timer_Tick(object? sender, System.EventArgs? e)
    {
        if (_isConnected && _connectedSince.HasValue)
        {
            var elapsed = System.DateTime.Now - _connectedSince.Value;
            // Hours come from TotalHours cast to int, so they do not wrap at 24. For example, 26 h
            // 5 min 3 s shows as 26:05:03, and 100 hours or more shows three digits.
            txtTimer.Text = $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        }
    }

    /// <summary>
    /// With a profile, the card shows that profile; without one, it loads the config's default
    /// server. Every failure in the chain, including flag lookup, subscription loading and ping
    /// lookup, is caught and dropped, leaving the card partly updated.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshServerInfoAsync(ProfileItem? profile = null)
    {
        try
        {
            if (profile != null)
            {
                _currentServer = profile;
            }
            else
            {
                _currentServer = await ConfigHandler.GetDefaultServer(_config);
            }

            if (_currentServer != null)
            {
                // Parses the remarks when they are present, or the address otherwise, into a
                // country hint, an emoji for the avatar text and the remarks to display.
                var (country, emoji, remarks) = DalbedexFlagHelper.ParseName(
                    _currentServer.Remarks.IsNullOrEmpty()
                        ? _currentServer.Address
                        : _currentServer.Remarks);
                txtAvatar.Text = emoji;
                txtServerRemarks.Text = remarks;
                // Resolve the real country (emoji/bracket -> server-IP lookup) and draw its
                // flag into the card; else show the flag emoji text, else acronym + box.
                var server = _currentServer;
                // Both lookups await. If another refresh replaced _currentServer in the meantime,
                // the next check abandons this one, so a slow lookup cannot paint an old server's
                // flag over a newer card.
                country = await DalbedexFlagHelper.ResolveCountryAsync(country, server.Address);
                var flag = await DalbedexFlagHelper.GetFlagAsync(country);
                // This is reference equality: a refresh that loads an equal but distinct
                // ProfileItem instance also abandons this run.
                if (server != _currentServer) return;
                if (flag != null)
                {
                    imgFlag.Source = flag;
                    imgFlag.Visibility = Visibility.Visible;
                    txtAvatar.Visibility = Visibility.Collapsed;
                }
                else
                {
                    imgFlag.Source = null;
                    imgFlag.Visibility = Visibility.Collapsed;
                    txtAvatar.Visibility = Visibility.Visible;
                }

                // Show the subscription name as the second line under
                // the server remarks, when the server was imported via a subscription.
                string subtitle = _currentServer.Address;
                if (!_currentServer.Subid.IsNullOrEmpty())
                {
                    // Subscription lookup is by Subid. If no match is found, sub is null, the
                    // strip hides, and the subtitle stays as the address.
                    var subs = await AppManager.Instance.SubItems();
                    var sub = subs?.FirstOrDefault(s => s.Id == _currentServer.Subid);
                    if (sub is not null && !sub.Remarks.IsNullOrEmpty())
                    {
                        subtitle = sub.Remarks;
                    }
                    UpdateUsageStrip(sub);
                }
                else
                {
                    UpdateUsageStrip(null);
                }
                txtServerSubtitle.Text = subtitle;

                // Latency: show the stored delay, then measure afresh
                var pings = await ProfileExManager.Instance.GetProfileExs();
                int? delay = pings.FirstOrDefault(x => x.IndexId == server.IndexId)?.Delay;
                ShowPing(delay ?? 0);
                _ = MeasurePingAsync(server);
            }
            else
            {
                // No default server: show the placeholder avatar and prompt texts, and hide the
                // ping, flag and usage strip.
                ShowPing(0);
                imgFlag.Source = null;
                imgFlag.Visibility = Visibility.Collapsed;
                txtAvatar.Visibility = Visibility.Visible;
                txtAvatar.Text = "SL";
                txtServerRemarks.Text = ResUI.dalbedex_no_server;
                txtServerSubtitle.Text = ResUI.dalbedex_add_first;
                UpdateUsageStrip(null);
            }
        }
        catch
        {
            // Ignore parsing issues
        }
    }

    /// <summary>
    /// Shows the remaining and days cells only when GetSubscriptionUsage finds quota or expiry
    /// data. Otherwise it zeroes both grid columns and collapses the panels so the strip takes no
    /// space.
    /// </summary>
    private void UpdateUsageStrip(SubItem? sub)
    {
        if (sub != null)
        {
            var (remainingGb, daysLeft, hasData, key) = GetSubscriptionUsage(sub);
            if (hasData)
            {
                // Fresh subscription data → reset the local running count
                if (_config.UiItem.DalbedexUsageKey != key)
                {
                    _config.UiItem.DalbedexUsageKey = key;
                    _config.UiItem.DalbedexUsedSinceSub = 0;
                    ConfigHandler.SaveConfig(_config);
                }
                _subRemaining = remainingGb;
                colRemaining.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                colDays.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                panelRemaining.Visibility = Visibility.Visible;
                panelDays.Visibility = Visibility.Visible;
                ShowRemaining();
                txtDaysVal.Text = daysLeft;
                return;
            }
        }
        _subRemaining = null;
        colRemaining.Width = new System.Windows.GridLength(0);
        colDays.Width = new System.Windows.GridLength(0);
        panelRemaining.Visibility = Visibility.Collapsed;
        panelDays.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Each statistics event carries per-poll deltas. They update the speed text, the session total
    /// and, when positive, the usage count persisted in the config.
    /// </summary>
    private void UpdateSpeedStatistics(ServerSpeedItem item)
    {
        if (item is null)
        {
            return;
        }

        // Instant upload/download rate (bytes per second)
        txtSpeedUpload.Text = Utils.HumanFy(item.ProxyUp) + "/s";
        txtSpeedDownload.Text = Utils.HumanFy(item.ProxyDown) + "/s";

        // Session total = bytes this poll actually moved. ProxyUp/ProxyDown are
        // the per-poll deltas, so the sum IS the transfer since the last poll —
        // accumulate it regardless of connection-state checks.
        long totalBytes = System.Math.Max(0L, item.ProxyUp + item.ProxyDown);
        _sessionBytes += totalBytes;
        txtSessionVal.Text = Utils.HumanFy(_sessionBytes);

        // Running usage against the active sub's quota: start-value minus what we've moved.
        if (totalBytes > 0)
        {
            // Usage keeps counting even while the strip is hidden. The count is written to the
            // config object at once but saved to disk at most every 30 seconds, so up to 30
            // seconds of counting is lost if the app exits before the next save.
            _config.UiItem.DalbedexUsedSinceSub += totalBytes;
            ShowRemaining();
            if (System.DateTime.Now - _usageSavedAt > System.TimeSpan.FromSeconds(30))
            {
                _usageSavedAt = System.DateTime.Now;
                ConfigHandler.SaveConfig(_config);
            }
        }
    }

    // Format the running remaining value into the stat cell.
    private void ShowRemaining()
    {
        // Remaining is provider remaining minus locally counted bytes, floored at zero. Example:
        // 700 remaining and 250 counted shows 450; 800 counted shows 0; a stored -1 shows
        // unlimited.
        if (_subRemaining is null) return;
        txtRemainingVal.Text = _subRemaining < 0
            ? ResUI.dalbedex_unlimited
            : Utils.HumanFy(System.Math.Max(0L, _subRemaining.Value - _config.UiItem.DalbedexUsedSinceSub));
    }

    /// <summary>
    /// With no server selected, the button opens the Add page instead of connecting. This is an
    /// async void handler, so every exception must be caught here, or it would reach the
    /// dispatcher.
    /// </summary>
    private async void BtnToggleConnect_Click(object sender, RoutedEventArgs e)
    {
        if (_currentServer == null)
        {
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.NavigateTo(DalbedexPage.Add);
            }
            return;
        }

        try
        {
            if (_isConnected)
            {
                await DalbedexConnection.DisconnectAsync();
            }
            else
            {
                await DalbedexConnection.ConnectAsync();
            }
            // Reads the connection state again rather than assuming the toggle succeeded.
            CheckConnectionState();
        }
        catch (System.Exception ex)
        {
            // Re-read the real state and tell the user the action did not complete
            CheckConnectionState();
            NoticeManager.Instance.Enqueue(ex.Message);
        }
    }

    private void RowServerHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
        {
            mw.NavigateTo(DalbedexPage.Servers);
        }
    }

    private void BtnAddServer_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
        {
            mw.NavigateTo(DalbedexPage.Add);
        }
    }

    /// <summary>
    /// Derives all accent brushes from the configured colour and picks card and text colours by
    /// look name. Any name other than Glass, Black or White falls to the Nexus default. It ends by
    /// redrawing the pill so the pill picks up the new accent.
    /// </summary>
    public void ApplyThemeStyle()
    {
        string lookName = _config.UiItem.DalbedexLook ?? "Nexus";

        // Raw accent color (the card border uses this; gradients are derived from it)
        var accent = ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF");
        var deeper = Deeper(accent, 0.25f);

        // Accents: the connect buttons use the accent→deeper gradient;
        // stats-card icons and values stay pure accent.
        orbControl.AccentColor = accent;
        // The orb draws the accent itself, so it is invalidated to repaint with the new colour.
        orbControl.InvalidateVisual();
        // Frozen brushes cannot be modified and can be shared by several controls, which is how
        // one brush is used across cards and text here.
        var accentBlue = new SolidColorBrush(accent); accentBlue.Freeze();
        var blueDeep = new SolidColorBrush(deeper); blueDeep.Freeze();
        var dataGradient = new LinearGradientBrush(accent, deeper,
            new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)); dataGradient.Freeze();

        // The add button takes its gradient through Tag, presumably read by its XAML template.
        btnAddServer.Tag = dataGradient;
        btnMainConnect.Background = dataGradient; // pill gets gradient regardless of theme
        iconUpload.Foreground = accentBlue;
        iconDownload.Foreground = accentBlue;
        txtSessionVal.Foreground = accentBlue;
        txtRemainingVal.Foreground = accentBlue;
        txtDaysVal.Foreground = accentBlue;

        // Resolve card and text colors for the selected look
        System.Windows.Media.Brush cardBg;
        System.Windows.Media.Brush cardBorder;
        System.Windows.Media.Brush textPrimary;
        System.Windows.Media.Brush textSecondary;
        switch (lookName)
        {
            case "Glass":
                cardBg = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF));
                cardBorder = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
                textPrimary = System.Windows.Media.Brushes.White;
                textSecondary = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
                break;
            case "Black":
                cardBg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 21, 25));
                cardBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 44, 51));
                textPrimary = System.Windows.Media.Brushes.White;
                textSecondary = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
                break;
            case "White":
                cardBg = System.Windows.Media.Brushes.White;
                cardBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 231, 240));
                textPrimary = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));
                textSecondary = new SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105));
                break;
            default: // Nexus
                var cg = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromArgb(0xC0, 0x16, 0x20, 0x3E),
                    System.Windows.Media.Color.FromArgb(0xB0, 0x0A, 0x10, 0x22),
                    new System.Windows.Point(0, 0), new System.Windows.Point(0, 1));
                cg.Freeze();
                cardBg = cg;
                cardBorder = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x35, 0x82, 0xA0, 0xFF));
                textPrimary = System.Windows.Media.Brushes.White;
                textSecondary = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
                break;
        }

        // One frozen background and border pair is shared by all four cards.
        cardBg.Freeze();
        cardBorder.Freeze();
        cardServer.Background = cardBg;
        cardServer.BorderBrush = cardBorder;
        cardUpload.Background = cardBg;
        cardUpload.BorderBrush = cardBorder;
        cardDownload.Background = cardBg;
        cardDownload.BorderBrush = cardBorder;
        cardInfoStrip.Background = cardBg;
        cardInfoStrip.BorderBrush = cardBorder;

        txtServerRemarks.Foreground = textPrimary;
        txtAvatar.Foreground = textPrimary;
        // Only the White look uses opaque avatar colours; every other look uses translucent white
        // so the card background shows through.
        borderAvatar.Background = new SolidColorBrush(lookName == "White"
            ? System.Windows.Media.Color.FromRgb(241, 245, 249) : System.Windows.Media.Color.FromArgb(0x25, 0xFF, 0xFF, 0xFF));
        borderAvatar.BorderBrush = new SolidColorBrush(lookName == "White"
            ? System.Windows.Media.Color.FromRgb(226, 231, 240) : System.Windows.Media.Color.FromArgb(0x35, 0xFF, 0xFF, 0xFF));

        txtSpeedUpload.Foreground = textPrimary;
        txtSpeedDownload.Foreground = textPrimary;
        txtConnectionStatus.Foreground = textPrimary;
        txtStatusLabel.Foreground = textSecondary;
        txtServerSubtitle.Foreground = textSecondary;

        // Rebuild the connect pill for the current connection state + accent
        UpdatePillButton(_isConnected);
    }

    /// <summary>
    /// Accepts only six hex digits, with or without a leading '#'. Shorter forms like "#FFF",
    /// invalid digits or a null string all fall through to the fixed fallback colour, because the
    /// null check inside the try throws and is caught.
    /// </summary>
    public static System.Windows.Media.Color ParseColor(string hex)
    {
        try
        {
            if (hex.StartsWith("#"))
            {
                hex = hex.Substring(1);
            }
            if (hex.Length == 6)
            {
                byte r = System.Convert.ToByte(hex.Substring(0, 2), 16);
                byte g = System.Convert.ToByte(hex.Substring(2, 2), 16);
                byte b = System.Convert.ToByte(hex.Substring(4, 2), 16);
                return System.Windows.Media.Color.FromRgb(r, g, b);
            }
        }
        catch
        {
            // Ignore parse errors
        }
        return System.Windows.Media.Color.FromRgb(0x7A, 0xB0, 0xFF);
    }

    /// <summary>
    /// Scales each channel by (1 - factor), and the cast to byte truncates. Example: factor 0.25
    /// turns (16, 32, 48) into (12, 24, 36). Alpha is dropped, so the result is always opaque.
    /// </summary>
    public static System.Windows.Media.Color Deeper(System.Windows.Media.Color c, float factor)
    {
        byte Tone(int ch) => (byte)System.Math.Max(0, ch * (1 - factor));
        return System.Windows.Media.Color.FromRgb(Tone(c.R), Tone(c.G), Tone(c.B));
    }

    /// <summary>
    /// Returns avatar text, whether that text is a flag emoji, and the remarks to display. Null or
    /// blank input gives the placeholder and the no-server text.
    /// </summary>
    public static (string acronym, bool isEmoji, string remarksOnly) ParseServerAvatar(string remarks)
    {
        if (string.IsNullOrWhiteSpace(remarks))
            return ("SL", false, ResUI.dalbedex_no_server);

        // Prefix with regional indicator pairs (emoji flags, e.g. "🇺🇸")
        var emojiMatch = System.Text.RegularExpressions.Regex.Match(remarks, @"\uD83C[\uDDE6-\uDDFF]\uD83C[\uDDE6-\uDDFF]");
        if (emojiMatch.Success)
        {
            string emoji = emojiMatch.Value;
            string rest = remarks.Replace(emoji, "").Trim();
            return (emoji, true, rest.Length > 0 ? rest : remarks);
        }

        // Fallback: initials of the first two words
        var words = remarks.Split(new[] { ' ', '-', '_', '|', '@', ':', '.' }, System.StringSplitOptions.RemoveEmptyEntries);
        string initials = "SL";
        if (words.Length >= 2 && words[0].Length > 0 && words[1].Length > 0)
        {
            initials = $"{char.ToUpper(words[0][0])}{char.ToUpper(words[1][0])}";
        }
        else if (remarks.Length >= 2)
        {
            initials = remarks.Substring(0, 2).ToUpper();
        }
        else
        {
            initials = remarks.ToUpper();
        }

        return (initials, false, remarks);
    }

    /// <summary>
    /// Returns remaining quota (-1 for unlimited), days-left text, whether any quota or expiry data
    /// was found, and the reset key used by UpdateUsageStrip.
    /// </summary>
    public static (long remaining, string days, bool hasData, string key) GetSubscriptionUsage(SubItem sub)
    {
        // Reads upload/download/total/expire from wherever the provider put them:
        // Memo or RequestHeaders. Matched case-insensitively, one "key=value"
        // token at a time.
        if (sub == null)
            return (0, string.Empty, false, string.Empty);

        // Null Memo or RequestHeaders concatenate as empty strings, so both being null leaves " "
        // and returns no data.
        string raw = (sub.Memo + " " + sub.RequestHeaders);
        if (string.IsNullOrWhiteSpace(raw))
            return (0, string.Empty, false, string.Empty);

        long up = 0, down = 0, total = 0, expire = 0;
        // Tokens split on ';', spaces and line breaks. Tokens without exactly one '=' or with a
        // non-integer value are skipped, and a later duplicate key overwrites an earlier one.
        // Example: "upload=100; download=200; total=1000" gives 700 remaining.
        foreach (var token in raw.Split(new[] { ';', ' ', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = token.Split('=');
            if (kv.Length != 2) continue;
            string key = kv[0].Trim().ToLowerInvariant();
            if (!long.TryParse(kv[1].Trim(), out long num)) continue;
            switch (key)
            {
                case "upload":   up = num; break;
                case "download": down = num; break;
                case "total":    total = num; break;
                case "expire":   expire = num; break;
            }
        }
        // Data counts as present if either a total or an expiry exists, so expiry alone still
        // shows the strip, with remaining set to unlimited.
        if (total <= 0 && expire <= 0) return (0, string.Empty, false, string.Empty);

        // total==0 means the provider reported no quota at all — treat
        // that as unlimited instead of "0 GB left, out of data".
        long gB = total > 0 ? System.Math.Max(0L, total - (up + down)) : -1L;
        string days = ResUI.dalbedex_unlimited;
        if (expire > 0)
        {
            // Expire is Unix seconds. Remaining time is rounded up, so 1.2 days left shows "2",
            // and any positive remainder under a day shows "1".
            var diff = System.DateTimeOffset.FromUnixTimeSeconds(expire).LocalDateTime - System.DateTime.Now;
            if (diff.TotalSeconds <= 0)
            {
                days = ResUI.dalbedex_expired;
            }
            else
            {
                double daysRounded = System.Math.Ceiling(diff.TotalDays);
                days = daysRounded.ToString("0");
            }
        }

        // Expire is left out of the key, so a renewal that changes only the expiry keeps the local
        // usage count.
        return (gB, days, true, $"{sub.Id}|{up}|{down}|{total}");
    }
}
