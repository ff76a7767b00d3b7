using SQLite;

namespace ServiceLib.Models.Entities;

/// <summary>
/// Per-profile run-time extras: the last measured delay (&gt;0 measured, &lt;0 failed, 0 untested).
/// </summary>
[Serializable]
public partial class ProfileExItem
{
    [PrimaryKey]
    public string IndexId { get; set; } = string.Empty;

    public int Delay { get; set; }
    public decimal Speed { get; set; }
    public int Sort { get; set; }
    public bool IsFavorite { get; set; }
}
