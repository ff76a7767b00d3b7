namespace ServiceLib.Base;

/// <summary>
/// Base of the view models: the app config and the host's view callback.
/// </summary>
public class MyReactiveObject : ReactiveObject
{
    protected Config _config;
    protected Func<EViewAction, object?, Task<bool>>? _updateView;
}

public interface ICloseable
{
    event EventHandler? RequestClose;
}
