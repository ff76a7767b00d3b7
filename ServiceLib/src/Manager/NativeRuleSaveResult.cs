namespace ServiceLib.Manager;

/// <summary>
/// 规则保存事务的结果。
/// </summary>
public sealed record NativeRuleSaveResult(bool Changed, bool Applied);
