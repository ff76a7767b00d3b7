namespace ServiceLib.Models;

/// <summary>
/// Check update info
/// </summary>
public class CheckUpdateModel : ReactiveObject
{
    public bool? IsSelected { get; set; }
    public string CoreType { get; set; }
    /// <summary>
    /// Only Remarks raises change notifications; the other properties never notify bound views.
    /// </summary>
    [Reactive] public string Remarks { get; set; }
    public string FileName { get; set; }
    public bool? IsFinished { get; set; }
}
