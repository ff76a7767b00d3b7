/*
 * Runs a single subscription update shortly after startup: the first RunAsync call creates the
 * work and every later call returns the same task. The run waits for the GUI, then a ten-second
 * delay, re-checking the startup setting and login after each wait, and updates only if some
 * enabled subscription has an id and an absolute http or https URL with a host.
 * UpdateWithRetryAsync is a separate loop of up to three attempts.
 */
using ServiceLib.Handler;

namespace ServiceLib.Services;

public sealed class StartupSubscriptionUpdater
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Injectable delay; defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, Task> _delay;
    private readonly object _sync = new();
    private Task<bool>? _startup;

    public StartupSubscriptionUpdater(Func<TimeSpan, Task>? delay = null)
    {
        _delay = delay ?? (duration => Task.Delay(duration));
    }

    public Task<bool> RunAsync(Config config, Task guiReady, Func<Task<List<SubItem>>> subscriptions, Func<Task> update)
    {
        lock (_sync)
        {
            // The lock with ??= guarantees one RunOnce even under concurrent calls; its outcome,
            // including a fault, is shared by all callers.
            return _startup ??= RunOnce(config, guiReady, subscriptions, update);
        }
    }

    public async Task<bool> UpdateWithRetryAsync(
        Func<Task<SubscriptionUpdateResult>> update,
        Func<Task> waitForNetworkReady,
        Func<bool>? canContinue = null)
    {
        // Example: retryable failures on attempts 1 and 2 then success returns true after two
        // 5-second waits; a non-retryable failure returns false at once.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            if (canContinue?.Invoke() == false)
            {
                return false;
            }
            await waitForNetworkReady();
            if (canContinue?.Invoke() == false)
            {
                return false;
            }
            var result = await update();
            if (result.Success)
            {
                return true;
            }
            if (!result.CanRetry || attempt == 3)
            {
                return false;
            }
            Logging.SaveLog($"Startup subscription update: transient download failure, deferring retry {attempt + 1}/3.");
            await _delay(TimeSpan.FromSeconds(5));
        }
        return false;
    }

    private async Task<bool> RunOnce(Config config, Task guiReady, Func<Task<List<SubItem>>> subscriptions, Func<Task> update)
    {
        if (!config.GuiItem.UpdateSubscriptionsOnStartup || config.PrivateApiItem?.IsLoggedIn != true)
        {
            return false;
        }
        await guiReady;
        // Checked again after each await because the setting or login may change while waiting.
        if (!config.GuiItem.UpdateSubscriptionsOnStartup || config.PrivateApiItem?.IsLoggedIn != true)
        {
            return false;
        }
        await _delay(StartupDelay);
        if (!config.GuiItem.UpdateSubscriptionsOnStartup || config.PrivateApiItem?.IsLoggedIn != true)
        {
            return false;
        }
        // Only enabled items with an id and an http/https URL that has a host count as targets.
        var hasRuntimeTarget = (await subscriptions()).Any(item =>
            item.Enabled && !string.IsNullOrWhiteSpace(item.Id) &&
            Uri.TryCreate(item.Url?.Trim(), UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
            !string.IsNullOrEmpty(uri.Host));
        if (!hasRuntimeTarget)
        {
            return false;
        }
        if (!config.GuiItem.UpdateSubscriptionsOnStartup || config.PrivateApiItem?.IsLoggedIn != true)
        {
            return false;
        }
        // True means the update ran to completion; an exception from it faults the shared task.
        await update();
        return true;
    }
}
