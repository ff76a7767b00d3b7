/*
 * The outcome of a subscription update: whether it succeeded and whether it can be retried.
 */
using ServiceLib.Resx;

namespace ServiceLib.Handler;

public readonly record struct SubscriptionUpdateResult(bool Success, bool CanRetry);
