namespace ServiceLib.Handler;

/// <summary>
/// Downloads subscriptions and imports their servers.
/// </summary>
public static partial class SubscriptionHandler
{
    public static Task UpdateProcess(Config config, string subId, bool blProxy, Func<bool, string, Task> updateFunc)
        => throw new NotImplementedException("pending: base services issue");
}
