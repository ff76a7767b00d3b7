/*
 * Keeps the main screen's state in step with background work. Each long task, such as an account
 * refresh, a support poll, a server-list refresh or a latency test, is guarded by an Interlocked
 * flag or a busy property, so a second trigger returns instead of running twice. Work runs off the
 * UI thread and hands every property change to OnUi, which schedules it on the main-thread
 * scheduler. Support chat state is scoped to the current subscription: _chat is swapped under
 * _chatLock and read back as a snapshot by PublishSupport. Location choice, cached latencies in
 * _delays and the session timer feed the status texts.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.SourceGenerators;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    private async Task RefreshAccountAsync(bool manual, bool retry = false)
    {
        // Ручное обновление раз в 20 с
        if (manual && !retry && DateTime.UtcNow - _accountLastManual < TimeSpan.FromSeconds(20))
        {
            return;
        }
        // Only one refresh runs at a time. A concurrent call returns at once without waiting for
        // the running one.
        if (Interlocked.Exchange(ref _accountRefreshRunning, 1) == 1)
        {
            return;
        }
        try
        {
            var current = await CurrentSubAsync();
            if (current == null)
            {
                return;
            }

            if (manual)
            {
                _accountLastManual = DateTime.UtcNow;
            }
            OnUi(() => IsAccountRefreshing = true);

            // The local SOCKS port is passed only while connected; otherwise the port is null.
            int? port = _connected ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks) : null;

            var result = await GalvimexAccount.RefreshAsync(current, port);
            _accountOffline = !result.Reached;
            // The notice appears only for a manual refresh where the server answered but nothing
            // was updated. An unreachable server sets _accountOffline instead.
            if (!result.Updated && result.Reached && manual)
            {
                NoticeManager.Instance.Enqueue(Loc.RefreshFailed);
            }
        }
        catch (Exception e)
        {
            Logging.SaveLog($"GalvimexHome: account refresh failed ({e.GetType().Name})");
        }
        finally
        {
            // The flag is cleared before rendering, so a refresh requested during
            // RenderAccountAsync is not dropped.
            Volatile.Write(ref _accountRefreshRunning, 0);
            OnUi(() => IsAccountRefreshing = false);
            await RenderAccountAsync();
            // The invite row is loaded only when it is still hidden and the account server was
            // reachable. It is started without awaiting.
            if (!ShowInviteRow && !_accountOffline)
            {
                InviteLoadAsync();
            }
        }
    }

    private async Task SupportTickAsync()
    {
        if (Interlocked.Exchange(ref _supportTickRunning, 1) == 1)
        {
            return;
        }
        try
        {
            bool active = ShowSupport && UiActive;
            // When support is Guest or Unavailable, polling slows by one step: an open page polls
            // at the background rate and a hidden one at the missing rate.
            TimeSpan every = (_supportAvail is GalvimexSupportAvailability.Guest or GalvimexSupportAvailability.Unavailable)
                ? active ? SupportBackgroundEvery : SupportMissingEvery
                : active ? SupportPageEvery : SupportBackgroundEvery;
            // One second of slack lets a tick that lands just before the interval still poll. For
            // example, with a 30 s interval, a tick at 29.5 s polls.
            if (DateTime.UtcNow - _supportLastPoll < every - TimeSpan.FromSeconds(1))
            {
                return;
            }
            // A full load is requested only while the page is visible and no full load has been
            // done yet.
            await SupportPollAsync(active && !_supportFullLoaded);
        }
        catch (Exception e)
        {
            Logging.SaveLog($"GalvimexHome: support tick failed ({e.GetType().Name})");
        }
        finally
        {
            Volatile.Write(ref _supportTickRunning, 0);
        }
    }

    private async Task SupportOnOpenAsync(bool retry)
    {
        MarkSupportSeen();
        // This shares the tick flag, so an open never overlaps a background poll. If a poll is
        // already running, the open only clears the offline flag on retry and republishes.
        if (Interlocked.Exchange(ref _supportTickRunning, 1) == 1)
        {
            if (retry && _supportOffline)
            {
                _supportOffline = false;
                PublishSupport();
            }
            return;
        }
        try
        {
            bool first = !_supportFullLoaded;
            await SupportSubAsync();
            if (retry && _supportOffline)
            {
                _supportOffline = false;
            }
            // Publishing before the poll shows the cached state right away, and the poll then
            // fills in fresh data.
            PublishSupport();
            await SupportPollAsync(first);
        }
        finally
        {
            Volatile.Write(ref _supportTickRunning, 0);
        }
    }

    private async Task<SubItem?> SupportSubAsync()
    {
        var current = await CurrentSubAsync();
        string? subId = current?.Id;
        // A null state and a null subscription id compare equal, so staying logged out does not
        // reset anything.
        if (_supportState?.SubId != subId)
        {
            // Смена подписки (в том числе logout): прошлая переписка не переносится
            lock (_chatLock)
            {
                // A new list is assigned rather than clearing the old one, so a list already
                // snapshotted by PublishSupport keeps its contents.
                _chat = [];
            }
            _supportFullLoaded = false;
            _supportAvail = GalvimexSupportAvailability.Unknown;
            _supportState = subId == null ? null : GalvimexSupport.LoadState(subId);
        }
        return current;
    }

    private void MarkSupportSeen()
    {
        if (_supportState is not { } storedState)
        {
            OnUi(() => HasSupportUnread = false);
            return;
        }
        // Оптимистика: чат уже в руках, значок гаснет без задержки
        string boundary;
        lock (_chatLock)
        {
            boundary = GalvimexSupport.LastOperatorId(_chat);
        }
        // The boundary is the newer of the last operator message in memory and the last one seen
        // in a fetch. State is saved only when this moves past the stored last-seen id, so
        // repeated opens do not rewrite it.
        boundary = GalvimexSupport.MaxId(boundary, storedState.LastOperatorIdSeenInFetch);
        if (GalvimexSupport.HasUnread(boundary, storedState.LastSeenOperatorId))
        {
            storedState.LastSeenOperatorId = boundary;
            GalvimexSupport.SaveState(storedState);
        }
        OnUi(() => HasSupportUnread = false);
    }

    private void PublishSupport()
    {
        // Fields are copied to locals first, so a concurrent reset cannot mix old and new values
        // within one publish.
        var avail = _supportAvail;
        var state = _supportState;
        List<GalvimexChatMessage> chat;
        lock (_chatLock)
        {
            chat = _chat;
        }

        var now = DateTimeOffset.UtcNow;
        bool en = Loc.En;
        // Messages not yet sent show the sending label instead of a time. Operator messages are
        // prefixed with the operator label.
        var rows = chat
            .Select(m => new GalvimexChatRow(m.Id, m.Text, m.FromOperator,
                m.Local ? Loc.ChatSending
                : (m.FromOperator ? Loc.ChatOperator + " · " : string.Empty)
                  + FormatChatTime(m.At, now, en)))
            .ToList();
        string fetched = GalvimexSupport.MaxId(GalvimexSupport.LastOperatorId(chat),
            state?.LastOperatorIdSeenInFetch);
        // The unread badge is raised only while the support page is not on screen and active.
        bool unread = state != null && (!ShowSupport || !UiActive) &&
            GalvimexSupport.HasUnread(fetched, state.LastSeenOperatorId);
        var view = GalvimexSupport.ViewOf(state != null, avail, _supportOffline, rows.Count);
        // CanType is also kept in a field, so it can be read without waiting for the UI post.
        _supportCanType = view.CanType;
        string placeholder = view.Offline ? Loc.NoConnectionShort : Loc.ChatPlaceholder;
        OnUi(() =>
        {
            GalvimexCollections.SyncReplace(SupportMessages, rows, r => r.Id);
            SupportChatVisible = view.ChatVisible;
            SupportBotVisible = view.BotVisible;
            SupportOffline = view.Offline;
            SupportCanType = view.CanType;
            SupportPlaceholder = placeholder;
            IsSupportLoading = view.Loading;
            SupportGuest = avail == GalvimexSupportAvailability.Guest;
            SupportEmpty = view.Empty;
            HasSupportUnread = unread;
        });
    }

    private string FormatChatTime(long? at, DateTimeOffset now, bool en)
    {
        // A missing or non-positive timestamp gives an empty time.
        if (!at.HasValue || at.Value <= 0)
        {
            return string.Empty;
        }
        var moment = DateTimeOffset.FromUnixTimeSeconds(at.Value).ToLocalTime();
        // A message from today shows only "HH:mm", for example "09:05". An older one gets
        // FormatDate's date, then ", 09:05". The invariant culture keeps the 24-hour form.
        return moment.Date == now.ToLocalTime().Date
            ? moment.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : GalvimexAccount.FormatDate(moment, now, en) + ", " +
              moment.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    private async Task SendSupportAsync()
    {
        // Повторный вызов до выхода первого ушёл бы дважды
        if (Interlocked.CompareExchange(ref _supportSendBusy, 1, 0) != 0)
        {
            return;
        }
        try
        {
            await SendSupportCoreAsync();
        }
        finally
        {
            Volatile.Write(ref _supportSendBusy, 0);
        }
    }

    private void ShowSupportError(string message)
    {
        OnUi(() =>
        {
            SupportError = message;
            HasSupportError = true;
        });
    }

    private async Task OpenPickerAsync()
    {
        await ServerListChangedAsync();
        // An empty _delays means nothing has been measured yet, so a full test runs to give the
        // picker latencies.
        if (_delays.IsEmpty)
        {
            await RetestAsync();
        }
    }

    /// <summary>
    /// A feed counts if it has a positive default refresh interval. On a test instance, any
    /// absolute loopback URL counts as well.
    /// </summary>
    private static bool IsRefreshFeed(SubItem item) =>
        GalvimexSubscriptionRefresh.DefaultInterval(item.Url) > 0 ||
        (GalvimexTestHooks.IsTestInstance && Uri.TryCreate(item.Url, UriKind.Absolute, out var uri) && uri.IsLoopback);

    private async Task ServerListChangedAsync()
    {
        // Clearing _locations makes BuildRowsAsync rebuild from the current profiles.
        _locations = [];
        await BuildRowsAsync();
        // While a refresh is running, the status text is left alone so "refreshing" is not
        // overwritten.
        if (IsServerRefreshing)
        {
            return;
        }
        var subs = (await AppManager.Instance.SubItems() ?? []).Where(x => x.Enabled && IsRefreshFeed(x));
        DateTimeOffset? stamp = GalvimexSubscriptionRefresh.LastSuccess(subs.Select(x => x.Id));
        // The stamp is the latest success among enabled refresh feeds. With none recorded, the age
        // is shown as unknown.
        OnUi(() => ServerRefreshStatus = stamp is null ? Loc.ServerListAgeUnknown : Loc.ServerListUpdated(stamp.Value.ToLocalTime()));
    }

    private async Task RefreshServerListAsync()
    {
        // The Interlocked exchange comes last, so short-circuiting sets the flag only when every
        // other check has passed. Otherwise an early return would leave it set.
        if (_busy || IsTesting || _loggingOut || Interlocked.Exchange(ref _serverRefreshRunning, 1) != 0)
        {
            return;
        }
        InvalidateAutoHealth();
        OnUi(() =>
        {
            IsServerRefreshing = true;
            ServerRefreshStatus = Loc.ServerListRefreshing;
        });
        try
        {
            var subs = (await AppManager.Instance.SubItems() ?? []).Where(x => x.Enabled && IsRefreshFeed(x)).ToList();
            if (subs.Count == 0)
            {
                OnUi(() => ServerRefreshStatus = Loc.ServerListNoFeed);
                return;
            }
            bool allSucceeded = true;
            foreach (var sub in subs)
            {
                bool success = false;
                await SubscriptionHandler.UpdateProcess(_config, sub.Id, _connected,
                    (ok, _) => { success |= ok; return Task.CompletedTask; });
                allSucceeded &= success;
            }
            _locations = [];
            // The epoch is advanced and _delays cleared, because _delays is keyed by profile
            // IndexId and latencies from the old list no longer apply.
            Interlocked.Increment(ref _probeEpoch);
            _delays.Clear();
            await BuildRowsAsync();
            await _main.ProfilesViewModel.RefreshSubscriptions();
            await _main.ProfilesViewModel.RefreshServers();
            DateTimeOffset? stamp = GalvimexSubscriptionRefresh.LastSuccess(subs.Select(x => x.Id));
            // Any feed failure shows the failed text, even if a stamp exists from an earlier
            // success.
            OnUi(() => ServerRefreshStatus = allSucceeded
                ? stamp is null ? Loc.ServerListAgeUnknown : Loc.ServerListUpdated(stamp.Value.ToLocalTime())
                : Loc.ServerListRefreshFailed);
        }
        catch (Exception e)
        {
            Logging.SaveLog($"GalvimexHome: server refresh failed ({e.GetType().Name})");
            OnUi(() => ServerRefreshStatus = Loc.ServerListRefreshFailed);
        }
        finally
        {
            Volatile.Write(ref _serverRefreshRunning, 0);
            OnUi(() => IsServerRefreshing = false);
        }
    }

    private async Task RetestAsync()
    {
        // Testing is refused during a busy state, another test or a list refresh.
        if (_busy || IsTesting || IsServerRefreshing)
        {
            return;
        }
        InvalidateAutoHealth();
        OnUi(() => IsTesting = true);
        try
        {
            await TestAllAsync();
            // The best server is re-applied only while disconnected, so a test never switches a
            // running connection.
            if (!_connected)
            {
                await ApplyChoiceAsync(null);
                await ApplyIdleAutoPressureAsync();
            }
        }
        finally
        {
            // The UI is restored in finally, so rows and state are rebuilt even if the test
            // throws.
            OnUi(() => IsTesting = false);
            await BuildRowsAsync();
            await RefreshStateAsync();
        }
    }

    private async Task SelectLocationAsync(string key)
    {
        if (_busy)
        {
            return;
        }
        InvalidateAutoHealth();
        // A null key becomes "", which means automatic choice. The choice is saved before any
        // testing.
        _choice = key ?? "";
        GalvimexLocations.SaveChoice(_choice);
        OnUi(() =>
        {
            IsAutoChoice = _choice == "";
            ShowPicker = false;
            ShowStats = ShowRouting = false;
            ShowHome = true;
        });

        // Testing first gives ApplyChoiceAsync latencies to pick from when none exist yet.
        if (_delays.IsEmpty)
        {
            OnUi(() => StatusText = Loc.FindingBestServer);
            await TestAllAsync();
        }
        // A null result means no usable server for the choice. The core is reloaded only when
        // connected, and under busy so other actions are refused meanwhile.
        if (await ApplyChoiceAsync(null) == null)
        {
            NoticeManager.Instance.Enqueue(Loc.LocationDown);
        }
        else if (_connected)
        {
            SetBusy(true);
            try
            {
                await _main.Reload();
            }
            finally
            {
                SetBusy(false);
            }
        }
        await BuildRowsAsync();
        await RefreshStateAsync();
    }

    private void FilterServerRows()
    {
        string query = (ServerSearch ?? string.Empty).Trim();
        // An empty query matches every row. Badge uses ordinal ignore-case, while title and
        // caption use the current culture.
        var rows = Locations.Where(r => query.Length == 0 || r.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                                        r.Badge.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                        r.Caption.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Rows are matched by Key and the update step is empty, so existing entries are kept as
        // they are.
        GalvimexCollections.Sync(FilteredLocations, rows, r => r.Key, r => r.Key, r => r, (current, row) => { });
        // An empty list with no query is not treated as "no matches".
        NoServerMatches = rows.Count == 0 && query.Length > 0;
    }

    private string ResolveAutoCaption()
    {
        var core = CoreManager.Instance;
        // Finds the first location index that has a running core, which AutoCaptionIndex weighs
        // against the automatic pick.
        string? alive = _locations.SelectMany(l => l.IndexIds).FirstOrDefault(id => core.GalvimexCoreRunFor(id) != null);
        bool openish = _connected || core.GalvimexCoreAlive() == true;
        var pick = GalvimexLocations.Pick("", _locations, _delays, PreferredTransport());
        string? index = GalvimexLocations.AutoCaptionIndex(openish, IsConnecting || IsDisconnecting, alive, pick);
        var loc = index == null ? null : _locations.FirstOrDefault(l => l.IndexIds.Contains(index));
        // Only the name part of the title is shown. Without a resolved location, the generic auto
        // caption is shown.
        return loc == null ? Loc.AutoCaption : Loc.AutoNow(GalvimexLocations.DisplayParts(loc.Title).Item2);
    }

    private static async Task<bool> HasProfilesAsync() =>
        await SQLiteHelper.Instance.TableAsync<ProfileItem>().CountAsync() > 0;

    private void UpdateLocation(ProfileItem? server)
    {
        if (server == null)
        {
            _serverDesc = "не выбран";
            LocationName = Loc.LocationAuto;
            LocationBadge = "";
            HasLocationBadge = false;
            LocationDetail = Loc.Auto;
            return;
        }
        bool auto = _choice == "";
        string chosen = GalvimexLocations.KeyOf(server.Remarks);
        // For a Hysteria2 server this gives "<name> · UDP (HYSTERIA2)". For other types, any
        // network other than tcp is appended, for example "TCP (TYPE/ws)".
        _serverDesc = $"{GalvimexLocations.DisplayParts(chosen).Item2} · " +
                      $"{(server.ConfigType == EConfigType.Hysteria2 ? "UDP" : "TCP")} ({server.ConfigType.ToString().ToUpperInvariant()}" +
                      $"{(server.Network.IsNullOrEmpty() || server.Network == "tcp" ? string.Empty : "/" + server.Network)})";
        var (badge, name) = GalvimexLocations.DisplayParts(chosen);
        LocationName = chosen.IsNullOrEmpty() ? Loc.LocationAuto : name;
        LocationBadge = chosen.IsNullOrEmpty() ? "" : badge;
        HasLocationBadge = LocationBadge.Length > 0;
        string detail = auto ? Loc.Auto : Loc.ChosenByYou;
        // Latency is appended only when a positive delay was recorded for this profile.
        LocationDetail = _delays.TryGetValue(server.IndexId, out int d) && d > 0
            ? detail + " · " + Loc.ProbeLatency(d) : detail;
    }

    private void ShowAdvanced()
    {
        ShowAdvancedRequested.Publish();
    }

    private static void OnUi(Action action, [CallerMemberName] string caller = "", [CallerLineNumber] int line = 0)
    {
        // Without perf tracing, the action is just scheduled. With tracing, queue and run times
        // are measured, and only runs of 8 ms or more are logged, tagged with the calling member
        // and its position.
        if (!GalvimexPerf.Enabled)
        {
            RxSchedulers.MainThreadScheduler.Schedule(action);
            return;
        }
        long queued = Stopwatch.GetTimestamp();
        RxSchedulers.MainThreadScheduler.Schedule(() =>
        {
            long ran = Stopwatch.GetTimestamp();
            action();
            double ms = Stopwatch.GetElapsedTime(ran).TotalMilliseconds;
            if (ms >= 8)
            {
                GalvimexPerf.Mark($"ui-post {caller}:{line} {GalvimexPerf.Fmt(ms)}ms (queued {GalvimexPerf.Fmt(Stopwatch.GetElapsedTime(queued, ran).TotalMilliseconds)}ms)");
            }
        });
    }

    public void SetUiActive(bool active)
    {
        // Repeated calls with the same value do nothing.
        if (UiActive == active)
        {
            return;
        }
        UiActive = active;
        if (active)
        {
            // On becoming active, the session text is refreshed right away and, if support is
            // shown, it is marked seen. This runs on the thread pool.
            Task.Run(() => { TickSession(); if (ShowSupport) { MarkSupportSeen(); } });
        }
    }

    /// <summary>
    /// Фоновая работа: исключение из задачи нигде больше не наблюдается и завалило бы приложение
    /// через TaskScheduler.UnobservedTaskException. Оборачиваем каждый запуск, целиком здесь.
    /// </summary>
    private static Task Bg(Func<Task> work) => Task.Run(async () =>
    {
        try
        {
            await work();
        }
        catch (Exception e)
        {
            Logging.SaveLog(_tag, e);
        }
    });

    private void SetBusy(bool busy)
    {
        if (busy)
        {
            InvalidateAutoHealth();
        }
        // _busy is set at once so other guards see it immediately. IsBusy follows through the UI
        // post.
        _busy = busy;
        OnUi(() => IsBusy = busy);
    }

    private void StartSessionTimer()
    {
        // Starting twice keeps the existing timer.
        if (_sessionTimer != null)
        {
            return;
        }
        // The first timer tick comes after one second, so the direct call shows the text at once.
        _sessionTimer = new System.Threading.Timer(_ => TickSession(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        TickSession();
    }

    private void TickSession()
    {
        // The counter updates only for a live, undisturbed connection whose home or stats page is
        // visible while the UI is active.
        if (_sessionTimer == null || !_connected || _recovering || _interrupted || _guardTitle != null ||
            (!ShowHome && !ShowStats) || !UiActive)
        {
            return;
        }
        TimeSpan elapsed = DateTime.Now - _connectedAt;
        string text = $"{Loc.Protected} · {(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";
        // Identical text is not reposted, which keeps per-second UI posts to real changes.
        if (text == _lastSessionText)
        {
            return;
        }
        _lastSessionText = text;
        OnUi(() => SubStatusText = text);
    }

    private void StopSessionTimer()
    {
        _sessionTimer?.Dispose();
        _sessionTimer = null;
        // Clearing the last text makes the next session post its first value even if it matches.
        _lastSessionText = null;
    }

    /// <summary>
    /// ReactiveUI.SourceGenerators implements these partial properties with change notification.
    /// </summary>
    [Reactive]
    public partial string LiveDownText { get; set; }

    [Reactive]
    public partial string LiveUpText { get; set; }

    [Reactive]
    public partial string LivePingText { get; set; }

    [Reactive]
    public partial bool LivePingGood { get; set; }

    [Reactive]
    public partial bool LivePingMid { get; set; }

    [Reactive]
    public partial bool LivePingBad { get; set; }
}
