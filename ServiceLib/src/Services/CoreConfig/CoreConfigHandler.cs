namespace ServiceLib.Services.CoreConfig;

/// <summary>
/// Writes the config file of the core a context names.
/// </summary>
public static partial class CoreConfigHandler
{
    private static readonly string _tag = "CoreConfigHandler";

    /// <summary>
    /// Builds the context's config and writes it to fileName; Data of the result holds the text.
    /// </summary>
    public static async Task<RetResult> GenerateClientConfig(CoreConfigContext context, string? fileName)
    {
        var result = new RetResult();
        try
        {
            var node = context.Node;
            if (node.ConfigType == EConfigType.Custom)
            {
                var file = File.Exists(node.Address) ? node.Address : Utils.GetConfigPath(node.Address);
                if (!File.Exists(file))
                {
                    result.Msg = ResUI.FailedToRunCore;
                    return result;
                }
                result.Data = await File.ReadAllTextAsync(file);
                result.Success = true;
            }
            else
            {
                result = context.RunCoreType switch
                {
                    ECoreType.sing_box => new CoreConfigSingboxService(context).GenerateClientConfigContent(),
                    ECoreType.velocore => CoreConfigVeloService.GenerateClientConfig(context),
                    ECoreType.mieru => new CoreConfigMieruService(context.AppConfig).GenerateClientConfig(context),
                    _ => new CoreConfigV2rayService(context).GenerateClientConfigContent(),
                };
            }
            if (result.Success && RalmeRiaProtocolSession.Active is { } ralmeRia) result.Data = ralmeRia.Apply(result.Data?.ToString() ?? "", context.RunCoreType == ECoreType.sing_box);
            if (result.Success && fileName.IsNotEmpty())
            {
                await File.WriteAllTextAsync(fileName, result.Data?.ToString());
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            result.Success = false;
            result.Msg = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Writes a speed-test config for the context's core: one socks inbound on the port that
    /// sends everything to the node. Fails for a core without one.
    /// </summary>
    public static async Task<RetResult> GenerateClientSpeedtestConfig(CoreConfigContext context, int port, string fileName)
    {
        var result = context.RunCoreType switch
        {
            ECoreType.Xray or ECoreType.v2fly or ECoreType.v2fly_v5 => new CoreConfigV2rayService(context).GenerateClientSpeedtestConfig(port),
            ECoreType.sing_box => new CoreConfigSingboxService(context).GenerateClientSpeedtestConfig(port),
            _ => new RetResult { Msg = string.Format(ResUI.MsgCoreNotSupportProtocol, context.RunCoreType, context.Node.ConfigType) },
        };
        if (result.Success)
        {
            await File.WriteAllTextAsync(fileName, result.Data?.ToString());
        }
        return result;
    }
}
