/*
 * Runs local backup and restore from inside a dialog by handing the file path the user picks to
 * the shared BackupAndRestoreViewModel. The status line shows a placeholder until the awaited call
 * finishes, then shows the view model's OperationMsg. ApplyLook colours the card once at
 * construction from the current UI settings. Closing goes through the enclosing DialogHost.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.ViewModels;
using ralraRia.Common;

namespace ralraRia.Views;

/// <summary>
/// Backup / restore inside a dialog.  Calls the same view-model methods as
/// Settings → Backup and restore.
/// </summary>
public partial class DalbedexBackupView : UserControl
{
    private readonly BackupAndRestoreViewModel _vm;

    private static Config _config => AppManager.Instance.Config;

    public DalbedexBackupView(BackupAndRestoreViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        ApplyLook();
    }

    private async void BtnBackup_Click(object sender, RoutedEventArgs e)
    {
        // Anything other than true, whether the user cancelled or the result was null, ends the
        // handler before any status change or view-model call.
        if (UI.SaveFileDialog(out var fileName, "Zip|*.zip") != true)
        {
            return;
        }

        // The placeholder stays until LocalBackup completes, and OperationMsg is read only after
        // that, so it reflects this run.
        txtStatus.Text = "…";
        await _vm.LocalBackup(fileName);
        txtStatus.Text = _vm.OperationMsg;
    }

    private async void BtnRestore_Click(object sender, RoutedEventArgs e)
    {
        if (UI.OpenFileDialog(out var fileName, "Zip|*.zip|All|*.*") != true)
        {
            return;
        }

        txtStatus.Text = "…";
        await _vm.LocalRestore(fileName);
        txtStatus.Text = _vm.OperationMsg;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Executing the routed command with this view as target closes whichever DialogHost
        // contains it.
        DialogHost.CloseDialogCommand.Execute(null, this);
    }

    private void ApplyLook()
    {
        // A null look counts as "Nexus", and only the exact string "White" selects the light
        // palette; every other value gets the dark one.
        var isWhite = (_config.UiItem.DalbedexLook ?? "Nexus") == "White";
        var accentBrush = new SolidColorBrush(DalbedexHomeView.ParseColor(_config.UiItem.DalbedexAccent ?? "#7AB0FF"));
        var primary = new SolidColorBrush(isWhite ? Color.FromRgb(0x0F, 0x17, 0x2A) : Colors.White);
        var muted = new SolidColorBrush(isWhite ? Color.FromRgb(0x47, 0x55, 0x69) : Color.FromRgb(0x94, 0xA3, 0xB8));

        card.Background = new SolidColorBrush(isWhite ? Colors.White : Color.FromRgb(0x14, 0x15, 0x19));
        card.BorderBrush = new SolidColorBrush(isWhite ? Color.FromRgb(0xE2, 0xE7, 0xF0) : Color.FromRgb(0x2A, 0x2C, 0x33));
        txtTitle.Foreground = primary;
        txtHint.Foreground = muted;
        txtStatus.Foreground = muted;
        btnClose.Foreground = muted;
        btnRestore.Foreground = accentBrush;
        btnRestore.BorderBrush = accentBrush;
        btnBackup.Background = accentBrush;
        btnBackup.BorderBrush = accentBrush;
        btnBackup.Foreground = new SolidColorBrush(isWhite ? Colors.White : Color.FromRgb(0x0F, 0x17, 0x2A));
    }
}
