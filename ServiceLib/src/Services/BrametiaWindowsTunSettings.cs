/*
 * Switches on TUN mode in a Config with automatic routing, strict routing and legacy protect
 * enabled, and ICMP routing set to rule. It creates the TUN section if it is missing. Returns true
 * only when some value had to change; creating the section by itself does not count.
 */
using ServiceLib.Models;

namespace ServiceLib.Services;

public static class BrametiaWindowsTunSettings
{
    public static bool Apply(Config config)
    {
        var changed = false;
        config.TunModeItem ??= new TunModeItem();
        var tun = config.TunModeItem;

        if (!tun.EnableTun)
        {
            tun.EnableTun = true;
            changed = true;
        }

        if (!tun.AutoRoute)
        {
            tun.AutoRoute = true;
            changed = true;
        }

        if (!tun.StrictRoute)
        {
            tun.StrictRoute = true;
            changed = true;
        }

        if (!tun.EnableLegacyProtect)
        {
            tun.EnableLegacyProtect = true;
            changed = true;
        }

        if (tun.IcmpRouting != "rule")
        {
            tun.IcmpRouting = "rule";
            changed = true;
        }

        return changed;
    }
}
