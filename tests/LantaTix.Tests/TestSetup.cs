using System.Runtime.CompilerServices;

namespace LantaTix.Tests;

internal static class TestSetup
{
    /// <summary>
    /// The plug-in keeps its files under the roaming AppData folder (XDG_CONFIG_HOME on Linux):
    /// point it at a folder of this test run.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"lantatix-tests-{Environment.ProcessId}");
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("APPDATA", dir);
    }
}
