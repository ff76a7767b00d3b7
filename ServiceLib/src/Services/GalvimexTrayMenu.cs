/*
 * Builds the tray popup as plain data rows from a state snapshot and a locale. The fixed order is
 * connect, country submenu, open, report, separator, advanced submenu, separator, quit. Each
 * action row carries a string id from the constants, which the click handling is keyed on.
 * IconState reduces the connection flags to one of four state strings, which Tooltip maps to text.
 * Describe flattens rows, recursing into submenus, into a single line for the headless tour.
 */
using ServiceLib.Common;

namespace ServiceLib.Services;

/// <summary>A calm row of the normal-click tray popup. Separators are <see cref="GalvimexTrayKind.Separator"/> rows.</summary>
public enum GalvimexTrayKind { Action, Submenu, Separator }

/// <summary>
/// Children is only used for Submenu rows, and Describe treats null children as an empty submenu.
/// </summary>
public sealed record GalvimexTrayItem(
    string Title,
    GalvimexTrayKind Kind,
    string? Id = null,           // action identifier (see GalvimexTrayMenu constants)
    bool Checked = false,        // singular "selected" mark (country / system-proxy three-state)
    bool Enabled = true,         // disabled rows stay visible but get no hover/click (cf. mockup "Update Sub.")
    IReadOnlyList<GalvimexTrayItem>? Children = null)
{
    /// <summary>
    /// All separators share this one instance; it has an empty title and no id.
    /// </summary>
    public static GalvimexTrayItem Sep { get; } = new(string.Empty, GalvimexTrayKind.Separator);
}

/// <summary>Facts the popup depends on. No UI types, no handler calls — the point is exact-order testability.</summary>
public sealed record GalvimexTrayState(
    bool Connected,
    bool Connecting,
    bool HasSubscription,
    bool AutoChoice,
    IReadOnlyList<(string Country, string Name, bool Selected)> Countries,
    bool SysProxyClear,
    bool SysProxySet,
    bool SysProxyNothing,
    bool NoConnection = false);

/// <summary>
/// The single source of truth for the tray popup — the tray window renders these rows and
/// the headless tour records their descriptor: row order, wording, grouping and check
/// semantics. The country list is grouped in its own submenu.
/// </summary>
public static class GalvimexTrayMenu
{
    public const string Connect = "connect";
    public const string Open = "open";
    public const string Quit = "quit";
    public const string Report = "report";
    public const string CountryPrefix = "country:";
    /// <summary>
    /// Auto is the bare prefix, so a handler that strips CountryPrefix gets an empty country name
    /// for auto and a code such as "DE" from "country:DE".
    /// </summary>
    public const string CountryAuto = CountryPrefix; // country: with no name = auto failover
    public const string ProxyClear = "adv:proxy-clear";
    public const string ProxySet = "adv:proxy-set";
    public const string ProxyNothing = "adv:proxy-none";
    public const string CopyProxy = "adv:copy-proxy";
    public const string UpdateSub = "adv:sub-update";
    public const string UpdateSubViaProxy = "adv:sub-update-proxy";

    public static List<GalvimexTrayItem> Build(GalvimexTrayState s, GalvimexLocale loc)
    {
        // NoConnection takes priority over Connected for the wording, and the row is clickable
        // only when a subscription exists and no connect is in progress.
        var items = new List<GalvimexTrayItem>
        {
            new(s.NoConnection ? loc.NoConnectionClick : s.Connected ? loc.TrayDisconnect : loc.TrayConnect,
                GalvimexTrayKind.Action, Connect, Enabled: s.HasSubscription && !s.Connecting),
        };

        var countryChildren = new List<GalvimexTrayItem>
        {
            new(loc.AutoTitle, GalvimexTrayKind.Action, CountryAuto, Checked: s.AutoChoice),
        };
        // While AutoChoice is on, no country row is checked even if its Selected flag is set, so
        // the auto row alone carries the mark.
        countryChildren.AddRange(s.Countries.Select(c => new GalvimexTrayItem(
            c.Name,
            GalvimexTrayKind.Action, CountryPrefix + c.Country,
            Checked: c.Selected && !s.AutoChoice)));
        // Without a subscription the whole country submenu is disabled, but it is still shown.
        items.Add(new GalvimexTrayItem(loc.TrayCountry, GalvimexTrayKind.Submenu,
            Children: countryChildren, Enabled: s.HasSubscription));

        items.Add(new GalvimexTrayItem(loc.TrayOpen, GalvimexTrayKind.Action, Open));
        // Account/connectivity help: report a problem.
        items.Add(new GalvimexTrayItem(loc.TrayReport, GalvimexTrayKind.Action, Report));
        items.Add(GalvimexTrayItem.Sep);

        // The three proxy checks come straight from three separate booleans, and Build does
        // nothing to make them mutually exclusive.
        items.Add(new GalvimexTrayItem(loc.TrayAdvanced, GalvimexTrayKind.Submenu, Children:
        [
            new GalvimexTrayItem(loc.TraySysProxyClear, GalvimexTrayKind.Action, ProxyClear, Checked: s.SysProxyClear),
            new GalvimexTrayItem(loc.TraySysProxySet, GalvimexTrayKind.Action, ProxySet, Checked: s.SysProxySet),
            new GalvimexTrayItem(loc.TraySysProxyNothing, GalvimexTrayKind.Action, ProxyNothing, Checked: s.SysProxyNothing),
            GalvimexTrayItem.Sep,
            // Copy the local proxy address for configure-only apps.
            new GalvimexTrayItem(loc.TrayCopyProxy, GalvimexTrayKind.Action, CopyProxy),
            new GalvimexTrayItem(loc.TrayUpdateSub, GalvimexTrayKind.Action, UpdateSub, Enabled: s.HasSubscription),
            // Disabled while disconnected: routing THROUGH the proxy requires a live core.
            new GalvimexTrayItem(loc.TrayUpdateSubViaProxy, GalvimexTrayKind.Action, UpdateSubViaProxy,
                Enabled: s.HasSubscription && s.Connected),
        ]));
        items.Add(GalvimexTrayItem.Sep);
        items.Add(new GalvimexTrayItem(loc.TrayQuit, GalvimexTrayKind.Action, Quit));
        return items;
    }

    /// <summary>Tray icon state from the connection facts: busy, warn, on or off.</summary>
    public static string IconState(bool connecting, bool warn, bool connected) =>
        connecting ? "busy" : warn ? "warn" : connected ? "on" : "off";

    /// <summary>
    /// Any string other than "on", "busy" or "warn", including "off" or an unexpected value, gets
    /// the off tooltip.
    /// </summary>
    public static string Tooltip(string iconState, GalvimexLocale loc) => iconState switch
    {
        "on" => loc.TrayTooltipOn,
        "busy" => loc.TrayTooltipBusy,
        "warn" => loc.TrayTooltipWarn,
        _ => loc.TrayTooltipOff,
    };

    /// <summary>Compact single-line descriptor fed to the headless tray-menu tour (the menu never paints onto an offscreen bitmap).</summary>
    public static string Describe(IEnumerable<GalvimexTrayItem> items) =>
        string.Join(" | ", items.Select(i => i.Kind switch
        {
            GalvimexTrayKind.Separator => "-",
            GalvimexTrayKind.Submenu => $"{i.Title} ›[{Describe(i.Children ?? [])}]",
            _ => i.Title + (i.Checked ? "✓" : string.Empty) + (i.Enabled ? string.Empty : "(off)"),
        }));
}
