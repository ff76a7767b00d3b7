/*
 * Settings page that reads the shared Config into its controls, writes each user change straight
 * back through ConfigHandler.SaveConfig, and repaints itself for the chosen look and accent.
 * LoadSettingsUIAsync fills the controls on Loaded and whenever the page becomes visible, holding
 * _initializing true so the SelectionChanged handlers ignore its own programmatic changes.
 * ApplyThemeStyle runs beside it on the same events: it rebuilds the look buttons, accent circles
 * and mode pills, then picks one palette for the cards, text and separators. Layout is driven from
 * outside through SetWide, and ArrangeCards re-runs on each size change to move the four cards
 * between one and two columns. Theme reapply, update check, backup, navigation and the reload
 * after a port change are handed to the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace ralraRia.Views
{
    /// <summary>
    /// Full Dalbedex settings page: connection mode, routing, auto-run, UI look
    /// (theme + accent), language, user-agent and local port. Everything is
    /// persisted through ConfigHandler and applied live.
    /// </summary>
    public partial class DalbedexSettingsView : UserControl
    {

        /// <summary>
        /// Hex strings here are what gets stored in DalbedexAccent and compared case-insensitively
        /// against it in BuildAccentCircles, so each one must match the Color beside it and stay
        /// stable once saved.
        /// </summary>
        private static readonly (string Name, string Hex, Color Color)[] AccentList =
        [
            ("Blue", "#7AB0FF", Color.FromRgb(0x7A, 0xB0, 0xFF)),
            ("Purple", "#B79CFF", Color.FromRgb(0xB7, 0x9C, 0xFF)),
            ("Pink", "#FF8CC0", Color.FromRgb(0xFF, 0x8C, 0xC0)),
            ("Red", "#FF8A80", Color.FromRgb(0xFF, 0x8A, 0x80)),
            ("Orange", "#FFB074", Color.FromRgb(0xFF, 0xB0, 0x74)),
            ("Yellow", "#FFD54F", Color.FromRgb(0xFF, 0xD5, 0x4F)),
            ("Green", "#6EE7A0", Color.FromRgb(0x6E, 0xE7, 0xA0)),
        ];

        // True (live) only while the page is in its wide two-column arrangement.
        private bool _wide;

        /// <summary>Resize hook: wide page = two columns.</summary>
        public void SetWide(bool wide)
        {
            // _wide is stored before arranging because ArrangeCards reads it again on every later
            // SizeChanged, not only here.
            _wide = wide;
            // The narrow layout trades side padding for a deep 104 px bottom margin, and the wide
            // layout hides the page's own header row.
            rootPage.Margin = wide ? new Thickness(20, 8, 20, 12) : new Thickness(16, 14, 16, 104);
            gridHeader.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
            ArrangeCards();
        }

        // User cards: left column = connection, subscription; right =
        // appearance, more. Everything degrades to a single column when narrow.
        private void ArrangeCards()
        {
            // Two columns need both the wide flag and at least 680 px of actual width. For
            // example, SetWide(true) at 600 px still gives a single column, because ActualWidth
            // fails the check.
            var two = _wide && ActualWidth >= 680;
            // The right column collapses to zero width in single-column mode, so column 1 takes no
            // space while every card sits in column 0.
            colRight.Width = two ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            // Wide: connection and appearance share row 1, and subscription and more share row 2.
            // Narrow: rows 1 to 4 in column 0, which gives the order connection, subscription,
            // appearance, more.
            PlaceCard(cardConnection, 1, 0, two);
            PlaceCard(cardAppearance, two ? 1 : 3, two ? 1 : 0, two);
            PlaceCard(cardSubscription, 2, 0, two);
            PlaceCard(cardMore, two ? 2 : 4, two ? 1 : 0, two);
        }

        /// <summary>
        /// Sets the grid cell and a spacing margin. One column keeps only a 12 px bottom gap. Two
        /// columns add 6 px on the inner side of each card, so the gutter between them is 12 px.
        /// </summary>
        private static void PlaceCard(Border card, int row, int column, bool wide)
        {
            Grid.SetRow(card, row);
            Grid.SetColumn(card, column);
            card.Margin = !wide ? new Thickness(0, 0, 0, 12)
                : column == 0 ? new Thickness(0, 0, 6, 12) : new Thickness(6, 0, 0, 12);
        }

        /// <summary>
        /// Starts true so nothing writes config before the first load. LoadSettingsUIAsync raises
        /// it again on every reload and lowers it only once all controls are filled.
        /// </summary>
        private bool _initializing = true;

        /// <summary>
        /// Read through AppManager on each access, so every handler works on the same shared Config
        /// object that SaveConfig persists.
        /// </summary>
        private static Config _config => AppManager.Instance.Config;

        // Back button chrome (the Border around the back chevron is a named part).
        private Border borderBack => DalbedexTemplate.Part<Border>(btnBack, "borderBack");

        /// <summary>
        /// Both back-button parts are looked up in btnBack's template each time they are used;
        /// ApplyThemeStyle recolors them per look.
        /// </summary>
        private PackIcon iconBack => DalbedexTemplate.Part<PackIcon>(btnBack, "iconBack");

        public DalbedexSettingsView()
        {
            InitializeComponent();

            // Re-runs the column choice on every resize, since ArrangeCards depends on ActualWidth
            // as well as on the flag set by SetWide.
            SizeChanged += (_, _) => ArrangeCards();

            Loaded += DalbedexSettingsView_Loaded;
            // Each time the page is shown again it reloads, so values changed elsewhere, such as
            // the connection mode or routing, are re-read. Hiding the page does nothing.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                {
                    ApplyThemeStyle();
                    // The load task is started without awaiting, so the handler returns at once
                    // and the controls fill in when the routing list arrives.
                    _ = LoadSettingsUIAsync();
                }
            };
        }

        private void DalbedexSettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            // Theme is applied before loading, so the look buttons, accent circles and mode pills
            // are drawn from the saved config straight away.
            ApplyThemeStyle();
            _ = LoadSettingsUIAsync();
        }

        private async Task LoadSettingsUIAsync()
        {
            // The guard goes up first so the ItemsSource, SelectedValue and SelectedIndex
            // assignments below do not make the SelectionChanged handlers save.
            _initializing = true;

            // RTL for Persian
            var fa = (_config.UiItem.CurrentLanguage ?? string.Empty).StartsWith("fa");
            // Any language code starting with "fa", such as "fa-IR", flips the whole page to
            // right-to-left. A null language reads as empty and stays left-to-right.
            FlowDirection = fa ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

            // Mode buttons + routing + toggles
            UpdateModeButtons(DalbedexConnection.Mode);

            var items = await AppManager.Instance.RoutingItems();
            // With a null or empty routing list, the combo keeps whatever items it had and nothing
            // is pushed to the status bar.
            if (items != null && items.Count > 0)
            {
                cmbRouting.ItemsSource = items;
                // Fallback order is the item flagged IsActive, then one whose Remarks contain
                // "Iran direct" (ordinal, case-sensitive), then the first item. With no active
                // item and no such remark, the first routing is shown.
                var active = items.FirstOrDefault(t => t.IsActive)
                             ?? items.FirstOrDefault(t => t.Remarks.Contains("Iran direct"))
                             ?? items.FirstOrDefault();
                if (active != null)
                {
                    // Selected by Id from the same list. The status bar view model learns the
                    // choice without a save, because the guard blocks CmbRouting_SelectionChanged.
                    cmbRouting.SelectedItem = items.FirstOrDefault(t => t.Id == active.Id);
                    StatusBarViewModel.Instance.SelectedRouting = active;
                }
            }

            // Toggles are set directly. Their handlers listen to Click, which a user click raises
            // and setting IsChecked does not, so nothing is saved here.
            togAutoRouting.IsChecked = _config.UiItem.DalbedexAutoRouting;
            UpdateAutoRoutingStatus();

            togAutoRun.IsChecked = _config.GuiItem.AutoRun;

            // Local port
            var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
            // Shows the port AppManager reports for the socks inbound, while SaveLocalPortAsync
            // compares against and writes the first entry in Inbound.
            txtLocalPort.Text = port.ToString();

            // Look buttons
            UpdateLookButtons(_config.UiItem.DalbedexLook ?? "Nexus");

            // Accent circles
            BuildAccentCircles();

            // Language
            cmbLanguage.ItemsSource = Global.LanguageOptions;
            // SelectedValue is matched against the language options; if no option matches the
            // saved value, nothing is selected.
            cmbLanguage.SelectedValue = _config.UiItem.CurrentLanguage;

            // User-agent
            var ua = _config.CoreBasicItem.DefUserAgent ?? string.Empty;
            // The indices below follow the ComboBoxItem order in the XAML (Dalbedex, ralraRia, Hiddify,
            // Custom). An empty value reads as Dalbedex, and "Hiddify" is matched anywhere in the
            // string rather than only as a prefix.
            if (ua.StartsWith("Dalbedex", StringComparison.OrdinalIgnoreCase) || ua.IsNullOrEmpty())
            {
                // Example: "Dalbedex/" followed by a version, or an empty string, selects index 0.
                // "HiddifyNext/Android" selects 2. "MyClient/1" falls through to Custom, with its
                // text shown in txtCustomUA.
                cmbUserAgent.SelectedIndex = 0;
                txtCustomUA.Visibility = Visibility.Collapsed;
            }
            else if (ua.StartsWith("ralraRia", StringComparison.OrdinalIgnoreCase))
            {
                cmbUserAgent.SelectedIndex = 1;
                txtCustomUA.Visibility = Visibility.Collapsed;
            }
            else if (ua.IndexOf("Hiddify", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                cmbUserAgent.SelectedIndex = 2;
                txtCustomUA.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Custom is the only branch that fills the text box and makes it visible.
                // TxtCustomUA_TextChanged is blocked by the guard, so this echo is not saved
                // again.
                cmbUserAgent.SelectedIndex = 3;
                txtCustomUA.Text = ua;
                txtCustomUA.Visibility = Visibility.Visible;
            }

            // About version
            txtAbout.Text = string.Format(ResUI.dalbedex_about_text, Utils.GetVersionInfo());

            // Lowered only after every control is set; from here on, user changes to the combos
            // and the custom text are saved.
            _initializing = false;
        }

        // ── Mode ─────────────────────────────────────────────────────────

        private void UpdateModeButtons(string mode)
        {
            // Any mode other than "Tun" gets the proxy subtitle, but a pill lights only for an
            // exact "Tun" or "Proxy", so an unknown mode leaves both pills unlit.
            txtModeSub.Text = mode == "Tun" ? ResUI.dalbedex_mode_tun : ResUI.dalbedex_mode_proxy;

            var look = _config.UiItem.DalbedexLook ?? "Nexus";
            // The fallback "#7AB0FF" is the Blue entry of AccentList, so an unset accent paints
            // the same color the picker marks as Blue.
            var accent = new SolidColorBrush(DalbedexHomeView.ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF"));
            // Frozen so the single accent brush can be shared by both pills.
            accent.Freeze();
            // Inactive pills get slate text on the light White look and light gray text on the
            // three dark looks; the active pill uses white on the accent.
            var inactive = look == "White"
                ? new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69))
                : new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));

            SetModePill(btnModeTun, "borderModeTun", "txtModeTun", mode == "Tun", accent, inactive);
            SetModePill(btnModeProxy, "borderModeProxy", "txtModeProxy", mode == "Proxy", accent, inactive);
        }

        /// <summary>
        /// Recolors one segmented pill through named parts of the button's template; a part that is
        /// not found is simply skipped.
        /// </summary>
        private static void SetModePill(Button button, string borderName, string textName,
            bool active, System.Windows.Media.Brush accent, System.Windows.Media.Brush inactiveText)
        {
            // Forces the template to be built so FindName can reach its parts even before the
            // button has been rendered.
            button.ApplyTemplate();
            if (button.Template?.FindName(borderName, button) is Border border)
            {
                border.Background = active ? accent : Brushes.Transparent;
            }
            if (button.Template?.FindName(textName, button) is TextBlock text)
            {
                text.Foreground = active ? Brushes.White : inactiveText;
            }
        }

        private async void BtnModeProxy_Click(object sender, RoutedEventArgs e) => await PickModeAsync("Proxy");
        private async void BtnModeTun_Click(object sender, RoutedEventArgs e) => await PickModeAsync("Tun");

        private async Task PickModeAsync(string mode)
        {
            // The pills switch before the mode change is awaited, so the click shows at once while
            // DalbedexConnection does its work.
            UpdateModeButtons(mode);
            await DalbedexConnection.SetModeAsync(mode);
        }

        private async void CmbRouting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made programmatically during loading.
            if (_initializing) return;
            if (cmbRouting.SelectedItem is RoutingItem item)
            {
                // The status bar is updated first, then the routing is stored as the default
                // through ConfigHandler.
                StatusBarViewModel.Instance.SelectedRouting = item;
                await ConfigHandler.SetDefaultRouting(_config, item);
            }
        }

        private void UpdateAutoRoutingStatus()
        {
            var name = DalbedexAutoRouting.CountryName(_config);
            // Shows the country text only when auto routing is on and CountryName returns a name;
            // otherwise it shows the generic summary.
            txtAutoRoutingStatus.Text = _config.UiItem.DalbedexAutoRouting && name != null
                ? string.Format(ResUI.dalbedex_auto_routing_country, name)
                : ResUI.dalbedex_auto_routing_summary;
        }

        private async void TogAutoRouting_Click(object sender, RoutedEventArgs e)
        {
            var on = togAutoRouting.IsChecked == true;
            _config.UiItem.DalbedexAutoRouting = on;
            // The stored country is cleared whether the toggle goes on or off, and the status is
            // refreshed right after saving, before any new pick.
            _config.UiItem.DalbedexRoutingCountry = null;
            await ConfigHandler.SaveConfig(_config);
            UpdateAutoRoutingStatus();
            // Turning it off stops here and leaves the current routing selection as it is.
            if (!on) return;

            var target = await DalbedexAutoRouting.PickAsync(_config);
            // When a target routing comes back and differs from the current selection, selecting
            // it raises CmbRouting_SelectionChanged with the guard down, which updates the status
            // bar and saves it as default.
            if (target != null && cmbRouting.ItemsSource is IEnumerable<RoutingItem> all)
            {
                cmbRouting.SelectedItem = all.FirstOrDefault(t => t.Id == target.Id);
            }
            // Refreshed a second time so any country name that results from the pick is shown.
            UpdateAutoRoutingStatus();
        }

        private async void TogAutoRun_Click(object sender, RoutedEventArgs e)
        {
            var autoRun = togAutoRun.IsChecked == true;
            _config.GuiItem.AutoRun = autoRun;
            // The startup task is updated from the new flag before the config is saved.
            await AutoStartupHandler.UpdateTask(_config);
            await ConfigHandler.SaveConfig(_config);
        }

        // ── Look ─────────────────────────────────────────────────────────

        private void UpdateLookButtons(string activeLook)
        {
            // The inactive text color follows the saved look, not activeLook. BtnLook_Click saves
            // the look before calling here, so the two agree.
            var defaultLook = _config.UiItem.DalbedexLook ?? "Nexus";
            // The active look button is filled with the user-chosen accent.
            var base2 = DalbedexHomeView.ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF");
            var accentBrush = new SolidColorBrush(base2);
            accentBrush.Freeze();
            var inactiveText = defaultLook == "White"
                ? new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69))
                : new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));

            void set(Button btn, string lookName)
            {
                // Names match case-insensitively, so a saved "white" still lights the White
                // button, while ApplyThemeStyle's switch compares case-sensitively.
                var active = string.Equals(activeLook, lookName, StringComparison.OrdinalIgnoreCase);
                btn.Background = active ? accentBrush : Brushes.Transparent;
                btn.Foreground = active ? Brushes.White : inactiveText;
            }

            set(btnLookNexus, "Nexus");
            set(btnLookGlass, "Glass");
            set(btnLookBlack, "Black");
            set(btnLookWhite, "White");
        }

        private async void BtnLook_Click(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag are ignored.
            if (sender is not Button btn) return;
            if (btn.Tag is not string look) return;

            // The Tag value in the XAML is what gets stored as DalbedexLook, and ApplyThemeStyle
            // switches on it case-sensitively.
            _config.UiItem.DalbedexLook = look;
            // Saved before the buttons and the main window are refreshed.
            await ConfigHandler.SaveConfig(_config);
            UpdateLookButtons(look);

            (Application.Current.MainWindow as MainWindow)?.ApplyThemeStyle();
        }

        private void BuildAccentCircles()
        {
            // Rebuilt from scratch each time. Clearing the panel also drops the old circles and
            // their click handlers.
            panelAccents.Children.Clear();
            var current = _config.UiItem.DalbedexAccent ?? "#7AB0FF";

            foreach (var (name, hex, color) in AccentList)
            {
                // Compared case-insensitively, so a saved "#7ab0ff" still checks Blue. A saved hex
                // that is not in AccentList checks no circle.
                var isActive = string.Equals(current, hex, StringComparison.OrdinalIgnoreCase);

                var circle = new Border
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(16),
                    Background = new SolidColorBrush(color),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = name,
                };

                // The chosen circle gets a 2.5 px white ring and a centered check mark; the others
                // have no border.
                if (isActive)
                {
                    circle.BorderBrush = System.Windows.Media.Brushes.White;
                    circle.BorderThickness = new Thickness(2.5);
                    circle.Child = new PackIcon
                    {
                        Kind = PackIconKind.Check,
                        Width = 16,
                        Height = 16,
                        Foreground = System.Windows.Media.Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                }
                else
                {
                    circle.BorderThickness = new Thickness(0);
                }

                // A click saves the hex, rebuilds the row so the check moves, then asks the main
                // window to reapply its theme. The mode pills, look buttons and port text on this
                // page keep the old accent until ApplyThemeStyle next runs.
                circle.MouseLeftButtonUp += async (s, e) =>
                {
                    _config.UiItem.DalbedexAccent = hex;
                    await ConfigHandler.SaveConfig(_config);
                    BuildAccentCircles();
                    (Application.Current.MainWindow as MainWindow)?.ApplyThemeStyle();
                };

                panelAccents.Children.Add(circle);
            }
        }

        // ── Language ─────────────────────────────────────────────────────

        private async void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the SelectedValue assignment made during loading.
            if (_initializing) return;
            if (cmbLanguage.SelectedValue is string lang)
            {
                _config.UiItem.CurrentLanguage = lang;
                await ConfigHandler.SaveConfig(_config);
                // Same "fa" prefix rule as on load. The direction changes immediately; other text
                // on the page is not reloaded here.
                var fa = lang.StartsWith("fa");
                FlowDirection = fa ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            }
        }

        // ── User-agent ───────────────────────────────────────────────────

        private async void CmbUserAgent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing) return;
            // Acts on the Tag of the chosen ComboBoxItem, so the Tag strings must match the case
            // labels below.
            if (cmbUserAgent.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                switch (tag)
                {
                    case "Dalbedex":
                        // Built from the running version, so the stored string is "Dalbedex/" plus
                        // whatever Utils.GetVersion(false) returns at that moment.
                        _config.CoreBasicItem.DefUserAgent = $"Dalbedex/{Utils.GetVersion(false)}";
                        txtCustomUA.Visibility = Visibility.Collapsed;
                        break;
                    case "ralraRia":
                        _config.CoreBasicItem.DefUserAgent = $"ralraRia/{Utils.GetVersion(false)}";
                        txtCustomUA.Visibility = Visibility.Collapsed;
                        break;
                    case "Hiddify":
                        _config.CoreBasicItem.DefUserAgent = "HiddifyNext/Android";
                        txtCustomUA.Visibility = Visibility.Collapsed;
                        break;
                    // Custom only reveals the text box. DefUserAgent keeps its previous value
                    // until the user types.
                    case "Custom":
                        txtCustomUA.Visibility = Visibility.Visible;
                        break;
                }
                // Saved for every tag, including Custom and any tag no case matches, even when
                // nothing changed.
                await ConfigHandler.SaveConfig(_config);
            }
        }

        private async void TxtCustomUA_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_initializing) return;
            // Saved on every keystroke, trimmed. An empty value reads back as Dalbedex on the next
            // load.
            _config.CoreBasicItem.DefUserAgent = txtCustomUA.Text.Trim();
            await ConfigHandler.SaveConfig(_config);
        }

        // ── Check update ─────────────────────────────────────────────────

        private void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.MenuCheckUpdate_Click(null, null);
        }

        // ── Local port ───────────────────────────────────────────────────

        private void TxtLocalPort_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter commits; other keys just edit the text.
            if (e.Key == Key.Enter)
            {
                _ = SaveLocalPortAsync();
            }
        }

        private void TxtLocalPort_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus also commits. After an Enter commit, this second call finds the same
            // port and returns early.
            _ = SaveLocalPortAsync();
        }

        private async Task SaveLocalPortAsync()
        {
            // First() needs at least one inbound to be configured; that first entry is the one
            // read and written here.
            var oldPort = _config.Inbound.First().LocalPort;
            // The valid range is 1024 to 65535. For example, "80" or "abc" restores the old port
            // text and saves nothing, while " 10809 " is trimmed and accepted.
            if (!int.TryParse(txtLocalPort.Text.Trim(), out var newPort) || newPort < 1024 || newPort > 65535)
            {
                txtLocalPort.Text = oldPort.ToString();
                return;
            }

            // An unchanged port skips both the save and the reload.
            if (newPort == oldPort) return;

            _config.Inbound.First().LocalPort = newPort;
            await ConfigHandler.SaveConfig(_config);

            // The main view model is reloaded so the new port takes effect. No reload happens if
            // the main window or its ViewModel is missing.
            if (Application.Current.MainWindow is MainWindow { ViewModel: { } vm })
            {
                await vm.Reload();
            }
        }

        // ── Backup & Restore ─────────────────────────────────────────────

        private void BtnBackupRestore_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.MenuBackupAndRestore_Click(null, null);
        }

        // ── Back ─────────────────────────────────────────────────────────

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.NavigateTo(DalbedexPage.Home);
        }

        // ── Theme colors ─────────────────────────────────────────────────

        public void ApplyThemeStyle()
        {
            // Uses the same "Nexus" default as elsewhere. The switch below is case-sensitive, so
            // any other value, including a differently cased name, gets the Nexus palette.
            var look = _config.UiItem.DalbedexLook ?? "Nexus";

            // The local-port text uses the accent the user picked.
            var accentBrush = new SolidColorBrush(DalbedexHomeView.ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF"));
            accentBrush.Freeze();
            // The port number text takes the accent color; its caret is set from headerText
            // further down.
            txtLocalPort.Foreground = accentBrush;

            // The accent-bearing controls are refreshed before the palette work; they read the
            // look and accent from config themselves.
            UpdateLookButtons(look);
            BuildAccentCircles();
            UpdateModeButtons(DalbedexConnection.Mode);

            // Six brushes are chosen per look, then shared across many elements below.
            System.Windows.Media.Brush cardBg, cardBorder, headerText, bodyText, sliderTrack, headerBg;

            switch (look)
            {
                // Light palette: white cards, pale slate borders and dark text, with the back
                // button on the header background color.
                case "White":
                    cardBg = Brushes.White;
                    cardBorder = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
                    headerText = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
                    bodyText = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));
                    headerBg = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
                    sliderTrack = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));

                    borderBack.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
                    borderBack.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE7, 0xF0));
                    iconBack.Foreground = headerText;
                    txtTitle.Foreground = headerText;
                    break;

                // Glass uses translucent white over whatever lies behind the page, with low alpha
                // for fills and slightly higher alpha for borders.
                case "Glass":
                    cardBg = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF));
                    cardBorder = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
                    headerText = Brushes.White;
                    bodyText = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
                    headerBg = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF));
                    sliderTrack = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF));

                    borderBack.Background = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF));
                    borderBack.BorderBrush = new SolidColorBrush(Color.FromArgb(0x32, 0xFF, 0xFF, 0xFF));
                    iconBack.Foreground = Brushes.White;
                    txtTitle.Foreground = Brushes.White;
                    break;

                // Opaque near-black cards with gray body text and a slightly lighter header strip.
                case "Black":
                    cardBg = new SolidColorBrush(Color.FromRgb(0x14, 0x15, 0x19));
                    cardBorder = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
                    headerText = Brushes.White;
                    bodyText = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                    headerBg = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
                    sliderTrack = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));

                    borderBack.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x22, 0x2A));
                    borderBack.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x33));
                    iconBack.Foreground = Brushes.White;
                    txtTitle.Foreground = Brushes.White;
                    break;

                default: // Nexus
                    // Nexus cards use a vertical gradient from one translucent dark blue at the
                    // top to a darker one at the bottom.
                    var nBg = new System.Windows.Media.LinearGradientBrush(
                        Color.FromArgb(0xC0, 0x16, 0x20, 0x3E),
                        Color.FromArgb(0xB0, 0x0A, 0x10, 0x22),
                        new Point(0, 0), new Point(0, 1));
                    nBg.Freeze();
                    cardBg = nBg;
                    cardBorder = new SolidColorBrush(Color.FromArgb(0x35, 0x82, 0xA0, 0xFF));
                    headerText = Brushes.White;
                    bodyText = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                    headerBg = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF));
                    sliderTrack = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF));

                    borderBack.Background = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF));
                    borderBack.BorderBrush = new SolidColorBrush(Color.FromArgb(0x32, 0xFF, 0xFF, 0xFF));
                    iconBack.Foreground = Brushes.White;
                    txtTitle.Foreground = Brushes.White;
                    break;
            }

            // Only the card brushes are frozen here because the same instances go onto four cards,
            // and frozen brushes can be shared and cost less to render.
            cardBg.Freeze();
            cardBorder.Freeze();

            cardAppearance.Background = cardBg;
            cardAppearance.BorderBrush = cardBorder;
            cardConnection.Background = cardBg;
            cardConnection.BorderBrush = cardBorder;
            cardSubscription.Background = cardBg;
            cardSubscription.BorderBrush = cardBorder;
            cardMore.Background = cardBg;
            cardMore.BorderBrush = cardBorder;

            // Card titles and row labels use headerText; status lines, hints and section subtitles
            // use bodyText.
            txtConnectionTitle.Foreground = headerText;
            txtAppearanceTitle.Foreground = headerText;
            txtSubscriptionTitle.Foreground = headerText;
            txtMoreTitle.Foreground = headerText;

            txtModeLabel.Foreground = headerText;
            txtRoutingLabel.Foreground = headerText;
            txtAutoRunLabel.Foreground = headerText;
            txtAutoRoutingLabel.Foreground = headerText;
            txtAutoRoutingStatus.Foreground = bodyText;
            txtLocalPortLabel.Foreground = headerText;
            txtLocalPortHint.Foreground = bodyText;
            // The caret follows headerText so it stays visible on both light and dark cards.
            txtLocalPort.CaretBrush = headerText;
            txtLookTitle.Foreground = bodyText;
            txtAccentTitle.Foreground = bodyText;
            txtLangLabel.Foreground = headerText;
            txtUALabel.Foreground = headerText;

            // The mode and look pill rows sit on the headerBg strip.
            borderModeContainer.Background = headerBg;
            borderLookContainer.Background = headerBg;

            cmbRouting.Foreground = headerText;
            cmbLanguage.Foreground = headerText;
            cmbUserAgent.Foreground = headerText;
            txtCustomUA.Foreground = headerText;
            // The custom user-agent box gets a near-white fill on White and a faint translucent
            // white fill on the dark looks.
            if (look == "White")
            {
                txtCustomUA.Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC));
            }
            else
            {
                txtCustomUA.Background = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
            }

            txtCheckUpdate.Foreground = headerText;
            txtBackupRestore.Foreground = headerText;

            // The two chevrons on the navigation rows use the muted body color.
            iconChev1.Foreground = bodyText;
            iconChev2.Foreground = bodyText;

            // Dividers use sliderTrack; these seven named separators are the ones recolored.
            sep1.Background = sliderTrack;
            sep2.Background = sliderTrack;
            sepAutoRouting.Background = sliderTrack;
            sep3.Background = sliderTrack;
            sep4.Background = sliderTrack;
            sep5.Background = sliderTrack;
            sep7.Background = sliderTrack;

            // The about text, filled with the version during load, uses the muted body color.
            txtAbout.Foreground = bodyText;
        }
    }
}
