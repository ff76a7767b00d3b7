/*
 * App-wide channels for dispatcher statistics, system proxy mode change requests and snack-bar
 * messages.
 */
namespace ServiceLib.Events;

public static partial class AppEvents
{
    public static readonly EventChannel<ServerSpeedItem> DispatcherStatisticsRequested = new();
    public static readonly EventChannel<ESysProxyType> SysProxyChangeRequested = new();
    public static readonly EventChannel<string> SendSnackMsgRequested = new();
}
