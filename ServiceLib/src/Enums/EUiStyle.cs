namespace ServiceLib.Enums;

/// <summary>
/// 界面风格
/// </summary>
public enum EUiStyle
{
    /// <summary>
    /// Classic is first, so it is the default style.
    /// </summary>
    Classic,
    Modern,
}
