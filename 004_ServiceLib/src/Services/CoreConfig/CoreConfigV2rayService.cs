namespace ServiceLib.Services.CoreConfig;

/// <summary>
/// Writes Xray/v2ray configs: the client config and the speed-test config.
/// </summary>
public partial class CoreConfigV2rayService(CoreConfigContext context)
{
    private readonly CoreConfigContext _context = context;

    public RetResult GenerateClientConfigContent()
        => throw new NotImplementedException("pending: base services issue");

    public RetResult GenerateClientSpeedtestConfig(int port)
        => throw new NotImplementedException("pending: base services issue");
}
