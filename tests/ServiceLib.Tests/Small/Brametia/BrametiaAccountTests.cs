/*
 * Checks how account card labels are formatted from a subscription, and that the full-system TUN
 * settings change a config once and report no change after that.
 */
using ServiceLib.Models;
using ServiceLib.Services;

namespace ServiceLib.Tests.Small.Brametia;

public class BrametiaAccountTests
{
    [Fact]
    public void AccountCardLabelsFollowTheSubscriptionAndFullSystemTunIsForcedOnce()
    {
        var active = new BrametiaAccountSubscription { Status = "ACTIVE", TariffName = " Family " };
        var none = new BrametiaAccountSubscription { Status = "expired" };
        // Status "ACTIVE" in upper case still gets the active label when the flag is true, and the
        // tariff name comes back trimmed of its spaces.
        Assert.Equal(("Активна", "Family"), (BrametiaAccountFormatter.StatusLabel(active, true), BrametiaAccountFormatter.TariffName(active, false)));
        Assert.Equal(("No subscription", "No plan selected"), (BrametiaAccountFormatter.StatusLabel(none, false), BrametiaAccountFormatter.TariffName(none, false)));
        // A used count of -2 is shown as 0, and a device limit of 0 is shown as 1.
        Assert.Equal("0 / 1", BrametiaAccountFormatter.DevicesLabel(-2, 0));
        Assert.Equal("01 May 2024", BrametiaAccountFormatter.DateLabel("2024-05-01T10:20:30.123Z"));
        Assert.Equal("GBP 4.5", BrametiaAccountFormatter.PriceLabel(4.5));

        var config = new Config();
        config.TunModeItem.EnableTun = false;
        // Apply returns true only when it changed the config, so the second call on the same
        // config returns false.
        Assert.True(BrametiaWindowsTunSettings.Apply(config));
        Assert.True(config.TunModeItem.EnableTun && config.TunModeItem.StrictRoute);
        Assert.False(BrametiaWindowsTunSettings.Apply(config));
    }
}
