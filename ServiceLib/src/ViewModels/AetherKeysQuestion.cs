/*
 * Immutable record with two flags, Scan and CanGetKeys, compared by value.
 */
namespace ServiceLib.ViewModels;

public sealed record AetherKeysQuestion(bool Scan, bool CanGetKeys) { }
