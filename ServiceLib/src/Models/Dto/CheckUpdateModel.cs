/*
 * Per-item state for an update check; only Remarks raises change notifications, through the
 * Reactive source generator, and every other property is a plain auto-property.
 */
namespace ServiceLib.Models.Dto;

/// <summary>
/// Check update info
/// </summary>
public partial class CheckUpdateModel : ReactiveObject
{
    public bool? IsSelected { get; set; }
    public ECoreType CoreType { get; set; }
    public bool IsGeoFile { get; set; }
    public bool IsCheckPreRelease { get; set; }
    [Reactive] public partial string? Remarks { get; set; }
    public string FileName { get; set; }
    public bool? IsFinished { get; set; }
}
