using ServiceLib.Handler.SysProxy;

namespace ServiceLib.Tests.Small.Unprefixed;

public class MemberProxyTests
{
    /// <summary>
    /// Windows only: MemberProxy writes the WinINet proxy of every connection and restores the
    /// previous settings from its journal. Elsewhere there is no journal and Restore does nothing.
    /// </summary>
    [Fact]
    public void ApplySetsTheLocalProxyAndRestorePutsThePreviousSettingsBack()
    {
        var journal = Utils.GetConfigPath("minonia-proxy-recovery.bin");
        if (!OperatingSystem.IsWindows())
        {
            MemberProxy.Restore();
            Assert.False(File.Exists(journal));
            return;
        }
        var before = SysProxyHandler.GetWindowsProxyState();
        MemberProxy.Apply(AppManager.Instance.Config);
        try
        {
            var during = SysProxyHandler.GetWindowsProxyState();
            Assert.Contains(AppManager.Instance.GetLocalPort(EInboundProtocol.socks).ToString(), during.Server);
            Assert.True(File.Exists(journal));
        }
        finally
        {
            MemberProxy.Restore();
        }
        Assert.False(File.Exists(journal));
        Assert.Equal(before, SysProxyHandler.GetWindowsProxyState());
    }
}
