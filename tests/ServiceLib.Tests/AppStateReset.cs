using System.Reflection;
using ServiceLib.Handler.Data;
using ServiceLib.Services;
using Xunit.Sdk;

[assembly: ServiceLib.Tests.AppStateReset]

namespace ServiceLib.Tests;

/// <summary>
/// The families' tests share one app: one config object, one store, one running core. After
/// each test the core and the statistics poll stop and the config gets back the values it had
/// before the test, and the store loses the routings the test added, so no test leaves a running core, a proxy
/// password, a port, a routing or another active routing for the next.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class AppStateResetAttribute : BeforeAfterTestAttribute
{
    private static readonly PropertyInfo[] _settable = typeof(Config).GetProperties().Where(p => p.CanRead && p.CanWrite).ToArray();
    private string? _snapshot;
    private HashSet<string?> _routings = [];

    public override void Before(MethodInfo methodUnderTest)
    {
        _snapshot = JsonUtils.Serialize(AppManager.Instance.Config, false, true);
        _routings = Task.Run(AppManager.Instance.RoutingItems).GetAwaiter().GetResult()?.Select(r => r.Id).ToHashSet() ?? [];
    }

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
            // Presets a start stored, partner routings a load synced: the next test finds the store as this one did.
            foreach (var item in (await AppManager.Instance.RoutingItems() ?? []).Where(r => !_routings.Contains(r.Id)))
            {
                await ConfigDbHandler.RemoveRoutingItem(item);
            }
            // The store marks the active routing too: keep it the one the config names.
            if (await AppManager.Instance.GetRoutingItem(config.RoutingBasicItem.RoutingIndexId) is { IsActive: false } routing)
            {
                await ConfigHandler.SetDefaultRouting(config, routing);
            }
        }).GetAwaiter().GetResult();
    }
}
