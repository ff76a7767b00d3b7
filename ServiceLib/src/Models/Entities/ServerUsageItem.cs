using SQLite;

namespace ServiceLib.Models.Entities;

/// <summary>
/// Per-server usage counters: tests, answers, delays and connected time.
/// </summary>
public partial class ServerUsageItem
{
    [PrimaryKey]
    public string IndexId { get; set; } = string.Empty;

    public int Tests { get; set; }
    public int Answers { get; set; }
    public long DelaySum { get; set; }
    public int BestDelay { get; set; }
    public long ConnectedSeconds { get; set; }
    public int Sessions { get; set; }
    public long LastConnected { get; set; }

    [Ignore]
    public double AnswerRate => Tests == 0 ? 0 : (double)Answers / Tests;

    [Ignore]
    public double AverageDelay => Answers == 0 ? 0 : (double)DelaySum / Answers;

    public ServerUsageItem Clone() => (ServerUsageItem)MemberwiseClone();
}

/// <summary>
/// Seconds connected on one day ("yyyy-MM-dd").
/// </summary>
public partial class UsageDayItem
{
    [PrimaryKey]
    public string Day { get; set; } = string.Empty;

    public long Seconds { get; set; }
}
