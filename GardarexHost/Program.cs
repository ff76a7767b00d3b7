// Hosts GardarexControlService the way the desktop app of that version does (create the main view
// model, which runs the core, attach the connection service, build GardarexControlApp, start the
// service on the program folder, reload, dispose and exit as the app does), so v2pnctl can be run
// against it; --add imports share links as the window's paste does:
//   GardarexHost [--folder <dir>] [--level off|read|control] [--add <share link>]
//   v2pnctl --instance <dir> status
using GardarexHost;
using ServiceLib;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.ViewModels;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var folder = Path.GetFullPath(Option("--folder") ?? AppContext.BaseDirectory);
var config = AppManager.Instance.Config;
config.UiItem.GardarexControl = Option("--level") switch
{
    "off" => EV2pnControlLevel.Off,
    "read" => EV2pnControlLevel.ReadOnly,
    _ => EV2pnControlLevel.Control,
};

var status = StatusBarViewModel.Instance;
status.SystemProxySelected = (int)config.SystemProxyItem.SysProxyType;
status.EnableTun = config.TunModeItem.EnableTun;
status.SelectedRouting = await AppManager.Instance.GetRoutingItem(config.RoutingBasicItem.RoutingIndexId);
var ui = new HostControlUi(config, status, Console.Out);
// The app's own main view model, as App creates it with its window: it answers the reload requests and runs the core.
using var main = new MainWindowViewModel(null);
if (Option("--add") is { } link && await ConfigHandler.AddBatchServers(config, link, string.Empty, false) < 1)
{
    Console.Error.WriteLine($"No server in {link}");
    return 1;
}
GardarexConnectionService.Instance.Attach(config, status, ui);
var app = new GardarexControlApp(config, status, GardarexConnectionService.Instance, ui);

using var control = GardarexControlService.Start(app, folder);
if (control is null)
{
    Console.Error.WriteLine($"The control channel of {folder} is taken by another program, or not private to this user.");
    return 1;
}
Console.WriteLine($"Gardarex control ({config.UiItem.GardarexControl}) listens on {GardarexControlEndpoint.For(folder)}");
Console.WriteLine($"Try: v2pnctl --instance \"{folder}\" status      (Ctrl+C or end of input stops the host)");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
_ = Task.Run(() => { while (Console.ReadLine() != null) { } stop.TrySetResult(); });
await main.Reload();
await stop.Task;
await AppManager.Instance.AppExitAsync(false);
return 0;
