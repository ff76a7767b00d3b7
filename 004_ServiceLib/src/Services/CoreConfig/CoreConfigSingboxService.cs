namespace ServiceLib.Services.CoreConfig;

/// <summary>
/// Writes sing-box configs.
/// </summary>
public partial class CoreConfigSingboxService(CoreConfigContext context)
{
    private readonly CoreConfigContext _context = context;

    public RetResult GenerateClientConfigContent()
        => throw new NotImplementedException("pending: base services issue");
}
