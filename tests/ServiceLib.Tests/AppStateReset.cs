using System.Reflection;
using ServiceLib.Services;
using Xunit.Sdk;

[assembly: ServiceLib.Tests.AppStateReset]

namespace ServiceLib.Tests;

/// <summary>
/// The families' tests share one app: one config object, one store, one running core. After
/// each test the core and the statistics poll stop and the config gets back the values it had
/// before the test, so no test leaves a running core, a proxy password, a port or another active routing for the
/// next.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class AppStateResetAttribute : BeforeAfterTestAttribute
{
    private static readonly PropertyInfo[] _settable = typeof(Config).GetProperties().Where(p => p.CanRead && p.CanWrite).ToArray();
    private string? _snapshot;

    public override void Before(MethodInfo methodUnderTest)
        => _snapshot = JsonUtils.Serialize(AppManager.Instance.Config, false, true);

    public override void After(MethodInfo methodUnderTest)
    {
        Task.Run(async () =>
        {
            StatisticsManager.Instance.Close();
            await CoreManager.Instance.CoreStop();
            var config = AppManager.Instance.Config;
            if (JsonUtils.Deserialize<Config>(_snapshot) is { } saved)
            {
                foreach (var property in _settable)
                {
                    property.SetValue(config, property.GetValue(saved));
                }
                await ConfigHandler.SaveConfig(config);
            }
            // The store marks the active routing too: keep it the one the config names.
            if (await AppManager.Instance.GetRoutingItem(config.RoutingBasicItem.RoutingIndexId) is { IsActive: false } routing)
            {
                await ConfigHandler.SetDefaultRouting(config, routing);
            }
        }).GetAwaiter().GetResult();
    }
}
