/*
 * Startup loads the config and prepares routing, built-in DNS and the profile extras, then runs
 * the RenveTra login gate; with no login the app shuts down before any window opens. The login's
 * subscriptions are reconciled into the store before the main window is shown. The routing check
 * and the core reload follow. Last, each login subscription that matches a stored item by URL is
 * updated. On exit the integration is shut down and the app's async exit is waited on.
 */
using LantaTix;
using ServiceLib;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ralraRia.Views;

namespace ralraRia;

/// <summary>
/// The app start: config, ReactiveUI on the UI thread, the RenveTra login gate, then the main
/// window, the automatic routing check and the core.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var config = AppManager.Instance.Config;
        ReactiveUI.WpfReactiveSetup.Initialize();
        Logging.SaveLog($"{Global.AppName} {Utils.GetVersionInfo()} start");
        await ConfigHandler.InitRouting(config);
        await ConfigHandler.InitBuiltinDNS(config);
        await ProfileExManager.Instance.Init();

        var login = RenveTraIntegration.Run();
        if (login is null)
        {
            Shutdown();
            return;
        }
        await SubscriptionReconciler.Reconcile(config, login.Subscriptions);

        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        // Closing the main window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();

        await DalbedexAutoRouting.CheckAsync(config);
        // Reload reads the shared config, so it runs after the routing check and builds the core
        // from the config as that check leaves it.
        await mainWindow.ViewModel!.Reload();
        var subItems = await AppManager.Instance.SubItems();
        foreach (var sub in login.Subscriptions)
        {
            // A login subscription with no stored item of the same URL is skipped.
            var item = subItems?.FirstOrDefault(s => s.Url == sub.RalraRiaUrl);
            if (item is not null)
            {
                await mainWindow.ViewModel.UpdateSubscriptionProcess(item.Id, false);
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        RenveTraIntegration.Shutdown();
        // Task.Run runs the async exit off the UI thread before blocking on it, so its awaits do
        // not wait on the thread that is blocked.
        Task.Run(() => AppManager.Instance.AppExitAsync(false)).GetAwaiter().GetResult();
        base.OnExit(e);
    }
}
