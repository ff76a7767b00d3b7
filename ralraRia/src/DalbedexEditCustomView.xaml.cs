/*
 * Edits a custom-config or sing-box outbound profile by binding AddServer2ViewModel to the form
 * while the view is active. Each time the selected source changes, InitializeData picks the
 * core-type list and which of the two panels is shown. A click on Save opens a five-second window
 * in which snack messages raised through AppEvents are also written into txtNotice. Cancelled lets
 * the host leave the editor, and SetWide adjusts the margins to the host's layout.
 */
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;
using ralraRia.Common;

namespace ralraRia.Views;

/// <summary>
/// Custom server / Outbound editor in the Dalbedex shell.  Binds the same
/// AddServer2ViewModel as the stand-alone editor, but adds an inline notice so
/// a failed save does not look like nothing happened.
/// </summary>
public partial class DalbedexEditCustomView : ReactiveUserControl<AddServer2ViewModel>, IDalbedexEditPage
{
    /// <summary>
    /// Holds the UTC time until which snack messages are shown inline. It starts at
    /// DateTime.MinValue, so nothing shows before the first Save click.
    /// </summary>
    private DateTime _noticeUntil;

    public event Action? Cancelled;

    public void SetWide(bool wide)
    {
        // The narrow layout keeps 84 units of space at the bottom, while the wide layout uses even
        // side margins and a small bottom margin.
        rootEdit.Margin = wide ? new Thickness(20, 8, 20, 16) : new Thickness(16, 4, 16, 84);
    }

    /// <summary>
    /// Backs out of the editor.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Cancelled?.Invoke();
    }

    public DalbedexEditCustomView()
    {
        InitializeComponent();
        Loaded += Window_Loaded;
        DalbedexEditTheme.Apply(this);

        // This handler only moves the deadline; the save itself runs through SaveServerCmd, which
        // is bound below. For example, a message that arrives 3 seconds after the click appears,
        // while one that arrives 6 seconds after it does not.
        btnSave.Click += (_, _) => _noticeUntil = DateTime.UtcNow.AddSeconds(5);

        // Starting list leaves out "ralraRia" and appends an empty entry; InitializeData replaces it
        // once a profile is selected.
        cmbCoreType.ItemsSource = Utils.GetEnumNames<ECoreType>().Where(t => t != "ralraRia").ToList().AppendEmpty();

        this.WhenActivated(disposables =>
        {
            // The time filter drops messages that arrive outside the window after Save. Observing
            // on the main thread is needed because txtNotice is a UI element.
            AppEvents.SendSnackMsgRequested.AsObservable()
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Where(_ => DateTime.UtcNow < _noticeUntil)
                .Subscribe(msg => txtNotice.Text = msg)
                .DisposeWith(disposables);

            // KeepNotNull skips null sources, so InitializeData runs only for a real profile and
            // again on every change.
            this.WhenAnyValue(v => v.ViewModel!.SelectedSource)
                .KeepNotNull()
                .Subscribe(InitializeData)
                .DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.SelectedSource.Remarks, v => v.txtRemarks.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedSource.Address, v => v.txtAddress.Text).DisposeWith(disposables);
            // The core type is bound through the combo box Text, so a value not in the current
            // ItemsSource cannot be chosen from the list.
            this.Bind(ViewModel, vm => vm.CoreType, v => v.cmbCoreType.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedSource.DisplayLog, v => v.togDisplayLog.IsChecked).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedSource.PreSocksPort, v => v.txtPreSocksPort.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.IsSingboxEndpoint, v => v.togSingBoxEndpoint.IsChecked).DisposeWith(disposables);

            this.BindCommand(ViewModel, vm => vm.BrowseServerCmd, v => v.btnBrowse).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.EditServerCmd, v => v.btnEdit).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.SaveServerCmd, v => v.btnSave).DisposeWith(disposables);

            // The interaction returns null when the dialog is not confirmed, so the view model can
            // tell a cancel from a chosen path.
            ViewModel!.BrowseConfigFileInteraction.RegisterHandler(interaction =>
            {
                if (UI.OpenFileDialog(out var fileName, "Config|*.json|YAML|*.yaml;*.yml|All|*.*") != true)
                {
                    interaction.SetOutput(null);
                    return;
                }

                interaction.SetOutput(fileName);
            }).DisposeWith(disposables);
        });
    }

    private void InitializeData(ProfileItem profileItem)
    {
        // Any ConfigType other than these two leaves the list, type label and panel visibility as
        // they were before.
        if (profileItem.ConfigType == EConfigType.Custom)
        {
            txtType.Text = "Custom";

            // This list drops the empty entry that the constructor appended.
            cmbCoreType.ItemsSource = Utils.GetEnumNames<ECoreType>().Where(t => t != "ralraRia").ToList();

            gridCustomServer.Visibility = Visibility.Visible;
            gridCustomOutbound.Visibility = Visibility.Collapsed;
        }
        else if (profileItem.ConfigType == EConfigType.SingboxOutbound)
        {
            txtType.Text = "Outbound";

            cmbCoreType.ItemsSource = Global.CoreTypes;

            gridCustomServer.Visibility = Visibility.Collapsed;
            gridCustomOutbound.Visibility = Visibility.Visible;
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        txtRemarks.Focus();
    }
}
