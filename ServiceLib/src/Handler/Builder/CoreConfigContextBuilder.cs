namespace ServiceLib.Handler.Builder;

public record ValidatorResult(bool Success, List<string> Errors)
{
    public static ValidatorResult Ok() => new(true, []);
}

public record CoreConfigContextBuilderResult(CoreConfigContext? Context, ValidatorResult ValidatorResult)
{
    public bool Success => ValidatorResult.Success;
}

public record CoreConfigContextBuilderAllResult(CoreConfigContextBuilderResult MainResult, CoreConfigContextBuilderResult? PreSocksResult)
{
    public bool Success => MainResult.Success && (PreSocksResult?.Success ?? true);

    /// <summary>
    /// The errors of the main and the pre-socks contexts together; null when both succeeded.
    /// </summary>
    public ValidatorResult? CombinedValidatorResult => Success
        ? null
        : new ValidatorResult(false, [.. MainResult.ValidatorResult.Errors, .. PreSocksResult?.ValidatorResult.Errors ?? []]);
}

/// <summary>
/// Builds the context a core config is written from: the core that runs the node, its group
/// members, the routing and DNS in force, and whether the node is valid for that core.
/// </summary>
public static partial class CoreConfigContextBuilder
{
    public static async Task<CoreConfigContextBuilderResult> Build(Config config, ProfileItem node, bool isTunEnabled, bool isPreSocks)
    {
        var coreType = AppManager.Instance.GetCoreType(node, node.ConfigType);
        var context = new CoreConfigContext
        {
            Node = node,
            RunCoreType = coreType,
            AppConfig = config,
            SimpleDnsItem = config.SimpleDNSItem,
            RoutingItem = isPreSocks ? null : await ConfigHandler.GetDefaultRouting(config),
            IsTunEnabled = isTunEnabled,
            LocalSocksPort = isPreSocks ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks) : null,
        };
        var errors = new List<string>();
        if (node.ConfigType.IsGroupType())
        {
            foreach (var (id, child) in await GroupProfileManager.GetAllChildProfileItems(node))
            {
                context.AllProxiesMap[id] = child;
            }
            if (context.AllProxiesMap.Count == 0)
            {
                errors.Add(ResUI.CheckServerSettings);
            }
            foreach (var child in context.AllProxiesMap.Values.Where(t => !t.ConfigType.IsGroupType()))
            {
                errors.AddRange(NodeValidator.Validate(child, coreType).Errors);
            }
        }
        else
        {
            errors.AddRange(NodeValidator.Validate(node, coreType).Errors);
        }
        return new CoreConfigContextBuilderResult(context, new ValidatorResult(errors.Count == 0, errors));
    }

    /// <summary>
    /// The main context and, when the node names a pre-socks port, a second context for the
    /// core that serves that port.
    /// </summary>
    public static async Task<CoreConfigContextBuilderAllResult> BuildAll(Config config, ProfileItem node, RoutingItem? routing = null)
    {
        var main = await Build(config, node, config.TunModeItem.EnableTun, false);
        if (routing is not null && main.Context is not null)
        {
            main = main with { Context = main.Context with { RoutingItem = routing } };
        }
        CoreConfigContextBuilderResult? pre = null;
        if (node.PreSocksPort is > 0 && main.Context is not null)
        {
            var socks = new ProfileItem
            {
                ConfigType = EConfigType.SOCKS,
                Address = Global.Loopback,
                Port = node.PreSocksPort.Value,
                Remarks = node.Remarks,
                CoreType = main.Context.RunCoreType == ECoreType.sing_box ? ECoreType.Xray : ECoreType.sing_box,
            };
            pre = await Build(config, socks, config.TunModeItem.EnableTun, true);
        }
        return new CoreConfigContextBuilderAllResult(main, pre);
    }
}
