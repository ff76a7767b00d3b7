/*
 * Shows server profiles as a list filtered by a subscription chip row and a search box, and lets
 * the user select, edit, share, delete, move, ping-test and sort them. LoadServersAsync is the
 * central refresh: it rebuilds the chips, queries profiles, merges cached delays, builds display
 * items, publishes them, then resolves country flags in the background. Almost every handler ends
 * by calling it. The calls share _selectedSubId (the chosen chip), _allItems (the shown list,
 * which ping updates and restyling also walk), _sortedByPing and _loadVersion, which drops results
 * from superseded loads. Colours come from the configured look and accent via ApplyThemeStyle,
 * which also reapplies the column layout.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services;
using ServiceLib.ViewModels;

namespace ralraRia.Views;

public partial class DalbedexServersView : UserControl
{
    /// <summary>
    /// Replaced on every Loaded and disposed on Unloaded, so repeated load/unload cycles never
    /// stack more than one delay-refresh handler.
    /// </summary>
    private IDisposable? _reloadSubscription;
    /// <summary>
    /// Created on the first "test all" and reused afterwards; its callback looks up _allItems when
    /// each result arrives, so it follows whatever list is current then.
    /// </summary>
    private SpeedtestService _speedtest;
    /// <summary>
    /// Set only by SortByPing and never cleared, so once the user sorts, every later reload of this
    /// view also orders by PingKey.
    /// </summary>
    private bool _sortedByPing;
    /// <summary>
    /// Evaluated on each access, so every read goes through AppManager.Instance.Config at that
    /// moment.
    /// </summary>
    private static Config _config => AppManager.Instance.Config;

    /// <summary>
    /// These template-part properties look the part up on every access instead of caching it;
    /// ApplyThemeStyle and ApplyColumns read them.
    /// </summary>
    private Border borderBack => DalbedexTemplate.Part<Border>(btnBack, "borderBack");
    private MaterialDesignThemes.Wpf.PackIcon iconBack => DalbedexTemplate.Part<MaterialDesignThemes.Wpf.PackIcon>(btnBack, "iconBack");
    private Border borderTestAll => DalbedexTemplate.Part<Border>(btnTestAll, "borderTestAll");
    private Border borderUpdateSubs => DalbedexTemplate.Part<Border>(btnUpdateSubs, "borderUpdateSubs");
    private Border borderColumns => DalbedexTemplate.Part<Border>(btnColumns, "borderColumns");
    private MaterialDesignThemes.Wpf.PackIcon iconColumns => DalbedexTemplate.Part<MaterialDesignThemes.Wpf.PackIcon>(btnColumns, "iconColumns");

    #region 构造 & 加载

    public DalbedexServersView()
    {
        InitializeComponent();
        Loaded += DalbedexServersView_Loaded;
        Unloaded += DalbedexServersView_Unloaded;
        IsVisibleChanged += DalbedexServersView_IsVisibleChanged;
        // Only wide mode depends on the control's width; in narrow mode the column count comes
        // from config, so resizing changes nothing there.
        SizeChanged += (_, _) => { if (_wide) ApplyColumns(); };
    }

    private void DalbedexServersView_Loaded(object sender, RoutedEventArgs e)
    {
        // Both loads are fire-and-forget and may overlap; the _loadVersion check lets only the
        // latest one publish its list.
        ApplyThemeStyle(); _ = LoadServersAsync(); _ = ReloadWhenPingsReadyAsync();
        // 测速数据持续到达 UI 刷新延迟显示（卸载时退订）。
        _reloadSubscription?.Dispose();
        // ObserveOn moves the handler to the UI thread, because UpdateDelayChips touches items
        // bound to the list.
        _reloadSubscription = AppEvents.DispatcherStatisticsRequested.AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => UpdateDelayChips());
    }

    // 冷启动时视图加载早于核心就绪；轮询最多约 20s，就绪后重新加载列表。
    private async Task ReloadWhenPingsReadyAsync()
    {
        // If the core is already up, the load started in Loaded is enough and no second reload is
        // scheduled.
        if (CoreManager.Instance.IsReady) return;
        // 80 polls × 250 ms is the roughly 20 s limit; the reload below runs after the loop
        // whether or not the core became ready.
        for (int i = 0; i < 80 && !CoreManager.Instance.IsReady; i++)
        {
            await Task.Delay(250);
        }
        await LoadServersAsync();
    }

    private void DalbedexServersView_Unloaded(object sender, RoutedEventArgs e)
    {
        _reloadSubscription?.Dispose();
    }

    private void DalbedexServersView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Becoming visible re-themes and reloads, so look, accent or profile changes made
        // elsewhere show up; becoming hidden does nothing.
        if (IsVisible)
        {
            ApplyThemeStyle();
            _ = LoadServersAsync();
        }
    }

    /// <summary>
    /// Empty means the "all servers" chip is selected.
    /// </summary>
    public string SelectedSubId => _selectedSubId;

    private string _selectedSubId = string.Empty;
    /// <summary>
    /// Always replaced as a whole (by reload or sort) and then reassigned as ItemsSource, never
    /// edited in place.
    /// </summary>
    private List<ServerDisplayItem> _allItems = new();
    /// <summary>
    /// Incremented by each LoadServersAsync call; a load whose captured number no longer matches
    /// discards its result.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Wide mode hides the back and column-toggle buttons and switches ApplyColumns to width-based
    /// column counts.
    /// </summary>
    public void SetWide(bool wide)
    {
        _wide = wide;
        rootPage.Margin = wide ? new Thickness(20, 8, 20, 12) : new Thickness(16, 14, 16, 104);
        btnBack.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        btnColumns.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        txtTitle.Margin = wide ? new Thickness(0) : new Thickness(12, 0, 0, 0);
        ApplyColumns();
    }

    /// <summary>
    /// Errors anywhere in the load are swallowed by the outer catch, leaving the previous list on
    /// screen.
    /// </summary>
    public async Task LoadServersAsync()
    {
        try
        {
            // Captured before the first await; a newer call bumps _loadVersion, and the check
            // after all awaits then drops this result.
            var version = ++_loadVersion;
            await LoadChipsAsync();
            // The query takes the selected subscription id and the trimmed search text.
            var rawModels = await AppManager.Instance.ProfileModels(_selectedSubId, txtSearch.Text.Trim());
            var items = new List<ServerDisplayItem>();
            var activeId = _config.IndexId;
            var look = _config.UiItem.DalbedexLook ?? "Nexus";
            var accentParsed = DalbedexHomeView.ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF");
            var accentBrush = new SolidColorBrush(accentParsed);
            accentBrush.Freeze();
            // Grouping by IndexId and taking the first entry keeps ToDictionary from throwing when
            // the cache holds duplicate ids.
            var cached = (await ProfileExManager.Instance.GetProfileExs())
                .GroupBy(x => x.IndexId).ToDictionary(g => g.Key, g => g.First().Delay);
            foreach (var m in rawModels)
            {
                // A cached delay overrides the model's Delay; models with no cache entry keep
                // their own value.
                if (cached.TryGetValue(m.IndexId, out var d)) m.Delay = d;
                // The display name is parsed from Remarks, or from Address when Remarks is empty.
                var meta = DalbedexFlagHelper.ParseName(m.Remarks.IsNullOrEmpty() ? m.Address : m.Remarks);
                var countryCode = meta.countryCode;
                var avatarText = meta.avatarText;
                var cleanRemarks = meta.cleanName;
                // An empty network shows as "tcp", and the security suffix appears only when set:
                // type X, empty network, security "tls" gives "X · tcp · tls".
                var net = m.Network.IsNullOrEmpty() ? "tcp" : m.Network;
                var sec = m.StreamSecurity.IsNullOrEmpty() ? string.Empty : " · " + m.StreamSecurity;
                // Custom configs read their subtitle from the config file via OutboundKind, so
                // each reload reads one file per custom item.
                var subtitle = m.ConfigType == EConfigType.Custom ? OutboundKind(m.Address) : $"{m.ConfigType} · {net}{sec}";
                var isActive = m.IndexId == activeId;
                var item = new ServerDisplayItem
                {
                    Model = m,
                    CountryCode = countryCode,
                    AvatarText = avatarText,
                    CleanRemarks = cleanRemarks,
                    SubtitleLine = subtitle,
                    IsActive = isActive
                };
                item.UpdateStyling(look, accentBrush);
                items.Add(item);
            }
            // Stale-load guard: nothing is published and no flag work starts if a newer load began
            // during the awaits above.
            if (version != _loadVersion) return;
            // Unsorted results keep the order returned by ProfileModels.
            _allItems = _sortedByPing ? items.OrderBy(PingKey).ToList() : items;
            listServers.ItemsSource = _allItems;
            // Exactly one of the empty panel and the scroll list is visible at a time.
            var empty = _allItems.Count == 0;
            panelEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            scrollServers.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            // Flag lookups run in the background, at most 6 at once, on this load's own items
            // list; each found flag is set on the UI thread, raising change notifications for the
            // image and both visibility properties so the binding can swap the text avatar for the
            // image.
            _ = Task.Run(async () =>
            {
                await Parallel.ForEachAsync(items, new ParallelOptions { MaxDegreeOfParallelism = 6 }, async (it, _) =>
                {
                    it.CountryCode = await DalbedexFlagHelper.ResolveCountryAsync(it.CountryCode, it.Model.Address);
                    if (!string.IsNullOrEmpty(it.CountryCode))
                    {
                        var flag = await DalbedexFlagHelper.GetFlagAsync(it.CountryCode);
                        if (flag != null)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                it.FlagImage = flag;
                                it.RaisePropertyChanged(nameof(it.FlagImage));
                                it.RaisePropertyChanged(nameof(ServerDisplayItem.FlagVisibility));
                                it.RaisePropertyChanged(nameof(ServerDisplayItem.AvatarTextVisibility));
                            });
                        }
                    }
                });
            });
        }
        catch { }
    }

    // 自定义配置：从配置文件读取出站协议作为副标题。
    private static string OutboundKind(string fileName)
    {
        // Checks run in order: protocol "masque", then stream network "xdrive", else the
        // upper-cased protocol (for example "vless" gives "VLESS"); a missing protocol or any read
        // or parse error gives "Custom".
        try
        {
            var node = JsonUtils.ParseJson(File.ReadAllText(Utils.GetConfigPath(fileName)));
            if (node?["protocol"]?.ToString() == "masque") return "MASQUE";
            if (node?["streamSettings"]?["network"]?.ToString() == "xdrive") return "XDRIVE";
            return node?["protocol"]?.ToString()?.ToUpperInvariant() ?? "Custom";
        }
        catch
        {
            return "Custom";
        }
    }

    /// <summary>
    /// Refreshes only the ping display of each current item; it neither reloads nor re-sorts.
    /// </summary>
    private void UpdateDelayChips()
    {
        if (_allItems == null || _allItems.Count == 0) return;
        foreach (var it in _allItems) it.UpdatePing();
    }

    /// <summary>
    /// Rebuilds the whole chip row on each call: the "all" chip first (empty id, selected when no
    /// subscription is chosen), then one chip per deduplicated subscription.
    /// </summary>
    private async Task LoadChipsAsync()
    {
        var subs = await AppManager.Instance.SubItems();
        panelChips.Children.Clear();
        var look = _config.UiItem.DalbedexLook ?? "Nexus";
        var accentParsedChips = DalbedexHomeView.ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF");
        var accentBrush = new SolidColorBrush(accentParsedChips);
        accentBrush.Freeze();
        // 合并内容相同的重复订阅（兼容多份重复订阅）；组内取第一个作为代表。
        var allGroup = CreateChip(ResUI.dalbedex_all_servers, string.Empty, _selectedSubId.IsNullOrEmpty(), accentBrush, look);
        panelChips.Children.Add(allGroup);
        if (subs != null)
        {
            var deduped = subs
                .GroupBy(s => string.IsNullOrWhiteSpace(s.Url) ? s.Id : s.Url.Trim().ToLowerInvariant())
                .Select(g => g.First())
                .ToList();
            foreach (var sub in deduped)
            {
                // Chips with no remarks show the URL instead.
                var title = sub.Remarks.IsNullOrEmpty() ? sub.Url : sub.Remarks;
                var isSelected = sub.Id == _selectedSubId;
                var chip = CreateChip(title, sub.Id, isSelected, accentBrush, look);
                var menuEdit = new MenuItem { Header = ResUI.menuSubEdit };
                // Right-click edit opens the representative subscription of the duplicate group.
                menuEdit.Click += async (_, _) => await EditSubAsync(sub);
                var ctx = new ContextMenu { Style = (Style)FindResource("DefContextMenu") };
                ctx.Items.Add(menuEdit);
                chip.ContextMenu = ctx;
                panelChips.Children.Add(chip);
            }
        }
    }

    /// <summary>
    /// EditSubAsync treats the item as new when its Id is empty.
    /// </summary>
    public Task AddSubAsync() => EditSubAsync(new SubItem { Enabled = true });

    private async Task EditSubAsync(SubItem item)
    {
        if (Application.Current.MainWindow is not MainWindow mw) return;
        var isNew = item.Id.IsNullOrEmpty();
        // Captured before the editor runs, so a changed URL can still be detected after saving.
        var oldUrl = item.Url;
        var vm = new SubEditViewModel(item);
        if (await mw.ShowEditPageAsync(vm))
        {
            // After a save the saved subscription's chip becomes the selection.
            _selectedSubId = vm.SelectedSource.Id;
            mw.NavigateTo(DalbedexPage.Servers);
            // A download starts only when the saved URL is non-empty and the subscription is new
            // or its URL changed.
            if (vm.SelectedSource.Url.IsNotEmpty() && (isNew || vm.SelectedSource.Url != oldUrl) && mw.ViewModel is not null)
            {
                // 立即触发下载，
                // 确保"点添加 → 输入链接 → 保存"后用户无须再点更新按钮。
                await mw.ViewModel.UpdateSubscriptionProcess(vm.SelectedSource.Id, false);
            }
        }
        // Runs after a cancelled edit as well as after a save, so selection and list are always
        // re-synchronised.
        await AfterSubsChangedAsync(mw);
    }

    /// <summary>
    /// Clears a selection that points to a removed subscription and, if the active profile no
    /// longer exists, picks a default server and reloads the main view model before refreshing this
    /// list and the home view.
    /// </summary>
    private async Task AfterSubsChangedAsync(MainWindow mw)
    {
        var subs = await AppManager.Instance.SubItems();
        if (_selectedSubId.IsNotEmpty() && (subs == null || subs.All(t => t.Id != _selectedSubId)))
            _selectedSubId = string.Empty;
        if (_config.IndexId.IsNotEmpty() && await AppManager.Instance.GetProfileItem(_config.IndexId) == null)
        {
            await ConfigHandler.GetDefaultServer(_config);
            mw.ViewModel?.Reload();
        }
        await LoadServersAsync();
        await mw.viewHome.RefreshServerInfoAsync();
    }

    // 移动至订阅分组的子菜单：按需填充“无分组”及全部分组。
    private async void MenuMove_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menu || menu.DataContext is not ServerDisplayItem item) return;
        var subs = await AppManager.Instance.SubItems();
        menu.Items.Clear();
        // The "no group" entry targets the empty subscription id.
        menu.Items.Add(MoveItem(ResUI.dalbedex_no_group, string.Empty, item));
        subs ??= new List<SubItem>();
        foreach (var s in subs) menu.Items.Add(MoveItem(s.Remarks.IsNullOrEmpty() ? s.Url : s.Remarks, s.Id, item));
    }

    private MenuItem MoveItem(string title, string subId, ServerDisplayItem item)
    {
        // A null Subid counts as empty, so an ungrouped profile shows the "no group" entry
        // checked.
        var mi = new MenuItem { Header = title, IsChecked = (item.Model.Subid ?? string.Empty) == subId };
        mi.Click += async (_, _) => await MoveAsync(item, subId);
        return mi;
    }

    private async Task MoveAsync(ServerDisplayItem item, string subId)
    {
        // The profile is fetched again by IndexId rather than taken from the display model; if it
        // no longer exists, nothing happens.
        var profile = await AppManager.Instance.GetProfileItem(item.Model.IndexId);
        if (profile == null) return;
        profile.IsSub = false; // 取消订阅托管以免下一轮覆盖
        await ConfigHandler.MoveToGroup(_config, new List<ProfileItem> { profile }, subId);
        await LoadServersAsync();
    }

    /// <summary>
    /// Builds one subscription chip; its Tag holds the subscription id and a click selects that id
    /// and reloads the list.
    /// </summary>
    private Button CreateChip(string text, string subId, bool isSelected, Brush accentBrush, string look)
    {
        var btn = new Button
        {
            Margin = new Thickness(0, 0, 8, 0),
            Height = 30,
            Padding = new Thickness(14, 0, 14, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Tag = subId,
            Style = (Style)FindResource("MaterialDesignFlatButton")
        };

        Brush bg, strokeB, fg;
        // The selected chip always uses the accent background with white text, whatever the look;
        // any look other than White or Black gets the translucent styling.
        if (isSelected)
        {
            bg = accentBrush;
            strokeB = Brushes.Transparent;
            fg = Brushes.White;
        }
        else if (look == "White")
        {
            bg = Brushes.White;
            strokeB = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
            fg = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));
        }
        else if (look == "Black")
        {
            bg = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
            strokeB = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
            fg = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
        }
        else
        {
            // Nexus / Glass
            bg = new SolidColorBrush(Color.FromArgb(32, 0xFF, 0xFF, 0xFF));
            strokeB = new SolidColorBrush(Color.FromArgb(50, 0xFF, 0xFF, 0xFF));
            fg = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
        }

        var border = new Border
        {
            CornerRadius = new CornerRadius(15),
            Padding = new Thickness(14, 0, 14, 0),
            Background = bg,
            BorderBrush = strokeB,
            BorderThickness = new Thickness(1)
        };
        var txt = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center
        };
        border.Child = txt;
        // A bare ContentPresenter template drops the flat button's own visuals, so only the
        // rounded border built here is drawn.
        btn.Template = new ControlTemplate(typeof(Button))
        {
            VisualTree = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter))
        };
        btn.Content = border;
        // The chip's content is a Border, so the automation name is set explicitly from the label
        // text.
        AutomationProperties.SetName(btn, text);
        btn.Click += async (s, e) =>
        {
            _selectedSubId = subId;
            await LoadServersAsync();
        };
        return btn;
    }

    #endregion

    #region 列排（两列/宽屏多列）

    private bool _wide;            // 宽屏：多列 + 隐藏返回/列切换按钮（由 SetWide 设置）
    /// <summary>
    /// Starts at 0, so the first ApplyColumns call always installs a panel.
    /// </summary>
    private int _appliedColumns;   // 上次应用的列数（避免重复赋值）

    /// <summary>
    /// Makes the clicked server the default, switches to the home page and refreshes it; in wide
    /// mode the rows' IsActive flags are also updated in place and ApplyThemeStyle restyles every
    /// item, without a reload.
    /// </summary>
    private async void ServerRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ServerDisplayItem item)
        {
            // 切换默认服务器
            if (Application.Current.MainWindow is MainWindow mw && mw.ViewModel?.ProfilesViewModel != null)
            {
                mw.ViewModel.ProfilesViewModel.SelectedProfile = item.Model;
                await mw.ViewModel.ProfilesViewModel.SetDefaultServer(item.Model.IndexId);
                mw.NavigateTo(DalbedexPage.Home);
                await mw.viewHome.RefreshServerInfoAsync();
                // Update Row UI
                if (mw.IsWide)
                {
                    foreach (var it in _allItems) it.IsActive = (it.Model.IndexId == item.Model.IndexId);
                    ApplyThemeStyle();
                }
            }
        }
    }

    private async void MenuEdit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.DataContext is ServerDisplayItem item)
        {
            await EditAsync(item);
        }
    }

    /// <summary>
    /// Selects the profile in the profiles view model, runs its edit flow, then reloads this list
    /// and the home server info.
    /// </summary>
    private async Task EditAsync(ServerDisplayItem item) {
        if (Application.Current.MainWindow is MainWindow mw && mw.ViewModel?.ProfilesViewModel != null)
        {
            mw.ViewModel.ProfilesViewModel.SelectedProfile = item.Model;
            await mw.ViewModel.ProfilesViewModel.EditServerAsync();
            await LoadServersAsync();
            await mw.viewHome.RefreshServerInfoAsync();
        }
    }

    /// <summary>
    /// Sharing changes nothing shown here, so no reload follows.
    /// </summary>
    private async void MenuShare_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.DataContext is ServerDisplayItem item)
        {
            if (Application.Current.MainWindow is MainWindow mw && mw.ViewModel?.ProfilesViewModel != null)
            {
                mw.ViewModel.ProfilesViewModel.SelectedProfile = item.Model;
                await mw.ViewModel.ProfilesViewModel.ShareServerAsync();
            }
        }
    }

    /// <summary>
    /// The list is reloaded after the remove flow returns.
    /// </summary>
    private async void MenuDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.DataContext is ServerDisplayItem item)
        {
            if (Application.Current.MainWindow is MainWindow mw && mw.ViewModel?.ProfilesViewModel != null)
            {
                mw.ViewModel.ProfilesViewModel.SelectedProfile = item.Model;
                await mw.ViewModel.ProfilesViewModel.RemoveServerAsync();
                await LoadServersAsync();
            }
        }
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        (Application.Current.MainWindow as MainWindow)?.NavigateTo(DalbedexPage.Home);
    }

    private void BtnEmptyAdd_Click(object sender, RoutedEventArgs e)
    {
        (Application.Current.MainWindow as MainWindow)?.NavigateTo(DalbedexPage.Add);
    }

    /// <summary>
    /// The button stays disabled for the whole run; the finally block re-enables it, including
    /// after the early return when no profiles are found.
    /// </summary>
    private async void BtnTestAll_Click(object sender, RoutedEventArgs e)
    {
        if (_allItems.Count == 0) return;
        btnTestAll.IsEnabled = false;
        try
        {
            // The profiles are fetched in the order of the currently shown items.
            var ids = _allItems.Select(it => it.Model.IndexId).ToList();
            var profiles = await AppManager.Instance.GetProfileItemsOrderedByIndexIds(ids);
            if (profiles.Count == 0) return;

            foreach (var it in _allItems)
            {
                // Every delay is reset to 0 (untested) before the run, so leftover values do not
                // mix with the new results.
                it.Model.Delay = 0;
                it.UpdatePing();
            }
            // Results may arrive off the UI thread, so each one is applied through
            // Dispatcher.Invoke; a result with no id or a non-numeric delay is ignored.
            _speedtest ??= new SpeedtestService(_config, result =>
            {
                Dispatcher.Invoke(() =>
                {
                    var id = result.IndexId;
                    if (id != null && int.TryParse(result.Delay, out var ms))
                    {
                        var it = _allItems.FirstOrDefault(x => x.Model.IndexId == id);
                        if (it != null) { it.Model.Delay = ms; it.UpdatePing(); }
                    }
                });
                return Task.CompletedTask;
            });
            await _speedtest.RunLoop(ESpeedActionType.Realping, profiles);
            // Sorting happens once, after the whole run ends, not as each result arrives.
            SortByPing();
        }
        finally { btnTestAll.IsEnabled = true; }
    }

    private void BtnSortPing_Click(object sender, RoutedEventArgs e)
    {
        SortByPing();
    }

    /// <summary>
    /// Also turns on _sortedByPing, so later reloads keep this order.
    /// </summary>
    private void SortByPing()
    {
        _sortedByPing = true;
        _allItems = _allItems.OrderBy(PingKey).ToList();
        listServers.ItemsSource = _allItems;
    }

    /// <summary>
    /// Positive delays sort ascending, 0 (untested) comes next, and negative values come last:
    /// delays 120, -1, 0, 45 sort as 45, 120, 0, -1. OrderBy is stable, so equal keys keep their
    /// current order.
    /// </summary>
    private static int PingKey(ServerDisplayItem it) => it.Model.Delay switch { > 0 => it.Model.Delay, 0 => int.MaxValue - 1, _ => int.MaxValue };

    private async void BtnUpdateSubs_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the main window is a MainWindow with a view model.
        if (System.Windows.Application.Current.MainWindow is not MainWindow mw || mw.ViewModel is not { } vm) return;
        btnUpdateSubs.IsEnabled = false;
        try
        {
            // 空 id = 更新全部订阅
            await vm.UpdateSubscriptionProcess(string.Empty, false);
            await LoadServersAsync();
        }
        finally { btnUpdateSubs.IsEnabled = true; }
    }

    // toggle between one/two columns; persisted via DalbedexServerColumns; wide mode computes its own
    private async void BtnColumns_Click(object sender, RoutedEventArgs e)
    {
        // Any stored value other than 2 counts as one column, so a stored 3 toggles to 2.
        _config.UiItem.DalbedexServerColumns = _config.UiItem.DalbedexServerColumns == 2 ? 1 : 2;
        ApplyColumns();
        await ConfigHandler.SaveConfig(_config);
    }

    // 宽屏按宽度计算列数；否则两列/单列(网格)。
    private void ApplyColumns()
    {
        // In wide mode there is one column per 300 px, with a minimum of 1: 950 px gives 3, and
        // 250 px (or 0 before layout) gives 1.
        int cols = _wide ? Math.Max(1, (int)(ActualWidth / 300)) : (_config.UiItem.DalbedexServerColumns == 2 ? 2 : 1);
        // Replacing ItemsPanel makes the list build a new panel, so this is skipped when the count
        // is unchanged.
        if (cols != _appliedColumns)
        {
            _appliedColumns = cols;
            var factory = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.UniformGrid));
            factory.SetValue(System.Windows.Controls.Primitives.UniformGrid.ColumnsProperty, cols);
            factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
            listServers.ItemsPanel = new ItemsPanelTemplate(factory);
        }
        // The icon follows the computed count even in wide mode, where the button is hidden.
        if (iconColumns != null) iconColumns.Kind = cols == 2 ? MaterialDesignThemes.Wpf.PackIconKind.ViewAgenda : MaterialDesignThemes.Wpf.PackIconKind.ViewGrid;
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke starts a reload; when reloads overlap, _loadVersion keeps only the latest
        // result.
        _ = LoadServersAsync();
    }

    /// <summary>
    /// Re-colours the header, search box and empty panel for the configured look. An unknown or
    /// missing look takes the Nexus branch. The accent colours the action buttons and every item is
    /// restyled.
    /// </summary>
    public void ApplyThemeStyle()
    {
        var look = _config.UiItem.DalbedexLook ?? "Nexus";
        var accentParsedChips = DalbedexHomeView.ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF");
        var accentBrush = new SolidColorBrush(accentParsedChips);
        accentBrush.Freeze();

        Brush primaryFg, secondaryFg;
        if (look == "White")
        {
            primaryFg = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
            secondaryFg = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));
            borderBack.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
            borderBack.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
            iconBack.Foreground = primaryFg;
            txtTitle.Foreground = primaryFg;

            borderTestAll.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
            borderTestAll.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
            borderUpdateSubs.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
            borderUpdateSubs.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));

            borderSearch.Background = Brushes.White;
            borderSearch.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
            iconSearch.Foreground = secondaryFg;
            txtSearch.Foreground = primaryFg;

            borderEmpty.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
            iconEmpty.Foreground = secondaryFg;
            txtEmpty.Foreground = secondaryFg;
        }
        else if (look == "Glass")
        {
            primaryFg = Brushes.White;
            secondaryFg = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
            borderBack.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            borderBack.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
            iconBack.Foreground = Brushes.White;
            txtTitle.Foreground = Brushes.White;

            borderTestAll.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            borderTestAll.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
            borderUpdateSubs.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            borderUpdateSubs.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));

            borderSearch.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            borderSearch.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
            iconSearch.Foreground = secondaryFg;
            txtSearch.Foreground = Brushes.White;

            borderEmpty.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            iconEmpty.Foreground = secondaryFg;
            txtEmpty.Foreground = secondaryFg;
        }
        else if (look == "Black")
        {
            primaryFg = Brushes.White;
            secondaryFg = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
            borderBack.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
            borderBack.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
            iconBack.Foreground = Brushes.White;
            txtTitle.Foreground = Brushes.White;

            borderTestAll.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
            borderTestAll.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
            borderUpdateSubs.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
            borderUpdateSubs.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));

            borderSearch.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
            borderSearch.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
            iconSearch.Foreground = secondaryFg;
            txtSearch.Foreground = Brushes.White;

            borderEmpty.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
            iconEmpty.Foreground = secondaryFg;
            txtEmpty.Foreground = secondaryFg;
        }
        else // Nexus default
        {
            primaryFg = Brushes.White;
            secondaryFg = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
            borderBack.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            borderBack.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
            iconBack.Foreground = Brushes.White;
            txtTitle.Foreground = Brushes.White;

            borderTestAll.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            borderTestAll.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
            borderUpdateSubs.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            borderUpdateSubs.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));

            borderSearch.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            borderSearch.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
            iconSearch.Foreground = secondaryFg;
            txtSearch.Foreground = Brushes.White;

            borderEmpty.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            iconEmpty.Foreground = secondaryFg;
            txtEmpty.Foreground = secondaryFg;
        }

        // These run after the look branch, so the accent foreground applies to every look.
        btnTestAll.Foreground = accentBrush;
        btnUpdateSubs.Foreground = accentBrush;
        btnColumns.Foreground = accentBrush;
        btnSortPing.Foreground = accentBrush;
        var sortBorder = DalbedexTemplate.Part<Border>(btnSortPing, "borderSortPing");
        // The sort and column buttons copy the update-subscriptions background, so all header
        // buttons match in each look.
        sortBorder.Background = borderUpdateSubs.Background;
        borderColumns.Background = borderUpdateSubs.Background;
        ApplyColumns();

        // The accent reaches the empty-state add button only through its Tag.
        btnEmptyAdd.Tag = accentBrush;

        // Existing rows are restyled in place, so a look or accent change shows without a reload.
        if (_allItems != null)
        {
            foreach (var it in _allItems)
            {
                it.UpdateStyling(look, accentBrush);
            }
        }
    }
    #endregion
}
