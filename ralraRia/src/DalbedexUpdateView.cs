/*
 * Lists update rows for part of the CheckUpdateViewModel's models, lets the user switch each one
 * on or off, and runs the view model's check-only or check-and-update command. The constructor
 * builds the rows and colours them. It follows both commands' IsExecuting streams to grey out the
 * buttons, and starts a 300 ms timer that copies each model's Remarks into its row. A click first
 * writes the switch states back into the models, then probes the local socks port to decide
 * whether to use the proxy. It then awaits the command's end and re-syncs the buttons and status.
 * Unloaded disposes both subscriptions and stops the timer.
 */
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Configs;
using ServiceLib.ViewModels;
using ReactiveUI.Primitives;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Button = System.Windows.Controls.Button;

namespace ralraRia.Views;

/// <summary>
/// Update section, re-skinned for Dalbedex. Same CheckUpdateViewModel commands;
/// the look follows the shell (Nexus / White). One row per core plus Geo;
/// ralraRia rows are hidden.
/// </summary>
public partial class DalbedexUpdateView
{
    private readonly CheckUpdateViewModel _vm;
    private readonly DispatcherTimer _statusTimer;
    private readonly IDisposable _running, _runningOnly;
    private bool _busyUpdate, _busyCheck;

    private static ServiceLib.Models.Configs.Config _config => AppManager.Instance.Config;

    public DalbedexUpdateView(CheckUpdateViewModel vm)
    {
        InitializeComponent();
        _vm = vm;

        // The pre-release switch is seeded from the Dalbedex model; if no such model exists it
        // starts off.
        var custom = vm.CheckUpdateModels.FirstOrDefault(m => m.CoreType == ECoreType.Dalbedex);
        togPreRelease.IsChecked = custom?.IsCheckPreRelease ?? false;

        BuildRows();

        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _statusTimer.Tick += (_, _) => RefreshStatus();

        // ApplyLook recolours the entries already in _rows, so it has to run after BuildRows.
        ApplyLook();
        // SyncBusy touches controls, so both subscriptions run it through the Dispatcher.
        _running = vm.CheckUpdateCmd.IsExecuting.Subscribe(b => { _busyUpdate = b; Dispatcher.Invoke(SyncBusy); });
        _runningOnly = vm.CheckOnlyCmd.IsExecuting.Subscribe(b => { _busyCheck = b; Dispatcher.Invoke(SyncBusy); });
        Unloaded += (_, _) => { _running.Dispose(); _runningOnly.Dispose(); _statusTimer.Stop(); };
        _statusTimer.Start();
    }

    /// <summary>
    /// Both buttons are enabled only while neither command is executing.
    /// </summary>
    private void SyncBusy() => btnCheckOnly.IsEnabled = btnUpdate.IsEnabled = !_busyUpdate && !_busyCheck;

    /// <summary>Is the local socks inbound accepting? If so, the update request
    /// routes through it.</summary>
    private static bool LocalProxyUp()
    {
        try
        {
            using var c = new TcpClient();
            // Wait(500) caps the probe at half a second. A timeout, a refused connection or any
            // exception yields false, and the update then goes out without the proxy.
            return c.ConnectAsync("127.0.0.1", AppManager.Instance.GetLocalPort(EInboundProtocol.socks)).Wait(500) && c.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns null for models that get no row. For Dalbedex only the version text before the first
    /// '+' is kept, so "1.2.3+abc" shows as "1.2.3". The geo arm is checked after the two named
    /// cores.
    /// </summary>
    private static string RowName(CheckUpdateModel m) => m is null ? null : m.CoreType switch
    {
        ECoreType.Dalbedex => $"Dalbedex  ·  {Utils.GetVersionInfo().Split('+')[0]}",
        ECoreType.Xray => "Xray core",
        _ when m.IsGeoFile => "Geo files (geoip / geosite)",
        _ => null,
    };

    /// <summary>
    /// Each model is kept with its switch, note and title, so selection, status text and colours
    /// can be reached after the rows are built.
    /// </summary>
    private readonly List<(CheckUpdateModel m, ToggleButton t, TextBlock note, TextBlock name)> _rows = new();

    private void BuildRows()
    {
        panelRows.Children.Clear();
        _rows.Clear();
        foreach (var m in _vm.CheckUpdateModels)
        {
            var name = RowName(m);
            if (name is null) continue;

            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var check = new ToggleButton
            {
                IsChecked = m.IsSelected != false,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)FindResource("MaterialDesignSwitchToggleButton"),
            };
            AutomationProperties.SetName(check, name);

            var text = new StackPanel();
            var title = new TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold };
            var note = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            text.Children.Add(title);
            text.Children.Add(note);
            Grid.SetColumn(text, 1);

            row.Children.Add(check);
            row.Children.Add(text);
            panelRows.Children.Add(row);
            _rows.Add((m, check, note, title));
        }
    }

    /// <summary>Models without a visible row stay in the list, deselected.</summary>
    private void ApplySelection()
    {
        foreach (var m in _vm.CheckUpdateModels)
        {
            // When no row matches, FirstOrDefault returns a default tuple whose m is null, which
            // is why row.m is tested.
            var row = _rows.FirstOrDefault(r => r.m == m);
            m.IsSelected = row.m is not null && row.t.IsChecked == true;
            // Old remarks are cleared so the timer shows only text from this run.
            m.Remarks = string.Empty;
            if (m.CoreType == ECoreType.Dalbedex)
                m.IsCheckPreRelease = togPreRelease.IsChecked == true;
        }
    }

    private void RefreshStatus()
    {
        foreach (var (m, _, note, _) in _rows)
            note.Text = (m.Remarks ?? string.Empty).Replace("ralraRia", "Dalbedex");
    }

    private async void BtnCheckOnly_Click(object sender, RoutedEventArgs e)
        => await RunAsync(update: false);

    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        => await RunAsync(update: true);

    private async Task RunAsync(bool update)
    {
        ApplySelection();
        _vm.EnableUpdateViaProxy = LocalProxyUp();

        // Both buttons are disabled at once, before the IsExecuting streams report the command as
        // running.
        btnCheckOnly.IsEnabled = btnUpdate.IsEnabled = false;
        try
        {
            if (update)
                await RunToEnd(_vm.CheckUpdateCmd.Execute());
            else
                await RunToEnd(_vm.CheckOnlyCmd.Execute());
        }
        finally
        {
            // The buttons are re-enabled from the busy flags rather than unconditionally, in case
            // the other command is still running.
            SyncBusy();
            RefreshStatus();
        }
    }

    /// <summary>
    /// Both completion and error resolve the task, so a failing command ends the await without
    /// throwing. Values from OnNext are ignored.
    /// </summary>
    private sealed class EndObserver : System.IObserver<RxVoid>
    {
        private readonly TaskCompletionSource _done;
        public EndObserver(TaskCompletionSource done) { _done = done; }
        public void OnNext(RxVoid value) { }
        public void OnError(Exception error) => _done.TrySetResult();
        public void OnCompleted() => _done.TrySetResult();
    }

    private static Task RunToEnd(IObservable<RxVoid> command)
    {
        var done = new TaskCompletionSource();
        // ReactiveCommand.Execute starts work only when subscribed, so this subscription is what
        // runs the command. The subscription itself is not kept.
        command.Subscribe(new EndObserver(done));
        return done.Task;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => DialogHost.CloseDialogCommand.Execute(null, this);

    private void ApplyLook()
    {
        // A missing look counts as Nexus; only the exact value "White" selects the light palette.
        var white = (_config.UiItem.DalbedexLook ?? "Nexus") == "White";
        var accent = new SolidColorBrush(DalbedexHomeView.ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF"));
        var ink = new SolidColorBrush(white ? Color.FromRgb(15, 23, 42) : Colors.White);
        var dim = new SolidColorBrush(white ? Color.FromRgb(71, 85, 105) : Color.FromRgb(148, 163, 184));

        card.Background = new SolidColorBrush(white ? Colors.White : Color.FromRgb(20, 21, 25));
        card.BorderBrush = new SolidColorBrush(white ? Color.FromRgb(226, 231, 240) : Color.FromRgb(42, 44, 51));

        txtTitle.Foreground = ink;
        txtPreRelease.Foreground = ink;
        btnClose.Foreground = dim;

        btnCheckOnly.Foreground = accent;
        btnCheckOnly.BorderBrush = accent;
        btnUpdate.Background = accent;
        btnUpdate.BorderBrush = accent;
        // The Update button's text takes the opposite tone to the card so it stands out against
        // the accent fill.
        btnUpdate.Foreground = new SolidColorBrush(white ? Colors.White : Color.FromRgb(15, 23, 42));

        togPreRelease.Background = accent;
        foreach (var (_, t, note, title) in _rows)
        {
            t.Background = accent;
            title.Foreground = ink;
            note.Foreground = dim;
        }
    }
}
