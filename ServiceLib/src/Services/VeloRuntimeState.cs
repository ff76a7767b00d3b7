/*
 * Immutable snapshot of the rule mode and the TUN enabled and available flags.
 */
namespace ServiceLib.Services;

public sealed record VeloRuntimeState(ERuleMode Mode, bool TunEnabled, bool TunAvailable);
