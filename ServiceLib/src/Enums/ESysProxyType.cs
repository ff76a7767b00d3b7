namespace ServiceLib.Enums;

/// <summary>
/// System proxy modes, in the order of the mode selector (stored as its index).
/// </summary>
public enum ESysProxyType
{
    ForcedClear = 0,
    ForcedChange = 1,
    Unchanged = 2,
    Pac = 3,
}
