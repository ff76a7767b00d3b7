using ServiceLib.Aether;

namespace ServiceLib.Services;

public partial class SpeedtestService
{
    /// <summary>
    /// Tests the items of the batch that must run on the Aether core, reporting each, and gives
    /// back the rest for the other tests.
    /// </summary>
    private async Task<List<ProfileItem>> TestAetherAsync(ESpeedActionType actionType, List<ProfileItem> selecteds, CancellationToken token)
    {
        var items = selecteds.Select(profile => new ServerTestItem
        {
            IndexId = profile.IndexId,
            Address = profile.Address,
            Port = profile.Port,
            ConfigType = profile.ConfigType,
            // An Aether profile runs behind Xray, with the Aether core beside it.
            CoreType = profile.ConfigType == EConfigType.Aether ? ECoreType.Xray : AppManager.Instance.GetCoreType(profile, profile.ConfigType),
            AllowTest = true,
            Profile = profile,
        }).ToList();
        var taken = await AetherTestCandidates.FromDatabase().TakeAsync(actionType, items);
        var url = _config.SpeedTestItem.SpeedPingTestUrl.IsNullOrEmpty() ? Global.SpeedPingTestUrls[0] : _config.SpeedTestItem.SpeedPingTestUrl;
        var tester = AetherDelayTester.Default();
        foreach (var item in taken)
        {
            if (token.IsCancellationRequested)
            {
                break;
            }
            var result = await tester.TestAsync(item.Profile!, url, token);
            if (!result.IsUntested)
            {
                ProfileExManager.Instance.SetTestDelay(item.IndexId, result.Delay);
            }
            await _updateFunc(new SpeedTestResult
            {
                IndexId = item.IndexId,
                Delay = result.IsUntested ? result.Reason : result.Delay.ToString(CultureInfo.InvariantCulture),
            });
        }
        return items.Select(item => item.Profile!).ToList();
    }
}
