namespace ServiceLib.Velrelor;

/// <summary>Outcome of a check.</summary>
public enum AuditState
{
    /// <summary>
    /// Pass is 0 and therefore default(AuditState). The numeric values follow declaration order.
    /// </summary>
    Pass,
    Warn,
    Fail,
    Unknown,
}
