/*
 * Code-behind for the add page, which turns pasted text into either a subscription or a batch of
 * servers. BtnAdd_Click sends http/https URLs down a subscription path: it reuses a matching
 * subscription or creates one, then triggers an update. Any other input goes to
 * ConfigHandler.AddBatchServers under the group chosen in cmbGroup. Each time the view becomes
 * visible it restyles itself, clears the old feedback and reloads the groups. Navigation, screen
 * scanning and subscription editing are handed to the MainWindow found through
 * Application.Current, and each of those calls is skipped when that window is not a MainWindow.
 */
using System.Windows.Media;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using Config = ServiceLib.Models.Configs.Config;

namespace ralraRia.Views;

/// <summary>
/// DalbedexAddView — 添加页（替代 ralraRia 导入对话框）。
/// 支持：订阅链接追加 / 分享链接 / base64 / 剪贴板 / 扫屏 为活动订阅组。
/// </summary>
public partial class DalbedexAddView
{
    /// <summary>
    /// Expression-bodied, so each use reads AppManager.Instance.Config afresh instead of keeping a
    /// copy taken at construction.
    /// </summary>
    private static Config _config => AppManager.Instance.Config;

    // Template 部件
    private Border borderBack => DalbedexTemplate.Part<Border>(btnBack, "borderBack");
    /// <summary>
    /// Like borderBack above, each of these properties calls DalbedexTemplate.Part on its button
    /// every time it is read, passing the part name, and nothing is cached.
    /// </summary>
    private MaterialDesignThemes.Wpf.PackIcon iconBack => DalbedexTemplate.Part<MaterialDesignThemes.Wpf.PackIcon>(btnBack, "iconBack");
    private Border borderPaste => DalbedexTemplate.Part<Border>(btnPaste, "borderPaste");
    private MaterialDesignThemes.Wpf.PackIcon iconPaste => DalbedexTemplate.Part<MaterialDesignThemes.Wpf.PackIcon>(btnPaste, "iconPaste");
    private TextBlock txtPaste => DalbedexTemplate.Part<TextBlock>(btnPaste, "txtPaste");
    private Border borderScan => DalbedexTemplate.Part<Border>(btnScan, "borderScan");
    private MaterialDesignThemes.Wpf.PackIcon iconScan => DalbedexTemplate.Part<MaterialDesignThemes.Wpf.PackIcon>(btnScan, "iconScan");
    private TextBlock txtScan => DalbedexTemplate.Part<TextBlock>(btnScan, "txtScan");

    public void SetWide(bool wide)
    {
        // Wide layout uses tighter margins and hides the page's own header; narrow layout keeps
        // the header and leaves 104 units of bottom margin.
        rootPage.Margin = wide ? new Thickness(20, 8, 20, 12) : new Thickness(16, 14, 16, 104);
        gridHeader.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
    }

    public DalbedexAddView()
    {
        InitializeComponent();
        // Loaded styles the page on first display; the visibility handler below restyles it on
        // every later show, so changes to the look or accent take effect when the page is
        // reopened.
        Loaded += (_, _) => ApplyThemeStyle();
        IsVisibleChanged += (_, _) =>
        {
            // IsVisibleChanged fires on hide as well as show, so this check limits the reset to
            // the moment the page appears.
            if (IsVisible)
            {
                ApplyThemeStyle();
                txtFeedback.Text = string.Empty;
                // The returned Task is not awaited because the handler is synchronous, so the
                // group list fills in after the handler returns.
                LoadGroupsAsync();
            }
        };
    }

    private async Task LoadGroupsAsync()
    {
        // The first entry has an empty Id and stands for "no group"; BtnAdd_Click reads that empty
        // Id as "no group" when adding servers.
        var groups = new List<SubItem> { new SubItem { Id = string.Empty, Remarks = ResUI.dalbedex_no_group } };
        // A null result from SubItems is treated as an empty list, so the combo still holds at
        // least the "no group" entry.
        groups.AddRange(await AppManager.Instance.SubItems() ?? new List<SubItem>());
        var selectedId = (Application.Current.MainWindow as MainWindow)?.viewServers.SelectedSubId ?? string.Empty;
        cmbGroup.ItemsSource = groups;
        // Preselects the group the servers view has selected; if there is no MainWindow or no Id
        // matches (for example a selected Id "x" that no longer exists), groups[0], the "no group"
        // entry, is chosen.
        cmbGroup.SelectedItem = groups.FirstOrDefault(t => t.Id == selectedId) ?? groups[0];
    }

    /// <summary>
    /// async void because it is a WPF event handler; the work of adding a subscription belongs to
    /// the servers view.
    /// </summary>
    private async void BtnSubAdd_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
            await mw.viewServers.AddSubAsync();
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        (Application.Current.MainWindow as MainWindow)?.NavigateTo(DalbedexPage.Home);
    }

    /// <summary>
    /// Clipboard text that is null, empty or only whitespace leaves the current input untouched;
    /// otherwise it replaces the input, trimmed.
    /// </summary>
    private void BtnPaste_Click(object sender, RoutedEventArgs e)
    {
        var clip = ralraRia.Common.WindowsUtils.GetClipboardData();
        if (!string.IsNullOrWhiteSpace(clip))
            txtInput.Text = clip.Trim();
    }

    private async void BtnScan_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
        {
            // The page switches to the server list only after the scan task completes.
            await mw.ScanScreenTaskAsync();
            mw.NavigateTo(DalbedexPage.Servers);
        }
    }

    private async void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        var input = txtInput.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            txtFeedback.Text = ResUI.dalbedex_paste_hint;
            // Every failure path sets this same foreground color; the success paths use the other
            // color.
            txtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
            return;
        }

        try
        {
            // ① 订阅 URL（http/https）：作为订阅添加并更新
            if (Uri.TryCreate(input, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // input is already trimmed, so cleanUrl equals input; it is the form saved as Url
                // and used for matching.
                var cleanUrl = input.Trim();
                var existing = (await AppManager.Instance.SubItems() ?? new List<SubItem>())
                    .FirstOrDefault(s => string.Equals((s.Url ?? "").Trim(), cleanUrl, StringComparison.OrdinalIgnoreCase));
                string subId;
                if (existing != null)
                {
                    subId = existing.Id;   // 防重复
                    // This message is fixed text, unlike the resource strings used elsewhere on
                    // the page.
                    txtFeedback.Text = "Already added — updated";
                    txtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
                }
                else
                {
                    var sub = new SubItem
                    {
                        Id = Utils.GetGuid(false),
                        Url = cleanUrl,
                        Remarks = uri.Host,
                        Enabled = true,
                    };
                    await ConfigHandler.AddSubItem(_config, sub);
                    subId = sub.Id;
                    txtFeedback.Text = ResUI.dalbedex_add_success;
                    txtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
                }
                // When the main view model is reachable, only this subscription is updated;
                // otherwise the status bar's SubUpdateCmd is run instead, and Subscribe is needed
                // for the command to execute at all.
                if (Application.Current.MainWindow is MainWindow mwSub
                    && mwSub.ViewModel is MainWindowViewModel vmSub)
                {
                    await vmSub.UpdateSubscriptionProcess(subId, false);
                }
                else
                {
                    StatusBarViewModel.Instance.SubUpdateCmd.Execute().Subscribe();
                }
                // The 600 ms pause keeps the success message visible before the input and feedback
                // are cleared and the page navigates away.
                await Task.Delay(600);
                txtInput.Clear();
                txtFeedback.Text = string.Empty;
                (Application.Current.MainWindow as MainWindow)?.NavigateTo(DalbedexPage.Servers);
                return;
            }

            // ② 分享链接 / base64：添加到当前选中的订阅组（不写死 subid）
            var groupId = (cmbGroup.SelectedItem as SubItem)?.Id ?? string.Empty;
            // Input that is not an http/https URL (share links, base64 and so on) is handed to
            // AddBatchServers under the selected group; the last argument is true only when the
            // "no group" entry (empty Id) is selected.
            var count = await ConfigHandler.AddBatchServers(
                _config, input, groupId, groupId.IsNullOrEmpty());
            // The returned count decides the result: a positive count is success and shows the
            // number added, while zero or less is reported as failure and the input is kept for
            // editing.
            if (count > 0)
            {
                txtFeedback.Text = $"{ResUI.dalbedex_add_success} ({count})";
                txtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
                await Task.Delay(600);
                txtInput.Clear();
                txtFeedback.Text = string.Empty;
                if (Application.Current.MainWindow is MainWindow mw)
                    mw.NavigateTo(DalbedexPage.Servers);
            }
            else
            {
                txtFeedback.Text = ResUI.dalbedex_add_failed;
                txtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
            }
        }
        catch (Exception ex)
        {
            // Exceptions from either path end up here, so a failed save or update shows its
            // message in the feedback text and the page stays open.
            txtFeedback.Text = $"{ResUI.dalbedex_add_failed}: {ex.Message}";
            txtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
        }
    }

    // ── 主题样式（4 风格适配 + 共享 Accent） ──
    public void ApplyThemeStyle()
    {
        // A null look falls back to Nexus, and so does any value the switch below does not name,
        // because default handles both.
        var look = _config.UiItem.DalbedexLook ?? "Nexus";
        var accent = DalbedexHomeView.ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF");
        var accentDeep = DalbedexHomeView.Deeper(accent, 0.25f);
        // The add button's brush runs diagonally from the accent color to a deeper shade of it; it
        // is frozen because it is shared by nothing else and never changed after this point.
        var darkLikeAccent = new LinearGradientBrush(accent, accentDeep,
            new Point(0, 0), new Point(1, 1));
        darkLikeAccent.Freeze();

        // 各风格共用部件
        txtGroupLabel.Foreground = look == "White"
            ? new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A))
            : Brushes.White;
        cmbGroup.Foreground = look == "White"
            ? new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A))
            : Brushes.White;
        btnSubAdd.Content = "+ " + ResUI.dalbedex_subscription;
        btnSubAdd.Foreground = new SolidColorBrush(accent);
        btnAdd.Background = darkLikeAccent;

        // Each case sets the same set of parts: card, input box, the paste, scan and back buttons
        // (border, icon, text) and the title. A new look has to cover all of them, or it keeps
        // whatever an earlier call left behind.
        switch (look)
        {
            case "White":
                cardMain.Background = Brushes.White;
                cardMain.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
                borderInput.Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC));
                borderInput.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
                txtInput.Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
                borderPaste.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
                borderPaste.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
                iconPaste.Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));
                txtPaste.Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
                borderScan.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
                borderScan.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
                iconScan.Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));
                txtScan.Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
                borderBack.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
                borderBack.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
                iconBack.Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
                txtTitle.Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
                break;
            case "Glass":
                cardMain.Background = new SolidColorBrush(Color.FromArgb(0x20, 255, 255, 255));
                cardMain.BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 255, 255, 255));
                borderInput.Background = new SolidColorBrush(Color.FromArgb(0x25, 255, 255, 255));
                borderInput.BorderBrush = new SolidColorBrush(Color.FromArgb(0x35, 255, 255, 255));
                txtInput.Foreground = Brushes.White;
                borderPaste.Background = new SolidColorBrush(Color.FromArgb(0x25, 255, 255, 255));
                borderPaste.BorderBrush = new SolidColorBrush(Color.FromArgb(0x35, 255, 255, 255));
                iconPaste.Foreground = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
                txtPaste.Foreground = Brushes.White;
                borderScan.Background = new SolidColorBrush(Color.FromArgb(0x25, 255, 255, 255));
                borderScan.BorderBrush = new SolidColorBrush(Color.FromArgb(0x35, 255, 255, 255));
                iconScan.Foreground = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
                txtScan.Foreground = Brushes.White;
                borderBack.Background = new SolidColorBrush(Color.FromArgb(0x20, 255, 255, 255));
                borderBack.BorderBrush = new SolidColorBrush(Color.FromArgb(0x32, 255, 255, 255));
                iconBack.Foreground = Brushes.White;
                txtTitle.Foreground = Brushes.White;
                break;
            case "Black":
                cardMain.Background = new SolidColorBrush(Color.FromRgb(0x14, 0x15, 0x19));
                cardMain.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
                borderInput.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
                borderInput.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
                txtInput.Foreground = Brushes.White;
                borderPaste.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
                borderPaste.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
                iconPaste.Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                txtPaste.Foreground = Brushes.White;
                borderScan.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
                borderScan.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
                iconScan.Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                txtScan.Foreground = Brushes.White;
                borderBack.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
                borderBack.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
                iconBack.Foreground = Brushes.White;
                txtTitle.Foreground = Brushes.White;
                break;
            default: // Nexus — 深色渐变
                // Vertical gradient, top to bottom, whose two colors differ in both alpha and RGB,
                // so the card's shading and see-through level both change down its height.
                var dark = new LinearGradientBrush(Color.FromArgb(0xC0, 0x16, 0x20, 0x3E),
                                                    Color.FromArgb(0xB0, 0x0A, 0x10, 0x22),
                                                    new Point(0, 0), new Point(0, 1));
                dark.Freeze();
                cardMain.Background = dark;
                cardMain.BorderBrush = new SolidColorBrush(Color.FromArgb(0x35, 0x82, 0xA0, 0xFF));
                borderInput.Background = new SolidColorBrush(Color.FromArgb(0x25, 255, 255, 255));
                borderInput.BorderBrush = new SolidColorBrush(Color.FromArgb(0x35, 255, 255, 255));
                txtInput.Foreground = Brushes.White;
                borderPaste.Background = new SolidColorBrush(Color.FromArgb(0x25, 255, 255, 255));
                borderPaste.BorderBrush = new SolidColorBrush(Color.FromArgb(0x35, 255, 255, 255));
                iconPaste.Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                txtPaste.Foreground = Brushes.White;
                borderScan.Background = new SolidColorBrush(Color.FromArgb(0x25, 255, 255, 255));
                borderScan.BorderBrush = new SolidColorBrush(Color.FromArgb(0x35, 255, 255, 255));
                iconScan.Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                txtScan.Foreground = Brushes.White;
                borderBack.Background = new SolidColorBrush(Color.FromArgb(0x20, 255, 255, 255));
                borderBack.BorderBrush = new SolidColorBrush(Color.FromArgb(0x32, 255, 255, 255));
                iconBack.Foreground = Brushes.White;
                txtTitle.Foreground = Brushes.White;
                break;
        }
        // Freezing the card's brushes makes them read-only after this call; any later change must
        // assign a new brush rather than edit this one.
        cardMain.Background.Freeze();
        cardMain.BorderBrush.Freeze();
    }
}
