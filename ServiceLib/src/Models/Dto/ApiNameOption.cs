namespace ServiceLib.Models.Dto;

/// <summary>
/// One choice in the dialog's list: what is written, and the label the user reads for it.
/// </summary>
/// <param name="Value">The value that is written.</param>
/// <param name="Display">Label text shown in the GUI for selection only.</param>
public sealed record ApiNameOption(string Value, string Display)
{
    /// <summary>
    /// Controls that fall back to ToString show the written Value, not Display.
    /// </summary>
    public override string ToString() => Value;
}
