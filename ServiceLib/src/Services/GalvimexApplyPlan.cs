/*
 * Data types for the helper's folder swap: the plan that BuildPlan produces and that Run and
 * Rollback execute by index, and the result code that Run returns.
 */
namespace ServiceLib.Services;

/// <summary>
/// TryRunFromArgs writes the member name to the result file and housekeeping logs it, so the names
/// are what the log later shows.
/// </summary>
public enum GalvimexApplyResult
{
    Ok,
    OldStillRunning,
    RenameFailed,
    RolledBack,
    RollbackFailed,
    BadSource,
    BadArguments,
    Failed,
}

public enum GalvimexApplyStepKind
{
    Rename,
    Copy,
    Delete,
    Start
}

/// One step; From is always the source/current path, To is the rename target where relevant.
public sealed record GalvimexApplyStep(GalvimexApplyStepKind Kind, string From, string? To = null);

/// The whole swap, decided in one pure function.
public sealed record GalvimexApplyPlan(
    string OldDir,
    IReadOnlyList<GalvimexApplyStep> Forward,
    IReadOnlyList<GalvimexApplyStep> Rollback,
    GalvimexApplyStep StartOld);
