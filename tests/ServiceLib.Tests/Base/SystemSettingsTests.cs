/*
 * Checks two system-integration paths against the shared app config: the Windows proxy string
 * built from the system-proxy settings, and the Linux logon-start entry that the auto-run handler
 * writes or removes. Each test saves what it touches and restores it in a finally block, because
 * the config and XDG_CONFIG_HOME are process-wide.
 */
using ServiceLib.Handler.SysProxy;

namespace ServiceLib.Tests.Base;

[Collection(SharedStateCollection.Name)]
public class SystemSettingsTests
{
    private static Config Config => AppManager.Instance.Config;

    [Fact]
    public void ProxyBypassListTakesTheUserExceptionsAndAddsLocalNamesOnce()
    {
        var item = Config.SystemProxyItem;
        // Saved so the finally block can restore the shared SystemProxyItem that other tests also
        // read.
        var (exceptions, local) = (item.SystemProxyExceptions, item.NotProxyLocalAddress);
        try
        {
            item.SystemProxyExceptions = "*.corp.example;<local>";
            item.NotProxyLocalAddress = true;
            Assert.Equal(("127.0.0.1:1234", "*.corp.example;<local>"), SysProxyHandler.GetWindowsProxyString(Config, 1234));

            item.SystemProxyExceptions = "";
            item.NotProxyLocalAddress = false;
            // With no user exceptions and local bypass off, the test expects a built-in list that
            // starts with localhost and the loopback range and has no <local> token.
            var (_, bypass) = SysProxyHandler.GetWindowsProxyString(Config, 1234);
            Assert.StartsWith("localhost;127.*", bypass);
            Assert.DoesNotContain("<local>", bypass);
        }
        finally
        {
            (item.SystemProxyExceptions, item.NotProxyLocalAddress) = (exceptions, local);
        }
    }

    [Fact]
    public async Task LogonStartEntryFollowsTheAutoRunSetting()
    {
        // The entry checked here is a Linux .desktop file, so on other systems the test returns
        // without checking anything.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }
        var home = Path.Combine(Path.GetTempPath(), $"xdg-{Guid.NewGuid()}");
        var oldHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var oldAutoRun = Config.GuiItem.AutoRun;
        var entry = Path.Combine(home, "autostart", $"{Global.AppName}.desktop");
        // A fresh temp XDG_CONFIG_HOME keeps the entry out of the real user config, and the entry
        // path above expects it under the autostart subfolder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            Config.GuiItem.AutoRun = true;
            Assert.True(await AutoStartupHandler.UpdateTask(Config));
            Assert.Contains($"Exec=\"{Utils.GetExePath()}\"", File.ReadAllText(entry));

            Config.GuiItem.AutoRun = false;
            Assert.True(await AutoStartupHandler.UpdateTask(Config));
            Assert.False(File.Exists(entry));
        }
        finally
        {
            Config.GuiItem.AutoRun = oldAutoRun;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldHome);
            Directory.Delete(home, true);
        }
    }
}
