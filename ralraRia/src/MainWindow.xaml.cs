/*
 * Hosts the four page views, overlays edit pages in editHost, and answers the view models'
 * requests through UpdateViewHandler. ApplyLayout derives the whole layout from the window width,
 * the current page and whether an edit page is showing. It runs after navigation, resizing, theme
 * changes and each time an edit page opens or closes. Notices from NoticeManager are republished
 * as snack requests, so every message reaches ShowSnack on the UI thread, and a timer hides the
 * snackbar afterwards.
 */
using System.Windows.Media;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using Button = System.Windows.Controls.Button;

namespace ralraRia.Views;

/// <summary>
/// The Dalbedex shell: hosts Home, Servers, Add and Settings (one at a time when narrow, Home
/// beside another page when wide), the edit pages, the dialogs and the notices.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// At an ActualWidth of 900 or more the window uses two columns; below that it shows one page.
    /// </summary>
    private const double WideWidth = 900;
    /// <summary>
    /// The page last navigated to. In wide mode Home always sits on the left, so when this is Home
    /// the right column shows Servers.
    /// </summary>
    private DalbedexPage _page = DalbedexPage.Home;
    /// <summary>
    /// ShowSnack restarts this timer, so the snackbar stays up for 4 seconds after the latest
    /// message.
    /// </summary>
    private readonly DispatcherTimer _snackTimer = new() { Interval = TimeSpan.FromSeconds(4) };

    public MainWindowViewModel? ViewModel { get; }

    public bool IsWide { get; private set; }

    public MainWindow()
    {
        InitializeComponent();
        // The view model's requests come back to this window through UpdateViewHandler.
        ViewModel = new MainWindowViewModel(UpdateViewHandler);
        foreach (var btn in new[] { btnNavHome, btnNavServers, btnNavAdd, btnNavSettings })
        {
            btn.Style = (Style)FindResource("MaterialDesignIconButton");
        }
        _snackTimer.Tick += (_, _) => { _snackTimer.Stop(); snackbar.Visibility = Visibility.Collapsed; };
        NoticeManager.Instance.Notices.AsObservable().ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(msg => AppEvents.SendSnackMsgRequested.Publish(msg));
        AppEvents.SendSnackMsgRequested.AsObservable().ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(ShowSnack);
        // Resizing can cross the 900 threshold, so the layout is recomputed on every size change.
        SizeChanged += (_, _) => ApplyLayout();
        Loaded += (_, _) => ApplyThemeStyle();
    }

    #region Pages

    public void NavigateTo(DalbedexPage page)
    {
        _page = page;
        ApplyLayout();
    }

    private void BtnNav_Click(object sender, RoutedEventArgs e)
    {
        // A button's Tag must spell a DalbedexPage name exactly; ApplyLayout also compares Tag
        // with _page.ToString() to colour the active button.
        if (sender is Button { Tag: string tag } && Enum.TryParse<DalbedexPage>(tag, out var page))
        {
            NavigateTo(page);
        }
    }

    /// <summary>
    /// Narrow: only the current page shows. Wide: Home on the left, the current other page
    /// (Servers by default) on the right, with its title shown by the shell.
    /// </summary>
    private void ApplyLayout()
    {
        IsWide = ActualWidth >= WideWidth;
        // For example, _page Home gives Servers on the right, and _page Add gives Add.
        var right = _page == DalbedexPage.Home ? DalbedexPage.Servers : _page;
        // When narrow, the right column gets zero width, so every page is placed in column 0.
        colRight.Width = IsWide ? new GridLength(1.4, GridUnitType.Star) : new GridLength(0);
        var pages = new (DalbedexPage page, FrameworkElement view)[]
        {
            (DalbedexPage.Home, viewHome), (DalbedexPage.Servers, viewServers), (DalbedexPage.Add, viewAdd), (DalbedexPage.Settings, viewSettings),
        };
        foreach (var (page, view) in pages)
        {
            // Wide with _page Settings shows Home and Settings; narrow with _page Settings shows
            // only Settings.
            var visible = IsWide ? page == DalbedexPage.Home || page == right : page == _page;
            Grid.SetColumn(view, IsWide && page != DalbedexPage.Home ? 1 : 0);
            view.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        viewServers.SetWide(IsWide);
        viewAdd.SetWide(IsWide);
        viewSettings.SetWide(IsWide);
        (editHost.Content as IDalbedexEditPage)?.SetWide(IsWide);
        txtPaneTitle.Visibility = IsWide ? Visibility.Visible : Visibility.Collapsed;
        txtPaneTitle.Text = right.ToString();
        foreach (var view in new FrameworkElement[] { viewServers, viewAdd, viewSettings })
        {
            view.Margin = IsWide ? new Thickness(0, 44, 0, 84) : new Thickness(0);
        }
        // The nav bar is hidden while an edit page is visible, so ShowEditPage must call
        // ApplyLayout after it changes editHost.Visibility.
        navBar.Visibility = editHost.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        // When no accent is configured, "#7AB0FF" is used.
        var accent = new SolidColorBrush(DalbedexHomeView.ParseColor(AppManager.Instance.Config.UiItem.DalbedexAccent ?? "#7AB0FF"));
        foreach (var btn in new[] { btnNavHome, btnNavServers, btnNavAdd, btnNavSettings })
        {
            var active = (string)btn.Tag == _page.ToString();
            // The active page's button takes the accent colour and the others take a fixed grey.
            btn.Foreground = active ? accent : new SolidColorBrush(Color.FromRgb(148, 163, 184));
        }
    }

    public void ApplyThemeStyle()
    {
        var ui = AppManager.Instance.Config.UiItem;
        // Only the look "White" gets the light nav bar and dark title; any other value, including
        // the "Nexus" default, gets the dark style.
        var look = ui.DalbedexLook ?? "Nexus";
        backdrop.Look = look;
        backdrop.AccentColor = DalbedexHomeView.ParseColor(ui.DalbedexAccent ?? "#7AB0FF");
        // Forces the backdrop to redraw with the new look and accent.
        backdrop.InvalidateVisual();
        var white = look == "White";
        navBar.Background = new SolidColorBrush(white ? Color.FromArgb(0xF0, 255, 255, 255) : Color.FromArgb(0xE0, 0x14, 0x15, 0x19));
        navBar.BorderBrush = new SolidColorBrush(white ? Color.FromRgb(226, 231, 240) : Color.FromArgb(0x40, 255, 255, 255));
        txtPaneTitle.Foreground = white ? new SolidColorBrush(Color.FromRgb(15, 23, 42)) : Brushes.White;
        viewHome.ApplyThemeStyle();
        viewServers.ApplyThemeStyle();
        viewAdd.ApplyThemeStyle();
        viewSettings.ApplyThemeStyle();
        if (editHost.Content is FrameworkElement page)
        {
            // An edit page that is already open is restyled as well.
            DalbedexEditTheme.Apply(page);
        }
        // Runs last so the nav buttons pick up the new accent colour.
        ApplyLayout();
    }

    #endregion Pages

    #region Edit pages and dialogs

    /// <summary>
    /// Shows an edit page over the pages until it saves (true) or cancels (false).
    /// </summary>
    private async Task<bool> ShowEditPage(FrameworkElement page, TaskCompletionSource<bool> done)
    {
        ((IDalbedexEditPage)page).Cancelled += () => done.TrySetResult(false);
        // The page is styled before it goes into the host.
        DalbedexEditTheme.Apply(page);
        editHost.Content = page;
        editHost.Visibility = Visibility.Visible;
        ApplyLayout();
        try
        {
            // done completes with true from the page's save callback or false from Cancelled;
            // TrySetResult ignores whichever comes second.
            return await done.Task;
        }
        finally
        {
            // Runs even if the await throws, so the overlay is always removed and the nav bar
            // comes back.
            editHost.Content = null;
            editHost.Visibility = Visibility.Collapsed;
            ApplyLayout();
        }
    }

    public Task<bool> ShowEditPageAsync(SubEditViewModel vm)
    {
        var done = new TaskCompletionSource<bool>();
        // The view's save callback completes the edit with true.
        return ShowEditPage(new DalbedexSubEditView(vm, () => done.TrySetResult(true)), done);
    }

    /// <summary>
    /// The host side of the base view models' requests.
    /// </summary>
    private async Task<bool> UpdateViewHandler(EViewAction action, object? obj)
    {
        switch (action)
        {
            case EViewAction.AddServer2Window when obj is ProfileItem item:
                {
                    var done = new TaskCompletionSource<bool>();
                    var page = new DalbedexEditCustomView
                    {
                        ViewModel = new AddServer2ViewModel(item, (a, _) =>
                        {
                            // Only CloseWindow ends the edit; every other request from this view
                            // model returns true without further action.
                            if (a == EViewAction.CloseWindow)
                            {
                                done.TrySetResult(true);
                            }
                            return Task.FromResult(true);
                        }),
                    };
                    return await ShowEditPage(page, done);
                }
            case EViewAction.AddServerWindow when obj is ProfileItem item:
                {
                    var done = new TaskCompletionSource<bool>();
                    return await ShowEditPage(new DalbedexEditServerView(item, () => done.TrySetResult(true)), done);
                }
            case EViewAction.ShareServer when obj is string url:
                // Returns only after the share dialog closes.
                await DialogHost.Show(DalbedexShareView.Create(url));
                return true;
            case EViewAction.ShowYesNo:
                // When obj is a ProfileItem the question names its remarks; otherwise a generic
                // confirmation is asked.
                return MessageBox.Show(this, obj is ProfileItem p ? $"{p.Remarks}\n\nRemove this server?" : "Are you sure?",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            case EViewAction.ShowMsg:
                // Goes through NoticeManager, which the constructor's subscription turns into a
                // snack.
                NoticeManager.Instance.Enqueue(obj?.ToString());
                return true;
        }
        // Reached for actions not handled here, and when a handled action arrives with the wrong
        // obj type.
        return false;
    }

    public void MenuCheckUpdate_Click(object? sender, RoutedEventArgs? e)
        => _ = DialogHost.Show(new DalbedexUpdateView(new CheckUpdateViewModel(UpdateViewHandler)));

    public void MenuBackupAndRestore_Click(object? sender, RoutedEventArgs? e)
        => _ = DialogHost.Show(new DalbedexBackupView(new BackupAndRestoreViewModel(UpdateViewHandler)));

    /// <summary>
    /// Reads a QR code off the screens and imports what it holds (a subscription URL or share
    /// links) like the Add page does.
    /// </summary>
    public async Task ScanScreenTaskAsync()
    {
        // The window is minimized and given 300 ms so it does not cover the screens while they are
        // read.
        WindowState = WindowState.Minimized;
        await Task.Delay(300);
        string? text;
        try
        {
            text = await Task.Run(ralraRia.Common.QrScreenScanner.ScanScreens);
        }
        finally
        {
            // The window is restored even if the scan throws; the exception still propagates after
            // that.
            WindowState = WindowState.Normal;
            Activate();
        }
        if (text.IsNullOrEmpty())
        {
            // Null or empty scan text gives a failure notice and nothing is imported.
            NoticeManager.Instance.Enqueue(ResUI.dalbedex_add_failed);
            return;
        }
        var config = AppManager.Instance.Config;
        // An absolute http or https URL is added as a new enabled subscription named after its
        // host and then updated; any other text is imported as share links.
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            var sub = new SubItem { Id = Utils.GetGuid(false), Url = text!, Remarks = uri.Host, Enabled = true };
            await ConfigHandler.AddSubItem(config, sub);
            await ViewModel!.UpdateSubscriptionProcess(sub.Id, false);
        }
        else
        {
            // Links are added to the subscription selected on the Servers page; for example a
            // count of 3 gives the success notice followed by "(3)".
            var count = await ConfigHandler.AddBatchServers(config, text!, viewServers.SelectedSubId, false);
            NoticeManager.Instance.Enqueue(count > 0 ? $"{ResUI.dalbedex_add_success} ({count})" : ResUI.dalbedex_add_failed);
        }
        // The server list is reloaded after either kind of import.
        await viewServers.LoadServersAsync();
    }

    private void ShowSnack(string msg)
    {
        txtSnack.Text = msg;
        snackbar.Visibility = Visibility.Visible;
        // Stopping before starting restarts the 4-second interval for each new message.
        _snackTimer.Stop();
        _snackTimer.Start();
    }

    #endregion Edit pages and dialogs
}
