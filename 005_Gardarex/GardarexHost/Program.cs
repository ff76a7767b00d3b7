// Hosts GardarexControlService the way the desktop app of that version does (attach the connection
// service, build GardarexControlApp, start the service on the program folder, dispose on exit), so
// v2pnctl can be run against it:
//   GardarexHost [--folder <dir>] [--level off|read|control]
//   v2pnctl --instance <dir> status
using GardarexHost;
using ServiceLib;
using ServiceLib.Enums;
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
var ui = new HostControlUi(config, status, Console.Out);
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
await stop.Task;
return 0;
