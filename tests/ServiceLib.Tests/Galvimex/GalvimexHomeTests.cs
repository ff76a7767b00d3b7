using ServiceLib.Services;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Galvimex;

public class GalvimexHomeTests
{
    [Fact]
    public void HomeViewModelStarts()
    {
        var vm = new GalvimexHomeViewModel(new MainWindowViewModel(null));
        Assert.False(vm.IsConnected);
        var tray = vm.TrayState();
        Assert.False(tray.Connected);
    }
}
