namespace ServiceLib.Services;

/// <summary>
/// Updates cores and geo files; the callback gets success and a message or the downloaded file.
/// </summary>
public partial class UpdateService(Config config, Func<bool, string, Task> updateFunc)
{
    private readonly Config _config = config;
    private readonly Func<bool, string, Task> _updateFunc = updateFunc;

    public Task CheckUpdateCore(ECoreType type, bool preRelease)
        => throw new NotImplementedException("pending: base services issue");

    public Task UpdateGeoFileAll()
        => throw new NotImplementedException("pending: base services issue");
}
